/*
 * Models a single equipment change with per-kind validity rules and wraps it in a frame tagged
 * with migration, generation, network and sequence identifiers. The frame has a fixed 60-byte
 * little-endian encoding. Write lays the fields out at fixed offsets. TryRead reverses this and
 * accepts the bytes only if the header, the reserved tail, the change rules and all four non-zero
 * identifiers pass.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons;

/// <summary>
/// FromSlot, ToSlot and Flag default to zero and false, which is what most kinds require.
/// </summary>
public readonly record struct PlayerEquipmentChange(
    PlayerEquipmentKind Kind,
    int Value,
    int FromSlot = 0,
    int ToSlot = 0,
    bool Flag = false)
{
    /// <summary>
    /// Unknown kinds fall to the default arm and are invalid. For example, SlotTransferred with
    /// Value 3, FromSlot 2 and ToSlot 2 fails because the slots must differ.
    /// </summary>
    internal bool IsValid => Kind switch
    {
        PlayerEquipmentKind.HeldRemoved => Value > 0 && FromSlot == 0 && ToSlot == 0,
        PlayerEquipmentKind.RightHandLit => Value == 0 && FromSlot == 0 && ToSlot == 0,
        PlayerEquipmentKind.RaceChanged => Value is >= 0 and <= 7 && FromSlot == 0 && ToSlot == 0 && !Flag,
        PlayerEquipmentKind.SlotTransferred => Value > 0 && !Flag && IsEquipmentSlot(FromSlot) && IsEquipmentSlot(ToSlot) && FromSlot != ToSlot,
        PlayerEquipmentKind.ArmourEquipped or PlayerEquipmentKind.ArmourUnequipped or PlayerEquipmentKind.ArmourBroken
            => Value > 0 && FromSlot == 0 && ToSlot is >= 0 and < 12 && !Flag,
        PlayerEquipmentKind.HeldInitialized or
        PlayerEquipmentKind.ClothingEquipped or PlayerEquipmentKind.ClothingUnequipped
            => Value > 0 && FromSlot == 0 && ToSlot == 0 && !Flag,
        _ => false,
    };

    /// <summary>
    /// Negative slots wrap to large unsigned values, so only 0 through 5 pass.
    /// </summary>
    private static bool IsEquipmentSlot(int slot) => (uint)(global::Sons.Items.Core.EquipmentSlot)slot <= 5u;
}

internal record struct PlayerEquipmentFrame(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    uint Sequence,
    PlayerEquipmentChange Change,
    PlayerEquipmentReceipt Receipt = PlayerEquipmentReceipt.None);

internal static class PlayerEquipmentWire
{
    /// <summary>
    /// The layout is magic 0-3, version 4, receipt 5, kind 6, flag 7, Guid 8-23, generation 24-31,
    /// network id 32-39, sequence 40-43, value 44-47, from 48-51, to 52-55, and reserved zero
    /// 56-59.
    /// </summary>
    internal const int Length = 60;
    private const uint Magic = 0x5145504D;

    internal static void Write(in PlayerEquipmentFrame frame, Span<byte> bytes)
    {
        // Clearing first leaves bytes 56-59 zero, which TryRead demands, so the span must hold at
        // least 60 bytes.
        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = 1; bytes[5] = (byte)frame.Receipt; bytes[6] = (byte)frame.Change.Kind; bytes[7] = (byte)(frame.Change.Flag ? 1 : 0);
        frame.MigrationId.TryWriteBytes(bytes.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(24), frame.Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(32), frame.NetworkId);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(40), frame.Sequence);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.Slice(44), frame.Change.Value);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.Slice(48), frame.Change.FromSlot);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.Slice(52), frame.Change.ToSlot);
    }

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerEquipmentFrame frame)
    {
        frame = default;
        // Receipt bytes above 5 and flag bytes above 1 are rejected before any field is decoded.
        if (bytes.Length != Length || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic || bytes[4] != 1 || bytes[5] > 5 || bytes[7] > 1 || BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(56)) != 0)
        {
            return false;
        }

        var change = new PlayerEquipmentChange(
            (PlayerEquipmentKind)bytes[6],
            BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(44)),
            BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(48)),
            BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(52)),
            bytes[7] != 0);
        // The kind byte is not range-checked earlier, so an unknown kind is rejected here through
        // IsValid.
        if (!change.IsValid)
        {
            return false;
        }

        frame = new PlayerEquipmentFrame(new Guid(bytes.Slice(8, 16)), BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(24)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(32)), BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(40)), change, (PlayerEquipmentReceipt)bytes[5]);
        // The frame is assigned even when this returns false, so callers must check the result
        // before using it.
        return frame.MigrationId != Guid.Empty && frame.Generation != 0 && frame.NetworkId != 0 && frame.Sequence != 0;
    }
}
