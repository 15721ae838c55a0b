/*
 * Stored role read outcomes, with Success as value 0 and the default.
 */
namespace Dortelio.Sons;

public enum StoredRoleReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    InvalidSteamId,
    NotServer,
    NotReady,
    RoleDataUnavailable,
    Failed
}
