/*
 * Groups one snapshot of a player's runtime state into a single positional record: nine stat
 * states, recovery rates and costs, cold and death flags, the dying state, and the buff and factor
 * values.
 */
#pragma warning disable CS0109, CS0108
namespace Dortelio.Sons;

/// <summary>
/// Positional record properties are init-only. Two snapshots are equal when every parameter is
/// equal, and a changed snapshot is made with a with-expression.
/// </summary>
public sealed record class PlayerAuthorityRuntimeState(
    PlayerAuthorityStatState Health,
    PlayerAuthorityStatState Sickness,
    PlayerAuthorityStatState Stamina,
    PlayerAuthorityStatState Vitality,
    PlayerAuthorityStatState Hydration,
    PlayerAuthorityStatState Fullness,
    PlayerAuthorityStatState Rested,
    PlayerAuthorityStatState Strength,
    PlayerAuthorityStatState Temperature,
    float JumpStaminaCost,
    float StaminaRecoveryRate,
    float StaminaActionAge,
    float ColdRecoveryNormal,
    float ColdRecoveryHard,
    float StatRecoveryNormal,
    float StatRecoveryHard,
    float TargetHealth,
    float MaximumVitalityLostWhenFreezing,
    float ColdFactor,
    bool Cold,
    bool Freezing,
    bool HasDied,
    bool Downed,
    int DyingState,
    bool Respawning,
    bool FinalDeath,
    float HydrationBuff,
    float FullnessBuff,
    float RestedBuff,
    float LastHydrationFactor,
    float LastFullnessFactor,
    float LastRestedFactor);
