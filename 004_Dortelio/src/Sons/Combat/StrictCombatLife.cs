/*
 * Life-operation outcomes and a byte-backed life stage. The stage runs from Uninitialized (0)
 * through Alive, Downed and Dead (3).
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatLifeStatus
{
    Success,
    Unavailable,
    WrongThread,
    AlreadyInWorld,
    StaleObservation,
    NativeTransitionObserved,
    NativeStateUnavailable,
    AlreadyOwned,
    CapacityReached,
    Failed,
    NativeInitializationPending,
    Busy,
}

/// <summary>
/// Because Uninitialized is 0, a default stage is Uninitialized rather than Alive.
/// </summary>
public enum StrictCombatLifeStage : byte
{
    Uninitialized,
    Alive,
    Downed,
    Dead,
}
