using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Value equality covers the positional fields and the three counters; counters left out of an
/// initializer stay zero, meaning not known.
/// </summary>
public readonly record struct PlayerMotionInput(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    uint Sequence,
    Vector2 Movement,
    float ViewPitch,
    float ViewYaw,
    PlayerMoveButtons MoveButtons,
    float DeltaTime)
{
    /// <summary>Monotonic source-local jump-button count. Zero means not known.</summary>
    public uint JumpSequence { get; init; }

    /// <summary>Monotonic source-local key-down count. Zero means not known.</summary>
    public uint RunPressSequence { get; init; }

    /// <summary>Monotonic forward/zero/backward transition count. Zero means not known.</summary>
    public uint MovementTransitionSequence { get; init; }
}
