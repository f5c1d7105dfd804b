// Stand-in for the loader's config file (BepInEx.Configuration.ConfigFile): reads and writes a plain .cfg
// file (sections, "## description", "# Setting type", "# Default value", "key = value"); values read
// before their entry is bound are kept and written back; setting a value saves the file.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly BepInPlugin _owner;
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();
    private readonly object _lock = new();

    /// <summary>
    /// This constructor has no saveOnInit argument and writes nothing for a missing file. BepInEx's
    /// constructor takes saveOnInit and, when it is set, saves a missing file at once.
    /// </summary>
    public ConfigFile(string configPath, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var definition = new ConfigDefinition(section, key);
        lock (_lock)
        {
            if (_entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out string text)) entry.SetSerializedValue(text);
            // The file is saved after every new Bind, unlike BepInEx, which saves here only when
            // SaveOnConfigSet is on.
            Save();
            return entry;
        }
    }

    public void Reload()
    {
        // Orphans from an earlier read are kept, and no ConfigReloaded event is raised. BepInEx
        // clears its orphaned entries first and raises that event afterwards.
        lock (_lock)
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line[..eq].Trim());
                string value = line[(eq + 1)..].Trim();
                if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                else _orphans[def] = value;
            }
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }
            var rows = _entries.Select(e => (e.Key, Entry: (ConfigEntryBase?)e.Value, Text: (string?)null))
                .Concat(_orphans.Select(o => (o.Key, Entry: (ConfigEntryBase?)null, Text: (string?)o.Value)));
            foreach (var group in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var (def, entry, orphan) in group.OrderBy(r => r.Key.Key, StringComparer.Ordinal))
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description))
                            text.AppendLine("## " + entry.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + TypeConverter.ToText(entry.DefaultValue, entry.SettingType));
                        if (entry.SettingType.IsEnum)
                            text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    }
                    text.AppendLine($"{def.Key} = {orphan ?? entry.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            string temp = ConfigFilePath + ".tmp";
            File.WriteAllText(temp, text.ToString());
            File.Move(temp, ConfigFilePath, true);
        }
    }

}

// Text form of the setting types the plug-in uses: bool, whole and real numbers, strings and enums.
internal static class TypeConverter
{
    public static string ToText(object value, Type type)
    {
        if (type == typeof(string))
            return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        if (type == typeof(bool)) return (bool)value ? "true" : "false";
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    public static object FromText(string text, Type type)
    {
        if (type == typeof(string))
            return text.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\\\", "\\");
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(bool)) return bool.Parse(text);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
