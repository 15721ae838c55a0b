/*
 * Immutable value records for a player's motion snapshot and a mode-transition handshake, in which
 * the acknowledgement wraps the approval and the approval wraps the original proposal.
 */
using System;
using System.Numerics;

namespace Dortelio.Sons;

public readonly record struct PlayerMotionState(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    uint Sequence,
    uint InputSequence,
    UnityEngine.Vector3 Position,
    UnityEngine.Quaternion Rotation,
    UnityEngine.Vector3 Velocity,
    PlayerMotionFlags Flags)
{
    /// <summary>
    /// Settable only through an object initializer, because it is not one of the positional
    /// parameters.
    /// </summary>
    public uint MovementTransitionSequence { get; init; }
};

public readonly record struct PlayerModeTransitionProposal(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    uint RequestSequence,
    PlayerClientMovement.NativeModeKey Expected,
    PlayerClientMovement.NativeModeKey Requested);

/// <summary>
/// Record equality also compares the nested proposal field by field.
/// </summary>
public readonly record struct PlayerModeTransitionApproval(
    PlayerModeTransitionProposal Proposal,
    PlayerModeTransitionDecision Decision);

public readonly record struct PlayerModeTransitionAck(
    PlayerModeTransitionApproval Approval);
