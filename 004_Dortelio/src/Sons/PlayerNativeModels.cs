/*
 * Immutable value records group ground movement tuning, stamina costs, stamina run conditions and
 * a stamina snapshot; they carry data only, with no validation or behavior.
 */
namespace Dortelio.Sons;

/// <summary>
/// The last three flags default to false, so callers may omit them; being a record struct, two
/// instances are equal when every field matches.
/// </summary>
public readonly record struct PlayerNativeGroundDynamics(
    float CurrentSpeed,
    float WalkSpeed,
    float RunSpeed,
    float CrouchSpeed,
    float BackwardSpeedMultiplier,
    float MaximumVelocityChange,
    float InputClamp,
    float MaximumVelocity,
    float Gravity,
    float JumpHeight,
    float JumpMultiplier,
    float GroundStickiness,
    float SlideStartAngle,
    float SlideEndAngle,
    bool CanJump,
    bool CanRun,
    float OverallSpeed,
    float WalkToRunThreshold,
    bool InputBlocked = false,
    bool OnSlipperySlope = false,
    bool DisableGravity = false);

/// <summary>
/// Both countdowns default to zero when omitted.
/// </summary>
public readonly record struct PlayerStaminaProfile(
    float RunCostPerSecond,
    float TimeToRecover,
    float RecoveryRemaining = 0f,
    float ExhaustionWaitRemaining = 0f);

/// <summary>
/// CanRun, OverallSpeed and WalkToRunThreshold share names and types with the ground dynamics
/// record.
/// </summary>
public readonly record struct PlayerStaminaConditions(
    bool CanRun,
    float OverallSpeed,
    float WalkToRunThreshold,
    float RecoveryMultiplier);

public readonly record struct PlayerStaminaState(
    float Stamina,
    float Vitality,
    bool Running,
    bool ForceStopRun,
    float RecoveryRemaining,
    float LastActionTime);
