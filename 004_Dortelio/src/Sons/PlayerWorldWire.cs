/*
 * Encodes and decodes player-world frames as fixed 160-byte little-endian records. Write places
 * each field at a fixed offset behind a magic number and a version byte. TryRead reverses that
 * layout and rejects any buffer whose size, header, padding, intent fields or kind-specific
 * transaction and result-world pairing is inconsistent.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Sons.Gameplay;

namespace Dortelio.Sons;

internal static class PlayerWorldWire
{
    /// <summary>
    /// Total frame size: the last field, ResultWorld, ends at offset 152 + 8.
    /// </summary>
    internal const int Length = 160;
    private const uint Magic = 0x5749504Du;

    /// <summary>
    /// Compares only the first four bytes with Magic and checks nothing else.
    /// </summary>
    internal static bool IsFrame(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= sizeof(uint) && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal static void Write(in PlayerWorldFrame frame, Span<byte> bytes)
    {
        // Clearing first leaves byte 7 and bytes 108-111 zero, as TryRead requires. The buffer
        // must hold at least Length bytes, or the slices throw.
        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = 1;
        bytes[5] = (byte)frame.Kind;
        bytes[6] = (byte)frame.Intent.Action;
        frame.MigrationId.TryWriteBytes(bytes.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..], frame.Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..], frame.NetworkId);
        // Both fingerprints are hex text decoding to at most 32 bytes. Odd-length text, non-hex
        // text, or text longer than 64 digits throws.
        Convert.FromHexString(frame.Fingerprint).CopyTo(bytes.Slice(40, 32));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[72..], frame.Request);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[80..], frame.Intent.World);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[88..], frame.Intent.Key);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[96..], frame.Intent.ItemId);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[100..], frame.Intent.BeforeQuantity);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[104..], frame.Intent.Slot);
        Convert.FromHexString(frame.Intent.ModuleFingerprint).CopyTo(bytes.Slice(112, 32));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[144..], frame.Transaction);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[152..], frame.ResultWorld);
    }

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerWorldFrame frame)
    {
        frame = default;
        // Rejects a wrong length, magic or version, nonzero padding, a kind outside 1-7 and an
        // action above 3 before any field is parsed.
        if (bytes.Length != Length || !IsFrame(bytes) || bytes[4] != 1 || bytes[7] != 0 ||
            bytes[5] is < 1 or > 7 || bytes[6] > 3 ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[108..]) != 0)
            return false;
        PlayerWorldIntent intent = new((InventoryStorage.TransferKind)bytes[6],
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[80..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[88..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[96..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[100..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[104..]),
            Convert.ToHexString(bytes.Slice(112, 32)));
        // The item ID must be in 1..MaxItemId and the prior quantity must not be negative. Grants
        // carry no key, while other actions need a key and a nonzero prior quantity. Drop has no
        // world and every other action needs one. Pickup and Drop use slot -1, and the rest use
        // slots 0-11.
        if (intent.ItemId is <= 0 or > ServerInventory.MaxItemId || intent.BeforeQuantity < 0 ||
            (intent.IsGrant ? intent.Key != 0 : intent.Key == 0 || intent.BeforeQuantity == 0) ||
            (intent.Action == InventoryStorage.TransferKind.Drop ? intent.World != 0 : intent.World == 0) ||
            (intent.Action is InventoryStorage.TransferKind.Pickup or InventoryStorage.TransferKind.Drop ? intent.Slot != -1 : intent.Slot is < 0 or > 11))
            return false;
        frame = new(new(bytes.Slice(8, 16)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]),
            Convert.ToHexString(bytes.Slice(40, 32)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[72..]),
            intent,
            (PlayerWorldMessage)bytes[5],
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[144..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[152..]));
        // A Request has neither a transaction nor a result world, and a Reserved frame adds a
        // transaction. Applied needs both, with ResultWorld equal to the intent world unless
        // dropping. Rejected and Unconfirmed carry no result world. Other kinds allow either no
        // result world or the Applied pairing.
        return frame.MigrationId != Guid.Empty &&
            frame.Generation != 0 &&
            frame.NetworkId != 0 &&
            frame.Request != 0 &&
            (frame.Kind switch
            {
                PlayerWorldMessage.Request => frame.Transaction == 0 && frame.ResultWorld == 0,
                PlayerWorldMessage.Reserved => frame.Transaction != 0 && frame.ResultWorld == 0,
                PlayerWorldMessage.Applied => frame.Transaction != 0 && frame.ResultWorld != 0 &&
                    (intent.Action == InventoryStorage.TransferKind.Drop || frame.ResultWorld == intent.World),
                PlayerWorldMessage.Rejected or PlayerWorldMessage.Unconfirmed => frame.ResultWorld == 0,
                _ => frame.ResultWorld == 0 || (frame.Transaction != 0 &&
                    (intent.Action == InventoryStorage.TransferKind.Drop || frame.ResultWorld == intent.World))
            });
    }
}
