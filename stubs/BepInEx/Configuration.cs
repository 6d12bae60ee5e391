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
    /// <summary>A rule a setting's values must follow; values are clamped through it.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    /// <summary>Only these values; anything else becomes the first of them.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v)) ? value : AcceptableValues[0];
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }
    /// <summary>Values between minValue and maxValue; values outside are clamped to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }
    /// <summary>Section plus key: a setting's identity in the file.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }
        public string Section { get; }
        public string Key { get; }

        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim().Length != value.Length) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (value.IndexOfAny(InvalidChars) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
    public class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        /// <summary>Setting a new value clamps it, saves the file (SaveOnConfigSet) and raises SettingChanged.</summary>
        public T Value
        {
            get { return typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue => Value;

        internal override void LoadValue(object value)
        {
            typedValue = ClampValue((T)value);
        }

        internal override void RaiseSettingChanged(object sender)
        {
            SettingChanged?.Invoke(sender, EventArgs.Empty);
        }
    }
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }
        internal ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        internal string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value read from the file without events or saving.</summary>
        internal abstract void LoadValue(object value);
        internal abstract void RaiseSettingChanged(object sender);

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>The comment lines written above the setting.</summary>
        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }
    /// <summary>
    /// A settings file in BepInEx's .cfg layout. Values already in the file are taken by Bind;
    /// settings of the file that nothing bound are kept (orphans) and written back on Save.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Settings read from the file that no Bind has claimed yet, as written.</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        /// <summary>Reads the file when there is one; nothing is written before the first Bind.</summary>
        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
        }

        public string ConfigFilePath { get; }
        /// <summary>Save after every value change (and every new binding).</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description ?? ""));
        }

        /// <summary>
        /// The entry of section+key: the same one on every call. A new entry takes the file's value
        /// when the file holds one, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            var definition = new ConfigDefinition(section, key);
            if (byDefinition.TryGetValue(definition, out var existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException($"The setting \"{definition}\" is already bound with the type {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (orphans.TryGetValue(definition, out string fileValue))
            {
                Load(entry, fileValue);
                orphans.Remove(definition);
            }
            entries.Add(entry);
            byDefinition[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file (before any Bind): each setting waits in orphans for its Bind.</summary>
        private void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                ConfigDefinition definition;
                try { definition = new ConfigDefinition(section, key); }
                catch (ArgumentException) { continue; }
                orphans[definition] = value;
            }
        }

        private static void Load(ConfigEntryBase entry, string value)
        {
            try { entry.LoadValue(TomlTypeConverter.ConvertToValue(value, entry.SettingType)); }
            catch (Exception e)
            {
                Log.LogWarning($"Config value of setting \"{entry.Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        /// <summary>Writes every bound entry with its description, and every orphan, by section.</summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var all = entries.Select(e => (def: e.Definition, value: e.GetSerializedValue(), entry: e))
                .Concat(orphans.Select(o => (def: o.Key, value: o.Value, entry: (ConfigEntryBase)null)));
            using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                if (owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {owner.GUID}");
                    writer.WriteLine();
                }
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var item in section)
                    {
                        writer.WriteLine();
                        item.entry?.WriteDescription(writer);
                        writer.WriteLine(item.def.Key + " = " + item.value);
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            entry.RaiseSettingChanged(sender);
        }
    }
    /// <summary>Text form of setting values: invariant culture numbers, lower-case booleans, escaped strings.</summary>
    internal static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || IsNumber(type);
        }

        private static bool IsNumber(Type type)
        {
            return type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(decimal)
                || type == typeof(long) || type == typeof(uint) || type == typeof(ulong) || type == typeof(short)
                || type == typeof(ushort) || type == typeof(byte) || type == typeof(sbyte);
        }

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (IsNumber(type)) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert from type {type}");
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (IsNumber(type)) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert to type {type}");
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
