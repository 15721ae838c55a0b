/*
 * Immutable value holding speeds, gravity, velocity limits, jump settings, a fixed timestep and a
 * default mass.
 */
using UnityEngine;

namespace Dortelio.Sons;

public readonly record struct PlayerCarrierMotionProfile(
    float WalkSpeed,
    float RunSpeed,
    float CrouchSpeed,
    float StrafeSpeed,
    float BackwardSpeedMultiplier,
    float Gravity,
    float MaximumVelocityChange,
    float MaximumVelocity,
    float JumpHeight,
    float JumpMultiplier,
    float FixedDeltaTime,
    float DefaultMass)
{

}
