// Stand-in of the game (Verse core: defs, log, random, translation, mods and settings): written from the mod's callers alone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Defs are registered by name in DefDatabase, rolls come from Rand, keyed text comes from
    /// Translator, and mod settings are read and written as XML files by LoadedModManager through
    /// Scribe; every message funnels into Log.Print.
    /// </summary>
    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        public static List<T> AllDefsListForReading { get; } = new List<T>();
        public static IEnumerable<T> AllDefs => AllDefsListForReading;

        public static void Add(T def)
        {
            if (byName.TryGetValue(def.defName, out T old)) AllDefsListForReading.Remove(old);
            byName[def.defName] = def;
            AllDefsListForReading.Add(def);
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            if (defName != null && byName.TryGetValue(defName, out T def)) return def;
            if (errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return null;
        }

        public static T GetNamedSilentFail(string defName) => GetNamed(defName, false);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOfAttribute : Attribute { }

    public static class DefOfHelper
    {
        public static bool bound;
        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bound) Log.Warning($"Tried to use an uninitialized DefOf of type {defOf.Name}.");
        }
    }

    /// <summary>Every line a player would see goes through Print: to the console and to Lines.</summary>
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();
        public static Action<string> Output = Console.WriteLine;
        public static void Print(string line) { Lines.Add(line); Output?.Invoke(line); }
        public static void Message(string text) => Print(text);
        public static void Warning(string text) => Print("[warning] " + text);
        public static void Error(string text) => Print("[error] " + text);
    }

    /// <summary>Every roll goes through Value. Queued values are taken first, so a roll can be chosen.</summary>
    public static class Rand
    {
        private static Random random = new Random(0);
        public static readonly Queue<float> Queued = new Queue<float>();
        public static int Seed { set { random = new Random(value); Queued.Clear(); } }
        /// <summary>
        /// Queued values are returned before any random one, and setting Seed clears them; the
        /// game's Rand has no such queue.
        /// </summary>
        public static float Value => Queued.Count > 0 ? Queued.Dequeue() : (float)random.NextDouble();
        public static float Range(float min, float max) => min + Value * (max - min);
        public static int RangeInclusive(int min, int max) => Math.Min(max, min + (int)(Value * (max - min + 1)));
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IList<T> list) => list.Count == 0 ? default : list[Rand.RangeInclusive(0, list.Count - 1)];
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public static implicit operator string(TaggedString s) => s.text;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => text ?? "";
    }

    /// <summary>Keyed strings of the active language; a missing key is reported and shown as the key.</summary>
    public static class Translator
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static bool CanTranslate(this string key) => key != null && Keyed.ContainsKey(key);

        public static TaggedString Translate(this string key, params object[] args)
        {
            if (!Keyed.TryGetValue(key, out string text))
            {
                Log.Error($"Missing key: {key}");
                return key;
            }
            // Only plain {0}, {1} placeholders are replaced; the game's formatting also resolves
            // named and suffixed arguments.
            for (int i = 0; i < args.Length; i++) text = text.Replace("{" + i + "}", args[i]?.ToString());
            return text;
        }
    }

    public abstract class Name : IExposable
    {
        public abstract string ToStringFull { get; }
        public abstract string ToStringShort { get; }
        public abstract void ExposeData();
        public override string ToString() => ToStringFull;
    }

    public class NameTriple : Name
    {
        private string firstInt, nickInt, lastInt;
        public NameTriple() { }
        public NameTriple(string first, string nick, string last) { firstInt = first; nickInt = nick; lastInt = last; }
        public string First => firstInt;
        public string Nick => nickInt ?? firstInt;
        public string Last => lastInt;
        public override string ToStringFull => string.Join(" ", new[] { First, "'" + Nick + "'", Last }.Where(s => !string.IsNullOrEmpty(s) && s != "''"));
        public override string ToStringShort => Nick;
        public override void ExposeData()
        {
            Scribe_Values.Look(ref firstInt, "first");
            Scribe_Values.Look(ref nickInt, "nick");
            Scribe_Values.Look(ref lastInt, "last");
        }
    }

    public class NameSingle : Name
    {
        private string nameInt;
        private bool numerical;
        public NameSingle() { }
        public NameSingle(string name, bool numerical = false) { nameInt = name; this.numerical = numerical; }
        public string Name => nameInt;
        public bool Numerical => numerical;
        public override string ToStringFull => nameInt;
        public override string ToStringShort => nameInt;
        public override void ExposeData()
        {
            Scribe_Values.Look(ref nameInt, "name");
            Scribe_Values.Look(ref numerical, "numerical");
        }
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => LoadedModManager.WriteModSettings(this);
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        public Mod(ModContentPack content) { Content = content; }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(this);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
        public virtual void WriteSettings() => modSettings?.Write();
    }

    /// <summary>Settings are kept as XML files in ConfigFolder, one per mod class, as the game keeps them.</summary>
    public static class LoadedModManager
    {
        /// <summary>
        /// Settings are written under the system temp folder, not the game's user config folder.
        /// </summary>
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "rimworld-standin-config");
        public static readonly List<Mod> RunningMods = new List<Mod>();

        private static string SettingsPath(Mod mod) => Path.Combine(ConfigFolder, $"Mod_{mod.Content.PackageId}_{mod.GetType().Name}.xml");

        public static T ReadModSettings<T>(Mod mod) where T : ModSettings, new()
        {
            T settings = new T();
            string path = SettingsPath(mod);
            if (File.Exists(path)) Scribe.LoadFile(path, settings);
            return settings;
        }

        public static void WriteModSettings(ModSettings settings)
        {
            Directory.CreateDirectory(ConfigFolder);
            Scribe.SaveFile(SettingsPath(settings.Mod), "SettingsBlock", settings);
        }
    }

    public static class ModsConfig
    {
        /// <summary>
        /// These DLC flags are plain fields that start true and change only by assignment, apart
        /// from ActiveModIds; in the game they follow which expansions are active.
        /// </summary>
        public static bool BiotechActive = true, IdeologyActive = true, AnomalyActive = true, RoyaltyActive = true;
        public static readonly HashSet<string> ActiveModIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ludeon.rimworld", "ludeon.rimworld.biotech", "ludeon.rimworld.ideology", "ludeon.rimworld.anomaly", "ludeon.rimworld.royalty" };
        public static bool IsActive(string packageId) => ActiveModIds.Contains(packageId);
    }

    public static class ModLister
    {
        /// <summary>
        /// Installed is the same as active here, where the game tells an installed expansion from
        /// an enabled one.
        /// </summary>
        public static bool IdeologyInstalled => ModsConfig.IdeologyActive;
    }
}
