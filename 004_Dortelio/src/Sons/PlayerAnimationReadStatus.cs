/*
 * Result of reading a player's animation state; Unavailable is 0 and so is the default.
 */
namespace Dortelio.Sons;

public enum PlayerAnimationReadStatus
{
    Unavailable,
    Success,
    Truncated,
    WrongThread,
    NotServer,
    WorldUnavailable,
    BindingChanged,
    PlayerStateUnavailable,
    EquipmentUnavailable,
    ContextChanged,
    NonFiniteValues,
    Failed,
}
