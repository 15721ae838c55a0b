/*
 * Packs a crafting-effect frame into a fixed little-endian layout and parses it back with strict
 * checks. Write lays out a 128-byte header followed by one 12-byte row per counter. TryRead
 * accepts only buffers with that same layout, so bytes that Write leaves zero must still be zero.
 * A frame is either a receipt with no rows or a data frame carrying an offset/total window of
 * rows.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons;

internal static class CraftEffectWire
{
    private const uint Magic = 0x4543_504D; // MPCE
    private const int HeaderLength = 128;
    /// <summary>
    /// Each row holds three Int32 values: item ID, before and after.
    /// </summary>
    private const int RowLength = sizeof(int) * 3;
    internal const int RowsPerFrame = 10; private const int Receipt = 2;
    /// <summary>
    /// 128 + 12 * 10 = 248 bytes, and TryRead rejects anything longer.
    /// </summary>
    internal const int MaximumLength = HeaderLength + RowLength * RowsPerFrame;

    /// <summary>
    /// Returns 128 + 12 * rows bytes, for example 164 for three rows. The span must be at least
    /// that long or slicing throws. Clearing first leaves bytes 7 and 126-127 zero, as TryRead
    /// requires.
    /// </summary>
    internal static int Write(in CraftEffectFrame frame, Span<byte> bytes)
    {
        var count = frame.Rows?.Length ?? 0;
        var length = HeaderLength + count * RowLength;
        bytes[..length].Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = 1;
        bytes[5] = frame.IsReceipt ? (byte)Receipt : (byte)1;
        bytes[6] = (byte)(frame.RecipeWasNew != false ? 1 : 0);
        frame.MigrationId.TryWriteBytes(bytes.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..], frame.Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..], frame.NetworkId);
        // Each hex fingerprint decodes into a 32-byte field. A shorter string leaves the field's
        // tail zero, and a longer one makes CopyTo throw.
        Convert.FromHexString(frame.BaselineFingerprint).CopyTo(bytes.Slice(40, 32));
        Convert.FromHexString(frame.RecipeFingerprint).CopyTo(bytes.Slice(72, 32));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[104..], frame.Request);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[112..], frame.Transaction);
        // The checked casts throw rather than wrap when a value exceeds 65535.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[120..], checked((ushort)frame.Total));
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[122..], checked((ushort)frame.Offset));
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[124..], checked((ushort)count));
        for (var i = 0; i < count; i++)
        {
            var row = bytes.Slice(HeaderLength + i * RowLength, RowLength);
            BinaryPrimitives.WriteInt32LittleEndian(row, frame.Rows![i].ItemId);
            BinaryPrimitives.WriteInt32LittleEndian(row[4..], frame.Rows![i].Before);
            BinaryPrimitives.WriteInt32LittleEndian(row[8..], frame.Rows![i].After);
        }
        return length;
    }

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out CraftEffectFrame frame)
    {
        frame = default;
        if (bytes.Length < HeaderLength || bytes.Length > MaximumLength ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic || bytes[4] != 1 || bytes[5] is < 1 or > 2 || bytes[6] > 1 || bytes[7] != 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(bytes[126..]) != 0) return false;
        var total = BinaryPrimitives.ReadUInt16LittleEndian(bytes[120..]);
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(bytes[122..]);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(bytes[124..]);
        var receipt = bytes[5] == Receipt;
        // A receipt must carry zero total, offset, row count and flag byte. A data frame needs 1
        // to 10 rows whose window fits inside total: total 25 with offset 20 accepts five rows but
        // not six. The exact-length check allows no trailing bytes.
        if (count > RowsPerFrame || bytes.Length != HeaderLength + count * RowLength ||
            (receipt ? total != 0 || offset != 0 || count != 0 || bytes[6] != 0 : total <= 0 || total > HeaderLength || count == 0 || offset + count > total)) return false;
        var rows = new CraftCounter[count];
        for (var i = 0; i < count; i++)
        {
            var row = bytes.Slice(HeaderLength + i * RowLength, RowLength);
            rows[i] = new(BinaryPrimitives.ReadInt32LittleEndian(row), BinaryPrimitives.ReadInt32LittleEndian(row[4..]),
                BinaryPrimitives.ReadInt32LittleEndian(row[8..]));
            // Each counter must name a positive item and rise strictly from a non-negative
            // starting value.
            if (rows[i].ItemId <= 0 || rows[i].Before < 0 || rows[i].After <= rows[i].Before) return false;
        }
        frame = new(new(bytes.Slice(8, 16)), BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]), Convert.ToHexString(bytes.Slice(40, 32)), Convert.ToHexString(bytes.Slice(72, 32)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[104..]), BinaryPrimitives.ReadUInt64LittleEndian(bytes[112..]),
            receipt, bytes[6] != 0, total, offset, rows);
        // frame is already filled when this identity check fails, so callers must go by the return
        // value.
        return frame.MigrationId != Guid.Empty && frame.Generation != 0 && frame.NetworkId != 0 && frame.Request != 0 && frame.Transaction != 0;
    }
}
