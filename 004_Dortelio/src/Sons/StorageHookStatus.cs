/*
 * Installation states of the storage hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum StorageHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
