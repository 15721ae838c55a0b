// Stand-in for BepInEx.Core (BepInEx.Configuration.ConfigFile): only the members Dortelio calls.
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// A settings file of "[Section]" headers and "Key = Value" lines ("#" starts a comment). Values read
/// from the file wait until code binds their key; bound entries are written back with their description.
/// </summary>
public partial class ConfigFile
{
    private static ConfigFile? _coreConfig;
    private readonly object _sync = new();
    private readonly Dictionary<(string Section, string Key), string> _orphans = new();
    private readonly List<ConfigEntryBase> _entries = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        // A null or empty path gives a config that never reads or saves, where BepInEx throws
        // instead.
        ConfigFilePath = string.IsNullOrEmpty(configPath) ? "" : Path.GetFullPath(configPath);
        Reload();
        if (saveOnInit)
            Save();
    }

    /// <summary>BepInEx.cfg at <see cref="Paths.BepInExConfigPath"/>, made on first use.</summary>
    public static ConfigFile CoreConfig
    {
        get
        {
            var config = Volatile.Read(ref _coreConfig);
            if (config != null)
                return config;
            Interlocked.CompareExchange(ref _coreConfig, new ConfigFile(Paths.BepInExConfigPath, false), null);
            return _coreConfig!;
        }
    }

    public string ConfigFilePath { get; }

    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string? description = null)
    {
        lock (_sync)
        {
            var existing = _entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key);
            if (existing != null)
                return existing as ConfigEntry<T> ?? throw new ArgumentException(
                    $"The setting [{section}] {key} is already bound with type {existing.SettingType.Name}.");

            // Any setting type binds here, where BepInEx throws ArgumentException for types its
            // TomlTypeConverter cannot convert.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description ?? "");
            if (_orphans.Remove((section, key), out var stored) && ConfigEntryBase.TryConvert(stored, typeof(T), out var value))
                entry.SetWithoutSave((T)value!);
            _entries.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }
    }

    public void Reload()
    {
        if (ConfigFilePath.Length == 0 || !File.Exists(ConfigFilePath))
            return;
        lock (_sync)
        {
            var section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                var split = line.IndexOf('=');
                if (split <= 0)
                    continue;
                var key = line[..split].Trim();
                var text = line[(split + 1)..].Trim();
                var entry = _entries.FirstOrDefault(candidate => candidate.Section == section && candidate.Key == key);
                if (entry != null && ConfigEntryBase.TryConvert(text, entry.SettingType, out var value))
                    entry.SetBoxedWithoutSave(value);
                else if (entry == null)
                    _orphans[(section, key)] = text;
            }
        }
    }

    public void Save()
    {
        if (ConfigFilePath.Length == 0)
            return;
        lock (_sync)
        {
            var builder = new StringBuilder();
            var sections = _entries.Select(entry => entry.Section).Concat(_orphans.Keys.Select(key => key.Section))
                .Distinct().OrderBy(name => name, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                builder.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in _entries.Where(entry => entry.Section == section))
                {
                    foreach (var line in entry.Description.Split('\n'))
                        builder.Append("## ").AppendLine(line.TrimEnd('\r'));
                    builder.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    builder.Append("# Default value: ").AppendLine(ConfigEntryBase.ToText(entry.DefaultValue));
                    builder.Append(entry.Key).Append(" = ").AppendLine(ConfigEntryBase.ToText(entry.BoxedValue)).AppendLine();
                }
                foreach (var orphan in _orphans.Where(orphan => orphan.Key.Section == section))
                    builder.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            var temporary = ConfigFilePath + ".tmp";
            File.WriteAllText(temporary, builder.ToString(), new UTF8Encoding(false));
            File.Move(temporary, ConfigFilePath, true);
        }
    }

    internal void OnValueSet()
    {
        if (SaveOnConfigSet)
            Save();
    }
}
