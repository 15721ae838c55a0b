/*
 * Immutable value holding shape size, standing and crouching dimensions, local pose, contact
 * offset and two flags.
 */
using UnityEngine;

namespace Dortelio.Sons;

public readonly record struct PlayerCarrierGeometryProfile(
    float Radius,
    float Height,
    Vector3 Center,
    float StandingHeight,
    Vector3 StandingCenter,
    float CrouchingHeight,
    float CrouchingCenterY,
    Vector3 LocalPosition,
    Quaternion LocalRotation,
    float ContactOffset,
    bool Enabled,
    bool IsTrigger)
{

}
