/*
 * Outcomes of projecting ammunition state. Unavailable comes first, so it is value 0 and the
 * default.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatAmmoProjectionStatus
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
