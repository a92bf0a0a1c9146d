/*
 * Drives one gathering job: the colonist walks to the rock or plant in target A, then stands and
 * strikes it, and target B holds the beacon that is told of each strike. The work toil never
 * completes on its own. Each tick it trains the matching skill and runs down a countdown set from
 * the pawn's mining or plant work speed. When the countdown runs out it plays the mining effect
 * and passes the strike to the beacon's OnWorkHit. One effecter is kept across strikes and
 * released when the beacon returns true or the toil finishes.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace AutoBeacon
{
    public class JobDriver_AutoGather : JobDriver
    {
        /// <summary>
        /// Ticks between strikes at a work speed of 1; ResetTicksToPickHit divides this by the
        /// pawn's speed stat.
        /// </summary>
        public const int BaseTicksBetweenPickHits = 100;
        
        private Thing TargetResource => job.targetA.Thing;
        private Building_AutoBeacon Beacon => job.targetB.Thing as Building_AutoBeacon;

        /// <summary>
        /// Starting far below -100 makes the first work tick reset the countdown from the pawn's
        /// speed instead of striking at once.
        /// </summary>
        private int ticksToPickHit = -1000;
        private Effecter effecter;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // Only the resource is reserved, by a single pawn; the beacon is shared and not
            // reserved.
            return pawn.Reserve(TargetResource, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedNullOrForbidden(TargetIndex.A);
            // The job also fails if the beacon in target B despawns, becomes null or is forbidden.
            this.FailOnDespawnedNullOrForbidden(TargetIndex.B);

            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);

            Toil work = new Toil();
            work.defaultCompleteMode = ToilCompleteMode.Never;
            // Progress is the share of hit points lost, e.g. 30 of 120 left gives 1 - 0.25 = 0.75.
            work.WithProgressBar(TargetIndex.A, () =>
            {
                if (TargetResource == null || TargetResource.Destroyed) return 0f;
                return 1f - (float)TargetResource.HitPoints / TargetResource.MaxHitPoints;
            });
            
            work.tickAction = delegate
            {
                Thing target = TargetResource;
                if (target == null || target.Destroyed)
                {
                    // Reaching this is the only way the toil ends itself, because its complete
                    // mode is Never.
                    ReadyForNextToil();
                    return;
                }

                pawn.rotationTracker.FaceTarget(target);
                
                // Skills
                if (pawn.skills != null)
                {
                    // Experience is granted on every tick spent working, not only on strikes.
                    if (target.def.mineable)
                        pawn.skills.Learn(SkillDefOf.Mining, 0.07f);
                    else if (target is Plant)
                        pawn.skills.Learn(SkillDefOf.Plants, 0.07f);
                }

                if (ticksToPickHit < -100)
                {
                    ResetTicksToPickHit();
                }
                
                ticksToPickHit--;
                if (ticksToPickHit <= 0)
                {
                    // Effects
                    if (target.def.mineable)
                    {
                        if (effecter == null)
                            effecter = EffecterDefOf.Mine.Spawn();
                        effecter.Trigger(pawn, target);
                    }

                    // Beacon action
                    var b = Beacon;
                    if (b != null && !b.Destroyed)
                    {
                        // When OnWorkHit returns true the effecter is released and the countdown
                        // is left unreset.
                        bool destroyed = b.OnWorkHit(target, pawn);
                        if (destroyed)
                        {
                            if (effecter != null)
                            {
                                effecter.Cleanup();
                                effecter = null;
                            }
                            return;
                        }
                    }
                    
                    ResetTicksToPickHit();
                }
            };

            work.AddFinishAction(delegate
            {
                if (effecter != null)
                {
                    effecter.Cleanup();
                    effecter = null;
                }
            });
            
            yield return work;
        }

        private void ResetTicksToPickHit()
        {
             float statValue = 1f;
             if (TargetResource == null)
             {
                 ticksToPickHit = BaseTicksBetweenPickHits;
                 return;
             }
             
             if (TargetResource.def.mineable)
                 statValue = pawn.GetStatValue(StatDefOf.MiningSpeed);
             else if (TargetResource is Plant)
                 statValue = pawn.GetStatValue(StatDefOf.PlantWorkSpeed);
                 
             // Clamping speed at 0.5 caps the interval at 200 ticks; a speed of 1.25 gives 100 /
             // 1.25 = 80 ticks.
             if (statValue < 0.5f) statValue = 0.5f;
             ticksToPickHit = (int)(BaseTicksBetweenPickHits / statValue);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ticksToPickHit, "ticksToPickHit", 0);
        }
    }
}
