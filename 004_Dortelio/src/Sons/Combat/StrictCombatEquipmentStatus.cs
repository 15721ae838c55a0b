/*
 * A public equipment status and two internal enums, one for renderer readiness and one for
 * transfer outcomes. Code outside this assembly cannot see the two internal enums.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatEquipmentStatus
{
    Unavailable,
    Pending,
    Equipped,
    Cancelling,
    Returned,
    Busy,
    WrongThread,
    UnsupportedContext,
    MutationUncertain,
}

internal enum StrictCombatEquipmentRendererStatus
{
    Pending,
    Ready,
    Failed,
    ContextChanged,
}

/// <summary>
/// Internal, and Taken is 0, so a default transfer result reads as Taken.
/// </summary>
internal enum StrictCombatEquipmentTransferResult
{
    Taken,
    Returned,
    ContextChanged,
    Busy,
    MutationUncertain,
}
