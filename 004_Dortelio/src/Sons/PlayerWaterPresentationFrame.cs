/*
 * Packs a player's water contact state into a fixed 256-byte little-endian frame and reads it back
 * with validation. Write lays out a header (magic, version 1, flag bits, migration id, four 64-bit
 * counters), then the sample's numbers and vectors in bytes 56–95, then copies a caller-supplied
 * contact block into bytes 96–255. TryRead decodes the same offsets and accepts a frame only if
 * the header, the values and the contact block all pass checks. Matches is a cheap
 * length-and-magic test usable before a full parse.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace Dortelio.Sons;

internal readonly record struct PlayerWaterPresentationFrame(
    Guid MigrationId, ulong Generation, ulong NetworkId, ulong Sequence, ulong ContactGeneration, PlayerWaterContactSample Sample)
{
    /// <summary>
    /// ContactOffset plus ContactLength equals Length, so the contact block fills the frame's tail.
    /// </summary>
    internal const int Length = 256, ContactOffset = 96, ContactLength = 160;
    private const uint Magic = 0x5057504D;
    internal static bool Matches(ReadOnlySpan<byte> bytes) => bytes.Length == Length && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;
    /// <summary>
    /// bytes must hold at least Length bytes, or a write past its end throws.
    /// </summary>
    internal void Write(Span<byte> bytes, ReadOnlySpan<byte> contact)
    {
        // Clearing first leaves reserved bytes 6–7 zero, which TryRead requires, and zeroes any
        // contact bytes not copied.
        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = 1;
        // Each boolean takes one bit; for example InWater and InOcean give 1 | 4 = 5.
        bytes[5] = (byte)((Sample.InWater ? 1 : 0) | (Sample.HasWaterSurface ? 2 : 0) | (Sample.InOcean ? 4 : 0) | (Sample.InCave ? 8 : 0));
        MigrationId.TryWriteBytes(bytes.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..], Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..], NetworkId);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[40..], Sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[48..], ContactGeneration);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[56..], Sample.Frame);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[60..], Sample.Height);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[64..], Sample.Depth);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[68..], Sample.VolumeLevel);
        WriteVector(bytes[72..], Sample.Normal);
        WriteVector(bytes[84..], Sample.SurfaceVelocity);
        // A contact longer than 160 bytes makes CopyTo throw; a shorter one leaves the rest zero.
        contact.CopyTo(bytes[ContactOffset..]);
    }
    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerWaterPresentationFrame frame)
    {
        frame = default;
        if (!Matches(bytes) || bytes[4] != 1 || (bytes[5] & ~15) != 0 || bytes[6] != 0 || bytes[7] != 0) return false;
        var underwaterGeneration = BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]);
        // The sample's second argument comes from the NetworkId slot at offset 32, since Write
        // stores no separate value for it.
        var sample = new PlayerWaterContactSample(BinaryPrimitives.ReadInt32LittleEndian(bytes[56..]), underwaterGeneration,
            (bytes[5] & 1) != 0, (bytes[5] & 2) != 0, (bytes[5] & 4) != 0, (bytes[5] & 8) != 0, BinaryPrimitives.ReadSingleLittleEndian(bytes[60..]),
            BinaryPrimitives.ReadSingleLittleEndian(bytes[64..]), BinaryPrimitives.ReadSingleLittleEndian(bytes[68..]), ReadVector(bytes[72..]), ReadVector(bytes[84..]));
        frame = new(new(bytes.Slice(8, 16)), BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]), underwaterGeneration,
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[40..]), BinaryPrimitives.ReadUInt64LittleEndian(bytes[48..]), sample);
        // frame is already filled when this returns false, so callers must check the result. Every
        // id and counter must be nonzero, all floats finite, and the InWater bit must agree with
        // whether the first contact byte is nonzero.
        return frame.MigrationId != Guid.Empty && frame.Generation != 0 && underwaterGeneration != 0 && frame.Sequence != 0 && frame.ContactGeneration != 0 && sample.Frame >= 0 && float.IsFinite(sample.Height) && float.IsFinite(sample.Depth) && float.IsFinite(sample.VolumeLevel) && Finite(sample.Normal) && Finite(sample.SurfaceVelocity) && sample.InWater == (bytes[ContactOffset] != 0) && PlayerWaterContactAuthority.ValidPresentationContact(bytes[ContactOffset..]);
    }
    private static bool Finite(Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    private static void WriteVector(Span<byte> bytes, Vector3 value) { BinaryPrimitives.WriteSingleLittleEndian(bytes, value.X); BinaryPrimitives.WriteSingleLittleEndian(bytes[4..], value.Y); BinaryPrimitives.WriteSingleLittleEndian(bytes[8..], value.Z); }
    private static Vector3 ReadVector(ReadOnlySpan<byte> bytes) => new(BinaryPrimitives.ReadSingleLittleEndian(bytes), BinaryPrimitives.ReadSingleLittleEndian(bytes[4..]), BinaryPrimitives.ReadSingleLittleEndian(bytes[8..]));
}
