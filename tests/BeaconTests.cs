/*
 * Drives beacon deployment and lifetime through the host stubs and the Host helper, from the
 * relic's one gizmo to the beacon's end. The relic tests press the gizmo's action and then answer
 * or cancel Find.Targeter. The rest spawn or deploy a beacon on a fresh map, tick it, and read its
 * inspect lines, the recorded effects, the received messages, the letters and the map's lords.
 * Each test starts from Host.NewMap, which resets those global records through the Map
 * constructor.
 */
using System.Linq;
using AutoBeacon;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Xunit;

public class BeaconTests
{
    /// <summary>
    /// Spawns the named relic at (2, 2) with the given stack and returns the single gizmo offered
    /// across all of its comps; Single fails the test if the comps offer none or more than one.
    /// </summary>
    static (Map, ThingWithComps, Command_Action) Relic(string def, int stack)
    {
        Map map = Host.NewMap();
        var relic = Host.Spawn<ThingWithComps>(def, map, 2, 2);
        relic.stackCount = stack;
        return (map, relic, (Command_Action)relic.AllComps.SelectMany(c => c.CompGetGizmosExtra()).Single());
    }

    [Fact]
    public void RelicGizmoDropsItsBeaconAndUsesOneRelic()
    {
        var (map, relic, deploy) = Relic("AutoBeacon_LoggingRelic", 2);
        Assert.Equal("部署信标", deploy.defaultLabel);
        Assert.Equal("UI/Designators/LandingPoint", deploy.icon.name);
        deploy.action();
        // Picking the cell finishes the targeting that the action started, so the beacon only
        // exists after this line.
        Find.Targeter.Choose(new IntVec3(40, 0, 40));

        var beacon = map.listerThings.AllThings.OfType<Building_LoggingBeacon>().Single();
        Assert.Equal(new IntVec3(40, 0, 40), beacon.Position);
        Assert.True(beacon.isManuallyConfigured);
        Assert.Contains("DropPod", Find.Effects);
        // A stack of 2 loses exactly one relic, and the rest stays spawned on the map.
        Assert.Equal(1, relic.stackCount);
        Assert.True(relic.Spawned);
    }

    [Fact]
    public void RelicIsKeptOnCancelOrOutOfBoundsAndTheLastOneIsUsedUp()
    {
        var (map, relic, deploy) = Relic("AutoBeacon_MiningRelic", 1);
        deploy.action();
        // Cancelling, and then choosing a cell outside the map, must each leave the single relic
        // untouched and place no beacon.
        Find.Targeter.StopTargeting();
        deploy.action();
        Find.Targeter.Choose(new IntVec3(120, 0, 5));
        Assert.Empty(map.listerThings.AllThings.OfType<Building_AutoBeacon>());
        Assert.False(relic.Destroyed);

        deploy.action();
        Find.Targeter.Choose(new IntVec3(60, 0, 60));
        Assert.True(relic.Destroyed);

        // A deployer whose props are freshly constructed, with nothing configured on them, must
        // not start targeting when its action runs.
        var bare = new Comp_BeaconDeployer { parent = relic, props = new CompProperties_BeaconDeployer() };
        ((Command_Action)bare.CompGetGizmosExtra().Single()).action();
        Assert.False(Find.Targeter.IsTargeting);
    }

    [Fact]
    public void BeaconBootsThenDeploysItsDronesOnceUnderALord()
    {
        Rand.Seed = 1;
        Map map = Host.NewMap();
        var beacon = Host.Spawn<Building_MiningBeacon>("AutoBeacon_MiningBeacon", map, 60, 60);
        Assert.Contains("PowerBeam", Find.Effects);
        // After 599 ticks the beacon is still in its analysing mode with no drones; the next tick,
        // the 600th, deploys all five at once.
        Host.Tick(map, 599);
        Assert.Empty(Host.Drones(map));
        Assert.Equal("模式：分析中...", Host.Line(beacon, 0));

        Host.Tick(map, 1);
        var drones = Host.Drones(map);
        Assert.Equal(5, drones.Count);
        Assert.All(drones, d => Assert.Equal("Mech_Tunneler", d.def.defName));
        Assert.Equal(new[] { "正在部署采矿单位..." }, Messages.received);
        Lord lord = map.lords.Single();
        Assert.IsType<LordJob_AutoTask>(lord.LordJob);
        Assert.All(drones, d =>
        {
            Assert.Equal("AutoBeacon_WorkDuty", d.mindState.duty.def.defName);
            Assert.Same(beacon, d.mindState.duty.focus.Thing);
            Assert.Equal(30f, d.mindState.duty.radius);
        });

        // A further 1200 ticks must add no message and no second lord, so the deployment runs only
        // once.
        Host.Tick(map, 1200);
        Assert.Single(Messages.received);
        Assert.Single(map.lords);
    }

    [Fact]
    public void RaidRollDecidesTheDeployMessageAndMode()
    {
        bool sawRaid = false, sawAssist = false;
        // Seeds are tried in turn until both a raid roll and an assist roll have been seen, and
        // each run's single message must match the mode its first inspect line reports.
        for (int seed = 0; !(sawRaid && sawAssist); seed++)
        {
            Rand.Seed = seed;
            Map map = Host.NewMap();
            var beacon = Host.Spawn<Building_AutoBeacon>("AutoBeacon_HuntingBeacon", map, 60, 60);
            Host.Tick(map, 600);
            bool raid = Host.Line(beacon, 0) == "模式：掠夺模式";
            Assert.Equal(raid ? "信标启动异常：检测到异常工作单元。该批单位可能执行掠夺协议。" : "正在部署狩猎单位...", Messages.received.Single());
            sawRaid |= raid;
            sawAssist |= !raid;
        }
    }

    [Fact]
    public void DamageIsAbsorbedForTheFirst900Ticks()
    {
        Map map = Host.NewMap();
        var beacon = Host.Spawn<Building_AutoBeacon>("AutoBeacon_HuntingBeacon", map, 60, 60);
        // Damage at tick 899 is fully absorbed, leaving 300 HP; at tick 900 the same 50 lands,
        // giving 250.
        Host.Tick(map, 899);
        beacon.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 50));
        Assert.Equal(300, beacon.HitPoints);
        Host.Tick(map, 1);
        beacon.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 50));
        Assert.Equal(250, beacon.HitPoints);
    }

    [Fact]
    public void LosingSixtyPercentOfMaxDronesEndsTheBeaconAndTheRestLeave()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_LoggingBeacon", map);
        var drones = Host.Drones(map);
        // Losing 4 of 8 drones is 50%, under the 60% threshold, so the beacon survives; the fifth
        // loss makes 5/8 = 62.5% and ends it.
        drones.Take(4).ToList().ForEach(d => d.Kill());
        Host.Tick(map, 60);
        Assert.False(beacon.Destroyed);
        Assert.Equal("活跃单位：4/8", Host.Line(beacon, 2));

        drones[4].Kill();
        Host.Tick(map, 60);
        Letter letter = Find.LetterStack.letters.Single();
        Assert.Equal("信标任务中断", letter.label);
        Assert.Contains("战损 5/8", letter.text);
        Assert.True(beacon.Destroyed);
        Assert.Contains("信标离线", Find.Effects);
        Assert.Equal("信标已离线：战损过高", Messages.received.Last());
        Assert.IsType<LordToil_ExitMap>(map.lords.Single().CurLordToil);
        // The survivors' lord switches to its exit toil, and all drones must be gone within the
        // tick limit.
        Host.TickUntil(map, () => Host.Drones(map).Count == 0, 200);
    }

    [Fact]
    public void ThreeEmptyScansInARowEndTheBeacon()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_MiningBeacon", map);
        var deer = Host.Spawn<Pawn>("Deer", map, 100, 100);
        Host.Tick(map, 3000 - 600);
        var rock = Host.Spawn<Mineable>("MineableSteel", map, 70, 70);
        // The deer's reservation on the rock keeps the drones from claiming it during this scan.
        deer.Reserve(rock, null);
        Host.Tick(map, 600);
        rock.Destroy();
        Host.Tick(map, 1200);
        Assert.False(beacon.Destroyed);
        Host.Tick(map, 600);
        Assert.Equal("资源枯竭", Find.LetterStack.letters.Single().label);
        Assert.Equal("信标已离线：资源枯竭", Messages.received.Last());
    }

    [Fact]
    public void BeaconRunsOutOfTimeAt60000Ticks()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_MiningBeacon", map, raid: true);
        Assert.Equal("模式：掠夺模式", Host.Line(beacon, 0));
        Assert.Equal("剩余时间：23小时", Host.Line(beacon, 3));
        var deer = Host.Spawn<Pawn>("Deer", map, 100, 100);
        deer.Reserve(Host.Spawn<Mineable>("MineableSteel", map, 70, 70), null);
        // The letter must be absent one tick before the time limit and present on the very next
        // tick, which pins the boundary exactly.
        Host.Tick(map, 60000 - 601);
        Assert.Empty(Find.LetterStack.letters);
        Host.Tick(map, 1);
        Assert.Equal("信标时间耗尽", Find.LetterStack.letters.Single().label);
        Assert.True(beacon.Destroyed);
        Assert.Equal("剩余时间：即将结束", Host.Line(beacon, 3));
    }

    [Fact]
    public void KilledBeaconSendsItsDronesAway()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_HuntingBeacon", map);
        Host.Tick(map, 300);
        beacon.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 1000));
        Assert.True(beacon.Destroyed);
        Assert.IsType<LordToil_ExitMap>(map.lords.Single().CurLordToil);
    }
}
