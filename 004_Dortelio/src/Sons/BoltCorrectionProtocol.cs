/*
 * Encodes and decodes fixed 64-byte little-endian records of three kinds: a property binding, a
 * correction that adds a revision and scalar bits, and a receipt that echoes a correction with an
 * apply result in byte 7. Writers check IsValid first, then clear the record and place fields at
 * fixed offsets. Readers require the exact length, magic, version, kind and zeroed reserved bytes,
 * then rebuild the value and run the same IsValid checks, so any record that decodes also passes
 * them.
 */
using System.Buffers.Binary;

namespace Dortelio.Sons;

/// <summary>
/// Identifies the exact declared property across remote reconstruction.
/// </summary>
public readonly record struct BoltCorrectionBinding(
    Guid Id,
    ulong Generation,
    ulong EntityNetworkId,
    int StateTypeId,
    int PropertyIndex,
    BoltScalarKind Kind)
{
    /// <summary>
    /// A binding needs a non-empty Id, a non-zero generation and entity id, a non-negative state
    /// type and an index in 0..1023, so an index of 1024 or -1 fails; only the three scalar kinds
    /// can be carried.
    /// </summary>
    public bool IsValid =>
        Id != Guid.Empty && Generation > 0 &&
        EntityNetworkId != 0 && StateTypeId >= 0 &&
        PropertyIndex is >= 0 and <= 1023 &&
        (Kind == BoltScalarKind.Boolean ||
            Kind == BoltScalarKind.Int32 ||
            Kind == BoltScalarKind.Single);
}

public readonly record struct BoltCorrection(
    BoltCorrectionBinding Binding,
    ulong Revision,
    BoltScalar Value)
{
    /// <summary>
    /// Boolean bits above 1 are refused, so a valid Boolean is always 0 or 1 on the wire;
    /// non-finite singles are refused through IsValidServerValue.
    /// </summary>
    public bool IsValid =>
        Binding.IsValid && Revision > 0 &&
        Value.Kind == Binding.Kind && Value.IsValidServerValue &&
        (Value.Kind != BoltScalarKind.Boolean || Value.Bits <= 1);
}

public static class BoltCorrectionProtocol
{
    public const ulong Capability = 0x4000;
    public const byte Version = 1;
    /// <summary>
    /// Writers accept a larger destination but fill only the first 64 bytes, while readers reject
    /// any other length.
    /// </summary>
    public const int MessageLength = 64;

    private const uint Magic = 0x4350534D; // "MSPC" little-endian.
    private const byte BindingKind = 1;
    private const byte CorrectionKind = 2;
    private const byte ReceiptKind = 3;

    public static bool TryWriteBinding(
        in BoltCorrectionBinding value,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (destination.Length < MessageLength || !value.IsValid)
            return false;
        WriteBinding(destination[..MessageLength], BindingKind, value);
        written = MessageLength;
        return true;
    }

    public static bool TryReadBinding(
        ReadOnlySpan<byte> source,
        out BoltCorrectionBinding value)
    {
        value = default;
        // A binding record leaves byte 7 and bytes 48 through 59 unused, so any non-zero byte
        // there makes the record invalid.
        if (!TryReadHeader(source, BindingKind, out BoltCorrectionBinding binding) ||
            source[7] != 0 ||
            BinaryPrimitives.ReadUInt64LittleEndian(source[48..]) != 0 ||
            BinaryPrimitives.ReadUInt32LittleEndian(source[56..]) != 0)
            return false;
        value = binding;
        return true;
    }

    public static bool TryWriteCorrection(
        in BoltCorrection value,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (destination.Length < MessageLength || !value.IsValid)
            return false;
        WriteCorrection(destination[..MessageLength], CorrectionKind, value);
        written = MessageLength;
        return true;
    }

    public static bool TryReadCorrection(
        ReadOnlySpan<byte> source,
        out BoltCorrection value)
    {
        value = default;
        // Byte 7 is used only by receipts, so a correction must keep it zero.
        if (!TryReadHeader(source, CorrectionKind, out BoltCorrectionBinding binding) ||
            source[7] != 0)
            return false;
        return TryReadValue(source, binding, out value);
    }

    public static bool TryWriteReceipt(
        in BoltCorrection value,
        BoltCorrectionApplyResult result,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (destination.Length < MessageLength ||
            !value.IsValid ||
            !IsValidResult(result))
            return false;
        Span<byte> record = destination[..MessageLength];
        // A receipt is a correction record written with its own kind; byte 7, which WriteBinding
        // cleared, is then set to the result.
        WriteCorrection(record, ReceiptKind, value);
        record[7] = (byte)result;
        written = MessageLength;
        return true;
    }

    public static bool TryReadReceipt(
        ReadOnlySpan<byte> source,
        out BoltCorrection value,
        out BoltCorrectionApplyResult result)
    {
        value = default;
        result = BoltCorrectionApplyResult.None;
        if (!TryReadHeader(source, ReceiptKind, out BoltCorrectionBinding binding))
            return false;
        // The raw byte is cast before it is checked, so values outside the four accepted results
        // fail IsValidResult instead of throwing.
        BoltCorrectionApplyResult decoded =
            (BoltCorrectionApplyResult)source[7];
        if (!IsValidResult(decoded) ||
            !TryReadValue(source, binding, out value))
            return false;
        result = decoded;
        return true;
    }

    private static void WriteBinding(
        Span<byte> record,
        byte kind,
        in BoltCorrectionBinding value)
    {
        // Clearing first keeps byte 7 and bytes 48 through 63 zero in binding records, which the
        // readers check.
        record.Clear();
        // Layout: 0-3 magic, 4 version, 5 record kind, 6 scalar kind, 8-23 Guid, 24-31 entity id,
        // 32-35 state type, 36-39 property index, 40-47 generation; corrections add 48-55 revision
        // and 56-59 value bits, and 60-63 stay zero in every kind.
        BinaryPrimitives.WriteUInt32LittleEndian(record, Magic);
        record[4] = Version;
        record[5] = kind;
        record[6] = (byte)value.Kind;
        value.Id.TryWriteBytes(record.Slice(8, sizeof(ulong) * 2));
        BinaryPrimitives.WriteUInt64LittleEndian(
            record[24..],
            value.EntityNetworkId);
        BinaryPrimitives.WriteInt32LittleEndian(
            record[32..],
            value.StateTypeId);
        BinaryPrimitives.WriteInt32LittleEndian(
            record[36..],
            value.PropertyIndex);
        BinaryPrimitives.WriteUInt64LittleEndian(
            record[40..],
            value.Generation);
    }

    private static void WriteCorrection(
        Span<byte> record,
        byte kind,
        in BoltCorrection value)
    {
        WriteBinding(record, kind, value.Binding);
        BinaryPrimitives.WriteUInt64LittleEndian(record[48..], value.Revision);
        BinaryPrimitives.WriteUInt32LittleEndian(
            record[56..],
            value.Value.Bits);
    }

    private static bool TryReadHeader(
        ReadOnlySpan<byte> source,
        byte kind,
        out BoltCorrectionBinding binding)
    {
        binding = default;
        // Bytes 60 through 63 are reserved and must be zero for all three kinds.
        if (source.Length != MessageLength ||
            BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
            source[4] != Version ||
            source[5] != kind ||
            BinaryPrimitives.ReadUInt32LittleEndian(source[60..]) != 0)
            return false;
        var decoded = new BoltCorrectionBinding(
            new Guid(source.Slice(8, sizeof(ulong) * 2)),
            BinaryPrimitives.ReadUInt64LittleEndian(source[40..]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[24..]),
            BinaryPrimitives.ReadInt32LittleEndian(source[32..]),
            BinaryPrimitives.ReadInt32LittleEndian(source[36..]),
            (BoltScalarKind)source[6]);
        // Out-of-range fields, such as an unknown scalar kind byte or a generation of zero, are
        // rejected here before any caller sees them.
        if (!decoded.IsValid) return false;
        binding = decoded;
        return true;
    }

    private static bool TryReadValue(
        ReadOnlySpan<byte> source,
        in BoltCorrectionBinding binding,
        out BoltCorrection value)
    {
        value = default;
        // The scalar kind comes from the binding, so a kind mismatch cannot occur here; a revision
        // of zero, a non-finite single or Boolean bits above 1 still fail IsValid.
        var decoded = new BoltCorrection(
            binding,
            BinaryPrimitives.ReadUInt64LittleEndian(source[48..]),
            new BoltScalar(
                binding.Kind,
                BinaryPrimitives.ReadUInt32LittleEndian(source[56..])));
        if (!decoded.IsValid) return false;
        value = decoded;
        return true;
    }

    /// <summary>
    /// None is excluded, so a receipt always carries one of the four outcomes.
    /// </summary>
    private static bool IsValidResult(BoltCorrectionApplyResult result) =>
        result == BoltCorrectionApplyResult.Applied ||
        result == BoltCorrectionApplyResult.Unchanged ||
        result == BoltCorrectionApplyResult.Rejected ||
        result == BoltCorrectionApplyResult.Unconfirmed;
}
