using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Sons;

/// <summary>
/// Published state of the saveables mods keep beside world records. It is published once by
/// Initialize; the counts come from the registered entries.
/// </summary>
public static class SaveRegistry
{
    public const string ServiceKey = "solmerel.sons.saveRegistry";
    private static readonly object SyncRoot = new object();
    private static readonly List<SaveRegistryEntrySnapshot> Entries = new List<SaveRegistryEntrySnapshot>();
    private static SaveRegistrySnapshot _state;
    private static bool _initialized;

    /// <summary>
    /// Null until Initialize has run.
    /// </summary>
    public static SaveRegistrySnapshot State
    {
        get
        {
            lock (SyncRoot)
            {
                return _state;
            }
        }
    }

    internal static void Initialize()
    {
        lock (SyncRoot)
        {
            // Repeat calls return here, so State and the published service keep the first
            // snapshot.
            if (_initialized) return;
            _initialized = true;
            // The snapshot copies Entries as they are now, so later entries do not reach this
            // state. The write, read and error counts start at 0.
            _state = new SaveRegistrySnapshot(DateTimeOffset.UtcNow.ToString("O"), Entries, 0, 0, 0);
            Dortelio.Loader.Modding.SetService(ServiceKey, _state);
        }
    }
}

public sealed class SaveRegistrySnapshot
{
    internal SaveRegistrySnapshot(string generatedUtc, IEnumerable<SaveRegistryEntrySnapshot> entries, int writeCount, int readCount, int errorCount)
    {
        GeneratedUtc = generatedUtc;
        // A null sequence gives an empty list.
        Entries = Array.AsReadOnly((entries ?? Array.Empty<SaveRegistryEntrySnapshot>()).ToArray());
        WriteCount = writeCount;
        ReadCount = readCount;
        ErrorCount = errorCount;
    }

    public string ServiceKey => SaveRegistry.ServiceKey;
    public string GeneratedUtc { get; }
    public IReadOnlyList<SaveRegistryEntrySnapshot> Entries { get; }
    public int RegisteredCount => Entries.Count;
    public int WriteCount { get; }
    public int ReadCount { get; }
    public int ErrorCount { get; }
    /// <summary>
    /// These counts are recomputed from Entries on every read. The mode match ignores case, and an
    /// entry with any other or null mode counts only toward RegisteredCount.
    /// </summary>
    public int SidecarOnlyCount => Count("sidecar-only");
    public int EmbeddedPreferredCount => Count("embedded-preferred");
    public int EmbeddedRequiredCount => Count("embedded-required");
    /// <summary>
    /// No embedded route for registered saveables exists in this build; world records carry their own
    /// serializer.
    /// </summary>
    public bool EmbeddedStorageSupported => false;
    public string EmbeddedStorageStatus => "UNAVAILABLE";

    private int Count(string storageMode) =>
        Entries.Count(entry => string.Equals(entry.StorageMode, storageMode, StringComparison.OrdinalIgnoreCase));
}
