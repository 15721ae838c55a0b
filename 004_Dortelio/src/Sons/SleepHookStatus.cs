/*
 * Installation states of the sleep hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum SleepHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
