/*
 * Captures a read-only record of the runtime environment: loader and .NET versions, Unity
 * application values, game and loader directories, and the legacy folder layout under the game
 * root. Create first ensures the loader's own directories exist, then reads the Unity, game and
 * loader values through SafeRead, so any exception yields null instead of aborting the snapshot.
 * Derived paths come from Combine, which propagates null, so one missing base directory nulls
 * every path built on it. The Sons game version is found by reflection and cached in a static
 * field, and CreateUnknown builds a snapshot with only the two version fields set.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using Dortelio.Loader;

namespace Dortelio.Sons;

public sealed class EnvironmentSnapshot
{
    /// <summary>
    /// Set before any directory is attempted, so creation runs at most once for the lifetime of the
    /// type, even if every attempt failed.
    /// </summary>
    private static bool _loaderDirectoriesCreated;
    /// <summary>
    /// Holds only a non-null result; a null lookup is not cached, so the reflection is repeated on
    /// the next call.
    /// </summary>
    private static string? _sonsGameVersion;

    private EnvironmentSnapshot(
        string generatedUtc,
        string loaderVersion,
        string dotnetRuntimeVersion,
        string unityVersion,
        string unityProductName,
        string unityProductVersion,
        string sonsGameVersion,
        string gameRootDirectory,
        string gameExecutablePath,
        string gameExecutableName,
        bool isDedicatedServer,
        string unityGameDataDirectory,
        string unityDataDirectory,
        string streamingAssetsDirectory,
        string persistentDataDirectory,
        string saveDataDirectory,
        string dortelioRootDirectory,
        string dortelioRuntimeDirectory,
        string dortelioRuntimeCompatibilityDirectory,
        string dortelioModsDirectory,
        string dortelioUserDataDirectory,
        string legacyModsDirectory,
        string legacyLibsDirectory,
        string legacyUserDataDirectory,
        string legacyBlueprintsDirectory)
    {
        GeneratedUtc = generatedUtc;
        LoaderVersion = loaderVersion;
        DotnetRuntimeVersion = dotnetRuntimeVersion;
        UnityVersion = unityVersion;
        UnityProductName = unityProductName;
        UnityProductVersion = unityProductVersion;
        SonsGameVersion = sonsGameVersion;
        GameRootDirectory = gameRootDirectory;
        GameExecutablePath = gameExecutablePath;
        GameExecutableName = gameExecutableName;
        IsDedicatedServer = isDedicatedServer;
        UnityGameDataDirectory = unityGameDataDirectory;
        UnityDataDirectory = unityDataDirectory;
        StreamingAssetsDirectory = streamingAssetsDirectory;
        PersistentDataDirectory = persistentDataDirectory;
        SaveDataDirectory = saveDataDirectory;
        DortelioRootDirectory = dortelioRootDirectory;
        DortelioRuntimeDirectory = dortelioRuntimeDirectory;
        DortelioRuntimeCompatibilityDirectory = dortelioRuntimeCompatibilityDirectory;
        DortelioModsDirectory = dortelioModsDirectory;
        DortelioUserDataDirectory = dortelioUserDataDirectory;
        LegacyModsDirectory = legacyModsDirectory;
        LegacyLibsDirectory = legacyLibsDirectory;
        LegacyUserDataDirectory = legacyUserDataDirectory;
        LegacyBlueprintsDirectory = legacyBlueprintsDirectory;
    }

    public string GeneratedUtc { get; }

    public string LoaderVersion { get; }

    public string DotnetRuntimeVersion { get; }

    public string UnityVersion { get; }

    public string UnityProductName { get; }

    public string UnityProductVersion { get; }

    public string SonsGameVersion { get; }

    public string GameRootDirectory { get; }

    public string GameExecutablePath { get; }

    public string GameExecutableName { get; }

    public bool IsDedicatedServer { get; }

    public string UnityGameDataDirectory { get; }

    public string UnityDataDirectory { get; }

    public string StreamingAssetsDirectory { get; }

    public string PersistentDataDirectory { get; }

    public string SaveDataDirectory { get; }

    public string DortelioRootDirectory { get; }

    public string DortelioRuntimeDirectory { get; }

    public string DortelioRuntimeCompatibilityDirectory { get; }

    public string DortelioModsDirectory { get; }

    public string DortelioUserDataDirectory { get; }

    public string LegacyModsDirectory { get; }

    public string LegacyLibsDirectory { get; }

    public string LegacyUserDataDirectory { get; }

    public string LegacyBlueprintsDirectory { get; }

    /// <summary>
    /// The OpenAcai-named properties only forward to their Dortelio counterparts and return the
    /// same values.
    /// </summary>
    [Obsolete("Use DortelioRootDirectory.")]
    public string OpenAcaiRootDirectory => DortelioRootDirectory;

    [Obsolete("Use DortelioRuntimeDirectory.")]
    public string OpenAcaiRuntimeDirectory => DortelioRuntimeDirectory;

    [Obsolete("Use DortelioRuntimeCompatibilityDirectory.")]
    public string OpenAcaiRuntimeCompatibilityDirectory => DortelioRuntimeCompatibilityDirectory;

    [Obsolete("Use DortelioModsDirectory.")]
    public string OpenAcaiModsDirectory => DortelioModsDirectory;

    [Obsolete("Use DortelioUserDataDirectory.")]
    public string OpenAcaiUserDataDirectory => DortelioUserDataDirectory;

    internal static EnvironmentSnapshot Create()
    {
        // Directories are ensured before the paths are read, so the loader paths in the snapshot
        // point at folders that exist wherever creation succeeded.
        EnsureLoaderDirectories();

        string gameRootDirectory = SafeRead(() => Paths.GameRootPath);
        string gameExecutablePath = SafeRead(() => Paths.ExecutablePath);
        // Null when the executable path could not be read, and IsDedicatedServerExecutable then
        // returns false.
        string gameExecutableName = Path.GetFileNameWithoutExtension(gameExecutablePath);
        string persistentDataDirectory = SafeRead(() => UnityEngine.Application.persistentDataPath);
        // Kept in a local because the Blueprints path is built under it as well.
        string legacyModsDirectory = Combine(gameRootDirectory, "Mods");

        // GeneratedUtc uses round-trip format "O", an ISO 8601 timestamp with offset. Saves sits
        // under the persistent data directory. The Unity data folder is derived as the executable
        // name plus _Data under the game root, e.g. root "root" and executable "Game" give
        // root/Game_Data.
        return new EnvironmentSnapshot(
            DateTimeOffset.UtcNow.ToString("O"),
            "0.4.2-net11-preview",
            Environment.Version.ToString(),
            SafeRead(() => UnityEngine.Application.unityVersion),
            SafeRead(() => UnityEngine.Application.productName),
            SafeRead(() => UnityEngine.Application.version),
            SafeRead(GetSonsGameVersion),
            gameRootDirectory,
            gameExecutablePath,
            gameExecutableName,
            IsDedicatedServerExecutable(gameExecutablePath),
            Combine(gameRootDirectory, gameExecutableName + "_Data"),
            SafeRead(() => UnityEngine.Application.dataPath),
            SafeRead(() => UnityEngine.Application.streamingAssetsPath),
            persistentDataDirectory,
            Combine(persistentDataDirectory, "Saves"),
            SafeRead(() => LoaderPaths.RootDirectory),
            SafeRead(() => LoaderPaths.RuntimeDirectory),
            SafeRead(() => LoaderPaths.RuntimeCompatibilityDirectory),
            SafeRead(() => LoaderPaths.ModsDirectory),
            SafeRead(() => LoaderPaths.UserDataDirectory),
            legacyModsDirectory,
            Combine(gameRootDirectory, "Libs"),
            Combine(gameRootDirectory, "UserData"),
            Combine(legacyModsDirectory, "Blueprints"));
    }

    /// <summary>
    /// Fills only the loader version and .NET runtime version; every other string is null and
    /// IsDedicatedServer is false.
    /// </summary>
    internal static EnvironmentSnapshot CreateUnknown()
    {
        return new EnvironmentSnapshot(
            null,
            "0.4.2-net11-preview",
            Environment.Version.ToString(),
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    private static void EnsureLoaderDirectories()
    {
        if (_loaderDirectoriesCreated)
        {
            return;
        }

        _loaderDirectoriesCreated = true;
        // Each directory goes through its own SafeCreateDirectory call, so a failure on one does
        // not skip the rest.
        SafeCreateDirectory(() => LoaderPaths.RootDirectory);
        SafeCreateDirectory(() => LoaderPaths.RuntimeDirectory);
        SafeCreateDirectory(() => LoaderPaths.RuntimeCompatibilityDirectory);
        SafeCreateDirectory(() => LoaderPaths.ModsDirectory);
        SafeCreateDirectory(() => LoaderPaths.UserDataDirectory);
    }

    private static string? GetSonsGameVersion()
    {
        if (_sonsGameVersion is not null)
        {
            return _sonsGameVersion;
        }

        // Looks up a static GetVersionString, public or not, on the named type in Assembly-CSharp;
        // if the type or method is absent the null-conditional chain yields null rather than
        // throwing.
        MethodInfo? versionMethod = Type.GetType("Sons.GameApplication.Version, Assembly-CSharp")
            ?.GetMethod(
                "GetVersionString",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        // The as cast turns a non-string return into null. Exceptions thrown by Invoke reach the
        // caller; Create wraps this call in SafeRead.
        return _sonsGameVersion = versionMethod?.Invoke(null, null) as string;
    }

    /// <summary>
    /// Case-insensitive: "ServerDS" and "Serverds" end with DS and "MyDedicatedServer" contains the
    /// marker, so all return true, while "Game" returns false. A null or blank path has no name and
    /// gives false.
    /// </summary>
    private static bool IsDedicatedServerExecutable(string? executablePath)
    {
        string executableName = Path.GetFileNameWithoutExtension(executablePath);
        return !string.IsNullOrWhiteSpace(executableName)
            && (executableName.EndsWith("DS", StringComparison.OrdinalIgnoreCase)
                || executableName.IndexOf("DedicatedServer", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Returns null unless both parts are non-blank, e.g. ("root", "Mods") gives root/Mods but
    /// (null, "Mods") gives null, which then also nulls anything combined under it.
    /// </summary>
    private static string? Combine(string? left, string? right)
    {
        return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
            ? Path.Combine(left!, right!)
            : null;
    }

    /// <summary>
    /// Catches every exception, so a Unity or loader API that throws when unavailable just produces
    /// a null field.
    /// </summary>
    private static string? SafeRead(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return null;
        }
    }

    private static void SafeCreateDirectory(Func<string?> readPath)
    {
        try
        {
            string? path = readPath();
            // Blank paths and any path for which LoaderPaths.IsUnderLegacyRoot returns true are
            // skipped, so no directory is created there.
            if (!string.IsNullOrWhiteSpace(path) && !LoaderPaths.IsUnderLegacyRoot(path))
            {
                // CreateDirectory does nothing when the folder already exists; any error it raises
                // is swallowed by the empty catch below.
                Directory.CreateDirectory(path);
            }
        }
        catch
        {
        }
    }
}
