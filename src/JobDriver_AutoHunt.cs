/*
 * Walks a colonist to the prey in target A and melees it every 60 ticks until it is null, dead or
 * downed, which ends the job as succeeded. Only the beacon in target B is watched for despawning
 * or forbidding. Whenever the toil finishes, the beacon's OnCombatKill is called if the prey is dead
 * or downed and a living beacon still exists. Prey that moves away is followed before the next attack.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace AutoBeacon
{
    public class JobDriver_AutoHunt : JobDriver
    {
        private Building_AutoBeacon Beacon => job.targetB.Thing as Building_AutoBeacon;
        private int ticksUntilAttack;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(job.targetA.Thing, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedNullOrForbidden(TargetIndex.B);
            
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);
            
            var hunt = new Toil();
            hunt.initAction = delegate
            {
                // Starting at 1 means the first tick counts down to zero and attacks at once.
                ticksUntilAttack = 1; 
            };
            hunt.tickAction = delegate
            {
                Pawn target = job.targetA.Pawn;
                if (target == null || target.Dead || target.Downed)
                {
                    EndJobWith(JobCondition.Succeeded);
                    return;
                }

                pawn.rotationTracker.FaceTarget(target);
                if (!pawn.Position.AdjacentTo8WayOrInside(target.Position))
                {
                    // 猎物跑开时追上去，追上前不计时
                    pawn.pather.StartPath(target, PathEndMode.Touch);
                    return;
                }
                ticksUntilAttack--;
                
                if (ticksUntilAttack <= 0)
                {
                    pawn.meleeVerbs.TryMeleeAttack(target);
                    ticksUntilAttack = 60; // 1 second per attack
                }
            };
            hunt.defaultCompleteMode = ToilCompleteMode.Never;
            
            // Finish actions run however the toil ends, so only a downed or dead target is counted.
            hunt.AddFinishAction(delegate
            {
                Pawn target = job.targetA.Pawn;
                var b = Beacon;
                if (target != null && (target.Dead || target.Downed) && b != null && !b.Destroyed)
                {
                    b.OnCombatKill(target, pawn);
                }
            });

            yield return hunt;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Saving the countdown keeps the attack timing across a reload.
            Scribe_Values.Look(ref ticksUntilAttack, "ticksUntilAttack", 0);
        }
    }
}
