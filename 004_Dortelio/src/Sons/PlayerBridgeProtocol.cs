/*
 * Encodes and decodes fixed-size little-endian binary records for player motion input, motion
 * state, native-mode extensions of both, and mode-transition handshake packets. Motion records
 * share a 44-byte header (magic, version, kind, two zero bytes, 16-byte Guid, generation, network
 * id, sequence) that WriteHeader writes and HasValidHeader checks. Native records are an 80-byte
 * input or 96-byte state record written with a native kind byte, followed by a 16-byte mode key
 * block. Mode-transition packets have their own magic and version and carry a proposal with
 * expected and requested mode keys plus a decision byte. Writers validate before writing and
 * readers validate after parsing, using the same IsValid rules, so only values that pass those
 * rules round-trip.
 */
using System;
using System.Buffers.Binary;
using UnityEngine;

namespace Dortelio.Sons
{
    public static class PlayerBridgeProtocol
    {
        /// <summary>
        /// A single-bit 64-bit mask, bit 16 (value 65536).
        /// </summary>
        public const ulong Capability = 1UL << 16;

        /// <summary>
        /// Written at byte 4 of every motion record; HasValidHeader rejects any other value, so
        /// changing it makes records from a peer using the other value unreadable.
        /// </summary>
        public const byte Version = 5;

        /// <summary>
        /// 44-byte header plus nine 4-byte fields at offsets 44 through 79.
        /// </summary>
        public const int InputLength = 80;

        /// <summary>
        /// Header (44) + input sequence (4) + position (12) + rotation (16) + velocity (12) + flags
        /// (4) + transition sequence (4) = 96.
        /// </summary>
        public const int StateLength = 96;

        /// <summary>
        /// The 80-byte input record followed by a 16-byte native key block.
        /// </summary>
        public const int NativeInputLength = 96;

        /// <summary>
        /// The 96-byte state record followed by a 16-byte native key block.
        /// </summary>
        public const int NativeStateLength = 112;

        /// <summary>
        /// Written at byte 4 of mode-transition packets and checked by TryReadModeTransition; it is
        /// separate from Version.
        /// </summary>
        public const byte ModeTransitionVersion = 1;

        /// <summary>
        /// 48 bytes of identity, kind and decision fields plus two 20-byte mode keys at offsets 48
        /// and 68.
        /// </summary>
        public const int ModeTransitionLength = 88;

        /// <summary>
        /// Read from the first four bytes; it differs from Magic, so MatchesEnvelope and
        /// MatchesModeTransitionEnvelope can tell the two packet families apart.
        /// </summary>
        private const uint ModeTransitionMagic = 0x544D504Du;

        /// <summary>
        /// First four bytes, little-endian, of every plain and native motion record.
        /// </summary>
        private const uint Magic = 0x504F534Du;

        /// <summary>
        /// Kind bytes stored at offset 5. A native record starts with a plain-layout record, and
        /// its kind byte is what separates that prefix from a real plain record.
        /// </summary>
        private const byte InputKind = 1;

        private const byte StateKind = 2;

        private const byte NativeInputKind = 3;

        private const byte NativeStateKind = 4;

        /// <summary>
        /// Mask of the six button bits an input may carry; IsValid(PlayerMotionInput) rejects a
        /// value with any other bit set.
        /// </summary>
        private const PlayerMoveButtons AllMoveButtons = PlayerMoveButtons.Sprint
                                                         | PlayerMoveButtons.Crouch
                                                         | PlayerMoveButtons.Jump
                                                         | PlayerMoveButtons.Use
                                                         | PlayerMoveButtons.Primary
                                                         | PlayerMoveButtons.Secondary;

        /// <summary>
        /// Mask of the four motion flags a state may carry.
        /// </summary>
        private const PlayerMotionFlags AllStateFlags = PlayerMotionFlags.Grounded
                                                        | PlayerMotionFlags.Crouched
                                                        | PlayerMotionFlags.Swimming
                                                        | PlayerMotionFlags.Underwater;

        /// <summary>
        /// Rejects unknown bits and also Underwater without Swimming. For example,
        /// Swimming|Underwater passes, Grounded|Underwater fails, and None passes.
        /// </summary>
        internal static bool IsValidFlags(PlayerMotionFlags flags)
        {
            return (flags & ~AllStateFlags) == 0
                   && ((flags & PlayerMotionFlags.Underwater) == 0
                       || (flags & PlayerMotionFlags.Swimming) != 0);
        }

        /// <summary>
        /// Only checks the length and the magic, not the version or kind, so a match still needs a
        /// full Try-read to confirm the record. The 8-byte minimum lets callers safely index bytes
        /// 4 to 7 afterwards.
        /// </summary>
        internal static bool MatchesEnvelope(ReadOnlySpan<byte> source)
        {
            return source.Length >= 8
                   && BinaryPrimitives.ReadUInt32LittleEndian(source) == Magic;
        }

        /// <summary>
        /// Writes a plain input record; the private overload is shared with TryWriteNativeInput,
        /// which passes the native kind.
        /// </summary>
        public static bool TryWriteInput(PlayerMotionInput input, Span<byte> destination, out int written)
        {
            return TryWriteInput(input, destination, InputKind, out written);
        }

        private static bool TryWriteInput(
            PlayerMotionInput input,
            Span<byte> destination,
            byte kind,
            out int written)
        {
            written = 0;
            // Validation runs before any byte is written, so on failure the destination is
            // untouched. A longer destination is allowed, but only its first 80 bytes are used.
            if (destination.Length < InputLength || !IsValid(input))
            {
                return false;
            }

            var record = destination.Slice(0, InputLength);
            // WriteHeader clears the whole record first, so the reserved bytes 6 and 7 are zero,
            // which HasValidHeader requires.
            WriteHeader(record, kind, input.MigrationId, input.Generation, input.NetworkId, input.Sequence);
            // Buttons go at offset 44 as a raw uint, the slot a state record uses for
            // InputSequence.
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(44, 4), (uint)input.MoveButtons);
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(48, 4), input.Movement.x);
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(52, 4), input.Movement.y);
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(56, 4), input.ViewPitch);
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(60, 4), input.ViewYaw);
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(64, 4), input.DeltaTime);
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(68, 4), input.JumpSequence);
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(72, 4), input.MovementTransitionSequence);
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(76, 4), input.RunPressSequence);
            written = InputLength;
            return true;
        }

        /// <summary>
        /// The source must be exactly 80 bytes, so callers holding a larger buffer must slice it to
        /// the record first.
        /// </summary>
        public static bool TryReadInput(ReadOnlySpan<byte> source, out PlayerMotionInput input)
        {
            return TryReadInput(source, InputKind, out input);
        }

        private static bool TryReadInput(ReadOnlySpan<byte> source, byte kind, out PlayerMotionInput input)
        {
            input = default;
            // An exact length check rather than a minimum, so trailing bytes make the read fail.
            if (source.Length != InputLength || !HasValidHeader(source, kind))
            {
                return false;
            }

            // Offsets mirror TryWriteInput, but the constructor takes buttons (offset 44) after
            // the view angles, so the argument order is not the byte order.
            var parsed = new PlayerMotionInput(
                new Guid(source.Slice(8, 16)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(24, 8)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(32, 8)),
                BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(40, 4)),
                new Vector2(
                    BinaryPrimitives.ReadSingleLittleEndian(source.Slice(48, 4)),
                    BinaryPrimitives.ReadSingleLittleEndian(source.Slice(52, 4))),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(56, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(60, 4)),
                (PlayerMoveButtons)BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(44, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(64, 4)))
            {
                JumpSequence = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(68, 4)),
                MovementTransitionSequence = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(72, 4)),
                RunPressSequence = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(76, 4))
            };
            // The header alone is not enough: NaN, out-of-range or zero-identity fields also fail
            // the read.
            if (!IsValid(parsed))
            {
                return false;
            }

            input = parsed;
            return true;
        }

        public static bool TryWriteState(PlayerMotionState state, Span<byte> destination, out int written)
        {
            return TryWriteState(state, destination, StateKind, out written);
        }

        private static bool TryWriteState(
            PlayerMotionState state,
            Span<byte> destination,
            byte kind,
            out int written)
        {
            written = 0;
            // As with input, validation comes first, so a failed write leaves the destination
            // untouched.
            if (destination.Length < StateLength || !IsValid(state))
            {
                return false;
            }

            var record = destination.Slice(0, StateLength);
            // The state's own Sequence goes in the header; the sequence of the input it answers
            // goes separately at offset 44.
            WriteHeader(record, kind, state.MigrationId, state.Generation, state.NetworkId, state.Sequence);
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(44, 4), state.InputSequence);
            WriteVector3(record.Slice(48, 12), state.Position);
            // Quaternion components are stored x, y, z, w at offsets 60, 64, 68 and 72, matching
            // the Quaternion constructor order used when reading.
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(60, 4), state.Rotation.x);
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(64, 4), state.Rotation.y);
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(68, 4), state.Rotation.z);
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(72, 4), state.Rotation.w);
            WriteVector3(record.Slice(76, 12), state.Velocity);
            // Flags are stored as a raw uint; IsValidFlags has already limited them to the four
            // known bits.
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(88, 4), (uint)state.Flags);
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(92, 4), state.MovementTransitionSequence);
            written = StateLength;
            return true;
        }

        public static bool TryReadState(ReadOnlySpan<byte> source, out PlayerMotionState state)
        {
            return TryReadState(source, StateKind, out state);
        }

        private static bool TryReadState(ReadOnlySpan<byte> source, byte kind, out PlayerMotionState state)
        {
            state = default;
            // Exact length and matching kind are required, so a 112-byte native state record is
            // not read here.
            if (source.Length != StateLength || !HasValidHeader(source, kind))
            {
                return false;
            }

            var parsed = new PlayerMotionState(
                new Guid(source.Slice(8, 16)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(24, 8)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(32, 8)),
                BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(40, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(44, 4)),
                ReadVector3(source.Slice(48, 12)),
                new Quaternion(
                    BinaryPrimitives.ReadSingleLittleEndian(source.Slice(60, 4)),
                    BinaryPrimitives.ReadSingleLittleEndian(source.Slice(64, 4)),
                    BinaryPrimitives.ReadSingleLittleEndian(source.Slice(68, 4)),
                    BinaryPrimitives.ReadSingleLittleEndian(source.Slice(72, 4))),
                ReadVector3(source.Slice(76, 12)),
                (PlayerMotionFlags)BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(88, 4)))
            {
                MovementTransitionSequence = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(92, 4))
            };
            // This includes IsCanonicalRotation, so a record holding the negated but equivalent
            // quaternion is rejected.
            if (!IsValid(parsed))
            {
                return false;
            }

            state = parsed;
            return true;
        }

        /// <summary>
        /// MatchesEnvelope runs first and short-circuits, which guarantees at least 8 bytes before
        /// source[5] is read.
        /// </summary>
        internal static bool MatchesNativeEnvelope(ReadOnlySpan<byte> source)
        {
            return MatchesEnvelope(source)
                   && (source[5] == NativeInputKind || source[5] == NativeStateKind);
        }

        /// <summary>
        /// Needs only the four magic bytes; version, kind and length are left to
        /// TryReadModeTransition.
        /// </summary>
        internal static bool MatchesModeTransitionEnvelope(ReadOnlySpan<byte> source)
        {
            return source.Length >= 4
                   && BinaryPrimitives.ReadUInt32LittleEndian(source) == ModeTransitionMagic;
        }

        /// <summary>
        /// A proposal always carries decision None, the only decision IsValidModeTransitionDecision
        /// allows for the Proposal kind.
        /// </summary>
        public static bool TryWriteModeTransitionProposal(
            PlayerModeTransitionProposal proposal,
            Span<byte> destination,
            out int written)
        {
            return TryWriteModeTransition(
                ModeTransitionPacketKind.Proposal,
                proposal,
                PlayerModeTransitionDecision.None,
                destination,
                out written);
        }

        /// <summary>
        /// An approval writes the same proposal fields plus an Approved or Rejected decision.
        /// </summary>
        public static bool TryWriteModeTransitionApproval(
            PlayerModeTransitionApproval approval,
            Span<byte> destination,
            out int written)
        {
            return TryWriteModeTransition(
                ModeTransitionPacketKind.Approval,
                approval.Proposal,
                approval.Decision,
                destination,
                out written);
        }

        /// <summary>
        /// An ack's bytes match its approval's except for the kind byte at offset 5.
        /// </summary>
        public static bool TryWriteModeTransitionAck(
            PlayerModeTransitionAck ack,
            Span<byte> destination,
            out int written)
        {
            return TryWriteModeTransition(
                ModeTransitionPacketKind.Ack,
                ack.Approval.Proposal,
                ack.Approval.Decision,
                destination,
                out written);
        }

        /// <summary>
        /// All three readers share TryReadModeTransition and keep only their own kind, so an
        /// otherwise valid packet of another kind returns false.
        /// </summary>
        public static bool TryReadModeTransitionProposal(
            ReadOnlySpan<byte> source,
            out PlayerModeTransitionProposal proposal)
        {
            proposal = default;
            ModeTransitionPacketKind kind;
            PlayerModeTransitionProposal parsedProposal;
            PlayerModeTransitionDecision decision;
            if (!TryReadModeTransition(source, out kind, out parsedProposal, out decision)
                || kind != ModeTransitionPacketKind.Proposal)
            {
                return false;
            }

            proposal = parsedProposal;
            return true;
        }

        public static bool TryReadModeTransitionApproval(
            ReadOnlySpan<byte> source,
            out PlayerModeTransitionApproval approval)
        {
            approval = default;
            ModeTransitionPacketKind kind;
            PlayerModeTransitionProposal proposal;
            PlayerModeTransitionDecision decision;
            if (!TryReadModeTransition(source, out kind, out proposal, out decision)
                || kind != ModeTransitionPacketKind.Approval)
            {
                return false;
            }

            approval = new PlayerModeTransitionApproval(proposal, decision);
            return true;
        }

        public static bool TryReadModeTransitionAck(
            ReadOnlySpan<byte> source,
            out PlayerModeTransitionAck ack)
        {
            ack = default;
            ModeTransitionPacketKind kind;
            PlayerModeTransitionProposal proposal;
            PlayerModeTransitionDecision decision;
            if (!TryReadModeTransition(source, out kind, out proposal, out decision)
                || kind != ModeTransitionPacketKind.Ack)
            {
                return false;
            }

            ack = new PlayerModeTransitionAck(new PlayerModeTransitionApproval(proposal, decision));
            return true;
        }

        /// <summary>
        /// Identity fields must be non-zero, and both keys must be valid. The requested sequence
        /// must be exactly one past the expected sequence, and uint.MaxValue is rejected first so
        /// the +1 cannot wrap to 0. For example, Ground seq 4 to HangGlider seq 5 passes, while
        /// Ground seq 4 to HangGlider seq 6 fails.
        /// </summary>
        internal static bool IsValidMovementTransition(PlayerModeTransitionProposal proposal)
        {
            if (!IsValidIdentity(
                    proposal.MigrationId,
                    proposal.Generation,
                    proposal.NetworkId,
                    proposal.RequestSequence)
                || !IsValidMovementModeKey(proposal.Expected)
                || !IsValidMovementModeKey(proposal.Requested)
                || proposal.Expected.TransitionSequence == uint.MaxValue
                || proposal.Requested.TransitionSequence != proposal.Expected.TransitionSequence + 1)
            {
                return false;
            }

            // Exactly one side must be Ground, so Ground to Ground and non-ground to non-ground
            // changes (e.g. HangGlider to RopeClimb) are rejected.
            return (proposal.Expected.Mode == PlayerClientMovement.NativeMode.Ground)
                   != (proposal.Requested.Mode == PlayerClientMovement.NativeMode.Ground);
        }

        /// <summary>
        /// Proposal requires None. Approval, Ack and Receipt require Approved or Rejected. Any
        /// other kind byte, such as 0 or 5, matches no branch and fails.
        /// </summary>
        private static bool IsValidModeTransitionDecision(
            ModeTransitionPacketKind kind,
            PlayerModeTransitionDecision decision)
        {
            return kind == ModeTransitionPacketKind.Proposal
                ? decision == PlayerModeTransitionDecision.None
                : ((kind == ModeTransitionPacketKind.Approval
                    || kind == ModeTransitionPacketKind.Ack
                    || kind == ModeTransitionPacketKind.Receipt)
                   && (decision == PlayerModeTransitionDecision.Approved
                       || decision == PlayerModeTransitionDecision.Rejected));
        }

        /// <summary>
        /// Shared writer for every packet kind, Receipt included. It validates the proposal and the
        /// kind/decision pairing before touching the destination.
        /// </summary>
        internal static bool TryWriteModeTransition(
            ModeTransitionPacketKind kind,
            PlayerModeTransitionProposal proposal,
            PlayerModeTransitionDecision decision,
            Span<byte> destination,
            out int written)
        {
            written = 0;
            if (destination.Length < ModeTransitionLength
                || !IsValidMovementTransition(proposal)
                || !IsValidModeTransitionDecision(kind, decision))
            {
                return false;
            }

            var record = destination.Slice(0, ModeTransitionLength);
            // Clearing zeroes bytes 6, 7 and 45 to 47 and the three padding bytes of each key, all
            // of which TryReadModeTransition requires to be zero.
            record.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(record, ModeTransitionMagic);
            record[4] = ModeTransitionVersion;
            record[5] = (byte)kind;
            // The Guid's own 16-byte layout, which new Guid(ReadOnlySpan<byte>) reads back
            // unchanged.
            proposal.MigrationId.TryWriteBytes(record.Slice(8, 16));
            BinaryPrimitives.WriteUInt64LittleEndian(record.Slice(24, 8), proposal.Generation);
            BinaryPrimitives.WriteUInt64LittleEndian(record.Slice(32, 8), proposal.NetworkId);
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(40, 4), proposal.RequestSequence);
            // The decision takes one byte at offset 44; bytes 45 to 47 stay zero from the Clear.
            record[44] = (byte)decision;
            // Expected key occupies bytes 48 to 67 and requested key bytes 68 to 87.
            WriteModeTransitionKey(record.Slice(48, 20), proposal.Expected);
            WriteModeTransitionKey(record.Slice(68, 20), proposal.Requested);
            written = ModeTransitionLength;
            return true;
        }

        /// <summary>
        /// Structural checks run first: exact length, magic, version, zero reserved bytes, and each
        /// key's padding and validity. Kind, decision and transition rules are checked only after
        /// the proposal is built.
        /// </summary>
        internal static bool TryReadModeTransition(
            ReadOnlySpan<byte> source,
            out ModeTransitionPacketKind kind,
            out PlayerModeTransitionProposal proposal,
            out PlayerModeTransitionDecision decision)
        {
            // Outputs are reset so that a false return never exposes partly parsed values.
            kind = 0;
            proposal = default;
            decision = PlayerModeTransitionDecision.None;
            if (source.Length != ModeTransitionLength
                || !MatchesModeTransitionEnvelope(source)
                || source[4] != ModeTransitionVersion
                || source[6] != 0
                || source[7] != 0
                || source[45] != 0
                || source[46] != 0
                || source[47] != 0
                || !TryReadModeTransitionKey(source.Slice(48, 20), out var expected)
                || !TryReadModeTransitionKey(source.Slice(68, 20), out var requested))
            {
                return false;
            }

            // The kind byte is cast without a range check; unknown values are caught by
            // IsValidModeTransitionDecision.
            var parsedKind = (ModeTransitionPacketKind)source[5];
            var parsedDecision = (PlayerModeTransitionDecision)source[44];
            var parsedProposal = new PlayerModeTransitionProposal(
                new Guid(source.Slice(8, 16)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(24, 8)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(32, 8)),
                BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(40, 4)),
                expected,
                requested);
            if (!IsValidModeTransitionDecision(parsedKind, parsedDecision)
                || !IsValidMovementTransition(parsedProposal))
            {
                return false;
            }

            kind = parsedKind;
            proposal = parsedProposal;
            decision = parsedDecision;
            return true;
        }

        /// <summary>
        /// 20-byte key layout: mode at 0, bytes 1 to 3 left as padding (zeroed by the caller's
        /// Clear), sequence at 4, anchor id at 8, seat index at 16.
        /// </summary>
        private static void WriteModeTransitionKey(
            Span<byte> destination,
            PlayerClientMovement.NativeModeKey key)
        {
            destination[0] = (byte)key.Mode;
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, 4), key.TransitionSequence);
            BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(8, 8), key.AnchorNetworkId);
            BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(16, 4), key.SeatIndex);
        }

        private static bool TryReadModeTransitionKey(
            ReadOnlySpan<byte> source,
            out PlayerClientMovement.NativeModeKey key)
        {
            key = default;
            // Non-zero padding is treated as a malformed key rather than ignored.
            if (source[1] != 0 || source[2] != 0 || source[3] != 0)
            {
                return false;
            }

            var parsedKey = new PlayerClientMovement.NativeModeKey(
                (PlayerClientMovement.NativeMode)source[0],
                BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, 4)),
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(8, 8)),
                BinaryPrimitives.ReadInt32LittleEndian(source.Slice(16, 4)));
            // An unknown mode byte fails here, because IsValidMovementModeKey accepts only the
            // modes it names.
            if (!IsValidMovementModeKey(parsedKey))
            {
                return false;
            }

            key = parsedKey;
            return true;
        }

        /// <summary>
        /// Ground needs anchor 0 and seat -1 with any sequence, including 0. Every other mode needs
        /// a non-zero sequence and a non-zero anchor. Glider, climbing and zipline modes need seat
        /// -1, and cart modes need seat 0 or higher. For example, GolfCartPassenger with seq 3,
        /// anchor 7 and seat 1 passes, but the same key with seat -1 fails.
        /// </summary>
        internal static bool IsValidMovementModeKey(PlayerClientMovement.NativeModeKey key)
        {
            if (key.Mode == PlayerClientMovement.NativeMode.Ground)
            {
                return key.AnchorNetworkId == 0
                       && key.SeatIndex == -1;
            }

            if (key.TransitionSequence == 0 || key.AnchorNetworkId == 0)
            {
                return false;
            }

            if (key.Mode == PlayerClientMovement.NativeMode.HangGlider
                || IsClimbingMode(key.Mode)
                || PlayerClientMovement.IsZiplineMode(key.Mode))
            {
                return key.SeatIndex == -1;
            }

            // Any mode value not handled above, including unknown bytes, ends here and fails
            // unless it is a cart mode.
            return IsCartMode(key.Mode) && key.SeatIndex >= 0;
        }

        /// <summary>
        /// The two golf-cart modes, which alone carry a seat index and may set the cart levels.
        /// </summary>
        internal static bool IsCartMode(PlayerClientMovement.NativeMode mode)
        {
            return mode == PlayerClientMovement.NativeMode.GolfCartDriver
                   || mode == PlayerClientMovement.NativeMode.GolfCartPassenger;
        }

        /// <summary>
        /// The three climbing modes, which share the no-seat rule in IsValidMovementModeKey.
        /// </summary>
        internal static bool IsClimbingMode(PlayerClientMovement.NativeMode mode)
        {
            return mode == PlayerClientMovement.NativeMode.RopeClimb
                   || mode == PlayerClientMovement.NativeMode.WallClimb
                   || mode == PlayerClientMovement.NativeMode.CraneClimb;
        }

        /// <summary>
        /// The transition sequence is not stored in the key block: it travels in the input's
        /// MovementTransitionSequence, which IsValid requires to equal the key's.
        /// </summary>
        public static bool TryWriteNativeInput(PlayerClientMovement.NativeInput input, Span<byte> destination, out int written)
        {
            written = 0;
            if (destination.Length < NativeInputLength || !IsValid(input))
            {
                return false;
            }

            // Writes the first 80 bytes with the native kind byte, so a plain TryReadInput rejects
            // the prefix.
            if (!TryWriteInput(input.Input, destination, NativeInputKind, out _))
            {
                return false;
            }

            // Packs the three booleans as bits 1, 2 and 4; for example, boost plus seat settled
            // gives 5.
            var levels = (byte)((input.CartBoost ? 1 : 0)
                                | (input.CartHandBrake ? 2 : 0)
                                | (input.SeatSettled ? 4 : 0));
            WriteNativeKey(destination.Slice(InputLength, 16), input.Key, levels);
            written = NativeInputLength;
            return true;
        }

        /// <summary>
        /// The key's transition sequence is taken from the parsed input's
        /// MovementTransitionSequence, because the key block does not carry one.
        /// </summary>
        public static bool TryReadNativeInput(ReadOnlySpan<byte> source, out PlayerClientMovement.NativeInput input)
        {
            input = default;
            if (source.Length != NativeInputLength
                || !TryReadInput(source.Slice(0, InputLength), NativeInputKind, out var parsedInput)
                || !TryReadNativeKey(
                    source.Slice(InputLength, 16),
                    parsedInput.MovementTransitionSequence,
                    out var key,
                    out var levels))
            {
                return false;
            }

            // Bits 1, 2 and 4 unpack to boost, hand brake and seat settled, in the order the
            // constructor expects.
            var parsed = new PlayerClientMovement.NativeInput(
                key,
                parsedInput,
                (levels & 1) != 0,
                (levels & 2) != 0,
                (levels & 4) != 0);
            if (!IsValid(parsed))
            {
                return false;
            }

            input = parsed;
            return true;
        }

        /// <summary>
        /// State records carry no levels, so the key block is written with 0 there.
        /// </summary>
        public static bool TryWriteNativeState(PlayerClientMovement.NativeState state, Span<byte> destination, out int written)
        {
            written = 0;
            if (destination.Length < NativeStateLength
                || !IsValid(state)
                || !TryWriteState(state.Motion, destination, NativeStateKind, out _))
            {
                return false;
            }

            WriteNativeKey(destination.Slice(StateLength, 16), state.Key, 0);
            written = NativeStateLength;
            return true;
        }

        public static bool TryReadNativeState(ReadOnlySpan<byte> source, out PlayerClientMovement.NativeState state)
        {
            state = default;
            // A state key block with any level bit set is rejected, because only input records use
            // levels.
            if (source.Length != NativeStateLength
                || !TryReadState(source.Slice(0, StateLength), NativeStateKind, out var parsedState)
                || !TryReadNativeKey(
                    source.Slice(StateLength, 16),
                    parsedState.MovementTransitionSequence,
                    out var key,
                    out var levels)
                || levels != 0)
            {
                return false;
            }

            var parsed = new PlayerClientMovement.NativeState(key, parsedState);
            if (!IsValid(parsed))
            {
                return false;
            }

            state = parsed;
            return true;
        }

        /// <summary>
        /// The key must be non-ground and match the input's transition sequence. Buttons, jump and
        /// run presses must all be empty. HangGlider forbids the cart booleans and needs DeltaTime
        /// in [0.001, 0.1]. Every other mode needs DeltaTime exactly 0 and allows the cart booleans
        /// only in cart modes. For example, GolfCartDriver with CartBoost and DeltaTime 0 passes,
        /// and RopeClimb with SeatSettled fails.
        /// </summary>
        private static bool IsValid(PlayerClientMovement.NativeInput input)
        {
            return IsValidMovementModeKey(input.Key)
                   && input.Key.Mode != PlayerClientMovement.NativeMode.Ground
                   && input.Input.MovementTransitionSequence
                       == input.Key.TransitionSequence
                   && IsValid(input.Input)
                   && input.Input.MoveButtons == PlayerMoveButtons.None
                   && input.Input.JumpSequence == 0
                   && input.Input.RunPressSequence == 0
                   && (input.Key.Mode == PlayerClientMovement.NativeMode.HangGlider
                       ? !input.CartBoost
                         && !input.CartHandBrake
                         && !input.SeatSettled
                         && IsInRange(input.Input.DeltaTime, 0.001f, 0.1f)
                       : input.Input.DeltaTime == 0
                         && (IsCartMode(input.Key.Mode)
                             || (!input.CartBoost && !input.CartHandBrake && !input.SeatSettled)));
        }

        /// <summary>
        /// Native states must have no motion flags. Cart modes also need exactly zero velocity,
        /// while other modes may carry any finite velocity.
        /// </summary>
        private static bool IsValid(PlayerClientMovement.NativeState state)
        {
            if (!IsValidMovementModeKey(state.Key)
                || state.Key.Mode == PlayerClientMovement.NativeMode.Ground
                || state.Motion.MovementTransitionSequence != state.Key.TransitionSequence
                || !IsValid(state.Motion)
                || state.Motion.Flags != PlayerMotionFlags.None)
            {
                return false;
            }

            return !IsCartMode(state.Key.Mode)
                   || (state.Motion.Velocity.x == 0
                       && state.Motion.Velocity.y == 0
                       && state.Motion.Velocity.z == 0);
        }

        /// <summary>
        /// 16-byte block: mode at 0, levels at 1, zero bytes 2 and 3, anchor at 4, seat at 12.
        /// Unlike the mode-transition key, it has no sequence field.
        /// </summary>
        private static void WriteNativeKey(
            Span<byte> destination,
            PlayerClientMovement.NativeModeKey key,
            byte levels)
        {
            destination.Clear();
            destination[0] = (byte)key.Mode;
            destination[1] = levels;
            BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(4, 8), key.AnchorNetworkId);
            BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(12, 4), key.SeatIndex);
        }

        /// <summary>
        /// Levels are returned raw once bits above 7 are ruled out. The caller decides whether any
        /// level bit is allowed (input) or none is (state).
        /// </summary>
        private static bool TryReadNativeKey(
            ReadOnlySpan<byte> source,
            uint transition,
            out PlayerClientMovement.NativeModeKey key,
            out byte levels)
        {
            key = default;
            levels = source[1];
            // (levels & ~7) != 0 rejects, for example, levels 8, while 7 (all three bits) passes.
            if (source[2] != 0 || source[3] != 0 || (levels & ~7) != 0)
            {
                return false;
            }

            key = new PlayerClientMovement.NativeModeKey(
                (PlayerClientMovement.NativeMode)source[0],
                transition,
                BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(4, 8)),
                BinaryPrimitives.ReadInt32LittleEndian(source.Slice(12, 4)));
            return IsValidMovementModeKey(key)
                   && key.Mode != PlayerClientMovement.NativeMode.Ground;
        }

        /// <summary>
        /// Jump and run press sequences may not exceed the input's own sequence. Stick axes must be
        /// in [-1, 1], pitch in [-90, 90], yaw in [-180, 180] and DeltaTime in [0, 0.1], all
        /// inclusive.
        /// </summary>
        private static bool IsValid(PlayerMotionInput input)
        {
            return IsValidIdentity(input.MigrationId, input.Generation, input.NetworkId, input.Sequence)
                   && input.JumpSequence <= input.Sequence
                   && input.RunPressSequence <= input.Sequence
                   && (input.MoveButtons & ~AllMoveButtons) == 0
                   && IsInRange(input.Movement.x, -1, 1)
                   && IsInRange(input.Movement.y, -1, 1)
                   && IsInRange(input.ViewPitch, -90f, 90f)
                   && IsInRange(input.ViewYaw, -180, 180)
                   && IsInRange(input.DeltaTime, 0, 0.1f);
        }

        /// <summary>
        /// A state must name a non-zero input sequence, and its position and velocity must be
        /// finite. Its rotation must be a unit quaternion with the canonical sign.
        /// </summary>
        private static bool IsValid(PlayerMotionState state)
        {
            return IsValidIdentity(state.MigrationId, state.Generation, state.NetworkId, state.Sequence)
                   && state.InputSequence != 0
                   && IsValidFlags(state.Flags)
                   && IsFinite(state.Position)
                   && IsFinite(state.Velocity)
                   && IsCanonicalRotation(state.Rotation);
        }

        /// <summary>
        /// The four identity values must all be non-zero; an empty Guid counts as missing.
        /// </summary>
        private static bool IsValidIdentity(
            Guid migrationId,
            ulong generation,
            ulong networkId,
            uint sequence)
        {
            return migrationId != Guid.Empty
                   && generation != 0
                   && networkId != 0
                   && sequence != 0;
        }

        /// <summary>
        /// float.IsFinite makes NaN and infinities fail even though bounds are inclusive.
        /// </summary>
        private static bool IsInRange(float value, float minimum, float maximum)
        {
            return float.IsFinite(value) && value >= minimum && value <= maximum;
        }

        private static bool IsFinite(Vector3 value)
        {
            return float.IsFinite(value.x)
                   && float.IsFinite(value.y)
                   && float.IsFinite(value.z);
        }

        /// <summary>
        /// The squared norm must be within 0.001 of 1, which rejects the zero quaternion. Then the
        /// first non-zero component in the order w, x, y, z must be positive, so q and -q, which
        /// describe the same rotation, have one accepted encoding. For example, (0, 0, 0, 1) passes
        /// and (0, 0, 0, -1) fails.
        /// </summary>
        private static bool IsCanonicalRotation(Quaternion rotation)
        {
            if (!float.IsFinite(rotation.x)
                || !float.IsFinite(rotation.y)
                || !float.IsFinite(rotation.z)
                || !float.IsFinite(rotation.w))
            {
                return false;
            }

            // The squares are summed in double precision before the tolerance comparison.
            double valueSquared = (double)rotation.x * rotation.x
                                  + (double)rotation.y * rotation.y
                                  + (double)rotation.z * rotation.z
                                  + (double)rotation.w * rotation.w;
            if (Math.Abs(valueSquared - 1) > 0.001)
            {
                return false;
            }

            // If w is 0, the sign of x decides, then y, then z.
            return rotation.w != 0
                ? rotation.w > 0
                : rotation.x != 0
                    ? rotation.x > 0
                    : rotation.y != 0
                        ? rotation.y > 0
                        : rotation.z > 0;
        }

        /// <summary>
        /// Clearing the record first zeroes the reserved bytes 6 and 7 and any field a caller does
        /// not write.
        /// </summary>
        private static void WriteHeader(
            Span<byte> record,
            byte kind,
            Guid migrationId,
            ulong generation,
            ulong networkId,
            uint sequence)
        {
            record.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(record, Magic);
            record[4] = Version;
            record[5] = kind;
            migrationId.TryWriteBytes(record.Slice(8, 16));
            BinaryPrimitives.WriteUInt64LittleEndian(record.Slice(24, 8), generation);
            BinaryPrimitives.WriteUInt64LittleEndian(record.Slice(32, 8), networkId);
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(40, 4), sequence);
        }

        /// <summary>
        /// Reads bytes 0 to 7 without a length check; every caller has already checked the exact
        /// record length.
        /// </summary>
        private static bool HasValidHeader(ReadOnlySpan<byte> source, byte kind)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(source) == Magic
                   && source[4] == Version
                   && source[5] == kind
                   && source[6] == 0
                   && source[7] == 0;
        }

        /// <summary>
        /// Three floats in x, y, z order, the same order WriteVector3 uses.
        /// </summary>
        private static Vector3 ReadVector3(ReadOnlySpan<byte> source)
        {
            return new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(0, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(4, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(8, 4)));
        }

        private static void WriteVector3(Span<byte> destination, Vector3 value)
        {
            BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(0, 4), value.x);
            BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(4, 4), value.y);
            BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(8, 4), value.z);
        }

        /// <summary>
        /// Values stored in byte 5 of mode-transition packets. Receipt has no public wrapper here,
        /// but TryWriteModeTransition and TryReadModeTransition accept it with an Approved or
        /// Rejected decision.
        /// </summary>
        internal enum ModeTransitionPacketKind : byte
        {
            Proposal = 1,
            Approval = 2,
            Ack = 3,
            Receipt = 4
        }
    }
}
