/*
 * Keeps a thread-bound ledger of player migration adapters, keyed by run, peer and old network id,
 * along with null-checked approval objects and range-checked correction limits. Callers obtain
 * adapters through TryCreateAdapter, or through TryCreateDestinationAdapter, which first captures
 * native identity and builds a plan. A repeated request with the same peer, plan and role returns
 * the recorded adapter instead of making a new one. Readiness goes through the adapter's
 * ReadAdmission, and completed destination sessions are matched back to their adapter for
 * inventory binding. Every entry point checks the constructing thread and disposal, and Detail
 * keeps the latest explanation.
 */
using System;
using UnityEngine;

namespace Dortelio.Sons;

public sealed class PlayerMigrationAdapterFactory : IBoltMigrationCoordinatorFactory, IDisposable
{
    /// <summary>
    /// Called only after the peer is current and the version is 2; any exception it throws is
    /// caught and turned into false.
    /// </summary>
    private readonly Func<ControlPeer, byte, bool> _supportsDispatcher;
    /// <summary>
    /// Adapters reach it through ReadSession, which returns null without calling it when the
    /// factory is disposed or used off its thread.
    /// </summary>
    private readonly Func<BoltMigrationSession?> _readSession;

    internal PlayerMigrationInventoryApproval ApproveInventory { get; }
    internal PlayerMigrationHeldOnlyApproval ApproveHeldOnly { get; }
    internal PlayerMigrationArmourApproval ApproveArmour { get; }
    internal PlayerMigrationPhysicsApproval ApprovePhysics { get; }
    internal PlayerMigrationSurvivalApproval ApproveSurvival { get; }
    internal PlayerMigrationWaterApproval ApproveWater { get; }
    public PlayerClientCorrectionLimits CorrectionLimits { get; }
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Overwritten by readiness, dispatcher failures, binding and disposal, so it holds only the
    /// most recent explanation.
    /// </summary>
    public string Detail { get; private set; } =
        "Factory constructed; full player readiness has not been established.";

    /// <summary>
    /// Captured when the instance is built; Current, ReadSession, ReadReadiness and Dispose compare
    /// against it, so the factory works only on the thread that created it.
    /// </summary>
    private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// One adapter per player lifetime per peer in a run; nothing in this class removes entries, so
    /// the 128 cap counts every adapter created over the factory's life.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<
        (Guid RunId, Guid PeerId, ulong OldNetworkId), Entry> _adapters = [];

    /// <summary>
    /// <paramref name="supportsDispatcher"/> must confirm destination reliable
    /// dispatch for <paramref name="prepareSourceVersion"/> on the exact peer.
    /// </summary>
    public PlayerMigrationAdapterFactory(
        Func<ControlPeer, byte, bool> supportsDispatcher,
        PlayerMigrationInventoryApproval approveInventory,
        PlayerMigrationHeldOnlyApproval approveHeldOnly,
        PlayerMigrationArmourApproval approveArmour,
        PlayerMigrationPhysicsApproval approvePhysics,
        PlayerMigrationSurvivalApproval approveSurvival,
        PlayerMigrationWaterApproval approveWater,
        PlayerClientCorrectionLimits correctionLimits,
        Func<BoltMigrationSession?> readSession)
    {
        _supportsDispatcher = supportsDispatcher ?? throw new ArgumentNullException(nameof(supportsDispatcher));
        ApproveInventory = approveInventory ?? throw new ArgumentNullException(nameof(approveInventory));
        ApproveHeldOnly = approveHeldOnly ?? throw new ArgumentNullException(nameof(approveHeldOnly));
        ApproveArmour = approveArmour ?? throw new ArgumentNullException(nameof(approveArmour));
        ApprovePhysics = approvePhysics ?? throw new ArgumentNullException(nameof(approvePhysics));
        ApproveSurvival = approveSurvival ?? throw new ArgumentNullException(nameof(approveSurvival));
        ApproveWater = approveWater ?? throw new ArgumentNullException(nameof(approveWater));
        _readSession = readSession ?? throw new ArgumentNullException(nameof(readSession));
        // Limits must be finite and inside inclusive ranges: Position 0.001 to 1, Velocity 0 to
        // 10, Clearance 0.001 to 0.1. A Velocity of 12 or NaN throws, and the null checks above
        // run first.
        if (!Range(correctionLimits.Position, .001f, 1f) ||
            !Range(correctionLimits.Velocity, 0f, 10f) ||
            !Range(correctionLimits.Clearance, .001f, .1f))
            throw new ArgumentOutOfRangeException(nameof(correctionLimits));
        CorrectionLimits = correctionLimits;
    }

    /// <summary>Factory-level admission without role, peer, player or transaction evidence.</summary>
    public BoltMigrationAdmission ReadReadiness(out string detail)
    {
        // Assigned before the check so an early return already carries the rejection text; Detail
        // is left unchanged on rejection.
        detail = "The factory is disposed or is being used from a different thread.";
        if (IsDisposed || Environment.CurrentManagedThreadId != _thread) return BoltMigrationAdmission.Rejected;
        // Without a specific peer and transaction this overload can at most return Pending, and it
        // also records that text in Detail.
        Detail = detail =
            "Readiness requires an exact peer, player, role and transaction; no factory-wide gameplay capability is inferred.";
        return BoltMigrationAdmission.Pending;
    }

    public BoltMigrationAdmission ReadReadiness(
        BoltMigrationRole role,
        ControlPeer peer,
        BoltMigrationPlan plan,
        BoltEntity original,
        BoltMigrationSnapshot snapshot,
        out string detail)
    {
        // Creation is the gate: a matching recorded adapter is reused, so repeated calls add no
        // ledger entries, and a refusal leaves Detail unchanged.
        if (!TryCreateAdapter(role, peer, plan, out var adapter, out detail))
            return BoltMigrationAdmission.Rejected;
        // The cast holds because the ledger stores only PlayerMigrationAdapter instances.
        var admission = ((PlayerMigrationAdapter)adapter!).ReadAdmission(original, role, snapshot, out detail);
        Detail = detail;
        return admission;
    }

    public bool SupportsDispatcher(ControlPeer peer, byte prepareSourceVersion)
    {
        // The peer is checked before and after the policy callback, so a peer that stops being
        // current during the call, or disposal, still yields false.
        if (!Current(peer) || prepareSourceVersion != 2) return false;
        try
        {
            return _supportsDispatcher(peer, prepareSourceVersion) && Current(peer);
        }
        catch (Exception exception)
        {
            // The exception text goes only to Detail; the caller sees just false.
            Detail = "Dispatcher policy rejected: " + exception.Message;
            return false;
        }
    }

    public bool TryCreateAdapter(
        BoltMigrationRole role,
        ControlPeer peer,
        BoltMigrationPlan plan,
        out IBoltMigrationAdapter? adapter,
        out string detail)
    {
        adapter = null;
        detail = "A current exact peer, player contract and known participant role are required.";
        // Requires a current peer, available roles, a valid plan, the player contract at version 9
        // and the player prefab. Destination is demanded exactly when the peer has a server
        // session, so Source with a server session, or Destination without one, is refused.
        if (!Current(peer) || !PlayerRoles.IsAvailable || !plan.IsValid ||
            plan.ContractId != PlayerMigrationAdapter.PlayerContractId ||
            plan.ContractVersion != 9u ||
            plan.PrefabId != BoltPrefabs.PlayerNetwork.Value ||
            (role is not (BoltMigrationRole.Source
                or BoltMigrationRole.Destination
                or BoltMigrationRole.Observer) ||
             (role == BoltMigrationRole.Destination) != (peer.ServerSession is not null)))
        {
            return false;
        }

        // The key leaves out role and plan details; those are compared below, so one player
        // lifetime cannot be claimed by two different transactions.
        var key = (peer.RunId, peer.PeerId, plan.OldNetworkId);
        if (_adapters.TryGetValue(key, out var existing))
        {
            // A repeat matches only for the same peer instance, a plan equal to the stored one and
            // the same role.
            if (!ReferenceEquals(existing.Peer, peer) || existing.Request != plan ||
                existing.Adapter.Role != role)
            {
                detail = "This exact player lifetime already belongs to another recorded transaction.";
                return false;
            }

            adapter = existing.Adapter;
            detail = "Existing exact adapter returned; no capture, restore or mutation was replayed.";
            return true;
        }

        // Checked only for new keys, so existing adapters can still be returned when the ledger is
        // full.
        if (_adapters.Count >= 128)
        {
            detail = "The bounded player factory ledger is full; dispose only after its run has ended.";
            return false;
        }

        var created = new PlayerMigrationAdapter(this, role, peer, plan);
        _adapters.Add(key, new Entry(peer, plan, created));
        adapter = created;
        detail = "Player adapter created without native mutation; its admission and factory readiness remain mandatory.";
        return true;
    }

    /// <summary>
    /// Creates the canonical destination identity from only a live, exact server
    /// player and its allocation generation; inventory input cannot influence it.
    /// </summary>
    public bool TryCreateDestinationAdapter(
        ControlPeer peer,
        ulong oldNetworkId,
        ulong generation,
        out PlayerMigrationAdapter? adapter,
        out string detail)
    {
        adapter = null;
        detail = "A current server-side remote player and nonzero generation are required.";
        // Only server-side peers qualify, matching the Destination rule in TryCreateAdapter; a
        // generation of 0 is refused before any native capture.
        if (!Current(peer) || peer.ServerSession is null || generation == 0)
            return false;
        // Prefab and state type ids come from this capture of the live entity, not from caller
        // input.
        if (!BoltMigrationNative.TryCapture(
                peer, oldNetworkId, false,
                out var identity, out detail))
        {
            return false;
        }

        // A new Guid is made on each call, and 9u matches the contract version TryCreateAdapter
        // requires.
        var plan = new BoltMigrationPlan(
            Guid.NewGuid(),
            generation,
            oldNetworkId,
            identity.PrefabId,
            identity.StateTypeId,
            PlayerMigrationAdapter.PlayerContractId,
            9u);
        // Goes through the common gate, so the captured prefab must still be the player prefab and
        // the peer and role rules still apply.
        if (!TryCreateAdapter(
                BoltMigrationRole.Destination, peer, plan, out var created, out detail))
        {
            return false;
        }
        adapter = (PlayerMigrationAdapter)created!;
        return true;
    }

    /// <summary>
    /// Binds the exact inventory adapter to its completed destination transaction.
    /// </summary>
    public bool TryBindCompletedInventory(
        BoltMigrationSession session,
        BoltMigrationResult result,
        out string detail)
    {
        detail = "The exact recorded player session and terminal result are required.";
        // The result must be the very object held as the session's LastResult, not just an equal
        // one, so a result from another attempt is refused.
        if (!TryFind(session, out var adapter) || result is null || !ReferenceEquals(session.LastResult, result))
            return false;
        // Unconfirmed results are never bound; the adapter is marked retained with the result's
        // detail and the method reports false.
        if (result.Status == BoltMigrationStatus.Unconfirmed)
        {
            adapter!.RetainUnconfirmed(result.Detail);
            Detail = detail = result.Detail;
            return false;
        }

        var bound = adapter!.TryBindCompletedInventory(session, result, out detail);
        Detail = detail;
        return bound;
    }

    internal BoltMigrationSession? ReadSession() =>
        !IsDisposed && Environment.CurrentManagedThreadId == _thread ? _readSession() : null;

    /// <summary>
    /// Uses the session's peer and its snapshot plan's old network id; the stored peer must be the
    /// same instance and the adapter must accept the session.
    /// </summary>
    private bool TryFind(BoltMigrationSession? session, out PlayerMigrationAdapter? adapter)
    {
        adapter = null;
        if (session?.Snapshot is null || !Current(session.Peer)) return false;
        var peer = session.Peer;
        var key = (peer.RunId, peer.PeerId, session.Snapshot.Plan.OldNetworkId);
        if (!_adapters.TryGetValue(key, out var entry) || !ReferenceEquals(peer, entry.Peer) ||
            !entry.Adapter.SessionMatches(session))
        {
            return false;
        }
        adapter = entry.Adapter;
        return true;
    }

    public void Dispose()
    {
        // Unlike the other members, which just reject, off-thread disposal throws.
        if (Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException("Dispose the player factory on its owner thread.");
        }
        // Repeated calls on the owner thread do nothing.
        if (IsDisposed) return;
        // Disposal only marks non-cancelled adapters as retained-unconfirmed; it neither cancels
        // nor releases them, and the ledger is kept.
        foreach (var entry in _adapters.Values)
        {
            if (!entry.Adapter.IsCancelled)
            {
                entry.Adapter.RetainUnconfirmed(
                    "Factory disposed; retained native custody was not released.");
            }
        }
        IsDisposed = true;
        Detail =
            "Factory disposed; cancellation and native lifetime teardown remain explicit, never inferred from disposal.";
    }

    /// <summary>
    /// Shared gate: a null or no longer current peer fails, as does any call after Dispose or from
    /// another thread.
    /// </summary>
    private bool Current(ControlPeer? peer) =>
        !IsDisposed && Environment.CurrentManagedThreadId == _thread && peer is not null && peer.IsCurrent;

    /// <summary>
    /// Rejects NaN and infinities; both bounds are inclusive.
    /// </summary>
    private static bool Range(float value, float minimum, float maximum) =>
        float.IsFinite(value) && value >= minimum && value <= maximum;

    /// <summary>
    /// Peer and plan are stored beside the adapter so a later request can be compared by peer
    /// identity, plan equality and role.
    /// </summary>
    private sealed record Entry(
        ControlPeer Peer,
        BoltMigrationPlan Request,
        PlayerMigrationAdapter Adapter);
}

/// <summary>Immutable movement settings.</summary>
public readonly record struct PlayerGroundSettings(
    float WalkSpeed,
    float SprintSpeed,
    float CrouchSpeed,
    float Acceleration,
    float Gravity,
    float JumpSpeed,
    float TerminalSpeed,
    float Radius,
    float StandingHeight,
    float CrouchingHeight,
    float FootOffset,
    float StepHeight,
    float SlopeLimit,
    float SkinWidth);

/// <summary>Immutable native physics-capsule preparation value.</summary>
public readonly record struct PlayerNativeCapsuleProfile(
    float Radius,
    float StandingHeight,
    Vector3 StandingCenter,
    float CrouchingHeight,
    Vector3 CrouchingCenter);
