/*
 * Installation states of the transport hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum TransportHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
