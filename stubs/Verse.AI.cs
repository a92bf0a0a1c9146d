// Stand-in for the host game's Verse.AI namespace (not the game): jobs, their drivers and toils,
// reservations, duties and the think node a duty names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse.AI
{
    public enum PathEndMode { Touch }
    public enum Danger { Deadly }
    public enum TraverseMode { PassDoors }
    public enum LocomotionUrgency { Jog }
    public enum JobCondition { Succeeded, Incompletable }
    public enum TargetIndex { A, B }
    public enum ToilCompleteMode { Instant, Never }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB;
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : targetB;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB = default)
            => new Job { def = def, targetA = targetA, targetB = targetB };
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction, tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public List<Action> finishActions = new List<Action>();
        /// <summary>What the toil's progress bar shows.</summary>
        public Func<float> progress;
        public void AddFinishAction(Action action) => finishActions.Add(action);
    }

    /// <summary>Runs a job's toils in order: an Instant toil completes right after its init, a Never
    /// toil only through ReadyForNextToil; the job succeeds after the last toil.</summary>
    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        List<Toil> toils = new List<Toil>();
        int curToilIndex = -1;
        bool ended;
        internal readonly List<Func<bool>> failConditions = new List<Func<bool>>();

        Toil CurToil => curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();

        internal void SetupToils()
        {
            failConditions.Clear();
            toils = MakeNewToils().ToList();
            toils.ForEach(t => t.actor = pawn);
        }

        public void ReadyForNextToil()
        {
            if (ended) return;
            CurToil?.finishActions.ForEach(a => a());
            curToilIndex++;
            if (CurToil == null)
            {
                EndJobWith(JobCondition.Succeeded);
                return;
            }
            Toil toil = CurToil;
            toil.initAction?.Invoke();
            if (!ended && toil.defaultCompleteMode == ToilCompleteMode.Instant) ReadyForNextToil();
        }

        public void EndJobWith(JobCondition condition) => pawn.jobs.EndCurrentJob(condition);

        internal void DriverTick()
        {
            if (failConditions.Any(f => f())) EndJobWith(JobCondition.Incompletable);
            else CurToil?.tickAction?.Invoke();
        }

        internal void Cleanup()
        {
            ended = true;
            CurToil?.finishActions.ForEach(a => a());
        }

        public virtual void ExposeData() => Scribe_Values.Look(ref curToilIndex, "curToilIndex", -1);
    }

    public static class Toils_Goto
    {
        /// <summary>Walks the actor a cell a tick until it touches the target or the target is gone.</summary>
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            Toil toil = new Toil { defaultCompleteMode = ToilCompleteMode.Never };
            // This GotoThing moves the actor itself. RimWorld's version starts the pawn's pather
            // toward the target instead.
            toil.tickAction = () =>
            {
                Pawn p = toil.actor;
                Thing t = p.CurJob.GetTarget(ind).Thing;
                if (t == null || !t.Spawned || p.Position.AdjacentTo8WayOrInside(t.Position)) p.jobs.curDriver.ReadyForNextToil();
                else p.Position = p.Position.StepToward(t.Position);
            };
            return toil;
        }
    }

    /// <summary>Walks its pawn a cell a tick toward the thing it was sent to, until it touches it.</summary>
    public class Pawn_PathFollower
    {
        internal Pawn pawn;
        Thing destination;

        public void StartPath(LocalTargetInfo dest, PathEndMode peMode) => destination = dest.Thing;

        /// <summary>
        /// Here a pawn steps one cell a tick straight toward the thing, ignoring peMode, walls and
        /// move speed. RimWorld's path follower walks a computed path at the pawn's speed.
        /// </summary>
        internal void PatherTick()
        {
            if (destination == null || !destination.Spawned || pawn.Position.AdjacentTo8WayOrInside(destination.Position)) destination = null;
            else pawn.Position = pawn.Position.StepToward(destination.Position);
        }
    }

    public static class ToilEffects
    {
        public static Toil WithProgressBar(this Toil toil, TargetIndex ind, Func<float> progressGetter, bool interpolateBetweenActorAndTarget = false, float offsetZ = -0.5f)
        {
            // The getter is only stored here; nothing is drawn. RimWorld draws a progress bar over
            // the toil from it.
            toil.progress = progressGetter;
            return toil;
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOnDespawnedNullOrForbidden<T>(this T f, TargetIndex ind) where T : JobDriver
        {
            f.failConditions.Add(() =>
            {
                Thing t = f.job.GetTarget(ind).Thing;
                return t == null || !t.Spawned || RimWorld.ForbidUtility.IsForbidden(t, f.pawn);
            });
            return f;
        }
    }

    /// <summary>One pawn at a time may hold a thing.</summary>
    public static class ReservationUtility
    {
        static bool HeldByOther(Pawn p, Thing t) => p.Map.reservations.TryGetValue(t, out Pawn holder) && holder != p;

        public static bool CanReserveAndReach(this Pawn p, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger)
            => !HeldByOther(p, target.Thing) && p.Map.reachability.CanReach(p.Position, target, peMode, TraverseMode.PassDoors, maxDanger);

        /// <summary>
        /// maxPawns, stackCount, layer and errorOnFailed are ignored: each thing has at most one
        /// holder, and a failed reservation returns false without logging. RimWorld logs an error
        /// when errorOnFailed is set.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, object layer = null, bool errorOnFailed = true)
        {
            if (target.Thing == null || HeldByOther(p, target.Thing)) return false;
            p.Map.reservations[target.Thing] = p;
            return true;
        }
    }

    public class Pawn_JobTracker
    {
        readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;

        public Pawn_JobTracker(Pawn pawn) => this.pawn = pawn;

        JobDriver MakeDriver(Job job)
        {
            JobDriver driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            return driver;
        }

        public void StartJob(Job job)
        {
            JobDriver driver = MakeDriver(job);
            if (!driver.TryMakePreToilReservations(false)) return;
            curJob = job;
            curDriver = driver;
            driver.SetupToils();
            driver.ReadyForNextToil();
        }

        /// <summary>
        /// The pawn stays idle until its next tick asks its duty for a job. RimWorld's
        /// EndCurrentJob by default looks for a new job right away.
        /// </summary>
        public void EndCurrentJob(JobCondition condition)
        {
            JobDriver driver = curDriver;
            if (driver == null) return;
            curJob = null;
            curDriver = null;
            driver.Cleanup();
            foreach (Thing t in pawn.Map?.reservations.Where(r => r.Value == pawn).Select(r => r.Key).ToList() ?? new List<Thing>())
                pawn.Map.reservations.Remove(t);
        }

        internal void ExposeData() => Scribe.EnterNode("job", () =>
        {
            string defName = curJob?.def.defName;
            Scribe_Values.Look(ref defName, "def");
            if (Scribe.mode == LoadSaveMode.LoadingVars && defName != null)
            {
                curJob = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed(defName), null);
                curDriver = MakeDriver(curJob);
            }
            if (curJob == null) return;
            Scribe_References.Look(ref curJob.targetA.thingInt, "targetA");
            Scribe_References.Look(ref curJob.targetB.thingInt, "targetB");
            Scribe.EnterNode("driver", curDriver.ExposeData);
        });

        /// <summary>After a load the driver rebuilds its toils and takes back its reservations.</summary>
        internal void PostLoad()
        {
            if (curDriver == null) return;
            curDriver.SetupToils();
            curDriver.TryMakePreToilReservations(false);
        }
    }

    public abstract class ThinkNode_JobGiver
    {
        protected abstract Job TryGiveJob(Pawn pawn);
        internal Job IssueJob(Pawn pawn) => TryGiveJob(pawn);
    }

    public class DutyDef : Def
    {
        public ThinkNode_JobGiver thinkNode;
    }

    public class PawnDuty
    {
        public DutyDef def;
        public LocalTargetInfo focus;
        public float radius;

        public PawnDuty(DutyDef def, LocalTargetInfo focus, float radius = -1f)
        {
            this.def = def;
            this.focus = focus;
            this.radius = radius;
        }
    }

    public class Pawn_MindState
    {
        public PawnDuty duty;
        /// <summary>Set by an exit-map lord toil: once idle, the pawn walks off the map.</summary>
        internal bool exitMap;
    }
}
