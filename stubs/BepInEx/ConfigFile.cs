// Stand-in for BepInEx's ConfigFile (binds, saves and reloads a plug-in's .cfg file); a plain stand-in, not the real loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys nobody has bound yet; Bind picks them up.
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private readonly object _ioLock = new object();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same)
                    {
                        return same;
                    }
                    throw new ArgumentException("The setting " + definition + " is already bound with another type.");
                }
                // Each entry gets its own description, so tags added later stay with it.
                ConfigDescription description = configDescription ?? new ConfigDescription("");
                var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
                _entries[definition] = entry;
                if (_orphanedEntries.TryGetValue(definition, out string saved))
                {
                    entry.SetSerializedValue(saved);
                    _orphanedEntries.Remove(definition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Re-reads the file: bound entries take the file's values, the rest are kept as orphaned entries.
        public void Reload()
        {
            // Unlike BepInEx, no ConfigReloaded event is raised once the file has been read.
            lock (_ioLock)
            {
                _reloading = true;
                try
                {
                    ReadFile();
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        private void ReadFile()
        {
            {
                _orphanedEntries.Clear();
                string currentSection = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        currentSection = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0)
                    {
                        continue;
                    }
                    var definition = new ConfigDefinition(currentSection, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        _orphanedEntries[definition] = value;
                    }
                }
            }
        }

        // Writes every bound entry (and the orphaned values), grouped by section, sections and keys in name order.
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                var text = new StringBuilder();
                if (_ownerMetadata != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                    text.AppendLine("## Plugin GUID: " + _ownerMetadata.GUID);
                    text.AppendLine();
                }
                var rows = _entries.Select(kv => new { Definition = kv.Key, Entry = kv.Value, Value = kv.Value.GetSerializedValue() })
                    .Concat(_orphanedEntries.Select(kv => new { Definition = kv.Key, Entry = (ConfigEntryBase)null, Value = kv.Value }));
                foreach (var section in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + section.Key + "]");
                    // BepInEx keeps a section's keys in binding order, while this stub sorts them
                    // ordinally by name.
                    foreach (var row in section.OrderBy(r => r.Definition.Key, StringComparer.Ordinal))
                    {
                        text.AppendLine();
                        if (row.Entry != null)
                        {
                            WriteDescription(text, row.Entry);
                        }
                        text.AppendLine(row.Definition.Key + " = " + row.Value);
                    }
                    text.AppendLine();
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        // Called by an entry whose value changed.
        public void OnSettingChanged()
        {
            // Only saves, while BepInEx's file also raises a SettingChanged event for the changed
            // entry before saving.
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
        }

        private static void WriteDescription(StringBuilder text, ConfigEntryBase entry)
        {
            if (!string.IsNullOrEmpty(entry.Description.Description))
            {
                text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
            }
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
            {
                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            }
            else if (entry.SettingType.IsEnum)
            {
                // For an enum marked with Flags, BepInEx also writes a line saying several values
                // can be combined with commas, and this stub does not.
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
            }
        }
    }
}
