/*
 * Two breathing enums: one for projecting breathing state and one for the breathing operation
 * itself. Each numbers its members by declaration order.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatBreathingProjectionStatus
{
    Unavailable,
    Applied,
    AlreadyCurrent,
    WrongThread,
    BarrierRequired,
    UnsupportedContext,
    Busy,
    MutationUncertain,
    InjectionFailed,
}

/// <summary>
/// Success is first here and is therefore the default value, unlike the projection enum above,
/// which defaults to Unavailable.
/// </summary>
public enum StrictCombatBreathingStatus
{
    Success,
    Unavailable,
    WrongThread,
    AlreadyInWorld,
    NativeActionObserved,
    UnsupportedContext,
    AlreadyOwned,
    Failed,
    Busy,
}
