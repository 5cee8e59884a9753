// Stand-in for the plug-in loader's (BepInEx) ConfigFile: only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of plain INI-like text: "[Section]" lines, "## description" and "# ..." comment lines, and
    /// "Key = value" lines. Values in the file are read when the file is opened and given to the settings as they are
    /// bound; values of keys that nothing binds are kept and written back. With SaveOnConfigSet (the default) the file is
    /// written on every bind and every change of a value.
    /// </summary>
    public class ConfigFile
    {
        private readonly object ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Reads the file: bound settings take the values written there, other keys are kept.</summary>
        private void Reload()
        {
            // Reload is private in this stub and runs only from the constructor. In BepInEx,
            // Reload is public and also raises the ConfigReloaded event.
            lock (ioLock)
            {
                orphaned.Clear();
                string section = string.Empty;
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    var eq = line.IndexOf('=');
                    if (eq <= 0 || section.Length == 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var value = line.Substring(eq + 1).Trim();
                    if (key.Length == 0) continue;
                    var definition = new ConfigDefinition(section, key);
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else orphaned[definition] = value;
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!ConfigValueText.TryRead(ConfigValueText.Write(defaultValue), typeof(T), out _))
                throw new ArgumentException($"Settings of type {typeof(T).Name} cannot be written to a config file");
            if (configDescription?.AcceptableValues != null && !typeof(T).IsAssignableFrom(configDescription.AcceptableValues.ValueType))
                throw new ArgumentException($"The acceptable values of {configDefinition} are not of type {typeof(T).Name}");

            ConfigEntry<T> entry;
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException($"{configDefinition} is already bound as {existing.SettingType.Name}");
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphaned.TryGetValue(configDefinition, out var text))
                {
                    orphaned.Remove(configDefinition);
                    entry.SetSerializedValue(text);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Finds a setting bound earlier with that section, key and type.</summary>
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (ioLock)
            {
                if (entries.TryGetValue(new ConfigDefinition(section, key), out var found) && found is ConfigEntry<T> typed)
                {
                    entry = typed;
                    return true;
                }
            }
            entry = null;
            return false;
        }

        /// <summary>Writes every bound setting and every kept unbound value to the file.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                var text = new StringBuilder();
                if (owner != null)
                {
                    text.AppendLine($"## Settings of {owner.Name} {owner.Version}");
                    text.AppendLine($"## Plug-in GUID: {owner.GUID}");
                    text.AppendLine();
                }

                var rows = entries.Values.Select(e => (e.Definition, Entry: e, Text: (string)null))
                    .Concat(orphaned.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)))
                    .GroupBy(r => r.Definition.Section)
                    .OrderBy(g => g.Key, StringComparer.Ordinal);
                foreach (var section in rows)
                {
                    text.AppendLine("[" + section.Key + "]");
                    text.AppendLine();
                    foreach (var row in section.OrderBy(r => r.Definition.Key, StringComparer.Ordinal))
                    {
                        if (row.Entry != null)
                        {
                            var description = row.Entry.Description.Description;
                            if (!string.IsNullOrEmpty(description))
                                foreach (var line in description.Replace("\r", string.Empty).Split('\n'))
                                    text.AppendLine("## " + line);
                            text.AppendLine("# Type: " + row.Entry.SettingType.Name);
                            text.AppendLine("# Default value: " + ConfigValueText.Write(row.Entry.DefaultValue));
                            if (row.Entry.Description.AcceptableValues != null)
                                text.AppendLine(row.Entry.Description.AcceptableValues.ToDescriptionString());
                            text.AppendLine(row.Definition.Key + " = " + row.Entry.GetSerializedValue());
                        }
                        else
                        {
                            text.AppendLine(row.Definition.Key + " = " + row.Text);
                        }
                        text.AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }
    }
}
