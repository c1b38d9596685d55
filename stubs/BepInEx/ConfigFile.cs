// Stand-in for BepInEx's ConfigFile: a plug-in's settings, bound and kept in memory, starting from the values its file holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file, as text, until a Bind takes them.
        private readonly Dictionary<ConfigDefinition, string> _stored = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            if (File.Exists(configPath))
                Read(configPath);
        }

        // "[Section]" lines, then "Key = Value" lines; "#" lines are comments.
        private void Read(string path)
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                    _stored[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            // A second Bind of the same setting gets the entry made by the first.
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            _entries[definition] = entry;
            string text;
            if (_stored.TryGetValue(definition, out text))
            {
                // A value that does not read as T keeps the default.
                try { entry.Value = (T)Parse(text, typeof(T)); }
                catch (Exception) { }
            }
            return entry;
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color)) return ReadColor(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        // As BepInEx writes a colour: hex RRGGBBAA, or RRGGBB for an opaque one.
        private static Color ReadColor(string text)
        {
            string hex = text.Trim('#', ' ');
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8) throw new FormatException("Not a colour: " + text);
            uint rgba = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color((rgba >> 24) / 255f, (rgba >> 16 & 255) / 255f, (rgba >> 8 & 255) / 255f, (rgba & 255) / 255f);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
