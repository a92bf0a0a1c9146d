// Does the host's part for the tests: loads the mod's folder once, builds maps and ticks them.
using System.IO;
using System.Linq;
using System.Collections.Generic;
using AutoBeacon;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    /// <summary>
    /// Runs once before Host is first used, so every test shares the play data loaded here.
    /// </summary>
    static Host()
    {
        // Climbs parent folders from the test binaries until one holds About/About.xml, taking
        // that folder as the mod's root.
        string root = System.AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
        PlayDataLoader.LoadAllPlayData(root);
    }

    public static Map NewMap() => new Map(120, 120);

    public static T Spawn<T>(string def, Map map, int x, int z) where T : Thing
        => (T)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def)), new IntVec3(x, 0, z), map);

    public static void Tick(Map map, int ticks)
    {
        for (int i = 0; i < ticks; i++) map.MapTick();
    }

    /// <summary>A beacon at (60, 60) ticked through its deployment, then set to the given mode.</summary>
    public static Building_AutoBeacon Deploy(string def, Map map, bool raid = false)
    {
        var beacon = Spawn<Building_AutoBeacon>(def, map, 60, 60);
        // Deployment finishes in the default mode, because the raid flag is only set afterwards.
        Tick(map, 600);
        beacon.isBadBeacon = raid;
        return beacon;
    }

    /// <summary>
    /// An index of 0 gives the inspect string's first line.
    /// </summary>
    public static string Line(Building_AutoBeacon beacon, int line) => beacon.GetInspectString().Split('\n')[line];

    /// <summary>
    /// Every spawned pawn that is not an animal counts.
    /// </summary>
    public static List<Pawn> Drones(Map map) => map.mapPawns.AllPawnsSpawned.Where(p => !p.RaceProps.Animal).ToList();

    public static void TickUntil(Map map, System.Func<bool> done, int limit = 20000)
    {
        // Stops once done holds; the assert fails the test if limit ticks pass first.
        for (int i = 0; i < limit && !done(); i++) map.MapTick();
        Assert.True(done());
    }
}
