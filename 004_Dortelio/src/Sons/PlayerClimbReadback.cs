/*
 * Bundles one immutable snapshot of climb modes, physics and collider flags, animator state, rope
 * and crane transforms, pose and velocity, plus a sequence number.
 */
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// As a readonly record struct, two snapshots are equal when every field matches, and the Transform
/// fields match only when they refer to the same object.
/// </summary>
public readonly record struct PlayerClimbReadback(
    bool RopeActive,
    bool WallActive,
    bool CraneActive,
    bool OnRope,
    bool RootMotion,
    bool GravityLocked,
    bool Kinematic,
    bool DetectCollisions,
    bool PrimaryColliderEnabled,
    bool PrimaryColliderIsTrigger,
    bool AnimatorInTransition,
    Transform RopeRoot,
    Transform RopeBottom,
    Transform CraneTrigger,
    Vector3 Position,
    Quaternion Rotation,
    Vector3 Velocity,
    uint LastIssuedSequence,
    bool NativeCallUncertain);
