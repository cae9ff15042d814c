// Stand-in for the mod loader's configuration (BepInEx.Configuration): a config file of sections
// and keys that binds typed entries, reads saved values back and writes itself on every bind and
// change; entries with acceptable ranges and change events; keyboard shortcuts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check the bounds, while the BepInEx constructor throws
        /// ArgumentException unless minValue is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The stub drops the description text, while BepInEx keeps it in
        /// ConfigDescription.Description and writes it into the file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description, Type settingType)
        {
            ConfigFile = file; Definition = definition; Description = description; SettingType = settingType;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, ConfigDescription description, T defaultValue)
            : base(file, definition, description, typeof(T))
        {
            value = Clamp(defaultValue);
        }

        /// <summary>
        /// Raised after the value changed; the file is written first.
        /// </summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, this.value)) return;
                this.value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(T saved) => value = Clamp(saved);

        T Clamp(T candidate) => Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public struct KeyboardShortcut
    {
        /// <summary>
        /// This stub has only a main key. The BepInEx shortcut also takes modifier keys, which
        /// IsDown requires to be held, and its ToString gives "Not set" when there is no key.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }

        /// <summary>
        /// True in the frame where its key was pressed.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }

    /// <summary>
    /// Enumerates the bound entries. Saved values of keys that were not bound yet are kept and
    /// written back.
    /// </summary>
    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> saved = new Dictionary<ConfigDefinition, string>();
        readonly List<ConfigDefinition> order = new List<ConfigDefinition>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, description, defaultValue);
            if (saved.TryGetValue(definition, out string text)) { try { entry.Load((T)Parse(text, typeof(T))); } catch (Exception) { } }
            entries[definition] = entry;
            if (!order.Contains(definition)) order.Add(definition);
            Save();
            return entry;
        }

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            foreach (var definition in order.ToArray())
                if (entries.TryGetValue(definition, out var entry)) yield return new KeyValuePair<ConfigDefinition, ConfigEntryBase>(definition, entry);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                saved[definition] = line.Substring(split + 1).Trim();
                if (!order.Contains(definition)) order.Add(definition);
            }
        }

        /// <summary>
        /// The stub writes bare "key = value" lines under each section, while BepInEx also writes
        /// each entry's description, setting type and default value as comment lines.
        /// </summary>
        internal void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (var definition in order) if (!sections.Contains(definition.Section)) sections.Add(definition.Section);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var definition in order)
                {
                    if (definition.Section != section) continue;
                    string value = entries.TryGetValue(definition, out var entry) ? Format(entry.BoxedValue) : saved[definition];
                    text.Append(definition.Key).Append(" = ").Append(value).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        static string Format(object value) => value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        /// <summary>
        /// This reads back fewer types than the BepInEx converter, which also handles double, long,
        /// Color and vectors. A saved value of any other type throws here, and Bind's catch leaves
        /// that entry at its default.
        /// </summary>
        static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
            throw new NotSupportedException(type.Name);
        }
    }
}
