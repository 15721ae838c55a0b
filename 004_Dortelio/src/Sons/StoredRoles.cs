/*
 * Result types for the stored-role operations. Each result holds the snapshots read before and
 * after the operation, and each snapshot records one account's exact role record at a given time.
 * MutationAttempted is computed by exclusion, so any status not listed in its pattern, such as
 * Updated, UpdateUncertain, Removed or RemovalUncertain, counts as an attempt.
 */
using Endnight.Types;
using Sons.Multiplayer;
using Sons.Save;

namespace Dortelio.Sons;

/// <summary>
/// The current dedicated server's local ROLE.DAT record for exactly one account.
/// </summary>
public sealed class StoredRoleSnapshot
{
    internal StoredRoleSnapshot(ulong gameSteamId, GameRole? role)
    {
        GameSteamId = gameSteamId;
        StoredRole = role;
        // Stamped when the snapshot object is created, which happens after the store has been
        // rechecked.
        ObservedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The Sons game SteamID64 whose local role record was read.
    /// </summary>
    public ulong GameSteamId { get; }

    /// <summary>
    /// The explicit role record stored for this account. Null means no exact record.
    /// </summary>
    public GameRole? StoredRole { get; }
    /// <summary>
    /// False means no exact record is stored for the account; it does not mean that the read
    /// failed.
    /// </summary>
    public bool HasRecord => StoredRole.HasValue;
    public DateTimeOffset ObservedAt { get; }
}

public sealed class StoredRoleChangeResult
{
    internal StoredRoleChangeResult(StoredRoleChangeStatus status, GameRole requestedRole,
        StoredRoleSnapshot? before, StoredRoleSnapshot? after)
    {
        Status = status;
        RequestedRole = requestedRole;
        Before = before;
        After = after;
    }

    public StoredRoleChangeStatus Status { get; }
    public GameRole RequestedRole { get; }
    public StoredRoleSnapshot? Before { get; }
    public StoredRoleSnapshot? After { get; }
    /// <summary>
    /// The excluded statuses are all returned before the native call is made, so true means the
    /// record may have been written.
    /// </summary>
    public bool MutationAttempted => Status is not StoredRoleChangeStatus.Unavailable
        and not StoredRoleChangeStatus.WrongThread
        and not StoredRoleChangeStatus.InvalidSteamId
        and not StoredRoleChangeStatus.NotServer
        and not StoredRoleChangeStatus.NotReady
        and not StoredRoleChangeStatus.RoleDataUnavailable
        and not StoredRoleChangeStatus.InvalidRole
        and not StoredRoleChangeStatus.PreconditionChanged
        and not StoredRoleChangeStatus.Unchanged
        and not StoredRoleChangeStatus.Failed;
}

public sealed class StoredRoleRemovalResult
{
    internal StoredRoleRemovalResult(StoredRoleRemovalStatus status,
        StoredRoleSnapshot? before, StoredRoleSnapshot? after)
    {
        Status = status;
        Before = before;
        After = after;
    }

    public StoredRoleRemovalStatus Status { get; }
    public StoredRoleSnapshot? Before { get; }
    public StoredRoleSnapshot? After { get; }
    /// <summary>
    /// Removal has no InvalidRole status; instead AlreadyMissing is excluded, since in that case no
    /// clear call is made.
    /// </summary>
    public bool MutationAttempted => Status is not StoredRoleRemovalStatus.Unavailable
        and not StoredRoleRemovalStatus.WrongThread
        and not StoredRoleRemovalStatus.InvalidSteamId
        and not StoredRoleRemovalStatus.NotServer
        and not StoredRoleRemovalStatus.NotReady
        and not StoredRoleRemovalStatus.RoleDataUnavailable
        and not StoredRoleRemovalStatus.PreconditionChanged
        and not StoredRoleRemovalStatus.AlreadyMissing
        and not StoredRoleRemovalStatus.Failed;
}
