/*
 * Shot presentation outcomes. Unavailable is first and so is the default value.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatShotPresentationStatus
{
    Unavailable,
    NoShot,
    Presented,
    Expired,
    ContextChanged,
    UnsupportedContext,
    MutationUncertain,
    Busy,
    WrongThread,
}
