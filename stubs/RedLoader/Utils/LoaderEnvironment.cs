// Stand-in for RedLoader (RedLoader.Utils.LoaderEnvironment): only the members Dortelio calls.
namespace RedLoader.Utils;

/// <summary>
/// The game's folders as the loader sees them, derived from the game executable's path.
/// </summary>
public static partial class LoaderEnvironment
{
    public static string GameExecutablePath { get; private set; } = string.Empty;

    public static string GameRootDirectory { get; private set; } = string.Empty;

    public static string LoaderDirectory => Path.Combine(GameRootDirectory, "_RedLoader");

    public static string LoaderAssemblyDirectory => Path.Combine(LoaderDirectory, "net6");

    public static string ModsDirectory => Path.Combine(GameRootDirectory, "Mods");

    public static string LibsDirectory => Path.Combine(GameRootDirectory, "Libs");

    public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");

    /// <summary>A dedicated server's executable name ends in "DS".</summary>
    public static bool IsDedicatedServer { get; private set; }

    public static string[] CommandLine { get; private set; } = Array.Empty<string>();

    public static void SetExecutablePath(string executablePath, string[] commandLine)
    {
        GameExecutablePath = executablePath ?? string.Empty;
        GameRootDirectory = Path.GetDirectoryName(GameExecutablePath) ?? string.Empty;
        IsDedicatedServer = Path.GetFileNameWithoutExtension(GameExecutablePath).EndsWith("DS", StringComparison.OrdinalIgnoreCase);
        CommandLine = commandLine ?? Array.Empty<string>();
    }
}
