// Stand-in for the host game's save system (not the game): a map's things and lords are written to
// XML and read back in two passes, values first, then references to the loaded objects. What a
// pawn carries is not saved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Verse.AI.Group;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs }
    public enum LookMode { Reference }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;
        static Dictionary<string, ILoadReferenceable> loaded;

        /// <summary>Runs body inside the child node label; when loading, only if that node exists.</summary>
        internal static void EnterNode(string label, Action body)
        {
            // EnterNode here takes the body as an action and restores the parent node itself.
            // RimWorld's Scribe.EnterNode returns a bool and needs a matching ExitNode call.
            XElement parent = node, child = parent.Element(label);
            if (mode == LoadSaveMode.Saving) parent.Add(child = new XElement(label));
            if (child == null) return;
            node = child;
            try { body(); } finally { node = parent; }
        }

        static void Expose(XElement e, Action body)
        {
            node = e;
            body();
        }

        internal static T Resolve<T>(string id) where T : class
            => id != null && loaded.TryGetValue(id, out ILoadReferenceable r) ? r as T : null;

        /// <summary>
        /// RimWorld's Scribe has no SaveMap or LoadMap. Here a map's things and lords go to and
        /// from one XML string.
        /// </summary>
        public static string SaveMap(Map map)
        {
            var root = new XElement("map", new XAttribute("width", map.Size.x), new XAttribute("height", map.Size.z));
            mode = LoadSaveMode.Saving;
            foreach (Thing t in map.listerThings.AllThings)
            {
                var e = new XElement("thing", new XAttribute("def", t.def.defName));
                root.Add(e);
                Expose(e, t.ExposeData);
            }
            foreach (Lord l in map.lords)
            {
                var e = new XElement("lord", new XAttribute("job", l.LordJob.GetType().FullName));
                root.Add(e);
                Expose(e, l.ExposeData);
            }
            mode = LoadSaveMode.Inactive;
            return root.ToString();
        }

        public static Map LoadMap(string xml)
        {
            XElement root = XElement.Parse(xml);
            Map map = new Map((int)root.Attribute("width"), (int)root.Attribute("height"));
            var things = root.Elements("thing").Select(e => (e, (Thing)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed((string)e.Attribute("def"))))).ToList();
            var lords = root.Elements("lord").Select(e => (e, new Lord { Map = map, LordJob = (LordJob)Activator.CreateInstance(GenTypes.GetTypeInAnyAssembly((string)e.Attribute("job"))) })).ToList();
            loaded = new Dictionary<string, ILoadReferenceable>();
            foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs })
            {
                mode = pass;
                foreach ((XElement e, Thing t) in things) Expose(e, t.ExposeData);
                foreach ((XElement e, Lord l) in lords) Expose(e, l.ExposeData);
                if (pass == LoadSaveMode.LoadingVars)
                    foreach (ILoadReferenceable r in things.Select(x => (ILoadReferenceable)x.Item2).Concat(lords.Select(x => x.Item2)))
                        loaded[r.GetUniqueLoadID()] = r;
            }
            mode = LoadSaveMode.Inactive;
            foreach ((XElement _, Thing t) in things) GenSpawn.Spawn(t, t.Position, map, true);
            foreach ((XElement _, Lord l) in lords)
            {
                map.lords.Add(l);
                l.Start(l.curToilIndex);
            }
            return map;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving && !EqualityComparer<T>.Default.Equals(value, defaultValue))
                Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.node.Element(label) is XElement e ? (T)PlayDataLoader.FromString(e.Value, typeof(T)) : defaultValue;
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : class, ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null)
                Scribe.node.Add(new XElement(label, refee.GetUniqueLoadID()));
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = Scribe.Resolve<T>((string)Scribe.node.Element(label));
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode) where T : class, ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving && list != null)
                Scribe.node.Add(new XElement(label, list.Select(r => new XElement("li", r?.GetUniqueLoadID() ?? "null"))));
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && Scribe.node.Element(label) is XElement e)
                list = e.Elements("li").Select(li => Scribe.Resolve<T>(li.Value)).ToList();
        }
    }
}
