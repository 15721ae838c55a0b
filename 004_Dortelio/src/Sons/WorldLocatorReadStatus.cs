/*
 * World locator read outcomes and the locator state values.
 */
namespace Dortelio.Sons;

public enum WorldLocatorReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    ManagerUnavailable,
    RegistryUnavailable,
    StateDataUnavailable,
    LocatorUnavailable,
    Failed
}

public enum WorldLocatorState
{
    /// <summary>
    /// None is set to -1, so default(WorldLocatorState) is Default (0) rather than None.
    /// </summary>
    None = -1,
    Default = 0,
    Cleared = 1,
    Damaged = 2,
    Destroyed = 3,
    Burning = 4
}
