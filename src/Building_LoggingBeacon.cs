/*
 * Logging beacon variant with eight drones: each hits mature trees within 60 cells for 20 blunt
 * damage until a hit would fell it, then stores the tree's current yield in its inventory and
 * removes the tree. In assist mode an equal stack is also placed on the map where the tree stood;
 * in raid mode only the drone's stack exists. Depletion ends the beacon after three consecutive
 * scans without a reachable mature tree.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;
using Verse.Sound;
using RimWorld;

namespace AutoBeacon
{
    public class Building_LoggingBeacon : Building_AutoBeacon
    {
        protected override int MaxDrones => 8;
        protected override int Quota => 500;

        protected override PawnKindDef GetPawnKind()
        {
            // Falls back to the scyther kind when the agrihand def is absent.
            return DefDatabase<PawnKindDef>.GetNamed("Mech_Agrihand", false) ?? PawnKindDefOf.Mech_Scyther;
        }

        protected override string DeployMessage => "正在部署伐木单位...";

        public override Thing FindWorkTarget(Pawn pawn)
        {
            // Only the map's plant group is scanned, keeping mature, unforbidden trees the drone
            // can reserve and reach.
            return GenClosest.ClosestThing_Global(
                Position,
                pawn.Map.listerThings.ThingsInGroup(ThingRequestGroup.Plant),
                60f,
                t => t is Plant p && p.def.plant.IsTree
                    && p.LifeStage == PlantLifeStage.Mature
                    && !t.IsForbidden(pawn)
                    && pawn.CanReserveAndReach(t, PathEndMode.Touch, Danger.Deadly)
            );
        }

        public override bool OnWorkHit(Thing target, Pawn pawn)
        {
            Plant plant = target as Plant;
            if (plant == null) return false;

            int damage = 20;

            // A tree at 20 HP or less is felled on this hit; one at 60 HP, if each hit removes the
            // full 20, goes to 40, then 20, and completes on the third hit.
            if (target.HitPoints <= damage)
            {
                // 计算木材产出并加入 Inventory
                int wood = plant.YieldNow();
                ThingDef harvestedThing = plant.def.plant.harvestedThingDef;
                if (wood > 0 && harvestedThing != null && pawn.inventory != null)
                {
                    Thing woodThing = ThingMaker.MakeThing(harvestedThing);
                    woodThing.stackCount = wood;
                    pawn.inventory.innerContainer.TryAdd(woodThing);
                }

                // Assist mode doubles the output: the drone carries one stack and an identical
                // stack drops near the tree's cell, e.g. 25 wood each.
                if (!isBadBeacon && wood > 0 && harvestedThing != null)
                {
                    // 协助模式：掉落一份木材
                    Thing woodDrop = ThingMaker.MakeThing(harvestedThing);
                    woodDrop.stackCount = wood;
                    GenPlace.TryPlaceThing(woodDrop, target.Position, Map, ThingPlaceMode.Near);
                }
                // The tree is vanished in both modes rather than cut.
                target.Destroy(DestroyMode.Vanish);
                SoundDefOf.Designate_CutPlants.PlayOneShot(SoundInfo.InMap(pawn, MaintenanceType.None));
                return true;
            }
            else
            {
                // Apply blunt damage
                DamageInfo dinfo = new DamageInfo(DamageDefOf.Blunt, damage, 0, -1, pawn);
                target.TakeDamage(dinfo);
                return false;
            }
        }

        protected override void CheckResourceDepletion()
        {
            float checkRadius = 60f; // 与 FindWorkTarget 对齐
            // Reachability is tested from the beacon's cell, and trees forbidden to the player are
            // skipped.
            Thing found = GenClosest.ClosestThing_Global(
                Position,
                Map.listerThings.ThingsInGroup(ThingRequestGroup.Plant),
                checkRadius,
                t => t is Plant p && p.def.plant.IsTree
                    && p.LifeStage == PlantLifeStage.Mature
                    && !t.IsForbidden(Faction.OfPlayer)
                    && Map.reachability.CanReach(Position, t, PathEndMode.Touch, TraverseMode.PassDoors, Danger.Deadly)
            );

            if (found == null)
            {
                noResourcesFoundCount++;
                if (noResourcesFoundCount >= 3) // 连续 3 次未找到后裁定
                {
                    OnResourceDepletion();
                }
            }
            else
            {
                // Any find resets the streak, so only three misses in a row count.
                noResourcesFoundCount = 0;
            }
        }
    }
}
