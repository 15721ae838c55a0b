/*
 * Installation states of the world object hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum WorldObjectHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
