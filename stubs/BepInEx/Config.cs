// Stand-in for BepInEx.Configuration: a config file of sections and "Key = Value" entries, bound to typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Unlike BepInEx, whose constructor throws when a bound is null or the minimum is not
        /// below the maximum, this stub stores any two bounds without a check.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {Format(MinValue)} to {Format(MaxValue)}";
        static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; set; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// The setter is private in this stub, so plug-in code can't assign Value; in BepInEx the
        /// setter is public, and it clamps the value, raises SettingChanged and by default saves
        /// the file.
        /// </summary>
        public T Value { get; private set; }
        internal override Type SettingType => typeof(T);
        internal override object BoxedValue
        {
            get => Value;
            set => Value = (T)(Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value));
        }
    }

    /// <summary>A key and the modifier keys held with it, written as text such as "Mouse0 + LeftShift".</summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        /// <summary>True when the main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name makes Enum.Parse throw ArgumentException here, and Apply
            // swallows it, so the entry keeps its old value; BepInEx instead logs an error and
            // returns an empty shortcut.
            var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    /// <summary>
    /// The plug-in's settings file. Bind writes any missing entry (with its description and
    /// default) and takes an existing value from the file; Reload reads the file again.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly BepInPlugin _owner;
        Dictionary<(string, string), string> _fileValues;

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath; _owner = owner;
            _fileValues = ReadFile();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Each call adds a new entry, even for a section and key that are already bound;
            // BepInEx instead returns the existing entry for that key, and throws when that key
            // was bound with another type.
            var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = configDescription ?? new ConfigDescription("") };
            entry.BoxedValue = defaultValue;
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out var text)) Apply(entry, text);
            else Save();
            return entry;
        }

        public void Reload()
        {
            _fileValues = ReadFile();
            foreach (var entry in _entries)
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out var text)) Apply(entry, text);
        }

        static void Apply(ConfigEntryBase entry, string text)
        {
            try { entry.BoxedValue = Parse(entry.SettingType, text); }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException) { }
        }

        static object Parse(Type type, string text)
        {
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return text;
        }

        static string Format(object value) => value is float f ? f.ToString(CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : value?.ToString() ?? "";

        Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        /// <summary>Writes every bound entry, and keeps the values of entries not bound yet.</summary>
        void Save()
        {
            var unbound = _fileValues.Where(v => !_entries.Any(e => (e.Section, e.Key) == v.Key)).ToList();
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var entry in group)
                {
                    text.AppendLine().AppendLine($"## {entry.Description.Description}");
                    text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                    text.AppendLine($"# Default value: {Format(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Key} = {Format(entry.BoxedValue)}");
                }
            }
            foreach (var value in unbound) text.AppendLine().AppendLine($"[{value.Key.Item1}]").AppendLine($"{value.Key.Item2} = {value.Value}");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
