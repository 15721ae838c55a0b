/*
 * Holds a read-only record of one craft: a transaction number, a recipe fingerprint, whether the
 * recipe was new, and before/after counts per item.
 */
using System;

namespace Dortelio.Sons
{
    public readonly record struct CraftCounter(int ItemId, int Before, int After);

    public sealed class CraftEffectsSnapshot
    {
        public ulong Transaction { get; }
        public string RecipeFingerprint { get; }
        public System.Collections.Generic.IReadOnlyList<CraftCounter> Counters { get; }
        public bool RecipeWasNew { get; }

        internal CraftEffectsSnapshot(ulong transaction, string fingerprint, CraftCounter[] counters, bool recipeWasNew)
        {
            Transaction = transaction;
            RecipeFingerprint = fingerprint;
            RecipeWasNew = recipeWasNew;
            // The array is cloned before wrapping, so later writes to the caller's array never
            // reach Counters.
            Counters = Array.AsReadOnly((CraftCounter[])counters.Clone());
        }
    }
}
