/*
 * Immutable records carry a saved vehicle's identity and placement, its storage slots and golf
 * cart wheel readings, with no logic beyond value equality.
 */
namespace Dortelio.Sons;

using System.Numerics;

/// <summary>
/// SavedCartPower is nullable, so a missing cart power stays distinct from zero.
/// </summary>
public sealed record VehicleSaveIdentity(
    string ObjectNameId,
    int ItemId,
    int State,
    bool RuntimeCreated,
    bool SaveActive,
    bool IgnorePosition,
    bool IgnoreRotation,
    Vector3 SavedPosition,
    Vector3 SavedRotation,
    float? SavedCartPower,
    bool HasOpaqueData);

/// <summary>
/// A storage slot as stored by the game.
/// </summary>
public readonly record struct VehicleStorageSlot(
    int ItemId,
    int Count,
    bool AreUnique,
    int TokenCapacity,
    bool HasOpaqueToken);

public readonly record struct GolfCartWheelValues(
    float FinalTorque,
    float Rpm,
    float AbsoluteRpm,
    float Traction,
    float AppliedTraction);
