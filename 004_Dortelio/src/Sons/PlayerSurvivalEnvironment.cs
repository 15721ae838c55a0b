namespace Dortelio.Sons
{
    /// <summary>
    /// Sleep state with its profile and rate revisions and the rest-gain multiplier.
    /// </summary>
    public readonly record struct PlayerSurvivalSleepState(
        ulong ProfileRevision,
        ulong RateRevision,
        bool IsAsleep,
        bool HasRestedOverride,
        float RestGainMultiplier);

    /// <summary>Environment values sampled for one frame.</summary>
    public readonly record struct PlayerSurvivalEnvironment(
        int Frame,
        float StatAmbientTemperature,
        float BodyAmbientTemperature,
        float ExternalWetness,
        bool InteriorSpaceWarmth,
        bool Snowing,
        bool Underwater,
        bool Swimming,
        bool InsideTemperatureVolume,
        float TemperatureVolumeTemperature,
        int HeldOnlyItemCount,
        bool InDeepCaves);

    /// <summary>
    /// Survival stat values for one revision, together with the sleep state.
    /// </summary>
    public readonly record struct PlayerSurvivalProgress(
        ulong Revision,
        int SourceFrame,
        float Health,
        float Hydration,
        float Fullness,
        float Rested,
        float Vitality,
        float BodyTemperature,
        float Wetness,
        bool Cold,
        bool Freezing,
        bool Burning,
        bool Smells,
        int ExpiredCookingRecipeId,
        float StatDamageDue,
        bool RequiresLifeTransition)
    {
        /// <summary>
        /// Declared outside the positional parameters, so Deconstruct omits it and it stays at its
        /// default unless set by an object initializer or a with expression; it still takes part in
        /// equality.
        /// </summary>
        public PlayerSurvivalSleepState Sleep { get; init; }
    }
}
