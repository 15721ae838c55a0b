/*
 * Installation states of the vail-hit hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum VailHitHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
