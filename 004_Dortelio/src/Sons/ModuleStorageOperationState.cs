/*
 * State of one module storage operation; Pending is 0 and the default.
 */
namespace Dortelio.Sons;

public enum ModuleStorageOperationState
{
    Pending,
    Completed,
    Refused,
    Unconfirmed
}
