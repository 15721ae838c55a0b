/*
 * Defines the refill request and response values and their fixed-size little-endian wire forms: a
 * 96-byte request, and a 168-byte response that embeds the full request bytes. Each writer checks
 * IsValid before encoding, and each reader rebuilds the value and checks IsValid again. Plain and
 * progress forms differ in variant byte 1 or 2 at offset 4. That form must agree with the
 * request's AllowsTimedProgress, and a reader sets the flag from the form it was called as. Bytes
 * that hold no field are written as zero and must read back as zero.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons.Combat
{
    /// <summary>
    /// Refill request carried by the 96-byte message; ExpectedRevision is compared against the
    /// resulting resource revision by the response's IsValid.
    /// </summary>
    public readonly struct StrictCombatRebreatherRefillRequest
    {
        /// <summary>
        /// The five-argument form builds a plain request with AllowsTimedProgress false, which can
        /// only be written through TryWriteRequest.
        /// </summary>
        public StrictCombatRebreatherRefillRequest(
            StrictCombatBinding binding,
            ulong sequence,
            ulong lifeGeneration,
            ulong expectedRevision,
            StrictCombatRebreatherRefillMode mode)
            : this(binding, sequence, lifeGeneration, expectedRevision, mode, false)
        {
        }

        public StrictCombatRebreatherRefillRequest(
            StrictCombatBinding binding,
            ulong sequence,
            ulong lifeGeneration,
            ulong expectedRevision,
            StrictCombatRebreatherRefillMode mode,
            bool allowsTimedProgress)
        {
            Binding = binding;
            Sequence = sequence;
            LifeGeneration = lifeGeneration;
            ExpectedRevision = expectedRevision;
            Mode = mode;
            AllowsTimedProgress = allowsTimedProgress;
        }

        public StrictCombatBinding Binding { get; }
        public ulong Sequence { get; }
        public ulong LifeGeneration { get; }
        public ulong ExpectedRevision { get; }
        public StrictCombatRebreatherRefillMode Mode { get; }
        public bool AllowsTimedProgress { get; }

        /// <summary>
        /// ExpectedRevision is not checked here and may be 0. Only the Inventory and Worn refill
        /// modes pass, so any other mode byte read from the wire is rejected.
        /// </summary>
        public bool IsValid => StrictCombatProtocol.IsValidBinding(Binding) &&
            Sequence != 0 &&
            LifeGeneration != 0 &&
            (Mode == StrictCombatRebreatherRefillMode.Inventory ||
             Mode == StrictCombatRebreatherRefillMode.Worn);

        /// <summary>
        /// Field-by-field equality that compares bindings through SameBinding. The timed-progress
        /// flag counts too, so a plain request and a progress request with otherwise identical
        /// fields differ.
        /// </summary>
        public bool SameRequest(in StrictCombatRebreatherRefillRequest other)
        {
            return Binding.SameBinding(other.Binding) &&
                Sequence == other.Sequence &&
                LifeGeneration == other.LifeGeneration &&
                ExpectedRevision == other.ExpectedRevision &&
                Mode == other.Mode &&
                AllowsTimedProgress == other.AllowsTimedProgress;
        }
    }

    /// <summary>
    /// Reply to a refill request: it echoes the whole request along with the result code, the
    /// responder's current life generation and the resulting rebreather resources.
    /// </summary>
    public readonly struct StrictCombatRebreatherRefillResponse
    {
        public StrictCombatRebreatherRefillResponse(
            StrictCombatRebreatherRefillRequest request,
            StrictCombatRebreatherRefillResult result,
            ulong currentLifeGeneration,
            StrictCombatOwnedRebreatherState resources)
        {
            Request = request;
            Result = result;
            CurrentLifeGeneration = currentLifeGeneration;
            Resources = resources;
        }

        public StrictCombatRebreatherRefillRequest Request { get; }
        public StrictCombatRebreatherRefillResult Result { get; }
        public ulong CurrentLifeGeneration { get; }
        public StrictCombatOwnedRebreatherState Resources { get; }

        /// <summary>
        /// Result codes above 8 are rejected, resources must be present, and provisioned resources
        /// need a nonzero life generation. An Accepted reply must match the request's life
        /// generation and mode, be provisioned with a nonzero last refill sequence, and advance the
        /// revision. With expected revision 5, a plain request needs exactly 6, and a progress
        /// request accepts any value from 6 up. ExpectedRevision must be below ulong.MaxValue so
        /// the +1 cannot wrap to 0.
        /// </summary>
        public bool IsValid =>
            Request.IsValid &&
            (byte)Result <= 8 &&
            Resources != null &&
            (!Resources.IsProvisioned || CurrentLifeGeneration != 0) &&
            (Result != StrictCombatRebreatherRefillResult.Accepted ||
                CurrentLifeGeneration == Request.LifeGeneration &&
                Resources.IsProvisioned &&
                Request.ExpectedRevision < ulong.MaxValue &&
                (Request.AllowsTimedProgress
                    ? Resources.Revision > Request.ExpectedRevision
                    : Resources.Revision == Request.ExpectedRevision + 1) &&
                Resources.RefillMode == Request.Mode &&
                Resources.LastRefillSequence != 0);
    }

    public static class StrictCombatRebreatherRefillProtocol
    {
        public const byte Version = 1;
        public const ulong Capability = 512;
        public const ulong RequiredCapabilities = 780;
        /// <summary>
        /// Request layout: magic at 0..3, variant at 4, message kind 1 at 5 and mode at 6, then a
        /// zero byte at 7 and the 56-byte binding at 8..63. Sequence sits at 64, life generation at
        /// 72, expected revision at 80, and zeros fill 88..95.
        /// </summary>
        public const int RequestLength = 96;
        /// <summary>
        /// Response layout: magic, variant, kind 2 at 5, result at 6, zero at 7, and the embedded
        /// 96-byte request at 8..103. Current life generation is at 104, the provisioned flag at
        /// 112, refill mode at 113, and zeros at 114..119. Revision is at 120, capacity at 128, air
        /// at 136, remaining refill air at 144, last refill sequence at 152, canisters at 160, and
        /// zeros fill 164..167.
        /// </summary>
        public const int ResponseLength = 168;

        private const uint Magic = 0x4652534D; // MSRF

        public static bool TryWriteRequest(
            in StrictCombatRebreatherRefillRequest value,
            Span<byte> destination,
            out int written)
        {
            return TryWriteRequest(value, destination, false, out written);
        }

        public static bool TryWriteProgressRequest(
            in StrictCombatRebreatherRefillRequest value,
            Span<byte> destination,
            out int written)
        {
            return TryWriteRequest(value, destination, true, out written);
        }

        private static bool TryWriteRequest(
            in StrictCombatRebreatherRefillRequest value,
            Span<byte> destination,
            bool progress,
            out int written)
        {
            written = 0;
            // A request whose AllowsTimedProgress disagrees with the form being written is
            // refused, so the flag and the variant byte never disagree in written output.
            if (destination.Length < RequestLength || !value.IsValid ||
                value.AllowsTimedProgress != progress)
                return false;
            Span<byte> buffer = destination.Slice(0, RequestLength);
            buffer.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, Magic);
            buffer[4] = progress
                ? (byte)2
                : (byte)1;
            buffer[5] = 1;
            buffer[6] = (byte)value.Mode;
            // The binding must encode to exactly 56 bytes to fill 8..63; otherwise the call fails
            // after the buffer has been partly written.
            if (!StrictCombatProtocol.TryWriteBinding(
                    value.Binding,
                    buffer.Slice(8, 56),
                    out int bindingLength) ||
                bindingLength != 56)
                return false;
            BinaryPrimitives.WriteUInt64LittleEndian(buffer.Slice(64), value.Sequence);
            BinaryPrimitives.WriteUInt64LittleEndian(buffer.Slice(72), value.LifeGeneration);
            BinaryPrimitives.WriteUInt64LittleEndian(buffer.Slice(80), value.ExpectedRevision);
            written = RequestLength;
            return true;
        }

        public static bool TryReadRequest(
            ReadOnlySpan<byte> source,
            out StrictCombatRebreatherRefillRequest value)
        {
            return TryReadRequest(source, false, out value);
        }

        public static bool TryReadProgressRequest(
            ReadOnlySpan<byte> source,
            out StrictCombatRebreatherRefillRequest value)
        {
            return TryReadRequest(source, true, out value);
        }

        private static bool TryReadRequest(
            ReadOnlySpan<byte> source,
            bool progress,
            out StrictCombatRebreatherRefillRequest value)
        {
            value = default(StrictCombatRebreatherRefillRequest);
            // Beyond length, magic, variant and kind, only the padding at byte 7 and 88..95 and
            // the binding are checked here. The mode byte's range and the nonzero sequence and
            // life generation are left to IsValid on the parsed value.
            if (source.Length != RequestLength ||
                BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
                source[4] != (progress
                    ? (byte)2
                    : (byte)1) ||
                source[5] != 1 ||
                source[7] != 0 || BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(88)) != 0 ||
                !StrictCombatProtocol.TryReadBinding(source.Slice(8, 56), out StrictCombatBinding binding))
                return false;
            // AllowsTimedProgress comes from the form being read, not from a wire field; the
            // variant byte is what carries it.
            var parsed = new StrictCombatRebreatherRefillRequest(
                binding,
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(64)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(72)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(80)),
                (StrictCombatRebreatherRefillMode)source[6],
                progress);
            if (!parsed.IsValid)
                return false;
            value = parsed;
            return true;
        }

        public static bool TryWriteResponse(
            in StrictCombatRebreatherRefillResponse value,
            Span<byte> destination,
            out int written)
        {
            return TryWriteResponse(value, destination, false, out written);
        }

        public static bool TryWriteProgressResponse(
            in StrictCombatRebreatherRefillResponse value,
            Span<byte> destination,
            out int written)
        {
            return TryWriteResponse(value, destination, true, out written);
        }

        private static bool TryWriteResponse(
            in StrictCombatRebreatherRefillResponse value,
            Span<byte> destination,
            bool progress,
            out int written)
        {
            written = 0;
            // The response's IsValid includes Request.IsValid, and this progress check matches the
            // one in TryWriteRequest. The embedded request write below can therefore fail only if
            // the binding does not encode to 56 bytes.
            if (destination.Length < ResponseLength || !value.IsValid ||
                value.Request.AllowsTimedProgress != progress)
                return false;
            Span<byte> buffer = destination.Slice(0, ResponseLength);
            buffer.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, Magic);
            buffer[4] = progress
                ? (byte)2
                : (byte)1;
            buffer[5] = 2;
            buffer[6] = (byte)value.Result;
            // The request is re-encoded into bytes 8..103 in the same form, so its variant byte at
            // offset 12 equals the outer one at 4.
            if (!TryWriteRequest(value.Request, buffer.Slice(8, RequestLength), progress, out int requestLength) ||
                requestLength != RequestLength)
                return false;
            BinaryPrimitives.WriteUInt64LittleEndian(
                buffer.Slice(104), value.CurrentLifeGeneration);
            StrictCombatOwnedRebreatherState resources = value.Resources;
            // Unprovisioned resources leave flag 112 and everything after it zero from the Clear
            // above, which is exactly what the reader requires. This message carries no worn flag,
            // so byte 114 stays zero.
            if (resources.IsProvisioned)
            {
                buffer[112] = 1;
                buffer[113] = (byte)resources.RefillMode;
                BinaryPrimitives.WriteUInt64LittleEndian(
                    buffer.Slice(120), resources.Revision);
                BinaryPrimitives.WriteInt64LittleEndian(
                    buffer.Slice(128), BitConverter.DoubleToInt64Bits(resources.Capacity));
                BinaryPrimitives.WriteInt64LittleEndian(
                    buffer.Slice(136), BitConverter.DoubleToInt64Bits(resources.Air));
                BinaryPrimitives.WriteInt64LittleEndian(
                    buffer.Slice(144), BitConverter.DoubleToInt64Bits(
                        resources.RemainingRefillAir));
                BinaryPrimitives.WriteUInt64LittleEndian(
                    buffer.Slice(152), resources.LastRefillSequence);
                BinaryPrimitives.WriteInt32LittleEndian(
                    buffer.Slice(160), resources.Canisters);
            }
            written = ResponseLength;
            return true;
        }

        public static bool TryReadResponse(
            ReadOnlySpan<byte> source,
            out StrictCombatRebreatherRefillResponse value)
        {
            return TryReadResponse(source, false, out value);
        }

        public static bool TryReadProgressResponse(
            ReadOnlySpan<byte> source,
            out StrictCombatRebreatherRefillResponse value)
        {
            return TryReadResponse(source, true, out value);
        }

        private static bool TryReadResponse(
            ReadOnlySpan<byte> source,
            bool progress,
            out StrictCombatRebreatherRefillResponse value)
        {
            value = default(StrictCombatRebreatherRefillResponse);
            // The embedded request is parsed in the same progress form, so a response whose inner
            // variant byte differs from the outer one is rejected. Bytes 114..119 and 164..167
            // must be zero in every response.
            if (source.Length != ResponseLength ||
                BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
                source[4] != (progress
                    ? (byte)2
                    : (byte)1) ||
                source[5] != 2 ||
                source[7] != 0 || source[112] > 1 ||
                BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(114)) != 0 ||
                BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(116)) != 0 ||
                BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(164)) != 0 ||
                !TryReadRequest(
                    source.Slice(8, RequestLength),
                    progress,
                    out StrictCombatRebreatherRefillRequest request))
                return false;
            StrictCombatOwnedRebreatherState resources;
            // An unprovisioned response must be zero from 113 to the end, refill mode included.
            if (source[112] == 0)
            {
                for (int i = 113; i < ResponseLength; i++)
                {
                    if (source[i] != 0) return false;
                }
                resources = StrictCombatOwnedRebreatherState.Unprovisioned;
            }
            else if (!StrictCombatOwnedRebreatherState.TryCreate(
                    BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(120)),
                    BitConverter.Int64BitsToDouble(
                        BinaryPrimitives.ReadInt64LittleEndian(source.Slice(128))),
                    BitConverter.Int64BitsToDouble(
                        BinaryPrimitives.ReadInt64LittleEndian(source.Slice(136))),
                    BinaryPrimitives.ReadInt32LittleEndian(source.Slice(160)),
                    (StrictCombatRebreatherRefillMode)source[113],
                    BitConverter.Int64BitsToDouble(
                        BinaryPrimitives.ReadInt64LittleEndian(source.Slice(144))),
                    BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(152)),
                    out resources))
                return false;
            // The result byte is cast unchecked; IsValid then rejects codes above 8 and re-applies
            // the Accepted rules against the embedded request.
            var parsed = new StrictCombatRebreatherRefillResponse(
                request,
                (StrictCombatRebreatherRefillResult)source[6],
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(104)),
                resources);
            if (!parsed.IsValid)
                return false;
            value = parsed;
            return true;
        }
    }
}
