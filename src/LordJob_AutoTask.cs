/*
 * Defines the drones' group behaviour: a work toil that points every owned drone at the beacon
 * through a duty, and an exit-map toil entered when the lord receives a Retreat memo. The beacon
 * sends that memo from Depart and from Kill.
 */
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace AutoBeacon
{
    public class LordJob_AutoTask : LordJob
    {
        private Thing beacon;

        /// <summary>
        /// Parameterless constructor used when loading; ExposeData restores the beacon reference.
        /// </summary>
        public LordJob_AutoTask() { }

        public LordJob_AutoTask(Thing beacon)
        {
            this.beacon = beacon;
        }

        public override StateGraph CreateGraph()
        {
            StateGraph graph = new StateGraph();

            // 自动工作
            LordToil_AutoWork workToil = new LordToil_AutoWork(beacon);
            // The work toil is added first, making it the toil the lord starts in.
            graph.AddToil(workToil);

            // 撤退
            LordToil_ExitMap exitToil = new LordToil_ExitMap(LocomotionUrgency.Jog, canDig: true, interruptCurrentJob: false);
            graph.AddToil(exitToil);

            // 条件转换：一旦收到 "Retreat" 备忘，立刻切换去撤退
            Transition transition = new Transition(workToil, exitToil, false, true);
            transition.AddTrigger(new Trigger_Memo("Retreat"));
            graph.AddTransition(transition);

            return graph;
        }

        public override void ExposeData()
        {
            Scribe_References.Look(ref beacon, "beacon");
        }
    }

    public class LordToil_AutoWork : LordToil
    {
        private Thing beacon;

        public LordToil_AutoWork(Thing beacon) => this.beacon = beacon;

        public override void UpdateAllDuties()
        {
            foreach (Pawn pawn in lord.ownedPawns)
            {
                // Each drone gets the work duty focused on the beacon with a 30-cell radius;
                // JobGiver_AutoWork reads that focus back.
                pawn.mindState.duty = new PawnDuty(DefDatabase<DutyDef>.GetNamed("AutoBeacon_WorkDuty"), beacon, 30f);
            }
        }
    }
}
