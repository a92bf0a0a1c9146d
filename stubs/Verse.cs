// Stand-in for the host game's Verse namespace (not the game): only the members the mod calls,
// doing their plain work on a small in-memory map.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    /// <summary>
    /// Equality compares only x and z and ignores y, unlike RimWorld's IntVec3, which compares all
    /// three coordinates.
    /// </summary>
    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public override bool Equals(object o) => o is IntVec3 v && v == this;
        public override int GetHashCode() => x * 7919 + z;
        public override string ToString() => $"({x}, {y}, {z})";
        public float DistanceTo(IntVec3 o) => (float)Math.Sqrt((x - o.x) * (x - o.x) + (z - o.z) * (z - o.z));
        public bool AdjacentTo8WayOrInside(IntVec3 o) => Math.Abs(x - o.x) <= 1 && Math.Abs(z - o.z) <= 1;
        internal IntVec3 StepToward(IntVec3 o) => new IntVec3(x + Math.Sign(o.x - x), 0, z + Math.Sign(o.z - z));
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
    }

    public enum DestroyMode { Vanish, KillFinalize }
    public enum ThingRequestGroup { Plant }
    public enum ThingPlaceMode { Near }

    /// <summary>A rectangle of cells holding spawned things; a new map starts a new game.</summary>
    public class Map
    {
        public IntVec3 Size;
        public ListerThings listerThings = new ListerThings();
        public MapPawns mapPawns;
        public Reachability reachability;
        public List<Lord> lords = new List<Lord>();
        internal Dictionary<Thing, Pawn> reservations = new Dictionary<Thing, Pawn>();

        /// <summary>
        /// Building a map here also replaces the global letter stack, targeter and storyteller and
        /// clears the recorded effects and messages; the game's Map constructor touches none of
        /// these.
        /// </summary>
        public Map(int width, int height)
        {
            Size = new IntVec3(width, 1, height);
            mapPawns = new MapPawns { map = this };
            reachability = new Reachability { map = this };
            Find.LetterStack = new LetterStack();
            Find.Targeter = new Targeter();
            Find.Storyteller = new Storyteller();
            Find.Effects.Clear();
            Messages.received.Clear();
        }

        /// <summary>One game tick: every spawned thing ticks once.</summary>
        public void MapTick()
        {
            foreach (Thing t in listerThings.AllThings.ToList())
                if (t.Spawned) t.DoTick();
        }
    }

    public class ListerThings
    {
        public List<Thing> AllThings = new List<Thing>();
        /// <summary>
        /// The group argument is ignored and every Plant on the map is returned.
        /// </summary>
        public List<Thing> ThingsInGroup(ThingRequestGroup group) => AllThings.Where(t => t is Plant).ToList();
    }

    public class MapPawns
    {
        internal Map map;
        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
    }

    /// <summary>The map has no walls, so every spawned thing on it can be reached.</summary>
    public class Reachability
    {
        internal Map map;
        public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode, TraverseMode traverseMode, Danger maxDanger)
            => start.InBounds(map) && (dest.Thing == null ? dest.Cell.InBounds(map) : dest.Thing.Map == map);
    }

    public static class Find
    {
        public static LetterStack LetterStack;
        public static Targeter Targeter;
        public static Storyteller Storyteller;
        /// <summary>Motes, sounds and effects shown so far, by text or def name.</summary>
        public static readonly List<string> Effects = new List<string>();
    }

    public static class Messages
    {
        public static readonly List<string> received = new List<string>();
        public static void Message(string text, MessageTypeDef def, bool historical = true) => received.Add(text);
    }

    public static class Rand
    {
        static System.Random random = new System.Random();
        public static int Seed { set => random = new System.Random(value); }
        public static bool Chance(float chance) => random.NextDouble() < chance;
    }

    public struct LocalTargetInfo
    {
        internal Thing thingInt;
        internal IntVec3 cellInt;
        public Thing Thing => thingInt;
        public Pawn Pawn => thingInt as Pawn;
        public IntVec3 Cell => thingInt?.Position ?? cellInt;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { thingInt = t };
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo { cellInt = c };
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;
        public Map Map;
        public TargetInfo(IntVec3 cell, Map map) { Thing = null; Cell = cell; Map = map; }
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t.Position, t.Map) { Thing = t };
    }

    public struct DamageInfo
    {
        public DamageDef Def;
        public float Amount;
        public Thing Instigator;
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null)
        { Def = def; Amount = amount; Instigator = instigator; }
    }

    public class Hediff { }

    public class Thing : ILoadReferenceable
    {
        static int nextID = 1;
        public ThingDef def;
        public int thingIDNumber = nextID++;
        public int stackCount = 1;
        public int HitPoints;
        internal IntVec3 positionInt;
        internal bool forbidden, destroyed;
        internal ThingOwner holdingOwner;

        public Map Map { get; private set; }
        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public bool Spawned => Map != null;
        public bool Destroyed => destroyed;
        public Vector3 DrawPos => new Vector3(positionInt.x + 0.5f, 0f, positionInt.z + 0.5f);
        public int MaxHitPoints => (int)this.GetStatValue(StatDefOf.MaxHitPoints);

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            Map = map;
            map.listerThings.AllThings.Add(this);
        }

        public virtual void DeSpawn()
        {
            Map.listerThings.AllThings.Remove(this);
            Map = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second Destroy returns quietly here, whereas RimWorld logs an error for destroying
            // an already-destroyed thing.
            if (destroyed) return;
            destroyed = true;
            if (Spawned) DeSpawn();
            holdingOwner?.Remove(this);
        }

        public virtual void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null) => Destroy(DestroyMode.KillFinalize);

        public virtual void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed) => absorbed = false;

        public void TakeDamage(DamageInfo dinfo)
        {
            if (destroyed) return;
            PreApplyDamage(ref dinfo, out bool absorbed);
            if (absorbed) return;
            HitPoints -= (int)dinfo.Amount;
            if (HitPoints <= 0) Kill(dinfo);
        }

        protected virtual void Tick() { }
        internal void DoTick() => Tick();

        public virtual string GetInspectString() => "";

        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                holdingOwner?.Remove(this);
                if (Spawned) DeSpawn();
                return this;
            }
            stackCount -= count;
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            return piece;
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            nextID = Math.Max(nextID, thingIDNumber + 1);
            Scribe_Values.Look(ref positionInt.x, "x");
            Scribe_Values.Look(ref positionInt.z, "z");
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref HitPoints, "hitPoints");
            Scribe_Values.Look(ref forbidden, "forbidden");
        }

        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> AllComps = new List<ThingComp>();
        public T GetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();
    }

    public class Building : ThingWithComps { }
    public class Mineable : Building { }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() => Enumerable.Empty<Gizmo>();
    }

    public abstract class Gizmo { }

    public class Command_Action : Gizmo
    {
        public string defaultLabel, defaultDesc;
        public Texture2D icon;
        public Action action;
    }

    /// <summary>Finds art under the loaded mod's Textures/ folder.</summary>
    public static class ContentFinder<T> where T : class
    {
        /// <summary>
        /// A missing file gives null without any error, whatever reportFailure is; RimWorld logs an
        /// error when reportFailure is true.
        /// </summary>
        public static T Get(string itemPath, bool reportFailure = true)
            => File.Exists(Path.Combine(PlayDataLoader.modRoot, "Textures", itemPath + ".png")) ? new Texture2D { name = itemPath } as T : null;
    }

    public class ThingOwner : IEnumerable<Thing>
    {
        readonly List<Thing> things = new List<Thing>();
        public int TotalStackCount => things.Sum(t => t.stackCount);

        /// <summary>
        /// Always succeeds and never merges the item into an existing stack of the same def, unlike
        /// RimWorld's ThingOwner.TryAdd, which merges by default and can refuse.
        /// </summary>
        public bool TryAdd(Thing item)
        {
            things.Add(item);
            item.holdingOwner = this;
            return true;
        }

        internal void Remove(Thing item)
        {
            things.Remove(item);
            item.holdingOwner = null;
        }

        public bool TryDropAll(IntVec3 dropLoc, Map map, ThingPlaceMode mode)
        {
            foreach (Thing t in things.ToList())
            {
                Remove(t);
                GenPlace.TryPlaceThing(t, dropLoc, map, mode);
            }
            return true;
        }

        public IEnumerator<Thing> GetEnumerator() => things.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.HitPoints = thing.MaxHitPoints;
            if (thing is ThingWithComps twc)
            {
                foreach (CompProperties props in def.comps)
                {
                    ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                    comp.parent = twc;
                    comp.props = props;
                    twc.AllComps.Add(comp);
                }
            }
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
        {
            thing.Position = loc;
            thing.SpawnSetup(map, respawningAfterLoad);
            return thing;
        }
    }

    public static class GenPlace
    {
        /// <summary>
        /// The placement mode is ignored, nothing is merged into nearby stacks and success is
        /// always reported; in RimWorld placement can fail.
        /// </summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            GenSpawn.Spawn(thing, FreeCellNear(center, map), map);
            return true;
        }

        /// <summary>The nearest in-bounds cell, ring by ring, that holds no thing.</summary>
        internal static IntVec3 FreeCellNear(IntVec3 center, Map map)
        {
            for (int r = 0; r < map.Size.x + map.Size.z; r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dz = -r; dz <= r; dz++)
                    {
                        IntVec3 c = new IntVec3(center.x + dx, 0, center.z + dz);
                        if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == r && c.InBounds(map) && !map.listerThings.AllThings.Any(t => t.Position == c))
                            return c;
                    }
            return center;
        }
    }

    public static class GenClosest
    {
        public static Thing ClosestThing_Global(IntVec3 center, IEnumerable searchSet, float maxDistance = 99999f, Predicate<Thing> validator = null)
            => searchSet.Cast<Thing>().Where(t => t.Position.DistanceTo(center) <= maxDistance)
                .OrderBy(t => t.Position.DistanceTo(center)).FirstOrDefault(t => validator == null || validator(t));
    }

    public class Effecter
    {
        readonly EffecterDef def;
        public Effecter(EffecterDef def) => this.def = def;
        public void Trigger(TargetInfo A, TargetInfo B) => Find.Effects.Add(def.defName);
        public void Cleanup() { }
    }
}
