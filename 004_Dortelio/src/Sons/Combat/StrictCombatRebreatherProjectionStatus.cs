/*
 * Outcomes of projecting rebreather state. Unavailable is value 0 and the default.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatRebreatherProjectionStatus
{
    Unavailable,
    Applied,
    AlreadyCurrent,
    WrongThread,
    BarrierRequired,
    LifeChanged,
    UnsupportedContext,
    Busy,
    MutationUncertain,
    Failed,
}
