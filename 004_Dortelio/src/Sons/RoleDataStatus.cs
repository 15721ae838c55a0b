/*
 * Whether role data exists, and the result of a role change, which separates Updated from
 * Unchanged and ends with UpdateUncertain.
 */
namespace Dortelio.Sons;

public enum RoleDataStatus
{
    Unavailable,
    Missing,
    Present
}

public enum RoleChangeStatus
{
    Updated,
    Unchanged,
    Unavailable,
    WrongThread,
    NotServer,
    InvalidSnapshot,
    InvalidRole,
    SessionUnavailable,
    IdentityUnavailable,
    RoleDataUnavailable,
    PreconditionChanged,
    Failed,
    UpdateUncertain
}
