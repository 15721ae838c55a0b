/*
 * Installation states of the world placement hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum WorldPlacementHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
