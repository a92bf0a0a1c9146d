// Stand-in for the host game's pawns (not the game): a pawn asks its duty's think node for a job
// when idle, runs that job's driver each tick, and walks off the map once its lord sends it away.
using System;
using System.Collections.Generic;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public Faction Faction;
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_RotationTracker rotationTracker = new Pawn_RotationTracker();
        public Pawn_MeleeVerbs meleeVerbs;
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;
        public Corpse Corpse;

        public Pawn()
        {
            meleeVerbs = new Pawn_MeleeVerbs { pawn = this };
            jobs = new Pawn_JobTracker(this);
            pather = new Pawn_PathFollower { pawn = this };
        }

        public bool Dead { get; private set; }
        /// <summary>A living pawn below a fifth of its hit points can no longer stand.</summary>
        public bool Downed => !Dead && HitPoints * 5 < MaxHitPoints;
        public RaceProperties RaceProps => def.race;
        public Job CurJob => jobs.curJob;

        protected override void Tick()
        {
            if (jobs.curJob == null)
            {
                if (mindState.duty?.def.thinkNode?.IssueJob(this) is Job job) jobs.StartJob(job);
                else if (mindState.exitMap) StepOffMap();
            }
            pather.PatherTick();
            jobs.curDriver?.DriverTick();
        }

        void StepOffMap()
        {
            IntVec3 p = Position, s = Map.Size;
            int left = p.x, right = s.x - 1 - p.x, down = p.z, up = s.z - 1 - p.z;
            int nearest = Math.Min(Math.Min(left, right), Math.Min(down, up));
            if (nearest == 0)
            {
                LeaveLords();
                DeSpawn();
                return;
            }
            Position = nearest == left ? new IntVec3(p.x - 1, 0, p.z) : nearest == right ? new IntVec3(p.x + 1, 0, p.z)
                : nearest == down ? new IntVec3(p.x, 0, p.z - 1) : new IntVec3(p.x, 0, p.z + 1);
        }

        void LeaveLords() => Map.lords.ForEach(l => l.ownedPawns.Remove(this));

        /// <summary>A killed pawn ends its job, leaves its lord and is replaced by its corpse, which
        /// starts forbidden to the player.</summary>
        public override void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null)
        {
            Dead = true;
            jobs.EndCurrentJob(JobCondition.Incompletable);
            Map map = Map;
            IntVec3 cell = Position;
            LeaveLords();
            DeSpawn();
            Corpse = (Corpse)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Corpse"));
            Corpse.InnerPawn = this;
            Corpse.forbidden = true;
            GenSpawn.Spawn(Corpse, cell, map);
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            if (respawningAfterLoad) jobs.PostLoad();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            jobs.ExposeData();
        }
    }

    public class Pawn_InventoryTracker
    {
        public ThingOwner innerContainer = new ThingOwner();
    }

    public class Pawn_SkillTracker
    {
        public readonly Dictionary<SkillDef, float> xp = new Dictionary<SkillDef, float>();
        /// <summary>
        /// Learn here just adds xp to a per-skill total and ignores direct. RimWorld's Learn scales
        /// xp by the pawn's learning factors unless direct is true.
        /// </summary>
        public void Learn(SkillDef sDef, float xp, bool direct = false)
            => this.xp[sDef] = (this.xp.TryGetValue(sDef, out float had) ? had : 0f) + xp;
    }

    public class Pawn_RotationTracker
    {
        public IntVec3 facing;
        public void FaceTarget(LocalTargetInfo target) => facing = target.Cell;
    }

    public class Pawn_MeleeVerbs
    {
        /// <summary>Damage of one melee hit.</summary>
        public const float MeleeDamage = 20f;
        internal Pawn pawn;

        /// <summary>
        /// Here every attack from an adjacent cell lands for a fixed 20 blunt damage. RimWorld's
        /// melee verbs can miss and take their damage from the tool used.
        /// </summary>
        public bool TryMeleeAttack(Thing target)
        {
            if (!target.Spawned || !pawn.Position.AdjacentTo8WayOrInside(target.Position)) return false;
            target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, MeleeDamage, 0f, -1f, pawn));
            return true;
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.Faction = faction;
            return pawn;
        }
    }
}
