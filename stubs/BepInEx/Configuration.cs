// Stand-in for BepInEx: Configuration. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>Limits on a setting's values.</summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>The value when it is allowed, else the allowed value that replaces it.</summary>
        internal abstract object Fit(object value, object defaultValue);
    }
    /// <summary>Values from min to max; one outside becomes the nearest end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable<T>
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Fit(object value, object defaultValue)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }
    /// <summary>Only the listed values; any other becomes the setting's default.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            values = acceptableValues;
        }

        internal override object Fit(object value, object defaultValue) => values.Contains((T)value) ? value : defaultValue;
    }
    /// <summary>A setting's description and, optionally, its limits.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Text = description ?? "";
            Limits = acceptableValues;
        }
        internal string Text { get; }
        internal AcceptableValueBase Limits { get; }
    }
    /// <summary>Where a setting sits in the file.</summary>
    public class ConfigDefinition
    {
        internal ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
        internal string Section { get; }
        public string Key { get; }
    }
    /// <summary>One bound setting.</summary>
    public class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private readonly AcceptableValueBase limits;
        private T current;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, AcceptableValueBase limits)
        {
            this.file = file;
            Definition = definition;
            this.defaultValue = defaultValue;
            this.limits = limits;
            current = Fit(defaultValue);
        }

        public ConfigDefinition Definition { get; }
        /// <summary>Raised after Value took a new value and the file was saved.</summary>
        public event EventHandler SettingChanged;

        /// <summary>Setting it fits the value to the limits; a new value is saved at once.</summary>
        public T Value
        {
            get { return current; }
            set
            {
                value = Fit(value);
                if (EqualityComparer<T>.Default.Equals(current, value)) return;
                current = value;
                file.Store(Definition, ConfigText.Write(current));
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Takes a value read from the file, without saving or raising SettingChanged.</summary>
        internal void Load(T value) => current = Fit(value);

        private T Fit(T value) => limits == null ? value : (T)limits.Fit(value, defaultValue);
    }
    /// <summary>
    /// A settings file of "[Section]" headers and "Key = value" lines, a description as a "#"
    /// comment above its key. Bind takes the value the file holds; lines nothing binds are kept.
    /// </summary>
    public class ConfigFile
    {
        /// <summary>One "Key = value" line; Entry is set once it is bound.</summary>
        private sealed class Line
        {
            public string Section, Key, Text, Note;
            public object Entry;
        }

        private readonly string path;
        /// <summary>In the order first read or bound; Save groups them by section.</summary>
        private readonly List<Line> lines = new List<Line>();

        /// <summary>Reads the file when there is one; it is written at the first Bind.</summary>
        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            path = Path.GetFullPath(configPath);
            if (File.Exists(path)) Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The same entry on every call for a section and key. A new entry takes the file's value
        /// when it has one, else the default, and the file is saved.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            Line line = Find(section, key);
            if (line?.Entry != null) return (ConfigEntry<T>)line.Entry;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription.Limits);
            if (line == null) lines.Add(line = new Line { Section = section, Key = key });
            else if (ConfigText.TryRead(line.Text, out T stored)) entry.Load(stored);
            else new ManualLogSource("Config").LogWarning($"[{section}] {key} = {line.Text} cannot be read; {ConfigText.Write(defaultValue)} is used.");
            line.Entry = entry;
            line.Note = configDescription.Text;
            line.Text = ConfigText.Write(entry.Value);
            Save();
            return entry;
        }

        /// <summary>Writes all lines, bound or not.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Section))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (Line line in section)
                {
                    text.AppendLine();
                    if (!string.IsNullOrEmpty(line.Note)) text.AppendLine("# " + line.Note.Replace('\n', ' '));
                    text.AppendLine(line.Key + " = " + line.Text);
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        /// <summary>A bound entry's new value, saved at once.</summary>
        internal void Store(ConfigDefinition definition, string text)
        {
            Find(definition.Section, definition.Key).Text = text;
            Save();
        }

        private Line Find(string section, string key) => lines.Find(l => l.Section == section && l.Key == key);

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string s = raw.Trim();
                if (s.Length == 0 || s[0] == '#') continue;
                if (s[0] == '[' && s[s.Length - 1] == ']')
                {
                    section = s.Substring(1, s.Length - 2).Trim();
                    continue;
                }
                int eq = s.IndexOf('=');
                if (eq <= 0) continue;
                string key = s.Substring(0, eq).Trim();
                Line line = Find(section, key);
                if (line == null) lines.Add(line = new Line { Section = section, Key = key });
                line.Text = s.Substring(eq + 1).Trim();
            }
        }
    }
    /// <summary>Text of the bound types: float, int, bool and string, numbers in invariant culture.</summary>
    internal static class ConfigText
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case bool b: return b ? "true" : "false";
                default: return value as string ?? "";
            }
        }

        public static bool TryRead<T>(string text, out T value)
        {
            object read = null;
            if (typeof(T) == typeof(string)) read = text;
            else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) read = f;
            else if (typeof(T) == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) read = i;
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b)) read = b;
            value = read is T t ? t : default;
            return read != null;
        }
    }
}
