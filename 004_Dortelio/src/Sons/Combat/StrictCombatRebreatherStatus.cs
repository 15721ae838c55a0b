/*
 * Outcomes of rebreather operations. Success is value 0 and the default.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatRebreatherStatus
{
    Success,
    Unavailable,
    WrongThread,
    AlreadyInWorld,
    NativeActionObserved,
    UnsupportedContext,
    AlreadyOwned,
    CapacityReached,
    Failed,
}
