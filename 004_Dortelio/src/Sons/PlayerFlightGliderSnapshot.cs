using System;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>Glider pose, velocity, and explicit dynamics carried by one flight snapshot.</summary>
public readonly record struct PlayerFlightGliderSnapshot(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    PlayerClientMovement.NativeModeKey Key,
    PlayerFlightGliderState Dynamics,
    Vector3 GuidePosition,
    Quaternion GuideRotation,
    Vector3 Velocity,
    Vector3 AngularVelocity,
    Vector3 RiderPosition,
    Quaternion RiderRotation,
    bool DropRequired,
    bool ExitRequired);

/// <summary>Explicit totally-ordered glider exit, not an inferred release edge.</summary>
public readonly record struct PlayerFlightGliderExit(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    PlayerClientMovement.NativeModeKey Key,
    uint ExitSequence,
    Vector3 Position,
    Quaternion Rotation,
    Vector3 Velocity,
    bool DropRequired);
