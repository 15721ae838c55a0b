/*
 * Reads the IL2CPP section of the core BepInEx config and turns it into paths and switches for
 * interop generation. The interop and unity-libs folders are fixed once in the constructor, from a
 * command-line override or the configured base path. The game assembly, metadata and
 * library-source values are recomputed from the current settings on every read. Placeholders such
 * as {BepInEx}, {ProcessName}, {GameDataPath} and {VERSION} are expanded by plain string
 * replacement.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.Common;
using MonoMod.Utils;

namespace Dortelio.Preloader;

internal sealed class InteropSettings
{
    private readonly ConfigEntry<bool> _update;
    private readonly ConfigEntry<bool> _scanMethods;
    private readonly ConfigEntry<bool> _dumpAssemblies;
    private readonly ConfigEntry<bool> _preload;
    private readonly ConfigEntry<string> _librarySource;
    private readonly ConfigEntry<string> _obfuscationRegex;
    private readonly ConfigEntry<string> _metadataPath;

    internal const string DefaultLibrarySource = "https://dortelio.example/downloads/unity-libs/{VERSION}.zip";
    private const string LegacyLibrarySource = "https://unity.bepinex.dev/libraries/{VERSION}.zip";

    internal InteropSettings()
    {
        var config = ConfigFile.CoreConfig;
        _update = config.Bind("IL2CPP", "UpdateInteropAssemblies", true,
            "Regenerate outdated IL2CPP support assemblies automatically. Disabling this keeps valid existing output without checking freshness.");
        _librarySource = config.Bind("IL2CPP", "UnityBaseLibrariesSource", DefaultLibrarySource,
            "Unity base-library ZIP URL or cached filename. {VERSION} expands to the Unity version. Place a ZIP in unity-libs for offline use; an empty source keeps existing libraries.");
        // A stored source equal to LegacyLibrarySource, ignoring case, is rewritten to
        // DefaultLibrarySource, and assigning Value writes the change back through the config
        // entry.
        if (string.Equals(_librarySource.Value, LegacyLibrarySource, StringComparison.OrdinalIgnoreCase))
        {
            _librarySource.Value = DefaultLibrarySource;
        }
        _obfuscationRegex = config.Bind("IL2CPP", "UnhollowerDeobfuscationRegex", string.Empty,
            "Regex matching obfuscated names to replace with stable signature-based names.");
        // The default follows process bitness, so scanning is on by default only in 64-bit
        // processes.
        _scanMethods = config.Bind("IL2CPP", "ScanMethodRefs", Environment.Is64BitProcess,
            "Use native cross-references to find dead methods and generate CallerCount attributes.");
        _dumpAssemblies = config.Bind("IL2CPP", "DumpDummyAssemblies", false,
            "Save Cpp2IL dummy assemblies into BepInEx/dummy.");
        var path = config.Bind("IL2CPP", "IL2CPPInteropAssembliesPath", "{BepInEx}",
            "Base folder for interop and unity-libs. Supports {BepInEx} and {ProcessName}.");
        _preload = config.Bind("IL2CPP", "PreloadIL2CPPInteropAssemblies", true,
            "Load interop assemblies before plugins. Some plugins require this; it can cause issues in some games.");
        _metadataPath = config.Bind("IL2CPP", "GlobalMetadataPath",
            "{GameDataPath}/il2cpp_data/Metadata/global-metadata.dat",
            "IL2CPP metadata path. Supports {BepInEx}, {ProcessName} and {GameDataPath}.");

        // A --unhollowed-path argument takes precedence over the configured value, and GetFullPath
        // resolves a relative result against the current directory; later edits to the path entry
        // are not seen because both folders are computed only here.
        var baseDirectory = Path.GetFullPath((ReadInteropPathOverride() ?? path.Value)
            .Replace("{BepInEx}", Paths.BepInExRootPath)
            .Replace("{ProcessName}", Paths.ProcessName));
        InteropDirectory = Path.Combine(baseDirectory, "interop");
        BaseLibraryDirectory = Path.Combine(baseDirectory, "unity-libs");
    }

    /// <summary>
    /// Starts at index 1 to skip the program path and stops one short of the end, so a matched flag
    /// always has a value after it. A trailing flag with nothing after it is ignored, and the first
    /// match wins: for the arguments game, --unhollowed-path, out it returns out.
    /// </summary>
    private static string? ReadInteropPathOverride()
    {
        var arguments = Environment.GetCommandLineArgs();
        for (int i = 1; i + 1 < arguments.Length; i++)
        {
            if (arguments[i] == "--unhollowed-path")
            {
                return arguments[i + 1];
            }
        }

        return null;
    }

    internal string InteropDirectory { get; }
    internal string BaseLibraryDirectory { get; }
    internal string GameAssemblyPath => Path.GetFullPath(Environment.GetEnvironmentVariable("BEPINEX_GAME_ASSEMBLY_PATH")
        ?? Path.Combine(Paths.GameRootPath, $"GameAssembly.{PlatformHelper.LibrarySuffix}"));
    internal string RenameMapPath => Path.Combine(Paths.BepInExRootPath, "DeobfuscationMap.csv.gz");
    internal bool UpdateEnabled => _update.Value;
    internal bool ScanMethodRefs => _scanMethods.Value;
    internal bool DumpDummyAssemblies => _dumpAssemblies.Value;
    internal bool PreloadEnabled => _preload.Value;
    internal string ObfuscationRegex => _obfuscationRegex.Value;
    internal string UnityVersion => UnityInfo.Version.ToString();
    /// <summary>
    /// Path.Combine returns the second part unchanged when it is rooted. The default therefore
    /// expands under GameDataPath and ignores GameRootPath, while a relative value like
    /// meta/global-metadata.dat resolves under the game root.
    /// </summary>
    internal string MetadataPath => Path.GetFullPath(Path.Combine(Paths.GameRootPath, _metadataPath.Value
        .Replace("{BepInEx}", Paths.BepInExRootPath)
        .Replace("{ProcessName}", Paths.ProcessName)
        .Replace("{GameDataPath}", Paths.GameDataPath)));
    internal string BaseLibrarySource
    {
        get
        {
            var version = UnityInfo.Version;
            // Only Major, Minor and Build are inserted, so a Unity version 2021.3.5 turns
            // {VERSION} into 2021.3.5; an empty configured source stays empty.
            return _librarySource.Value.Replace("{VERSION}", $"{version.Major}.{version.Minor}.{version.Build}");
        }
    }
}
