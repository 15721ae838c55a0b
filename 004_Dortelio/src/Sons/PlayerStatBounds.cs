/*
 * Captures a stat's minimum and maximum as a value, checks them, and copies them back onto a stat.
 */
namespace Dortelio.Sons
{
    internal readonly record struct PlayerStatBounds(float Minimum, float Maximum)
    {
        public float Minimum { get; init; } = Minimum;
        public float Maximum { get; init; } = Maximum;

        /// <summary>
        /// Equal bounds, NaN or infinity make this false.
        /// </summary>
        internal bool IsValid => float.IsFinite(Minimum) && float.IsFinite(Maximum) && Maximum > Minimum;

        /// <summary>
        /// Inclusive at both ends; NaN is rejected.
        /// </summary>
        internal bool Contains(float value) =>
            float.IsFinite(value) && value >= Minimum && value <= Maximum;

        internal static PlayerStatBounds Read(global::Sons.StatSystem.Stat stat) =>
            new(stat._min, stat._max);

        /// <summary>
        /// Writes both fields without checking IsValid.
        /// </summary>
        internal void Apply(global::Sons.StatSystem.Stat stat)
        {
            stat._min = Minimum;
            stat._max = Maximum;
        }
    }
}
