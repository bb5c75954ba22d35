// Stand-in of the game's mod loading: About, assemblies, Mod classes, Patches, Defs, DefOfs and Keyed strings, in the game's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;
using UnityEngine;
using Verse;

namespace StandInGame
{
    /// <summary>
    /// Start runs once per process, guarded by ModRoot, and merges the Core and mod Def files into
    /// one XDocument so patches and def creation see both; defs are built in two passes before
    /// DefOfs are bound.
    /// </summary>
    public static class Loader
    {
        public static string ModRoot;
        public static Assembly ModAssembly;
        public static readonly List<Def> Defs = new List<Def>();

        /// <summary>The mod folder is the first folder upwards from here that holds About/About.xml.</summary>
        public static string FindModRoot(string from)
        {
            for (var dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) return dir.FullName;
            throw new DirectoryNotFoundException("No mod folder (About/About.xml) above " + from);
        }

        /// <summary>Loads the mod once per process, as the game does at start.</summary>
        public static void Start(string modRoot = null)
        {
            if (ModRoot != null) return;
            ModRoot = modRoot ?? FindModRoot(AppContext.BaseDirectory);
            XElement about = XElement.Load(Path.Combine(ModRoot, "About", "About.xml"));
            var pack = new ModContentPack { RootDir = ModRoot, PackageId = (string)about.Element("packageId"), Name = (string)about.Element("name") };
            ModsConfig.ActiveModIds.Add(pack.PackageId);
            Log.Print($"Loading mod {pack.Name} ({pack.PackageId}) from {ModRoot}");

            foreach (string dll in Directory.GetFiles(Path.Combine(ModRoot, "Assemblies"), "*.dll"))
            {
                Assembly asm = Assembly.LoadFrom(dll);
                // Only the first non-Harmony assembly becomes ModAssembly, so only its Mod
                // subclasses are created; the game creates them from every assembly a mod loads.
                if (Path.GetFileNameWithoutExtension(dll) != "0Harmony") ModAssembly ??= asm;
            }
            foreach (Type t in ModAssembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                LoadedModManager.RunningMods.Add((Mod)Activator.CreateInstance(t, pack));
            // The game's log lists what Harmony patched; the mod brings its own Harmony, so it is reached by reflection.
            Type harmony = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("HarmonyLib.Harmony")).FirstOrDefault(t => t != null);
            foreach (MethodBase m in (IEnumerable<MethodBase>)harmony?.GetMethod("GetAllPatchedMethods").Invoke(null, null) ?? Enumerable.Empty<MethodBase>())
                Log.Print($"Harmony patched {m.DeclaringType.Name}.{m.Name}");

            XDocument defs = CombineDefs(Path.Combine(AppContext.BaseDirectory, "Core", "Defs"), Path.Combine(ModRoot, "Defs"));
            foreach (string file in XmlFiles(Path.Combine(ModRoot, "Patches"))) ApplyPatches(defs, XElement.Load(file));
            LoadDefs(defs.Root);
            BindDefOfs();
            // Only English Keyed strings are read, not the active language as in the game.
            foreach (string file in XmlFiles(Path.Combine(ModRoot, "Languages", "English", "Keyed")))
                foreach (XElement e in XElement.Load(file).Elements()) Translator.Keyed[e.Name.LocalName] = e.Value;
            Log.Print($"Loaded {Defs.Count} defs and {Translator.Keyed.Count} keyed strings.");
        }

        private static IEnumerable<string> XmlFiles(string dir) => Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>();

        private static XDocument CombineDefs(params string[] dirs)
        {
            var root = new XElement("Defs");
            foreach (string dir in dirs) foreach (string file in XmlFiles(dir)) root.Add(XElement.Load(file).Elements());
            return new XDocument(root);
        }

        /// <summary>PatchOperationAdd: the value's children are added to every node the xpath selects.</summary>
        private static void ApplyPatches(XDocument defs, XElement patch)
        {
            foreach (XElement op in patch.Elements("Operation"))
            {
                // Only PatchOperationAdd is applied; every other operation class the game supports
                // is logged as an error here and skipped.
                if ((string)op.Attribute("Class") != "PatchOperationAdd") { Log.Error($"Unknown patch operation {(string)op.Attribute("Class")}"); continue; }
                var targets = defs.XPathSelectElements((string)op.Element("xpath")).ToList();
                if (targets.Count == 0) Log.Error($"Patch operation found no node at {(string)op.Element("xpath")}");
                foreach (XElement target in targets) target.Add(op.Element("value").Elements());
            }
        }

        /// <summary>Every def is made and registered first, so fields can then name any def by defName.</summary>
        private static void LoadDefs(XElement root)
        {
            var made = new List<(XElement, Def)>();
            foreach (XElement el in root.Elements())
            {
                // ParentName and Abstract attributes get no handling here, unlike the game's def
                // inheritance, so each element becomes a def of its own.
                Type type = GenTypes.GetTypeInAnyAssembly((string)el.Attribute("Class") ?? el.Name.LocalName);
                if (type == null || !typeof(Def).IsAssignableFrom(type)) { Log.Error($"Unknown def type {el.Name.LocalName}"); continue; }
                var def = (Def)Activator.CreateInstance(type);
                def.defName = (string)el.Element("defName");
                for (Type t = type; t != typeof(Def); t = t.BaseType)
                    typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add").Invoke(null, new object[] { def });
                made.Add((el, def));
                Defs.Add(def);
            }
            foreach (var (el, def) in made) Fill(def, el);
        }

        private static void Fill(object obj, XElement el)
        {
            foreach (XElement child in el.Elements())
            {
                FieldInfo field = obj.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) Log.Error($"{obj.GetType().Name} has no field {child.Name.LocalName}");
                else field.SetValue(obj, Parse(child, field.FieldType));
            }
        }

        private static object Parse(XElement el, Type type)
        {
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(el.Value);
            if (typeof(Def).IsAssignableFrom(type)) return GenDefDatabase.GetDef(type, el.Value);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (XElement li in el.Elements("li")) list.Add(Parse(li, type.GetGenericArguments()[0]));
                return list;
            }
            if (type == typeof(Vector2))
            {
                float[] v = el.Value.Trim('(', ')', ' ').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return new Vector2(v[0], v[1]);
            }
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum) return Scribe.FromText(el.Value, type);
            Type cls = (string)el.Attribute("Class") is string name ? GenTypes.GetTypeInAnyAssembly(name) : type;
            object obj = Activator.CreateInstance(cls);
            Fill(obj, el);
            return obj;
        }

        /// <summary>Fills each static Def field of every [DefOf] class with the def of the field's name.</summary>
        private static void BindDefOfs()
        {
            DefOfHelper.bound = true;
            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOfAttribute))))
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
                    f.SetValue(null, GenDefDatabase.GetDef(f.FieldType, f.Name));
        }
    }
}
