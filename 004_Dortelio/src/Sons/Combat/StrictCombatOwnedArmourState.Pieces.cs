using System;
using System.Collections.Generic;

namespace Dortelio.Sons.Combat
{
    public sealed partial class StrictCombatOwnedArmourState
    {
        /// <summary>
        /// The pieces a state or a receipt page may carry: each slot fits the one byte the protocol
        /// writes and appears once, each resource has a non-zero id that appears once and a positive
        /// item id, and remaining points are finite and not negative.
        /// </summary>
        internal static bool AreValidPieces(ReadOnlySpan<StrictCombatArmourResource> pieces)
        {
            var slots = new HashSet<int>();
            var resources = new HashSet<ulong>();
            foreach (StrictCombatArmourResource piece in pieces)
            {
                if (piece.Slot < 0 || piece.Slot > byte.MaxValue || !slots.Add(piece.Slot) ||
                    piece.ResourceId == 0 || !resources.Add(piece.ResourceId) ||
                    piece.ItemId <= 0 ||
                    !float.IsFinite(piece.RemainingPoints) || piece.RemainingPoints < 0f)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
