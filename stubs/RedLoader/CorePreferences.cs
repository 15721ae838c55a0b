// Stand-in for RedLoader (RedLoader.CorePreferences): only the members Dortelio calls.
namespace RedLoader;

/// <summary>RedLoader's own settings, in the "RedLoader" category of the default file.</summary>
public static partial class CorePreferences
{
    private static ConfigCategory? _category;

    public static ConfigEntry<bool> RedirectUnityLogs { get; private set; } = new(true);

    public static ConfigEntry<bool> EnableScriptLoader { get; private set; } = new(false);

    public static void Init()
    {
        if (_category != null) return;
        _category = ConfigSystem.CreateCategory("RedLoader", "RedLoader");
        RedirectUnityLogs = _category.CreateEntry("redirect_unity_logs", true, "Redirect Unity logs", "Writes the game's Unity log to the console.");
        EnableScriptLoader = _category.CreateEntry("enable_script_loader", false, "Enable script loader", "Runs the scripts of the script loader.");
    }
}
