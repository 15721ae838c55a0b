/*
 * Immutable value holders describe one vehicle's captured state. VehicleValues carries identity,
 * save, pose, reference and blocker data, and nests a GolfCartValues and a LogSledValues; the golf
 * cart's detailed drive state sits in a GolfCartDriveValues record. The class constructors are
 * internal, so only code in this assembly builds them, and every array argument is exposed through
 * a read-only wrapper. Two small records report a save handoff outcome and pair an original
 * occupant entity with its replacement.
 */
using System;
using System.Collections.Generic;

namespace Dortelio.Sons;

/// <summary>
/// As a positional record, two drive snapshots compare equal when every field is equal, with the
/// four wheel values compared through their own Equals.
/// </summary>
public sealed record GolfCartDriveValues(
    float CurrentPower,
    bool BoostInput,
    bool HandBrakeInput,
    float Acceleration,
    float AccelerationGoal,
    float AccelerationVelocity,
    float EngineLoad,
    float SmoothedEngineLoad,
    float BrakeTorque,
    float BrakingFactor,
    float MaxWheelRpm,
    float SteeringAngle,
    float Steering,
    float SteeringGoal,
    float SteeringVelocity,
    System.Numerics.Vector3 BodyVelocity,
    System.Numerics.Vector3 PreviousBodyVelocity,
    float BodyVelocitySquared,
    GolfCartWheelValues FrontLeft,
    GolfCartWheelValues FrontRight,
    GolfCartWheelValues BackLeft,
    GolfCartWheelValues BackRight);

public sealed class VehicleValues
{
    internal VehicleValues(
        ulong id, int prefab, int serializer, VehicleBodyValues body,
        VehicleSaveIdentity save, int? structureSaveId, VehicleNetworkPose[] poses,
        VehicleReference[] references, VehiclePreservationBlockers blockers,
        GolfCartValues cart, LogSledValues sled)
    {
        NetworkId = id;
        PrefabId = prefab;
        StateTypeId = serializer;
        Body = body;
        WorldItemSave = save;
        StructureSaveId = structureSaveId;
        // Array.AsReadOnly wraps the caller's array instead of copying it, so later writes to that
        // array show through NetworkPoses and References. A null array throws
        // ArgumentNullException here.
        NetworkPoses = Array.AsReadOnly(poses);
        References = Array.AsReadOnly(references);
        Blockers = blockers;
        GolfCart = cart;
        LogSled = sled;
    }

    public ulong NetworkId { get; }
    public int PrefabId { get; }
    public int StateTypeId { get; }
    public VehicleBodyValues Body { get; }
    public VehicleSaveIdentity WorldItemSave { get; }
    public int? StructureSaveId { get; }
    public IReadOnlyList<VehicleNetworkPose> NetworkPoses { get; }
    public IReadOnlyList<VehicleReference> References { get; }
    public VehiclePreservationBlockers Blockers { get; }
    /// <summary>
    /// Migration is allowed only when Blockers is exactly None, and any other value makes this
    /// false.
    /// </summary>
    public bool CanMigrate => Blockers == VehiclePreservationBlockers.None;
    public GolfCartValues GolfCart { get; }
    public LogSledValues LogSled { get; }
}

public sealed class GolfCartValues
{
    internal GolfCartValues(
        System.Numerics.Vector3 velocity, float steering, float power,
        float[] rpms, float[] audio,
        GolfCartDriveValues drive)
    {
        Velocity = velocity;
        SteeringWheelRotation = steering;
        Power = power;
        WheelRpms = Array.AsReadOnly(rpms);
        AudioParameters = Array.AsReadOnly(audio);
        Drive = drive;
    }

    public System.Numerics.Vector3 Velocity { get; }
    public float SteeringWheelRotation { get; }
    public float Power { get; }
    public IReadOnlyList<float> WheelRpms { get; }
    public IReadOnlyList<float> AudioParameters { get; }
    public GolfCartDriveValues Drive { get; }
}

public sealed class LogSledValues
{
    internal LogSledValues(
        bool gold, int connectors, bool active,
        System.Numerics.Vector3[] vectors, VehicleStorageSlot[] slots, int[] availability)
    {
        GoldPlated = gold;
        ElectricityConnectorNum = connectors;
        IsActiveState = active;
        // As with the vehicle lists, these views share storage with the arrays passed in, so the
        // caller should not reuse those arrays.
        VectorBuffer = Array.AsReadOnly(vectors);
        StorageSlots = Array.AsReadOnly(slots);
        SlotAvailability = Array.AsReadOnly(availability);
    }

    public bool GoldPlated { get; }
    public int ElectricityConnectorNum { get; }
    public bool IsActiveState { get; }
    public IReadOnlyList<System.Numerics.Vector3> VectorBuffer { get; }
    public IReadOnlyList<VehicleStorageSlot> StorageSlots { get; }
    public IReadOnlyList<int> SlotAvailability { get; }
}

/// <summary>
/// MutationAttempted and Confirmed are separate flags, so a result can record a change that was
/// attempted but not confirmed.
/// </summary>
public sealed record VehicleSaveHandoffResult(
    bool MutationAttempted,
    bool Confirmed,
    VehicleSaveHandoffStage Stage,
    string Detail);

/// <summary>
/// Either entity may be null, so callers check each side before use.
/// </summary>
public sealed record VehicleOccupantReplacement(
    BoltEntity? Original,
    BoltEntity? Replacement);
