/*
 * Copies a structure-hit event's target, damage, impact type, center and radius into read-only
 * properties at construction, together with the sender's connection, session, registered id and
 * the receive time. Rejection is one-way: Reject sets a flag that IsRejected reads, and it only
 * takes effect on the constructing thread before Close is called.
 */
using System;
using System.Numerics;
using System.Threading;
using Bolt;
using Sons.Events;

namespace Dortelio.Sons;

/// <summary>
/// Snapshot of a structure-hit request; it can only be rejected on the dispatching thread while decisions are open.
/// </summary>
public sealed class StructureHitRequest
{
    private bool _rejected;
    /// <summary>
    /// Captured when the object is created, so only the thread that constructs the request can
    /// later reject it.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private bool _acceptingDecisions = true;

    internal StructureHitRequest(
        StructureHitEvent source,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ServerSession? sourceSession)
    {
        SourceConnectionId = sourceConnectionId;
        SourceSession = sourceSession;
        RegisteredSteamId = registeredSteamId;
        RequestedTargetNetworkId = source.GetTargetNetworkIdValue().PackedValue;
        RequestedDamage = source.Damage;
        RequestedImpactType = source.ImpactType;
        var center = source.Center;
        // Copies the center's components into a System.Numerics Vector3.
        RequestedCenter = new Vector3(center.x, center.y, center.z);
        RequestedRadius = source.Radius;
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    public uint? SourceConnectionId { get; }
    public ServerSession? SourceSession { get; }
    public ulong? RegisteredSteamId { get; }
    public ulong RequestedTargetNetworkId { get; }
    public float RequestedDamage { get; }
    public int RequestedImpactType { get; }
    public Vector3 RequestedCenter { get; }
    public float RequestedRadius { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => Volatile.Read(ref _rejected);

    public bool Reject()
    {
        // Calls from another thread, or after Close, return false and leave the flag unchanged.
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
            return false;
        Volatile.Write(ref _rejected, true);
        return true;
    }

    /// <summary>
    /// After this, every Reject call returns false, while IsRejected keeps whatever value it
    /// already had.
    /// </summary>
    internal void Close() => _acceptingDecisions = false;
}
