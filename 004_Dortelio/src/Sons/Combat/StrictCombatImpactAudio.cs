/*
 * Holds one impact-sound event and converts it to and from a fixed 104-byte little-endian record.
 * TryWrite and TryRead both gate on IsValid, so a record is only produced or accepted when every
 * identifier is nonzero, the position is finite and the sound is in range. TryRead also rejects
 * any other length and any nonzero reserved byte; TryWrite keeps those bytes zero by clearing the
 * record first.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace Dortelio.Sons.Combat;

public readonly struct StrictCombatImpactAudio
{
    /// <summary>
    /// Only the binding's Epoch, Generation and ActorNetworkId are kept, so TryRead can rebuild an
    /// equal value from those three fields alone.
    /// </summary>
    public StrictCombatImpactAudio(
        StrictCombatBinding receiver, ulong receiverLifeGeneration,
        ulong sequence, ulong shooterActorNetworkId,
        ulong shooterLifeGeneration, ulong shotSequence,
        ulong impactSequence, Vector3 position, BallisticImpactSound sound)
    {
        ReceiverEpoch = receiver.Epoch;
        ReceiverGeneration = receiver.Generation;
        ReceiverActorNetworkId = receiver.ActorNetworkId;
        ReceiverLifeGeneration = receiverLifeGeneration;
        Sequence = sequence;
        ShooterActorNetworkId = shooterActorNetworkId;
        ShooterLifeGeneration = shooterLifeGeneration;
        ShotSequence = shotSequence;
        ImpactSequence = impactSequence;
        Position = position;
        Sound = sound;
    }
    public Guid ReceiverEpoch { get; }
    public ulong ReceiverGeneration { get; }
    public ulong ReceiverActorNetworkId { get; }
    public ulong ReceiverLifeGeneration { get; }
    public ulong Sequence { get; }
    public ulong ShooterActorNetworkId { get; }
    public ulong ShooterLifeGeneration { get; }
    public ulong ShotSequence { get; }
    public ulong ImpactSequence { get; }
    public Vector3 Position { get; }
    public BallisticImpactSound Sound { get; }
    /// <summary>
    /// NaN or infinite coordinates fail. The Sound range check also rejects arbitrary bytes that
    /// TryRead casts to the enum.
    /// </summary>
    public bool IsValid =>
        ReceiverEpoch != Guid.Empty && ReceiverGeneration != 0UL &&
        ReceiverActorNetworkId != 0UL && ReceiverLifeGeneration != 0UL &&
        Sequence != 0UL && ShooterActorNetworkId != 0UL &&
        ShooterLifeGeneration != 0UL && ShotSequence != 0UL &&
        ImpactSequence != 0UL && float.IsFinite(Position.X) &&
        float.IsFinite(Position.Y) && float.IsFinite(Position.Z) &&
        Sound >= BallisticImpactSound.HardSurface &&
        Sound <= BallisticImpactSound.Wood;
}

public static class StrictCombatImpactAudioProtocol
{
    public const ulong Capability = 1UL << 6;
    public const byte Version = 1;
    /// <summary>
    /// Layout: bytes 0-3 magic, 4 and 5 version, 6 sound, 7 zero, 8-23 epoch, eight 8-byte
    /// identifiers from 24 to 87, position X, Y and Z at 88, 92 and 96, and 100-103 zero.
    /// </summary>
    public const int Length = 104;
    private const uint Magic = 0x4941534DU;

    public static bool TryWrite(
        in StrictCombatImpactAudio value, Span<byte> destination,
        out int written)
    {
        written = 0;
        // A longer destination is accepted, but only its first 104 bytes are written. On failure,
        // written stays 0.
        if (!value.IsValid || destination.Length < Length) return false;
        Span<byte> record = destination[..Length];
        // Clearing leaves byte 7 and bytes 100-103 zero, which TryRead requires.
        record.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(record, Magic);
        record[4] = Version;
        record[5] = Version;
        record[6] = (byte)value.Sound;
        // Guid.TryWriteBytes and the Guid(ReadOnlySpan<byte>) constructor in TryRead use the same
        // 16-byte order, so the epoch round-trips.
        value.ReceiverEpoch.TryWriteBytes(record.Slice(8, 16));
        Write(record, 24, value.ReceiverGeneration);
        Write(record, 32, value.ReceiverActorNetworkId);
        Write(record, 40, value.ReceiverLifeGeneration);
        Write(record, 48, value.Sequence);
        Write(record, 56, value.ShooterActorNetworkId);
        Write(record, 64, value.ShooterLifeGeneration);
        Write(record, 72, value.ShotSequence);
        Write(record, 80, value.ImpactSequence);
        BinaryPrimitives.WriteSingleLittleEndian(
            record.Slice(88, 4), value.Position.X);
        BinaryPrimitives.WriteSingleLittleEndian(
            record.Slice(92, 4), value.Position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(
            record.Slice(96, 4), value.Position.Z);
        written = Length;
        return true;
    }

    public static bool TryRead(
        ReadOnlySpan<byte> source, out StrictCombatImpactAudio value)
    {
        value = default;
        // Unlike TryWrite's at-least check, the length here must be exactly 104, and both version
        // bytes must match.
        if (source.Length != Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
            source[4] != Version || source[5] != Version || source[7] != 0 ||
            BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(100, 4)) != 0U)
            return false;
        // The fourth argument is zero because the record does not carry it, and the audio
        // constructor reads only the other three.
        StrictCombatBinding owner = new(
            new Guid(source.Slice(8, 16)), Read(source, 24), Read(source, 32),
            0U);
        StrictCombatImpactAudio audio = new(
            owner, Read(source, 40), Read(source, 48), Read(source, 56),
            Read(source, 64), Read(source, 72), Read(source, 80),
            new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(88, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(92, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(96, 4))),
            (BallisticImpactSound)source[6]);
        // Field checks run after decoding, so a zero identifier, a non-finite coordinate or an
        // out-of-range sound byte still fails and leaves value at default.
        if (!audio.IsValid) return false;
        value = audio;
        return true;
    }

    private static void Write(
        Span<byte> record, int offset, ulong value)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(
            record.Slice(offset, 8), value);
    }
    private static ulong Read(ReadOnlySpan<byte> record, int offset)
    {
        return BinaryPrimitives.ReadUInt64LittleEndian(
            record.Slice(offset, 8));
    }
}
