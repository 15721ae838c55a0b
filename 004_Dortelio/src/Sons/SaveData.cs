/*
 * Works out and publishes the directories where mods keep their own save files, and shows them on
 * a status menu page. SaveDataSnapshot.Create builds a Saves root and a Mods child under the
 * Dortelio UserData directory. Refresh swaps that snapshot into State under a lock and sets it as
 * the service under ServiceKey. The per-mod helpers read the current snapshot, reduce the mod id
 * to a safe folder name and join it under the Mods root, rejecting any result that lands outside
 * it. Until Refresh first runs, State is the unknown snapshot with null paths, so those helpers
 * return null directories or throw.
 */
using System;
using System.IO;
using System.Text;
namespace Dortelio.Sons
{
public static class SaveData
{
    /// <summary>
    /// Used as the Modding service key and also copied into every snapshot, so a consumer holding a
    /// snapshot can tell which service produced it.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.saveData";
    /// <summary>
    /// Create joins these two names so the layout is UserData/Saves/Mods/{normalized id}.
    /// </summary>
    internal const string SolmeRelSavesDirectoryName = "Saves";
    internal const string SolmeRelModSaveDirectoryName = "Mods";
    private const string UnknownModId = "unknown-mod";
    /// <summary>
    /// Guards _state; snapshots are immutable, so a reader may keep the instance it got after the
    /// lock is released.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Starts with null paths so the helpers below have a defined state before the first Refresh.
    /// </summary>
    private static SaveDataSnapshot _state = SaveDataSnapshot.CreateUnknown();

    public static SaveDataSnapshot State
    {
        get
        {
            lock (SyncRoot)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// Reads State once so the directory and the existence check come from the same snapshot. ModId
    /// keeps the caller's raw text and NormalizedModId is the folder actually used, e.g. "My Mod!"
    /// maps to "My_Mod" under the Mods root. With no known root, Directory is null and Exists is
    /// false. Exists is checked at call time and may go stale later.
    /// </summary>
    public static ModSaveDataPath GetModPath(string modId)
    {
        SaveDataSnapshot state = State;
        string normalizedModId = NormalizeModId(modId);
        string directory = CombineUnderRoot(state.DortelioModSaveDataDirectory, normalizedModId);
        return new ModSaveDataPath(modId, normalizedModId, directory, Directory.Exists(directory));
    }

    public static string GetModDirectory(string modId)
    {
        return GetModPath(modId).Directory;
    }

    /// <summary>
    /// CreateDirectory does nothing if the folder already exists. The Refresh that follows
    /// republishes the snapshot so its existence flags match the disk. Throws when the root is
    /// still unknown.
    /// </summary>
    public static string EnsureModDirectory(string modId)
    {
        ModSaveDataPath path = GetModPath(modId);
        if (string.IsNullOrWhiteSpace(path.Directory))
        {
            throw new InvalidOperationException("Dortelio mod save-data directory is not available.");
        }

        Directory.CreateDirectory(path.Directory);
        Refresh();
        return path.Directory;
    }

    /// <summary>
    /// Checks run in order: a blank relative path, an unknown mod directory, a rooted path, a colon
    /// on Windows-style separators, and finally containment after full-path resolution. That last
    /// check is what catches "..": from Mods/foo, "../bar/x.json" resolves to Mods/bar/x.json,
    /// which does not start with "Mods/foo/" and throws. Only a path is returned; nothing is
    /// created on disk.
    /// </summary>
    public static string GetModFilePath(string modId, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new ArgumentException("A relative file path is required.", nameof(relativePath));
        }

        string modDirectory = GetModDirectory(modId);
        if (string.IsNullOrWhiteSpace(modDirectory))
        {
            throw new InvalidOperationException("Dortelio mod save-data directory is not available.");
        }

        if (Path.IsPathRooted(relativePath))
        {
            throw new ArgumentException("Mod save-data file paths must be relative.", nameof(relativePath));
        }

        if (Path.DirectorySeparatorChar == '\\' && relativePath.Contains(':'))
        {
            throw new ArgumentException("Mod save-data file paths must not name alternate data streams.", nameof(relativePath));
        }

        string candidate = Path.GetFullPath(Path.Combine(modDirectory, relativePath));
        // The trailing separator stops a sibling such as Mods/foobar from passing the prefix test
        // against Mods/foo. The comparison ignores case.
        string root = EnsureTrailingSeparator(Path.GetFullPath(modDirectory));
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Mod save-data file paths must stay under the mod save-data directory.", nameof(relativePath));
        }

        return candidate;
    }

    /// <summary>
    /// The snapshot is built outside the lock because Create touches the file system. Only the swap
    /// and the service update are locked, so State and the published service always name the same
    /// instance.
    /// </summary>
    internal static void Refresh()
    {
        SaveDataSnapshot snapshot = SaveDataSnapshot.Create();
        lock (SyncRoot)
        {
            _state = snapshot;
            Dortelio.Loader.Modding.SetService(ServiceKey, _state);
        }
    }

    /// <summary>
    /// A false return only logs a warning, and if LogSource is null the warning is silently
    /// dropped.
    /// </summary>
    internal static void RegisterMenuProvider()
    {
        if (!Dortelio.Loader.MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
        {
            Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Dortelio SDK save data provider could not be registered.");
        }
    }

    /// <summary>
    /// Each run of characters outside A-Z, a-z, 0-9, '.', '_' and '-' becomes a single '_'. Leading
    /// and trailing '.', '_' and '-' are then stripped, so "." and ".." can never become path
    /// segments. A blank result falls back to UnknownModId. Example: "  Cool Mod: v2 " trims to
    /// "Cool Mod: v2", and ": " collapses to one underscore, giving "Cool_Mod_v2". An original '_'
    /// next to a replaced character is kept, so "a_ b" gives "a__b".
    /// </summary>
    internal static string NormalizeModId(string modId)
    {
        if (string.IsNullOrWhiteSpace(modId))
        {
            return UnknownModId;
        }

        string trimmed = modId.Trim();
        StringBuilder builder = new StringBuilder(trimmed.Length);
        bool previousWasSeparator = false;
        for (int index = 0; index < trimmed.Length; index++)
        {
            char value = trimmed[index];
            if (IsSafeIdCharacter(value))
            {
                builder.Append(value);
                previousWasSeparator = false;
                continue;
            }

            if (!previousWasSeparator)
            {
                builder.Append('_');
                previousWasSeparator = true;
            }
        }

        string normalized = builder.ToString().Trim('.', '_', '-');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = UnknownModId;
        }

        // The second trim can shorten the result below 96 characters but cannot empty it, because
        // the first character already survived the earlier trim.
        if (normalized.Length > 96)
        {
            return normalized.Substring(0, 96).Trim('.', '_', '-');
        }

        return normalized;
    }

    /// <summary>
    /// Only ASCII letters and digits count, so accented or other non-ASCII letters are replaced by
    /// separators.
    /// </summary>
    private static bool IsSafeIdCharacter(char value)
    {
        return (value >= 'a' && value <= 'z') ||
               (value >= 'A' && value <= 'Z') ||
               (value >= '0' && value <= '9') ||
               value == '.' ||
               value == '_' ||
               value == '-';
    }

    /// <summary>
    /// A null root yields null instead of throwing, which is how GetModPath reports an unknown
    /// root. The containment check here does not rely on the child having been normalized.
    /// </summary>
    private static string CombineUnderRoot(string root, string child)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }

        string normalizedRoot = EnsureTrailingSeparator(Path.GetFullPath(root));
        string combined = Path.GetFullPath(Path.Combine(normalizedRoot, child ?? UnknownModId));
        if (!combined.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Resolved save-data path escaped the Dortelio save-data root.");
        }

        return combined;
    }

    /// <summary>
    /// Blank input passes through unchanged. Only the primary separator is checked, so a path
    /// ending in the alternate separator still gets one appended.
    /// </summary>
    private static string EnsureTrailingSeparator(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        string separator = Path.DirectorySeparatorChar.ToString();
        return path.EndsWith(separator, StringComparison.Ordinal) ? path : path + separator;
    }

    /// <summary>
    /// Refresh runs on every page build, so opening the page recreates the roots and republishes
    /// the service.
    /// </summary>
    private static Dortelio.Loader.MenuContentSnapshot CreateContent()
    {
        Refresh();
        SaveDataSnapshot snapshot = State;
        return new Dortelio.Loader.MenuContentSnapshot(
            "Sons Save Data",
            "Save-data isolation roots for mod-owned files.",
            new Dortelio.Loader.MenuSectionSnapshot[]
            {
                CreateStorageSection(snapshot),
                CreateSdkSection(snapshot)
            });
    }

    /// <summary>
    /// Only the two Dortelio roots pass real existence flags; the rest pass false so PathRow checks
    /// the disk itself.
    /// </summary>
    private static Dortelio.Loader.MenuSectionSnapshot CreateStorageSection(SaveDataSnapshot snapshot)
    {
        return new Dortelio.Loader.MenuSectionSnapshot(
            "Save Storage",
            new Dortelio.Loader.MenuRowSnapshot[]
            {
                Row("Service", snapshot.ServiceKey, "READY", "Public Dortelio save-data isolation service."),
                Row("Isolation", snapshot.IsolationModel, "READY", "Mod-owned data is rooted under Dortelio UserData."),
                PathRow("Game Saves", snapshot.GameSaveDataDirectory, false),
                PathRow("Persistent Data", snapshot.PersistentDataDirectory, false),
                PathRow("Dortelio Saves", snapshot.DortelioSaveDataDirectory, snapshot.DortelioSaveDataDirectoryExists),
                PathRow("Mod Saves", snapshot.DortelioModSaveDataDirectory, snapshot.DortelioModSaveDataDirectoryExists),
                PathRow("Legacy UserData", snapshot.LegacyUserDataDirectory, false)
            });
    }

    private static Dortelio.Loader.MenuSectionSnapshot CreateSdkSection(SaveDataSnapshot snapshot)
    {
        return new Dortelio.Loader.MenuSectionSnapshot(
            "SDK Surface",
            new Dortelio.Loader.MenuRowSnapshot[]
            {
                Row("Mod Pattern", ShortPath(snapshot.DefaultModDirectoryPattern), string.IsNullOrWhiteSpace(snapshot.DefaultModDirectoryPattern) ? "PENDING" : "INFO", snapshot.DefaultModDirectoryPattern),
                Row("Normalize Mod ID", "Enabled", "READY", "Mod save directories are normalized to safe file-system ids."),
                Row("Relative Files", "Required", "READY", "Mod file helpers reject rooted paths and path traversal."),
                Row("Unknown Mod", UnknownModId, "INFO", "Fallback id used when a caller omits a mod id.")
            });
    }

    /// <summary>
    /// Status is PENDING for a blank path, READY if the directory exists and CHECK otherwise. A
    /// true knownExists skips the disk check, and an exception from that check counts as missing.
    /// </summary>
    private static Dortelio.Loader.MenuRowSnapshot PathRow(string label, string path, bool knownExists)
    {
        bool exists = knownExists;
        if (!exists && !string.IsNullOrWhiteSpace(path))
        {
            try
            {
                exists = Directory.Exists(path);
            }
            catch
            {
                exists = false;
            }
        }

        return Row(label, ShortPath(path), string.IsNullOrWhiteSpace(path) ? "PENDING" : exists ? "READY" : "CHECK", path);
    }

    /// <summary>
    /// Shows just the last segment, e.g. ".../Saves/Mods/" becomes "Mods". A path with no segment,
    /// such as "/", is shown whole.
    /// </summary>
    private static string ShortPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Unavailable";
        }

        string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string fileName = Path.GetFileName(trimmed);
        return string.IsNullOrWhiteSpace(fileName) ? path : fileName;
    }

    private static Dortelio.Loader.MenuRowSnapshot Row(string label, string value, string status, string detail)
    {
        return new Dortelio.Loader.MenuRowSnapshot(label, value, status, detail);
    }

    /// <summary>
    /// Exposes the status page to the menu registry with fixed metadata; building the content goes
    /// through SaveData.CreateContent.
    /// </summary>
    private sealed class Provider : Dortelio.Loader.IMenuContentProvider
    {
        public string Id { get { return "solmerel.menu.sons.saveData"; } }
        public string DisplayName { get { return "Sons Save Data"; } }
        public string Kind { get { return "status"; } }
        public int Priority { get { return 719; } }
        public string Source { get { return "Dortelio Loader"; } }
        public string Description { get { return "Show Sons save-data path isolation."; } }
        public bool RequiresAuthorization { get { return false; } }
        public bool Enabled { get { return true; } }
        public Dortelio.Loader.MenuContentSnapshot CreateContent() { return Dortelio.Sons.SaveData.CreateContent(); }
    }
}

/// <summary>
/// Immutable view of the save-data roots. The obsolete properties only forward to the
/// Dortelio-named ones.
/// </summary>
public sealed class SaveDataSnapshot
{
    /// <summary>
    /// Private, so instances come only from Create and CreateUnknown.
    /// </summary>
    private SaveDataSnapshot(
        string generatedUtc,
        string serviceKey,
        string isolationModel,
        string gameSaveDataDirectory,
        string persistentDataDirectory,
        string dortelioSaveDataDirectory,
        string dortelioModSaveDataDirectory,
        string legacyUserDataDirectory,
        bool dortelioSaveDataDirectoryExists,
        bool dortelioModSaveDataDirectoryExists,
        string defaultModDirectoryPattern)
    {
        GeneratedUtc = generatedUtc;
        ServiceKey = serviceKey;
        IsolationModel = isolationModel;
        GameSaveDataDirectory = gameSaveDataDirectory;
        PersistentDataDirectory = persistentDataDirectory;
        DortelioSaveDataDirectory = dortelioSaveDataDirectory;
        DortelioModSaveDataDirectory = dortelioModSaveDataDirectory;
        LegacyUserDataDirectory = legacyUserDataDirectory;
        DortelioSaveDataDirectoryExists = dortelioSaveDataDirectoryExists;
        DortelioModSaveDataDirectoryExists = dortelioModSaveDataDirectoryExists;
        DefaultModDirectoryPattern = defaultModDirectoryPattern;
    }

    public string GeneratedUtc { get; }
    public string ServiceKey { get; }
    public string IsolationModel { get; }
    public string GameSaveDataDirectory { get; }
    public string PersistentDataDirectory { get; }
    public string DortelioSaveDataDirectory { get; }
    public string DortelioModSaveDataDirectory { get; }
    public string LegacyUserDataDirectory { get; }
    public bool DortelioSaveDataDirectoryExists { get; }
    public bool DortelioModSaveDataDirectoryExists { get; }
    public string DefaultModDirectoryPattern { get; }

    [Obsolete("Use DortelioSaveDataDirectory.")]
    public string SolmeRelSaveDataDirectory
    {
        get { return DortelioSaveDataDirectory; }
    }

    [Obsolete("Use DortelioModSaveDataDirectory.")]
    public string SolmeRelModSaveDataDirectory
    {
        get { return DortelioModSaveDataDirectory; }
    }

    [Obsolete("Use DortelioSaveDataDirectoryExists.")]
    public bool SolmeRelSaveDataDirectoryExists
    {
        get { return DortelioSaveDataDirectoryExists; }
    }

    [Obsolete("Use DortelioModSaveDataDirectoryExists.")]
    public bool SolmeRelModSaveDataDirectoryExists
    {
        get { return DortelioModSaveDataDirectoryExists; }
    }

    /// <summary>
    /// Prefers the environment's UserData directory and otherwise uses the loader's. If both are
    /// blank, every derived path is null, no directory is created and both flags are false.
    /// Directories are created before the existence checks, so a flag is false only when creation
    /// failed or the path is unknown. GeneratedUtc uses the round-trip "O" format.
    /// DefaultModDirectoryPattern contains a literal placeholder for display and is never created.
    /// </summary>
    internal static SaveDataSnapshot Create()
    {
        EnvironmentSnapshot environment = GameRuntime.Environment;
        string dortelioSaves = Combine(
            string.IsNullOrWhiteSpace(environment.DortelioUserDataDirectory)
                ? Dortelio.Loader.LoaderPaths.UserDataDirectory
                : environment.DortelioUserDataDirectory,
            SaveData.SolmeRelSavesDirectoryName);
        string modSaves = Combine(dortelioSaves, SaveData.SolmeRelModSaveDirectoryName);
        SafeCreateDirectory(dortelioSaves);
        SafeCreateDirectory(modSaves);

        return new SaveDataSnapshot(
            DateTimeOffset.UtcNow.ToString("O"),
            SaveData.ServiceKey,
            "solmerel-userdata-per-mod",
            environment.SaveDataDirectory,
            environment.PersistentDataDirectory,
            dortelioSaves,
            modSaves,
            environment.LegacyUserDataDirectory,
            Directory.Exists(dortelioSaves),
            Directory.Exists(modSaves),
            Combine(modSaves, "{normalized-mod-id}"));
    }

    /// <summary>
    /// Carries only the service key and isolation model; every path is null and both flags are
    /// false.
    /// </summary>
    internal static SaveDataSnapshot CreateUnknown()
    {
        return new SaveDataSnapshot(
            null,
            SaveData.ServiceKey,
            "solmerel-userdata-per-mod",
            null,
            null,
            null,
            null,
            null,
            false,
            false,
            null);
    }

    /// <summary>
    /// Returns null when either side is blank, so one missing root makes every path built from it
    /// null.
    /// </summary>
    private static string Combine(string left, string right)
    {
        return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
            ? Path.Combine(left, right)
            : null;
    }

    /// <summary>
    /// Errors are swallowed; Create learns the outcome from its later Directory.Exists checks.
    /// </summary>
    private static void SafeCreateDirectory(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// Result of GetModPath. Directory is null while the root is unknown, and Exists reflects the
/// moment the object was built.
/// </summary>
public sealed class ModSaveDataPath
{
    internal ModSaveDataPath(string modId, string normalizedModId, string directory, bool exists)
    {
        ModId = modId;
        NormalizedModId = normalizedModId;
        Directory = directory;
        Exists = exists;
    }

    public string ModId { get; }
    public string NormalizedModId { get; }
    public string Directory { get; }
    public bool Exists { get; }
}
}
