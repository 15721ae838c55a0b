/*
 * Two value records: the climb settings a motor is checked against and applies each step, and the
 * receipt of one completed fixed step with its input commit and settled pose.
 */
using System;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// LocalBounds is in anchor-local space; InputDeadZone must be in [0, 1).
/// </summary>
public readonly record struct PlayerClimbMotorProfile(
    PlayerClientMovement.NativeMode Mode,
    PlayerClimbKind Kind,
    int NativeClimbType,
    int AnimationLayer,
    float ClimbSpeed,
    float InputDeadZone,
    Bounds LocalBounds,
    float MaximumRootMotionSpeed,
    bool ApplyRootRotation);

public readonly record struct PlayerClimbStepReceipt(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    PlayerClientMovement.NativeModeKey Key,
    ulong Step,
    double FixedTime,
    uint InputSequence,
    bool InputCommitted,
    bool CollisionLimited,
    Vector3 Position,
    Quaternion Rotation,
    Vector3 Velocity,
    Vector3 AnchorLocalPosition);
