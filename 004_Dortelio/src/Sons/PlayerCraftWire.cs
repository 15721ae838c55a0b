/*
 * Encodes and decodes fixed 256-byte crafting frames for a player's craft. A request frame pages
 * up to seven selected ingredient rows, and a result frame carries a transaction range instead.
 * Write places fields at fixed little-endian offsets and packs each hex fingerprint as 32 raw
 * bytes. TryRead checks magic, version, kind and paging rules before rebuilding the frame and
 * turning those bytes back into uppercase hex. SameRequest matches the pages and result of one
 * request, and HashSelections produces a fingerprint that compares with the ones TryRead returns.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons;

/// <summary>
/// A request carries the selected item facts.  A result carries the exact
/// instance transaction range it consumed.
/// </summary>
internal readonly record struct PlayerCraftFrame(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    string BaselineFingerprint,
    ulong Request,
    int RecipeIndex,
    int SelectionCount,
    string SelectionFingerprint,
    PlayerCraftMessage Kind,
    ulong FirstTransaction = 0,
    ulong LastTransaction = 0,
    int Offset = 0,
    CraftIngredient[]? Rows = null,
    string? RecipeFingerprint = null)
{
    /// <summary>
    /// Compares only the identity fields and leaves out Kind, the transactions, Offset and Rows, so
    /// every page of a request and its result match. The generated record equality would also
    /// compare Rows, and only by array reference.
    /// </summary>
    internal bool SameRequest(in PlayerCraftFrame other) =>
        MigrationId == other.MigrationId
        && Generation == other.Generation
        && NetworkId == other.NetworkId
        && Request == other.Request
        && BaselineFingerprint == other.BaselineFingerprint
        && RecipeIndex == other.RecipeIndex
        && SelectionCount == other.SelectionCount
        && SelectionFingerprint == other.SelectionFingerprint
        && RecipeFingerprint == other.RecipeFingerprint;
}

/// <summary>
/// One craft request or exact instance result.  A request carries one page
/// of selected instance rows, and its result carries the exact instance
/// transaction range; the SelectionFingerprint and RecipeFingerprint cover
/// the ordered selected facts.
/// </summary>
internal static class PlayerCraftWire
{
    /// <summary>
    /// Rows start at byte 168 and take 12 bytes each, so seven rows end at byte 252 and the last
    /// four bytes must stay zero.
    /// </summary>
    internal const int Length = 256;
    internal const int RowsPerPacket = 7;
    /// <summary>
    /// TryRead rejects a larger selection count; at seven rows per page, 256 selections need 37
    /// pages.
    /// </summary>
    internal const int MaximumSelections = 256;
    private const uint Magic = 0x4643_504D;
    /// <summary>
    /// TryRead fails on any other version byte.
    /// </summary>
    private const byte Version = 3;

    /// <summary>
    /// Checks only the length and the first four bytes; TryRead adds the remaining rules.
    /// </summary>
    internal static bool IsFrame(ReadOnlySpan<byte> bytes) =>
        bytes.Length == Length
        && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal static void Write(in PlayerCraftFrame frame, Span<byte> bytes)
    {
        // Short fingerprints, unused row slots and padding must read back as zero, and TryRead
        // requires zero bytes after the last row.
        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = Version;
        bytes[5] = (byte)frame.Kind;
        // The checked casts throw OverflowException instead of wrapping when Offset,
        // SelectionCount or the row count do not fit in 16 bits.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[6..], checked((ushort)frame.Offset));
        frame.MigrationId.TryWriteBytes(bytes.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..], frame.Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..], frame.NetworkId);
        // FromHexString throws on odd-length or non-hex text, and CopyTo throws if the decoded
        // value is longer than 32 bytes.
        Convert.FromHexString(frame.BaselineFingerprint).CopyTo(bytes.Slice(40, 32));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[72..], frame.Request);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[80..], frame.RecipeIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[84..], checked((ushort)frame.SelectionCount));
        var rows = frame.Rows?.Length ?? 0;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[86..], checked((ushort)rows));
        Convert.FromHexString(frame.SelectionFingerprint).CopyTo(bytes.Slice(88, 32));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[120..], frame.FirstTransaction);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[128..], frame.LastTransaction);
        // RecipeFingerprint is written for every kind, so it needs a value even on result frames.
        Convert.FromHexString(frame.RecipeFingerprint!).CopyTo(bytes.Slice(136, 32));
        for (var index = 0; index < rows; index++)
            WriteRow(frame.Rows![index], bytes.Slice(168 + index * 12, 12));
    }

    /// <summary>
    /// Returns false with a default frame on any layout or paging failure; if only the final
    /// identity check fails, the built frame is still assigned.
    /// </summary>
    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerCraftFrame frame)
    {
        frame = default;
        // Kind bytes outside 1..7 are rejected before the cast to PlayerCraftMessage.
        if (!IsFrame(bytes) || bytes[4] != Version || bytes[5] < 1 || bytes[5] > 7)
            return false;
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..]);
        var total = BinaryPrimitives.ReadUInt16LittleEndian(bytes[84..]);
        var rows = BinaryPrimitives.ReadUInt16LittleEndian(bytes[86..]);
        var kind = (PlayerCraftMessage)bytes[5];
        var first = BinaryPrimitives.ReadUInt64LittleEndian(bytes[120..]);
        var last = BinaryPrimitives.ReadUInt64LittleEndian(bytes[128..]);
        if (total <= 0 || total > MaximumSelections || rows > RowsPerPacket)
            return false;
        if (kind == PlayerCraftMessage.Request)
        {
            // Pages must tile the selection exactly: for a total of 10 the only valid pages are
            // offset 0 with 7 rows and offset 7 with 3 rows.
            if (first != 0 || last != 0 || rows <= 0
                || offset % RowsPerPacket != 0 || offset >= total
                || rows != Math.Min(RowsPerPacket, total - offset))
                return false;
        }
        else
        {
            // Results carry no rows and no page offset.
            if (offset != 0 || rows != 0)
                return false;
            // Rejected frames carry no transactions. Other results need first at least 2 and at
            // most 384 transactions: first 2 with last 385 passes, and last 386 fails.
            if (kind == PlayerCraftMessage.Rejected)
            {
                if (first != 0 || last != 0)
                    return false;
            }
            else if (first < 2
                     || last < first
                     || last - first >= 384)
                return false;
        }
        // Every byte after the used rows must be zero, which catches stray data and any mismatch
        // with the row count.
        for (int index = 168 + rows * 12; index < Length; index++)
            if (bytes[index] != 0)
                return false;
        var rowsArray = rows == 0 ? null : new CraftIngredient[rows];
        for (var index = 0; index < rows; index++)
        {
            var row = bytes.Slice(168 + index * 12, 12);
            rowsArray![index] = new(BinaryPrimitives.ReadUInt64LittleEndian(row),
                BinaryPrimitives.ReadInt32LittleEndian(row[8..]));
            // A zero instance key or a non-positive quantity fails the whole frame.
            if (rowsArray[index].InstanceKey == 0 || rowsArray[index].Quantity <= 0)
                return false;
        }
        // ToHexString yields uppercase hex, which is the format HashSelections returns.
        frame = new(
            new(bytes.Slice(8, 16)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]),
            Convert.ToHexString(bytes.Slice(40, 32)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[72..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[80..]),
            total,
            Convert.ToHexString(bytes.Slice(88, 32)),
            kind, first, last, offset, rowsArray,
            Convert.ToHexString(bytes.Slice(136, 32)));
        // The identity fields must be non-zero and the recipe index must be in 0..4095.
        return frame.MigrationId != Guid.Empty
            && frame.Generation != 0
            && frame.NetworkId != 0
            && frame.Request != 0
            && frame.RecipeIndex is >= 0 and < 4096;
    }

    /// <summary>
    /// SHA-256 of the ordered rows in their wire encoding, as uppercase hex so it compares with
    /// what TryRead yields. Reordering or changing any row changes the fingerprint.
    /// </summary>
    internal static string HashSelections(CraftIngredient[] rows)
    {
        // Hashes the same 12-byte row encoding used on the wire, so a digest computed from decoded
        // rows matches.
        var bytes = new byte[rows.Length * 12];
        for (var index = 0; index < rows.Length; index++)
            WriteRow(rows[index], bytes.AsSpan(index * 12, 12));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <summary>
    /// Layout of one row: an 8-byte instance key, then a 4-byte quantity, both little-endian.
    /// </summary>
    private static void WriteRow(CraftIngredient row, Span<byte> bytes)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, row.InstanceKey);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[8..], row.Quantity);
    }
}

/// <summary>Exactness of one native crafting acknowledgement.</summary>
public readonly record struct NativeCraftRequestReceipt(
    ulong Request,
    NativeCraftRequestState State,
    ulong Transaction,
    ulong FirstNativeTransaction,
    ulong LastNativeTransaction,
    string Detail);

/// <summary>
/// A transfer's declared item, prior quantity and slot.
/// </summary>
internal readonly record struct PlayerWorldIntent(
    InventoryStorage.TransferKind Action,
    ulong World,
    ulong Key,
    int ItemId,
    int BeforeQuantity,
    int Slot,
    string ModuleFingerprint)
{
    /// <summary>
    /// Withdrawals and pickups count as grants; no other transfer kind does.
    /// </summary>
    internal bool IsGrant => Action is InventoryStorage.TransferKind.Withdrawal
        or InventoryStorage.TransferKind.Pickup;
}
