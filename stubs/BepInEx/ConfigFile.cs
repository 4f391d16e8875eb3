// Stand-in for the BepInEx loader's settings: a real .cfg file of [Section] and "Key = value" lines.
// A value stored in the file wins at Bind; one it cannot read keeps the default, with a warning. Save writes every
// bound entry with its description and keeps the file's other keys as they were; it runs at each Bind and whenever a
// bound entry's value changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        internal string Serialize() => Text(BoxedValue);

        // Booleans are written in lower case, numbers with the invariant culture.
        internal static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// An enum setting read from the file fails in Convert.ChangeType and keeps its default,
        /// with a warning; BepInEx reads enum values through its TOML type converter.
        /// </summary>
        internal void Parse(string text, Type type)
        {
            if (type == typeof(string)) BoxedValue = text;
            else if (type == typeof(bool)) BoxedValue = bool.Parse(text);
            else BoxedValue = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigFile Owner;

        public T Value
        {
            get => value;
            // A changed value saves the file but raises no SettingChanged event, which BepInEx's
            // entries raise.
            set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; this.value = value; Owner?.Save(); }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description) { value = defaultValue; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            entries[id] = entry; order.Add(entry);
            if (stored.TryGetValue(id, out var text))
            {
                try { entry.Parse(text, typeof(T)); }
                catch (Exception e)
                {
                    Log.LogWarning("Config value [" + section + "] " + key + " = " + text + " can't be read (" + e.Message
                        + "); the default " + ConfigEntryBase.Text(defaultValue) + " is kept.");
                }
            }
            Save();
            entry.Owner = this;
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in order) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var id in stored.Keys) { var s = id.Substring(0, id.IndexOf('\n')); if (!sections.Contains(s)) sections.Add(s); }
            foreach (var s in sections)
            {
                sb.Append('[').Append(s).Append("]\n\n");
                foreach (var e in order)
                {
                    if (e.Section != s) continue;
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                    // BepInEx also writes a "# Setting type:" line before the default value; this
                    // stub leaves it out.
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Text(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialize()).Append("\n\n");
                }
                // Keys the file holds that are not bound (yet) are written back as they were read.
                foreach (var kv in stored)
                    if (!entries.ContainsKey(kv.Key) && kv.Key.StartsWith(s + "\n"))
                        sb.Append(kv.Key.Substring(s.Length + 1)).Append(" = ").Append(kv.Value).Append("\n\n");
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
