// Stand-in for the host game's Verse.AI.Group namespace (not the game): a lord moves its pawns
// through the toils of its job's state graph, following transitions on memos.
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI.Group
{
    public abstract class LordJob
    {
        public Lord lord;
        public abstract StateGraph CreateGraph();
        public virtual void ExposeData() { }
    }

    public abstract class LordToil
    {
        public Lord lord;
        public abstract void UpdateAllDuties();
    }

    /// <summary>Its pawns drop their duty and walk off the map once idle.</summary>
    public class LordToil_ExitMap : LordToil
    {
        readonly bool interruptCurrentJob;

        /// <summary>
        /// Locomotion and canDig are ignored here. RimWorld's exit toil gives each pawn an exit-map
        /// duty rather than clearing its duty.
        /// </summary>
        public LordToil_ExitMap(LocomotionUrgency locomotion, bool canDig = false, bool interruptCurrentJob = false)
            => this.interruptCurrentJob = interruptCurrentJob;

        public override void UpdateAllDuties()
        {
            foreach (Pawn pawn in lord.ownedPawns)
            {
                pawn.mindState.duty = null;
                pawn.mindState.exitMap = true;
                if (interruptCurrentJob) pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
            }
        }
    }

    public class StateGraph
    {
        public List<LordToil> lordToils = new List<LordToil>();
        public List<Transition> transitions = new List<Transition>();
        public void AddToil(LordToil toil) => lordToils.Add(toil);
        public void AddTransition(Transition transition) => transitions.Add(transition);
    }

    public class Transition
    {
        internal readonly LordToil source, target;
        internal readonly List<Trigger> triggers = new List<Trigger>();

        public Transition(LordToil firstSource, LordToil target, bool canMoveToSameState = false, bool updateDutiesIfMovedToSameState = true)
        {
            source = firstSource;
            this.target = target;
        }

        public void AddTrigger(Trigger trigger) => triggers.Add(trigger);
    }

    public abstract class Trigger
    {
        internal abstract bool ActivateOn(string memo);
    }

    public class Trigger_Memo : Trigger
    {
        readonly string memo;
        public Trigger_Memo(string memo) => this.memo = memo;
        internal override bool ActivateOn(string memo) => memo == this.memo;
    }

    public class Lord : ILoadReferenceable
    {
        static int nextLoadID = 1;
        /// <summary>
        /// Lord IDs come from a static counter here. RimWorld takes them from the game's unique-ID
        /// manager.
        /// </summary>
        public int loadID = nextLoadID++;
        public LordJob LordJob;
        public Map Map;
        public Faction faction;
        public List<Pawn> ownedPawns = new List<Pawn>();
        public LordToil CurLordToil;
        StateGraph graph;
        internal int curToilIndex;

        internal void Start(int toilIndex)
        {
            LordJob.lord = this;
            graph = LordJob.CreateGraph();
            GotoToil(graph.lordToils[toilIndex]);
        }

        void GotoToil(LordToil toil)
        {
            CurLordToil = toil;
            toil.lord = this;
            toil.UpdateAllDuties();
        }

        public void ReceiveMemo(string memo)
        {
            // Only memos move this lord between toils. RimWorld's Lord also checks its triggers
            // every tick and on events such as losing pawns.
            Transition transition = graph.transitions.FirstOrDefault(t => t.source == CurLordToil && t.triggers.Any(tr => tr.ActivateOn(memo)));
            if (transition != null) GotoToil(transition.target);
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID");
            nextLoadID = System.Math.Max(nextLoadID, loadID + 1);
            if (Scribe.mode == LoadSaveMode.Saving) curToilIndex = graph.lordToils.IndexOf(CurLordToil);
            Scribe_Values.Look(ref curToilIndex, "curToil");
            Scribe_Collections.Look(ref ownedPawns, "ownedPawns", LookMode.Reference);
            Scribe.EnterNode("lordJob", LordJob.ExposeData);
        }

        public string GetUniqueLoadID() => "Lord_" + loadID;
    }

    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            Lord lord = new Lord { LordJob = lordJob, Map = map, faction = faction };
            map.lords.Add(lord);
            if (startingPawns != null) lord.ownedPawns.AddRange(startingPawns);
            lord.Start(0);
            return lord;
        }
    }
}
