/*
 * Checks how drones pick, carry out and finish the beacon's work, by setting pawns on the work
 * duty directly or deploying through Host, then ticking the map. Drone gives a pawn the same duty
 * focus and radius as the lord's work toil, so single-tick tests can read the job a drone chooses
 * without a lord. Other tests call the beacon's OnWorkHit, OnCombatKill and DumpInventory directly
 * to pin exact yields, counts and the quota's end, and the last test round-trips a map through
 * Scribe and checks it keeps ticking in step with the original.
 */
using System.Collections.Generic;
using System.Linq;
using AutoBeacon;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

public class DroneTests
{
    /// <summary>A drone of the given race on the beacon's work duty, as the lord's work toil sets it.</summary>
    static Pawn Drone(string race, Map map, Thing beacon, int x, int z)
    {
        Pawn drone = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(race));
        GenSpawn.Spawn(drone, new IntVec3(x, 0, z), map);
        drone.mindState.duty = new PawnDuty(DefDatabase<DutyDef>.GetNamed("AutoBeacon_WorkDuty"), beacon, 30f);
        return drone;
    }

    /// <summary>
    /// An unspawned stack of the named def, ready to be put into a drone's inventory.
    /// </summary>
    static Thing Stack(string def, int count)
    {
        Thing t = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def));
        t.stackCount = count;
        return t;
    }

    /// <summary>
    /// The rows say a load of 75 is enough to deposit before working, while 74 still gathers; with
    /// no target, any load above zero is deposited, an empty drone takes no job, and once the
    /// beacon is gone even a full drone gets none.
    /// </summary>
    [Theory]
    [InlineData(75, true, true, "AutoBeacon_Deposit")]
    [InlineData(74, true, true, "AutoBeacon_Gather")]
    [InlineData(10, false, true, "AutoBeacon_Deposit")]
    [InlineData(0, false, true, null)]
    [InlineData(80, true, false, null)]
    public void WorkDutyPicksDepositThenWorkThenPartialDepositThenNothing(int carried, bool rock, bool beaconAlive, string job)
    {
        Map map = Host.NewMap();
        var beacon = Host.Spawn<Building_AutoBeacon>("AutoBeacon_MiningBeacon", map, 60, 60);
        Thing target = rock ? Host.Spawn<Mineable>("MineableSteel", map, 70, 60) : null;
        Pawn drone = Drone("Mech_Tunneler", map, beacon, 50, 60);
        if (carried > 0) drone.inventory.innerContainer.TryAdd(Stack("Steel", carried));
        if (!beaconAlive) beacon.Destroy();
        // One tick is enough for the drone's duty to choose its job.
        map.MapTick();
        Assert.Equal(job, drone.CurJob?.def.defName);
        // A gather job must aim at the spawned rock itself.
        if (job == "AutoBeacon_Gather") Assert.Same(target, drone.CurJob.targetA.Thing);
    }

    [Fact]
    public void MiningDronesMineResourceRockAndDepositTheYield()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_MiningBeacon", map);
        var granite = Host.Spawn<Mineable>("Granite", map, 55, 60);
        var rock = Host.Spawn<Mineable>("MineableSteel", map, 70, 60);
        // The steel rock must be mined and its yield of 40 deposited, while plain granite is left
        // alone.
        Host.TickUntil(map, () => Host.Line(beacon, 1) == "进度：40/500");
        Assert.True(rock.Destroyed);
        Assert.False(granite.Destroyed);
        Assert.Contains("Mine", Find.Effects);
        Assert.Contains(Host.Drones(map), d => d.skills.xp[SkillDefOf.Mining] > 0);
    }

    [Theory]
    [InlineData("Mech_Tunneler", 66)]
    [InlineData("Mech_Scyther", 200)]
    public void StrikesComeEvery100TicksOverWorkSpeedFlooredAtHalf(string race, int gap)
    {
        Map map = Host.NewMap();
        var beacon = Host.Spawn<Building_AutoBeacon>("AutoBeacon_MiningBeacon", map, 60, 60);
        var rock = Host.Spawn<Mineable>("MineableSteel", map, 62, 60);
        Drone(race, map, beacon, 61, 60);
        var hits = new List<int>();
        // The loop records the tick of each hit until it has two, and the gap between them is the
        // strike interval.
        for (int t = 0; hits.Count < 2; t++)
        {
            int hp = rock.HitPoints;
            map.MapTick();
            if (rock.HitPoints < hp) hits.Add(t);
        }
        // For the tunneler the expected 66 is the truncated 100 / 1.5; the scyther's speed is
        // floored at 0.5, giving 100 / 0.5 = 200.
        Assert.Equal(gap, hits[1] - hits[0]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MiningHitsNaturalRockHarderAndTheLastHitYieldsByDifficulty(bool raid)
    {
        Map map = Host.NewMap();
        var beacon = Host.Spawn<Building_AutoBeacon>("AutoBeacon_MiningBeacon", map, 60, 60);
        beacon.isBadBeacon = raid;
        Pawn drone = Drone("Mech_Tunneler", map, beacon, 10, 10);
        var steel = Host.Spawn<Mineable>("MineableSteel", map, 20, 20);
        var components = Host.Spawn<Mineable>("MineableComponentsIndustrial", map, 30, 30);
        // Neither first hit destroys its rock, so both report false, leaving steel at 320 and
        // components at 160.
        Assert.False(beacon.OnWorkHit(steel, drone));
        Assert.False(beacon.OnWorkHit(components, drone));
        Assert.Equal((320, 160), (steel.HitPoints, components.HitPoints));

        // At a mine-yield factor of 0.5, the killing hit on steel puts 20 steel into the drone's
        // inventory and returns true; the MiningBreak effect appears only in raid mode.
        Find.Storyteller.difficulty.mineYieldFactor = 0.5f;
        steel.HitPoints = 80;
        Assert.True(beacon.OnWorkHit(steel, drone));
        Assert.Equal(20, drone.inventory.innerContainer.Single().stackCount);
        Assert.True(steel.Destroyed);
        Assert.Equal(raid, Find.Effects.Contains("MiningBreak"));
    }

    [Fact]
    public void LoggingDronesFellMatureTreesAndDepositTheWood()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_LoggingBeacon", map);
        Assert.Equal(8, Host.Drones(map).Count(d => d.def.defName == "Mech_Agrihand"));
        var sapling = Host.Spawn<Plant>("Plant_TreeOak", map, 50, 60);
        // A half-grown tree is not felled; only the mature one counts, giving 25 wood and 25
        // progress.
        sapling.Growth = 0.5f;
        var tree = Host.Spawn<Plant>("Plant_TreeOak", map, 70, 60);
        Host.TickUntil(map, () => Host.Line(beacon, 1) == "进度：25/500");
        Assert.True(tree.Destroyed);
        Assert.False(sapling.Destroyed);
        Assert.Contains("Designate_CutPlants", Find.Effects);
        Assert.Equal(25, map.listerThings.AllThings.Single(t => t.def.defName == "WoodLog").stackCount);
    }

    [Fact]
    public void RaidLoggingLeavesNoWoodOnTheMap()
    {
        Map map = Host.NewMap();
        var beacon = Host.Spawn<Building_AutoBeacon>("AutoBeacon_LoggingBeacon", map, 60, 60);
        Pawn drone = Drone("Mech_Agrihand", map, beacon, 10, 10);
        var tree = Host.Spawn<Plant>("Plant_TreeOak", map, 20, 20);
        tree.HitPoints = 20;
        // In raid mode the felled tree's 25 wood goes straight into the drone's inventory, so none
        // is left on the map.
        Assert.True(beacon.OnWorkHit(tree, drone));
        Assert.Equal(25, drone.inventory.innerContainer.Single().stackCount);
        Assert.DoesNotContain(map.listerThings.AllThings, t => t.def.defName == "WoodLog");
    }

    [Fact]
    public void HuntingDronesKillAWildAnimalAndCountIt()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_HuntingBeacon", map);
        var tame = Host.Spawn<Pawn>("Deer", map, 50, 60);
        tame.Faction = Faction.OfPlayer;
        var deer = Host.Spawn<Pawn>("Deer", map, 70, 60);
        var hits = new List<int>();
        // The loop stops when the deer dies, or after 2000 ticks so it cannot run forever.
        for (int t = 0; !deer.Dead && t < 2000; t++)
        {
            int hp = deer.HitPoints;
            map.MapTick();
            if (deer.HitPoints < hp && hits.Count == 0) deer.Position = new IntVec3(80, 0, 60); // it runs off after the first hit
            if (deer.HitPoints < hp) hits.Add(t);
        }
        // The gaps between successive hits on the deer must be 70 and then 60 ticks.
        Assert.Equal(new[] { 70, 60 }, hits.Zip(hits.Skip(1), (a, b) => b - a));
        Host.TickUntil(map, () => Host.Line(beacon, 1) == "进度：1/5", 2);
        // The player's tame deer must be left alive, and the wild deer's corpse must not be
        // forbidden to the player.
        Assert.False(tame.Dead);
        Assert.False(deer.Corpse.IsForbidden(Faction.OfPlayer));
    }

    [Fact]
    public void AHuntCutShortByTheDronesDeathCountsNoKill()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_HuntingBeacon", map);
        var deer = Host.Spawn<Pawn>("Deer", map, 70, 60);
        // Waits for the first hit on the deer, then kills the drone whose job targets it; the
        // interrupted hunt must leave progress at zero.
        Host.TickUntil(map, () => deer.HitPoints < deer.MaxHitPoints, 200);
        Host.Drones(map).Single(d => d.CurJob?.targetA.Thing == deer).Kill();
        Assert.Equal("进度：0/5", Host.Line(beacon, 1));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void KillKeepsTheCorpseOnlyInAssistMode(bool raid)
    {
        Map map = Host.NewMap();
        var beacon = Host.Spawn<Building_AutoBeacon>("AutoBeacon_HuntingBeacon", map, 60, 60);
        beacon.isBadBeacon = raid;
        var deer = Host.Spawn<Pawn>("Deer", map, 70, 60);
        deer.Kill();
        // The kill counts toward progress in both modes, but only raid mode destroys the corpse.
        beacon.OnCombatKill(deer, null);
        Assert.Equal(raid, deer.Corpse.Destroyed);
        Assert.Equal("进度：1/5", Host.Line(beacon, 1));
    }

    [Fact]
    public void DepositCrossingTheQuotaEndsTheBeaconAndLaterLoadsAreDropped()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_MiningBeacon", map);
        var drones = Host.Drones(map);
        // Drone 0 is moved away from the beacon with 30 steel, so its deposit job is still under
        // way when the quota ends.
        drones[0].Position = new IntVec3(10, 0, 60);
        drones[0].inventory.innerContainer.TryAdd(Stack("Steel", 30));
        map.MapTick();
        Assert.Equal("AutoBeacon_Deposit", drones[0].CurJob.def.defName);

        drones[1].inventory.innerContainer.TryAdd(Stack("Steel", 480));
        // A deposit of 480 stays under the 500 quota; adding 35 makes 515, which reaches the quota
        // and ends the beacon.
        beacon.DumpInventory(drones[1]);
        Assert.False(beacon.Destroyed);
        drones[1].inventory.innerContainer.TryAdd(Stack("Steel", 35));
        beacon.DumpInventory(drones[1]);
        Assert.Equal("配额达标", Find.LetterStack.letters.Single().label);
        Assert.Contains("进度：515/500", Find.LetterStack.letters.Single().text);
        Assert.True(beacon.Destroyed);
        Assert.Equal("信标已离线：配额达标", Messages.received.Last());

        // Once the beacon is gone, drone 0's load must land on the map as a single stack of 30
        // steel.
        Host.TickUntil(map, () => drones[0].inventory.innerContainer.TotalStackCount == 0, 200);
        Assert.Equal(30, map.listerThings.AllThings.Single(t => t.def.defName == "Steel").stackCount);
    }

    [Fact]
    public void SaveAndLoadBringBackTheBeaconItsDronesLordAndJobs()
    {
        Map map = Host.NewMap();
        var beacon = Host.Deploy("AutoBeacon_MiningBeacon", map);
        Host.Spawn<Mineable>("MineableSteel", map, 70, 60);
        Host.Spawn<Mineable>("MineableSteel", map, 50, 60);
        Host.Tick(map, 120);
        string saved = Scribe.SaveMap(map);
        Assert.Contains("ticksToPickHit", saved);

        Map loaded = Scribe.LoadMap(saved);
        // Saving the loaded map must give back the same text, so nothing is lost or reordered in
        // the round trip.
        Assert.Equal(saved, Scribe.SaveMap(loaded));
        var copy = loaded.listerThings.AllThings.OfType<Building_MiningBeacon>().Single();
        Assert.Equal(beacon.GetInspectString(), copy.GetInspectString());
        Assert.All(Host.Drones(loaded), d => Assert.Same(copy, d.mindState.duty.focus.Thing));
        Assert.Equal(Host.Drones(loaded), loaded.lords.Single().ownedPawns);

        Host.Tick(map, 300);
        Host.Tick(loaded, 300);
        // Ticking the original and the loaded map 300 ticks each must still give identical saves.
        Assert.Equal(Scribe.SaveMap(map), Scribe.SaveMap(loaded));
    }
}
