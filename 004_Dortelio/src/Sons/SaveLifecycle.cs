/*
 * Hooks the game's SaveGameManager Load and Save methods with Harmony and exposes each call as
 * before/after lifecycle events for mods. The PublishBefore/After entry points all go through
 * Publish. Publish updates counters, folds the event into an immutable SaveLifecycleSnapshot under
 * SyncRoot and republishes it as a service. Then, outside the lock, it dispatches to Lifecycle
 * subscribers, may relay to the legacy SonsSdk bridge, records a timing mark and requests a
 * loader-state refresh. The legacy relay is re-decided from SonsSdk's own hook state on every
 * event. Initialize publishes the first snapshot and registers a status page, and
 * InstallHarmonyPatches records how many of its two targets it patched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SonsSdk;
namespace Dortelio.Sons
{
public static class SaveLifecycle
{
    /// <summary>
    /// Key under which each new SaveLifecycleSnapshot is set on Modding.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.saveLifecycle";

    /// <summary>
    /// Guards _harmony, _initialized, _state and the four counters; PublishServiceLocked expects it
    /// to be held.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Non-null once a patch attempt has gone ahead, whether or not any target succeeded; later
    /// InstallHarmonyPatches calls then return at once.
    /// </summary>
    private static Harmony _harmony;
    private static bool _initialized;
    private static SaveLifecycleSnapshot _state = SaveLifecycleSnapshot.CreateUnknown();
    /// <summary>
    /// Running totals since startup, never reset; each event copies all four into the new snapshot.
    /// </summary>
    private static int _beforeLoadCount;
    private static int _afterLoadCount;
    private static int _beforeSaveCount;
    private static int _afterSaveCount;

    /// <summary>
    /// Publish copies this delegate under the lock and invokes it after releasing it, so a handler
    /// reading State already sees its own event recorded.
    /// </summary>
    public static event Action<SaveLifecycleEvent> Lifecycle;

    public static SaveLifecycleSnapshot State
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
    /// Later calls return at once. Menu registration runs after the lock is released, so provider
    /// code never runs while SyncRoot is held.
    /// </summary>
    internal static void Initialize()
    {
        bool needsRegistration;
        lock (SyncRoot)
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            PublishServiceLocked();
            needsRegistration = true;
        }

        if (needsRegistration && !Dortelio.Loader.MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
        {
            Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Dortelio SDK save lifecycle provider could not be registered.");
        }
    }

    /// <summary>
    /// The returned flags are discarded; the call re-evaluates the relay policy and republishes the
    /// snapshot if it changed.
    /// </summary>
    internal static void RefreshLegacySonsSdkRelay()
    {
        ReadLegacyRelayPolicy();
    }

    /// <summary>
    /// The fallback relay is enabled per operation only while the SDK's own hook for it is NotPatched.
    /// Applying, Patched, Indeterminate and unknown states all keep it off. The snapshot is replaced
    /// and republished only when the combined flag or the reason text changes, so repeated reads
    /// from Publish cause no churn.
    /// </summary>
    private static (bool Load, bool Save) ReadLegacyRelayPolicy()
    {
        SaveHookPatchState loadHookState = SdkEvents.SavingCallbackPatches.LoadPatchState;
        SaveHookPatchState saveHookState = SdkEvents.SavingCallbackPatches.SavePatchState;
        bool loadFallbackEnabled = loadHookState == SaveHookPatchState.NotPatched;
        bool saveFallbackEnabled = saveHookState == SaveHookPatchState.NotPatched;
        // Example: load NotPatched and save Patched gives Load true, Save false and enabled true.
        // The reason then reads "SDK load hooks: not attempted (fallback enabled); save hooks:
        // registration returned successfully (fallback disabled)."
        bool enabled = loadFallbackEnabled || saveFallbackEnabled;
        string reason = "SDK load hooks: " + DescribeSdkHookState(loadHookState)
            + "; save hooks: " + DescribeSdkHookState(saveHookState) + ".";

        // The hook states are read before taking the lock; only the compare-and-replace of the
        // snapshot is locked.
        lock (SyncRoot)
        {
            if (_state.LegacySonsSdkRelayEnabled != enabled ||
                !string.Equals(_state.LegacySonsSdkRelayReason, reason, StringComparison.Ordinal))
            {
                _state = _state.WithLegacyRelay(enabled, reason, DateTimeOffset.UtcNow);
                PublishServiceLocked();
            }
        }

        return (loadFallbackEnabled, saveFallbackEnabled);
    }

    /// <summary>
    /// The wording mirrors the policy above: only NotPatched says the fallback is enabled.
    /// </summary>
    private static string DescribeSdkHookState(SaveHookPatchState state)
    {
        switch (state)
        {
            case SaveHookPatchState.NotPatched:
                return "not attempted (fallback enabled)";
            case SaveHookPatchState.Applying:
                return "applying (fallback suppressed)";
            case SaveHookPatchState.Patched:
                return "registration returned successfully (fallback disabled)";
            case SaveHookPatchState.Indeterminate:
                return "installation failed, native state uncertain (fallback suppressed)";
            default:
                return "unknown state (fallback suppressed)";
        }
    }

    /// <summary>
    /// If the support probe is missing or unsafe, this warns, records status "disabled" with no
    /// targets and leaves _harmony null, so a later call with a safe probe can still try to patch.
    /// </summary>
    internal static void InstallHarmonyPatches(
        Dortelio.Loader.HarmonySupportSnapshot harmonySupport,
        Action<string> addStartupWarning)
    {
        lock (SyncRoot)
        {
            if (_harmony != null)
            {
                return;
            }
        }

        if (harmonySupport == null || !harmonySupport.SafeForHarmonyPatches)
        {
            string detail = harmonySupport == null ? "Harmony support probe was unavailable." : harmonySupport.Detail;
            if (addStartupWarning != null)
            {
                addStartupWarning("Sons save/load lifecycle patches were not installed: " + detail);
            }

            MarkPatchStatus(false, "disabled", detail, Array.Empty<string>());
            return;
        }

        // The two TryPatch calls are independent, so a failure on Load does not stop the Save
        // patch.
        Harmony harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-save-lifecycle");
        var installedTargets = new List<string>();
        // The overloads are matched by exact parameter types. AccessTools.Method returns null if
        // no such overload exists, and TryPatch reports that as "not found" without throwing.
        TryPatch(
            harmony,
            "SaveGameManager.Load",
            AccessTools.Method(typeof(global::Sons.Save.SaveGameManager), "Load", new Type[] { typeof(string), typeof(global::Sons.Save.SaveGameType) }),
            nameof(SaveLifecyclePatches.BeforeLoad),
            nameof(SaveLifecyclePatches.AfterLoad),
            nameof(SaveLifecyclePatches.LoadFinalizer),
            installedTargets,
            addStartupWarning);
        TryPatch(
            harmony,
            "SaveGameManager.Save",
            AccessTools.Method(typeof(global::Sons.Save.SaveGameManager), "Save", new Type[] { typeof(string), typeof(string), typeof(bool) }),
            nameof(SaveLifecyclePatches.BeforeSave),
            nameof(SaveLifecyclePatches.AfterSave),
            nameof(SaveLifecyclePatches.SaveFinalizer),
            installedTargets,
            addStartupWarning);

        // Stored even when no target was patched, which keeps later calls from retrying.
        lock (SyncRoot)
        {
            _harmony = harmony;
        }

        // Two targets give "ready", zero give "failed" and one gives "partial" with the detail
        // "installed 1 of 2 target(s)". installed is true only when both succeeded.
        bool installed = installedTargets.Count == 2;
        string status = installed ? "ready" : installedTargets.Count == 0 ? "failed" : "partial";
        string statusDetail = installed
            ? "Dortelio save/load lifecycle patches are installed."
            : "Dortelio save/load lifecycle patches installed " + installedTargets.Count + " of 2 target(s).";
        MarkPatchStatus(
            installed,
            status,
            statusDetail,
            installedTargets.ToArray());
    }

    /// <summary>
    /// Load events carry the save type and selected id; save events carry the game name and
    /// player-only flag. Only PublishAfterLoad passes success, so save events leave it null.
    /// </summary>
    internal static void PublishBeforeLoad(string directory, string saveGameType, uint? selectedSaveId)
    {
        Publish("Load", "Before", directory, null, saveGameType, null, selectedSaveId);
    }

    internal static void PublishAfterLoad(string directory, string saveGameType, uint? selectedSaveId, bool success)
    {
        Publish("Load", "After", directory, null, saveGameType, null, selectedSaveId, success);
    }

    internal static void PublishBeforeSave(string directory, string gameName, bool savePlayerOnly)
    {
        Publish("Save", "Before", directory, gameName, null, savePlayerOnly, null);
    }

    internal static void PublishAfterSave(string directory, string gameName, bool savePlayerOnly)
    {
        Publish("Save", "After", directory, gameName, null, savePlayerOnly, null);
    }

    /// <summary>
    /// Order matters: the relay policy is read, the counters and snapshot are updated under the
    /// lock, and only then are handlers, the legacy relay, the timing mark and the refresh request
    /// run, all outside the lock.
    /// </summary>
    private static void Publish(
        string operation,
        string phase,
        string directory,
        string gameName,
        string saveGameType,
        bool? savePlayerOnly,
        uint? selectedSaveId,
        bool? success = null)
    {
        DateTimeOffset observedUtc = DateTimeOffset.UtcNow;
        SaveLifecycleEvent evt = new SaveLifecycleEvent(
            operation,
            phase,
            directory,
            gameName,
            saveGameType,
            savePlayerOnly,
            selectedSaveId,
            observedUtc,
            success);
        Action<SaveLifecycleEvent> handlers;
        (bool loadFallbackEnabled, bool saveFallbackEnabled) = ReadLegacyRelayPolicy();
        bool legacyRelayEnabled = string.Equals(operation, "Load", StringComparison.Ordinal)
            ? loadFallbackEnabled
            : saveFallbackEnabled;

        lock (SyncRoot)
        {
            // Any phase other than "Before" counts as After. An operation other than Load or Save
            // changes no counter but is still recorded as the last event.
            if (string.Equals(operation, "Load", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(phase, "Before", StringComparison.OrdinalIgnoreCase))
                {
                    _beforeLoadCount++;
                }
                else
                {
                    _afterLoadCount++;
                }
            }
            else if (string.Equals(operation, "Save", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(phase, "Before", StringComparison.OrdinalIgnoreCase))
                {
                    _beforeSaveCount++;
                }
                else
                {
                    _afterSaveCount++;
                }
            }

            _state = _state.WithEvent(evt, _beforeLoadCount, _afterLoadCount, _beforeSaveCount, _afterSaveCount);
            PublishServiceLocked();
            handlers = Lifecycle;
        }

        // Event names take the form "SolmeRelSonsSaveLifecycle.Load.Before". The timing mark and
        // refresh reason use "load-before".
        Dortelio.Loader.Modding.Dispatch("SolmeRelSonsSaveLifecycle." + operation + "." + phase, handlers, evt);
        // The legacy bridge fires after the Dortelio dispatch, so Lifecycle subscribers always run
        // first.
        if (legacyRelayEnabled)
        {
            RelayLegacySonsSdkEvent(evt);
        }
        string mark = operation.ToLowerInvariant() + "-" + phase.ToLowerInvariant();
        Dortelio.Loader.Timings.Mark("sons.saveLifecycle", mark, directory);
        Dortelio.Loader.RuntimeEntryPoint.RequestLoaderStateRefresh("sons-save-lifecycle-" + mark, false);
    }

    /// <summary>
    /// Load Before maps to PublishBeforeLoadSave and any other load phase to PublishAfterLoadSave,
    /// whatever the load's success. Save After passes SavePlayerOnly, taking null as false. Any
    /// other operation relays nothing.
    /// </summary>
    private static void RelayLegacySonsSdkEvent(SaveLifecycleEvent evt)
    {
        if (string.Equals(evt.Operation, "Load", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(evt.Phase, "Before", StringComparison.OrdinalIgnoreCase))
            {
                Dortelio.Loader.LegacyLifecycleBridge.PublishBeforeLoadSave();
            }
            else
            {
                Dortelio.Loader.LegacyLifecycleBridge.PublishAfterLoadSave();
            }

            return;
        }

        if (string.Equals(evt.Operation, "Save", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(evt.Phase, "Before", StringComparison.OrdinalIgnoreCase))
            {
                Dortelio.Loader.LegacyLifecycleBridge.PublishBeforeSave();
            }
            else
            {
                Dortelio.Loader.LegacyLifecycleBridge.PublishAfterSave(evt.SavePlayerOnly ?? false);
            }
        }
    }

    /// <summary>
    /// A null target only warns. Every exception thrown by Patch or by resolving the patch methods
    /// is caught and described, and the label is added only after Patch returns, so
    /// installedTargets lists just the targets that actually succeeded.
    /// </summary>
    private static void TryPatch(
        Harmony harmony,
        string label,
        MethodInfo target,
        string prefixName,
        string postfixName,
        string finalizerName,
        ICollection<string> installedTargets,
        Action<string> addStartupWarning)
    {
        try
        {
            if (target == null)
            {
                if (addStartupWarning != null)
                {
                    addStartupWarning(label + " save lifecycle patch target was not found.");
                }

                return;
            }

            Type patchType = typeof(SaveLifecyclePatches);
            harmony.Patch(
                target,
                prefix: new HarmonyMethod(AccessTools.Method(patchType, prefixName)),
                postfix: new HarmonyMethod(AccessTools.Method(patchType, postfixName)),
                transpiler: null,
                finalizer: new HarmonyMethod(AccessTools.Method(patchType, finalizerName)),
                ilmanipulator: null);
            installedTargets.Add(label);
        }
        catch (Exception ex)
        {
            if (addStartupWarning != null)
            {
                addStartupWarning(label + " save lifecycle patch failed: " + DescribeException(ex));
            }
        }
    }

    /// <summary>
    /// Replaces the snapshot with the new patch fields and a fresh timestamp, then republishes it
    /// under the same lock.
    /// </summary>
    private static void MarkPatchStatus(bool installed, string status, string detail, IReadOnlyCollection<string> installedTargets)
    {
        lock (SyncRoot)
        {
            _state = _state.WithPatchStatus(installed, status, detail, installedTargets, DateTimeOffset.UtcNow);
            PublishServiceLocked();
        }
    }

    /// <summary>
    /// Caller must hold SyncRoot so the instance handed to SetService is the one just stored in
    /// _state.
    /// </summary>
    private static void PublishServiceLocked()
    {
        Dortelio.Loader.Modding.SetService(ServiceKey, _state);
    }

    /// <summary>
    /// Reads State without refreshing it, so the page shows the last published snapshot.
    /// </summary>
    private static Dortelio.Loader.MenuContentSnapshot CreateContent()
    {
        SaveLifecycleSnapshot snapshot = State;
        return new Dortelio.Loader.MenuContentSnapshot(
            "Sons Save Lifecycle",
            "Sons save/load hook state and legacy SonsSdk relay status.",
            new Dortelio.Loader.MenuSectionSnapshot[]
            {
                CreateHookSection(snapshot),
                CreateEventSection(snapshot)
            });
    }

    private static Dortelio.Loader.MenuSectionSnapshot CreateHookSection(SaveLifecycleSnapshot snapshot)
    {
        return new Dortelio.Loader.MenuSectionSnapshot(
            "Lifecycle Hooks",
            new Dortelio.Loader.MenuRowSnapshot[]
            {
                Row("Service", snapshot.ServiceKey, PatchStatus(snapshot), snapshot.PatchDetail),
                Row("Hook Model", snapshot.HookModel, snapshot.HarmonyPatchesInstalled ? "READY" : "INFO", "Dortelio Harmony patch surface for Sons save/load events."),
                Row("Patch Status", snapshot.PatchStatus, PatchStatus(snapshot), snapshot.PatchDetail),
                Row("Installed Targets", FormatTargets(snapshot.InstalledTargets), snapshot.HarmonyPatchesInstalled ? "READY" : snapshot.InstalledTargets.Count > 0 ? "CHECK" : "PENDING", "SaveGameManager targets currently patched by Dortelio."),
                Row("Legacy Relay", snapshot.LegacySonsSdkRelayEnabled ? "Enabled" : "Disabled", snapshot.LegacySonsSdkRelayEnabled ? "READY" : "INFO", snapshot.LegacySonsSdkRelayReason)
            });
    }

    /// <summary>
    /// Native Result shows null as "Unverified", true as "Accepted" and false as "Rejected"; only
    /// false raises FAILED.
    /// </summary>
    private static Dortelio.Loader.MenuSectionSnapshot CreateEventSection(SaveLifecycleSnapshot snapshot)
    {
        return new Dortelio.Loader.MenuSectionSnapshot(
            "Observed Events",
            new Dortelio.Loader.MenuRowSnapshot[]
            {
                Row("Last Event", string.IsNullOrWhiteSpace(snapshot.LastEvent) ? "None" : snapshot.LastEvent, string.IsNullOrWhiteSpace(snapshot.LastEvent) ? "PENDING" : "INFO", "Most recent save lifecycle event."),
                Row(
                    "Native Result",
                    snapshot.LastSuccess == null ? "Unverified" : snapshot.LastSuccess == true ? "Accepted" : "Rejected",
                    snapshot.LastSuccess == false ? "FAILED" : "INFO",
                    "Loads report the native return value. A returned save call does not confirm persisted data."),
                Row(
                    "Save Scope",
                    snapshot.LastSavePlayerOnly == null ? "Not a save event" : snapshot.LastSavePlayerOnly == true ? "Local player only" : "World",
                    "INFO",
                    "A world save does not save remote players' local inventory."),
                Row("Last Directory", string.IsNullOrWhiteSpace(snapshot.LastDirectory) ? "None" : snapshot.LastDirectory, string.IsNullOrWhiteSpace(snapshot.LastDirectory) ? "PENDING" : "INFO", "Sons save directory observed on the most recent event."),
                Row("Before Load", snapshot.BeforeLoadCount.ToString(), "INFO", "Before-load events observed by Dortelio."),
                Row("After Load", snapshot.AfterLoadCount.ToString(), "INFO", "After-load events observed by Dortelio."),
                Row("Before Save", snapshot.BeforeSaveCount.ToString(), "INFO", "Before-save events observed by Dortelio."),
                Row("After Save", snapshot.AfterSaveCount.ToString(), "INFO", "After-save events observed by Dortelio.")
            });
    }

    /// <summary>
    /// Installed maps to READY, "failed" to FAILED and "not-installed" to PENDING. Any other
    /// status, such as "disabled" or "partial", maps to CHECK.
    /// </summary>
    private static string PatchStatus(SaveLifecycleSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return "MISSING";
        }

        if (snapshot.HarmonyPatchesInstalled)
        {
            return "READY";
        }

        return string.Equals(snapshot.PatchStatus, "failed", StringComparison.OrdinalIgnoreCase)
            ? "FAILED"
            : string.Equals(snapshot.PatchStatus, "not-installed", StringComparison.OrdinalIgnoreCase)
                ? "PENDING"
                : "CHECK";
    }

    /// <summary>
    /// Null or empty prints "None"; otherwise the labels in insertion order, e.g.
    /// "SaveGameManager.Load, SaveGameManager.Save".
    /// </summary>
    private static string FormatTargets(IReadOnlyCollection<string> installedTargets)
    {
        return installedTargets == null || installedTargets.Count == 0
            ? "None"
            : string.Join(", ", installedTargets);
    }

    private static Dortelio.Loader.MenuRowSnapshot Row(string label, string value, string status, string detail)
    {
        return new Dortelio.Loader.MenuRowSnapshot(label, value, status, detail);
    }

    /// <summary>
    /// Walks at most four levels of the InnerException chain, giving text like
    /// "InvalidOperationException: msg -&gt; ArgumentException: msg".
    /// </summary>
    private static string DescribeException(Exception exception)
    {
        if (exception == null)
        {
            return "unknown exception";
        }

        var parts = new List<string>();
        Exception current = exception;
        for (int depth = 0; current != null && depth < 4; current = current.InnerException, depth++)
        {
            parts.Add(current.GetType().Name + ": " + current.Message);
        }

        return string.Join(" -> ", parts);
    }

    /// <summary>
    /// Exposes the lifecycle status page with fixed metadata; building the content goes through
    /// SaveLifecycle.CreateContent.
    /// </summary>
    private sealed class Provider : Dortelio.Loader.IMenuContentProvider
    {
        public string Id { get { return "solmerel.menu.sons.saveLifecycle"; } }
        public string DisplayName { get { return "Sons Save Lifecycle"; } }
        public string Kind { get { return "status"; } }
        public int Priority { get { return 723; } }
        public string Source { get { return "Dortelio Loader"; } }
        public string Description { get { return "Show Sons save/load lifecycle hook state."; } }
        public bool RequiresAuthorization { get { return false; } }
        public bool Enabled { get { return true; } }
        public Dortelio.Loader.MenuContentSnapshot CreateContent() { return Dortelio.Sons.SaveLifecycle.CreateContent(); }
    }
}
}
