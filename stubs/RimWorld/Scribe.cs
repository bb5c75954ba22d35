// Stand-in of the game (Verse save system): XML save and load through ExposeData, written from the mod's callers alone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public interface IExposable { void ExposeData(); }

    /// <summary>
    /// Only three modes exist here; RimWorld's LoadSaveMode also has ResolvingCrossRefs and
    /// PostLoadInit, so code that checks for those later load phases never runs under this stub.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars }
    /// <summary>
    /// There is no Reference mode here, unlike RimWorld's LookMode, so an object can only be saved
    /// by value, as a def name, or deep, never as a reference to one saved elsewhere.
    /// </summary>
    public enum LookMode { Undefined, Value, Deep, Def }

    /// <summary>Keeps the element being written or read; each Look call works on one child of it.</summary>
    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement cur;

        public static void SaveFile(string path, string rootName, IExposable obj)
        {
            var root = new XElement(rootName);
            Write(root, obj);
            root.Save(path);
        }

        public static void LoadFile(string path, IExposable obj) => Read(XElement.Load(path), obj);

        internal static void Write(XElement into, IExposable obj)
        {
            var (oldMode, oldCur) = (mode, cur);
            (mode, cur) = (LoadSaveMode.Saving, into);
            try { obj.ExposeData(); } finally { (mode, cur) = (oldMode, oldCur); }
        }

        internal static void Read(XElement from, IExposable obj)
        {
            var (oldMode, oldCur) = (mode, cur);
            (mode, cur) = (LoadSaveMode.LoadingVars, from);
            try { obj.ExposeData(); } finally { (mode, cur) = (oldMode, oldCur); }
        }

        internal static string ToText(object value) => value switch
        {
            null => null,
            Def def => def.defName,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        public static object FromText(string text, Type type)
        {
            if (text == null) return null;
            if (typeof(Def).IsAssignableFrom(type)) return GenDefDatabase.GetDef(type, text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(string)) return text;
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static void WriteItem(XElement el, object item, LookMode mode)
        {
            if (mode == LookMode.Deep && item is IExposable ex)
            {
                el.SetAttributeValue("Class", item.GetType().FullName);
                Write(el, ex);
            }
            else el.Value = ToText(item) ?? "";
        }

        internal static object ReadItem(XElement el, Type type, LookMode mode, object[] ctorArgs)
        {
            if (mode != LookMode.Deep) return FromText(el.Value, type);
            string cls = (string)el.Attribute("Class");
            Type t = cls != null ? GenTypes.GetTypeInAnyAssembly(cls) : type;
            var obj = (IExposable)Activator.CreateInstance(t, ctorArgs is { Length: > 0 } ? ctorArgs : null);
            Read(el, obj);
            return obj;
        }
    }

    public static class GenTypes
    {
        /// <summary>Every type of every loaded assembly; an assembly whose types can't all be loaded is skipped.</summary>
        public static IEnumerable<Type> AllTypes => AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } });

        public static Type GetTypeInAnyAssembly(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null)
            ?? AllTypes.FirstOrDefault(t => t.Name == name);
    }

    public static class GenDefDatabase
    {
        public static Def GetDef(Type type, string defName, bool errorOnFail = true)
        {
            var db = typeof(DefDatabase<>).MakeGenericType(type);
            return (Def)db.GetMethod("GetNamed").Invoke(null, new object[] { defName, errorOnFail });
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !Equals(value, defaultValue)) Scribe.cur.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.cur.Element(label);
                value = el == null ? defaultValue : (T)Scribe.FromText(el.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def => Scribe_Values.Look(ref value, label);
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A null target writes no element here, where RimWorld writes one marked IsNull.
                if (target == null) return;
                var el = new XElement(label);
                Scribe.WriteItem(el, target, LookMode.Deep);
                Scribe.cur.Add(el);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.cur.Element(label);
                target = el == null ? default : (T)Scribe.ReadItem(el, typeof(T), LookMode.Deep, ctorArgs);
            }
        }
    }

    /// <summary>Lists are saved as li children; dictionaries as keys and values lists. A missing node loads as null.</summary>
    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A null list likewise writes nothing in this stub, while RimWorld writes an
                // element marked IsNull.
                if (list == null) return;
                Scribe.cur.Add(WriteList(label, list, lookMode));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.cur.Element(label);
                list = el == null ? null : el.Elements("li").Select(li => (T)Scribe.ReadItem(li, typeof(T), lookMode, ctorArgs)).ToList();
            }
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) return;
                Scribe.cur.Add(new XElement(label, WriteList("keys", dict.Keys, keyLookMode), WriteList("values", dict.Values, valueLookMode)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.cur.Element(label);
                if (el == null) { dict = null; return; }
                var keys = el.Element("keys").Elements("li").Select(li => (K)Scribe.ReadItem(li, typeof(K), keyLookMode, null)).ToList();
                var values = el.Element("values").Elements("li").Select(li => (V)Scribe.ReadItem(li, typeof(V), valueLookMode, null)).ToList();
                dict = new Dictionary<K, V>();
                for (int i = 0; i < keys.Count; i++) if (keys[i] != null) dict[keys[i]] = values[i];
            }
        }

        private static XElement WriteList(string label, IEnumerable items, LookMode mode)
        {
            var el = new XElement(label);
            foreach (object item in items)
            {
                var li = new XElement("li");
                Scribe.WriteItem(li, item, mode);
                el.Add(li);
            }
            return el;
        }
    }
}
