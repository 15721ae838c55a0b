/*
 * Internal message codes for player life, plus public phases, states, source actions, and revive,
 * spawn and damage results. Each byte-backed message enum numbers from 1, so 0 never matches a
 * code.
 */
namespace Dortelio.Sons;

internal enum PlayerLifeBoundaryResult
{
    Pending,
    Settled,
    Faulted
}

internal enum PlayerLifeBurnCause : byte
{
    Expired = 1,
    DeathPrompt
}

internal enum PlayerLifeBurnMessage : byte
{
    Commit = 1,
    Acknowledgement
}

internal enum PlayerLifeDropMessage : byte
{
    /// <summary>
    /// Numbering starts at 3, giving Prepare 3 through Released 8. These codes stay clear of the 1
    /// and 2 used by Commit/Acknowledgement and Command/Acknowledgement.
    /// </summary>
    Prepare = 3,
    Prepared,
    Execute,
    Settled,
    Release,
    Released
}

internal enum PlayerLifeMessage : byte
{
    Command = 1,
    Acknowledgement
}

public enum PlayerLifePhase
{
    Alive,
    Downed,
    Reviving,
    Dead
}

public enum PlayerLifeSourceAction
{
    None,
    StartDeath,
    ResetFromHeal,
    Respawn
}

public enum PlayerLifeState
{
    Alive,
    Dying,
    Dead
}

/// <summary>
/// Queued is 0, so a default revive status reads as Queued, not as a failure.
/// </summary>
public enum PlayerReviveStatus
{
    Queued,
    Unavailable,
    WrongThread,
    NotServer,
    SessionUnavailable,
    PlayerUnavailable,
    PlayerStateUnavailable,
    NotDying,
    Failed,
    SendUncertain
}

/// <summary>
/// Queued is 0 here as well; the failures follow it.
/// </summary>
public enum PlayerSpawnStatus
{
    Queued,
    Unavailable,
    WrongThread,
    NotServer,
    InvalidPosition,
    InvalidRotation,
    SessionUnavailable,
    PlayerUnavailable,
    RaceUnavailable,
    Failed,
    SendUncertain
}

public enum PlayerStatDamageResult
{
    Applied,
    HitDetectionImmune
}
