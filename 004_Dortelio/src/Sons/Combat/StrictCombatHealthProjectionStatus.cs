/*
 * Outcomes of projecting health state. Members number from 0 in order, so Unavailable is the
 * default.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatHealthProjectionStatus
{
    Unavailable,
    Applied,
    AlreadyCurrent,
    WrongThread,
    BarrierRequired,
    LifeChanged,
    NativeStateUnavailable,
    Busy,
    MutationUncertain,
    Failed,
}
