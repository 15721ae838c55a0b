/*
 * Groups a body's position, motion, mass, collision and solver settings into one immutable value,
 * with System.Numerics vectors and quaternions for the spatial fields.
 */
using System.Numerics;

namespace Dortelio.Sons;

/// <summary>
/// As a sealed positional record, two instances are equal only when every parameter matches, and a
/// with-expression copies one with chosen values changed.
/// </summary>
public sealed record VehicleBodyValues(
    Vector3 Position,
    Quaternion Rotation,
    Vector3 Velocity,
    Vector3 AngularVelocity,
    float Mass,
    float Drag,
    float AngularDrag,
    bool UseGravity,
    bool IsKinematic,
    bool DetectCollisions,
    int Constraints,
    int CollisionDetectionMode,
    int Interpolation,
    bool AutomaticCenterOfMass,
    Vector3 CenterOfMass,
    bool AutomaticInertiaTensor,
    Vector3 InertiaTensor,
    Quaternion InertiaTensorRotation,
    float MaxDepenetrationVelocity,
    float SleepThreshold,
    float MaxAngularVelocity,
    float MaxLinearVelocity,
    int SolverIterations,
    int SolverVelocityIterations,
    int IncludeLayers,
    int ExcludeLayers,
    bool IsSleeping);
