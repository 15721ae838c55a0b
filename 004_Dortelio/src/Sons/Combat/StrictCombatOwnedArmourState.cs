/*
 * Holds an immutable owned armour state: a provisioned flag, a revision, a golden flag, two
 * multipliers and up to twelve pieces. It also holds one decoded receipt page of the same shape.
 * TryCreate copies the pieces after checking count, multiplier range and piece validity, and a
 * state it builds is always provisioned. The shared Unprovisioned instance stands for having no
 * armour. Float fields are compared by raw bit pattern through SameFloat, so 0f and −0f differ
 * while two identical NaNs compare equal.
 */
using System;

namespace Dortelio.Sons.Combat
{
    public sealed partial class StrictCombatOwnedArmourState
    {
        /// <summary>
        /// The array is private and never exposed, so a state cannot change after it is built;
        /// callers read pieces through TryGetPiece.
        /// </summary>
        private readonly StrictCombatArmourResource[] _pieces;

        private StrictCombatOwnedArmourState(
            bool isProvisioned,
            ulong revision,
            bool golden,
            float generalMultiplier,
            float demonicMultiplier,
            StrictCombatArmourResource[] pieces)
        {
            IsProvisioned = isProvisioned;
            Revision = revision;
            Golden = golden;
            GeneralMultiplier = generalMultiplier;
            DemonicMultiplier = demonicMultiplier;
            _pieces = pieces;
        }

        public bool IsProvisioned { get; }
        public ulong Revision { get; }
        public bool Golden { get; }
        public float GeneralMultiplier { get; }
        public float DemonicMultiplier { get; }
        public int Count { get { return _pieces.Length; } }

        public static StrictCombatOwnedArmourState Unprovisioned { get; } =
            new StrictCombatOwnedArmourState(
                false,
                0ul,
                false,
                0f,
                0f,
                Array.Empty<StrictCombatArmourResource>());

        public bool TryGetPiece(int index, out StrictCombatArmourResource piece)
        {
            // The unsigned cast rejects negative indexes along with indexes at or past the end.
            if ((uint)index >= (uint)_pieces.Length)
            {
                piece = default(StrictCombatArmourResource);
                return false;
            }

            piece = _pieces[index];
            return true;
        }

        public static bool TryCreate(
            ulong revision,
            bool golden,
            float generalMultiplier,
            float demonicMultiplier,
            ReadOnlySpan<StrictCombatArmourResource> pieces,
            out StrictCombatOwnedArmourState state)
        {
            // On failure the output is the shared Unprovisioned instance, never null.
            state = Unprovisioned;
            if (pieces.Length > StrictCombatArmourProtocol.MaximumPieces
                || !IsValidMultiplier(generalMultiplier)
                || !IsValidMultiplier(demonicMultiplier)
                || !AreValidPieces(pieces))
            {
                return false;
            }

            state = new StrictCombatOwnedArmourState(
                true,
                revision,
                golden,
                generalMultiplier,
                demonicMultiplier,
                pieces.ToArray());
            return true;
        }

        public bool SameContents(StrictCombatOwnedArmourState other)
        {
            // Compares every field, including revision, broken flags and remaining points, which
            // the armour binding's own match allows to differ.
            if (other is null
                || IsProvisioned != other.IsProvisioned
                || Revision != other.Revision
                || Golden != other.Golden
                || !SameFloat(GeneralMultiplier, other.GeneralMultiplier)
                || !SameFloat(DemonicMultiplier, other.DemonicMultiplier)
                || Count != other.Count)
            {
                return false;
            }

            for (int i = 0; i < Count; i++)
            {
                StrictCombatArmourResource first = _pieces[i];
                StrictCombatArmourResource second = other._pieces[i];
                if (first.Slot != second.Slot
                    || first.ResourceId != second.ResourceId
                    || first.ItemId != second.ItemId
                    || first.IsBroken != second.IsBroken
                    || !SameFloat(first.RemainingPoints, second.RemainingPoints))
                {
                    return false;
                }
            }

            return true;
        }

        internal static bool SameFloat(float first, float second)
        {
            // Bit equality: 0f (bits 0) and −0f (sign bit set) are unequal, and NaN equals a NaN
            // with the same bits.
            return BitConverter.SingleToInt32Bits(first) == BitConverter.SingleToInt32Bits(second);
        }

        internal static bool IsValidMultiplier(float value)
        {
            // Inclusive range [0, 1]. NaN and the infinities fail the finite check.
            return float.IsFinite(value) && value >= 0f && value <= 1f;
        }
    }

    public sealed class StrictCombatArmourReceiptPage
    {
        /// <summary>
        /// Holds only this page's pieces, in the order they were read.
        /// </summary>
        private readonly StrictCombatArmourResource[] _pieces;

        internal StrictCombatArmourReceiptPage(
            StrictCombatReceipt receipt,
            ulong revision,
            bool isProvisioned,
            bool golden,
            float generalMultiplier,
            float demonicMultiplier,
            int totalCount,
            int pageIndex,
            StrictCombatArmourResource[] pieces)
        {
            Receipt = receipt;
            Revision = revision;
            IsProvisioned = isProvisioned;
            Golden = golden;
            GeneralMultiplier = generalMultiplier;
            DemonicMultiplier = demonicMultiplier;
            TotalCount = totalCount;
            PageIndex = pageIndex;
            _pieces = pieces;
        }

        public StrictCombatReceipt Receipt { get; }
        public ulong Revision { get; }
        public bool IsProvisioned { get; }
        public bool Golden { get; }
        public float GeneralMultiplier { get; }
        public float DemonicMultiplier { get; }
        public int TotalCount { get; }
        public int PageIndex { get; }
        /// <summary>
        /// The number of pieces carried by this page, which may be fewer than TotalCount.
        /// </summary>
        public int PieceCount { get { return _pieces.Length; } }

        public bool TryGetPiece(int index, out StrictCombatArmourResource piece)
        {
            if ((uint)index >= (uint)_pieces.Length)
            {
                piece = default(StrictCombatArmourResource);
                return false;
            }

            piece = _pieces[index];
            return true;
        }

        /// <summary>
        /// Compares every envelope field except the page index, so pages of one state can be
        /// matched to each other. Receipts are compared by their encoded bytes.
        /// </summary>
        public bool SameEnvelope(StrictCombatArmourReceiptPage other)
        {
            return other is not null
                && Revision == other.Revision
                && IsProvisioned == other.IsProvisioned
                && Golden == other.Golden
                && TotalCount == other.TotalCount
                && StrictCombatOwnedArmourState.SameFloat(
                    GeneralMultiplier,
                    other.GeneralMultiplier)
                && StrictCombatOwnedArmourState.SameFloat(
                    DemonicMultiplier,
                    other.DemonicMultiplier)
                && StrictCombatArmourProtocol.SameReceipt(Receipt, other.Receipt);
        }
    }
}
