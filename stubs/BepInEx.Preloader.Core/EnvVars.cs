// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.EnvVars): only the members Dortelio calls.
namespace BepInEx.Preloader.Core;

/// <summary>The variables the Doorstop host hands to the managed entry point.</summary>
public static partial class EnvVars
{
    public static string? DOORSTOP_INVOKE_DLL_PATH { get; private set; }

    public static string? DOORSTOP_MANAGED_FOLDER_DIR { get; private set; }

    public static string? DOORSTOP_PROCESS_PATH { get; private set; }

    public static string[] DOORSTOP_DLL_SEARCH_DIRS { get; private set; } = Array.Empty<string>();

    public static void LoadVars()
    {
        DOORSTOP_INVOKE_DLL_PATH = Environment.GetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH");
        DOORSTOP_MANAGED_FOLDER_DIR = Environment.GetEnvironmentVariable("DOORSTOP_MANAGED_FOLDER_DIR");
        DOORSTOP_PROCESS_PATH = Environment.GetEnvironmentVariable("DOORSTOP_PROCESS_PATH");
        DOORSTOP_DLL_SEARCH_DIRS = (Environment.GetEnvironmentVariable("DOORSTOP_DLL_SEARCH_DIRS") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
