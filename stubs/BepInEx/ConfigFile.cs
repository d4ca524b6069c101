// Stand-in for BepInEx: a plug-in's .cfg settings file, read and written for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file. Bind adds a setting (taking the value saved in the file, if any);
    /// Save writes every setting with its description, type, default and acceptable values;
    /// Reload reads the file again. Keys in the file that nothing has bound yet are kept and
    /// written back.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file for settings not bound (yet).</summary>
        private Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private bool reloading;

        public string ConfigFilePath { get; }
        /// <summary>Save after every change of a value and every new Bind.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any bound setting's value changes.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.Supports(typeof(T)))
                throw new ArgumentException("Settings of type " + typeof(T).Name + " can't be stored");
            if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                throw new ArgumentException("The acceptable values of " + section + "." + key + " are not of type " + typeof(T).Name);
            var definition = new ConfigDefinition(section, key);
            if (byDefinition.TryGetValue(definition, out var existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException(definition + " is already bound as " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            // Read before the entry is listed, so taking the saved value raises no event.
            if (orphans.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove(definition);
            }
            entries.Add(entry);
            byDefinition[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = byDefinition.TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>
        /// Reads the file again: bound settings take the saved values (raising SettingChanged
        /// where one changes), other keys are kept for a later Bind.
        /// </summary>
        public void Reload()
        {
            var values = Read();
            reloading = true;
            try
            {
                foreach (var entry in entries)
                {
                    if (values.TryGetValue(entry.Definition, out string text))
                    {
                        entry.SetSerializedValue(text);
                        values.Remove(entry.Definition);
                    }
                }
            }
            finally
            {
                reloading = false;
            }
            orphans = values;
        }

        /// <summary>
        /// Writes every section in name order, each setting as "## description", "# Setting type",
        /// "# Default value", the acceptable values, then "Key = value".
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var entry in entries.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                        if (entry.Description.Description.Length > 0) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigText.Write(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (entry.SettingType.IsEnum)
                        sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                    sb.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // An entry still being bound takes its saved value without telling anyone.
            if (!byDefinition.TryGetValue(entry.Definition, out var listed) || listed != entry) return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !reloading) Save();
        }

        /// <summary>The "key = value" lines of the file by section; comments and blank lines skipped.</summary>
        private Dictionary<ConfigDefinition, string> Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                string key = eq > 0 ? line.Substring(0, eq).Trim() : "";
                if (section == null || key.Length == 0) continue;
                try
                {
                    values[new ConfigDefinition(section, key)] = line.Substring(eq + 1).Trim();
                }
                catch (ArgumentException)
                {
                    // A malformed line is skipped, like any other line the file can't use.
                }
            }
            return values;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
            => entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
