/*
 * Serializes a combat receipt together with the owned rebreather state into one fixed 152-byte
 * little-endian record, and parses it back. Each public writer and reader forwards to a private
 * worker with a wear flag. The plain form stamps variant byte 1 and leaves the worn byte zero,
 * while the wear form stamps 2 and carries the worn flag. The record is a 4-byte magic, a 52-byte
 * rebreather extension, then the 96-byte payload written and checked by StrictCombatProtocol's
 * receipt writer and reader. A record must be read in the same form it was written in, because the
 * variant byte has to match.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons.Combat
{
    public static class StrictCombatRebreatherProtocol
    {
        public const ulong Capability = 256;
        public const ulong RequiredCapabilities = 268;
        public const byte Version = 1;
        /// <summary>
        /// Total record size: 4 header bytes + 52 extension bytes + 96 payload bytes = 152.
        /// </summary>
        public const int ReceiptLength = 152;

        private const uint Magic = 0x5242534D; // MSBR
        private const int HeaderSize = 4;
        /// <summary>
        /// The extension covers offsets 4 to 55: variant, provisioned flag, refill mode and worn
        /// flag come first. Revision, capacity, air, remaining refill air and last refill sequence
        /// follow, each 8 bytes, starting at offset 8. Canisters take 4 bytes at offset 48, and 4
        /// reserved bytes at 52 must read as zero.
        /// </summary>
        private const int ExtensionSize = 52;
        /// <summary>
        /// Only a payload of exactly this length is accepted from
        /// StrictCombatProtocol.TryWriteReceipt, so a written record ends at 56 + 96 = 152.
        /// </summary>
        private const int ProtocolPayloadLength = 96;

        public static bool TryWriteReceipt(
            in StrictCombatReceipt receipt,
            StrictCombatOwnedRebreatherState rebreather,
            Span<byte> destination,
            out int written) =>
            TryWriteReceipt(receipt, rebreather, destination, false, out written);

        public static bool TryWriteWearReceipt(
            in StrictCombatReceipt receipt,
            StrictCombatOwnedRebreatherState rebreather,
            Span<byte> destination,
            out int written) =>
            TryWriteReceipt(receipt, rebreather, destination, true, out written);

        private static bool TryWriteReceipt(
            in StrictCombatReceipt receipt,
            StrictCombatOwnedRebreatherState rebreather,
            Span<byte> destination,
            bool includeWear,
            out int written)
        {
            written = 0;
            // Rejects a short buffer, a null rebreather, a wear record for a provisioned
            // rebreather that has no wear state, and an invalid receipt. A provisioned rebreather
            // paired with life generation 0 or an uninitialized life stage is also rejected, and
            // the reader enforces the same life check.
            if (destination.Length < ReceiptLength ||
                rebreather == null ||
                includeWear && rebreather.IsProvisioned && !rebreather.HasWearState ||
                !StrictCombatProtocol.IsValidReceipt(receipt) ||
                rebreather.IsProvisioned &&
                    (receipt.State.LifeGeneration == 0 || receipt.State.LifeStage == StrictCombatLifeStage.Uninitialized))
                return false;

            Span<byte> value = destination.Slice(0, ReceiptLength);
            // Clearing is required: an unprovisioned rebreather leaves bytes 5 to 51 untouched,
            // and the reader demands that they and the reserved bytes 52 to 55 are zero.
            value.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(value, Magic);
            value[HeaderSize] = includeWear
                ? (byte)2
                : (byte)1;
            if (rebreather.IsProvisioned)
            {
                value[HeaderSize + 1] = 1;
                value[HeaderSize + 2] = (byte)rebreather.RefillMode;
                // The plain form writes 0 here even for a worn rebreather, because its reader
                // accepts only 0 in this byte.
                value[HeaderSize + 3] = includeWear && rebreather.IsWorn ? (byte)1 : (byte)0;
                BinaryPrimitives.WriteUInt64LittleEndian(
                    value.Slice(HeaderSize + 4),
                    rebreather.Revision);
                // Doubles are stored as their raw 64-bit patterns, so the reader recovers
                // identical bits, including NaN or negative zero; whether such values are
                // acceptable is decided by TryCreate when reading.
                BinaryPrimitives.WriteInt64LittleEndian(
                    value.Slice(HeaderSize + 12),
                    BitConverter.DoubleToInt64Bits(rebreather.Capacity));
                BinaryPrimitives.WriteInt64LittleEndian(
                    value.Slice(HeaderSize + 20),
                    BitConverter.DoubleToInt64Bits(rebreather.Air));
                BinaryPrimitives.WriteInt64LittleEndian(
                    value.Slice(HeaderSize + 28),
                    BitConverter.DoubleToInt64Bits(rebreather.RemainingRefillAir));
                BinaryPrimitives.WriteUInt64LittleEndian(
                    value.Slice(HeaderSize + 36),
                    rebreather.LastRefillSequence);
                BinaryPrimitives.WriteInt32LittleEndian(
                    value.Slice(HeaderSize + 44),
                    rebreather.Canisters);
            }
            // The shared receipt payload fills offset 56 onward. If this fails, false is returned
            // after the destination has already been partly written, so callers must not use those
            // bytes.
            if (!StrictCombatProtocol.TryWriteReceipt(
                    receipt,
                    value.Slice(HeaderSize + ExtensionSize),
                    out int protocolPayloadLength) ||
                protocolPayloadLength !=
                    ProtocolPayloadLength)
                return false;

            written = ReceiptLength;
            return true;
        }

        public static bool TryReadReceipt(
            ReadOnlySpan<byte> source,
            out StrictCombatReceipt receipt,
            out StrictCombatOwnedRebreatherState rebreather)
        {
            return TryReadReceipt(source, false, out receipt, out rebreather);
        }

        public static bool TryReadWearReceipt(
            ReadOnlySpan<byte> source,
            out StrictCombatReceipt receipt,
            out StrictCombatOwnedRebreatherState rebreather)
        {
            return TryReadReceipt(source, true, out receipt, out rebreather);
        }

        private static bool TryReadReceipt(
            ReadOnlySpan<byte> source,
            bool includeWear,
            out StrictCombatReceipt receipt,
            out StrictCombatOwnedRebreatherState rebreather)
        {
            // Outputs are reset first, so a failed read leaves a default receipt and a null
            // rebreather.
            receipt = default(StrictCombatReceipt);
            rebreather = null;
            // The length must be exactly 152, unlike the writer's at-least check. The variant byte
            // must match the form being read, the provisioned flag must be 0 or 1, and the refill
            // mode may not exceed Worn. The worn byte may be 1 only in the wear form, bytes 52 to
            // 55 must be zero, and the trailing 96 bytes must parse as a receipt.
            if (source.Length != ReceiptLength ||
                BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
                source[HeaderSize] != (includeWear
                    ? (byte)2
                    : (byte)1) ||
                source[HeaderSize + 1] > 1 ||
                source[HeaderSize + 2] > (byte)StrictCombatRebreatherRefillMode.Worn ||
                source[HeaderSize + 3] > (includeWear ? 1 : 0) ||
                BinaryPrimitives.ReadUInt32LittleEndian(
                    source.Slice(HeaderSize + 48)) != 0 ||
                !StrictCombatProtocol.TryReadReceipt(
                    source.Slice(HeaderSize + ExtensionSize),
                    out StrictCombatReceipt readReceipt))
                return false;

            StrictCombatOwnedRebreatherState readResources;
            if (source[HeaderSize + 1] == 0)
            {
                // An unprovisioned record must carry zero mode and worn bytes and all-zero fields
                // from offset 8 up to 51, which is what the writer's Clear produces.
                if (source[HeaderSize + 2] != 0 ||
                    source[HeaderSize + 3] != 0)
                    return false;
                for (int i = HeaderSize + 4; i < HeaderSize + 48; i++)
                {
                    if (source[i] != 0) return false;
                }
                readResources = StrictCombatOwnedRebreatherState.Unprovisioned;
            }
            else
            {
                // Mirrors the writer: provisioned state is accepted only alongside a receipt whose
                // life generation is nonzero and whose stage is initialized.
                if (readReceipt.State.LifeGeneration == 0 ||
                    readReceipt.State.LifeStage == StrictCombatLifeStage.Uninitialized)
                    return false;
                ulong revision = BinaryPrimitives.ReadUInt64LittleEndian(
                    source.Slice(HeaderSize + 4));
                double capacity = BitConverter.Int64BitsToDouble(
                    BinaryPrimitives.ReadInt64LittleEndian(
                        source.Slice(HeaderSize + 12)));
                double air = BitConverter.Int64BitsToDouble(
                    BinaryPrimitives.ReadInt64LittleEndian(
                        source.Slice(HeaderSize + 20)));
                int canisters = BinaryPrimitives.ReadInt32LittleEndian(
                    source.Slice(HeaderSize + 44));
                StrictCombatRebreatherRefillMode refillMode =
                    (StrictCombatRebreatherRefillMode)
                        source[HeaderSize + 2];
                double remainingRefillAir = BitConverter.Int64BitsToDouble(
                    BinaryPrimitives.ReadInt64LittleEndian(
                        source.Slice(HeaderSize + 28)));
                ulong lastRefillSequence = BinaryPrimitives.ReadUInt64LittleEndian(
                    source.Slice(HeaderSize + 36));
                // The wear form passes the decoded worn flag to the TryCreate overload that takes
                // one; the plain form uses the overload without it. A rejection from either
                // TryCreate fails the whole read.
                if (!(includeWear
                    ? StrictCombatOwnedRebreatherState.TryCreate(
                        revision,
                        capacity,
                        air,
                        canisters,
                        refillMode,
                        remainingRefillAir,
                        lastRefillSequence,
                        source[HeaderSize + 3] == 1,
                        out readResources)
                    : StrictCombatOwnedRebreatherState.TryCreate(
                        revision,
                        capacity,
                        air,
                        canisters,
                        refillMode,
                        remainingRefillAir,
                        lastRefillSequence,
                        out readResources)))
                    return false;
            }

            receipt = readReceipt;
            rebreather = readResources;
            return true;
        }
    }

}
