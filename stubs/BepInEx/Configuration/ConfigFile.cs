// Stand-in for the plug-in loader's library (BepInEx): the plug-in's .cfg text file. It reads the
// file's sections, "## description" lines and "key = value" lines; Bind returns the value already in
// the file (or the default) and saves; keys read but not bound stay in OrphanedEntries and are
// written back on Save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx first throws when T has no registered type converter; this stub skips that
            // check.
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    entry.SetSerializedValue(text);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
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
                    if (eq < 0) continue;
                    ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                StringBuilder text = new StringBuilder();
                if (_owner != null)
                {
                    text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                    text.AppendLine();
                }

                var all = Entries.Select(e => (e.Key, Entry: e.Value, Text: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + group.Key + "]");
                    foreach (var item in group)
                    {
                        text.AppendLine();
                        if (item.Entry != null)
                        {
                            foreach (string descriptionLine in item.Entry.Description.Description.Split('\n'))
                            {
                                if (descriptionLine.Length > 0) text.AppendLine("## " + descriptionLine.TrimEnd('\r'));
                            }
                            text.AppendLine("# Setting type: " + item.Entry.SettingType.Name);
                            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(item.Entry.DefaultValue, item.Entry.SettingType));
                            // When no rule is set, BepInEx lists an enum type's names as
                            // acceptable values; this stub writes nothing then.
                            if (item.Entry.Description.AcceptableValues != null) text.AppendLine(item.Entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        text.AppendLine(item.Key.Key + " = " + item.Text);
                    }
                    text.AppendLine();
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        public void Clear()
        {
            lock (_ioLock)
            {
                Entries.Clear();
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet) Save();
            // A handler that throws here stops the rest and reaches the caller; BepInEx calls each
            // handler in turn and logs what it throws.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
