// Stand-in for MelonLoader: the loader call that finds a mod by its MelonInfo, creates it, gives
// it a logger and a Harmony instance, applies its patches once and initialises it; the logger;
// MelonPreferences on UserData/MelonPreferences.cfg; MelonUtils.UserDataDirectory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name, Version, Author;
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    /// <summary>What the loader does with a mod's assembly at start.</summary>
    public static class MelonHost
    {
        private static readonly HashSet<Assembly> patched = new HashSet<Assembly>();

        public static MelonMod Load(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo");
            Directory.CreateDirectory(MelonUtils.UserDataDirectory);
            MelonPreferences.Reload();
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(assembly.GetName().Name);
            if (patched.Add(assembly)) mod.HarmonyInstance.PatchAll(assembly);
            mod.LoggerInstance.Msg($"{info.Name} v{info.Version} by {info.Author} loaded");
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>At the game's exit the preferences are written.</summary>
        public static void Quit() { MelonPreferences.Save(); }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string name;
            public Instance(string name) { this.name = name; }
            /// <summary>
            /// Writes one plain line to the console only, while MelonLoader's logger also adds a
            /// time stamp and colour and copies the line to its log file.
            /// </summary>
            public void Msg(string text) { Console.WriteLine($"[{name}] {text}"); }
            public void Warning(string text) { Console.WriteLine($"[{name}] [Warning] {text}"); }
            public void Error(string text) { Console.WriteLine($"[{name}] [Error] {text}"); }
        }
    }

    public static class MelonUtils
    {
        /// <summary>
        /// Resolves against the working directory, whereas MelonLoader puts UserData in the game's
        /// own folder.
        /// </summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier, Description;
        internal abstract string Text();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value;
        internal override string Text()
        {
            object v = Value;
            return v is string s ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
                 : v is bool b ? (b ? "true" : "false")
                 : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }

    public sealed class MelonPreferences_Category
    {
        public readonly string Identifier, DisplayName;
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        internal MelonPreferences_Category(string id, string display) { Identifier = id; DisplayName = display; }

        /// <summary>A value already in the file wins over the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string description)
        {
            MelonPreferences_Entry<T> e = Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(x => x.Identifier == identifier);
            if (e != null) return e;
            e = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, Value = default_value };
            if (MelonPreferences.Raw(Identifier, identifier) is string raw && MelonPreferences.TryParse(raw, out T v)) e.Value = v;
            Entries.Add(e);
            return e;
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();
        // Every "Key = value" line of the file by category, kept for categories no mod created.
        private static readonly Dictionary<string, Dictionary<string, string>> file = new Dictionary<string, Dictionary<string, string>>();
        private static string FilePath => Path.Combine(MelonUtils.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>Reads the file again, as at a new start.</summary>
        internal static void Reload()
        {
            categories.Clear(); file.Clear();
            if (!File.Exists(FilePath)) return;
            Dictionary<string, string> cur = null;
            // Keeps only [Category] headers and "Key = value" lines with the value text as
            // written; MelonLoader parses this file as TOML, including arrays, tables and
            // multi-line values.
            foreach (string line in File.ReadAllLines(FilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    file[line.Substring(1, line.Length - 2)] = cur = new Dictionary<string, string>();
                else if (cur != null && !line.StartsWith("#") && line.IndexOf('=') > 0)
                    cur[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        internal static string Raw(string category, string key)
            => file.TryGetValue(category, out var c) && c.TryGetValue(key, out string v) ? v : null;

        /// <summary>
        /// Reads only string, bool and float values, so an entry of any other type, such as int,
        /// keeps its default here, while MelonLoader's preferences read those types too.
        /// </summary>
        internal static bool TryParse<T>(string raw, out T value)
        {
            object v = null;
            if (typeof(T) == typeof(string) && raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
                v = raw.Substring(1, raw.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            else if (typeof(T) == typeof(bool) && bool.TryParse(raw, out bool b)) v = b;
            else if (typeof(T) == typeof(float) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) v = f;
            value = v is T t ? t : default;
            return v != null;
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            MelonPreferences_Category c = categories.FirstOrDefault(x => x.Identifier == identifier);
            if (c == null) categories.Add(c = new MelonPreferences_Category(identifier, display_name));
            return c;
        }

        /// <summary>An entry a mod created, else one the file holds; null when neither has it.</summary>
        public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier)
        {
            MelonPreferences_Entry<T> made = categories.FirstOrDefault(c => c.Identifier == category)?.Entries
                .OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier);
            if (made != null) return made;
            string raw = Raw(category, identifier);
            return raw != null && TryParse(raw, out T v) ? new MelonPreferences_Entry<T> { Identifier = identifier, Value = v } : null;
        }

        public static void Save()
        {
            foreach (MelonPreferences_Category c in categories)
            {
                if (!file.TryGetValue(c.Identifier, out var lines)) file[c.Identifier] = lines = new Dictionary<string, string>();
                foreach (MelonPreferences_Entry e in c.Entries) lines[e.Identifier] = e.Text();
            }
            var sb = new StringBuilder();
            foreach (var cat in file)
            {
                sb.Append('[').Append(cat.Key).AppendLine("]");
                foreach (var kv in cat.Value) sb.Append(kv.Key).Append(" = ").AppendLine(kv.Value);
                sb.AppendLine();
            }
            File.WriteAllText(FilePath, sb.ToString());
        }
    }
}
