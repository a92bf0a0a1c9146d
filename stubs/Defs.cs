// Stand-in for the host game's def types and def database (not the game): defs are read from the
// host's own stand-in HostDefs.xml and the mod's Defs/ folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Def
    {
        public string defName, label, description;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public List<CompProperties> comps = new List<CompProperties>();
        public Dictionary<StatDef, float> statBases = new Dictionary<StatDef, float>();
        public GraphicData graphicData;
        public BuildingProperties building;
        public PlantProperties plant;
        public RaceProperties race;
        public bool mineable;
        public int stackLimit = 1;
    }

    public class GraphicData { public string texPath; }

    public class BuildingProperties
    {
        public bool isResourceRock, isNaturalRock;
        public ThingDef mineableThing;
        public int mineableYield;
    }

    public class PlantProperties
    {
        public bool tree;
        public float harvestYield;
        public ThingDef harvestedThingDef;
        public bool IsTree => tree;
    }

    public class RaceProperties
    {
        public bool animal;
        public bool Animal => animal;
    }

    public class PawnKindDef : Def { public ThingDef race; }
    public class JobDef : Def { public Type driverClass; }
    public class SoundDef : Def { }
    public class DamageDef : Def { }
    public class MessageTypeDef : Def { }
    public class LetterDef : Def { }

    public class EffecterDef : Def
    {
        public Effecter Spawn() => new Effecter(this);
    }

    public static class DefDatabase<T> where T : Def
    {
        /// <summary>
        /// When errorOnFail is true, this stub throws KeyNotFoundException for a missing def.
        /// RimWorld's DefDatabase instead logs an error and returns null.
        /// </summary>
        public static T GetNamed(string defName, bool errorOnFail = true) => (T)GenDefDatabase.Lookup(typeof(T), defName, errorOnFail);
    }

    internal static class GenDefDatabase
    {
        internal static readonly Dictionary<(Type, string), Def> all = new Dictionary<(Type, string), Def>();

        internal static Def Lookup(Type type, string defName, bool errorOnFail)
        {
            if (all.TryGetValue((type, defName), out Def def) || !errorOnFail) return def;
            throw new KeyNotFoundException($"No {type.Name} named {defName}");
        }
    }

    internal static class GenTypes
    {
        internal static Type GetTypeInAnyAssembly(string fullName)
            => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null)
               ?? throw new TypeLoadException("No type " + fullName);
    }

    /// <summary>Loads a mod folder as the host does: About/About.xml, the assemblies in Assemblies/,
    /// then the host's defs and the mod's Defs/*.xml; each element's name is its def type, each child
    /// a field, with defs referred to by defName and a Class attribute naming a subclass.</summary>
    public static class PlayDataLoader
    {
        internal static string modRoot;

        /// <summary>
        /// RimWorld's LoadAllPlayData takes a recovering flag and returns nothing. This one takes
        /// the mod folder and returns the mod's name.
        /// </summary>
        public static string LoadAllPlayData(string modFolder)
        {
            modRoot = modFolder;
            string name = XElement.Load(Path.Combine(modFolder, "About", "About.xml")).Element("name").Value;
            foreach (string dll in Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll"))
                Assembly.Load(AssemblyName.GetAssemblyName(dll));

            var files = new List<XElement> { XElement.Load(typeof(Def).Assembly.GetManifestResourceStream("HostDefs.xml")) };
            files.AddRange(Directory.GetFiles(Path.Combine(modFolder, "Defs"), "*.xml", SearchOption.AllDirectories).Select(XElement.Load));
            GenDefDatabase.all.Clear();
            var loaded = new List<(Def, XElement)>();
            foreach (XElement e in files.SelectMany(f => f.Elements()))
            {
                Type type = typeof(Def).Assembly.GetTypes().First(t => t.Name == e.Name.LocalName && typeof(Def).IsAssignableFrom(t));
                Def def = (Def)Activator.CreateInstance(type);
                def.defName = e.Element("defName").Value;
                GenDefDatabase.all[(type, def.defName)] = def;
                loaded.Add((def, e));
            }
            foreach ((Def def, XElement e) in loaded) Fill(def, e);
            foreach (Type defOf in typeof(Def).Assembly.GetTypes().Where(t => t.Name.EndsWith("DefOf")))
                foreach (FieldInfo f in defOf.GetFields())
                    f.SetValue(null, GenDefDatabase.Lookup(f.FieldType, f.Name, true));
            return name;
        }

        static object Fill(object obj, XElement e)
        {
            foreach (XElement child in e.Elements())
            {
                // An element that names no field throws here. RimWorld logs an XML error for it
                // and goes on loading.
                FieldInfo f = obj.GetType().GetField(child.Name.LocalName)
                    ?? throw new InvalidDataException($"{obj.GetType().Name} has no field {child.Name}");
                f.SetValue(obj, Parse(child, f.FieldType));
            }
            return obj;
        }

        static object Parse(XElement e, Type type)
        {
            if (e.Attribute("Class") is XAttribute cls) type = GenTypes.GetTypeInAnyAssembly(cls.Value);
            if (type.IsGenericType)
            {
                Type[] args = type.GetGenericArguments();
                object collection = Activator.CreateInstance(type);
                foreach (XElement child in e.Elements())
                {
                    if (collection is IList list) list.Add(Parse(child, args[0]));
                    else ((IDictionary)collection)[FromString(child.Name.LocalName, args[0])] = Parse(child, args[1]);
                }
                return collection;
            }
            if (!type.IsClass || type == typeof(string) || type == typeof(Type) || typeof(Def).IsAssignableFrom(type))
                return FromString(e.Value, type);
            return Fill(Activator.CreateInstance(type), e);
        }

        internal static object FromString(string s, Type type)
            => type == typeof(string) ? s
             : type == typeof(Type) ? GenTypes.GetTypeInAnyAssembly(s)
             : type.IsEnum ? Enum.Parse(type, s)
             : typeof(Def).IsAssignableFrom(type) ? GenDefDatabase.Lookup(type, s, true)
             : Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
    }
}
