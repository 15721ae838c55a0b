// Stand-in for RedLoader (RedLoader.ConfigSystem): only the members Dortelio calls.
using RedLoader.Preferences;
using PrefFile = RedLoader.Preferences.IO.File;

namespace RedLoader;

/// <summary>
/// RedLoader's preferences: TOML files of categories and entries. Loading and saving are done by
/// the host's preference driver (RedLoaderPreferences).
/// </summary>
public static partial class ConfigSystem
{
    /// <summary>The files registered beside the default one.</summary>
    public static readonly List<PrefFile> PrefFiles = new();

    public static readonly List<ConfigCategory> Categories = new();

    public static readonly List<ReflectiveConfigCategory> ReflectiveCategories = new();

    /// <summary>Raised with a file's path after it was loaded.</summary>
    public static readonly MelonEvent<string> OnPreferencesLoaded = new();

    /// <summary>Raised with a file's path after it was saved.</summary>
    public static readonly MelonEvent<string> OnPreferencesSaved = new();

    private static PrefFile? _defaultFile;

    /// <summary>UserData/_RedLoader.cfg, with the legacy UserData/MelonPreferences.cfg it replaces.</summary>
    public static PrefFile DefaultFile => _defaultFile ??= new PrefFile(
        Path.Combine(Utils.LoaderEnvironment.UserDataDirectory, "_RedLoader.cfg"),
        Path.Combine(Utils.LoaderEnvironment.UserDataDirectory, "MelonPreferences.cfg"));

    public static void Load() => FallbackDrivers.Invoke("RedLoaderPreferences", "Load");

    public static void Save() => FallbackDrivers.Invoke("RedLoaderPreferences", "Save");

    /// <summary>Creates the category, or returns the one of this identifier.</summary>
    public static ConfigCategory CreateCategory(string identifier, string? displayName = null, bool isHidden = false, bool isInlined = false)
    {
        ConfigCategory? category = Categories.Find(existing => existing.Identifier == identifier);
        if (category != null) return category;
        category = new ConfigCategory(identifier, displayName ?? identifier, isHidden, isInlined);
        Categories.Add(category);
        return category;
    }
}
