/*
 * Movement enums covering correction status, mode-transition decisions, motion and button flags,
 * movement mode, read statuses and sled phases. The two flag enums are uint-backed bit sets with
 * None as 0.
 */
using System;

namespace Dortelio.Sons;

public enum PlayerCorrectionStatus
{
    Prepared,
    Unavailable,
    WrongThread,
    InvalidState,
    StaleState,
    HistoryUnavailable,
    CorrectionPending,
    ResynchronizationRequired
}

public enum PlayerModeTransitionDecision : byte
{
    None,
    Approved,
    Rejected
}

/// <summary>
/// Flags combine by bits; for example, Swimming | Underwater is 12, and all four flags together
/// give 15.
/// </summary>
[Flags]
public enum PlayerMotionFlags : uint
{
    None = 0,
    Grounded = 1,
    Crouched = 2,
    Swimming = 4,
    Underwater = 8
}

/// <summary>
/// Sprint | Jump gives 5, and all six buttons together give 63.
/// </summary>
[Flags]
public enum PlayerMoveButtons : uint
{
    None = 0,
    Sprint = 1,
    Crouch = 2,
    Jump = 4,
    Use = 8,
    Primary = 16,
    Secondary = 32
}

public enum PlayerMovementMode : byte
{
    Ground,
    Swim,
    Sled
}

/// <summary>
/// Unavailable is 0, so a default read status is Unavailable rather than Success.
/// </summary>
public enum PlayerMovementReadStatus
{
    Unavailable,
    Success,
    WrongThread,
    NotServer,
    WorldUnavailable,
    BindingChanged,
    PlayerStateUnavailable,
    ContextChanged,
    NonFiniteValues,
    Failed
}

/// <summary>
/// Unavailable is 0 here too, making it the default.
/// </summary>
public enum PlayerPoseReadStatus
{
    Unavailable,
    Success,
    WrongThread,
    NotServer,
    WorldUnavailable,
    BindingChanged,
    EntityUnavailable,
    ContextChanged,
    NonFiniteValues,
    Failed
}

public enum PlayerSledPhase : byte
{
    Entering,
    Riding,
    Exiting,
    Exited
}
