// The host's part, and no more: load the mod, build a map with rock, trees and wild animals, deploy
// each relic at a picked cell and tick until its beacon has gone offline and its drones have left.
// An optional seed argument fixes the beacon's 10% raid roll.
using System;
using System.IO;
using System.Linq;
using AutoBeacon;
using RimWorld;
using Verse;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
Console.WriteLine("已加载模组：" + PlayDataLoader.LoadAllPlayData(root));
// A seed passed as the first argument makes a run repeatable. Otherwise the tick count is used,
// and it is printed so the run can be replayed.
int seed = args.Length > 0 ? int.Parse(args[0]) : Environment.TickCount;
Rand.Seed = seed;
Console.WriteLine("随机种子：" + seed);

IntVec3 landing = new IntVec3(60, 0, 60);
foreach (string relicName in new[] { "AutoBeacon_MiningRelic", "AutoBeacon_LoggingRelic", "AutoBeacon_HuntingRelic" })
{
    Map map = new Map(120, 120);
    // Each relic gets a new generator from the same seed, so all three maps put their rock, trees
    // and deer on the same cells.
    var layout = new Random(seed);
    void Place(string defName, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Next's upper bound is exclusive, so each offset runs from -50 to 50. Around (60, 60)
            // that gives cells 10..110, which lie inside the 120 by 120 map.
            IntVec3 cell = new IntVec3(landing.x + layout.Next(-50, 51), 0, landing.z + layout.Next(-50, 51));
            GenPlace.TryPlaceThing(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName)), cell, map, ThingPlaceMode.Near);
        }
    }
    Place("MineableSteel", 16);
    Place("Granite", 10);
    Place("Plant_TreeOak", 24);
    Place("Deer", 6);

    Thing relic = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(relicName));
    // The stack holds two, so deploying one must leave exactly 1, which the check below tests.
    relic.stackCount = 2;
    GenSpawn.Spawn(relic, new IntVec3(2, 0, 2), map);
    // Single throws unless the relic's comps together offer exactly one gizmo.
    var deploy = (Command_Action)((ThingWithComps)relic).AllComps.SelectMany(c => c.CompGetGizmosExtra()).Single();
    deploy.action();
    // Answers any pending targeting with the landing cell. The Single below then throws unless
    // exactly one beacon is on the map.
    Find.Targeter.Choose(landing);
    var beacon = map.listerThings.AllThings.OfType<Building_AutoBeacon>().Single();
    if (relic.stackCount != 1 || !Find.Effects.Contains("DropPod")) throw new InvalidOperationException("信标未经空投舱送达");
    Console.WriteLine($"\n== {relic.def.label}：{deploy.defaultLabel}，剩余 {relic.stackCount}；{beacon.def.label}由空投舱送达 {beacon.Position}");

    int messages = 0, letters = 0;
    string inspect = "";
    // The loop stops once the beacon is destroyed and no lord still owns a pawn, or after 70000
    // ticks.
    for (int tick = 1; tick <= 70000 && (!beacon.Destroyed || map.lords.Any(l => l.ownedPawns.Count > 0)); tick++)
    {
        map.MapTick();
        // The inspect string is printed on one line, and only when it differs from the last one
        // printed.
        if (!beacon.Destroyed && beacon.GetInspectString().Replace("\n", "，") is string now && now != inspect)
            Console.WriteLine($"[{tick}] {inspect = now}");
        // Skipping the counts saved on the previous tick prints only the letters and messages
        // added during this one.
        foreach (Letter l in Find.LetterStack.letters.Skip(letters)) Console.WriteLine($"[{tick}] 信件：{l.label} — {l.text.Replace("\n", " ")}");
        foreach (string m in Messages.received.Skip(messages)) Console.WriteLine($"[{tick}] 消息：{m}");
        messages = Messages.received.Count;
        letters = Find.LetterStack.letters.Count;
        if (beacon.Destroyed && !map.lords.Any(l => l.ownedPawns.Count > 0)) Console.WriteLine($"[{tick}] 所有单位已撤离地图");
    }
}
