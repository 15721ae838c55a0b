/*
 * Bundles fourteen float readings and twelve flags into one immutable value that can be passed,
 * copied and compared as a whole.
 */
namespace Dortelio.Sons
{
    /// <summary>
    /// Record-struct equality compares all fields by value, and a changed copy needs a with
    /// expression because the positional properties are init-only.
    /// </summary>
    public readonly record struct PlayerCarrierObservations(
        float CurrentSpeed,
        float ClampInput,
        float OverrideClampInput,
        float GroundStableForce,
        float ExtremeAngleStart,
        float ExtremeAngleMaximum,
        float TerrainExtremeAngleStart,
        float TerrainExtremeAngleMaximum,
        float OverallSpeed,
        float WalkToRunThreshold,
        float RunCostPerSecond,
        float TimeToRecoverFromRun,
        float RecoveryRemaining,
        float StaminaMinimumToRun,
        bool CanJump,
        bool AllowJump,
        bool CanRun,
        bool Locked,
        bool MovementLocked,
        bool JumpInputBlocked,
        bool OnSlipperySlope,
        bool DisableGravity,
        bool ForceStopRun,
        bool DoingClampInput,
        bool IsJumping,
        bool TerrainColliderContact
    );
}
