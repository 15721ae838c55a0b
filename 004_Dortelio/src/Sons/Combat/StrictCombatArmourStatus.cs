/*
 * Four status enums report armour outcomes: the armour operation itself, binding, projection and
 * reads. None of them sets explicit values, so each member's number is its position in the
 * declaration. Inserting a member in the middle renumbers every member after it.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatArmourStatus
{
    /// <summary>
    /// Success is value 0, so default(StrictCombatArmourStatus), including any field never
    /// assigned, reads as Success.
    /// </summary>
    Success,
    Unavailable,
    WrongThread,
    AlreadyInWorld,
    StaleObservation,
    LifeBarrierRequired,
    NativeHistoryIncomplete,
    AlreadyOwned,
    CapacityReached,
    Busy,
    Failed,
    RespawnRequired,
    Unprovisioned,
    LimitReached,
    Retired,
}

public enum StrictCombatArmourBindingStatus
{
    Success,
    Unavailable,
    WrongThread,
    StateUnavailable,
    Unprovisioned,
    LifeChanged,
    StaleObservation,
    NativeStateUnavailable,
    LayoutMismatch,
    ResourceMismatch,
    AlreadyBroken,
    Retired,
    LimitReached,
    Failed,
}

/// <summary>
/// Unlike the other three armour enums, whose first member is Success, this one puts Unavailable
/// first, so its default is Unavailable.
/// </summary>
public enum StrictCombatArmourProjectionStatus
{
    Unavailable,
    Applied,
    AlreadyCurrent,
    WrongThread,
    BarrierRequired,
    LifeChanged,
    StateUnavailable,
    NativeStateUnavailable,
    Busy,
    MutationUncertain,
    LimitReached,
}

public enum StrictCombatArmourReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    Retired,
    StateUnavailable,
    NativeUnavailable,
    InvalidState,
    LimitReached,
    StaleSnapshot,
    AttachmentChanged,
    IdentityUnavailable,
    Failed,
}
