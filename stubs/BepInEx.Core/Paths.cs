// Stand-in for BepInEx.Core (BepInEx.Paths): only the members Dortelio calls.
namespace BepInEx;

/// <summary>Process and BepInEx folder paths: holds what the bootstrap sets.</summary>
public static partial class Paths
{
    /// <summary>
    /// These setters are public here; in BepInEx they are private, so only the path setup code
    /// assigns them.
    /// </summary>
    public static string ExecutablePath { get; set; } = "";
    public static string ProcessName { get; set; } = "";
    public static string GameRootPath { get; set; } = "";
    public static string GameDataPath { get; set; } = "";
    public static string ManagedPath { get; set; } = "";
    public static string BepInExRootPath { get; set; } = "";
    public static string ConfigPath { get; set; } = "";
    public static string BepInExConfigPath { get; set; } = "";
    public static string PluginPath { get; set; } = "";
    public static string PatcherPluginPath { get; set; } = "";
    public static string BepInExAssemblyDirectory { get; set; } = "";
    public static string BepInExAssemblyPath { get; set; } = "";
    public static string CachePath { get; set; } = "";
    public static string[] DllSearchPaths { get; set; } = Array.Empty<string>();

    /// <summary>Sets the executable and derives the other paths from it, as the bootstrap does.</summary>
    public static void SetExecutablePath(string executablePath, string? bepInExRootPath = null, string? managedPath = null,
        string[]? dllSearchPath = null)
    {
        ExecutablePath = executablePath;
        ProcessName = Path.GetFileNameWithoutExtension(executablePath);
        GameRootPath = Path.GetDirectoryName(executablePath) ?? "";
        GameDataPath = Path.Combine(GameRootPath, ProcessName + "_Data");
        if (!Directory.Exists(GameDataPath))
            GameDataPath = Path.Combine(GameRootPath, "Data");
        ManagedPath = managedPath ?? Path.Combine(GameDataPath, "Managed");
        BepInExRootPath = bepInExRootPath ?? Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
        BepInExAssemblyDirectory = Path.Combine(BepInExRootPath, "core");
        BepInExAssemblyPath = Path.Combine(BepInExAssemblyDirectory, typeof(Paths).Assembly.GetName().Name + ".dll");
        CachePath = Path.Combine(BepInExRootPath, "cache");
        DllSearchPaths = (dllSearchPath ?? Array.Empty<string>()).Append(ManagedPath).Distinct().ToArray();
    }
}
