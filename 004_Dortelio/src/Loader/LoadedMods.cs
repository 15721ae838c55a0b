/*
 * Produces a point-in-time list of loaded mods, only for callers on the thread that first called
 * Initialize and only after startup has finished. TryCapture reads the native runtime state, then
 * the hosted RedLoader list, then the BepInEx activation records. Each entry goes through Add,
 * which drops text that is too long or malformed and flags the snapshot as unreadable. Entries
 * whose ID repeats within one loader are then marked ambiguous, the list is sorted, and the result
 * is wrapped together with the native runtime flags. Any exception outside the per-RedLoader-mod
 * guard yields Failed with no snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SonsSdk;

namespace Dortelio.Loader;

/// <summary>
/// Builds one sorted snapshot from three sources: native dortelio mods, hosted RedLoader mods and
/// BepInEx activations. The combined total is capped at MaxEntries.
/// </summary>
public static class LoadedMods
{
    public const int MaxEntries = 512;
    /// <summary>
    /// Zero means Initialize has not run yet.
    /// </summary>
    private static int _ownerThreadId;

    internal static void Initialize()
    {
        // Only the first call records its thread; later calls from any thread leave the owner
        // unchanged.
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);
    }

    public static LoadedModsReadStatus TryCapture(out LoadedModsSnapshot snapshot)
    {
        snapshot = null;
        var owner = _ownerThreadId;
        if (owner == 0)
        {
            return LoadedModsReadStatus.Unavailable;
        }

        // Callers on any other thread get WrongThread, even after startup has completed.
        if (Environment.CurrentManagedThreadId != owner)
        {
            return LoadedModsReadStatus.WrongThread;
        }

        if (!RuntimeEntryPoint.StartupCompleted)
        {
            return LoadedModsReadStatus.Unavailable;
        }

        try
        {
            var native = ModRuntime.State;
            var entries = new List<LoadedModEntry>();
            // Truncation is set in advance when a source already exceeds the cap. Take then limits
            // each source to MaxEntries, and the count check inside each loop caps the combined
            // total. For example, with 300 native and 300 RedLoader mods, 212 RedLoader entries
            // fit, and the next one sets truncated and stops the loop.
            var truncated = BepInExPluginHost.ActivationObservationsTruncated ||
                native.Mods.Count > MaxEntries ||
                LoaderState.HostedRedLoaderMods.Count > MaxEntries;
            var unreadable = false;
            foreach (var mod in native.Mods.Take(MaxEntries))
            {
                if (entries.Count == MaxEntries)
                {
                    truncated = true;
                    break;
                }
                // The checks run in order, so a failed mod reports Failed even if it is also
                // Active. Stopped requires both the mod to be loaded and the whole native runtime
                // to be stopped.
                var state = mod.Failed ? ModActivationState.Failed :
                    mod.Active ? ModActivationState.NativeActive :
                    mod.Loaded && native.Stopped ? ModActivationState.Stopped :
                    mod.Status == "Deferred" ? ModActivationState.Deferred :
                    ModActivationState.Unknown;
                Add(entries, ref unreadable, "dortelio", mod.ModId, mod.Version, state, false, false);
            }

            foreach (var mod in LoaderState.HostedRedLoaderMods.Take(MaxEntries))
            {
                if (entries.Count == MaxEntries) { truncated = true; break; }
                try
                {
                    // The manifest is used only for SonsMod instances. Otherwise the ID comes from
                    // mod.ID and the version is null, which Add stores as an empty string.
                    var manifest = (mod as SonsMod)?.Manifest;
                    Add(
                        entries,
                        ref unreadable,
                        "redloader",
                        manifest?.Id ?? mod.ID,
                        manifest?.Version,
                        mod.Registered ? ModActivationState.RedLoaderRegistered : ModActivationState.RedLoaderLoaded,
                        false,
                        false);
                }
                catch (Exception)
                {
                    // A mod that throws is skipped and flagged, and the loop continues with the
                    // next mod.
                    unreadable = true;
                }
            }

            foreach (var activation in BepInExPluginHost.CaptureActivations())
            {
                if (entries.Count == MaxEntries) { truncated = true; break; }
                Add(
                    entries,
                    ref unreadable,
                    "bepinex",
                    activation.Id,
                    activation.Version,
                    activation.Registered ? ModActivationState.BepInExRegistered : ModActivationState.BepInExLoaded,
                    activation.Direct,
                    activation.VersionNormalized);
            }

            // BepInEx IDs are grouped case-sensitively and other loaders case-insensitively. So
            // dortelio entries "Foo" and "foo" both become ambiguous, while the same pair from
            // BepInEx does not.
            var counts = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                if (!counts.TryGetValue(entry.Loader, out var byId))
                {
                    byId = new Dictionary<string, int>(entry.Loader == "bepinex" ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
                    counts.Add(entry.Loader, byId);
                }
                byId.TryGetValue(entry.Id, out var count);
                byId[entry.Id] = count + 1;
            }

            // OrderBy is stable, so entries equal on loader, ID and version keep the order in
            // which they were captured.
            var sorted = entries.Select(entry =>
                    counts[entry.Loader][entry.Id] > 1
                        ? new LoadedModEntry(entry.Loader, entry.Id, entry.Version, entry.State, entry.DirectActivation, entry.VersionNormalized, entry.MetadataValid, true)
                        : entry)
                .OrderBy(entry => entry.Loader, StringComparer.Ordinal)
                .ThenBy(entry => entry.Id, StringComparer.Ordinal)
                .ThenBy(entry => entry.Version, StringComparer.Ordinal)
                .ToArray();
            snapshot = new LoadedModsSnapshot(
                Array.AsReadOnly(sorted),
                native.LoadCompleted,
                native.ExecutionEnabled,
                native.Stopped,
                truncated,
                unreadable);
            return LoadedModsReadStatus.Success;
        }
        catch (Exception)
        {
            return LoadedModsReadStatus.Failed;
        }
    }

    /// <summary>
    /// Counts Unicode scalars, counting a surrogate pair as one, and rejects an unpaired surrogate.
    /// Null and empty strings fit. For example, "a" followed by one emoji is three UTF-16 units but
    /// two scalars, so it fits a limit of 2.
    /// </summary>
    private static bool Fits(string value, int maxScalars)
    {
        if (value == null) return true;
        var count = 0;
        for (var i = 0; i < value.Length; i++)
        {
            if (++count > maxScalars) return false;
            var ch = value[i];
            if (char.IsHighSurrogate(ch))
            {
                if (++i == value.Length || !char.IsLowSurrogate(value[i]))
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(ch))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// CheckNativeRequirement uses this to hold requested text to the same limits and text rules
    /// that the snapshot applied.
    /// </summary>
    internal static bool ValidText(string value, int maxScalars) =>
        Fits(value, maxScalars) && ValidFittedText(value);

    /// <summary>
    /// Requires non-empty text with no leading or trailing whitespace and no control characters;
    /// null fails.
    /// </summary>
    private static bool ValidFittedText(string value)
    {
        if (string.IsNullOrEmpty(value) || char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1]))
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (char.IsControl(ch)) return false;
        }

        return true;
    }

    private static void Add(
        List<LoadedModEntry> entries,
        ref bool unreadable,
        string loader,
        string id,
        string version,
        ModActivationState state,
        bool direct,
        bool normalized)
    {
        // Text that breaks the length or surrogate rules is left out entirely. Text that fits but
        // fails ValidFittedText is kept, with MetadataValid set to false.
        if (!Fits(id, 256) || !Fits(version, 128))
        {
            unreadable = true;
            return;
        }

        entries.Add(new LoadedModEntry(
            loader,
            id ?? "",
            version ?? "",
            state,
            direct,
            normalized,
            ValidFittedText(id) && ValidFittedText(version),
            false));
    }
}
