/*
 * Mining beacon variant: drones look for resource rock within 60 cells of the beacon, chip at it
 * with mining damage, and carry the rock's yield back as an inventory stack. The hostile roll
 * decides whether the finishing hit damages the rock normally or vanishes it outright. Depletion
 * ends the beacon after three consecutive scans find no reachable, unforbidden resource rock.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;
using Verse.Sound;
using RimWorld;

namespace AutoBeacon
{
    public class Building_MiningBeacon : Building_AutoBeacon
    {
        protected override int MaxDrones => 5;
        protected override int Quota => 500;

        protected override PawnKindDef GetPawnKind()
        {
            // 采矿特化单位 (Tunneler)
            return DefDatabase<PawnKindDef>.GetNamed("Mech_Tunneler", false) ?? PawnKindDefOf.Mech_Scyther;
        }

        protected override string DeployMessage => "正在部署采矿单位...";

        public override Thing FindWorkTarget(Pawn pawn)
        {
            // Scans every thing on the map for mineable resource rock the drone can reserve and
            // reach, and returns the one nearest the beacon.
            return GenClosest.ClosestThing_Global(
                Position,
                pawn.Map.listerThings.AllThings,
                60f,
                t => t.def.mineable
                    && t.def.building != null && t.def.building.isResourceRock
                    && pawn.CanReserveAndReach(t, PathEndMode.Touch, Danger.Deadly)
            );
        }

        public override bool OnWorkHit(Thing target, Pawn pawn)
        {
            Mineable mineable = target as Mineable;
            if (mineable == null) return false;

            // 天然岩石 80 伤害，其余 40
            int damage = target.def.building.isNaturalRock ? 80 : 40;

            if (target.HitPoints <= damage)
            {
                // 采集矿物进入 inventory
                int yield = (int)(mineable.def.building.mineableYield * Find.Storyteller.difficulty.mineYieldFactor);
                ThingDef mineableThing = mineable.def.building.mineableThing;
                if (yield > 0 && mineableThing != null && pawn.inventory != null)
                {
                    Thing resourceThing = ThingMaker.MakeThing(mineableThing);
                    resourceThing.stackCount = yield;
                    pawn.inventory.innerContainer.TryAdd(resourceThing);
                }

                if (!isBadBeacon)
                {
                    // 协助模式：造成真实采矿伤害
                    DamageInfo dinfo = new DamageInfo(DamageDefOf.Mining, damage, 0, -1, pawn);
                    // Assist mode lands a final real mining hit, so the rock breaks through the
                    // normal damage path.
                    target.TakeDamage(dinfo);
                }
                else
                {
                    // 掠夺模式：静默摧毁
                    target.Destroy(DestroyMode.Vanish);
                    (DefDatabase<SoundDef>.GetNamed("MiningBreak", false) ?? SoundDefOf.MetalHitImportant).PlayOneShot(SoundInfo.InMap(pawn, MaintenanceType.None));
                }

                // True is returned in both modes once the finishing hit has stored the yield.
                return true;
            }
            else
            {
                // 还没破石 — 继续造成碎石伤害
                DamageInfo dinfo = new DamageInfo(DamageDefOf.Mining, damage, 0, -1, pawn);
                target.TakeDamage(dinfo);
                return false;
            }
        }

        protected override void CheckResourceDepletion()
        {
            float checkRadius = 60f; // 与 FindWorkTarget 对齐
            // Unlike FindWorkTarget, reachability is tested from the beacon's cell and rock
            // forbidden to the player is skipped, since no drone is involved.
            Thing found = GenClosest.ClosestThing_Global(
                Position,
                Map.listerThings.AllThings,
                checkRadius,
                t => t.def != null && t.def.mineable
                    && t.def.building != null && t.def.building.isResourceRock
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
