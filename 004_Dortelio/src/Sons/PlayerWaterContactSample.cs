/*
 * Immutable value record holding one frame's water-contact readings for an actor keyed by a
 * network id.
 */
using System.Numerics;

namespace Dortelio.Sons;

/// <summary>
/// Record struct equality compares every field, including both Vector3 values component by
/// component.
/// </summary>
public readonly record struct PlayerWaterContactSample(
    int Frame,
    ulong ActorNetworkId,
    bool InWater,
    bool HasWaterSurface,
    bool InOcean,
    bool InCave,
    float Height,
    float Depth,
    float VolumeLevel,
    Vector3 Normal,
    Vector3 SurfaceVelocity);
