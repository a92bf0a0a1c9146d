/*
 * Turns a relic item into a beacon: its gizmo starts location targeting, and the chosen cell
 * receives the configured beacon def by drop pod. One relic from the stack is consumed only after
 * an in-bounds cell is picked; cancelling or picking out of bounds leaves it intact.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;
using RimWorld;
using UnityEngine;

namespace AutoBeacon
{
    public class CompProperties_BeaconDeployer : CompProperties
    {
        /// <summary>
        /// Def of the beacon building to drop; with none set, the gizmo does nothing.
        /// </summary>
        public ThingDef beaconDef;

        public CompProperties_BeaconDeployer()
        {
            // Ties these properties to the comp class that reads them.
            compClass = typeof(Comp_BeaconDeployer);
        }
    }

    public class Comp_BeaconDeployer : ThingComp
    {
        private CompProperties_BeaconDeployer Props => (CompProperties_BeaconDeployer)props;

        private void StartDeploy()
        {
            ThingDef beaconDef = Props.beaconDef;
            if (beaconDef == null) return;

            // The map is captured when targeting starts and reused inside the callback.
            Map map = parent.Map;

            // 开始瞄准信标落点
            Find.Targeter.BeginTargeting(
                new TargetingParameters
                {
                    canTargetLocations = true,
                    canTargetSelf = false
                },
                delegate (LocalTargetInfo target)
                {
                    IntVec3 cell = target.Cell;
                    if (!cell.InBounds(map)) return;

                    // 生成信标实体
                    Thing spawned = ThingMaker.MakeThing(beaconDef);
                    // 标记为手动配置
                    if (spawned is Building_AutoBeacon beacon)
                    {
                        // Marks beacons placed from the relic; beacons spawned any other way keep
                        // the false default.
                        beacon.isManuallyConfigured = true;
                    }

                    List<Thing> things = new List<Thing> { spawned };

                    // The beacon arrives by drop pod near the chosen cell; afterwards one relic is
                    // consumed, splitting one off a larger stack so the rest remains.
                    DropPodUtility.DropThingsNear(
                        cell, map, things,
                        110, false, false, true, true, true, null
                    );

                    // 消耗遗物
                    if (parent.stackCount > 1)
                        parent.SplitOff(1).Destroy(DestroyMode.Vanish);
                    else
                        parent.Destroy(DestroyMode.Vanish);
                },
                (Pawn)null);
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            // A single button whose action opens the targeter.
            yield return new Command_Action
            {
                defaultLabel = "部署信标",
                defaultDesc = "激活此信标需要选择落点位置。",
                icon = ContentFinder<Texture2D>.Get("UI/Designators/LandingPoint"),
                action = StartDeploy
            };
        }
    }
}
