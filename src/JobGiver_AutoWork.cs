/*
 * Picks each drone's next job from its duty focus: return to the beacon when carrying 75 or more
 * items, otherwise work the target the beacon chooses, otherwise bring back any partial load,
 * otherwise nothing.
 */
using Verse;
using Verse.AI;

namespace AutoBeacon
{
    public class JobGiver_AutoWork : ThinkNode_JobGiver
    {
        protected override Job TryGiveJob(Pawn pawn)
        {
            Thing dutyFocus = pawn.mindState.duty.focus.Thing;

            // Returning null once the focus is no longer a live, spawned beacon lets the think
            // tree fall through to other nodes.
            if (dutyFocus is not Building_AutoBeacon beacon || beacon.Destroyed || !beacon.Spawned)
                return null;

            // 优先级 1：背包满则返回
            if (IsInventoryFull(pawn))
            {
                return JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("AutoBeacon_Deposit"), beacon);
            }

            // 优先级 2：让信标自己找目标（支持不同类型资源）
            Thing workTarget = beacon.FindWorkTarget(pawn);

            if (workTarget != null)
            {
                // The beacon subclass decides both the target and the job used on it.
                return beacon.CreateWorkJob(pawn, workTarget);
            }

            // 优先级 3：等待中，背包有货也带回去
            if (pawn.inventory.innerContainer.TotalStackCount > 0)
            {
                // Partial loads go back only when no target exists, e.g. a drone holding 28 steel
                // with no rock left.
                return JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("AutoBeacon_Deposit"), beacon);
            }

            return null;
        }

        private bool IsInventoryFull(Pawn p)
        {
            if (p.inventory == null) return false;
            // The cap counts total items across all stacks, so a single 80-unit stack already
            // fills it.
            return p.inventory.innerContainer.TotalStackCount >= 75;
        }
    }
}
