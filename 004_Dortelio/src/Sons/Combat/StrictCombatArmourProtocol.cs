/*
 * Writes an owned armour state and its combat receipt as little-endian pages of up to six pieces,
 * and parses them back. Each page has a 120-byte header followed by 20-byte piece records. The
 * header holds the magic, version, page index, total piece count, flag bits, revision, two
 * multipliers and a 96-byte receipt at offset 24. Writer and reader apply the same envelope rule.
 * An unprovisioned state must carry zero revision, count, golden flag and multiplier bits. A
 * provisioned one needs a receipt with a started life and multipliers in [0, 1]. Floats travel as
 * raw bits, and receipts are compared by their encoded bytes.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons.Combat
{
    public static class StrictCombatArmourProtocol
    {
        public const ulong Capability = 32UL;
        public const ulong RequiredCapabilities = 44UL;
        public const byte Version = 1;
        public const int MaximumPieces = 12;
        public const int PiecesPerPage = 6;
        /// <summary>
        /// 120 + 6 × 20 = 240 bytes, the size of a full page.
        /// </summary>
        public const int MaximumPageLength =
            Header + PiecesPerPage * PieceLength;

        private const uint Magic = 0x4153534Du;
        private const int Header = 120;
        private const int PieceLength = 20;
        private const int ReceiptLength = 96;

        public static bool TryWriteReceiptPage(
            in StrictCombatReceipt receipt,
            StrictCombatOwnedArmourState armour,
            int pageIndex,
            Span<byte> destination,
            out int written)
        {
            written = 0;
            // The unsigned cast makes a negative page index fail along with any index past the
            // last page.
            if (armour is null
                || !StrictCombatProtocol.IsValidReceipt(receipt)
                || !IsValidEnvelope(
                    receipt,
                    armour.IsProvisioned,
                    armour.Revision,
                    armour.Golden,
                    armour.GeneralMultiplier,
                    armour.DemonicMultiplier,
                    armour.Count)
                || (uint)pageIndex >= (uint)PageCount(armour.Count))
            {
                return false;
            }

            // With 8 pieces, page 0 holds 6 and page 1 holds 8 − 6 = 2, so page 1 is 120 + 2 × 20
            // = 160 bytes long.
            int pieceCount = Math.Min(PiecesPerPage, armour.Count - pageIndex * PiecesPerPage);
            int length = Header + pieceCount * PieceLength;
            if (destination.Length < length)
            {
                return false;
            }

            Span<byte> output = destination.Slice(0, length);
            // Clearing first leaves bytes 2–3 of each piece record zero, which the reader
            // requires. It also zeroes any receipt bytes that the receipt writer does not fill.
            output.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(output, Magic);
            output[4] = Version;
            output[5] = (byte)pageIndex;
            output[6] = (byte)armour.Count;
            // Bit 0 is provisioned and bit 1 is golden. The reader rejects any other bit.
            output[7] = (byte)((armour.IsProvisioned ? 1 : 0) | (armour.Golden ? 2 : 0));
            BinaryPrimitives.WriteUInt64LittleEndian(output.Slice(8), armour.Revision);
            WriteFloat(output.Slice(16), armour.GeneralMultiplier);
            WriteFloat(output.Slice(20), armour.DemonicMultiplier);
            // The receipt fills bytes 24–119. If it cannot be written the page fails and written
            // stays 0.
            if (!StrictCombatProtocol.TryWriteReceipt(
                    receipt,
                    output.Slice(24, ReceiptLength),
                    out _))
            {
                return false;
            }

            for (int index = 0; index < pieceCount; index++)
            {
                // The index stays below armour.Count because pieceCount was clamped to the pieces
                // left from this page on.
                armour.TryGetPiece(
                    pageIndex * PiecesPerPage + index,
                    out StrictCombatArmourResource piece);
                // Piece record layout: slot at byte 0, broken flag at byte 1, two zero bytes, item
                // id at 4–7, resource id at 8–15, remaining points as float bits at 16–19.
                Span<byte> target = output.Slice(Header + index * PieceLength, PieceLength);
                target[0] = (byte)piece.Slot;
                target[1] = piece.IsBroken ? (byte)1 : (byte)0;
                BinaryPrimitives.WriteInt32LittleEndian(target.Slice(4), piece.ItemId);
                BinaryPrimitives.WriteUInt64LittleEndian(
                    target.Slice(8),
                    piece.ResourceId);
                WriteFloat(target.Slice(16), piece.RemainingPoints);
            }

            written = length;
            return true;
        }

        public static bool TryReadReceiptPage(
            ReadOnlySpan<byte> source,
            out StrictCombatArmourReceiptPage page)
        {
            page = null;
            // These header checks run before any field is used. The total must not exceed 12 and
            // only flag bits 0 and 1 may be set.
            if (source.Length < Header
                || source.Length > MaximumPageLength
                || BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic
                || source[4] != Version
                || source[6] > MaximumPieces
                || (source[7] & ~0b11) != 0)
            {
                return false;
            }

            int pageIndex = source[5];
            int total = source[6];
            // PageCount(0) is 1, so a state with no pieces is still sent as a page 0 that holds
            // only the header.
            if (pageIndex >= PageCount(total))
            {
                return false;
            }

            int pieceCount = Math.Min(PiecesPerPage, total - pageIndex * PiecesPerPage);
            // The length must match the piece count exactly. A page with extra or missing trailing
            // bytes is rejected even if its header is valid.
            if (source.Length != Header + pieceCount * PieceLength
                || !StrictCombatProtocol.TryReadReceipt(
                    source.Slice(24, ReceiptLength),
                    out StrictCombatReceipt receipt))
            {
                return false;
            }

            ulong revision = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(8));
            bool isProvisioned = (source[7] & 1) != 0;
            bool golden = (source[7] & 2) != 0;
            float general = ReadFloat(source.Slice(16));
            float demonic = ReadFloat(source.Slice(20));
            // Applies the same envelope rule the writer used, so a page the writer would refuse is
            // also refused here.
            if (!IsValidEnvelope(receipt, isProvisioned, revision, golden, general, demonic, total))
            {
                return false;
            }

            StrictCombatArmourResource[] pieces = new StrictCombatArmourResource[pieceCount];
            for (int index = 0; index < pieceCount; index++)
            {
                ReadOnlySpan<byte> entry = source.Slice(Header + index * PieceLength, PieceLength);
                // The broken byte must be 0 or 1 and the padding bytes zero, so every accepted
                // record has only one byte encoding.
                if (entry[1] > 1 || entry[2] != 0 || entry[3] != 0)
                {
                    return false;
                }

                pieces[index] = new StrictCombatArmourResource(
                    entry[0],
                    BinaryPrimitives.ReadUInt64LittleEndian(entry.Slice(8)),
                    BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(4)),
                    ReadFloat(entry.Slice(16)),
                    entry[1] != 0);
            }

            // Piece validation here sees only the pieces on this page, not those on the other
            // pages of the same state.
            if (!StrictCombatOwnedArmourState.AreValidPieces(pieces))
            {
                return false;
            }

            page = new StrictCombatArmourReceiptPage(
                receipt,
                revision,
                isProvisioned,
                golden,
                general,
                demonic,
                total,
                pageIndex,
                pieces);
            return true;
        }

        public static bool SameReceipt(
            in StrictCombatReceipt first,
            in StrictCombatReceipt second)
        {
            // Both receipts are encoded into stack buffers and compared byte for byte. A receipt
            // that cannot be encoded never compares equal, not even to itself.
            Span<byte> left = stackalloc byte[ReceiptLength];
            Span<byte> right = stackalloc byte[ReceiptLength];
            return StrictCombatProtocol.TryWriteReceipt(first, left, out _)
                && StrictCombatProtocol.TryWriteReceipt(second, right, out _)
                && left.SequenceEqual(right);
        }

        private static bool IsValidEnvelope(
            in StrictCombatReceipt receipt,
            bool isProvisioned,
            ulong revision,
            bool golden,
            float generalMultiplier,
            float demonicMultiplier,
            int totalCount)
        {
            // An unprovisioned envelope must be all zero. Multipliers are tested by raw bits, so
            // −0f fails here.
            if (!isProvisioned)
            {
                return revision == 0ul
                    && !golden
                    && totalCount == 0
                    && BitConverter.SingleToInt32Bits(generalMultiplier) == 0
                    && BitConverter.SingleToInt32Bits(demonicMultiplier) == 0;
            }

            // A provisioned envelope puts no limit on revision or the golden flag. It only
            // requires a started life in the receipt and multipliers in [0, 1].
            return receipt.State.LifeGeneration != 0ul
                && receipt.State.LifeStage != StrictCombatLifeStage.Uninitialized
                && StrictCombatOwnedArmourState.IsValidMultiplier(generalMultiplier)
                && StrictCombatOwnedArmourState.IsValidMultiplier(demonicMultiplier);
        }

        private static int PageCount(int count)
        {
            // Ceiling division with a floor of one page: counts 0 and 6 give 1 page, 7 and 12 give
            // 2.
            return Math.Max(1, (count + PiecesPerPage - 1) / PiecesPerPage);
        }

        private static float ReadFloat(ReadOnlySpan<byte> source)
        {
            // Moving raw bits keeps negative zero and NaN payloads exactly, which the bitwise
            // float comparisons rely on.
            return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source));
        }

        private static void WriteFloat(Span<byte> destination, float value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(
                destination,
                BitConverter.SingleToInt32Bits(value));
        }
    }
}
