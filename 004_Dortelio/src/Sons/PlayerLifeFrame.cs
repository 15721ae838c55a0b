/*
 * Encodes and decodes a fixed 96-byte little-endian frame that carries one player's life-state
 * command or acknowledgement. Write accepts only a valid frame and a buffer of exactly that size.
 * TryRead checks the length, the leading marker, that byte 4 is 2 and that the last eight bytes
 * are zero, then rebuilds the frame and returns whether it passes IsValid. SameCommand matches an
 * acknowledgement to its command by ignoring Kind.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using Sons.Player.Stats;

namespace Dortelio.Sons;

internal readonly record struct PlayerLifeFrame(
    PlayerLifeMessage Kind,
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    ulong LifeGeneration,
    ulong Sequence,
    ulong SurvivalRevision,
    ulong IntakeTransaction,
    PlayerLifePhase Phase,
    PlayerLifeSourceAction Action,
    DeathType DeathType,
    float Health,
    float TargetHealth,
    float BurnTime
) : IEquatable<PlayerLifeFrame> {
    /// <summary>
    /// Layout: bytes 0–3 marker, 4 fixed value 2, 5 Kind, 6 Phase, 7 Action, 8–23 MigrationId,
    /// 24–71 six ulongs in declaration order, 72 Health, 76 TargetHealth, 80 DeathType as int32, 84
    /// BurnTime, and 88–95 left zero.
    /// </summary>
    internal const int Length = 96;
    private const uint Magic = 0x464C504Du;

    /// <summary>
    /// Sequence must fit in 32 bits and be nonzero. Phase is tied to Action: StartDeath needs
    /// Downed, ResetFromHeal needs Reviving with positive Health and TargetHealth, and Respawn
    /// needs Dead. SurvivalRevision and IntakeTransaction are not checked.
    /// </summary>
    internal bool IsValid => Kind is PlayerLifeMessage.Command or PlayerLifeMessage.Acknowledgement
        && MigrationId != Guid.Empty && Generation != 0 && NetworkId != 0 && LifeGeneration != 0
        && Sequence is > 0 and <= uint.MaxValue
        && float.IsFinite(Health) && Health >= 0f && float.IsFinite(TargetHealth) && TargetHealth >= 0f
        && Enum.IsDefined(DeathType) && float.IsFinite(BurnTime) && BurnTime >= 0f
        && ((Action == PlayerLifeSourceAction.StartDeath && Phase == PlayerLifePhase.Downed)
            || (Action == PlayerLifeSourceAction.ResetFromHeal && Phase == PlayerLifePhase.Reviving && Health > 0f && TargetHealth > 0f)
            || (Action == PlayerLifeSourceAction.Respawn && Phase == PlayerLifePhase.Dead));

    /// <summary>
    /// Both copies get Kind set to Command, so record equality compares every other field. An
    /// acknowledgement that echoes all of a command's fields therefore returns true.
    /// </summary>
    internal bool SameCommand(in PlayerLifeFrame other) => this with { Kind = PlayerLifeMessage.Command } == other with { Kind = PlayerLifeMessage.Command };

    internal static bool Matches(ReadOnlySpan<byte> bytes) => bytes.Length == Length && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal void Write(Span<byte> bytes) {
        if (bytes.Length != Length || !IsValid) throw new ArgumentException("An exact valid life frame is required.");
        // Zeroing first fills the trailing bytes 88–95 that TryRead requires to be zero.
        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = 2;
        bytes[5] = (byte)Kind;
        bytes[6] = (byte)Phase;
        bytes[7] = (byte)Action;
        MigrationId.TryWriteBytes(bytes.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(24), Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(32), NetworkId);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(40), LifeGeneration);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(48), Sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(56), SurvivalRevision);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(64), IntakeTransaction);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(72), Health);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(76), TargetHealth);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.Slice(80), (int)DeathType);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(84), BurnTime);
    }

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerLifeFrame frame) {
        frame = default;
        // If a check here fails, frame stays default.
        if (!Matches(bytes) || bytes[4] != 2 || BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(88)) != 0) return false;
        frame = new PlayerLifeFrame((PlayerLifeMessage)bytes[5], new Guid(bytes.Slice(8, 16)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(24)), BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(32)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(40)), BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(48)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(56)), BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(64)),
            (PlayerLifePhase)bytes[6], (PlayerLifeSourceAction)bytes[7], (DeathType)BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(80)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(72)), BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(76)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(84)));
        // If the decoded fields fail IsValid, frame still holds them but the method returns false,
        // so callers must check the result.
        return frame.IsValid;
    }
}
