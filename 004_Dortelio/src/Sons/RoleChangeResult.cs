/*
 * Holds the outcome of a role change together with identity snapshots taken before and after it.
 * MutationAttempted counts only Updated and UpdateUncertain, unlike the stored-role results, which
 * exclude the statuses that stop before any change.
 */
using Endnight.Types;
using Sons.Multiplayer;
using Sons.Save;

namespace Dortelio.Sons;

public sealed class RoleChangeResult
{
    internal RoleChangeResult(RoleChangeStatus status, GameRole requestedRole,
        ServerIdentitySnapshot? before, ServerIdentitySnapshot? after)
    {
        Status = status;
        RequestedRole = requestedRole;
        Before = before;
        After = after;
    }

    public RoleChangeStatus Status { get; }
    public GameRole RequestedRole { get; }
    public ServerIdentitySnapshot? Before { get; }
    public ServerIdentitySnapshot? After { get; }
    public bool MutationAttempted => Status is RoleChangeStatus.Updated or RoleChangeStatus.UpdateUncertain;
}
