/*
 * Encodes and decodes four fixed-length respawn records, namely request, offer, report and
 * outcome, as little-endian bytes sharing a 72-byte request prefix. Each writer rejects invalid
 * values and zeroes its record first. Each reader requires the exact length, the matching magic,
 * version and kind, zero padding and a value whose IsValid holds.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace Dortelio.Sons.Combat;

public static class StrictCombatRespawnProtocol
{
    public const ulong Capability = 0x10;
    public const ulong RequiredCapabilities = 0x1C;
    private const uint Magic = 0x5253534DU;
    public const byte Version = 1;
    private const byte RequestKind = 1;
    private const byte OfferKind = 2;
    private const byte ReportKind = 3;
    private const byte OutcomeKind = 4;
    public const int RequestLength = 72;
    public const int OfferLength = 120;
    public const int ReportLength = 96;
    public const int OutcomeLength = 152;
    public const uint MaximumLifetimeMs = 15000;
    public const uint RetryIntervalMs = 500;
    public const int MaximumAttempts = 8;

    public static bool TryWriteRequest(in StrictCombatRespawnRequest value,
        Span<byte> destination, out int written)
    {
        written = 0;
        if (destination.Length < RequestLength || !value.IsValid) return false;
        WriteCommon(destination[..RequestLength], RequestKind, in value);
        written = RequestLength;
        return true;
    }

    public static bool TryReadRequest(ReadOnlySpan<byte> source,
        out StrictCombatRespawnRequest value)
    {
        // A request record is the prefix alone, 72 bytes.
        return TryReadCommon(source, RequestLength, RequestKind, out value);
    }

    public static bool TryWriteOffer(in StrictCombatRespawnOffer value,
        Span<byte> destination, out int written)
    {
        written = 0;
        if (destination.Length < OfferLength || !value.IsValid) return false;
        var output = destination[..OfferLength];
        // Offer layout after the prefix: 72–87 operation id, 88–99 position X, Y, Z, 100–115
        // rotation X, Y, Z, W, 116–119 zero.
        WriteCommon(output, OfferKind, value.Request);
        // The span after the prefix has 48 bytes, so the 16-byte write fits; Guid's own byte order
        // is used here and by new Guid(span) in the reader.
        value.OperationId.TryWriteBytes(output[RequestLength..]);
        WriteFloat(output, 88, value.Position.X);
        WriteFloat(output, 92, value.Position.Y);
        WriteFloat(output, 96, value.Position.Z);
        WriteFloat(output, 100, value.Rotation.X);
        WriteFloat(output, 104, value.Rotation.Y);
        WriteFloat(output, 108, value.Rotation.Z);
        WriteFloat(output, 112, value.Rotation.W);
        written = OfferLength;
        return true;
    }

    public static bool TryReadOffer(ReadOnlySpan<byte> source,
        out StrictCombatRespawnOffer value)
    {
        value = default;
        if (!TryReadCommon(source, OfferLength, OfferKind, out var request)
            || !IsZero(source[116..120])) return false;
        var parsed = new StrictCombatRespawnOffer(
            request, new Guid(source[RequestLength..88]),
            new Vector3(ReadFloat(source, 88), ReadFloat(source, 92),
                ReadFloat(source, 96)),
            new Quaternion(ReadFloat(source, 100), ReadFloat(source, 104),
                ReadFloat(source, 108), ReadFloat(source, 112)));
        if (!parsed.IsValid) return false;
        value = parsed;
        return true;
    }

    public static bool TryWriteReport(in StrictCombatRespawnReport value,
        Span<byte> destination, out int written)
    {
        written = 0;
        if (destination.Length < ReportLength || !value.IsValid) return false;
        var output = destination[..ReportLength];
        WriteCommon(output, ReportKind, value.Request);
        value.OperationId.TryWriteBytes(output[RequestLength..]);
        // Placement fits in the single byte at 88; bytes 89–95 stay zero from the clear, as
        // TryReadReport demands.
        output[88] = (byte)value.Placement;
        written = ReportLength;
        return true;
    }

    public static bool TryReadReport(ReadOnlySpan<byte> source,
        out StrictCombatRespawnReport value)
    {
        value = default;
        if (!TryReadCommon(source, ReportLength, ReportKind, out var request)
            || !IsZero(source[89..96])) return false;
        var parsed = new StrictCombatRespawnReport(request,
            new Guid(source[RequestLength..88]),
            (StrictCombatRespawnPlacement)source[88]);
        if (!parsed.IsValid) return false;
        value = parsed;
        return true;
    }

    public static bool TryWriteOutcome(in StrictCombatRespawnOutcome value,
        Span<byte> destination, out int written)
    {
        written = 0;
        if (destination.Length < OutcomeLength || !value.IsValid) return false;
        var output = destination[..OutcomeLength];
        WriteCommon(output, OutcomeKind, value.Request);
        value.OperationId.TryWriteBytes(output[RequestLength..]);
        // Outcome layout: 88 result, 96 revision, 104 life generation, 112 health, 116 maximum
        // health, 120 magazine, 124 reserve, 128 reload rounds, 132–143 reload, fire and downed
        // remaining ms, 144 life stage, 145 flags, 146–151 zero.
        output[88] = (byte)value.Result;
        var state = value.State;
        BinaryPrimitives.WriteUInt64LittleEndian(output[96..],
            state.Revision);
        BinaryPrimitives.WriteUInt64LittleEndian(output[104..],
            state.LifeGeneration);
        WriteFloat(output, 112, state.Health);
        WriteFloat(output, 116, state.MaximumHealth);
        BinaryPrimitives.WriteInt32LittleEndian(output[120..],
            state.Magazine);
        BinaryPrimitives.WriteInt32LittleEndian(output[124..], state.Reserve);
        BinaryPrimitives.WriteInt32LittleEndian(output[128..],
            state.ReloadRounds);
        BinaryPrimitives.WriteUInt32LittleEndian(output[132..],
            state.ReloadRemainingMs);
        BinaryPrimitives.WriteUInt32LittleEndian(output[136..],
            state.FireRemainingMs);
        BinaryPrimitives.WriteUInt32LittleEndian(output[140..],
            state.DownedRemainingMs);
        output[144] = (byte)state.LifeStage;
        // Bit 0 holds OwnsPistol and bit 1 holds Equipped; the reader rejects any other bit.
        output[145] =
            (byte)((state.OwnsPistol ? 1 : 0) | (state.Equipped ? 2 : 0));
        written = OutcomeLength;
        return true;
    }

    public static bool TryReadOutcome(ReadOnlySpan<byte> source,
        out StrictCombatRespawnOutcome value)
    {
        value = default;
        if (!TryReadCommon(source, OutcomeLength, OutcomeKind,
                out var request)
            || !IsZero(source[89..96]) || !IsZero(source[146..152])
            || (source[145] & unchecked((byte)~0b11)) != 0) return false;
        var flags = source[145];
        // The constructor's argument order differs from the wire order: revision, the two flags,
        // magazine, reserve, reload rounds, reload and fire remaining, life stage, life
        // generation, health, maximum health, then downed remaining.
        var state = new StrictCombatSnapshot(
            BinaryPrimitives.ReadUInt64LittleEndian(source[96..]),
            (flags & 1) != 0, (flags & 2) != 0,
            BinaryPrimitives.ReadInt32LittleEndian(source[120..]),
            BinaryPrimitives.ReadInt32LittleEndian(source[124..]),
            BinaryPrimitives.ReadInt32LittleEndian(source[128..]),
            BinaryPrimitives.ReadUInt32LittleEndian(source[132..]),
            BinaryPrimitives.ReadUInt32LittleEndian(source[136..]),
            (StrictCombatLifeStage)source[144],
            BinaryPrimitives.ReadUInt64LittleEndian(source[104..]),
            ReadFloat(source, 112), ReadFloat(source, 116),
            BinaryPrimitives.ReadUInt32LittleEndian(source[140..]));
        var parsed = new StrictCombatRespawnOutcome(request,
            new Guid(source[RequestLength..88]),
            (StrictCombatRespawnResult)source[88],
            state);
        if (!parsed.IsValid) return false;
        value = parsed;
        return true;
    }

    /// <summary>
    /// Prefix layout: 0–3 magic, 4 version, 5 kind, 6–7 zero, 8–23 binding epoch, 24 generation, 32
    /// actor network id, 40 reload duration ms, 44–47 zero, 48–63 request id, 64 life generation.
    /// The clear covers the whole record, including any kind-specific tail.
    /// </summary>
    private static void WriteCommon(Span<byte> record, byte kind,
        in StrictCombatRespawnRequest request)
    {
        record.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(record, Magic);
        record[4] = Version;
        record[5] = kind;
        request.Binding.Epoch.TryWriteBytes(record[8..24]);
        BinaryPrimitives.WriteUInt64LittleEndian(record[24..],
            request.Binding.Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(record[32..],
            request.Binding.ActorNetworkId);
        BinaryPrimitives.WriteUInt32LittleEndian(record[40..],
            request.Binding.ReloadDurationMs);
        request.RequestId.TryWriteBytes(record[48..64]);
        BinaryPrimitives.WriteUInt64LittleEndian(record[64..],
            request.LifeGeneration);
    }

    private static bool TryReadCommon(ReadOnlySpan<byte> source, int length,
        byte kind, out StrictCombatRespawnRequest request)
    {
        request = default;
        // Checking the kind byte keeps one record type from being parsed as another, even though
        // all of them share this prefix.
        if (source.Length != length
            || BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic
            || source[4] != Version || source[5] != kind
            || !IsZero(source[6..8]) || !IsZero(source[44..48])) return false;
        var binding = new StrictCombatBinding(
            new Guid(source[8..24]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[24..]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[32..]),
            BinaryPrimitives.ReadUInt32LittleEndian(source[40..]));
        var parsed = new StrictCombatRespawnRequest(binding,
            new Guid(source[48..64]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[64..]));
        if (!parsed.IsValid) return false;
        request = parsed;
        return true;
    }

    /// <summary>
    /// An empty span counts as zero.
    /// </summary>
    private static bool IsZero(ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes) if (value != 0) return false;
        return true;
    }

    /// <summary>
    /// Raw bits are stored, so every float, including -0 and NaN payloads, reads back
    /// bit-identical; range checks are left to IsValid.
    /// </summary>
    private static void WriteFloat(Span<byte> record, int offset, float value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(record[offset..],
            BitConverter.SingleToInt32Bits(value));
    }

    private static float ReadFloat(ReadOnlySpan<byte> record, int offset)
    {
        return BitConverter.Int32BitsToSingle(
            BinaryPrimitives.ReadInt32LittleEndian(record[offset..]));
    }
}
