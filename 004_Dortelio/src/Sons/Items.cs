/*
 * Status and category enums for item drops, grants, removals, equipment and quick-select slots,
 * ranged styles, registration and weapon types. ItemGrantStatus and ItemRemovalStatus list the
 * same outcomes in the same order, except that grants add InvalidAmount at 5. Their integers
 * therefore stop matching after InvalidItemId.
 */
using System;

namespace Dortelio.Sons;

public enum ItemDropCallOutcome
{
    Unavailable,
    Returned,
    Skipped,
    Faulted
}

public enum ItemDropResultReadStatus
{
    Available,
    Unavailable,
    Failed
}

public enum ItemEquipmentSlot
{
    RightHand,
    LeftHand,
    Chest,
    Feet,
    FullBody,
    Eyes
}

public enum ItemGrantStatus
{
    Queued,
    Unavailable,
    WrongThread,
    NotServer,
    InvalidItemId,
    InvalidAmount,
    SessionUnavailable,
    PlayerUnavailable,
    ItemUnavailable,
    Failed,
    SendUncertain
}

public enum ItemQuickSelectSlot
{
    Small,
    Medium,
    Large,
    GuideBook
}

/// <summary>
/// ItemRangedStyle has no zero member, so a default value names no style. Combined styles add up;
/// for example, Forward | Charged is 9.
/// </summary>
[Flags]
public enum ItemRangedStyle
{
    Forward = 1,
    Bell = 2,
    Instantaneous = 4,
    Charged = 8,
    Shoot = 16
}

public enum ItemRegistrationKind
{
    CustomItem,
    BaseItemClone
}

public enum ItemRemovalStatus
{
    Queued,
    Unavailable,
    WrongThread,
    NotServer,
    InvalidItemId,
    SessionUnavailable,
    PlayerUnavailable,
    ItemUnavailable,
    Failed,
    SendUncertain
}

public enum ItemWeaponType
{
    Melee,
    Thrown,
    AmmoBased,
    MeleeAndThrown
}
