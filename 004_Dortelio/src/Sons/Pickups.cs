/*
 * Pickup kind and pickup read status; the status starts at Unavailable, so that is its default.
 */
namespace Dortelio.Sons;

public enum PickupKind
{
    Ordinary,
    Derived
}

public enum PickupReadStatus
{
    Unavailable,
    Success,
    WrongThread,
    NotServer,
    EntityUnavailable,
    NotAttached,
    NotServerOwned,
    PickupUnavailable,
    AmbiguousHierarchy,
    ContextChanged,
    Failed
}
