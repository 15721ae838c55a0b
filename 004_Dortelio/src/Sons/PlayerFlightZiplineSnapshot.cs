/*
 * Two immutable record structs with value equality: one holds a zipline hook's pose, velocities,
 * rider-relative pose and flags, and the other holds an exit's pose, velocity and sequence number.
 */
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// RiderLocalPosition and RiderLocalRotation are kept apart from the hook's pose, and
/// OriginalInterpolation holds a Unity RigidbodyInterpolation mode.
/// </summary>
public readonly record struct PlayerFlightZiplineSnapshot(
    PlayerFlightZiplineIdentity Identity,
    Vector3 HookPosition,
    Quaternion HookRotation,
    Vector3 Velocity,
    Vector3 AngularVelocity,
    Vector3 RiderLocalPosition,
    Quaternion RiderLocalRotation,
    float ImpactDelayRemaining,
    RigidbodyInterpolation OriginalInterpolation,
    bool ReachedDestination,
    bool ExitRequired);

/// <summary>
/// Equality compares ExitSequence along with every other member.
/// </summary>
public readonly record struct PlayerFlightZiplineExit(
    PlayerFlightZiplineIdentity Identity,
    uint ExitSequence,
    Vector3 Position,
    Quaternion Rotation,
    Vector3 Velocity,
    bool ReachedDestination);
