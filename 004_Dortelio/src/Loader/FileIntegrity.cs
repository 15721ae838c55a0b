using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dortelio.Loader;

/// <summary>
/// Checks the installed loader files against the packaged file manifest
/// (Dortelio/Runtime/openacai-loader-files.json: "version" and "files" of path, size, sha256 and
/// critical) and compares the loader manifest with its mirror under BepInEx/plugins/OpenACAILoader.
/// Paths in the manifest are relative to the game root.
/// </summary>
public static class FileIntegrity
{
    /// <summary>
    /// The lock guards only the swap of the reference. A snapshot never changes after it is built,
    /// so readers always see a whole one.
    /// </summary>
    private static readonly object SyncRoot = new object();
    private static FileIntegritySnapshot _snapshot = FileIntegritySnapshot.NotChecked();

    public static FileIntegritySnapshot Snapshot { get { lock (SyncRoot) return _snapshot; } }

    internal static void InitializeDefaults()
    {
        Refresh();
    }

    internal static FileIntegritySnapshot Refresh()
    {
        FileIntegritySnapshot snapshot;
        // Only I/O, access, JSON and invalid-operation errors become a FAILED snapshot. Any other
        // exception propagates and leaves the previous snapshot in place.
        try
        {
            snapshot = Check();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            snapshot = FileIntegritySnapshot.Failed("File integrity could not be checked: " + ex.Message);
        }

        // The check runs outside the lock, so slow file hashing never blocks readers of Snapshot.
        lock (SyncRoot)
        {
            _snapshot = snapshot;
        }

        Modding.SetService("openacai.loader.fileIntegrity", snapshot);
        return snapshot;
    }

    private static FileIntegritySnapshot Check()
    {
        // An empty string means the file is absent. Hashes are otherwise 64 lowercase hex
        // characters.
        string manifestSha256 = HashOrEmpty(LoaderPaths.LoaderManifestPath);
        string mirrorSha256 = HashOrEmpty(LoaderPaths.LegacyBootstrapManifestPath);
        bool mirrorPresent = mirrorSha256.Length > 0;
        // An empty hash never counts as a match, so two absent manifests do not match.
        bool manifestsMatch = manifestSha256.Length > 0 && string.Equals(manifestSha256, mirrorSha256, StringComparison.OrdinalIgnoreCase);
        // The manifest hashes are computed first, so a missing file manifest still reports them.
        if (!File.Exists(LoaderPaths.FileManifestPath))
        {
            return new FileIntegritySnapshot("FAILED", false, "The loader file manifest is missing: " + LoaderPaths.FileManifestPath,
                string.Empty, manifestSha256, mirrorPresent, mirrorSha256, manifestsMatch, Array.Empty<FileIntegrityEntrySnapshot>());
        }

        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(LoaderPaths.FileManifestPath));
        JsonElement root = document.RootElement;
        // A missing or non-string version becomes empty.
        string version = root.TryGetProperty("version", out JsonElement versionValue) && versionValue.ValueKind == JsonValueKind.String
            ? versionValue.GetString() ?? string.Empty
            : string.Empty;
        var entries = new List<FileIntegrityEntrySnapshot>();
        // A missing or non-array "files" gives no entries, and no entries means not ready.
        if (root.TryGetProperty("files", out JsonElement files) && files.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement file in files.EnumerateArray())
            {
                entries.Add(CheckFile(file));
            }
        }

        int issues = entries.Count(entry => entry.Issue);
        // Ready needs at least one entry, no issues and a matching mirror. For example, 3 entries
        // with 0 issues but a mismatched mirror give FAILED with "0 file issue(s); manifest mirror
        // does not match."
        bool ready = entries.Count > 0 && issues == 0 && manifestsMatch;
        string detail = ready
            ? entries.Count + " loader file(s) match the packaged manifest."
            : entries.Count == 0
                ? "The loader file manifest lists no files."
                : issues + " file issue(s); manifest mirror " + (manifestsMatch ? "matches." : "does not match.");
        return new FileIntegritySnapshot(ready ? "READY" : "FAILED", ready, detail, version, manifestSha256, mirrorPresent, mirrorSha256,
            manifestsMatch, entries);
    }

    private static FileIntegrityEntrySnapshot CheckFile(JsonElement file)
    {
        string path = file.TryGetProperty("path", out JsonElement pathValue) && pathValue.ValueKind == JsonValueKind.String ? pathValue.GetString() ?? "" : "";
        // -1 marks an absent or non-integer size. No real file length is -1, so such an entry
        // always fails the size check.
        long expectedSize = file.TryGetProperty("size", out JsonElement sizeValue) && sizeValue.TryGetInt64(out long size) ? size : -1;
        string expectedSha256 = file.TryGetProperty("sha256", out JsonElement hashValue) && hashValue.ValueKind == JsonValueKind.String ? hashValue.GetString() ?? "" : "";
        // Only the JSON literal true marks a file critical. The string "true" does not.
        bool critical = file.TryGetProperty("critical", out JsonElement criticalValue) && criticalValue.ValueKind == JsonValueKind.True;
        // The manifest path is resolved against the game root, and ".." segments are normalized.
        string fullPath = Path.GetFullPath(Path.Combine(BepInEx.Paths.GameRootPath, path));
        // An empty path is always reported as missing, whatever the game root contains.
        if (path.Length == 0 || !File.Exists(fullPath))
        {
            return new FileIntegrityEntrySnapshot(path, false, critical, expectedSize, null, false, false, expectedSha256, string.Empty,
                "MISSING", "The file is missing.");
        }

        long actualSize = new FileInfo(fullPath).Length;
        string actualSha256 = HashOrEmpty(fullPath);
        bool sizeMatches = actualSize == expectedSize;
        // An empty expected hash never matches. Case is ignored, so uppercase hashes in the
        // manifest still compare equal.
        bool hashMatches = expectedSha256.Length > 0 && string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase);
        string status = sizeMatches && hashMatches ? "READY" : "FAILED";
        // When both the size and the hash differ, only the size is reported.
        string detail = !sizeMatches ? "The file size differs from the manifest." : !hashMatches ? "The file's SHA-256 differs from the manifest." : "The file matches the manifest.";
        return new FileIntegrityEntrySnapshot(path, true, critical, expectedSize, actualSize, sizeMatches, hashMatches, expectedSha256, actualSha256,
            status, detail);
    }

    private static string HashOrEmpty(string path)
    {
        if (!File.Exists(path))
        {
            return string.Empty;
        }

        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}

public sealed class FileIntegrityEntrySnapshot
{
    internal FileIntegrityEntrySnapshot(string path, bool exists, bool critical, long expectedSize, long? actualSize, bool sizeMatches,
        bool hashMatches, string expectedSha256, string actualSha256, string status, string detail)
    {
        Path = path;
        Exists = exists;
        Critical = critical;
        ExpectedSize = expectedSize;
        ActualSize = actualSize;
        SizeMatches = sizeMatches;
        HashMatches = hashMatches;
        ExpectedSha256 = expectedSha256;
        ActualSha256 = actualSha256;
        Status = status;
        Detail = detail;
    }

    public string Path { get; }
    public bool Exists { get; }
    public bool Critical { get; }
    public long ExpectedSize { get; }
    public long? ActualSize { get; }
    public bool SizeMatches { get; }
    public bool HashMatches { get; }
    public string ExpectedSha256 { get; }
    public string ActualSha256 { get; }
    public string Status { get; }
    public string Detail { get; }
    /// <summary>
    /// A missing file counts as an issue, because its match flags are false.
    /// </summary>
    public bool Issue => !Exists || !SizeMatches || !HashMatches;
}

public sealed class FileIntegritySnapshot
{
    internal FileIntegritySnapshot(string status, bool ready, string detail, string manifestVersion, string manifestSha256,
        bool compatibilityManifestPresent, string compatibilityManifestSha256, bool manifestsMatch, IReadOnlyList<FileIntegrityEntrySnapshot> entries)
    {
        Status = status;
        Ready = ready;
        Detail = detail;
        // The timestamp uses the "O" round-trip format in UTC, fixed when the snapshot is built.
        UpdatedUtc = DateTimeOffset.UtcNow.ToString("O");
        ManifestVersion = manifestVersion;
        ManifestSha256 = manifestSha256;
        CompatibilityManifestPresent = compatibilityManifestPresent;
        CompatibilityManifestSha256 = compatibilityManifestSha256;
        ManifestsMatch = manifestsMatch;
        Entries = entries;
        // The issue list is computed once, and the counts below reuse it.
        IssueEntries = entries.Where(entry => entry.Issue).ToArray();
    }

    public string Status { get; }
    public bool Ready { get; }
    public bool FileIntegrityReady => Ready;
    public string Detail { get; }
    public string UpdatedUtc { get; }
    public string ManifestVersion { get; }
    public string ManifestSha256 { get; }
    public bool CompatibilityManifestPresent { get; }
    public string CompatibilityManifestSha256 { get; }
    public bool ManifestsMatch { get; }
    public IReadOnlyList<FileIntegrityEntrySnapshot> Entries { get; }
    public IReadOnlyList<FileIntegrityEntrySnapshot> IssueEntries { get; }
    public int TotalFileCount => Entries.Count;
    /// <summary>
    /// For example, 10 entries with 2 issues give 8 verified.
    /// </summary>
    public int VerifiedFileCount => Entries.Count - IssueEntries.Count;
    public int IssueFileCount => IssueEntries.Count;
    public int CriticalFileCount => Entries.Count(entry => entry.Critical);
    public int CriticalIssueCount => IssueEntries.Count(entry => entry.Critical);
    public int MissingFileCount => Entries.Count(entry => !entry.Exists);
    /// <summary>
    /// Missing files are excluded here, so a missing file is counted only in MissingFileCount, not
    /// also as a size or hash mismatch.
    /// </summary>
    public int SizeMismatchFileCount => Entries.Count(entry => entry.Exists && !entry.SizeMatches);
    public int HashMismatchFileCount => Entries.Count(entry => entry.Exists && !entry.HashMatches);

    /// <summary>
    /// This is the value held before the first Refresh.
    /// </summary>
    internal static FileIntegritySnapshot NotChecked() =>
        new FileIntegritySnapshot("UNKNOWN", false, "File integrity has not been checked yet.", string.Empty, string.Empty, false, string.Empty, false,
            Array.Empty<FileIntegrityEntrySnapshot>());

    internal static FileIntegritySnapshot Failed(string detail) =>
        new FileIntegritySnapshot("FAILED", false, detail, string.Empty, string.Empty, false, string.Empty, false,
            Array.Empty<FileIntegrityEntrySnapshot>());
}
