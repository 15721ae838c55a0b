/*
 * Encodes and decodes three fixed-size binary frames: a player's stats, a forced life/water drop
 * transition, and a life-values snapshot. Each is written little-endian into a caller-supplied
 * span. Every frame starts with a four-byte magic, then a version byte at offset 4, a 16-byte
 * migration Guid at 8, and a generation and network id at 24 and 32. Matches is a quick type test
 * by length and magic, while TryRead also checks the version, the reserved zero bytes and field
 * validity. Write clears the span first, so bytes it does not set read back as zero.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons;

internal readonly record struct PlayerStatFrame(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    uint Sequence,
    uint LifeSequence,
    ulong IntakeTransaction,
    PlayerStatValues Values) : IEquatable<PlayerStatFrame>
{
    /// <summary>
    /// The stat frame and the life-values frame are both 256 bytes, so only the magic tells them
    /// apart in Matches.
    /// </summary>
    internal const int Length = 256;
    private const uint Magic = 0x5350504D; // "MPPS"

    internal static bool Matches(ReadOnlySpan<byte> bytes) =>
        bytes.Length == Length &&
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal void Write(Span<byte> bytes)
    {
        // Only the length is checked here; fields are written as given, and TryRead is where zero
        // ids or invalid values are rejected.
        if (bytes.Length != Length)
            throw new ArgumentException("Exact stat frame required.", nameof(bytes));

        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = 2;
        // The slice is exactly 16 bytes, so there is room for the Guid; the boolean result is not
        // checked.
        MigrationId.TryWriteBytes(bytes[8..24]);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..], Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..], NetworkId);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes[40..], Sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes[44..], LifeSequence);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[48..], IntakeTransaction);
        // Values receive the remaining 200 bytes, offsets 56 to 255.
        Values.Write(bytes[56..]);
    }

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerStatFrame frame)
    {
        frame = default;
        // Bytes 5 to 7 are padding that Write leaves zero, and a nonzero byte there rejects the
        // frame.
        if (!Matches(bytes) ||
            bytes[4] != 2 ||
            bytes[5] != 0 || bytes[6] != 0 || bytes[7] != 0)
        {
            return false;
        }

        frame = new PlayerStatFrame(
            new Guid(bytes[8..24]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[40..]),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[44..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[48..]),
            PlayerStatValues.Read(bytes[56..]));
        // The frame is already assigned when this returns false, so callers must ignore it on
        // failure. LifeSequence and IntakeTransaction may be zero.
        return frame.MigrationId != Guid.Empty &&
            frame.Generation != 0 &&
            frame.NetworkId != 0 &&
            frame.Sequence != 0 &&
            frame.Values.IsValid;
    }
}

internal readonly record struct PlayerLifeDropFrame(
    PlayerLifeDropMessage Kind,
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    ulong LifeGeneration,
    ulong Transition,
    PlayerHeldOnlyAuthority.MutationKind DropKind) : IEquatable<PlayerLifeDropFrame>
{
    internal const int Length = 64;
    private const uint Magic = 0x464C504D; // "MPLF"

    /// <summary>
    /// Enum.IsDefined rejects a Kind byte with no named member, such as a corrupt byte 5 read by
    /// TryRead. The drop kind must be one that PlayerHeldOnlyAuthority.IsForcedDrop accepts.
    /// </summary>
    internal bool IsValid =>
        Enum.IsDefined(Kind) &&
            MigrationId != Guid.Empty &&
            Generation != 0 &&
            NetworkId != 0 &&
            LifeGeneration != 0 &&
            Transition != 0 &&
            PlayerHeldOnlyAuthority.IsForcedDrop(DropKind);

    /// <summary>
    /// Sets Kind to Prepare on both copies before record equality, so two frames that differ only
    /// in Kind compare equal.
    /// </summary>
    internal bool SameTransition(in PlayerLifeDropFrame other) =>
        this with { Kind = PlayerLifeDropMessage.Prepare } ==
            other with { Kind = PlayerLifeDropMessage.Prepare };

    internal static bool Matches(ReadOnlySpan<byte> bytes) =>
        bytes.Length == Length &&
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal void Write(Span<byte> bytes)
    {
        // Field validity is enforced before anything is written. The exception names no parameter
        // because either the span or the frame may be the cause.
        if (bytes.Length != Length || !IsValid)
            throw new ArgumentException("An exact forced life/water transition is required.");

        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = 3;
        bytes[5] = (byte)Kind;
        // Kind and DropKind are stored as single bytes at offsets 5 and 6, and byte 7 and offsets
        // 56 to 63 stay zero from the Clear.
        bytes[6] = (byte)DropKind;
        MigrationId.TryWriteBytes(bytes[8..24]);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..], Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..], NetworkId);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[40..], LifeGeneration);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[48..], Transition);
    }

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerLifeDropFrame frame)
    {
        frame = default;
        // The last eight bytes are reserved and must read as zero, as Write leaves them.
        if (!Matches(bytes) ||
            bytes[4] != 3 || bytes[7] != 0 ||
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[56..]) != 0)
        {
            return false;
        }

        frame = new PlayerLifeDropFrame(
            (PlayerLifeDropMessage)bytes[5],
            new Guid(bytes[8..24]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[40..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[48..]),
            (PlayerHeldOnlyAuthority.MutationKind)bytes[6]);
        // As with the stat frame, the out value holds the decoded fields even when this returns
        // false.
        return frame.IsValid;
    }
}

internal readonly record struct PlayerLifeValuesFrame(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    ulong Sequence,
    ulong IntakeTransaction,
    PlayerStatValues Values) : IEquatable<PlayerLifeValuesFrame>
{
    internal const int Length = 256;
    private const uint Magic = 0x564C504D; // "MPLV"

    internal bool IsValid =>
        MigrationId != Guid.Empty &&
            Generation != 0 &&
            NetworkId != 0 &&
            Sequence is > 0 and <= uint.MaxValue &&
            Values.IsValid;

    /// <summary>
    /// Of Values, only Health and the intake's TargetHealth are compared with the command, so other
    /// stat values may differ and still match.
    /// </summary>
    internal bool MatchesCommand(in PlayerLifeFrame command) =>
        IsValid &&
            MigrationId == command.MigrationId &&
            Generation == command.Generation &&
            NetworkId == command.NetworkId &&
            Sequence == command.Sequence &&
            IntakeTransaction == command.IntakeTransaction &&
            Values.Health == command.Health &&
            Values.Intake.TargetHealth == command.TargetHealth;

    internal static bool Matches(ReadOnlySpan<byte> bytes) =>
        bytes.Length == Length &&
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal void Write(Span<byte> bytes)
    {
        if (bytes.Length != Length || !IsValid)
            throw new ArgumentException("An exact valid life snapshot is required.");

        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        // TryRead requires version 1 here, along with zero bytes 5 to 7.
        bytes[4] = 1;
        MigrationId.TryWriteBytes(bytes[8..24]);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..], Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..], NetworkId);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[40..], Sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[48..], IntakeTransaction);
        Values.Write(bytes[56..]);
    }

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerLifeValuesFrame frame)
    {
        frame = default;
        if (!Matches(bytes) ||
            bytes[4] != 1 ||
            bytes[5] != 0 || bytes[6] != 0 || bytes[7] != 0)
        {
            return false;
        }

        frame = new PlayerLifeValuesFrame(
            new Guid(bytes[8..24]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[40..]),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[48..]),
            PlayerStatValues.Read(bytes[56..]));
        return frame.IsValid;
    }
}
