/*
 * Keeps a server-side registry of at most 32 barriers. Each barrier ties an enrolled peer's
 * session to the connection that peer resolved to when it was registered. TryAcquire checks hook,
 * enrollment and world state both before and after its work, then publishes a whole new array
 * instead of editing the old one. Blocks and HasOwners read whichever array is current. Entries
 * for closed sessions are dropped only when TryAcquire publishes a new array.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Dortelio.Sons.Combat;

public sealed class StrictCombatServerHitBarrier
{
    internal StrictCombatServerHitBarrier(ControlPeer peer, BoltConnection connection)
    {
        Peer = peer;
        Connection = connection;
    }
    public ControlPeer Peer { get; }
    internal BoltConnection Connection { get; }
    /// <summary>
    /// This turns false once any hook or session check fails, though the barrier itself stays in
    /// the registry.
    /// </summary>
    public bool IsCurrent =>
        StrictCombatServerHits.IsAvailable && Peer.ServerSession.IsCurrent;
}

public static class StrictCombatServerHits
{
    private const int MaximumSessions = 32;
    private static StrictCombatServerHitBarrier[] _owners =
        Array.Empty<StrictCombatServerHitBarrier>();
    /// <summary>
    /// The flag is set while TryAcquire runs, so a nested call made during it returns false.
    /// </summary>
    private static bool _acquiring;

    /// <summary>
    /// This passes only on the thread both hit hooks report as their owner, and only when every
    /// hook is installed.
    /// </summary>
    public static bool IsAvailable =>
        ServerPlayerHits.IsOwnerThread &&
        ServerPlayerHits.State.Status == PlayerHitHookStatus.Installed &&
        ServerMeleeImpacts.IsOwnerThread &&
        ServerMeleeImpacts.State.Status == MeleeImpactHookStatus.Installed &&
        ServerSessions.HooksInstalled;

    public static bool TryAcquire(
        ControlPeer peer, out StrictCombatServerHitBarrier barrier)
    {
        barrier = null;
        if (!IsAvailable || _acquiring) return false;
        _acquiring = true;
        try
        {
            if (!BoltNetwork.isServer || !Eligible(peer) ||
                !WorldRecords.TryGetCurrent(out WorldRecordContext world,
                    out WorldRecordStatus worldStatus) || !world.IsCurrent)
                return false;
            BoltConnection expected = ControlTransport.Resolve(peer);
            if (expected is null) return false;
            StrictCombatServerHitBarrier[] before =
                Volatile.Read(ref _owners);
            List<StrictCombatServerHitBarrier> next =
                new(MaximumSessions);
            StrictCombatServerHitBarrier existing = null;
            foreach (StrictCombatServerHitBarrier owner in before)
            {
                // Closed sessions are left out of next, so they do not count toward the 32-entry
                // limit.
                if (owner.Peer.ServerSession.ClosedAt.HasValue) continue;
                next.Add(owner);
                if (!ReferenceEquals(
                    owner.Peer.ServerSession, peer.ServerSession)) continue;
                // If the session object matches but the peer or connection pointer differs,
                // acquisition fails rather than replacing or duplicating the entry.
                if (!ReferenceEquals(owner.Peer, peer) ||
                    owner.Connection.Pointer != expected.Pointer)
                    return false;
                existing = owner;
            }
            // With 32 open entries a new peer fails, but a peer already present still gets its
            // barrier.
            if (existing is null && next.Count >= MaximumSessions) return false;
            BoltConnection revalidated = ControlTransport.Resolve(peer);
            // The connection must still resolve to the same pointer, and _owners must still be the
            // very array read earlier; otherwise the work is discarded.
            if (!IsAvailable || !world.IsCurrent || !Eligible(peer) ||
                revalidated is null ||
                revalidated.Pointer != expected.Pointer ||
                !ReferenceEquals(before, Volatile.Read(ref _owners)))
                return false;
            // Returning the existing barrier publishes nothing, so the pruned list is dropped.
            if (existing is not null)
            {
                barrier = existing;
                return true;
            }
            StrictCombatServerHitBarrier created = new(peer, expected);
            next.Add(created);
            Volatile.Write(ref _owners, next.ToArray());
            barrier = created;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            _acquiring = false;
        }
    }

    internal static bool HasOwners => Volatile.Read(ref _owners).Length != 0;
    internal static bool Blocks(
        BoltConnection connection, uint? connectionId, ServerSession source)
    {
        // A non-null source matches only by session identity and never falls back to the
        // connection test. Without a source, a live connection must match both the stored pointer
        // and the peer's connection id.
        foreach (StrictCombatServerHitBarrier owner in Volatile.Read(ref _owners))
        {
            if (source is not null)
            {
                if (ReferenceEquals(source, owner.Peer.ServerSession))
                    return true;
                continue;
            }
            if (connection is not null &&
                !connection.WasCollected &&
                connection.Pointer == owner.Connection.Pointer &&
                connectionId == owner.Peer.ConnectionId)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Both the required and the offered capability masks must contain bits 4 and 8. For example,
    /// offered 12 passes and offered 4 fails.
    /// </summary>
    private static bool Eligible(ControlPeer peer) =>
        peer?.ServerSession is { IsCurrent: true } &&
        peer.IsCurrent &&
        ClientEnrollment.TryRead(peer, out EnrollmentSnapshot snapshot) ==
            EnrollmentReadStatus.Success &&
        ReferenceEquals(snapshot.Peer, peer) &&
        snapshot.State == EnrollmentState.Enrolled &&
        (snapshot.RequiredCapabilities & (4UL | 8UL)) == (4UL | 8UL) &&
        (snapshot.OfferedCapabilities & (4UL | 8UL)) == (4UL | 8UL);
}
