/*
 * Status of reading the local player, and the index set of survival scalar slots.
 * LocalPlayerReadStatus names failures at the world, manager root, player and stat levels. It also
 * reports limit, context and state failures.
 */
namespace Dortelio.Sons;

public enum LocalPlayerReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    WorldUnavailable,
    ManagerRootUnavailable,
    PlayerUnavailable,
    StatsUnavailable,
    StatLimitExceeded,
    ContextChanged,
    InvalidState,
    Failed
}

/// <summary>
/// Survival scalar slots read from one native player-stat dictionary.
/// <c>Count</c> is the number of slots.
/// </summary>
public enum PlayerSurvivalScalar
{
    /// <summary>
    /// Members take 0, 1, 2 and so on, so StartingHealth is slot 0 and TemperatureFreezingThreshold
    /// is slot 77, which makes Count 78. An array of length Count can be indexed directly by any
    /// slot. Inserting a slot mid-list renumbers every later slot, and so moves any index stored
    /// elsewhere.
    /// </summary>
    StartingHealth,
    MaximumHealth,
    HealthRecoveryColdNormal,
    HealthRecoveryColdHard,
    HealthRecoveryStatNormal,
    HealthRecoveryStatHard,
    SicknessNotificationThreshold,
    HungerNotificationThreshold,
    RequiredBaseStrength,
    RequiredCurrentStrength,
    CurrentStrength,
    MeleeDamagePerStrengthLevel,
    TreeDamagePerStrengthLevel,
    StrengthFromLogs,
    StrengthFromStones,
    HydrationDrainBuffModifier,
    FullnessDrainBuffModifier,
    RestedDrainBuffModifier,
    StrengthBoostModifier,
    CookingSecondsRemaining,
    ComfortRating,
    HardConsumablePositiveMultiplier,
    HardConsumableNegativeMultiplier,
    HardStatsDamageMultiplier,
    StarvationDamagePerTick,
    DehydrationDamagePerTick,
    GameSecondsBetweenDamageTicks,
    GameSecondsUntilDamageTick,
    EnergyLostFromLogs,
    EnergyLostFromCold,
    EnergyLostFromFreezing,
    EnergyLostFromHunger,
    EnergyLostFromStarvation,
    EnergyLostFromThirst,
    EnergyLostFromDehydration,
    StealthRating,
    TreeCutDamageMultiplier,
    SoundRangeDampFactor,
    Flammable,
    DaySurvived,
    CurrentEnergyDrain,
    Tired,
    BurnSecondsRemaining,
    SkunkSprayAge,
    ExternalWetness,
    RequiredSnowDepth,
    ThermalRating,
    MaximumThermalBoost,
    BodyTemperature,
    BodyTemperatureChangeRate,
    ColdTemperature,
    FreezingTemperature,
    ShiverBlendSpeed,
    TemperatureVolumeBlendSpeed,
    WaterResistance,
    WaterSoakRate,
    SnowSoakRate,
    DryOffRate,
    MaximumWetnessTemperatureDrop,
    MaximumDryOffTemperature,
    WetnessThermalMultiplier,
    AmbientAirTemperature,
    HeatSourceTemperature,
    CurrentThermalBoost,
    CurrentWetnessTemperatureDrop,
    TemperatureVolumeTemperature,
    TemperatureBlendDelta,
    CurrentWetness,
    ShiverBlendDelta,
    WetThermalRating,
    SwimSpeed,
    SwimSpeedMultiplier,
    MaximumDiveVelocity,
    EdgeWaterJumpMultiplier,
    WaterJumpInterval,
    MaximumAnimationInputSpeed,
    OverallSpeedBlend,
    TemperatureFreezingThreshold,
    /// <summary>
    /// Count has to stay last. A slot added before it raises the count, while a slot placed after
    /// it would fall outside the counted range.
    /// </summary>
    Count,
}
