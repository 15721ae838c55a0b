/*
 * Packs a set of consumption values into a fixed 84-byte little-endian record and rebuilds them
 * from one. From copies the same-named values out of a ConsumptionVitals. Write serializes them,
 * and Read reverses it for a buffer of exactly that length. The twenty floats fill the first 80
 * bytes, and CookingRecipeId goes last as a 32-bit integer, so Write and Read must keep the same
 * slot order.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons
{
    internal readonly record struct ConsumptionNumbers(
        float Hydration, float Fullness, float Rest,
        float HydrationBuff, float FullnessBuff, float RestBuff,
        float CachedHydration, float CachedFullness, float CachedRest,
        float TargetHealth, float Sickness, float Stamina,
        int CookingRecipeId, float CookingSeconds,
        float Stealth, float TreeChopBoost, float StrengthBoost,
        float Comfort, float WaterResistance, float ThermalRating,
        float SoundRangeDampFactor)
    {
        /// <summary>
        /// Twenty 4-byte floats plus one 4-byte int gives 84 bytes, and both Write and Read reject
        /// any other buffer length.
        /// </summary>
        internal const int WireLength = 20 * sizeof(float) + sizeof(int);

        /// <summary>
        /// Checks only the twenty float fields for NaN and infinity, since CookingRecipeId is an
        /// int and can never be non-finite.
        /// </summary>
        internal bool IsFinite => float.IsFinite(Hydration) && float.IsFinite(Fullness)
            && float.IsFinite(Rest) && float.IsFinite(HydrationBuff)
            && float.IsFinite(FullnessBuff) && float.IsFinite(RestBuff)
            && float.IsFinite(CachedHydration) && float.IsFinite(CachedFullness)
            && float.IsFinite(CachedRest) && float.IsFinite(TargetHealth)
            && float.IsFinite(Sickness) && float.IsFinite(Stamina)
            && float.IsFinite(CookingSeconds) && float.IsFinite(Stealth)
            && float.IsFinite(TreeChopBoost) && float.IsFinite(StrengthBoost)
            && float.IsFinite(Comfort) && float.IsFinite(WaterResistance)
            && float.IsFinite(ThermalRating) && float.IsFinite(SoundRangeDampFactor);

        internal static ConsumptionNumbers From(ConsumptionVitals s) => new(
            s.Hydration, s.Fullness, s.Rest, s.HydrationBuff, s.FullnessBuff, s.RestBuff,
            s.CachedHydration, s.CachedFullness, s.CachedRest, s.TargetHealth, s.Sickness,
            s.Stamina, s.CookingRecipeId, s.CookingSeconds,
            s.Stealth, s.TreeChopBoost, s.StrengthBoost, s.Comfort, s.WaterResistance,
            s.ThermalRating, s.SoundRangeDampFactor);

        internal void Write(Span<byte> bytes)
        {
            if (bytes.Length != WireLength)
                throw new ArgumentException("An exact consumption snapshot is required.", nameof(bytes));

            // CookingSeconds sits in slot 12, right after Stamina, because the recipe id is left
            // out of this float array, and Read depends on this order.
            Span<float> values = stackalloc float[]
            {
                Hydration, Fullness, Rest, HydrationBuff, FullnessBuff, RestBuff,
                CachedHydration, CachedFullness, CachedRest, TargetHealth, Sickness,
                Stamina, CookingSeconds,
                Stealth, TreeChopBoost, StrengthBoost, Comfort, WaterResistance,
                ThermalRating, SoundRangeDampFactor,
            };
            // Slot i is written at byte offset i*4, so slot 12 (CookingSeconds) lands at offset
            // 48.
            for (var i = 0; i < values.Length; i++)
                BinaryPrimitives.WriteSingleLittleEndian(bytes[(i * sizeof(float))..], values[i]);
            // The recipe id follows all floats, at offset 20*4 = 80.
            BinaryPrimitives.WriteInt32LittleEndian(bytes[(values.Length * sizeof(float))..],
                CookingRecipeId);
        }

        internal static ConsumptionNumbers Read(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length != WireLength)
                throw new ArgumentException("An exact consumption snapshot is required.", nameof(bytes));

            // The twenty slots must match the float array in Write, or the offset of the trailing
            // int would shift.
            Span<float> values = stackalloc float[20];
            for (var i = 0; i < values.Length; i++)
                values[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes[(i * sizeof(float))..]);
            // Constructor order differs from wire order: the int read from offset 80 fills the
            // CookingRecipeId position, and values[12] becomes CookingSeconds.
            return new(
                values[0], values[1], values[2], values[3], values[4], values[5],
                values[6], values[7], values[8], values[9], values[10], values[11],
                BinaryPrimitives.ReadInt32LittleEndian(bytes[(values.Length * sizeof(float))..]),
                values[12],
                values[13], values[14], values[15], values[16], values[17],
                values[18], values[19]);
        }
    }
}
