/*
 * Keeps a process-wide registry of compatibility shim states, each an immutable
 * CompatibilityShimSnapshot keyed by id without regard to case. Initialize resets the registry to
 * five pending shims, and MarkShim and its ready and failed shortcuts replace one entry at a time.
 * After every change, a fresh read-only copy goes to Modding.SetService under
 * CompatibilityShimServiceKey, so holders of an older copy keep the old state. All access goes
 * through one lock, and readers receive copies, never the live dictionary.
 */
using System;
using System.Collections.Generic;

namespace Dortelio.Loader;

public static class LoaderRuntime
{
    public const string RuntimeServiceKey = "solmerel.loader.runtime";
    public const string CompatibilityShimServiceKey = "solmerel.loader.compatibilityShims";

    /// <summary>
    /// Guards Shims and the two text fields. Methods ending in NoLock expect the caller to already
    /// hold this lock.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Keys compare without regard to case, so marking "Harmony.Patches" replaces the
    /// "harmony.patches" entry rather than adding a second one.
    /// </summary>
    private static readonly Dictionary<string, CompatibilityShimSnapshot> Shims = new(StringComparer.OrdinalIgnoreCase);
    private static string _loaderVersion;
    private static string _compatibilityMode;

    /// <summary>
    /// Every read builds a new copy, so reading this inside a loop copies the registry on each
    /// pass.
    /// </summary>
    public static IReadOnlyDictionary<string, CompatibilityShimSnapshot> CompatibilityShims => CompatibilityShimsSnapshot();

    /// <summary>
    /// Calling this again discards every shim marked since, ready or failed, and restores the five
    /// pending defaults.
    /// </summary>
    internal static void Initialize(string loaderVersion, string compatibilityMode)
    {
        lock (SyncRoot)
        {
            _loaderVersion = loaderVersion;
            _compatibilityMode = compatibilityMode;
            Shims.Clear();
            // Each default starts with status "pending", enabled true, and ready and failed false,
            // until a MarkShim call replaces it.
            SetShimNoLock(CompatibilityShimSnapshot.Create("bepinex.plugins", "BepInEx plugins", "BepInEx", "pending", "transitional-bootstrap", true, false, false, "Waiting for Dortelio bridge startup."));
            SetShimNoLock(CompatibilityShimSnapshot.Create("il2cpp.nativeHooks", "IL2CPP native hooks", "BepInEx IL2CPP", "pending", "startup-detour", true, false, false, "Waiting for BepInEx IL2CPP native hook status."));
            SetShimNoLock(CompatibilityShimSnapshot.Create("harmony.patches", "Harmony patches", "HarmonyX/MonoMod", "pending", "dependency-probe", true, false, false, "Waiting for HarmonyX/MonoMod dependency probe."));
            SetShimNoLock(CompatibilityShimSnapshot.Create("redloader.mods", "RedLoader mods", "RedLoader", "pending", "inventory", true, false, false, "Waiting for RedLoader compatibility discovery."));
            SetShimNoLock(CompatibilityShimSnapshot.Create("sons.sdk", "SonsSdk APIs", "SonsSdk", "pending", "compatibility", true, false, false, "Waiting for SonsSdk compatibility mapping."));
            PublishServicesNoLock();
        }
    }

    /// <summary>
    /// No partial update exists: each call builds a new snapshot with a fresh UpdatedUtc, so
    /// callers pass every field again.
    /// </summary>
    internal static CompatibilityShimSnapshot MarkShim(
        string id,
        string displayName,
        string compatibilityTarget,
        string status,
        string mode,
        bool enabled,
        bool ready,
        bool failed,
        string detail)
    {
        lock (SyncRoot)
        {
            CompatibilityShimSnapshot snapshot = CompatibilityShimSnapshot.Create(id, displayName, compatibilityTarget, status, mode, enabled, ready, failed, detail);
            // A null or blank id is not stored. The service is still republished and the unstored
            // snapshot is returned.
            SetShimNoLock(snapshot);
            PublishServicesNoLock();
            return snapshot;
        }
    }

    internal static CompatibilityShimSnapshot MarkShimReady(string id, string displayName, string compatibilityTarget, string mode, string detail)
    {
        // Ready means enabled, ready and not failed.
        return MarkShim(id, displayName, compatibilityTarget, "ready", mode, true, true, false, detail);
    }

    internal static CompatibilityShimSnapshot MarkShimFailed(string id, string displayName, string compatibilityTarget, string mode, string detail)
    {
        // A failed shim stays enabled, with Ready false and Failed true.
        return MarkShim(id, displayName, compatibilityTarget, "failed", mode, true, false, true, detail);
    }

    internal static IReadOnlyDictionary<string, CompatibilityShimSnapshot> CompatibilityShimsSnapshot()
    {
        lock (SyncRoot)
        {
            // The copy is taken under the lock, so callers can enumerate it while other threads
            // mark shims.
            return new Dictionary<string, CompatibilityShimSnapshot>(Shims, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// ApiVersion is fixed at 1. LoaderVersion and CompatibilityMode stay null until Initialize
    /// runs, and Shims is a copy taken under the lock.
    /// </summary>
    internal static object CreateState()
    {
        lock (SyncRoot)
        {
            return new
            {
                ApiVersion = 1,
                LoaderVersion = _loaderVersion,
                CompatibilityMode = _compatibilityMode,
                Shims = new Dictionary<string, CompatibilityShimSnapshot>(Shims, StringComparer.OrdinalIgnoreCase),
            };
        }
    }

    private static void SetShimNoLock(CompatibilityShimSnapshot snapshot)
    {
        // This check runs before the indexer, because a null key would throw from the dictionary.
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.Id))
        {
            return;
        }

        Shims[snapshot.Id] = snapshot;
    }

    private static void PublishServicesNoLock()
    {
        // The published value is a copy wrapped read-only, so consumers can't change the registry
        // or see its later changes. Every caller already holds SyncRoot.
        Modding.SetService(CompatibilityShimServiceKey, new System.Collections.ObjectModel.ReadOnlyDictionary<string, CompatibilityShimSnapshot>(new Dictionary<string, CompatibilityShimSnapshot>(Shims, StringComparer.OrdinalIgnoreCase)));
    }
}

/// <summary>
/// Immutable: all properties are get-only, and instances come only from Create.
/// </summary>
public sealed class CompatibilityShimSnapshot
{
    private CompatibilityShimSnapshot(
        string id,
        string displayName,
        string compatibilityTarget,
        string status,
        string mode,
        bool enabled,
        bool ready,
        bool failed,
        string detail,
        string updatedUtc)
    {
        Id = id;
        DisplayName = displayName;
        CompatibilityTarget = compatibilityTarget;
        Status = status;
        Mode = mode;
        Enabled = enabled;
        Ready = ready;
        Failed = failed;
        Detail = detail;
        UpdatedUtc = updatedUtc;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string CompatibilityTarget { get; }
    public string Status { get; }
    public string Mode { get; }
    public bool Enabled { get; }
    public bool Ready { get; }
    public bool Failed { get; }
    public string Detail { get; }
    /// <summary>
    /// Text in the round-trip "O" format, carrying a +00:00 offset because it comes from UtcNow.
    /// </summary>
    public string UpdatedUtc { get; }

    internal static CompatibilityShimSnapshot Create(
        string id,
        string displayName,
        string compatibilityTarget,
        string status,
        string mode,
        bool enabled,
        bool ready,
        bool failed,
        string detail)
    {
        // The timestamp records when the state was marked, not when it was published.
        return new CompatibilityShimSnapshot(id, displayName, compatibilityTarget, status, mode, enabled, ready, failed, detail, DateTimeOffset.UtcNow.ToString("O"));
    }
}
