// Stand-in for the host game's RimWorld namespace (not the game): factions, the defs the mod names,
// stats, plants, drop pods, forbidding, targeting, letters and difficulty. What is shown on screen
// (motes, letters, targeting) is kept so that a run or a test can read it.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction(), OfMechanoids = new Faction();
    }

    // Filled by PlayDataLoader from the loaded defs, each field by its name.
    public static class PawnKindDefOf { public static PawnKindDef Mech_Scyther; }
    public static class LetterDefOf { public static LetterDef PositiveEvent, NeutralEvent, NegativeEvent; }
    public static class MessageTypeDefOf { public static MessageTypeDef ThreatSmall, NeutralEvent; }
    public static class SoundDefOf { public static SoundDef Designate_CutPlants, MetalHitImportant; }
    public static class DamageDefOf { public static DamageDef Mining, Blunt; }
    public static class SkillDefOf { public static SkillDef Mining, Plants; }
    public static class StatDefOf { public static StatDef MiningSpeed, PlantWorkSpeed, MaxHitPoints; }
    public static class EffecterDefOf { public static EffecterDef Mine; }

    public class SkillDef : Def { }

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
    }

    public static class StatExtension
    {
        /// <summary>The thing's def's base value for the stat, else the stat's default.</summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true)
            => thing.def.statBases.TryGetValue(stat, out float v) ? v : stat.defaultBaseValue;
    }

    public enum PlantLifeStage { Growing, Mature }

    public class Plant : ThingWithComps
    {
        public float Growth = 1f;
        public PlantLifeStage LifeStage => Growth >= 1f ? PlantLifeStage.Mature : PlantLifeStage.Growing;
        public int YieldNow() => LifeStage == PlantLifeStage.Mature ? (int)def.plant.harvestYield : 0;
    }

    public static class DropPodUtility
    {
        /// <summary>The pods land at once: each thing is placed on a free cell near the center.</summary>
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110, bool canInstaDropDuringInit = false, bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true, bool allowFogged = true, Faction faction = null)
        {
            foreach (Thing t in things)
            {
                t.forbidden = forbid;
                GenPlace.TryPlaceThing(t, dropCenter, map, ThingPlaceMode.Near);
                Find.Effects.Add("DropPod");
            }
        }
    }

    public static class MoteMaker
    {
        public static void MakePowerBeamMote(IntVec3 cell, Map map) => Find.Effects.Add("PowerBeam");
        public static void ThrowText(Vector3 loc, Map map, string text, Color color, float timeBeforeStartFadeout = -1f) => Find.Effects.Add(text);
    }

    public static class ForbidUtility
    {
        public static bool IsForbidden(this Thing t, Pawn pawn) => t.IsForbidden(pawn.Faction);
        /// <summary>Only the player's faction is kept from forbidden things.</summary>
        public static bool IsForbidden(this Thing t, Faction faction) => faction == Faction.OfPlayer && t.forbidden;
        public static void SetForbidden(this Thing t, bool value, bool warnOnFail = true) => t.forbidden = value;
    }

    public class TargetingParameters
    {
        public bool canTargetLocations, canTargetSelf;
    }

    /// <summary>Waits for the player's pick: Choose answers with a target, StopTargeting cancels.</summary>
    public class Targeter
    {
        Action<LocalTargetInfo> action;
        public bool IsTargeting => action != null;

        public void BeginTargeting(TargetingParameters targetParams, Action<LocalTargetInfo> action, Pawn caster = null)
            => this.action = action;

        public void StopTargeting() => action = null;

        public void Choose(LocalTargetInfo target)
        {
            Action<LocalTargetInfo> chosen = action;
            action = null;
            chosen?.Invoke(target);
        }
    }

    public class Letter
    {
        public string label, text;
        public LetterDef def;
        public TargetInfo lookTargets;
    }

    public class LetterStack
    {
        public List<Letter> letters = new List<Letter>();

        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, TargetInfo lookTargets = default)
            => letters.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
    }

    public class Difficulty
    {
        public float mineYieldFactor = 1f;
    }

    public class Storyteller
    {
        public Difficulty difficulty = new Difficulty();
    }
}
