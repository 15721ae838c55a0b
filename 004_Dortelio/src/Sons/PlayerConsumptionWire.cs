/*
 * Serializes a player consumption frame into a fixed 348-byte little-endian record and parses it
 * back with validation. Write lays out a 104-byte header with the action fields and request,
 * followed by two 84-byte number blocks and a 76-byte debit block. TryRead accepts a buffer only
 * if it has exactly that length, the expected header, a permitted kind, consistent debit presence
 * and positive identifiers.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons;

internal static class PlayerConsumptionWire
{
    private const uint Magic = 0x4349504D;
    private const byte Version = 7, SchemaSize = 84, DebitSchemaSize = 76;
    /// <summary>
    /// 104 + 84 * 2 + 76 = 348 bytes. Write slices up to this offset, so a shorter span throws
    /// instead of truncating.
    /// </summary>
    internal const int Length = 104 + SchemaSize * 2 + DebitSchemaSize;
    internal static void Write(in PlayerConsumptionFrame frame, Span<byte> bytes)
    {
        // Clearing first leaves bytes 6 and 7 as zero, which TryRead requires as reserved padding.
        bytes.Clear(); BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = Version; bytes[5] = (byte)frame.Action.Kind;
        frame.Action.MigrationId.TryWriteBytes(bytes.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..], frame.Action.Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..], frame.Action.NetworkId);
        // The fingerprint occupies bytes 40 to 71, so its hex text decodes to at most 32 bytes;
        // TryRead always returns it as upper-case hex.
        Convert.FromHexString(frame.Action.Fingerprint).CopyTo(bytes.Slice(40, 32));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[72..], frame.Action.Transaction);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[80..], frame.Action.Key);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[88..], frame.Action.ItemId);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[92..], frame.Action.BeforeQuantity);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[96..], frame.Request);
        // Before, After and Debit follow the header back to back at offsets 104, 188 and 272.
        frame.Before.Write(bytes.Slice(104, SchemaSize));
        frame.After.Write(bytes.Slice(104 + SchemaSize, SchemaSize));
        frame.Debit.Write(bytes.Slice(104 + SchemaSize * 2, DebitSchemaSize));
    }
    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerConsumptionFrame frame)
    {
        frame = default;
        // The kind byte must fall within the enum range from ConsumeRequest to MagazineSpawn
        // inclusive.
        if (bytes.Length != Length || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic || bytes[4] != Version
            || ((PlayerInventoryMessage)bytes[5]) is < PlayerInventoryMessage.ConsumeRequest or > PlayerInventoryMessage.MagazineSpawn || bytes[6] != 0 || bytes[7] != 0) return false;
        var action = new PlayerInventoryFrame(new Guid(bytes.Slice(8, 16)), BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]), Convert.ToHexString(bytes.Slice(40, 32)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[72..]), BinaryPrimitives.ReadUInt64LittleEndian(bytes[80..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[88..]), 1, BinaryPrimitives.ReadInt32LittleEndian(bytes[92..]),
            (PlayerInventoryMessage)bytes[5]);
        // A ConsumeRequest must carry a default debit, and every kind except ConsumeRequest and
        // ConsumeRejected must carry a non-default one; ConsumeRejected may carry either.
        if (!ConsumptionDebit.TryRead(bytes.Slice(104 + SchemaSize * 2, DebitSchemaSize), out var debit) ||
            (action.Kind is not (PlayerInventoryMessage.ConsumeRequest or PlayerInventoryMessage.ConsumeRejected) && debit == default) ||
            (action.Kind == PlayerInventoryMessage.ConsumeRequest && debit != default)) return false;
        frame = new(action, BinaryPrimitives.ReadUInt64LittleEndian(bytes[96..]),
            ConsumptionNumbers.Read(bytes.Slice(104, SchemaSize)),
            ConsumptionNumbers.Read(bytes.Slice(104 + SchemaSize, SchemaSize)), debit);
        // On failure here the out frame is already filled; callers must use only the return value
        // to decide validity.
        return action.MigrationId != Guid.Empty && action.Generation > 0 && action.NetworkId > 0 && action.Transaction > 0 &&
            action.Key > 0 && action.ItemId > 0 && action.BeforeQuantity > 0 && frame.Request > 0 && frame.Before.IsFinite && frame.After.IsFinite;
    }
}
