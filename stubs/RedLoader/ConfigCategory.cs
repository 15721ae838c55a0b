// Stand-in for RedLoader (RedLoader.ConfigCategory): only the members Dortelio calls.
using PrefFile = RedLoader.Preferences.IO.File;

namespace RedLoader;

/// <summary>A named table of entries in a preferences file (the default file when none is set).</summary>
public partial class ConfigCategory(string identifier, string displayName, bool isHidden = false, bool isInlined = false)
{
    public string Identifier { get; } = identifier;

    public string DisplayName { get; set; } = displayName;

    public bool IsHidden { get; set; } = isHidden;

    public bool IsInlined { get; set; } = isInlined;

    public PrefFile? File { get; set; }

    public List<ConfigEntry> Entries { get; } = new();

    public ConfigEntry<T> CreateEntry<T>(string identifier, T defaultValue, string? displayName = null, string? description = null)
    {
        var entry = new ConfigEntry<T>(defaultValue)
        {
            Identifier = identifier,
            DisplayName = displayName ?? identifier,
            Description = description ?? string.Empty,
            Category = this,
        };
        Entries.Add(entry);
        return entry;
    }

    public void SaveToFile(bool printMessage = true) => FallbackDrivers.Invoke("RedLoaderPreferences", "SaveCategory", this, printMessage);
}
