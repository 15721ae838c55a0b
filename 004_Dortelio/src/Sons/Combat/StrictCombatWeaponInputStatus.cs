/*
 * Weapon input states, numbered by declaration order. Unavailable is the default.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatWeaponInputStatus
{
    Unavailable,
    Ready,
    Buffered,
    Queued,
    Busy,
    Expired,
    ContextChanged,
    WrongThread,
    BarrierRequired,
    Rejected,
}
