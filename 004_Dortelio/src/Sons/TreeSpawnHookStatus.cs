/*
 * Installation states of the tree-spawn hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum TreeSpawnHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
