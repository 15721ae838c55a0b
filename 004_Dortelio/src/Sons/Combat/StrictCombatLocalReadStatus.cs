/*
 * Two local-player enums: one for presenting life state and one for read outcomes. Both number
 * their members implicitly by order.
 */
using UnityEngine;

namespace Dortelio.Sons.Combat;

public enum StrictCombatLocalLifeStatus
{
    Unavailable,
    Pending,
    Presented,
    AlreadyCurrent,
    WrongThread,
    BarrierRequired,
    LifeChanged,
    UnsupportedContext,
    RespawnRequired,
    Busy,
    MutationUncertain,
}

public enum StrictCombatLocalReadStatus
{
    /// <summary>
    /// Success is 0 and so the default. Every other member here names a way the read can fail to
    /// produce state.
    /// </summary>
    Success,
    Unavailable,
    WrongThread,
    Retired,
    StateUnavailable,
    PlayerUnavailable,
    ActorMismatch,
    AttachmentChanged,
    WorldChanged,
    InvalidState,
    Failed,
}
