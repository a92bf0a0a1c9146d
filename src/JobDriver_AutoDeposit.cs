/*
 * Sends a colonist to the beacon in target A, then in one instant step hands its whole inventory
 * to the beacon. If the beacon is missing, destroyed or unspawned, it drops the inventory on the
 * ground beside the pawn instead.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace AutoBeacon
{
    public class JobDriver_AutoDeposit : JobDriver
    {
        private Building_AutoBeacon Beacon => job.targetA.Thing as Building_AutoBeacon;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // No reservations needed for dumping
            return true; 
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);
            
            var deposit = new Toil();
            deposit.initAction = delegate
            {
                 if (pawn == null || pawn.inventory == null) return;
                 
                 // Even without a usable beacon the inventory is still emptied, onto cells near
                 // the pawn.
                 if (Beacon == null || Beacon.Destroyed || !Beacon.Spawned)
                 {
                     pawn.inventory.innerContainer.TryDropAll(pawn.Position, pawn.Map, ThingPlaceMode.Near);
                     return;
                 }

                 Beacon.DumpInventory(pawn);
            };
            deposit.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return deposit;
        }
    }
}
