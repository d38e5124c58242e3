// Stand-in for the mod loader's configuration (BepInEx.Configuration): a settings file with sections, bound entries, ranges and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads the file once when made. Each Bind takes the file's value for its key when there is one, clamped to the
    /// entry's range, and otherwise the default; the file is written again whenever a bound key was missing from it.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string section, string key), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal) && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call makes and records a new entry, so binding the same section and key twice
            // gives two separate entries. BepInEx returns the entry already bound to that key
            // instead, and throws for a type its converter cannot handle.
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out string? text) && TomlTypeConverter.TryParse(text, typeof(T), out object? parsed))
            {
                entry.Value = (T)parsed!;
            }
            else
            {
                stored[(section, key)] = TomlTypeConverter.ToText(defaultValue!);
                // The file is written only when the key was missing or its text did not parse.
                // BepInEx, by default, saves after every Bind.
                Save();
            }
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, (string section, string key)> section in stored.Keys.GroupBy(pair => pair.section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach ((string section, string key) id in section)
                {
                    ConfigEntryBase? entry = entries.Find(candidate => candidate.Section == id.section && candidate.Key == id.key);
                    text.Append('\n');
                    if (entry != null)
                    {
                        text.Append("## ").Append(entry.Description.Description).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(TomlTypeConverter.ToText(entry.DefaultValue)).Append('\n');
                        if (entry.Description.AcceptableValues != null)
                        {
                            text.Append("# Acceptable values: ").Append(entry.Description.AcceptableValues).Append('\n');
                        }
                    }
                    text.Append(id.key).Append(" = ").Append(stored[id]).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        private readonly T defaultValue;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description)
        {
            this.defaultValue = defaultValue;
            value = defaultValue;
        }

        public override Type SettingType => typeof(T);
        public override object DefaultValue => defaultValue!;

        public T Value
        {
            get => value;
            // Setting a value only clamps it: unlike BepInEx, this stub has no SettingChanged
            // event and does not save the file again.
            set => this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value!) : value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair is accepted here, while BepInEx throws an ArgumentException when the minimum is
        /// above the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToString() => "From " + TomlTypeConverter.ToText(MinValue) + " to " + TomlTypeConverter.ToText(MaxValue);
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>"G + LeftShift": the main key first, then its modifiers.</summary>
        public static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            List<KeyCode> keys = new List<KeyCode>();
            foreach (string part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Enum.TryParse(part, true, out KeyCode key))
                {
                    shortcut = default;
                    return false;
                }
                keys.Add(key);
            }
            shortcut = keys.Count > 0 ? new KeyboardShortcut(keys[0], keys.Skip(1).ToArray()) : new KeyboardShortcut(KeyCode.None);
            return true;
        }
    }

    /// <summary>The text form of settings in the file, in the invariant culture.</summary>
    internal static class TomlTypeConverter
    {
        public static string ToText(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };

        /// <summary>
        /// Only string, float, int, bool and KeyboardShortcut are read, and strings are used as
        /// they stand with no unescaping. Any other type fails, so Bind keeps its default, whereas
        /// BepInEx also converts types such as enums and double.
        /// </summary>
        public static bool TryParse(string text, Type type, out object? value)
        {
            value = null;
            if (type == typeof(string))
            {
                value = text;
            }
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float single))
            {
                value = single;
            }
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer))
            {
                value = integer;
            }
            else if (type == typeof(bool) && bool.TryParse(text, out bool flag))
            {
                value = flag;
            }
            else if (type == typeof(KeyboardShortcut) && KeyboardShortcut.TryParse(text, out KeyboardShortcut shortcut))
            {
                value = shortcut;
            }
            return value != null;
        }
    }
}
