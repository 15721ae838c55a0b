/*
 * Holds one immutable snapshot of health, needs, buff, cached, cooking and modifier values,
 * compared by content like any record struct.
 */
namespace Dortelio.Sons;

/// <summary>
/// Changing a field needs a with-expression, which makes a new copy. Equality and hashing cover all
/// 21 positional values, 20 floats and the int recipe id.
/// </summary>
public readonly record struct ConsumptionVitals(
    float TargetHealth,
    float Sickness,
    float Stamina,
    float Hydration,
    float Fullness,
    float Rest,
    float HydrationBuff,
    float FullnessBuff,
    float RestBuff,
    float CachedHydration,
    float CachedFullness,
    float CachedRest,
    int CookingRecipeId,
    float CookingSeconds,
    float Stealth,
    float TreeChopBoost,
    float StrengthBoost,
    float Comfort,
    float WaterResistance,
    float ThermalRating,
    float SoundRangeDampFactor);
