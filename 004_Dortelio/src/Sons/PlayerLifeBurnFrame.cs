/*
 * Encodes and decodes a fixed 96-byte little-endian record that is either a burning commit or its
 * acknowledgement. Write validates the frame, then lays the fields out at fixed offsets after a
 * magic word and a version byte. TryRead checks that header and the zeroed reserved bytes,
 * rebuilds the frame and applies the same IsValid rules. MatchesCommand ties a receipt to a
 * start-death PlayerLifeFrame, and SameCommit compares an acknowledgement with the commit it
 * echoes.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons;

/// <summary>
/// The exact 96-byte burning custody receipt.
///
/// A commit reports that the player lost survival and publishes its burning prompt; an
/// acknowledgement echoes that delivered commit back. No non-finite float, empty value,
/// or absent field is accepted.
/// </summary>
internal readonly record struct PlayerLifeBurnFrame(
    PlayerLifeBurnMessage Kind,
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    ulong LifeGeneration,
    ulong Sequence,
    ulong SurvivalRevision,
    uint StatSequenceFloor,
    float Elapsed,
    float BurnTimeBefore,
    PlayerLifeBurnCause Cause)
{
    internal const int Length = 96;
    private const uint Magic = 0x424c504d; // MPLB, little-endian

    /// <summary>
    /// Sequence is held as a ulong but must fit in 32 bits. Cause must agree with the sign of
    /// BurnTimeBefore: Expired needs 0 or less, and DeathPrompt needs more than 0. Any other Cause
    /// value, including an undefined enum cast from a wire byte, is rejected.
    /// </summary>
    internal bool IsValid =>
        Kind is PlayerLifeBurnMessage.Commit or PlayerLifeBurnMessage.Acknowledgement
        && MigrationId != Guid.Empty
        && Generation != 0
        && NetworkId != 0
        && LifeGeneration != 0
        && Sequence is > 0 and <= uint.MaxValue
        && SurvivalRevision != 0
        && StatSequenceFloor < uint.MaxValue
        && float.IsFinite(Elapsed)
        && Elapsed >= 0f
        && float.IsFinite(BurnTimeBefore)
        && Cause switch
        {
            PlayerLifeBurnCause.Expired => BurnTimeBefore <= 0f,
            PlayerLifeBurnCause.DeathPrompt => BurnTimeBefore > 0f,
            _ => false
        };

    /// <summary>
    /// Confirms that this receipt answers the given start-death command and carries a
    /// later survival revision than the command.
    /// </summary>
    internal bool MatchesCommand(in PlayerLifeFrame command) =>
        IsValid
        && command.Action == PlayerLifeSourceAction.StartDeath
        && MigrationId == command.MigrationId
        && Generation == command.Generation
        && NetworkId == command.NetworkId
        && LifeGeneration == command.LifeGeneration
        && Sequence == command.Sequence
        && SurvivalRevision > command.SurvivalRevision;

    /// <summary>
    /// Both sides are forced to Commit before the record equality check, so Kind is ignored and
    /// every other field must be equal. An acknowledgement therefore matches the commit it echoes.
    /// </summary>
    internal bool SameCommit(in PlayerLifeBurnFrame other) =>
        this with { Kind = PlayerLifeBurnMessage.Commit }
        == other with { Kind = PlayerLifeBurnMessage.Commit };

    /// <summary>
    /// Only the length and magic are checked here, so version, reserved bytes and field rules are
    /// left to TryRead.
    /// </summary>
    internal static bool Matches(ReadOnlySpan<byte> bytes) =>
        bytes.Length == Length && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal void Write(Span<byte> bytes)
    {
        if (bytes.Length != Length || !IsValid) throw new ArgumentException("An exact burning receipt is required.");
        // Clearing zeroes byte 7 and bytes 76 to 95, and TryRead rejects any frame in which those
        // bytes are not zero.
        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        // Byte 4 is the format version, and TryRead accepts only 1.
        bytes[4] = 1;
        bytes[5] = (byte)Kind;
        bytes[6] = (byte)Cause;
        // The slice is exactly 16 bytes, so the Guid always fits; new Guid in TryRead reads the
        // same byte layout back.
        MigrationId.TryWriteBytes(bytes.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(24), Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(32), NetworkId);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(40), LifeGeneration);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(48), Sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(56), SurvivalRevision);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(64), StatSequenceFloor);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(68), Elapsed);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(72), BurnTimeBefore);
    }

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out PlayerLifeBurnFrame frame)
    {
        frame = default;
        // After the 76-byte payload, the reserved tail is checked as one uint and two ulongs,
        // which covers bytes 76 to 95.
        if (!Matches(bytes)
            || bytes[4] != 1
            || bytes[7] != 0
            || BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(76)) != 0
            || BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(80)) != 0
            || BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(88)) != 0) return false;
        // Bytes 5 and 6 are cast to their enums without a range check, and the IsValid call below
        // rejects any undefined value.
        frame = new PlayerLifeBurnFrame(
            (PlayerLifeBurnMessage)bytes[5],
            new Guid(bytes.Slice(8, 16)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(24)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(32)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(40)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(48)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(56)),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(64)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(68)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(72)),
            (PlayerLifeBurnCause)bytes[6]);
        // When this returns false, frame still holds the decoded but invalid values instead of the
        // default.
        return frame.IsValid;
    }
}
