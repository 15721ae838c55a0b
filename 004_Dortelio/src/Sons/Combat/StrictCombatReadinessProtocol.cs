/*
 * Encodes a readiness check as fixed-size records. The request wraps a full combat binding record
 * plus a request id, a life generation and an observed revision; the response repeats the request
 * and adds a result and the current revision. TryWriteCommon builds and TryReadCommon parses the
 * shared layout of both records, and the embedded binding goes through StrictCombatProtocol so its
 * own header and checks apply. The response is the request's 104 bytes with the result in byte 6
 * and the current revision appended at 104.
 */
using System.Buffers.Binary;

namespace Dortelio.Sons.Combat;

public readonly struct StrictCombatReadinessRequest
{
    public StrictCombatReadinessRequest(
        StrictCombatBinding binding,
        Guid requestId,
        ulong lifeGeneration,
        ulong observedRevision)
    {
        Binding = binding;
        RequestId = requestId;
        LifeGeneration = lifeGeneration;
        ObservedRevision = observedRevision;
    }

    public StrictCombatBinding Binding { get; }
    public Guid RequestId { get; }
    public ulong LifeGeneration { get; }
    public ulong ObservedRevision { get; }

    /// <summary>
    /// Requires a valid binding and a nonzero request id, life generation and observed revision.
    /// </summary>
    public bool IsValid =>
        StrictCombatProtocol.IsValidBinding(Binding) && RequestId != Guid.Empty &&
        LifeGeneration != 0 && ObservedRevision != 0;

    /// <summary>
    /// Exact comparison of every field, with the binding compared through SameBinding.
    /// </summary>
    public bool SameRequest(in StrictCombatReadinessRequest other) =>
        Binding.SameBinding(other.Binding) && RequestId == other.RequestId &&
        LifeGeneration == other.LifeGeneration &&
        ObservedRevision == other.ObservedRevision;
}

public readonly struct StrictCombatReadinessResponse
{
    public StrictCombatReadinessResponse(
        StrictCombatReadinessRequest request,
        StrictCombatReadinessResult result,
        ulong currentRevision)
    {
        Request = request;
        Result = result;
        CurrentRevision = currentRevision;
    }

    public StrictCombatReadinessRequest Request { get; }
    public StrictCombatReadinessResult Result { get; }
    public ulong CurrentRevision { get; }

    /// <summary>
    /// Accepted requires the current revision to have caught up. With observed 5, current 4 cannot
    /// be Accepted, but current 5 or 7 can.
    /// </summary>
    public bool IsValid =>
        Request.IsValid && Result <= StrictCombatReadinessResult.GenerationOverflow &&
        CurrentRevision != 0 &&
        (Result != StrictCombatReadinessResult.Accepted ||
            CurrentRevision >= Request.ObservedRevision);

    /// <summary>
    /// Equal only when request, result and current revision all match.
    /// </summary>
    public bool SameResponse(in StrictCombatReadinessResponse other) =>
        Request.SameRequest(other.Request) && Result == other.Result &&
        CurrentRevision == other.CurrentRevision;
}

public static class StrictCombatReadinessProtocol
{
    public const byte Version = 1;
    /// <summary>
    /// Bit 13 is this protocol's own flag; RequiredCapabilities also demands both combat bits,
    /// giving bits 2, 3 and 13.
    /// </summary>
    public const ulong Capability = 1UL << 13;
    public const ulong RequiredCapabilities =
        StrictCombatProtocol.RequiredCapabilities | Capability;
    /// <summary>
    /// Layout: header bytes 0-15, binding record at 16-71, request id at 72-87, life generation at
    /// 88, observed revision at 96; the response adds the current revision at 104.
    /// </summary>
    public const int RequestLength = 104;
    public const int ResponseLength = 112;
    private const uint Magic = 0x5952534D;
    private const byte RequestKind = 1;
    private const byte ResponseKind = 2;

    /// <summary>
    /// Validates before writing, then fills only the first 104 bytes through TryWriteCommon.
    /// </summary>
    public static bool TryWriteRequest(
        in StrictCombatReadinessRequest value,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (destination.Length < RequestLength || !value.IsValid ||
            !TryWriteCommon(destination[..RequestLength], RequestKind, value))
        {
            return false;
        }
        written = RequestLength;
        return true;
    }

    public static bool TryReadRequest(
        ReadOnlySpan<byte> source,
        out StrictCombatReadinessRequest value)
    {
        value = default;
        // Byte 6 holds the result in responses, so a request must have it zero; TryReadCommon
        // checks only bytes 7-15.
        if (!TryReadCommon(source, RequestLength, RequestKind, out var request) ||
            source[6] != 0)
        {
            return false;
        }
        value = request;
        return true;
    }

    public static bool TryWriteResponse(
        in StrictCombatReadinessResponse value,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (destination.Length < ResponseLength || !value.IsValid)
        {
            return false;
        }
        Span<byte> record = destination[..ResponseLength];
        if (!TryWriteCommon(record, ResponseKind, value.Request))
        {
            return false;
        }
        // Written after TryWriteCommon, whose Clear would otherwise wipe the result byte.
        record[6] = (byte)value.Result;
        BinaryPrimitives.WriteUInt64LittleEndian(record[RequestLength..], value.CurrentRevision);
        written = ResponseLength;
        return true;
    }

    public static bool TryReadResponse(
        ReadOnlySpan<byte> source,
        out StrictCombatReadinessResponse value)
    {
        value = default;
        if (!TryReadCommon(source, ResponseLength, ResponseKind, out var request))
        {
            return false;
        }
        // The result byte is cast unchecked; IsValid rejects values above GenerationOverflow and
        // an Accepted result whose current revision is behind the observed one.
        var candidate = new StrictCombatReadinessResponse(
            request,
            (StrictCombatReadinessResult)source[6],
            BinaryPrimitives.ReadUInt64LittleEndian(source[RequestLength..]));
        if (!candidate.IsValid)
        {
            return false;
        }
        value = candidate;
        return true;
    }

    /// <summary>
    /// Clears the record and writes this protocol's magic, version and kind. It then hands bytes
    /// 16-71 to StrictCombatProtocol.TryWriteBinding, which nests a complete binding record with
    /// its own header, and fails if the binding is invalid.
    /// </summary>
    private static bool TryWriteCommon(
        Span<byte> record,
        byte kind,
        in StrictCombatReadinessRequest request)
    {
        record.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(record, Magic);
        record[4] = Version;
        record[5] = kind;
        if (!StrictCombatProtocol.TryWriteBinding(
                request.Binding,
                record.Slice(16, StrictCombatProtocol.BindingLength),
                out int bindingWritten) ||
            bindingWritten != 56)
        {
            return false;
        }
        request.RequestId.TryWriteBytes(record.Slice(72, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(record[88..], request.LifeGeneration);
        BinaryPrimitives.WriteUInt64LittleEndian(record[96..], request.ObservedRevision);
        return true;
    }

    /// <summary>
    /// Mirrors TryWriteCommon: exact length, matching header, zero bytes 7-15, and an embedded
    /// binding that passes TryReadBinding on its exact 56-byte slice. Byte 6 is left for the caller
    /// to check.
    /// </summary>
    private static bool TryReadCommon(
        ReadOnlySpan<byte> source,
        int length,
        byte kind,
        out StrictCombatReadinessRequest request)
    {
        request = default;
        if (source.Length != length ||
            BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
            source[4] != Version || source[5] != kind ||
            !IsZero(source[7..16]) ||
            !StrictCombatProtocol.TryReadBinding(
                source.Slice(16, StrictCombatProtocol.BindingLength),
                out var binding))
        {
            return false;
        }
        var candidate = new StrictCombatReadinessRequest(
            binding,
            new Guid(source.Slice(72, 16)),
            BinaryPrimitives.ReadUInt64LittleEndian(source[88..]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[96..]));
        if (!candidate.IsValid)
        {
            return false;
        }
        request = candidate;
        return true;
    }

    /// <summary>
    /// Returns true for an empty span.
    /// </summary>
    private static bool IsZero(ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes)
        {
            if (value != 0)
            {
                return false;
            }
        }
        return true;
    }
}
