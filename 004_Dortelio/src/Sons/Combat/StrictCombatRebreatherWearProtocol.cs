/*
 * Defines the wear request and response, which carry a requested IsWorn value and the resulting
 * rebreather resources. It encodes them as a 96-byte request and a 168-byte response that embeds
 * the request bytes. The layout matches the refill messages, except that request byte 6 holds the
 * requested worn flag and response byte 114 holds the resources' worn flag. Writers check IsValid
 * before encoding and readers check it on the parsed value. Plain and progress forms differ in
 * variant byte 1 or 2 at offset 4, which must agree with the request's AllowsTimedProgress.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons.Combat
{
    /// <summary>
    /// Wear request: unlike the refill request it has no refill mode, and byte 6 on the wire
    /// carries IsWorn as 0 or 1.
    /// </summary>
    public readonly struct StrictCombatRebreatherWearRequest
    {
        /// <summary>
        /// The five-argument form yields a plain request, which can be written only through
        /// TryWriteRequest.
        /// </summary>
        public StrictCombatRebreatherWearRequest(
            StrictCombatBinding binding,
            ulong sequence,
            ulong lifeGeneration,
            ulong expectedRevision,
            bool isWorn)
            : this(binding, sequence, lifeGeneration, expectedRevision, isWorn, false)
        {
        }

        public StrictCombatRebreatherWearRequest(
            StrictCombatBinding binding,
            ulong sequence,
            ulong lifeGeneration,
            ulong expectedRevision,
            bool isWorn,
            bool allowsTimedProgress)
        {
            Binding = binding;
            Sequence = sequence;
            LifeGeneration = lifeGeneration;
            ExpectedRevision = expectedRevision;
            IsWorn = isWorn;
            AllowsTimedProgress = allowsTimedProgress;
        }

        public StrictCombatBinding Binding { get; }
        public ulong Sequence { get; }
        public ulong LifeGeneration { get; }
        public ulong ExpectedRevision { get; }
        public bool IsWorn { get; }
        public bool AllowsTimedProgress { get; }
        /// <summary>
        /// ExpectedRevision is unchecked and may be 0; IsWorn has no invalid value.
        /// </summary>
        public bool IsValid => StrictCombatProtocol.IsValidBinding(Binding) &&
            Sequence != 0 && LifeGeneration != 0;
        /// <summary>
        /// Compares every field, the timed-progress flag included, with bindings compared through
        /// SameBinding.
        /// </summary>
        public bool SameRequest(in StrictCombatRebreatherWearRequest other)
        {
            return Binding.SameBinding(other.Binding) &&
                Sequence == other.Sequence &&
                LifeGeneration == other.LifeGeneration &&
                ExpectedRevision == other.ExpectedRevision &&
                IsWorn == other.IsWorn &&
                AllowsTimedProgress == other.AllowsTimedProgress;
        }
    }

    public readonly struct StrictCombatRebreatherWearResponse
    {
        public StrictCombatRebreatherWearResponse(
            StrictCombatRebreatherWearRequest request,
            StrictCombatRebreatherWearResult result,
            ulong currentLifeGeneration,
            StrictCombatOwnedRebreatherState resources)
        {
            Request = request;
            Result = result;
            CurrentLifeGeneration = currentLifeGeneration;
            Resources = resources;
        }

        public StrictCombatRebreatherWearRequest Request { get; }
        public StrictCombatRebreatherWearResult Result { get; }
        public ulong CurrentLifeGeneration { get; }
        public StrictCombatOwnedRebreatherState Resources { get; }

        /// <summary>
        /// Result codes above 9 are rejected, and provisioned resources need a nonzero life
        /// generation and wear state. Accepted and Unchanged both require the request's life
        /// generation, provisioned resources and an IsWorn equal to the requested one; they differ
        /// in revision. With expected revision 5, plain Accepted needs exactly 6 and plain
        /// Unchanged exactly 5. Progress Accepted needs 6 or more, and progress Unchanged 5 or
        /// more. Only Accepted needs ExpectedRevision below ulong.MaxValue, since only it adds 1.
        /// Other result codes get just the general checks.
        /// </summary>
        public bool IsValid =>
            Request.IsValid &&
            (byte)Result <= 9 &&
            Resources != null &&
            (!Resources.IsProvisioned ||
                (CurrentLifeGeneration != 0 && Resources.HasWearState)) &&
            (Result != StrictCombatRebreatherWearResult.Accepted ||
                CurrentLifeGeneration == Request.LifeGeneration &&
                Resources.IsProvisioned &&
                Resources.IsWorn == Request.IsWorn &&
                Request.ExpectedRevision < ulong.MaxValue &&
                (Request.AllowsTimedProgress
                    ? Resources.Revision > Request.ExpectedRevision
                    : Resources.Revision == Request.ExpectedRevision + 1)) &&
            (Result != StrictCombatRebreatherWearResult.Unchanged ||
                CurrentLifeGeneration == Request.LifeGeneration &&
                Resources.IsProvisioned &&
                Resources.IsWorn == Request.IsWorn &&
                (Request.AllowsTimedProgress
                    ? Resources.Revision >= Request.ExpectedRevision
                    : Resources.Revision == Request.ExpectedRevision));
    }

    public static class StrictCombatRebreatherWearProtocol
    {
        public const byte Version = 1;
        public const ulong Capability = 1024;
        public const ulong RequiredCapabilities = 1292;
        /// <summary>
        /// Request offsets match the refill request, except that byte 6 holds IsWorn instead of a
        /// refill mode.
        /// </summary>
        public const int RequestLength = 96;
        /// <summary>
        /// Response offsets match the refill response, with the resources' worn flag at 114 and
        /// zero bytes at 115..119 and 164..167.
        /// </summary>
        public const int ResponseLength = 168;

        private const uint Magic = 0x5752534D; // MSRW

        public static bool TryWriteRequest(
            in StrictCombatRebreatherWearRequest value,
            Span<byte> destination,
            out int written)
        {
            return TryWriteRequest(value, destination, false, out written);
        }

        public static bool TryWriteProgressRequest(
            in StrictCombatRebreatherWearRequest value,
            Span<byte> destination,
            out int written)
        {
            return TryWriteRequest(value, destination, true, out written);
        }

        private static bool TryWriteRequest(
            in StrictCombatRebreatherWearRequest value,
            Span<byte> destination,
            bool progress,
            out int written)
        {
            written = 0;
            // The progress check ties AllowsTimedProgress to variant byte 4, so the flag needs no
            // field of its own on the wire.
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
            // IsWorn is stored as 0 or 1; the reader rejects any larger value.
            buffer[6] = (byte)(value.IsWorn ? 1 : 0);
            // The binding must fill exactly 56 bytes at 8..63; on failure the method returns after
            // the buffer has been partly written.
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
            out StrictCombatRebreatherWearRequest value)
        {
            return TryReadRequest(source, false, out value);
        }

        public static bool TryReadProgressRequest(
            ReadOnlySpan<byte> source,
            out StrictCombatRebreatherWearRequest value)
        {
            return TryReadRequest(source, true, out value);
        }

        private static bool TryReadRequest(
            ReadOnlySpan<byte> source,
            bool progress,
            out StrictCombatRebreatherWearRequest value)
        {
            value = default(StrictCombatRebreatherWearRequest);
            // Checks the fixed framing, that the worn byte is 0 or 1, that byte 7 and bytes 88..95
            // are zero, and that the binding parses. The nonzero sequence and life generation are
            // left to IsValid.
            if (source.Length != RequestLength ||
                BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
                source[4] != (progress
                    ? (byte)2
                    : (byte)1) ||
                source[5] != 1 ||
                source[6] > 1 || source[7] != 0 ||
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(88)) != 0 ||
                !StrictCombatProtocol.TryReadBinding(source.Slice(8, 56), out StrictCombatBinding binding))
                return false;
            // AllowsTimedProgress is taken from the form being read.
            var parsed = new StrictCombatRebreatherWearRequest(
                binding,
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(64)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(72)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(80)),
                source[6] == 1,
                progress);
            if (!parsed.IsValid)
                return false;
            value = parsed;
            return true;
        }

        public static bool TryWriteResponse(
            in StrictCombatRebreatherWearResponse value,
            Span<byte> destination,
            out int written)
        {
            return TryWriteResponse(value, destination, false, out written);
        }

        public static bool TryWriteProgressResponse(
            in StrictCombatRebreatherWearResponse value,
            Span<byte> destination,
            out int written)
        {
            return TryWriteResponse(value, destination, true, out written);
        }

        private static bool TryWriteResponse(
            in StrictCombatRebreatherWearResponse value,
            Span<byte> destination,
            bool progress,
            out int written)
        {
            written = 0;
            // A valid response in the matching progress form also passes TryWriteRequest's own
            // checks, so only the binding encoding can still fail there.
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
            // The request re-encoded at 8..103 shares the outer progress form, so its variant byte
            // at 12 matches byte 4.
            if (!TryWriteRequest(value.Request, buffer.Slice(8, RequestLength), progress, out int requestLength) ||
                requestLength != RequestLength)
                return false;
            BinaryPrimitives.WriteUInt64LittleEndian(
                buffer.Slice(104), value.CurrentLifeGeneration);
            StrictCombatOwnedRebreatherState resources = value.Resources;
            // Unprovisioned resources stay all zero from 112 on, which the reader demands.
            // Provisioned resources reaching this point have wear state, because IsValid required
            // HasWearState.
            if (resources.IsProvisioned)
            {
                buffer[112] = 1;
                buffer[113] = (byte)resources.RefillMode;
                buffer[114] = resources.IsWorn ? (byte)1 : (byte)0;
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
            out StrictCombatRebreatherWearResponse value)
        {
            return TryReadResponse(source, false, out value);
        }

        public static bool TryReadProgressResponse(
            ReadOnlySpan<byte> source,
            out StrictCombatRebreatherWearResponse value)
        {
            return TryReadResponse(source, true, out value);
        }

        private static bool TryReadResponse(
            ReadOnlySpan<byte> source,
            bool progress,
            out StrictCombatRebreatherWearResponse value)
        {
            value = default(StrictCombatRebreatherWearResponse);
            // Beyond the refill response's checks, the worn byte must be 0 or 1 and byte 115 must
            // be zero. The embedded request must also parse in the same progress form.
            if (source.Length != ResponseLength ||
                BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
                source[4] != (progress
                    ? (byte)2
                    : (byte)1) ||
                source[5] != 2 ||
                source[7] != 0 || source[112] > 1 || source[114] > 1 ||
                source[115] != 0 ||
                BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(116)) != 0 ||
                BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(164)) != 0 ||
                !TryReadRequest(
                    source.Slice(8, RequestLength),
                    progress,
                    out StrictCombatRebreatherWearRequest request))
                return false;
            StrictCombatOwnedRebreatherState resources;
            // An unprovisioned response must be zero from 113 to the end, so its worn byte is 0
            // too.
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
                    source[114] == 1,
                    out resources))
                return false;
            // The result byte is cast unchecked; IsValid rejects codes above 9 and applies the
            // Accepted and Unchanged rules against the embedded request.
            var parsed = new StrictCombatRebreatherWearResponse(
                request,
                (StrictCombatRebreatherWearResult)source[6],
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(104)),
                resources);
            if (!parsed.IsValid)
                return false;
            value = parsed;
            return true;
        }
    }
}
