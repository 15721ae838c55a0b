using System.Numerics;

namespace Dortelio.Sons;

/// <summary>
/// World position and rotation of a vehicle.
/// </summary>
public readonly record struct VehicleNetworkPose(Vector3 Position, Quaternion Rotation);
