// Stand-in for BepInEx's config files (plain: `[Section]`, comment lines and `Key = value`, values written invariantly).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null is rejected here; BepInEx's ConfigDefinition also throws on sections or
            // keys with characters such as '=', '[', ']', quotes, newlines or surrounding
            // whitespace.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is not null && other.Section == Section && other.Key == Key;
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty text here, where BepInEx's ConfigDescription throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigText.Write(MinValue) + " to " + ConfigText.Write(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
                                  object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigText.Write(BoxedValue);

        // Unparsable text is ignored.
        public void SetSerializedValue(string value)
        {
            // A parse failure is dropped without a word, where BepInEx logs a warning that names
            // the setting.
            if (ConfigText.TryRead(value, SettingType, out object parsed))
                BoxedValue = parsed;
        }

        internal abstract void SetSilently(object value);

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal void Write(TextWriter w)
        {
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                    w.WriteLine("## " + line);
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + ConfigText.Write(DefaultValue));
            // Only an acceptable-value range adds a line here; BepInEx also lists the names of an
            // enum setting's values.
            if (Description.AcceptableValues != null)
                w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            w.WriteLine(Definition.Key + " = " + GetSerializedValue());
            w.WriteLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                var v = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(v, _value))
                    return;
                _value = v;
                // Every change saves the file at once; BepInEx saves only while the file's
                // SaveOnConfigSet is true, which is its default.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void SetSilently(object value) => _value = (T)ClampValue(value);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        // Values in the file that nothing has bound yet; kept and written back.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> orphanOrder = new List<ConfigDefinition>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Load();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing))
            {
                return existing as ConfigEntry<T> ?? throw new ArgumentException(
                    $"{definition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}");
            }

            // Any T is accepted and read later through Convert.ChangeType; BepInEx's Bind throws
            // ArgumentException for types its converter doesn't support.
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (orphans.TryGetValue(definition, out string text))
            {
                if (ConfigText.TryRead(text, typeof(T), out object parsed))
                    entry.SetSilently(parsed);
                orphans.Remove(definition);
                orphanOrder.Remove(definition);
            }
            entries.Add(definition, entry);
            order.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sections = new List<string>();
            foreach (var e in order)
                if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (var d in orphanOrder)
                if (!sections.Contains(d.Section)) sections.Add(d.Section);

            var w = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
            foreach (string section in sections)
            {
                w.WriteLine("[" + section + "]");
                w.WriteLine();
                foreach (var e in order)
                    if (e.Definition.Section == section) e.Write(w);
                foreach (var d in orphanOrder)
                {
                    if (d.Section != section) continue;
                    w.WriteLine(d.Key + " = " + orphans[d]);
                    w.WriteLine();
                }
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, w.ToString(), new UTF8Encoding(false));
        }

        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(definition, out var entry))
                {
                    if (ConfigText.TryRead(value, entry.SettingType, out object parsed)) entry.SetSilently(parsed);
                }
                else
                {
                    if (!orphans.ContainsKey(definition)) orphanOrder.Add(definition);
                    orphans[definition] = value;
                }
            }
        }
    }

    // Text form of a value: bool true/false, numbers invariant, enums by name, strings raw.
    internal static class ConfigText
    {
        /// <summary>
        /// Strings pass through unescaped here, while BepInEx escapes characters such as
        /// backslashes and newlines in string settings.
        /// </summary>
        public static string Write(object value) => value switch
        {
            null => "",
            string s => s,
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
                return false;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool))
                {
                    if (!bool.TryParse(text.Trim(), out bool b)) return false;
                    value = b;
                }
                else if (type.IsEnum) value = Enum.Parse(type, text.Trim(), true);
                else value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
