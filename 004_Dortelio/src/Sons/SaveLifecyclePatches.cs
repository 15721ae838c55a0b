/*
 * Hooks the game's save and load routines through Harmony prefix, postfix and finalizer methods,
 * and defines the read-only snapshot and event records that describe that lifecycle. Each load or
 * save is bracketed by WorldRecords calls and SaveLifecycle notifications. Each prefix hands a
 * WorldRecordLoad or WorldRecordSave to its postfix and finalizer through Harmony's __state
 * parameter, so the matching After call receives what the Before call produced. A save prefix can
 * veto the native save, and it marks that refusal on the state so the postfix skips its
 * bookkeeping. SaveLifecycleSnapshot values are never changed in place: each With method builds a
 * fresh copy with a new timestamp.
 */
using System;
using System.Collections.Generic;
using Sons.Save;

namespace Dortelio.Sons;

internal static class SaveLifecyclePatches
{
    /// <summary>
    /// Load prefix: it records world state before the native load and announces the load, passing
    /// the WorldRecords result on as __state.
    /// </summary>
    internal static void BeforeLoad(
        string dir,
        SaveGameType saveGameType,
        bool __runOriginal,
        out WorldRecordLoad __state)
    {
        // __state is an out parameter, so it must be set on every path; null here means no
        // pre-load work took place.
        __state = null;
        // __runOriginal is false when an earlier prefix has already skipped the native load, so
        // nothing is recorded or published.
        if (!__runOriginal) return;
        __state = WorldRecords.BeforeNativeLoad(dir, saveGameType);
        // The selected save id is looked up at the time of the call and may be null if the lookup
        // throws.
        SaveLifecycle.PublishBeforeLoad(dir, saveGameType.ToString(), TryGetSelectedSaveId());
    }

    internal static void AfterLoad(
        string dir,
        SaveGameType saveGameType,
        bool __result,
        bool __runOriginal,
        WorldRecordLoad __state)
    {
        // A load counts as successful only if the native method ran and returned true; a skipped
        // load is reported as failed even when __result is true.
        WorldRecords.AfterNativeLoad(__state, __runOriginal && __result);
        SaveLifecycle.PublishAfterLoad(dir, saveGameType.ToString(), TryGetSelectedSaveId(), __runOriginal && __result);
    }

    /// <summary>
    /// Save prefix: its bool return is Harmony's skip signal, so returning false cancels the native
    /// save.
    /// </summary>
    internal static bool BeforeSave(
        string dir,
        string gameName,
        bool savePlayerOnly,
        bool __runOriginal,
        out WorldRecordSave __state)
    {
        __state = null;
        // The native save is already skipped by another prefix, so this one neither vetoes it nor
        // records anything.
        if (!__runOriginal) return true;
        // When WorldRecords declines the save, the out value is replaced by a marker with Refused
        // set, so the postfix can tell a veto apart from a skipped run.
        if (!WorldRecords.BeforeNativeSave(savePlayerOnly, out __state))
        {
            __state = new WorldRecordSave { Refused = true };
            return false;
        }
        // The before-save notice is published only after the save has been allowed.
        SaveLifecycle.PublishBeforeSave(dir, gameName, savePlayerOnly);
        return true;
    }

    internal static void AfterSave(
        string dir,
        string gameName,
        bool savePlayerOnly,
        bool __runOriginal,
        WorldRecordSave __state)
    {
        // A refused save never started, so there is no after-save bookkeeping or notice for it.
        if (__state != null && __state.Refused) return;
        // This still runs when another prefix skipped the save, in which case __state is the null
        // set by the prefix.
        WorldRecords.AfterNativeSave(__state);
        if (__runOriginal) SaveLifecycle.PublishAfterSave(dir, gameName, savePlayerOnly);
    }

    /// <summary>
    /// Harmony runs finalizers whether or not the original threw, but postfixes run only on normal
    /// completion, so this handles just the exception case and closes the load record as failed.
    /// </summary>
    internal static Exception LoadFinalizer(Exception __exception, WorldRecordLoad __state)
    {
        if (__exception != null) WorldRecords.AfterNativeLoad(__state, false);
        // Returning the exception unchanged makes Harmony rethrow it instead of swallowing it.
        return __exception;
    }

    internal static Exception SaveFinalizer(Exception __exception, WorldRecordSave __state)
    {
        // Mirrors the load finalizer: the save record is closed only when the native save threw,
        // because AfterSave covers the normal path.
        if (__exception != null) WorldRecords.AfterNativeSave(__state);
        return __exception;
    }

    private static uint? TryGetSelectedSaveId()
    {
        // Any failure of the game's lookup, for example before game setup exists, becomes null
        // rather than breaking the load hooks.
        try { return global::Sons.Gameplay.GameSetup.GameSetupManager.GetSelectedSaveId(); }
        catch { return null; }
    }
}

/// <summary>
/// Read-only view of hook installation, relay state, the most recent lifecycle event and per-phase
/// counters; GeneratedUtc is an ISO 8601 round-trip string.
/// </summary>
public sealed class SaveLifecycleSnapshot
{
    private SaveLifecycleSnapshot(
        string generatedUtc,
        string serviceKey,
        string hookModel,
        bool harmonyPatchesInstalled,
        string patchStatus,
        string patchDetail,
        IReadOnlyCollection<string> installedTargets,
        bool legacySonsSdkRelayEnabled,
        string legacySonsSdkRelayReason,
        string lastEvent,
        string lastOperation,
        string lastPhase,
        string lastDirectory,
        string lastGameName,
        string lastSaveGameType,
        bool? lastSavePlayerOnly,
        uint? lastSelectedSaveId,
        bool? lastSuccess,
        int beforeLoadCount,
        int afterLoadCount,
        int beforeSaveCount,
        int afterSaveCount)
    {
        GeneratedUtc = generatedUtc;
        ServiceKey = serviceKey;
        HookModel = hookModel;
        HarmonyPatchesInstalled = harmonyPatchesInstalled;
        PatchStatus = patchStatus;
        PatchDetail = patchDetail;
        InstalledTargets = installedTargets;
        LegacySonsSdkRelayEnabled = legacySonsSdkRelayEnabled;
        LegacySonsSdkRelayReason = legacySonsSdkRelayReason;
        LastEvent = lastEvent;
        LastOperation = lastOperation;
        LastPhase = lastPhase;
        LastDirectory = lastDirectory;
        LastGameName = lastGameName;
        LastSaveGameType = lastSaveGameType;
        LastSavePlayerOnly = lastSavePlayerOnly;
        LastSelectedSaveId = lastSelectedSaveId;
        LastSuccess = lastSuccess;
        BeforeLoadCount = beforeLoadCount;
        AfterLoadCount = afterLoadCount;
        BeforeSaveCount = beforeSaveCount;
        AfterSaveCount = afterSaveCount;
    }

    public string GeneratedUtc { get; }
    public string ServiceKey { get; }
    public string HookModel { get; }
    public bool HarmonyPatchesInstalled { get; }
    public string PatchStatus { get; }
    public string PatchDetail { get; }
    public IReadOnlyCollection<string> InstalledTargets { get; }
    public bool LegacySonsSdkRelayEnabled { get; }
    public string LegacySonsSdkRelayReason { get; }
    public string LastEvent { get; }
    public string LastOperation { get; }
    public string LastPhase { get; }
    public string LastDirectory { get; }
    public string LastGameName { get; }
    public string LastSaveGameType { get; }
    public bool? LastSavePlayerOnly { get; }
    public uint? LastSelectedSaveId { get; }
    public bool? LastSuccess { get; }
    public int BeforeLoadCount { get; }
    public int AfterLoadCount { get; }
    public int BeforeSaveCount { get; }
    public int AfterSaveCount { get; }

    /// <summary>
    /// Starting state before any patching or events: relay on, no targets, every last-event field
    /// null and every counter zero.
    /// </summary>
    internal static SaveLifecycleSnapshot CreateUnknown()
    {
        return new SaveLifecycleSnapshot(
            generatedUtc: DateTimeOffset.UtcNow.ToString("O"),
            serviceKey: "solmerel.sons.saveLifecycle",
            hookModel: "solmerel-harmony-savegame-manager",
            harmonyPatchesInstalled: false,
            patchStatus: "not-installed",
            patchDetail: "Dortelio save/load lifecycle patches have not been installed yet.",
            installedTargets: Array.Empty<string>(),
            legacySonsSdkRelayEnabled: true,
            legacySonsSdkRelayReason: "SDK save-hook setup has not been observed yet.",
            lastEvent: null,
            lastOperation: null,
            lastPhase: null,
            lastDirectory: null,
            lastGameName: null,
            lastSaveGameType: null,
            lastSavePlayerOnly: null,
            lastSelectedSaveId: null,
            lastSuccess: null,
            beforeLoadCount: 0,
            afterLoadCount: 0,
            beforeSaveCount: 0,
            afterSaveCount: 0);
    }

    /// <summary>
    /// Copies every field and replaces only the relay flag, its reason and the timestamp.
    /// </summary>
    internal SaveLifecycleSnapshot WithLegacyRelay(bool enabled, string reason, DateTimeOffset timestampUtc)
    {
        return new SaveLifecycleSnapshot(
            timestampUtc.ToString("O"),
            ServiceKey,
            HookModel,
            HarmonyPatchesInstalled,
            PatchStatus,
            PatchDetail,
            InstalledTargets,
            enabled,
            reason,
            LastEvent,
            LastOperation,
            LastPhase,
            LastDirectory,
            LastGameName,
            LastSaveGameType,
            LastSavePlayerOnly,
            LastSelectedSaveId,
            LastSuccess,
            BeforeLoadCount,
            AfterLoadCount,
            BeforeSaveCount,
            AfterSaveCount);
    }

    /// <summary>
    /// Copies the snapshot with new patch details; a null target list is stored as an empty array,
    /// so InstalledTargets is never null after this call.
    /// </summary>
    internal SaveLifecycleSnapshot WithPatchStatus(
        bool installed,
        string status,
        string detail,
        IReadOnlyCollection<string> installedTargets,
        DateTimeOffset timestampUtc)
    {
        return new SaveLifecycleSnapshot(
            timestampUtc.ToString("O"),
            ServiceKey,
            HookModel,
            installed,
            status,
            detail,
            installedTargets ?? Array.Empty<string>(),
            LegacySonsSdkRelayEnabled,
            LegacySonsSdkRelayReason,
            LastEvent,
            LastOperation,
            LastPhase,
            LastDirectory,
            LastGameName,
            LastSaveGameType,
            LastSavePlayerOnly,
            LastSelectedSaveId,
            LastSuccess,
            BeforeLoadCount,
            AfterLoadCount,
            BeforeSaveCount,
            AfterSaveCount);
    }

    /// <summary>
    /// Counters come from the caller rather than being incremented here, so this snapshot shows
    /// whatever totals the caller keeps.
    /// </summary>
    internal SaveLifecycleSnapshot WithEvent(
        SaveLifecycleEvent evt,
        int beforeLoadCount,
        int afterLoadCount,
        int beforeSaveCount,
        int afterSaveCount)
    {
        return new SaveLifecycleSnapshot(
            evt.TimestampUtc.ToString("O"),
            ServiceKey,
            HookModel,
            HarmonyPatchesInstalled,
            PatchStatus,
            PatchDetail,
            InstalledTargets,
            LegacySonsSdkRelayEnabled,
            LegacySonsSdkRelayReason,
            evt.Operation + "." + evt.Phase,
            evt.Operation,
            evt.Phase,
            evt.Directory,
            evt.GameName,
            evt.SaveGameType,
            evt.SavePlayerOnly,
            evt.SelectedSaveId,
            evt.Success,
            beforeLoadCount,
            afterLoadCount,
            beforeSaveCount,
            afterSaveCount);
    }
}

/// <summary>
/// Read-only record of one lifecycle notification; its internal constructor limits creation to this
/// assembly, and WithEvent copies its fields into a snapshot.
/// </summary>
public sealed class SaveLifecycleEvent
{
    internal SaveLifecycleEvent(
        string operation,
        string phase,
        string directory,
        string gameName,
        string saveGameType,
        bool? savePlayerOnly,
        uint? selectedSaveId,
        DateTimeOffset timestampUtc,
        bool? success)
    {
        Operation = operation;
        Phase = phase;
        Directory = directory;
        GameName = gameName;
        SaveGameType = saveGameType;
        SavePlayerOnly = savePlayerOnly;
        SelectedSaveId = selectedSaveId;
        TimestampUtc = timestampUtc;
        Success = success;
    }

    public string Operation { get; }
    public string Phase { get; }
    public string Directory { get; }
    public string GameName { get; }
    public string SaveGameType { get; }
    public bool? SavePlayerOnly { get; }
    public uint? SelectedSaveId { get; }
    public DateTimeOffset TimestampUtc { get; }
    public bool? Success { get; }
}
