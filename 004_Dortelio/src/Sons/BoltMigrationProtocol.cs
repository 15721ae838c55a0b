/*
 * Encodes and decodes three fixed-layout little-endian migration records: a prepare-source
 * request, a snapshot with a variable payload, and a receipt. All three share a 68-byte prefix
 * written by WritePlan and checked by TryReadPlan: magic, version, record kind, two reserved zero
 * bytes, then the plan fields. Writers zero the whole record first, so the reserved bytes that the
 * readers insist are zero come out right. Readers reject any length, reserved byte or field value
 * they cannot rebuild into a valid object, so a successful read always yields a validated plan.
 */
using System;
using System.Buffers.Binary;
using UnityEngine;

namespace Dortelio.Sons;

public sealed class BoltMigrationReceipt
{
    /// <summary>
    /// Owned copy of the 32-byte digest, filled by the constructor and never handed out directly.
    /// </summary>
    private readonly byte[] _digest;

    public BoltMigrationPlan Plan { get; }
    public BoltMigrationReceiptKind Kind { get; }
    public ulong NewNetworkId { get; }
    /// <summary>
    /// ToArray gives each caller a fresh copy, so the receipt's own digest cannot be changed from
    /// outside.
    /// </summary>
    public ReadOnlyMemory<byte> Digest => _digest.AsSpan().ToArray();
    internal ReadOnlySpan<byte> DigestSpan => _digest;

    private BoltMigrationReceipt(
        BoltMigrationPlan plan,
        BoltMigrationReceiptKind kind,
        ulong newNetworkId,
        ReadOnlySpan<byte> digest)
    {
        Plan = plan;
        Kind = kind;
        NewNetworkId = newNetworkId;
        // Copies the span so the receipt does not depend on the caller's buffer, which may be a
        // slice of a received packet.
        _digest = digest.ToArray();
    }

    /// <summary>
    /// Throwing counterpart to TryCreate that takes the plan and digest from a snapshot, so the
    /// receipt answers exactly that snapshot.
    /// </summary>
    internal static BoltMigrationReceipt Create(
        BoltMigrationSnapshot snapshot,
        BoltMigrationReceiptKind kind,
        ulong newNetworkId = 0)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!TryCreate(snapshot.Plan, kind, newNetworkId, snapshot.DigestSpan, out var receipt))
            throw new ArgumentException("Receipt kind and new network ID are inconsistent.");
        return receipt!;
    }

    /// <summary>
    /// Fails without throwing on an invalid plan, a digest that is not exactly 32 bytes, or a kind
    /// and network ID that disagree; receipt stays null in those cases.
    /// </summary>
    internal static bool TryCreate(
        BoltMigrationPlan plan,
        BoltMigrationReceiptKind kind,
        ulong newNetworkId,
        ReadOnlySpan<byte> digest,
        out BoltMigrationReceipt? receipt)
    {
        receipt = null;
        if (!plan.IsValid || digest.Length != 32 ||
            !IsValidKindAndId(plan, kind, newNetworkId))
        {
            return false;
        }

        receipt = new BoltMigrationReceipt(plan, kind, newNetworkId, digest);
        return true;
    }

    /// <summary>
    /// A receipt answers a snapshot only if the plans are equal and the snapshot accepts this
    /// receipt's digest; a null snapshot never matches.
    /// </summary>
    internal bool Matches(BoltMigrationSnapshot snapshot) =>
        snapshot is not null && Plan == snapshot.Plan &&
        snapshot.MatchesDigest(_digest);

    /// <summary>
    /// Ready, Retired and Aborted must carry ID 0, while Recreated and Repaired need a fresh
    /// nonzero ID; for example, Repaired with ID 7 on a plan whose old ID is 7 fails. Undefined
    /// kinds, such as an arbitrary byte cast on read, hit the default arm and fail.
    /// </summary>
    private static bool IsValidKindAndId(
        BoltMigrationPlan plan,
        BoltMigrationReceiptKind kind,
        ulong newNetworkId) => kind switch
        {
            BoltMigrationReceiptKind.Ready or
            BoltMigrationReceiptKind.Retired or
            BoltMigrationReceiptKind.Aborted => newNetworkId == 0,
            BoltMigrationReceiptKind.Recreated or
            BoltMigrationReceiptKind.Repaired => newNetworkId > 0 &&
                newNetworkId != plan.OldNetworkId,
            _ => false,
        };
}

public static class BoltMigrationProtocol
{
    /// <summary>
    /// Bit 15 as a single flag, 32768.
    /// </summary>
    public const ulong Capability = 1UL << 15;
    public const byte Version = 1;
    public const byte PrepareSourceVersion = 2;
    public const int PrepareSourceLength = 80;
    /// <summary>
    /// Upper limit on the snapshot payload that TryReadSnapshot accepts: 1,048,576 bytes.
    /// </summary>
    public const int MaxPayloadBytes = 1 * 1024 * 1024;
    /// <summary>
    /// 104 bytes of prefix and pose plus the 32-byte digest; the payload follows directly after.
    /// </summary>
    public const int SnapshotHeaderLength = 136;
    /// <summary>
    /// 68-byte plan prefix plus kind, three padding bytes, an 8-byte ID and the 32-byte digest.
    /// </summary>
    public const int ReceiptLength = 112;

    private const uint Magic = 0x4D4F534D;
    private const byte SnapshotKind = 1;
    private const byte ReceiptKind = 2;
    private const byte PrepareSourceKind = 3;

    public static bool TryWritePrepareSource(
        BoltMigrationPrepareSource request,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (!request.IsValid || destination.Length < PrepareSourceLength)
            return false;
        var output = destination[..PrepareSourceLength];
        // Uses version 2 instead of the shared Version, and TryReadPrepareSource checks for the
        // same value.
        WritePlan(output, PrepareSourceKind, request.RequestedPlan,
            PrepareSourceVersion);
        // Bytes 76..80 stay zero from WritePlan's Clear, and the reader requires them to be zero.
        BinaryPrimitives.WriteUInt64LittleEndian(output[68..76],
            request.RequiredCapabilities);
        written = PrepareSourceLength;
        return true;
    }

    public static bool TryReadPrepareSource(
        ReadOnlySpan<byte> source,
        out BoltMigrationPrepareSource request)
    {
        request = default;
        // The length must be exact, not a minimum, so trailing bytes make the read fail.
        if (source.Length != PrepareSourceLength ||
            !TryReadPlan(source, PrepareSourceKind, out var plan, PrepareSourceVersion) ||
            BinaryPrimitives.ReadUInt32LittleEndian(source[76..80]) != 0)
        {
            return false;
        }
        var decoded = new BoltMigrationPrepareSource(
            plan,
            BinaryPrimitives.ReadUInt64LittleEndian(source[68..76]));
        // The decoded request is validated again so that a well-formed buffer with bad field
        // values still fails.
        if (!decoded.IsValid) return false;
        request = decoded;
        return true;
    }

    public static bool TryWriteSnapshot(
        BoltMigrationSnapshot snapshot,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (snapshot is null)
            return false;
        // checked makes an oversized payload throw OverflowException instead of wrapping to a
        // small total.
        var total = checked(SnapshotHeaderLength + snapshot.PayloadSpan.Length);
        if (destination.Length < total)
            return false;

        WriteSnapshotPrefix(destination[..104],
                            snapshot.Plan, snapshot.Position, snapshot.Rotation, snapshot.PayloadSpan.Length);
        // The digest is copied as stored on the snapshot and is not recomputed here.
        snapshot.DigestSpan.CopyTo(destination[104..SnapshotHeaderLength]);
        snapshot.PayloadSpan.CopyTo(destination.Slice(SnapshotHeaderLength,
                                                      snapshot.PayloadSpan.Length));
        written = total;
        return true;
    }

    public static bool TryReadSnapshot(
        ReadOnlySpan<byte> source,
        out BoltMigrationSnapshot? snapshot)
    {
        snapshot = null;
        // Snapshots pass version 1 explicitly, and bytes 100..104 are reserved and must be zero.
        if (source.Length < SnapshotHeaderLength ||
            !TryReadPlan(source, SnapshotKind, out var plan, 1) ||
            BinaryPrimitives.ReadUInt32LittleEndian(source[100..104]) != 0)
        {
            return false;
        }

        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(source[96..100]);
        // The total must equal header plus payload exactly; for example, a 10-byte payload
        // requires exactly 146 bytes. A negative length or one over MaxPayloadBytes is rejected
        // before any slicing.
        if (payloadLength < 0 || payloadLength > MaxPayloadBytes ||
            source.Length != SnapshotHeaderLength + payloadLength)
        {
            return false;
        }

        var position = new Vector3
        {
            x = BinaryPrimitives.ReadSingleLittleEndian(source[68..72]),
            y = BinaryPrimitives.ReadSingleLittleEndian(source[72..76]),
            z = BinaryPrimitives.ReadSingleLittleEndian(source[76..80])
        };
        var rotation = new Quaternion
        {
            x = BinaryPrimitives.ReadSingleLittleEndian(source[80..84]),
            y = BinaryPrimitives.ReadSingleLittleEndian(source[84..88]),
            z = BinaryPrimitives.ReadSingleLittleEndian(source[88..92]),
            w = BinaryPrimitives.ReadSingleLittleEndian(source[92..96])
        };
        // Rebuilds the snapshot from the payload, then compares it with the digest carried in
        // bytes 104..136, so a payload altered in transit fails the read.
        if (!BoltMigrationSnapshot.TryCreate(plan, position, rotation,
                source.Slice(SnapshotHeaderLength, payloadLength), out var value) ||
            !value!.MatchesDigest(source.Slice(104, 32)))
        {
            return false;
        }
        snapshot = value;
        return true;
    }

    public static bool TryWriteReceipt(
        BoltMigrationReceipt receipt,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (receipt is null || destination.Length < ReceiptLength)
            return false;
        var output = destination[..ReceiptLength];
        WritePlan(output, ReceiptKind, receipt.Plan);
        // The kind is stored as one byte, so the enum values must fit in 0..255 to round-trip.
        output[68] = (byte)receipt.Kind;
        BinaryPrimitives.WriteUInt64LittleEndian(output[72..80],
            receipt.NewNetworkId);
        receipt.DigestSpan.CopyTo(output[80..ReceiptLength]);
        written = ReceiptLength;
        return true;
    }

    public static bool TryReadReceipt(
        ReadOnlySpan<byte> source,
        out BoltMigrationReceipt? receipt)
    {
        receipt = null;
        // Bytes 69..71 are padding after the kind byte and must be zero.
        if (source.Length != ReceiptLength ||
            !TryReadPlan(source, ReceiptKind, out var plan) ||
            source[69] != 0 || source[70] != 0 || source[71] != 0)
        {
            return false;
        }

        // Kind, ID and digest rules are left to BoltMigrationReceipt.TryCreate, which also leaves
        // receipt null on failure.
        return BoltMigrationReceipt.TryCreate(plan,
            (BoltMigrationReceiptKind)source[68],
            BinaryPrimitives.ReadUInt64LittleEndian(source[72..80]),
            source[80..ReceiptLength], out receipt);
    }

    /// <summary>
    /// Requires finite components and a rotation whose squared norm is within 0.001 of 1. For
    /// example, w = 1.0004 gives about 1.0008 and passes, while w = 1.001 gives 1.002001 and fails.
    /// </summary>
    internal static bool IsValidPose(Vector3 position, Quaternion rotation)
    {
        if (!float.IsFinite(position.x) || !float.IsFinite(position.y) ||
            !float.IsFinite(position.z) || !float.IsFinite(rotation.x) ||
            !float.IsFinite(rotation.y) || !float.IsFinite(rotation.z) ||
            !float.IsFinite(rotation.w)) return false;
        // The squares are summed in double so that large floats do not overflow before the
        // finiteness check.
        var sum = (double)rotation.x * rotation.x +
                  (double)rotation.y * rotation.y +
                  (double)rotation.z * rotation.z +
                  (double)rotation.w * rotation.w;
        return double.IsFinite(sum) && sum > 0.0 && Math.Abs(sum - 1.0) <= 0.001;
    }

    /// <summary>
    /// Writes bytes 0..100 of the snapshot header; the caller supplies a slice of at least 104
    /// bytes so the Clear in WritePlan also zeroes the reserved bytes 100..104.
    /// </summary>
    internal static void WriteSnapshotPrefix(
        Span<byte> header,
        BoltMigrationPlan plan,
        Vector3 position,
        Quaternion rotation,
        int payloadLength)
    {
        WritePlan(header, SnapshotKind, plan);
        BinaryPrimitives.WriteSingleLittleEndian(header[68..72], position.x);
        BinaryPrimitives.WriteSingleLittleEndian(header[72..76], position.y);
        BinaryPrimitives.WriteSingleLittleEndian(header[76..80], position.z);
        BinaryPrimitives.WriteSingleLittleEndian(header[80..84], rotation.x);
        BinaryPrimitives.WriteSingleLittleEndian(header[84..88], rotation.y);
        BinaryPrimitives.WriteSingleLittleEndian(header[88..92], rotation.z);
        BinaryPrimitives.WriteSingleLittleEndian(header[92..96], rotation.w);
        BinaryPrimitives.WriteInt32LittleEndian(header[96..100], payloadLength);
    }

    private static void WritePlan(
        Span<byte> record,
        byte kind,
        BoltMigrationPlan plan,
        byte version = Version)
    {
        // The clear must come first: bytes 6..7 and any tail bytes left unwritten here must be
        // zero for the matching reader to accept the record.
        record.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(record, Magic);
        record[4] = version;
        record[5] = kind;
        // A Guid writes exactly 16 bytes, matching the 16-byte reads in TryReadPlan.
        plan.Id.TryWriteBytes(record[8..24]);
        BinaryPrimitives.WriteUInt64LittleEndian(record[24..32],
            plan.Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(record[32..40],
            plan.OldNetworkId);
        BinaryPrimitives.WriteInt32LittleEndian(record[40..44], plan.PrefabId);
        BinaryPrimitives.WriteInt32LittleEndian(record[44..48],
            plan.StateTypeId);
        plan.ContractId.TryWriteBytes(record[48..64]);
        BinaryPrimitives.WriteUInt32LittleEndian(record[64..68],
            plan.ContractVersion);
    }

    /// <summary>
    /// Only the first 68 bytes are examined; each caller checks the full record length and its own
    /// trailing fields.
    /// </summary>
    private static bool TryReadPlan(
        ReadOnlySpan<byte> source,
        byte kind,
        out BoltMigrationPlan plan,
        byte version = Version)
    {
        plan = default;
        if (source.Length < 68 ||
            BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
            source[4] != version || source[5] != kind ||
            source[6] != 0 || source[7] != 0)
        {
            return false;
        }

        var value = new BoltMigrationPlan(
            new Guid(source.Slice(8, 16)),
            BinaryPrimitives.ReadUInt64LittleEndian(source[24..32]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[32..40]),
            BinaryPrimitives.ReadInt32LittleEndian(source[40..44]),
            BinaryPrimitives.ReadInt32LittleEndian(source[44..48]),
            new Guid(source.Slice(48, 16)),
            BinaryPrimitives.ReadUInt32LittleEndian(source[64..68]));
        // A structurally correct prefix whose plan is not valid still fails, leaving plan at its
        // default.
        if (!value.IsValid) return false;
        plan = value;
        return true;
    }
}
