/*
 * Defines the data checked around a Bolt entity migration: a plan naming the entity, prefab, state
 * type and contract version, a prepare request that a later plan must match, and an immutable
 * snapshot of pose and payload sealed by a SHA-256 digest. The digest covers a 104-byte prefix
 * that BoltMigrationProtocol writes from the plan, pose and payload length, followed by the
 * payload bytes, so MatchesDigest confirms all of them at once.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using UnityEngine;
using RedLoader;
using Sons.Gameplay;

namespace Dortelio.Sons;

public sealed record BoltMigrationResult(
    BoltMigrationStatus Status,
    bool MutationAttempted,
    string Detail,
    BoltMigrationReceipt? Receipt = null);
public readonly record struct BoltMigrationPlan(
    Guid Id,
    ulong Generation,
    ulong OldNetworkId,
    int PrefabId,
    int StateTypeId,
    Guid ContractId,
    uint ContractVersion)
{
    /// <summary>
    /// Prefab and state type ids may be zero. Every other identifier must be non-zero or non-empty.
    /// </summary>
    public bool IsValid =>
        Id != Guid.Empty &&
        Generation != 0 &&
        OldNetworkId != 0 &&
        PrefabId >= 0 &&
        StateTypeId >= 0 &&
        ContractId != Guid.Empty &&
        ContractVersion != 0;
}
public readonly record struct BoltMigrationPrepareSource(
    BoltMigrationPlan RequestedPlan,
    ulong RequiredCapabilities)
{
    public bool IsValid =>
        RequestedPlan.IsValid &&
        (RequiredCapabilities is 0x8000UL ||
         RequiredCapabilities == 0x18000UL);
    /// <summary>
    /// Id is not compared, so a plan carrying a new Id still matches the request as long as every
    /// other field is equal.
    /// </summary>
    internal bool Matches(BoltMigrationPlan plan) =>
        plan.IsValid &&
        plan.Generation == RequestedPlan.Generation &&
        plan.OldNetworkId == RequestedPlan.OldNetworkId &&
        plan.PrefabId == RequestedPlan.PrefabId &&
        plan.StateTypeId == RequestedPlan.StateTypeId &&
        plan.ContractId == RequestedPlan.ContractId &&
        plan.ContractVersion == RequestedPlan.ContractVersion;
}

public sealed class BoltMigrationSnapshot
{
    private readonly byte[] _payload;
    private readonly byte[] _digest;

    public BoltMigrationPlan Plan { get; }
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }
    /// <summary>
    /// Each access returns a fresh copy, so callers cannot alter the bytes behind the digest. The
    /// internal span properties avoid that copy.
    /// </summary>
    public ReadOnlyMemory<byte> Payload => _payload.AsSpan().ToArray();
    public ReadOnlyMemory<byte> Digest => _digest.AsSpan().ToArray();
    internal ReadOnlySpan<byte> PayloadSpan => _payload;
    internal ReadOnlySpan<byte> DigestSpan => _digest;

    private BoltMigrationSnapshot(
        BoltMigrationPlan plan,
        Vector3 position,
        Quaternion rotation,
        ReadOnlySpan<byte> payload)
    {
        Plan = plan;
        Position = position;
        Rotation = rotation;
        // Copying before hashing means later changes to the caller's buffer cannot make the digest
        // disagree with the stored payload.
        _payload = payload.ToArray();
        Span<byte> prefix = stackalloc byte[104];
        BoltMigrationProtocol.WriteSnapshotPrefix(
            prefix, plan, position, rotation, _payload.Length);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        digest.AppendData(prefix);
        digest.AppendData(_payload);
        _digest = digest.GetHashAndReset();
    }

    internal static bool TryCreate(
        BoltMigrationPlan plan,
        Vector3 position,
        Quaternion rotation,
        ReadOnlySpan<byte> payload,
        out BoltMigrationSnapshot? snapshot)
    {
        snapshot = null;
        // The payload may be empty, but it may not exceed 1024 * 1024 = 1,048,576 bytes.
        if (!plan.IsValid || payload.Length > 1024 * 1024 ||
            !BoltMigrationProtocol.IsValidPose(position, rotation))
        {
            return false;
        }
        snapshot = new BoltMigrationSnapshot(plan, position, rotation, payload);
        return true;
    }

    internal bool MatchesDigest(ReadOnlySpan<byte> digest) =>
        CryptographicOperations.FixedTimeEquals(_digest, digest);
}
