/*
 * Pairs an impact-audio event with a unit surface normal and serializes the pair as a 124-byte
 * record whose bytes 8-111 are a complete impact-audio record. Writing and reading hand that inner
 * block to StrictCombatImpactAudioProtocol, so its header and field checks apply unchanged. The
 * normal is checked afterwards.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace Dortelio.Sons.Combat;

public readonly struct StrictCombatImpactPresentation
{
    public StrictCombatImpactPresentation(StrictCombatImpactAudio audio, Vector3 normal)
    {
        Audio = audio;
        Normal = normal;
    }
    public StrictCombatImpactAudio Audio { get; }
    public Vector3 Normal { get; }
    public bool IsValid
    {
        get
        {
            if (!Audio.IsValid || !float.IsFinite(Normal.X) ||
                !float.IsFinite(Normal.Y) || !float.IsFinite(Normal.Z))
                return false;
            // This is the squared length, summed in double. The 0.99 to 1.01 band allows for
            // rounding: (0.6, 0.8, 0) gives 1.0 and passes, while (1, 1, 0) gives 2 and fails.
            double length = (double)Normal.X * Normal.X +
                            (double)Normal.Y * Normal.Y +
                            (double)Normal.Z * Normal.Z;
            return length >= 0.99D && length <= 1.01D;
        }
    }
}

public static class StrictCombatImpactPresentationProtocol
{
    public const ulong Capability = 1UL << 7;
    public const byte Version = 1;
    /// <summary>
    /// Layout: bytes 0-3 magic, 4 version, 5-7 zero, 8-111 the audio record, and 112-123 normal X,
    /// Y and Z.
    /// </summary>
    public const int Length = 124;
    public const uint Magic = 0x5049534DU;

    public static bool TryWrite(
        in StrictCombatImpactPresentation value, Span<byte> destination,
        out int written)
    {
        written = 0;
        if (!value.IsValid || destination.Length < Length) return false;
        Span<byte> record = destination[..Length];
        record.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(record, Magic);
        record[4] = Version;
        // The slice is exactly the audio record's length, so the inner write fills bytes 8-111 and
        // rechecks the audio fields itself.
        if (!StrictCombatImpactAudioProtocol.TryWrite(
            value.Audio, record.Slice(8, 104), out _)) return false;
        BinaryPrimitives.WriteSingleLittleEndian(
            record.Slice(112, 4), value.Normal.X);
        BinaryPrimitives.WriteSingleLittleEndian(
            record.Slice(116, 4), value.Normal.Y);
        BinaryPrimitives.WriteSingleLittleEndian(
            record.Slice(120, 4), value.Normal.Z);
        written = Length;
        return true;
    }

    public static bool TryRead(
        ReadOnlySpan<byte> source, out StrictCombatImpactPresentation value)
    {
        value = default;
        // Bytes 5-7 must be zero. The nested TryRead then needs its 104-byte slice to carry its
        // own valid header and zero reserved bytes.
        if (source.Length != Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
            source[4] != Version || source[5] != 0 || source[6] != 0 ||
            source[7] != 0 ||
            !StrictCombatImpactAudioProtocol.TryRead(
                source.Slice(8, 104), out StrictCombatImpactAudio audio))
            return false;
        StrictCombatImpactPresentation presentation = new(
            audio,
            new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(112, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(116, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(120, 4))));
        if (!presentation.IsValid) return false;
        value = presentation;
        return true;
    }
}
