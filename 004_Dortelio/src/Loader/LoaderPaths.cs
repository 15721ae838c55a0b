/*
 * Builds every loader path from the BepInEx game root and plugin path. The Runtime, Mods, UserData
 * and ValidationProbes folders are each picked once by Resolve and then cached: the Dortelio root
 * is preferred, and an existing legacy folder is used when the Dortelio one is missing. All state,
 * manifest, event and crash file paths hang off RuntimeDirectory, so they follow whichever root
 * was picked. MapMovedLegacyPath sends stored legacy paths to their Dortelio counterparts once the
 * files have been moved.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;

namespace Dortelio.Loader;

internal static class LoaderPaths
{
    internal const string RootDirectoryName = "Dortelio";
    internal const string LegacyRootDirectoryName = "OpenACAI";
    internal const string RuntimeDirectoryName = "Runtime";
    internal const string CompatibilityDirectoryName = "Compatibility";
    internal const string ModsDirectoryName = "Mods";
    internal const string UserDataDirectoryName = "UserData";
    internal const string ValidationProbesDirectoryName = "ValidationProbes";
    internal const string BootstrapMirrorDirectoryName = "OpenACAILoader";

    internal const string LoaderStateFileName = "openacai-loader-state.json";
    internal const string ChainloaderStateFileName = "openacai-chainloader-state.json";
    internal const string Il2CppPreloaderStateFileName = "openacai-il2cpp-preloader-state.json";
    internal const string Il2CppChainloaderStateFileName = "openacai-il2cpp-chainloader-state.json";
    internal const string LoaderManifestFileName = "openacai-loader.manifest.json";
    internal const string FileManifestFileName = "openacai-loader-files.json";
    internal const string HostStatusFileName = "host-status.json";
    internal const string HostEventsFileName = "events.ndjson";
    internal const string HostEventsPreviousFileName = "events.previous.ndjson";
    internal const string GeneratedRequirementsFileName = "server-requirements.json";

    // Mod and user paths keep the physical data beside an existing OpenACAI install.
    private static string? _runtimeDirectory;
    private static string? _modsDirectory;
    private static string? _userDataDirectory;
    private static string? _validationProbesDirectory;

    /// <summary>
    /// Computed on every access and never cached, unlike the resolved folders below.
    /// </summary>
    internal static string RootDirectory => Path.Combine(Paths.GameRootPath, RootDirectoryName);

    internal static string LegacyRootDirectory => Path.Combine(Paths.GameRootPath, LegacyRootDirectoryName);

    /// <summary>
    /// The ??= keeps the first answer for the rest of the process. If a Dortelio Runtime folder
    /// appears after the first access, the legacy choice still stands.
    /// </summary>
    internal static string RuntimeDirectory => _runtimeDirectory ??= Resolve(RuntimeDirectoryName);

    /// <summary>
    /// Sits inside whichever Runtime folder Resolve picked, so it can be under the legacy root.
    /// </summary>
    internal static string RuntimeCompatibilityDirectory => Path.Combine(RuntimeDirectory, CompatibilityDirectoryName);

    internal static string ModsDirectory => _modsDirectory ??= Resolve(ModsDirectoryName);

    internal static string UserDataDirectory => _userDataDirectory ??= Resolve(UserDataDirectoryName);

    internal static string ValidationProbesDirectory => _validationProbesDirectory ??= Resolve(ValidationProbesDirectoryName);

    /// <summary>
    /// Rooted at the BepInEx plugin path, not the game root, and not subject to the
    /// Dortelio-or-legacy choice.
    /// </summary>
    internal static string BootstrapMirrorDirectory => Path.Combine(Paths.PluginPath, BootstrapMirrorDirectoryName);

    /// <summary>
    /// Each state file path follows RuntimeDirectory. For example, with only OpenACAI/Runtime
    /// present, the loader state file lands in OpenACAI/Runtime.
    /// </summary>
    internal static string LoaderStatePath => Path.Combine(RuntimeDirectory, LoaderStateFileName);

    internal static string ChainloaderStatePath => Path.Combine(RuntimeDirectory, ChainloaderStateFileName);

    internal static string Il2CppPreloaderStatePath => Path.Combine(RuntimeDirectory, Il2CppPreloaderStateFileName);

    internal static string Il2CppChainloaderStatePath => Path.Combine(RuntimeDirectory, Il2CppChainloaderStateFileName);

    internal static string LoaderManifestPath => Path.Combine(RuntimeDirectory, LoaderManifestFileName);

    internal static string FileManifestPath => Path.Combine(RuntimeDirectory, FileManifestFileName);

    internal static string HostStatusPath => Path.Combine(RuntimeDirectory, HostStatusFileName);

    internal static string HostEventsPath => Path.Combine(RuntimeDirectory, HostEventsFileName);

    internal static string HostEventsPreviousPath => Path.Combine(RuntimeDirectory, HostEventsPreviousFileName);

    internal static string GeneratedRequirementsPath => Path.Combine(RuntimeDirectory, GeneratedRequirementsFileName);

    /// <summary>
    /// Uses the same file names as the runtime copies, placed under the plugin-side mirror folder.
    /// </summary>
    internal static string LegacyBootstrapStatePath => Path.Combine(BootstrapMirrorDirectory, LoaderStateFileName);

    internal static string LegacyBootstrapManifestPath => Path.Combine(BootstrapMirrorDirectory, LoaderManifestFileName);

    internal static string LegacyBootstrapFileManifestPath => Path.Combine(BootstrapMirrorDirectory, FileManifestFileName);

    /// <summary>
    /// The timestamp is converted to UTC and formatted with the invariant culture to seconds
    /// resolution. Two reports in the same second therefore map to the same file name.
    /// </summary>
    internal static string CrashReportPath(DateTimeOffset utc) =>
        Path.Combine(RuntimeDirectory, "crash-" + utc.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + ".json");

    /// <summary>
    /// Example: if Dortelio/Mods is missing and OpenACAI/Mods exists, OpenACAI/Mods is returned. If
    /// neither exists, the Dortelio path is returned and nothing is created.
    /// </summary>
    private static string Resolve(string name)
    {
        // Fresh installs use Dortelio; existing installs keep their OpenACAI folder.
        var dortelio = Path.Combine(RootDirectory, name);
        // Each call checks the disk. Together with the caching above, that happens once per folder
        // name.
        if (Directory.Exists(dortelio))
            return dortelio;
        var legacy = Path.Combine(LegacyRootDirectory, name);
        return Directory.Exists(legacy) ? legacy : dortelio;
    }

    internal static bool IsUnderLegacyRoot(string path) => IsUnder(path, LegacyRootDirectory);

    /// <summary>
    /// The path is returned unchanged unless it lies under the legacy root, no longer exists, and
    /// its counterpart under Dortelio does exist. Example: with OpenACAI/Mods/a.dll gone and
    /// Dortelio/Mods/a.dll present, the Dortelio path is returned.
    /// </summary>
    internal static string MapMovedLegacyPath(string path)
    {
        // Blank paths, paths outside the legacy root and paths that still exist are returned as
        // given, so only vanished legacy entries are redirected.
        if (string.IsNullOrWhiteSpace(path) || !IsUnderLegacyRoot(path) || Directory.Exists(path) || File.Exists(path))
            return path;
        // Example: OpenACAI/Mods/a.dll becomes the relative Mods/a.dll, which is then joined to
        // the Dortelio root.
        var moved = Path.Combine(RootDirectory, Path.GetRelativePath(LegacyRootDirectory, path));
        return Directory.Exists(moved) || File.Exists(moved) ? moved : path;
    }

    private static bool IsUnder(string path, string directory)
    {
        // Both sides are made absolute against the current directory and stripped of a trailing
        // separator, so "X/" and "X" compare equal.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var value = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Adding the separator before StartsWith stops a sibling such as OpenACAI2 from counting
        // as under OpenACAI. Case is ignored.
        return string.Equals(value, root, StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
