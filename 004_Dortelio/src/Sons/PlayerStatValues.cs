/*
 * Captures a player's vital stats, their bounds, consumption numbers and status flags from
 * PlayerStats into an immutable value, moves it through a fixed 200-byte little-endian layout, and
 * writes it back onto a PlayerStats. Capture reads the live object, Write and Read carry the
 * snapshot as bytes, and TryApply or TryApplyLifeNumbers assign the numbers and then capture again
 * to confirm that the object now equals the snapshot. Flags pack boolean states in the low byte
 * and the dying state in bits 16 to 23. The life part of Flags is compared but never assigned by
 * this code.
 */
using System;

namespace Dortelio.Sons;

/// <summary>Exact canonical Age 3 stat/projection transport.</summary>
internal readonly record struct PlayerStatValues : IEquatable<PlayerStatValues>
{
    /// <summary>
    /// Layout: 84 bytes of intake numbers, then 28 floats of 4 bytes each (112 bytes, ending at
    /// offset 196), then a 4-byte flags word, so 84 + 112 + 4 = 200.
    /// </summary>
    internal const int WireLength = 200;
    /// <summary>
    /// Bits 0 to 3 are environmental states that TryApplyNumbers writes back; bits 4 to 7 are life
    /// states that it only compares.
    /// </summary>
    internal const uint Cold = 1u << 0;
    internal const uint Freezing = 1u << 1;
    internal const uint Burning = 1u << 2;
    internal const uint InteriorWarmth = 1u << 3;
    internal const uint HasDied = 1u << 4;
    internal const uint Downed = 1u << 5;
    internal const uint Respawning = 1u << 6;
    internal const uint FinalDeath = 1u << 7;
    /// <summary>
    /// Life covers the four life bits plus the whole byte at bits 16 to 23, which holds the dying
    /// state.
    /// </summary>
    internal const uint LifeMask = HasDied | Downed | Respawning |
                                   FinalDeath | (0xFFu << 16);
    /// <summary>
    /// Any bit outside this mask, meaning bits 8 to 15 or 24 to 31, makes IsValid false.
    /// </summary>
    private const uint AllowedFlags = Cold | Freezing | Burning |
                                      InteriorWarmth | LifeMask;

    public PlayerStatValues(
        ConsumptionNumbers Intake,
        float Health,
        float Vitality,
        float Strength,
        float Temperature,
        PlayerStatBounds HealthBounds,
        PlayerStatBounds SicknessBounds,
        PlayerStatBounds StaminaBounds,
        PlayerStatBounds VitalityBounds,
        PlayerStatBounds HydrationBounds,
        PlayerStatBounds FullnessBounds,
        PlayerStatBounds RestBounds,
        PlayerStatBounds StrengthBounds,
        PlayerStatBounds TemperatureBounds,
        float VitalityBase,
        float TemperatureBase,
        float BodyTemperature,
        float Wetness,
        float ColdFactor,
        float ShiverBlend,
        uint Flags)
    {
        this.Intake = Intake;
        this.Health = Health;
        this.Vitality = Vitality;
        this.Strength = Strength;
        this.Temperature = Temperature;
        this.HealthBounds = HealthBounds;
        this.SicknessBounds = SicknessBounds;
        this.StaminaBounds = StaminaBounds;
        this.VitalityBounds = VitalityBounds;
        this.HydrationBounds = HydrationBounds;
        this.FullnessBounds = FullnessBounds;
        this.RestBounds = RestBounds;
        this.StrengthBounds = StrengthBounds;
        this.TemperatureBounds = TemperatureBounds;
        this.VitalityBase = VitalityBase;
        this.TemperatureBase = TemperatureBase;
        this.BodyTemperature = BodyTemperature;
        this.Wetness = Wetness;
        this.ColdFactor = ColdFactor;
        this.ShiverBlend = ShiverBlend;
        this.Flags = Flags;
    }

    public ConsumptionNumbers Intake { get; init; }
    public float Health { get; init; }
    public float Vitality { get; init; }
    public float Strength { get; init; }
    public float Temperature { get; init; }
    public PlayerStatBounds HealthBounds { get; init; }
    public PlayerStatBounds SicknessBounds { get; init; }
    public PlayerStatBounds StaminaBounds { get; init; }
    public PlayerStatBounds VitalityBounds { get; init; }
    public PlayerStatBounds HydrationBounds { get; init; }
    public PlayerStatBounds FullnessBounds { get; init; }
    public PlayerStatBounds RestBounds { get; init; }
    public PlayerStatBounds StrengthBounds { get; init; }
    public PlayerStatBounds TemperatureBounds { get; init; }
    public float VitalityBase { get; init; }
    public float TemperatureBase { get; init; }
    public float BodyTemperature { get; init; }
    public float Wetness { get; init; }
    public float ColdFactor { get; init; }
    public float ShiverBlend { get; init; }
    public uint Flags { get; init; }
    /// <summary>
    /// Keeps only the life-state bits, so two snapshots can be compared for life state while
    /// temperature flags differ.
    /// </summary>
    internal uint Life => Flags & LifeMask;

    /// <summary>
    /// Requires every bound pair to be valid and to contain its current value, the three blend-like
    /// values to be finite and within 0 to 1, the target health to lie between 0 and the health
    /// maximum, no stray flag bits, and a dying-state byte that is a defined enum member.
    /// </summary>
    internal bool IsValid =>
        Intake.IsFinite &&
        HealthBounds.IsValid &&
        SicknessBounds.IsValid &&
        StaminaBounds.IsValid &&
        VitalityBounds.IsValid &&
        HydrationBounds.IsValid &&
        FullnessBounds.IsValid &&
        RestBounds.IsValid &&
        StrengthBounds.IsValid &&
        TemperatureBounds.IsValid &&
        HealthBounds.Contains(Health) &&
        SicknessBounds.Contains(Intake.Sickness) &&
        StaminaBounds.Contains(Intake.Stamina) &&
        VitalityBounds.Contains(Vitality) &&
        HydrationBounds.Contains(Intake.Hydration) &&
        FullnessBounds.Contains(Intake.Fullness) &&
        RestBounds.Contains(Intake.Rest) &&
        StrengthBounds.Contains(Strength) &&
        TemperatureBounds.Contains(Temperature) &&
        float.IsFinite(VitalityBase) &&
        float.IsFinite(TemperatureBase) &&
        float.IsFinite(BodyTemperature) &&
        float.IsFinite(Wetness) && Wetness is >= 0f and <= 1f &&
        float.IsFinite(ColdFactor) &&
        ColdFactor is >= 0f and <= 1f &&
        float.IsFinite(ShiverBlend) &&
        ShiverBlend is >= 0f and <= 1f &&
        Intake.TargetHealth >= 0f &&
        Intake.TargetHealth <= HealthBounds.Maximum &&
        (Flags & ~AllowedFlags) == 0 &&
        Enum.IsDefined(
            (PlayerStats.DyingState)unchecked((int)((Flags >> 16) & 0xFFu)));

    /// <summary>
    /// Builds a snapshot from the live object; TryApplyNumbers calls it both before and after
    /// writing, so any field it reads must also be written there or be compared as life state.
    /// </summary>
    internal static PlayerStatValues Capture(PlayerStats stats)
    {
        var vitals = stats._vitals;
        // Each boolean sets its own bit; the dying state is shifted into bit 16 upward, so a state
        // value of 2 contributes 0x20000.
        uint flags = (vitals._isCold ? Cold : 0u) |
                     (stats._IsFreezing_k__BackingField ? Freezing : 0u) |
                     (stats._isOnFire ? Burning : 0u) |
                     (vitals._temperature._interiorSpaceWarmth
                         ? InteriorWarmth
                         : 0u) |
                     (vitals._hasDied ? HasDied : 0u) |
                     (stats._playerIsDowned ? Downed : 0u) |
                     (stats._respawning ? Respawning : 0u) |
                     (stats._doFinalDeath ? FinalDeath : 0u) |
                     (((uint)(int)stats._dyingState) << 16);
        return new PlayerStatValues(
            InventoryConsumption.ReadProjectionNumbers(stats),
            vitals._health._currentValue,
            vitals._vitality._currentValue,
            vitals._strength._currentValue,
            vitals._temperature._currentValue,
            PlayerStatBounds.Read(vitals._health),
            PlayerStatBounds.Read(vitals._sickness),
            PlayerStatBounds.Read(vitals._stamina),
            PlayerStatBounds.Read(vitals._vitality),
            PlayerStatBounds.Read(vitals._hydration),
            PlayerStatBounds.Read(vitals._fullness),
            PlayerStatBounds.Read(vitals._rested),
            PlayerStatBounds.Read(vitals._strength),
            PlayerStatBounds.Read(vitals._temperature),
            vitals._vitality._baseValue,
            vitals._temperature._baseValue,
            stats._bodyTemperature,
            stats._currentWetness,
            vitals._coldFactor,
            stats._shiverAnimBlendDelta,
            flags);
    }

    /// <summary>
    /// Captures the live object and compares only life bits, so a snapshot taken in one life state
    /// is refused for an object that has since died, been downed or started respawning.
    /// </summary>
    internal bool LifeMatches(PlayerStats stats)
    {
        var current = Capture(stats);
        // A snapshot with zero or negative health is accepted only if its own flags record death,
        // downing or final death. For example, Health 0 with only Cold set returns false.
        return Life == current.Life && (Health > 0f || (Flags & (HasDied | Downed | FinalDeath)) != 0);
    }

    /// <summary>
    /// Because this path never assigns life fields, the final equality check can pass only if life
    /// bits already match, which LifeMatches checks first.
    /// </summary>
    internal bool TryApply(PlayerStats stats) =>
        LifeMatches(stats) && TryApplyNumbers(stats, false);

    /// <summary>
    /// Skips LifeMatches, so numbers can be applied across a life-state difference; the life bits
    /// are then excluded from the equality check.
    /// </summary>
    internal bool TryApplyLifeNumbers(PlayerStats stats) =>
        TryApplyNumbers(stats, true);

    /// <summary>
    /// Returns true only when, after all writes, a fresh capture equals this snapshot; with
    /// retainLife the life bits are taken from this snapshot for the comparison.
    /// </summary>
    private bool TryApplyNumbers(PlayerStats stats, bool retainLife)
    {
        // Invalid snapshots and unresolvable recipe ids are refused before anything on the object
        // is changed.
        if (!IsValid || !InventoryConsumption.CanResolveProjectionRecipe(
                stats,
                Intake.CookingRecipeId))
        {
            return false;
        }

        // The life bits are recorded before any write so the retainLife path can confirm
        // afterwards that writing numbers left the object's life state unchanged.
        var before = Capture(stats);
        uint life = before.Life;
        var vitals = stats._vitals;
        // Bounds are written first; nothing is rolled back, so a false return after this point
        // leaves the new bounds in place.
        HealthBounds.Apply(vitals._health);
        SicknessBounds.Apply(vitals._sickness);
        StaminaBounds.Apply(vitals._stamina);
        VitalityBounds.Apply(vitals._vitality);
        HydrationBounds.Apply(vitals._hydration);
        FullnessBounds.Apply(vitals._fullness);
        RestBounds.Apply(vitals._rested);
        StrengthBounds.Apply(vitals._strength);
        TemperatureBounds.Apply(vitals._temperature);
        // A failure here also returns false with the bounds already assigned and the current
        // values not yet written.
        if (!InventoryConsumption.TryWriteProjectionNumbers(stats, Intake))
        {
            return false;
        }

        // Current and base values are assigned directly, after their bounds, and in no other way.
        vitals._health._currentValue = Health;
        vitals._vitality._currentValue = Vitality;
        vitals._strength._currentValue = Strength;
        vitals._temperature._currentValue = Temperature;
        vitals._vitality._baseValue = VitalityBase;
        vitals._temperature._baseValue = TemperatureBase;
        stats._bodyTemperature = BodyTemperature;
        stats._currentWetness = Wetness;
        vitals._coldFactor = ColdFactor;
        stats._shiverAnimBlendDelta = ShiverBlend;
        // Only the four environmental flags are written back; life flags and the dying state come
        // from the object as it is.
        vitals._isCold = (Flags & Cold) != 0;
        stats._IsFreezing_k__BackingField = (Flags & Freezing) != 0;
        stats._isOnFire = (Flags & Burning) != 0;
        vitals._temperature._interiorSpaceWarmth =
            (Flags & InteriorWarmth) != 0;
        // Capturing again catches any value the object does not hold exactly as written, because
        // record equality compares every field, intake and bounds included.
        var after = Capture(stats);
        // For the retainLife path, the life bits of the fresh capture are replaced by this
        // snapshot's, so only non-life fields must match.
        var compared = retainLife
            ? after with { Flags = (after.Flags & ~LifeMask) | Life }
            : after;
        // The second condition compares life bits before and after the writes and fails if the
        // writes changed the object's life state.
        return compared == this &&
            (!retainLife ||
                after.Life == life);
    }

    /// <summary>
    /// Serializes into exactly WireLength bytes and throws on any other length, including a longer
    /// buffer.
    /// </summary>
    internal void Write(Span<byte> bytes)
    {
        if (bytes.Length != WireLength)
        {
            throw new ArgumentException(
                "Exact stat payload required.",
                nameof(bytes));
        }
        // The float order below defines the wire format and must stay in step with Read: the value
        // at index i goes to offset 84 + 4i, so values[5], the health maximum, lands at offset
        // 104.
        Intake.Write(bytes[..84]);
        Span<float> values = stackalloc float[28];
        values[0] = Health;
        values[1] = Vitality;
        values[2] = Strength;
        values[3] = Temperature;
        values[4] = HealthBounds.Minimum;
        values[5] = HealthBounds.Maximum;
        values[6] = SicknessBounds.Minimum;
        values[7] = SicknessBounds.Maximum;
        values[8] = StaminaBounds.Minimum;
        values[9] = StaminaBounds.Maximum;
        values[10] = VitalityBounds.Minimum;
        values[11] = VitalityBounds.Maximum;
        values[12] = HydrationBounds.Minimum;
        values[13] = HydrationBounds.Maximum;
        values[14] = FullnessBounds.Minimum;
        values[15] = FullnessBounds.Maximum;
        values[16] = RestBounds.Minimum;
        values[17] = RestBounds.Maximum;
        values[18] = StrengthBounds.Minimum;
        values[19] = StrengthBounds.Maximum;
        values[20] = TemperatureBounds.Minimum;
        values[21] = TemperatureBounds.Maximum;
        values[22] = VitalityBase;
        values[23] = TemperatureBase;
        values[24] = BodyTemperature;
        values[25] = Wetness;
        values[26] = ColdFactor;
        values[27] = ShiverBlend;
        // Floats start right after the 84-byte intake block and advance 4 bytes each, ending at
        // offset 196.
        int index = 84;
        foreach (float value in values)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(
                bytes.Slice(index, 4),
                value);
            index += 4;
        }
        // Flags take the last four bytes, with the dying state in the third byte of the
        // little-endian word.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(
            bytes[196..200],
            Flags);
    }

    /// <summary>
    /// Decodes the Write layout without range checks; the result may be invalid, and
    /// TryApplyNumbers rejects it through IsValid before writing anything.
    /// </summary>
    internal static PlayerStatValues Read(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != WireLength)
        {
            throw new ArgumentException(
                "Exact stat payload required.",
                nameof(bytes));
        }
        // Float i is read from offset 84 + 4i, and consecutive pairs from index 4 to 21 rebuild
        // the nine bound pairs as minimum and maximum.
        var intake = ConsumptionNumbers.Read(bytes[..84]);
        var values = new float[28];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = System.Buffers.Binary.BinaryPrimitives
                .ReadSingleLittleEndian(bytes.Slice(84 + i * 4, 4));
        }
        return new PlayerStatValues(
            intake,
            values[0],
            values[1],
            values[2],
            values[3],
            new(values[4], values[5]),
            new(values[6], values[7]),
            new(values[8], values[9]),
            new(values[10], values[11]),
            new(values[12], values[13]),
            new(values[14], values[15]),
            new(values[16], values[17]),
            new(values[18], values[19]),
            new(values[20], values[21]),
            values[22],
            values[23],
            values[24],
            values[25],
            values[26],
            values[27],
            System.Buffers.Binary.BinaryPrimitives
                .ReadUInt32LittleEndian(bytes[196..200]));
    }

    /// <summary>
    /// Yields the fields in constructor parameter order, so positional deconstruction lines up with
    /// the constructor.
    /// </summary>
    public void Deconstruct(
        out ConsumptionNumbers Intake,
        out float Health,
        out float Vitality,
        out float Strength,
        out float Temperature,
        out PlayerStatBounds HealthBounds,
        out PlayerStatBounds SicknessBounds,
        out PlayerStatBounds StaminaBounds,
        out PlayerStatBounds VitalityBounds,
        out PlayerStatBounds HydrationBounds,
        out PlayerStatBounds FullnessBounds,
        out PlayerStatBounds RestBounds,
        out PlayerStatBounds StrengthBounds,
        out PlayerStatBounds TemperatureBounds,
        out float VitalityBase,
        out float TemperatureBase,
        out float BodyTemperature,
        out float Wetness,
        out float ColdFactor,
        out float ShiverBlend,
        out uint Flags)
    {
        Intake = this.Intake;
        Health = this.Health;
        Vitality = this.Vitality;
        Strength = this.Strength;
        Temperature = this.Temperature;
        HealthBounds = this.HealthBounds;
        SicknessBounds = this.SicknessBounds;
        StaminaBounds = this.StaminaBounds;
        VitalityBounds = this.VitalityBounds;
        HydrationBounds = this.HydrationBounds;
        FullnessBounds = this.FullnessBounds;
        RestBounds = this.RestBounds;
        StrengthBounds = this.StrengthBounds;
        TemperatureBounds = this.TemperatureBounds;
        VitalityBase = this.VitalityBase;
        TemperatureBase = this.TemperatureBase;
        BodyTemperature = this.BodyTemperature;
        Wetness = this.Wetness;
        ColdFactor = this.ColdFactor;
        ShiverBlend = this.ShiverBlend;
        Flags = this.Flags;
    }
}
