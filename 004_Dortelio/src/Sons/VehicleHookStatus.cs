/*
 * Installation states of the vehicle hook, with NotAttempted as the default.
 */
namespace Dortelio.Sons;

public enum VehicleHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
