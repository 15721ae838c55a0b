/*
 * Holds one immutable set of physics, contact and ground settings for a swimming player body.
 */
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// As a readonly record struct, its values compare field by field, and one value is changed through
/// a with-expression.
/// </summary>
public readonly record struct PlayerSwimBodyProfile(
    float Mass,
    float Drag,
    float AngularDrag,
    bool UseGravity,
    CollisionDetectionMode CollisionDetection,
    int SolverIterations,
    int SolverVelocityIterations,
    float MaximumDepenetrationVelocity,
    float MaximumLinearVelocity,
    float ContactOffset,
    PhysicMaterial Material,
    float ContactHeightOffset,
    float GroundAngleMaximumConstruction,
    int SmoothedLayerMask);
