/*
 * Drives one networked entity through a guarded, multi-step migration: a source peer retires the
 * original, a destination peer recreates it from a captured snapshot, and observer peers repair
 * their references to the replacement. A session comes from one of the three Prepare entry points
 * and is then advanced by public steps (retire, recreate, finish recreation, repair references,
 * resume or complete, abort). Status checks, plus receipts and barriers that must match the
 * session's plan and digest, enforce the order of those steps. Later steps must run on the thread
 * that prepared the session, under a thread-static busy flag, and they repeatedly re-check the
 * adapter contract and native lifetimes around external calls. A static reservation table keyed by
 * the original network id, and reset whenever the peer's run id changes, keeps one session per
 * entity in a run. Completion, abort or a cleanly undone preparation releases the reservation,
 * while an Unconfirmed outcome keeps it held.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Dortelio.Sons;

public sealed class BoltMigrationSession {
    /// <summary>
    /// Maps an original network id to the reservation Guid of the session that claimed it, and is
    /// emptied when a Prepare call sees a new run id. A second Prepare for an id still present is
    /// rejected, so an entry left behind by an Unconfirmed session blocks that entity until the run
    /// changes.
    /// </summary>
    static readonly Dictionary<ulong, Guid> Reservations = new();
    /// <summary>
    /// Re-entrancy guard set by Enter and cleared in each public step's finally block. Because it
    /// is thread-static, it only blocks nested session calls on the same thread.
    /// TryAuthorizeCartPlayerRebind requires it to be set.
    /// </summary>
    [ThreadStatic] static bool _busy;
    /// <summary>
    /// Run id the reservation table currently belongs to; Prepare and Release compare it with the
    /// peer's RunId.
    /// </summary>
    static Guid _run;
    readonly ControlPeer _peer;
    /// <summary>
    /// Thread that constructed the session; Begin and the thread-checked readers refuse every other
    /// thread.
    /// </summary>
    readonly int _thread = Environment.CurrentManagedThreadId;
    readonly IBoltMigrationAdapter _adapter;
    readonly IBoltMigrationReferenceRepair _references;
    /// <summary>
    /// Guid stored in Reservations for this session; Release compares it so an older session cannot
    /// remove a newer session's claim on the same id.
    /// </summary>
    readonly Guid _reservation;
    /// <summary>
    /// Network id of the original entity, kept separately because _native is replaced by the frozen
    /// recapture during source preparation, and Release must still find the reservation key.
    /// </summary>
    readonly ulong _oldId;
    /// <summary>
    /// Native handle of the original entity. For a source it is swapped to the post-quiesce
    /// capture, so later pose and digest checks compare against the frozen state.
    /// </summary>
    BoltMigrationNative _native;
    /// <summary>
    /// Captured replacement; null until recreation or reference repair finds it, and NewNetworkId
    /// reads 0 while it is null.
    /// </summary>
    BoltMigrationNative? _replacement;
    /// <summary>
    /// Set once an adapter call that may have changed the entity has been attempted. Failures after
    /// that point go through cleanup or Unconfirmed rather than a plain rejection, and every result
    /// reports this flag.
    /// </summary>
    bool _mutationAttempted;
    /// <summary>
    /// True once a non-source replica was asked to quiesce, so abort and frozen-preparation cleanup
    /// know to call TryCancelReplica.
    /// </summary>
    bool _replicaQuiesced;
    bool _playerBridgePrepared;
    bool _playerIdentityPrepared;
    /// <summary>
    /// Resume authorization window, opened by SetResumeAuthorization just before resume adapters
    /// run and closed in the resume methods' finally blocks. While it is open,
    /// TryAuthorizeCartPlayerRebind re-validates the stored sender, receipt and barrier.
    /// </summary>
    bool _resumeAuthorization;
    ControlPeer? _resumeSender;
    BoltMigrationReceipt? _resumeReceipt;
    BoltMigrationBarrier? _resumeBarrier;

    public BoltMigrationRole Role { get; }
    public BoltMigrationSnapshot? Snapshot { get; private set; }
    /// <summary>
    /// Outcome of the last step that recorded one. Reject leaves it untouched, so Status is what
    /// the session actually reached, not what the last call asked for.
    /// </summary>
    public BoltMigrationResult LastResult { get; private set; }
    public BoltMigrationStatus Status => LastResult.Status;
    public ulong NewNetworkId => _replacement?.NetworkId ?? 0;
    public BoltMigrationReceipt? ReadyReceipt { get; private set; }
    /// <summary>
    /// Repaired receipt carrying NewNetworkId, set once local restoration or reference repair
    /// finishes. The player bridge and cart authorization both check it.
    /// </summary>
    public BoltMigrationReceipt? LocalRepairReceipt { get; private set; }
    internal ControlPeer Peer => _peer;
    /// <summary>
    /// True once the player bridge may be used: after completion, or after TryPreparePlayerBridge
    /// succeeded while the session is still at its role's held stage (Recreated on the destination,
    /// ReferencesRepaired elsewhere).
    /// </summary>
    internal bool PlayerBridgeLifetimeCurrent => Status == BoltMigrationStatus.Completed || (_playerBridgePrepared && (Role == BoltMigrationRole.Destination
        ? Status == BoltMigrationStatus.Recreated
        : Status == BoltMigrationStatus.ReferencesRepaired));

    /// <summary>
    /// Authorizes player bridge endpoints before writers resume, only for a non-observer session
    /// using the player adapter. It requires a current replacement, a retired original, a Repaired
    /// local receipt matching the snapshot and NewNetworkId, and the role's held status. A
    /// destination must also present a matching barrier that reports the new id repaired and pass
    /// EnsurePreparedPlayerIdentity; a source must pass a null barrier. On failure, detail keeps
    /// the preset message unless the identity check replaced it.
    /// </summary>
    internal bool TryPreparePlayerBridge(BoltMigrationBarrier? barrier, out string detail) {
        detail = "Player endpoints require exact local repair before writer resumption.";
        if (!Begin(out _)) return false;
        try {
            bool localStatus = Role == BoltMigrationRole.Destination
                ? Status == BoltMigrationStatus.Recreated
                : Status == BoltMigrationStatus.ReferencesRepaired;
            if (_adapter is not PlayerMigrationAdapter || Role == BoltMigrationRole.Observer || !ContractCurrent()
                || _replacement == null || !_replacement.IsCurrent() || !_native.IsRetired()
                || LocalRepairReceipt == null || !LocalRepairReceipt.Matches(Snapshot!)
                || LocalRepairReceipt.Kind != BoltMigrationReceiptKind.Repaired
                || LocalRepairReceipt.NewNetworkId != NewNetworkId || !localStatus) return false;
            if (Role == BoltMigrationRole.Destination) {
                if (!BarrierMatches(barrier) || !barrier!.IsRepaired(NewNetworkId)
                    || !EnsurePreparedPlayerIdentity(barrier, out detail)) return false;
            } else if (barrier != null) return false;
            // Recorded so that PlayerBridgeLifetimeCurrent, and TryReadPlayerBridgeTarget with
            // allowPrepared, accept the session before Completed.
            _playerBridgePrepared = true;
            detail = "Inventory-only endpoints authorized for the exact held, locally repaired player.";
            return true;
        } catch (Exception ex) {
            detail = "Player endpoint preparation failed (" + ex.GetType().Name + ").";
            return false;
        } finally { _busy = false; }
    }

    /// <summary>
    /// On the first call, commits the prepared server identity through ServerWorld and records that
    /// it did. Later calls do not commit again; they re-read the session's player binding. They
    /// succeed only if the barrier still matches and reports the new id repaired, the binding's
    /// network id is NewNetworkId, its player pointer is the replacement entity's, and ServerWorld
    /// still treats the binding as the current migrated one.
    /// </summary>
    bool EnsurePreparedPlayerIdentity(BoltMigrationBarrier? barrier, out string detail) {
        if (_playerIdentityPrepared) {
            detail = "The prepared server identity or repair barrier changed.";
            if (BarrierMatches(barrier) && barrier!.IsRepaired(NewNetworkId)
                && ServerWorld.TryCapturePlayerBinding(_peer.ServerSession, out var binding, out _)
                && binding.NetworkId == NewNetworkId
                && binding.Player?.Pointer == _replacement!.Entity.Pointer)
                return ServerWorld.IsCurrentMigratedPlayerBinding(binding, _peer);
            return false;
        }
        if (!ServerWorld.CommitPreparedPlayerIdentity(this, barrier, out detail)) return false;
        _playerIdentityPrepared = true;
        return true;
    }

    /// <summary>
    /// Returns the replacement entity for a completed observer session of the player prefab on a
    /// peer without a server session, after re-checking contract, retirement and replacement
    /// lifetime under the busy guard.
    /// </summary>
    internal bool TryReadCompletedPlayerReplica(out BoltEntity? entity, out string detail) {
        entity = null;
        detail = "A completed observer session and its exact current player replica are required.";
        if (!Begin(out _)) return false;
        try {
            if (Status != BoltMigrationStatus.Completed || Role != BoltMigrationRole.Observer
                || _peer.ServerSession != null || _native.PrefabId != BoltPrefabs.PlayerNetwork.Value
                || !(_adapter is PlayerMigrationAdapter) || !PlayerRoles.IsAvailable
                || !ContractCurrent() || _replacement == null || !_native.IsRetired()
                || !_replacement.IsCurrent()) return false;
            entity = _replacement.Entity;
            detail = "The completed observer's exact replacement remains current.";
            return true;
        } catch (Exception ex) {
            detail = "Observer replica validation failed (" + ex.GetType().Name + ").";
            return false;
        } finally { _busy = false; }
    }

    /// <summary>
    /// Returns the player replacement for the bridge. Normally Completed is required; with
    /// allowPrepared, a session approved by TryPreparePlayerBridge whose
    /// PlayerBridgeLifetimeCurrent still holds is accepted too. Only a client source that retains
    /// the local rig, or a destination with a server session, qualifies.
    /// </summary>
    internal bool TryReadPlayerBridgeTarget(out BoltEntity? entity, out string detail, bool allowPrepared = false) {
        entity = null;
        detail = "A completed player migration on its enrolled game thread is required.";
        if (!Begin(out _)) return false;
        try {
            if ((Status != BoltMigrationStatus.Completed
                    && (!allowPrepared || !_playerBridgePrepared || !PlayerBridgeLifetimeCurrent))
                || _native.PrefabId != BoltPrefabs.PlayerNetwork.Value
                || _adapter is not IBoltPlayerMigrationAdapter
                || !PlayerRoles.IsAvailable
                || !((Role == BoltMigrationRole.Source && _native.RetainsLocalPlayerRig && _peer.ServerSession == null)
                    || (Role == BoltMigrationRole.Destination && _peer.ServerSession != null))
                || _replacement == null || !ContractCurrent() || !_native.IsRetired()
                || !_replacement.IsCurrent()) return false;
            entity = _replacement.Entity;
            detail = "The exact player replacement and retained migration lifetimes are current.";
            return true;
        } catch (Exception ex) {
            detail = "Player bridge validation failed (" + ex.GetType().Name + ").";
            return false;
        } finally { _busy = false; }
    }

    /// <summary>
    /// Identity lookup for a destination. Unlike the other readers it neither calls Begin nor sets
    /// the busy flag, so it works while another session step runs on the same thread. It requires
    /// the given player session to be the peer's own server session, status Recreated or Completed,
    /// and a matching barrier reporting NewNetworkId repaired.
    /// </summary>
    internal bool TryReadDestinationForIdentity(ServerSession? playerSession,
        BoltMigrationBarrier barrier, out BoltEntity? entity) {
        entity = null;
        if (Environment.CurrentManagedThreadId != _thread || Role != BoltMigrationRole.Destination
            || !ReferenceEquals(_peer.ServerSession, playerSession) || playerSession == null
            || Status is not (BoltMigrationStatus.Recreated or BoltMigrationStatus.Completed)
            || _replacement == null || !_replacement.IsCurrent() || !_native.IsRetired()
            || !BarrierMatches(barrier) || !barrier.IsRepaired(NewNetworkId)) return false;
        entity = _replacement.Entity;
        return true;
    }

    /// <summary>
    /// Private; sessions come only from Prepare, which has already validated the inputs and added
    /// the reservation.
    /// </summary>
    BoltMigrationSession(ControlPeer peer, BoltMigrationRole role, BoltMigrationNative native,
        IBoltMigrationAdapter adapter, IBoltMigrationReferenceRepair references, Guid reservation) {
        _peer = peer;
        Role = role;
        _native = native;
        _adapter = adapter;
        _references = references;
        _reservation = reservation;
        _oldId = native.NetworkId;
        // Starts at Preparing; Prepare replaces this with Prepared or a failure result before
        // returning the session.
        LastResult = new(BoltMigrationStatus.Preparing, false, "Preparing migration.", null);
    }

    /// <summary>
    /// Starts a migration on the current owner, which builds the plan and snapshot itself;
    /// generation must be non-zero.
    /// </summary>
    public static bool TryPrepareSource(ControlPeer destination, ulong entityId, ulong generation,
        IBoltMigrationAdapter adapter, out BoltMigrationSession? session, out BoltMigrationResult result) =>
        Prepare(destination, entityId, generation, null, adapter, BoltMigrationRole.Source, out session, out result);

    /// <summary>
    /// Starts the receiving side from the source's snapshot. The entity id is the plan's old
    /// network id, or 0 when snapshot is null, which Prepare then rejects.
    /// </summary>
    public static bool TryPrepareDestination(ControlPeer source, BoltMigrationSnapshot snapshot,
        IBoltMigrationAdapter adapter, out BoltMigrationSession? session, out BoltMigrationResult result) =>
        Prepare(source, snapshot?.Plan.OldNetworkId ?? 0, 0, snapshot,
            adapter, BoltMigrationRole.Destination, out session, out result);

    /// <summary>
    /// Starts an observer, which only repairs references; Prepare rejects it when the peer has a
    /// server session.
    /// </summary>
    public static bool TryPrepareObserver(ControlPeer server, BoltMigrationSnapshot snapshot,
        IBoltMigrationAdapter adapter, out BoltMigrationSession? session, out BoltMigrationResult result) =>
        Prepare(server, snapshot?.Plan.OldNetworkId ?? 0, 0, snapshot,
            adapter, BoltMigrationRole.Observer, out session, out result);

    /// <summary>
    /// Common preparation for all roles. It enters the busy guard, validates the adapter contract
    /// and snapshot against a fresh native capture, and reserves the entity id. A source then
    /// quiesces, captures and recaptures the entity to build the snapshot; other roles may quiesce
    /// their replica. Failures before any mutation release the reservation and report Aborted,
    /// while failures after one go through RejectFrozenPreparation to undo the pause. Success
    /// leaves the session Prepared with a Ready receipt.
    /// </summary>
    static bool Prepare(ControlPeer peer, ulong entityId, ulong generation,
        BoltMigrationSnapshot? snapshot, IBoltMigrationAdapter adapter, BoltMigrationRole role,
        out BoltMigrationSession? session, out BoltMigrationResult result) {
        session = null;
        // Default result for an Enter failure. Enter returns before the try block, so the busy
        // flag of an outer call is not cleared.
        result = new(BoltMigrationStatus.Aborted, false, "A current enrolled peer, complete adapter and non-reentrant game-thread context are required.", null);
        if (!Enter(peer)) return false;
        try {
            bool source = role == BoltMigrationRole.Source;
            string error = "The type contract or migration identity is invalid.";
            // A source needs a non-zero generation. Destination and observer need a snapshot whose
            // contract id and version equal the adapter's.
            if (adapter == null || adapter.ContractId == Guid.Empty || adapter.ContractVersion == 0
                || (source ? generation == 0 : snapshot == null)
                || (role == BoltMigrationRole.Observer && peer.ServerSession != null)
                || (!source && (snapshot!.Plan.ContractId != adapter.ContractId
                || snapshot.Plan.ContractVersion != adapter.ContractVersion))) return RejectPreparation(error, out result);
            // Captured so later checks can detect an adapter whose contract changed during one of
            // its own calls.
            Guid contractId = adapter.ContractId;
            uint contractVersion = adapter.ContractVersion;
            // Each call can set error, and the first failure is reported. Non-source peers must
            // see the same prefab and state type the plan names, and observers skip prefab
            // validation.
            if (!BoltMigrationNative.TryCapture(peer, entityId, source, out var native, out error)
                || (!source && (native.PrefabId != snapshot!.Plan.PrefabId || native.StateTypeId != snapshot.Plan.StateTypeId))
                || !ValidatePlayerLifecycle(peer, native, adapter, role, out error)
                || !adapter.CanMigrate(native.Entity, out error)
                || (!source && !adapter.TryValidateSnapshot(snapshot!, out error))
                || (role != BoltMigrationRole.Observer && !native.TryValidatePrefab(out error))
                || !adapter.TryPrepareReferences(entityId, out var references, out error)
                || references == null || !native.IsCurrent() || adapter.ContractId != contractId
                || adapter.ContractVersion != contractVersion)
                return RejectPreparation(error, out result);

            // A new run invalidates every reservation from the previous one.
            if (_run != peer.RunId) {
                Reservations.Clear();
                _run = peer.RunId;
            }
            if (Reservations.ContainsKey(entityId)) return RejectPreparation("This entity already has a pending or uncertain migration in this run.", out result);
            // Reserved before the session is built. Later rejections call Release unless cleanup
            // is unconfirmed, in which case the entry stays held.
            Guid reservation = Guid.NewGuid();
            Reservations.Add(entityId, reservation);
            session = new(peer, role, native, adapter, references, reservation);
            // A source's plan uses the new reservation Guid and the caller's generation. Other
            // roles reuse the plan carried by the snapshot, so all peers share one plan.
            var adapterPlan = source
                ? new BoltMigrationPlan(reservation, generation, entityId, native.PrefabId,
                    native.StateTypeId, contractId, contractVersion)
                : snapshot!.Plan;
            // An optional plan participant sees the plan before any entity is paused. Its refusal
            // needs no undo, so the reservation is simply released.
            if (adapter is IBoltMigrationPlanParticipant planParticipant
                && (!planParticipant.TryBeginPreparation(adapterPlan, role, peer, out error)
                    || !native.IsCurrent() || adapter.ContractId != contractId
                    || adapter.ContractVersion != contractVersion)) {
                session.Release();
                session = null;
                return RejectPreparation(error, out result);
            }
            if (source) {
                // Flagged before quiescing, so any failure or throw from here on runs the resume
                // path in RejectFrozenPreparation.
                session._mutationAttempted = true;
                // After quiescing, the native entity is captured again so the snapshot's pose
                // comes from the frozen state. A change in RetainsLocalPlayerRig between the two
                // captures rejects preparation.
                if (!adapter.TryQuiesce(native.Entity, out error) || !native.IsCurrent()
                    || !adapter.TryCapture(native.Entity, out var payload, out error) || payload == null
                    || !native.IsCurrent() || !BoltMigrationNative.TryCapture(peer, entityId, true, out var frozenNative, out error)
                    || frozenNative.RetainsLocalPlayerRig != native.RetainsLocalPlayerRig)
                    return session.RejectFrozenPreparation(error, out result);
                if (frozenNative.PrefabId != adapterPlan.PrefabId || frozenNative.StateTypeId != adapterPlan.StateTypeId)
                    return session.RejectFrozenPreparation("The frozen native schema differs from the prepared plan.", out result);
                // The snapshot combines the plan, the frozen pose and the adapter payload; a
                // refusal from TryCreate means the payload or pose does not fit the contract.
                if (!BoltMigrationSnapshot.TryCreate(adapterPlan, frozenNative.Position, frozenNative.Rotation, payload, out snapshot))
                    return session.RejectFrozenPreparation("The captured payload or pose is outside the migration contract.", out result);
                // From here on _native is the frozen capture, so retirement compares against it.
                session._native = frozenNative;
                session.Snapshot = snapshot;
                if (!adapter.TryValidateSnapshot(snapshot, out error) || !session.ContractCurrent() || !frozenNative.IsCurrent())
                    return session.RejectFrozenPreparation(error, out result);
            }
            // For destination and observer this stores the snapshot they were given; for a source
            // it repeats the assignment above.
            session.Snapshot = snapshot;
            if (!source && adapter is IBoltMigrationReplicaLifecycle replicaLifecycle) {
                // Both flags are set before the call, so a partial quiesce is still cancelled by
                // RejectFrozenPreparation.
                session._mutationAttempted = true;
                session._replicaQuiesced = true;
                if (!replicaLifecycle.TryQuiesceReplica(native.Entity, role, out error)
                    || !native.IsCurrent() || !session.ContractCurrent())
                    return session.RejectFrozenPreparation(error, out result);
            }
            // Player identity is prepared last; whether an undo is needed depends on whether an
            // entity was already paused.
            if (!ServerWorld.PreparePlayerIdentityForSession(session, out error)) {
                if (session._mutationAttempted) return session.RejectFrozenPreparation(error, out result);
                session.Release();
                session = null;
                return RejectPreparation(error, out result);
            }
            // The Ready receipt goes back to the caller so it can be aggregated with other peers'
            // readiness before retirement.
            session.ReadyReceipt = BoltMigrationReceipt.Create(snapshot!, BoltMigrationReceiptKind.Ready);
            return session.Succeed(BoltMigrationStatus.Prepared,
                "Local preparation completed; all-peer readiness is still required.",
                session.ReadyReceipt, out result);
        } catch (Exception ex) {
            // An exception is handled like a failure: undo a pause if one may have happened,
            // otherwise cancel any prepared identity and release the reservation. If identity
            // cancellation cannot be confirmed, the session stays in the out parameter with status
            // Unconfirmed and its reservation held.
            string reason = "Migration preparation failed (" + ex.GetType().Name + ").";
            if (session != null && session._mutationAttempted) return session.RejectFrozenPreparation(reason, out result);
            if (session != null) {
                if (!ServerWorld.CancelPreparedPlayerIdentity(session))
                    return session.Unconfirmed("Player identity preparation cleanup is unconfirmed.", out result);
                session.Release();
                session = null;
            }
            return RejectPreparation(reason, out result);
        } finally {
            _busy = false;
        }
    }

    /// <summary>
    /// Source-only step that retires the original once all peers are ready. The readiness
    /// authorization is checked before and after recapturing state, which catches a cohort change
    /// during validation. The live payload and pose are rebuilt into a snapshot under the original
    /// plan and must match the prepared digest, so any change since preparation stops retirement. A
    /// repeat call after success returns the cached Retired result.
    /// </summary>
    public bool TryRetire(ControlPeer sender, BoltMigrationReceipt? ready,
        BoltMigrationBarrier barrier, out BoltMigrationResult result) {
        if (!Begin(out result)) return false;
        try {
            if (Role != BoltMigrationRole.Source || !Aggregate(sender, ready, barrier, BoltMigrationReceiptKind.Ready))
                return Reject("The exact all-peer readiness authorization is required.", out result);
            if (Status == BoltMigrationStatus.Retired) return Cached(out result);
            if (Status != BoltMigrationStatus.Prepared || !_native.IsCurrent())
                return Reject("The original prepared source is no longer available for retirement.", out result);
            if (!_adapter.TryCapture(_native.Entity, out var currentPayload, out var detail) || currentPayload == null
                || !_native.IsCurrent()
                || !BoltMigrationNative.TryCapture(_peer, _oldId, true, out var currentNative, out detail)
                || currentNative.RetainsLocalPlayerRig != _native.RetainsLocalPlayerRig
                || !BoltMigrationSnapshot.TryCreate(Snapshot!.Plan, currentNative.Position,
                    currentNative.Rotation, currentPayload, out var currentSnapshot)
                || !currentSnapshot.MatchesDigest(Snapshot.DigestSpan) || !ContractCurrent())
                return Reject("The prepared source state changed or could not be recaptured; cancel before retrying.", out result);
            if (!Aggregate(sender, ready, barrier, BoltMigrationReceiptKind.Ready))
                return Reject("The readiness cohort changed during source validation.", out result);
            // A player adapter seals its environment handoff before the native retirement; if
            // sealing fails, nothing has been retired and the status stays Prepared.
            if (_adapter is PlayerMigrationAdapter playerMigration
                && !playerMigration.TrySealSourceEnvironment(this, out detail))
                return Reject("Player environment handoff could not be sealed: " + detail, out result);
            // If Retire is Rejected, the status stays Prepared so the caller may retry or abort.
            // Applied moves to Retired with a Retired receipt for the destination, and any other
            // outcome is Unconfirmed.
            var mutation = _native.Retire(out detail);
            if (mutation is BoltMigrationMutationResult.Rejected)
                return Reject(detail, out result);
            if (mutation != BoltMigrationMutationResult.Applied) return Unconfirmed(detail, out result);
            return Succeed(BoltMigrationStatus.Retired, detail,
                BoltMigrationReceipt.Create(Snapshot!, BoltMigrationReceiptKind.Retired), out result);
        } catch (Exception ex) {
            return Unconfirmed("Retirement failed (" + ex.GetType().Name + ").", out result);
        } finally {
            _busy = false;
        }
    }

    /// <summary>
    /// Destination-only step that creates the one replacement. The Retired receipt must come
    /// directly from the session's own peer, and the server readiness barrier must still hold.
    /// Repeat calls while Recreated or InitializingReplacement return the cached result, so a
    /// duplicate message never creates a second instance. A caller that sees
    /// InitializingReplacement should poll TryFinishRecreation.
    /// </summary>
    public bool TryRecreate(ControlPeer sender, BoltMigrationReceipt? retired, BoltMigrationBarrier barrier,
        out BoltMigrationResult result) {
        if (!Begin(out result)) return false;
        try {
            if (Role != BoltMigrationRole.Destination || !FromPeer(sender, retired, BoltMigrationReceiptKind.Retired) || !ReadyBarrier(barrier))
                return Reject("The original owner retirement and current server readiness barrier are required.", out result);
            if (Status == BoltMigrationStatus.Recreated || Status == BoltMigrationStatus.InitializingReplacement)
                return Cached(out result);
            if (Status != BoltMigrationStatus.Prepared) return Reject("This session cannot recreate again.", out result);
            // The sender's acknowledgement is only transport. This edge owns the
            // complete native removal event and its complete remote state baseline.
            if (!_native.IsRetired()) return Reject("Waiting for the old identity and incoming proxy to finish ordinary native retirement.", out result);
            if (!ContractCurrent() || !ServerWorld.HasPreparedPlayerIdentity(this)
                || !_adapter.TryValidateSnapshot(Snapshot!, out var detail) || !ReadyBarrier(barrier))
                return Reject("The type contract, player identity reservation or readiness cohort changed before recreation.", out result);

            BoltMigrationMutationResult mutation;
            BoltEntity? created;
            // Destination proof is not the old owner's gate, it is this edge's
            // authorization to create the one native replacement instance.
            mutation = _native.Recreate(Snapshot!, out created, out detail);
            // A rejected recreate has created nothing, so the status stays Prepared; only after
            // this is a mutation recorded.
            if (mutation == BoltMigrationMutationResult.Rejected)
                return Reject(detail, out result);
            _mutationAttempted = true;
            // Anything other than Applied, or a created entity that fails the owner, prefab and
            // serializer match, leaves the destination Unconfirmed.
            if (mutation != BoltMigrationMutationResult.Applied || !CaptureReplacement(created!, true, out detail))
                return Unconfirmed(detail, out result);
            // With replacement admission, the adapter holds the new entity and
            // InitializingReplacement is recorded, then admission is polled once straight away.
            // Without it, the replacement is checked and quiesced directly and then restored.
            if (_adapter is IBoltMigrationReplacementAdmission admission) {
                if (!admission.TryQuiesceReplacement(created!, Snapshot!, out detail) || !_replacement!.IsCurrent()
                    || !ContractCurrent() || !ReadyBarrier(barrier))
                    return Unconfirmed("Replacement startup hold is unconfirmed: " + detail, out result);
                Succeed(BoltMigrationStatus.InitializingReplacement,
                    "Replacement created once; waiting for native initialization under its writer hold.", null, out result);
                return FinishRecreation(barrier, out result);
            }
            if (!_adapter.CanMigrate(created!, out detail) || !_replacement!.IsCurrent()
                || !_adapter.TryQuiesce(created!, out detail) || !_replacement.IsCurrent())
                return Unconfirmed(detail, out result);
            return RestoreReplacement(barrier, out result);
        } catch (Exception ex) {
            return Unconfirmed("Recreation failed (" + ex.GetType().Name + ").", out result);
        } finally {
            _busy = false;
        }
    }

    /// <summary>
    /// Polling entry for a replacement held in InitializingReplacement. Recreated returns the
    /// cached result, and any earlier status is rejected.
    /// </summary>
    public bool TryFinishRecreation(BoltMigrationBarrier barrier, out BoltMigrationResult result) {
        if (!Begin(out result)) return false;
        try {
            if (Role != BoltMigrationRole.Destination || !ReadyBarrier(barrier))
                return Reject("The original destination readiness barrier is required.", out result);
            if (Status == BoltMigrationStatus.Recreated) return Cached(out result);
            if (Status != BoltMigrationStatus.InitializingReplacement)
                return Reject("No newly created replacement is waiting for initialization.", out result);
            return FinishRecreation(barrier, out result);
        } catch (Exception ex) {
            return Unconfirmed("Replacement initialization failed (" + ex.GetType().Name + ").", out result);
        } finally {
            _busy = false;
        }
    }

    /// <summary>
    /// One admission poll. Pending keeps InitializingReplacement and returns true so the caller
    /// polls again later. Ready continues to restoration after CanMigrate, and any other admission
    /// result is Unconfirmed. Lifetimes, contract and barrier are checked again after the admission
    /// read, so a change during it is caught.
    /// </summary>
    bool FinishRecreation(BoltMigrationBarrier barrier, out BoltMigrationResult result) {
        if (!ContractCurrent() || !_native.IsRetired() || _replacement == null || !_replacement.IsCurrent()
            || !ReadyBarrier(barrier) || _adapter is not IBoltMigrationReplacementAdmission admission)
            return Unconfirmed("The held replacement, contract or readiness barrier changed.", out result);
        // Poll on the Unity game thread but never block that thread: a declared state remains held until its exact native initialization is established.
        var admissionResult = admission.ReadReplacementAdmission(_replacement.Entity, Role, Snapshot!, out var detail);
        if (!ContractCurrent() || !_native.IsRetired() || !_replacement.IsCurrent() || !ReadyBarrier(barrier))
            return Unconfirmed("Replacement initialization changed its native lifetime or cohort.", out result);
        if (admissionResult == BoltMigrationAdmission.Pending)
            return Succeed(BoltMigrationStatus.InitializingReplacement, detail, null, out result);
        if (admissionResult != BoltMigrationAdmission.Ready)
            return Unconfirmed("Replacement initialization rejected: " + detail, out result);
        if (!_adapter.CanMigrate(_replacement.Entity, out detail) || !_replacement.IsCurrent()
            || !ContractCurrent() || !ReadyBarrier(barrier))
            return Unconfirmed(detail, out result);
        return RestoreReplacement(barrier, out result);
    }

    /// <summary>
    /// Restores snapshot state into the replacement, repairs local references (Applied or Unchanged
    /// both count), and rebinds a replica when the adapter supports one. Lifetimes, contract and
    /// barrier are re-checked after each of these steps. Success sets the Repaired local receipt
    /// and moves to Recreated, with a Recreated receipt carrying NewNetworkId for other peers.
    /// Writers stay held until TryComplete.
    /// </summary>
    bool RestoreReplacement(BoltMigrationBarrier barrier, out BoltMigrationResult result) {
        if (!ContractCurrent() || !_native.IsRetired() || _replacement == null || !_replacement.IsCurrent()
            || !ReadyBarrier(barrier))
            return Unconfirmed("Replacement restoration lost its native lifetime or readiness authority.", out result);
        var replacement = _replacement.Entity;
        if (!_adapter.TryRestore(replacement, Snapshot!, out var detail) || !_replacement.IsCurrent() || !ContractCurrent()
            || !ReadyBarrier(barrier))
            return Unconfirmed(detail, out result);
        if (!Successful(_references.TryRepair(replacement, out detail)) || !_native.IsRetired()
            || !_replacement.IsCurrent() || !ContractCurrent() || !ReadyBarrier(barrier))
            return Unconfirmed(detail, out result);
        if (_adapter is IBoltMigrationReplicaLifecycle replicaLifecycle) {
            if (!replicaLifecycle.TryRebindReplica(replacement, Snapshot!, out detail)
                || !_replacement.IsCurrent() || !ContractCurrent() || !ReadyBarrier(barrier))
                return Unconfirmed("Local replica rebinding is unconfirmed: " + detail, out result);
        }
        LocalRepairReceipt = BoltMigrationReceipt.Create(Snapshot!,
            BoltMigrationReceiptKind.Repaired, NewNetworkId);
        return Succeed(BoltMigrationStatus.Recreated,
            "Replacement state and local references restored; awaiting all-peer reference repair before resuming.",
            BoltMigrationReceipt.Create(Snapshot!, BoltMigrationReceiptKind.Recreated, NewNetworkId), out result);
    }

    /// <summary>
    /// Step for the source and observers once the destination reports Recreated; the receipt must
    /// come from the session's own peer. After repair, a repeat call returns the cached result only
    /// if the receipt names the same new id. The source must be Retired and an observer Prepared,
    /// with the original already retired natively. The replacement is then looked up by the
    /// receipt's new id, checked for admission, and local references are repaired.
    /// </summary>
    public bool TryRepairReferences(ControlPeer sender, BoltMigrationReceipt? recreated,
        out BoltMigrationResult result) {
        if (!Begin(out result)) return false;
        try {
            if (Role == BoltMigrationRole.Destination
                || !FromPeer(sender, recreated, BoltMigrationReceiptKind.Recreated))
                return Reject("The authorized replacement receipt is required.", out result);
            if (Status is BoltMigrationStatus.Completed or BoltMigrationStatus.ReferencesRepaired)
                return recreated!.NewNetworkId == NewNetworkId ? Cached(out result) : Reject("The replacement identity conflicts with the recorded repair.", out result);
            var expectedStatus = Role == BoltMigrationRole.Source
                ? BoltMigrationStatus.Retired
                : BoltMigrationStatus.Prepared;
            if (Status != expectedStatus || !_native.IsRetired())
                return Reject("The original entity has not completed retirement on this peer.", out result);
            if (!ContractCurrent())
                return Unconfirmed("The reference contract changed after retirement.", out result);

            // Adapters that authorize replacement identities receive the new id before the entity
            // lookup.
            if (_adapter is IBoltMigrationReplacementIdentity replacementIdentity) {
                if (!replacementIdentity.TryAuthorizeReplacementIdentity(recreated!.NewNetworkId, out var detail)
                    || !ContractCurrent())
                    return Unconfirmed("Replacement identity authorization failed: " + detail, out result);
            }
            // Here the replacement must not be locally owned. CaptureReplacement rejects an entity
            // whose owner, prefab or serializer differ, and on a later call it must find the same
            // entity.
            var reference = BoltNetwork.FindEntity(new(recreated!.NewNetworkId));
            if (!CaptureReplacement(reference, false, out var detail2))
                return Reject(detail2, out result);
            if (!ContractCurrent())
                return Unconfirmed("The reference contract changed after retirement.", out result);
            // Admission must already be Ready. There is no pending status on this side, so a
            // replacement that is not ready is rejected and the step can be retried.
            if (_adapter is IBoltMigrationReplacementAdmission admission
                && admission.ReadReplacementAdmission(reference, Role, Snapshot!, out detail2)
                    != BoltMigrationAdmission.Ready)
                return Reject("Replacement references are not ready: " + detail2, out result);
            if (!_replacement!.IsCurrent() || !ContractCurrent())
                return Unconfirmed("Replacement readiness changed the reference contract or native lifetime.", out result);
            // The mutation is recorded only after every check that still permits a plain retry.
            _mutationAttempted = true;
            if (!Successful(_references.TryRepair(reference, out detail2)) || !_replacement.IsCurrent())
                return Unconfirmed(detail2, out result);
            // A source that retained the local player rig must rebind it to the replacement, which
            // requires a player migration adapter.
            bool retainedPlayerSource = Role == BoltMigrationRole.Source && _native.RetainsLocalPlayerRig;
            if (retainedPlayerSource) {
                if (_adapter is not IBoltPlayerMigrationAdapter { } playerMigration
                    || !ContractCurrent() || !_native.IsRetired()
                    || !playerMigration.TryRebindRetainedPlayer(_native.Entity, reference,
                        Snapshot!, out detail2) || !_native.IsRetired()
                    || !_replacement.IsCurrent() || !ContractCurrent())
                    return Unconfirmed("Retained player rebinding is unconfirmed: " + detail2, out result);
            }
            if (_adapter is IBoltMigrationReplicaLifecycle replicaLifecycle) {
                if (!replicaLifecycle.TryRebindReplica(reference, Snapshot!, out detail2)
                    || !_native.IsRetired() || !_replacement.IsCurrent() || !ContractCurrent())
                    return Unconfirmed("Peer-local replica rebinding is unconfirmed: " + detail2, out result);
            }
            LocalRepairReceipt = BoltMigrationReceipt.Create(Snapshot!,
                BoltMigrationReceiptKind.Repaired, NewNetworkId);
            // Sessions holding a retained rig or replica stop at ReferencesRepaired and wait for
            // TryResumeParticipant. Others release the reservation and complete here, though the
            // new owner still needs aggregate repair authorization.
            if (retainedPlayerSource || _adapter is IBoltMigrationReplicaLifecycle) {
                return Succeed(BoltMigrationStatus.ReferencesRepaired,
                    "Local references and retained objects rebound; writers remain quiescent until aggregate repair authorization.",
                    LocalRepairReceipt, out result);
            }
            Release();
            return Succeed(BoltMigrationStatus.Completed,
                "Local references repaired; the new owner still requires aggregate authorization to resume.",
                LocalRepairReceipt, out result);
        } catch (Exception ex) {
            return Unconfirmed("Reference repair failed (" + ex.GetType().Name + ").", out result);
        } finally {
            _busy = false;
        }
    }

    // Compatibility entry point retained for source callers. New exact
    // participant repairs route to the peer-safe logic below.
    public bool TryResumeRetainedSource(ControlPeer sender, BoltMigrationReceipt? repaired,
        BoltMigrationBarrier barrier, out BoltMigrationResult result) {
        // Rejects without Begin, so the reported status is read without the thread or busy checks;
        // otherwise it defers entirely to TryResumeParticipant.
        if (Role != BoltMigrationRole.Source || !_native.RetainsLocalPlayerRig) {
            result = new(Status, _mutationAttempted,
                "Only the original retained player source can use this entry point.", null);
            return false;
        }
        return TryResumeParticipant(sender, repaired, barrier, out result);
    }

    /// <summary>
    /// Resumes a non-destination participant that held writers: a source with a retained rig, or
    /// any adapter with a replica lifecycle. It needs the aggregate Repaired authorization naming
    /// this replacement and status ReferencesRepaired; Completed returns the cached result. The
    /// resume authorization window is open only while the adapter resume calls run, and the
    /// aggregate is checked again afterwards. Success releases the reservation and completes with
    /// the local repair receipt.
    /// </summary>
    public bool TryResumeParticipant(ControlPeer sender, BoltMigrationReceipt? repaired,
        BoltMigrationBarrier barrier, out BoltMigrationResult result) {
        if (!Begin(out result)) return false;
        try {
            bool retainedPlayerSource = Role == BoltMigrationRole.Source && _native.RetainsLocalPlayerRig;
            if ((Role == BoltMigrationRole.Destination
                    || (!retainedPlayerSource && _adapter is not IBoltMigrationReplicaLifecycle))
                || !Aggregate(sender, repaired, barrier, BoltMigrationReceiptKind.Repaired)
                || repaired!.NewNetworkId != NewNetworkId)
                return Reject("The current all-peer repair authorization must identify this participant's replacement.", out result);
            if (Status == BoltMigrationStatus.Completed) return Cached(out result);
            if (Status != BoltMigrationStatus.ReferencesRepaired)
                return Reject("No verified, rebound participant is ready to resume.", out result);
            string detail = "The retained participant contract or native lifetimes changed before resumption.";
            if (retainedPlayerSource && (_adapter is not IBoltPlayerMigrationAdapter || !PlayerRoles.IsAvailable)
                || !ContractCurrent() || !_native.IsRetired() || _replacement == null || !_replacement.IsCurrent())
                return Unconfirmed(detail, out result);
            // From here on any failure is Unconfirmed, because writers may already be partly
            // resumed.
            _mutationAttempted = true;
            // Opens the window that TryAuthorizeCartPlayerRebind checks; the finally block closes
            // it whatever happens.
            SetResumeAuthorization(sender, repaired, barrier);
            if ((retainedPlayerSource && !((IBoltPlayerMigrationAdapter)_adapter)
                    .TryResumeRetainedPlayer(_native.Entity, _replacement.Entity, Snapshot!, out detail))
                || (_adapter is IBoltMigrationReplicaLifecycle replicaLifecycle
                    && !replicaLifecycle.TryResumeReplica(_replacement.Entity, Snapshot!, out detail))
                || !_native.IsRetired() || !_replacement.IsCurrent() || !ContractCurrent()
                || (retainedPlayerSource && !PlayerRoles.IsAvailable)
                || !Aggregate(sender, repaired, barrier, BoltMigrationReceiptKind.Repaired))
                return Unconfirmed("Retained participant resumption or cohort continuity is unconfirmed: " + detail, out result);
            Release();
            return Succeed(BoltMigrationStatus.Completed,
                "Retained participant writers resumed after complete peer and local reference repair.",
                LocalRepairReceipt, out result);
        } catch (Exception ex) {
            return Unconfirmed("Retained participant resumption failed (" + ex.GetType().Name + ").", out result);
        } finally {
            ClearResumeAuthorization();
            _busy = false;
        }
    }

    /// <summary>
    /// Destination's final step, which resumes the replacement's writers after all peers report
    /// repair of this new id. It commits or re-verifies the prepared player identity, then calls
    /// TryResume and, when present, TryResumeReplica, re-checking the aggregate after each. It then
    /// releases the reservation and completes.
    /// </summary>
    public bool TryComplete(ControlPeer sender, BoltMigrationReceipt? repaired,
        BoltMigrationBarrier barrier, out BoltMigrationResult result) {
        if (!Begin(out result)) return false;
        try {
            if (Role != BoltMigrationRole.Destination || !Aggregate(sender, repaired, barrier, BoltMigrationReceiptKind.Repaired)
                || repaired!.NewNetworkId != NewNetworkId)
                return Reject("The current all-peer repair authorization must identify this replacement.", out result);
            if (Status == BoltMigrationStatus.Completed) return Cached(out result);
            if (Status != BoltMigrationStatus.Recreated || !_replacement!.IsCurrent())
                return Reject("No verified, quiescent replacement is ready to resume.", out result);
            string detail = "The migration contract changed.";
            SetResumeAuthorization(sender, repaired, barrier);
            if (!ContractCurrent() || !EnsurePreparedPlayerIdentity(barrier, out detail) || !_replacement.IsCurrent() || !_adapter.TryResume(_replacement.Entity, out detail) || !_replacement.IsCurrent()
                || !Aggregate(sender, repaired, barrier, BoltMigrationReceiptKind.Repaired))
                return Unconfirmed("Replacement resumption or cohort continuity is unconfirmed: " + detail, out result);
            if (_adapter is IBoltMigrationReplicaLifecycle replicaLifecycle) {
                if (!replicaLifecycle.TryResumeReplica(_replacement.Entity, Snapshot!, out detail)
                    || !_replacement.IsCurrent() || !ContractCurrent()
                    || !Aggregate(sender, repaired, barrier, BoltMigrationReceiptKind.Repaired))
                    return Unconfirmed("Destination replica resumption is unconfirmed: " + detail, out result);
            }
            Release();
            return Succeed(BoltMigrationStatus.Completed,
                "Replacement resumed after complete peer and local reference repair.", LocalRepairReceipt, out result);
        } catch (Exception ex) {
            return Unconfirmed("Resumption failed (" + ex.GetType().Name + ").", out result);
        } finally {
            ClearResumeAuthorization();
            _busy = false;
        }
    }

    /// <summary>
    /// Stores the inputs of the current resume call, so nested cart rebind checks can re-run
    /// Aggregate with exactly the same sender, receipt and barrier.
    /// </summary>
    void SetResumeAuthorization(ControlPeer sender, BoltMigrationReceipt receipt,
        BoltMigrationBarrier barrier) {
        _resumeSender = sender;
        _resumeReceipt = receipt;
        _resumeBarrier = barrier;
        _resumeAuthorization = true;
    }

    /// <summary>
    /// Called from finally blocks, so a throwing adapter call leaves no stale authorization behind.
    /// </summary>
    void ClearResumeAuthorization() {
        _resumeAuthorization = false;
        _resumeSender = null;
        _resumeReceipt = null;
        _resumeBarrier = null;
    }

    /// <summary>
    /// Approves moving a seated player's native mode from the old cart to the replacement during a
    /// resume step's adapter calls. It succeeds only on the session's thread while the busy flag
    /// and resume window are set. It also requires a golf cart adapter whose context matches this
    /// plan and role, a current bridge and peer in the same run, and the aggregate repair
    /// authorization re-checked. The expected mode must be a cart mode anchored to the old network
    /// id.
    /// </summary>
    internal bool TryAuthorizeCartPlayerRebind(PlayerBridge bridge,
        CartPlayerMigrationContext? context,
        PlayerClientMovement.NativeModeKey expected,
        out PlayerClientMovement.NativeModeKey replacement, out string detail) {
        replacement = default;
        detail = "Cart rebind requires this exact authenticated all-peer repair/resume scope.";
        if (Environment.CurrentManagedThreadId != _thread
            || !_busy || !_resumeAuthorization || context == null || Snapshot == null
            || context.Plan != Snapshot.Plan || context.Role != Role
            || _adapter is not VehiclePreservation.GolfCartMigrationAdapter
            || bridge == null || bridge.IsDisposed || bridge.Peer.RunId != _peer.RunId
            || bridge.IsServer != (Role == BoltMigrationRole.Destination)
            || !bridge.Peer.IsCurrent || !_peer.IsCurrent
            || (!bridge.IsServer && !ReferenceEquals(bridge.Peer, _peer))
            || !ContractCurrent() || _native == null || !_native.IsRetired() || _replacement == null
            || !_replacement.IsCurrent() || LocalRepairReceipt == null
            || !LocalRepairReceipt.Matches(Snapshot)
            || LocalRepairReceipt.NewNetworkId != NewNetworkId
            || LocalRepairReceipt.Kind != BoltMigrationReceiptKind.Repaired
            || !Aggregate(_resumeSender, _resumeReceipt, _resumeBarrier,
                BoltMigrationReceiptKind.Repaired)
            || _resumeReceipt!.NewNetworkId != NewNetworkId
            || Status != (Role == BoltMigrationRole.Destination
                ? BoltMigrationStatus.Recreated
                : BoltMigrationStatus.ReferencesRepaired)
            || !PlayerBridgeProtocol.IsCartMode(expected.Mode)
            || expected.AnchorNetworkId != Snapshot.Plan.OldNetworkId
            || expected.TransitionSequence == uint.MaxValue
            || NewNetworkId == 0 || NewNetworkId == expected.AnchorNetworkId)
            return false;
        // Exactly one context player must carry the bridge's network id; a duplicate entry refuses
        // authorization.
        CartMigrationPlayer? player = null;
        foreach (var currentPlayer in context.Players)
            if (currentPlayer.PlayerNetworkId == bridge.NetworkId) {
                if (player != null) return false;
                player = currentPlayer;
            }
        // The seat must match, slot 0 must coincide with driver mode, and the context's player
        // entity must be the same native object the bridge currently targets.
        if (player == null || player.Slot != expected.SeatIndex
            || (player.Slot == 0) != (expected.Mode == PlayerClientMovement.NativeMode.GolfCartDriver)
            || !bridge.TryReadCurrentTarget(out var entity) || player.Entity == null
            || player.Entity.WasCollected || player.Entity.Pointer != entity!.Pointer)
            return false;
        // Example: an expected key anchored to the old cart with sequence 7 becomes one anchored
        // to NewNetworkId with sequence 8, with all other fields unchanged.
        replacement = expected with {
            AnchorNetworkId = NewNetworkId,
            TransitionSequence = expected.TransitionSequence + 1
        };
        detail = "Exact occupied player and replacement cart authorized by this active repaired session.";
        return true;
    }

    /// <summary>
    /// Cancels a migration that is still Prepared and whose original is current. Aborted returns
    /// the cached result and any later status is rejected, so retirement cannot be undone here. A
    /// source resumes its original writers, a quiesced replica is cancelled, and the prepared
    /// identity is cancelled before the reservation is released with an Aborted receipt.
    /// </summary>
    public bool TryAbort(out BoltMigrationResult result) {
        if (!Begin(out result)) return false;
        try {
            if (Status == BoltMigrationStatus.Aborted) return Cached(out result);
            if (Status != BoltMigrationStatus.Prepared || !_native.IsCurrent())
                return Reject("Only an intact prepared migration can be cancelled.", out result);
            if (Role == BoltMigrationRole.Source && (!ContractCurrent()
                || !_adapter.TryResume(_native.Entity, out var detail) || !_native.IsCurrent()))
                return Unconfirmed("The original owner's resumption is unconfirmed.", out result);
            if (_replicaQuiesced
                && (!((IBoltMigrationReplicaLifecycle)_adapter)
                    .TryCancelReplica(_native.Entity, out var replicaDetail) || !_native.IsCurrent()))
                return Unconfirmed("The original replica's resumption is unconfirmed.", out result);
            if (!ServerWorld.CancelPreparedPlayerIdentity(this))
                return Unconfirmed("The prepared player identity could not be cancelled.", out result);
            Release();
            return Succeed(BoltMigrationStatus.Aborted, "Local preparation cancelled.",
                BoltMigrationReceipt.Create(Snapshot!, BoltMigrationReceiptKind.Aborted), out result);
        } catch (Exception ex) {
            return Unconfirmed("Cancellation failed (" + ex.GetType().Name + ").", out result);
        } finally {
            _busy = false;
        }
    }

    /// <summary>
    /// Finds or confirms the replacement. Once one is captured, a later call succeeds only for the
    /// same native pointer while it is current, so a different entity under the id is refused.
    /// </summary>
    bool CaptureReplacement(BoltEntity entity, bool localOwner, out string detail) {
        detail = "Waiting for the exact replacement with the expected owner, prefab and serializer.";
        if (!BoltMigrationNative.MatchesReplacement(_peer, entity, Snapshot!, localOwner)) return false;
        if (_replacement != null) return _replacement.Entity.Pointer == entity.Pointer && _replacement.IsCurrent();
        return BoltMigrationNative.TryCapture(_peer, entity.networkId.PackedValue, localOwner, out _replacement, out detail);
    }

    /// <summary>
    /// Non-player prefabs pass unchanged. For the player prefab, the source must be a client that
    /// retains the local rig, the destination must have a server session, and an observer must not.
    /// A player lifecycle adapter, available player roles and the adapter's own lifecycle check are
    /// then required.
    /// </summary>
    static bool ValidatePlayerLifecycle(ControlPeer peer, BoltMigrationNative native,
        IBoltMigrationAdapter adapter, BoltMigrationRole role, out string detail) {
        detail = "Built-in player migration supports only a retained client rig transferring to the server, with client observers.";
        if (native.PrefabId != BoltPrefabs.PlayerNetwork.Value) return true;
        bool contextIsValid = role switch {
            BoltMigrationRole.Source => peer.ServerSession == null && native.RetainsLocalPlayerRig,
            BoltMigrationRole.Destination => peer.ServerSession != null,
            BoltMigrationRole.Observer => peer.ServerSession == null,
            _ => false
        };
        if (!contextIsValid) return false;
        detail = "Player migration requires an explicit player lifecycle adapter and available native player roles.";
        return adapter is IBoltPlayerMigrationAdapter player && PlayerRoles.IsAvailable
            && player.TryValidatePlayerLifecycle(native.Entity, role, out detail);
    }

    /// <summary>
    /// False while Snapshot is null, so any step that relies on it fails until preparation has
    /// stored a snapshot.
    /// </summary>
    bool ContractCurrent() => Snapshot != null
        && _adapter.ContractId == Snapshot.Plan.ContractId
        && _adapter.ContractVersion == Snapshot.Plan.ContractVersion;

    /// <summary>
    /// Direct receipt: the sender must be this session's own peer object, and the receipt must have
    /// the expected kind and match the snapshot.
    /// </summary>
    bool FromPeer(ControlPeer? sender, BoltMigrationReceipt? receipt, BoltMigrationReceiptKind kind) =>
        ReferenceEquals(sender, _peer) && receipt != null
        && receipt.Kind == kind && receipt.Matches(Snapshot!);

    /// <summary>
    /// All-peer authorization. On a peer without a server session, the receipt must come from the
    /// session's peer with no barrier. On the server, sender must be null and a matching barrier
    /// must report readiness for Ready, or repair of the receipt's new id for any other kind.
    /// </summary>
    bool Aggregate(ControlPeer? sender, BoltMigrationReceipt? receipt,
        BoltMigrationBarrier? barrier, BoltMigrationReceiptKind kind) {
        if (receipt == null || receipt.Kind != kind || !receipt.Matches(Snapshot!)) return false;
        if (_peer.ServerSession == null)
            return barrier == null && ReferenceEquals(sender, _peer);
        return sender == null && BarrierMatches(barrier)
            && (kind == BoltMigrationReceiptKind.Ready ? barrier!.IsReady
                : barrier!.IsRepaired(receipt.NewNetworkId));
    }

    /// <summary>
    /// The server needs a matching barrier that is ready; a client must pass null.
    /// </summary>
    bool ReadyBarrier(BoltMigrationBarrier barrier) =>
        _peer.ServerSession != null
        ? BarrierMatches(barrier) && barrier.IsReady
        : barrier == null;

    /// <summary>
    /// A barrier matches when its snapshot has the same plan and digest as this session's and the
    /// barrier is still current.
    /// </summary>
    bool BarrierMatches(BoltMigrationBarrier? barrier) =>
        barrier != null && barrier.Snapshot != null && barrier.Snapshot.Plan == Snapshot!.Plan
        && barrier.Snapshot.MatchesDigest(Snapshot.DigestSpan) && barrier.IsCurrent();

    /// <summary>
    /// Status and the mutation flag are read before Enter, so a refusal reports the session's state
    /// unchanged. On success result is left null because every caller overwrites it.
    /// </summary>
    bool Begin(out BoltMigrationResult result) {
        var status = Status;
        bool attempted = _mutationAttempted;
        if (Environment.CurrentManagedThreadId == _thread && Enter(_peer)) {
            result = null!;
            return true;
        }
        result = new(status, attempted, "Use the original non-reentrant game thread and enrolled peer.", null);
        return false;
    }

    /// <summary>
    /// Sets the thread-static busy flag and keeps it only when the peer is current and enrolled,
    /// and both its required and offered capability masks contain the bit tested here. A call made
    /// while the flag is already set returns false without touching it, so the outer call's flag
    /// survives. An exception from the enrollment read is swallowed and the flag is cleared.
    /// </summary>
    static bool Enter(ControlPeer peer) {
        if (_busy || peer == null) return false;
        _busy = true;
        try {
            if (ClientEnrollment.TryRead(peer, out var enrollment) == EnrollmentReadStatus.Success
                && enrollment != null && ReferenceEquals(enrollment.Peer, peer) && peer.IsCurrent
                && enrollment.State == EnrollmentState.Enrolled
                && (enrollment.RequiredCapabilities & 32768UL) != 0
                && (enrollment.OfferedCapabilities & 32768UL) != 0) return true;
        } catch { }
        _busy = false;
        return false;
    }

    // Replacement edges may succeed without a retirement bit, so both applied
    // and native-unchanged confirmations may continue. Rejection still stops.
    static bool Successful(BoltMigrationMutationResult effect) =>
        effect is BoltMigrationMutationResult.Applied or BoltMigrationMutationResult.Unchanged;

    /// <summary>
    /// Removes the reservation only when the table still belongs to this run and still holds this
    /// session's Guid for the original id.
    /// </summary>
    void Release() {
        if (_run == _peer.RunId && Reservations.TryGetValue(_oldId, out Guid held) && held == _reservation)
            Reservations.Remove(_oldId);
    }

    /// <summary>
    /// Undoes a preparation that may have paused the entity, and always returns false. The source
    /// resumes its writers and another role cancels its quiesced replica; a non-source with no
    /// recorded pause is reported Unconfirmed with the preset detail. Identity cancellation
    /// follows, and only when everything is confirmed is the reservation released and the status
    /// set to Aborted.
    /// </summary>
    bool RejectFrozenPreparation(string reason, out BoltMigrationResult result) {
        try {
            if (!_native.IsCurrent()) return Unconfirmed(reason + " Original attachment could not be confirmed for resumption.", out result);
            string detail = "No native pause was recorded.";
            if ((Role == BoltMigrationRole.Source
                    ? !_adapter.TryResume(_native.Entity, out detail)
                    : (!_replicaQuiesced || !((IBoltMigrationReplicaLifecycle)_adapter)
                        .TryCancelReplica(_native.Entity, out detail))) || !_native.IsCurrent())
                return Unconfirmed(reason + " Original resumption is unconfirmed: " + detail, out result);
            if (!ServerWorld.CancelPreparedPlayerIdentity(this))
                return Unconfirmed(reason + " Prepared identity cleanup is unconfirmed.", out result);
            Release();
            LastResult = result = new(BoltMigrationStatus.Aborted, _mutationAttempted,
                reason + " Preparation cancelled; original owner resumed before any retirement.", null);
            return false;
        } catch (Exception ex) {
            return Unconfirmed(reason + " Preparation cleanup failed (" + ex.GetType().Name + ").", out result);
        }
    }

    /// <summary>
    /// Records a successful transition in LastResult; the receipt is what the caller forwards to
    /// other peers.
    /// </summary>
    bool Succeed(BoltMigrationStatus status, string detail, BoltMigrationReceipt? receipt, out BoltMigrationResult result) {
        LastResult = result = new(status, _mutationAttempted, detail, receipt);
        return true;
    }

    /// <summary>
    /// Marks the session Unconfirmed and substitutes a default message for a blank detail. No step
    /// accepts Unconfirmed as a starting status and nothing releases the reservation here, so the
    /// entity stays reserved for the rest of the run.
    /// </summary>
    bool Unconfirmed(string detail, out BoltMigrationResult result) {
        LastResult = result = new(BoltMigrationStatus.Unconfirmed, _mutationAttempted,
            string.IsNullOrWhiteSpace(detail) ? "The migration has partial or unconfirmed effects; automatic retry is disabled." : detail, null);
        return false;
    }

    /// <summary>
    /// Refuses without recording anything: LastResult and Status stay as they were, so the same
    /// step can be retried.
    /// </summary>
    bool Reject(string detail, out BoltMigrationResult result) {
        result = new(Status, _mutationAttempted, detail, null);
        return false;
    }

    /// <summary>
    /// Preparation refusal before any pause, when no session state exists to record.
    /// </summary>
    static bool RejectPreparation(string detail, out BoltMigrationResult result) {
        result = new(BoltMigrationStatus.Aborted, false, detail, null);
        return false;
    }

    /// <summary>
    /// Idempotent repeat: reports the stored result of the step already done.
    /// </summary>
    bool Cached(out BoltMigrationResult result) {
        result = LastResult;
        return true;
    }
}
