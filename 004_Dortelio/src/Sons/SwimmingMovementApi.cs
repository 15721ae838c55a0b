/*
 * Immutable value types that bundle movement input, water-detection settings and swim and
 * water-jump parameters; as readonly record structs they compare by value and are copied whole
 * when passed.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Sprint is optional and defaults to false.
/// </summary>
public readonly record struct PlayerMovementModeInput(
    Vector2 Move,
    float LookPitchDegrees,
    bool Jump,
    bool Sprint = false);

public readonly record struct PlayerMovementModeSettings(
    int WaterLayerMask,
    int BlockerLayerMask,
    string RequiredWaterTag,
    OceanWaterMode OceanMode,
    float MinimumOceanSpatialLength,
    float WaterlineOffset,
    float SwimEnterOffset,
    float SwimExitOffset,
    float ForceDisableSwimmingAfter);

/// <summary>
/// WaterJump is a nullable nested record that defaults to null when no water-jump values are given.
/// </summary>
public readonly record struct PlayerSwimDynamics(
    float CurrentSpeed,
    float SwimSpeed,
    float SwimSpeedMultiplier,
    float MaximumVelocityChange,
    float EffectiveInputClamp,
    float DefaultMass,
    float MaximumVelocity,
    float MaximumDiveVelocity,
    bool SwimmingJumpTimerRunning,
    bool RunningAllowed = false,
    PlayerSwimJumpDynamics? WaterJump = null);

/// <summary>
/// OnSlipperySlope defaults to false when omitted.
/// </summary>
public readonly record struct PlayerSwimJumpDynamics(
    float JumpHeight,
    float Gravity,
    float EdgeMultiplier,
    float TimerInterval,
    float JumpMultiplier,
    bool IsJumping,
    bool BlockWaterJump,
    bool OnSlipperySlope = false);
