// Stand-in for RedLoader (RedLoader.Preferences.IO.File): only the members Dortelio calls.
using Tomlet.Models;

namespace RedLoader.Preferences.IO;

/// <summary>
/// One TOML preferences file and its document. Reading and writing are done by the host's
/// preference driver; WasError keeps a file that failed to load from being written over.
/// </summary>
public partial class File(string filePath, string? legacyFilePath = null)
{
    public string FilePath { get; } = filePath;

    public string? LegacyFilePath { get; } = legacyFilePath;

    public TomlDocument document = TomlDocument.CreateEmpty();

    public bool WasError { get; set; }

    public bool ShouldSave { get; set; } = true;

    public bool IsSaving { get; set; }

    public void Load() => FallbackDrivers.Invoke("RedLoaderPreferences", "ReadFile", this);

    public void Save() => FallbackDrivers.Invoke("RedLoaderPreferences", "WriteFile", this);

    public void LegacyLoad() => FallbackDrivers.Invoke("RedLoaderPreferences", "ReadLegacyFile", this);

    /// <summary>Puts the value under [category] key, creating the category's table when missing.</summary>
    public void InsertIntoDocument(string category, string key, TomlValue value, bool inline)
    {
        if (!document.ContainsKey(category))
            document.PutValue(category, new TomlTable { ForceNoInline = !inline });
        TomlTable table = document.GetSubTable(category);
        table.ForceNoInline = !inline;
        table.PutValue(key, value, true);
    }

    /// <summary>Loads the entry from its category's table; an entry missing from the file keeps its value.</summary>
    public void SetupEntryFromRawValue(ConfigEntry entry)
    {
        TomlTable? table = TryGetCategoryTable(entry.Category.Identifier);
        if (table != null && table.ContainsKey(entry.Identifier))
            entry.Load(table.GetValue(entry.Identifier));
    }

    public TomlTable? TryGetCategoryTable(string category) =>
        document.ContainsKey(category) ? document.GetValue(category) as TomlTable : null;
}
