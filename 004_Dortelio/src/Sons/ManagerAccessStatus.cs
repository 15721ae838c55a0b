/*
 * Outcome of looking up a manager, from world and root down to component.
 */
namespace Dortelio.Sons;

public enum ManagerAccessStatus
{
    Ready,
    Unavailable,
    WrongThread,
    WorldUnavailable,
    RootUnavailable,
    InvalidPath,
    ManagerNotFound,
    ComponentNotFound,
    Failed
}
