// Stand-in for BepInEx's configuration: entries bound from a cfg file, clamped to their ranges, written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        protected object Clamp(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            // Setting a changed value here only saves the file. BepInEx also raises the entry's
            // and the file's SettingChanged events, which this stub lacks.
            set
            {
                T clamped = (T)Clamp(value);
                if (Equals(clamped, _value))
                {
                    return;
                }
                _value = clamped;
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal void Load(string text)
        {
            _value = (T)Clamp(ConfigFile.Parse(text, typeof(T)));
        }
    }

    /// <summary>
    /// An ini-like file: "[Section]", then for each key its description as "## " lines, its type,
    /// default and range as "# " lines, and "Key = value".
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Unlike BepInEx, this stub does not check section and key for characters such as '=', '['
        /// or a newline. BepInEx throws ArgumentException for those.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_fromFile.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Load(text);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    // An unreadable value keeps the default.
                }
            }
            _entries[(section, key)] = entry;
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Reload()
        {
            _fromFile.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    _fromFile[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            foreach (var pair in _entries)
            {
                if (_fromFile.TryGetValue(pair.Key, out string text))
                {
                    pair.Value.BoxedValue = Parse(text, pair.Value.DefaultValue.GetType());
                }
            }
        }

        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var text = new StringBuilder();
            // Values read from the file for keys nobody bound yet are kept as they are.
            var sections = _entries.Keys.Concat(_fromFile.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (var key in _entries.Keys.Concat(_fromFile.Keys).Where(k => k.Item1 == section).Distinct().OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(key, out ConfigEntryBase entry))
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                        {
                            text.AppendLine("## " + line.TrimEnd());
                        }
                        text.AppendLine("# Setting type: " + entry.DefaultValue.GetType().Name);
                        text.AppendLine("# Default value: " + Format(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null)
                        {
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        text.AppendLine(key.Item2 + " = " + Format(entry.BoxedValue)).AppendLine();
                    }
                    else
                    {
                        text.AppendLine(key.Item2 + " = " + _fromFile[key]).AppendLine();
                    }
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        /// <summary>
        /// Convert.ChangeType cannot turn a string into an enum and throws InvalidCastException,
        /// which Bind does not catch. BepInEx's TomlTypeConverter reads enums by name.
        /// </summary>
        internal static object Parse(string text, Type type) =>
            type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
