// Stand-in for the BepInEx loader's settings: a real .cfg file of [Section] and "Key = value" lines.
// A value stored in the file wins at Bind; Save (and the first Bind of a key the file lacks) writes every bound entry
// with its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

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

        internal void Parse(string text, Type type)
        {
            if (type == typeof(string)) BoxedValue = text;
            else if (type == typeof(bool)) BoxedValue = bool.Parse(text);
            else BoxedValue = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description) { Value = defaultValue; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();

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
                catch (FormatException) { }
            }
            else Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in order) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var s in sections)
            {
                sb.Append('[').Append(s).Append("]\n\n");
                foreach (var e in order)
                {
                    if (e.Section != s) continue;
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Text(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialize()).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
