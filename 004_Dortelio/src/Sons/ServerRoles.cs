/*
 * Every public operation reads through ReadCurrentRecord. It applies GetStore's thread and id
 * checks, then GetWritableStore's server, save and singleton checks, reads the record, and fetches
 * the store again to confirm that the same native objects are still in place. Set and remove
 * follow a compare-then-act pattern: read a before snapshot, check the caller's expected role,
 * make the native call, then read again and require the same manager and data pointers and a
 * visible outcome, and report the result as uncertain otherwise. Two switches map read failures
 * onto the change and removal statuses, and exceptions go through ReportFailure.
 */
using Endnight.Types;
using Dortelio.Loader;
using Sons.Multiplayer;
using Sons.Save;

namespace Dortelio.Sons;

/// <summary>
/// Reads and changes Sons' ROLE.DAT role records.
/// </summary>
/// <remarks>
/// All store access is bound to the managed thread that first called <see cref="Initialize"/>.
/// Other callers receive WrongThread results without touching the store. Access requires a running
/// server with a loaded server save. Only Guest, Banned, Trusted, Admin, and Owner are writable.
/// The first failure is logged once at warning level.
/// </remarks>
public static class ServerRoles
{
    /// <summary>
    /// Zero means no owner yet, and every store access then returns Unavailable.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Flipped from 0 to 1 by the first reported failure, which silences all later ones.
    /// </summary>
    private static int _reportedFailure;

    /// <summary>
    /// CompareExchange only replaces zero, so the first caller fixes the owner thread and later
    /// calls from any thread change nothing.
    /// </summary>
    internal static void Initialize()
        => Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);

    /// <summary>
    /// Attempts to read ROLE.DAT's stored role for <paramref name="gameSteamId"/>.
    /// </summary>
    public static bool TryRead(ulong gameSteamId, out StoredRoleSnapshot? snapshot,
        out StoredRoleReadStatus status)
    {
        snapshot = null;
        try
        {
            // Only the snapshot is needed; the store objects are used just by the mutating
            // methods.
            status = ReadCurrentRecord(gameSteamId, out _, out _, out snapshot);
            return status == StoredRoleReadStatus.Success;
        }
        catch (Exception error)
        {
            ReportFailure("read", error);
            status = StoredRoleReadStatus.Failed;
            return false;
        }
    }

    /// <summary>
    /// Sets one account's stored Sons role only when the server's current exact record
    /// matches <paramref name="expectedRole"/>. Null expects no record.
    /// </summary>
    public static StoredRoleChangeResult SetStoredRole(ulong gameSteamId,
        GameRole? expectedRole, GameRole role)
    {
        // The local Result function captures before and after, so each return reports whatever
        // snapshots had been read by that point.
        StoredRoleSnapshot? before = null;
        StoredRoleSnapshot? after = null;
        var mutationAttempted = false;
        StoredRoleChangeResult Result(StoredRoleChangeStatus status)
            => new(status, role, before, after);

        try
        {
            var beforeStatus = ReadCurrentRecord(gameSteamId, out var manager, out var data, out before);
            if (beforeStatus != StoredRoleReadStatus.Success)
                return Result(ChangeReadFailure(beforeStatus));
            // The role is validated after the read, so an InvalidRole result still carries the
            // before snapshot.
            if (!IsWritableRole(role))
                return Result(StoredRoleChangeStatus.InvalidRole);
            // A null expectedRole matches only an account with no record; for example, expecting
            // Admin while Trusted is stored returns PreconditionChanged without any native call.
            if (before!.StoredRole != expectedRole)
                return Result(StoredRoleChangeStatus.PreconditionChanged);
            // Reached only when expectedRole equals role, so the native call is skipped.
            if (before.StoredRole == role)
                return Result(StoredRoleChangeStatus.Unchanged);

            // Once the native call may have changed the record, exceptional or incomplete outcomes
            // must be reported as uncertain.
            mutationAttempted = true;
            // GameRole is cast to the native role enum by its numeric value.
            manager.SetRoleValue(gameSteamId, (global::Sons.Multiplayer.PlayerRoles)role);
            var afterStatus = ReadCurrentRecord(gameSteamId, out var freshManager, out var freshData, out after);
            // If the manager or data object changed during the call, the after snapshot describes
            // a different store, so the change cannot be confirmed.
            if (afterStatus != StoredRoleReadStatus.Success || freshManager.Pointer != manager.Pointer
                || freshData.Pointer != data.Pointer || after!.StoredRole != role)
                return Result(StoredRoleChangeStatus.UpdateUncertain);
            return Result(StoredRoleChangeStatus.Updated);
        }
        catch (Exception error)
        {
            ReportFailure("change", error);
            // An exception thrown after the native call may have changed the record, so it is
            // reported as uncertain rather than as failed.
            return Result(mutationAttempted
                ? StoredRoleChangeStatus.UpdateUncertain
                : StoredRoleChangeStatus.Failed);
        }
    }

    /// <summary>
    /// Removes an exact stored role record after the current server verifies its precondition.
    /// </summary>
    public static StoredRoleRemovalResult RemoveStoredRole(ulong gameSteamId, GameRole? expectedRole)
    {
        StoredRoleSnapshot? before = null;
        StoredRoleSnapshot? after = null;
        StoredRoleRemovalResult Result(StoredRoleRemovalStatus status) => new(status, before, after);
        var mutationAttempted = false;

        try
        {
            var beforeStatus = ReadCurrentRecord(gameSteamId, out var manager, out var data, out before);
            if (beforeStatus != StoredRoleReadStatus.Success)
                return Result(RemovalReadFailure(beforeStatus));
            // The precondition is checked before AlreadyMissing: with no record, a null
            // expectation returns AlreadyMissing, while expecting Admin returns
            // PreconditionChanged.
            if (before!.StoredRole != expectedRole)
                return Result(StoredRoleRemovalStatus.PreconditionChanged);
            if (!before.HasRecord)
                return Result(StoredRoleRemovalStatus.AlreadyMissing);

            mutationAttempted = true;
            manager.ClearPlayer(gameSteamId);
            var afterStatus = ReadCurrentRecord(gameSteamId, out var freshManager, out var freshData, out after);
            // Removal counts as confirmed only if the record is gone in the same store objects.
            if (afterStatus != StoredRoleReadStatus.Success || freshManager.Pointer != manager.Pointer
                || freshData.Pointer != data.Pointer || after!.HasRecord)
                return Result(StoredRoleRemovalStatus.RemovalUncertain);
            return Result(StoredRoleRemovalStatus.Removed);
        }
        catch (Exception error)
        {
            ReportFailure("removal", error);
            return Result(mutationAttempted
                ? StoredRoleRemovalStatus.RemovalUncertain
                : StoredRoleRemovalStatus.Failed);
        }
    }

    /// <summary>
    /// A missing record is still a success, with a null role, so callers can tell "no record" apart
    /// from "could not read".
    /// </summary>
    private static StoredRoleReadStatus ReadCurrentRecord(ulong gameSteamId,
        out MultiplayerPlayerRoles manager, out MultiplayerPlayerRoleData data,
        out StoredRoleSnapshot? snapshot)
    {
        snapshot = null;
        var status = GetStore(gameSteamId, out manager, out data);
        if (status != StoredRoleReadStatus.Success)
            return status;

        GameRole? role = null;
        if (data.TryGetData(gameSteamId, out var record))
        {
            // A collected record, or one stored under a different id, is reported as unavailable
            // rather than being taken as this account's role.
            if (record is null || record.WasCollected || record._playerSteamId != gameSteamId)
                return StoredRoleReadStatus.RoleDataUnavailable;
            role = (GameRole)record._playerRole;
        }

        // The instance and child could be replaced between the lookup and record copy.
        status = GetStore(gameSteamId, out var freshManager, out var freshData);
        if (status != StoredRoleReadStatus.Success)
            return status;
        // Pointer identity is compared, so a store replaced by an equal-looking one still fails.
        if (freshManager.Pointer != manager.Pointer || freshData.Pointer != data.Pointer)
            return StoredRoleReadStatus.RoleDataUnavailable;

        snapshot = new StoredRoleSnapshot(gameSteamId, role);
        return StoredRoleReadStatus.Success;
    }

    /// <summary>
    /// The checks run in a fixed order, so an uninitialized owner reports Unavailable before the
    /// thread is considered, and id 0 is rejected before any game state is touched.
    /// </summary>
    private static StoredRoleReadStatus GetStore(ulong gameSteamId,
        out MultiplayerPlayerRoles manager, out MultiplayerPlayerRoleData data)
    {
        manager = null!;
        data = null!;
        var ownerThreadId = Volatile.Read(in _ownerThreadId);
        if (ownerThreadId == 0)
            return StoredRoleReadStatus.Unavailable;
        if (Environment.CurrentManagedThreadId != ownerThreadId)
            return StoredRoleReadStatus.WrongThread;
        if (gameSteamId == 0)
            return StoredRoleReadStatus.InvalidSteamId;
        return GetWritableStore(out manager, out data);
    }

    internal static bool IsWritableRole(GameRole role) => role is GameRole.Guest or GameRole.Banned
        or GameRole.Trusted or GameRole.Admin or GameRole.Owner;

    /// <summary>
    /// Makes no thread or id check of its own; within this class those come from GetStore.
    /// </summary>
    internal static StoredRoleReadStatus GetWritableStore(out MultiplayerPlayerRoles manager,
        out MultiplayerPlayerRoleData data)
    {
        manager = null!;
        data = null!;

        // Check role authority before asking Sons for the save and role singletons.
        if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            return StoredRoleReadStatus.NotServer;
        // The bare !save uses Unity's object truth test, which fails for destroyed objects; only a
        // fully loaded multiplayer save counts as ready.
        if (!SingletonBehaviour<SaveGameManager>.TryGetInstance(out var save) || save is null
            || save.WasCollected || !save || save._loadingInProgress
            || !SaveGameManager._setupSavePaths || SaveGameManager._activeSaveGameType != SaveGameType.Multiplayer)
            return StoredRoleReadStatus.NotReady;
        manager = SingletonBehaviour<MultiplayerPlayerRoles>._instance;
        if (manager is null || manager.WasCollected || !manager || !manager.isActiveAndEnabled)
            return StoredRoleReadStatus.RoleDataUnavailable;
        data = manager._playerRoleData;
        return data is not null && !data.WasCollected
            ? StoredRoleReadStatus.Success
            : StoredRoleReadStatus.RoleDataUnavailable;
    }

    /// <summary>
    /// Any read status without its own case, such as Failed, becomes Failed.
    /// </summary>
    private static StoredRoleChangeStatus ChangeReadFailure(StoredRoleReadStatus status) => status switch
    {
        StoredRoleReadStatus.Unavailable => StoredRoleChangeStatus.Unavailable,
        StoredRoleReadStatus.WrongThread => StoredRoleChangeStatus.WrongThread,
        StoredRoleReadStatus.InvalidSteamId => StoredRoleChangeStatus.InvalidSteamId,
        StoredRoleReadStatus.NotServer => StoredRoleChangeStatus.NotServer,
        StoredRoleReadStatus.NotReady => StoredRoleChangeStatus.NotReady,
        StoredRoleReadStatus.RoleDataUnavailable => StoredRoleChangeStatus.RoleDataUnavailable,
        _ => StoredRoleChangeStatus.Failed,
    };

    private static StoredRoleRemovalStatus RemovalReadFailure(StoredRoleReadStatus status) => status switch
    {
        StoredRoleReadStatus.Unavailable => StoredRoleRemovalStatus.Unavailable,
        StoredRoleReadStatus.WrongThread => StoredRoleRemovalStatus.WrongThread,
        StoredRoleReadStatus.InvalidSteamId => StoredRoleRemovalStatus.InvalidSteamId,
        StoredRoleReadStatus.NotServer => StoredRoleRemovalStatus.NotServer,
        StoredRoleReadStatus.NotReady => StoredRoleRemovalStatus.NotReady,
        StoredRoleReadStatus.RoleDataUnavailable => StoredRoleRemovalStatus.RoleDataUnavailable,
        _ => StoredRoleRemovalStatus.Failed,
    };

    /// <summary>
    /// Exchange lets exactly one caller through, even across threads. The log names only the
    /// exception type, and any error raised while logging is swallowed.
    /// </summary>
    private static void ReportFailure(string operation, Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
            return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Stored server role {operation} failed ({error.GetType().FullName}). "
                + "Further stored-role failures will not be logged.");
        }
        catch (Exception) { }
    }
}
