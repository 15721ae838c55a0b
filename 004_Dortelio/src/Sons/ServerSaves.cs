/*
 * Decides whether a dedicated-server save may run now and then starts it, either as a queued
 * autosave or an immediate save. Requests are allowed only on the thread that called Initialize,
 * while Bolt runs as a dedicated server, the multiplayer save manager is set up and not loading,
 * and the autosave component is active and ready. Every failure becomes a status value instead of
 * an exception, and only the first failure is logged.
 */
using System;
using System.Numerics;
using System.Threading;
using Endnight.Types;
using Endnight.Utilities;
using Dortelio.Loader;
using Sons.Gameplay;
using Sons.Multiplayer;
using Sons.Save;
using UnityEngine;

namespace Dortelio.Sons;

public static class ServerSaves
{
    /// <summary>
    /// Holds 0 until Initialize runs; after that the first initializing thread stays the owner.
    /// </summary>
    static int _ownerThreadId;
    static int _reportedFailure;

    internal static void Initialize() =>
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);

    /// <summary>
    /// Returns Queued only after confirming that the same autosave instance now shows its queued
    /// flag.
    /// </summary>
    public static ServerSaveRequestStatus RequestConfiguredAutosave()
    {
        bool consumedNextQueue = false;
        try
        {
            var refusal = Refusal(out var autosave);
            if (refusal is not null) return refusal.Value;
            if (autosave!._autosaveQueued) return ServerSaveRequestStatus.AlreadyQueued;

            // Set before the queue call, so an exception after it reports RequestUncertain instead
            // of Unavailable.
            consumedNextQueue = true;
            DedicatedServerAutosave.QueueAutosave();
            // Fetches the singleton again and requires the same live, enabled native instance;
            // only then does its flag decide between Queued and RequestUncertain.
            return SingletonBehaviour<DedicatedServerAutosave>.TryGetInstance(out var after)
                && after is not null && !after.WasCollected && after && after.isActiveAndEnabled
                && after.Pointer == autosave.Pointer
                ? after._autosaveQueued ? ServerSaveRequestStatus.Queued : ServerSaveRequestStatus.RequestUncertain
                : ServerSaveRequestStatus.RequestUncertain;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return consumedNextQueue ? ServerSaveRequestStatus.RequestUncertain : ServerSaveRequestStatus.Unavailable;
        }
    }

    // Forces Sons' ordinary autosave action now.
    internal static ServerSaveRequestStatus SaveNow()
    {
        bool requested = false;
        try
        {
            var refusal = Refusal(out _);
            if (refusal is not null) return refusal.Value;
            requested = true;
            DedicatedServerAutosave.SaveImmediate();
            return ServerSaveRequestStatus.Queued;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return requested ? ServerSaveRequestStatus.RequestUncertain : ServerSaveRequestStatus.Unavailable;
        }
    }

    internal static bool SaveNotReadyYet()
    {
        try
        {
            // An exception here returns false.
            return Refusal(out _) is ServerSaveRequestStatus.NotReady or ServerSaveRequestStatus.AlreadyQueued;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks run from cheapest to most specific, and the first failing check decides the status;
    /// null means a save may proceed and autosave is set.
    /// </summary>
    static ServerSaveRequestStatus? Refusal(out DedicatedServerAutosave? autosave)
    {
        autosave = null;
        int owner = Volatile.Read(ref _ownerThreadId);
        if (owner == 0) return ServerSaveRequestStatus.Unavailable;
        if (Environment.CurrentManagedThreadId != owner) return ServerSaveRequestStatus.WrongThread;
        if (!BoltNetwork.isRunning || !BoltNetwork.isServer ||
            !GameServerManager.HasDedicatedState || !GameServerManager.IsDedicatedServer)
            return ServerSaveRequestStatus.NotDedicatedServer;
        if (!SingletonBehaviour<SaveGameManager>.TryGetInstance(out var saves) ||
            saves is null || saves.WasCollected || !saves)
            return ServerSaveRequestStatus.SaveManagerUnavailable;
        if (saves._loadingInProgress || !SaveGameManager._setupSavePaths ||
            SaveGameManager._activeSaveGameType != SaveGameType.Multiplayer)
            return ServerSaveRequestStatus.NotReady;
        if (!SingletonBehaviour<DedicatedServerAutosave>.TryGetInstance(out autosave) ||
            autosave is null || autosave.WasCollected || !autosave || !autosave.isActiveAndEnabled)
            return ServerSaveRequestStatus.AutosaveUnavailable;
        var timer = autosave._timer;
        if (timer is null || timer.WasCollected) return ServerSaveRequestStatus.AutosaveUnavailable;
        return autosave.IsReadyToSave() ? null : ServerSaveRequestStatus.NotReady;
    }

    static void ReportFailure(Exception error)
    {
        // The first failure sets the flag, so later failures return without logging.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
        try
        {
            // Logs only the exception type name, not its message.
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Dedicated-server save request failed (" + error.GetType().FullName +
                "). Further request failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }
}
