/*
 * Installation states of the world locator hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum WorldLocatorHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
