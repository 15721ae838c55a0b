/*
 * Keeps a water sensor's carried-forward state as an immutable record. It also bundles a player's
 * water contact snapshot with the server frame, per-identity statuses and unresolved continuation
 * issues into an admission object that only this assembly can construct.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Numerics;

namespace Dortelio.Sons;

/// <summary>
/// As a positional record, equality compares every listed value, so two continuations with
/// identical frames, flags, masks and transforms are equal.
/// </summary>
public sealed record WaterSensorContinuation(int SourceFrame, int CacheFrame, int CaveFrame, int CaveInterval, int StayInterval, float StayOffset, bool InWater, bool InOcean, bool InCave, bool AutoUpdate, bool RefreshOnTrigger, int OceanMode, int WaterMask, int BlockerMask, int CombinedMask, float ObjectWidth, float WaterHeight, float WaterDepth, float VolumeLevel, float OceanSeaLevel, Vector3 Normal, Vector3 SurfaceVelocity, Vector3 LastManualPosition, Vector3 SensorPosition, Quaternion SensorRotation, Vector3 SensorScale, bool HasBody, Vector3 BodyPosition, Quaternion BodyRotation, bool HasCaveOverride, bool HasHeightHelper, bool HasFlowHelper, bool RunnerRegistered);

public sealed class PlayerWaterContactAdmission
{
    public PlayerWaterContactSnapshot Snapshot { get; }

    public int ServerFrame { get; }

    public IReadOnlyList<WaterContactIdentityStatus> Identities { get; }

    public WaterContactContinuationIssues Unresolved { get; }

    internal PlayerWaterContactAdmission(PlayerWaterContactSnapshot snapshot, int frame, WaterContactIdentityStatus[] identities, WaterContactContinuationIssues issues)
    {
        Snapshot = snapshot;
        ServerFrame = frame;
        // Array.AsReadOnly wraps the array rather than copying it, so later writes to the caller's
        // array still show through Identities.
        Identities = Array.AsReadOnly(identities);
        Unresolved = issues;
    }
}
