/*
 * Immutable value record carrying a climbing player's identity, step, anchor-relative pose,
 * velocity and animator state for a handoff.
 */
using System;
using UnityEngine;
using NativeMode = Dortelio.Sons.PlayerClientMovement.NativeModeKey;

namespace Dortelio.Sons;

/// <summary>
/// Being a record struct, two handoffs are equal only when all twelve fields match.
/// </summary>
public readonly record struct PlayerClimbHandoff(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    NativeMode Key,
    ulong Step,
    uint LastCommittedInput,
    Vector3 AnchorLocalPosition,
    Quaternion AnchorLocalRotation,
    Vector3 Velocity,
    int AnimationState,
    float NormalizedTime,
    float AnimatorSpeed);
