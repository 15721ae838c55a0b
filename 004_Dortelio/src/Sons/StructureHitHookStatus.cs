/*
 * Installation states of the structure-hit hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum StructureHitHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
