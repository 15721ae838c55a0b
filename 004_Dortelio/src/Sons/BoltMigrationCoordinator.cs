/*
 * Coordinates the migration of one Bolt entity to a new network identity as a phased exchange
 * between a server and its enrolled clients. The server takes the Destination role:
 * TryRequestMigration freezes the client cohort and sends PrepareSource to one client. That client
 * takes the Source role and returns a snapshot and a readiness receipt, and the server forwards
 * the snapshot to the other clients, which act as Observers. Readiness, retirement, recreation and
 * repair receipts then pass through the transport event handlers, a readiness barrier on the
 * server and repeated Advance passes from Update, until the migration completes or Fail ends it.
 * Every entry point runs through Enter and Exit on the owner thread, and only one transaction is
 * active at a time. A static ledger allows each old identity and each request ID only once per
 * transport run.
 */
using Bolt;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Dortelio.Sons;

/// <summary>
/// At most one instance is selected at a time, through the static _selected slot. Work happens only
/// while an instance is selected, not disposed and on the thread that created it. Any of its entry
/// points that is called from another thread, re-entered or called after disposal returns without
/// doing anything.
/// </summary>
public sealed class BoltMigrationCoordinator : IDisposable
{
    /// <summary>
    /// Caps the per-run ledger. Reserve counts old network IDs, so at most 128 distinct entities
    /// can be attempted before BeginRun sees a new run ID and clears the ledger.
    /// </summary>
    public const int MaxTransactionsPerRun = 128;
    /// <summary>
    /// TryCaptureCohort accepts between 1 and 128 connected peers. Zero peers also refuses a
    /// request.
    /// </summary>
    public const int MaxParticipants = 128;
    /// <summary>
    /// Measured from the Transaction's creation timestamp. Both Update and Check fail the
    /// transaction once 60 seconds have elapsed, whatever phase it is in.
    /// </summary>
    public const int TransactionTimeoutSeconds = 60;

    /// <summary>
    /// Set only by SelectForNextStart and cleared only by Dispose, so a second coordinator cannot
    /// be selected while one is still live.
    /// </summary>
    private static BoltMigrationCoordinator? _selected;
    /// <summary>
    /// Transport run that owns the ledger below. BeginRun replaces it when a peer reports a
    /// different RunId, and Reserve and Current reject peers from any other run.
    /// </summary>
    private static Guid _historyRun;
    /// <summary>
    /// Old network IDs already attempted in the current run, whatever the outcome. A failed or
    /// aborted attempt stays recorded until the run changes.
    /// </summary>
    private static readonly HashSet<ulong> AttemptedEntities = [];
    /// <summary>
    /// Request IDs already attempted in the current run, kept alongside AttemptedEntities so a
    /// replayed plan ID is refused even for a new entity.
    /// </summary>
    private static readonly HashSet<Guid> AttemptedIds = [];

    /// <summary>
    /// Captured on the thread that constructs the coordinator. Enter and Dispose compare against it
    /// to enforce single-thread use.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly IBoltMigrationCoordinatorFactory _factory;
    /// <summary>
    /// Not cleared when a transaction ends as Unconfirmed. Because the request and dispatch paths
    /// require it to be null, such an outcome blocks further migrations until BeginRun sees a new
    /// run.
    /// </summary>
    private Transaction? _active;
    /// <summary>
    /// Re-entrancy guard set by Enter and cleared by Exit. Transport callbacks raised during a step
    /// are therefore ignored rather than nested.
    /// </summary>
    private bool _busy;
    private bool _disposed;
    /// <summary>
    /// Records a Dispose that could not finish, either because a step was running or because the
    /// failure was deferred. Exit retries Dispose, and Authorized and Current treat the flag as a
    /// reason to stop work at once.
    /// </summary>
    private bool _disposeRequested;

    public bool IsDisposed => _disposed;
    /// <summary>
    /// False after Dispose, even though Dispose clears _selected only when this instance still
    /// holds it.
    /// </summary>
    public bool IsSelected => !_disposed && ReferenceEquals(_selected, this);
    /// <summary>
    /// False for a retained Unconfirmed transaction, because Finish has marked it Terminal even
    /// though _active still refers to it.
    /// </summary>
    public bool HasActiveMigration => _active is { Terminal: false };
    /// <summary>
    /// Reads _active without checking Terminal, so after an Unconfirmed finish it still reports
    /// that request's ID. After any other finish _active is null and this returns Guid.Empty.
    /// </summary>
    public Guid ActiveRequestId => _active?.Request.RequestedPlan.Id ?? Guid.Empty;
    public ulong ActiveRequestGeneration => _active?.Request.RequestedPlan.Generation ?? 0UL;
    /// <summary>
    /// True while Fail has recorded a reason but deferred terminal cleanup, for example while a
    /// player adapter still has a protection release pending.
    /// </summary>
    public bool HasPendingFailure => HasActiveMigration && _active!.PendingFailure is not null;
    public BoltMigrationSession? ActiveSession => _active?.Session;
    public BoltMigrationSession? LastSession { get; private set; }
    public BoltMigrationResult? LastResult { get; private set; }
    public Guid LastRequestId { get; private set; }
    public ulong LastRequestGeneration { get; private set; }
    /// <summary>
    /// Raised once per transaction by Finish. Each handler is invoked separately and its exceptions
    /// are swallowed, so one handler cannot stop the others.
    /// </summary>
    public event Action<BoltMigrationSession?, BoltMigrationResult>? Finished;

    private BoltMigrationCoordinator(IBoltMigrationCoordinatorFactory factory) => _factory = factory;

    /// <summary>
    /// Creates the coordinator, claims the selected slot and subscribes to the three transport
    /// events. Callers must Dispose the coordinator to unsubscribe and free the slot. The initial
    /// detail text is what a caller sees on the first refusal.
    /// </summary>
    public static bool SelectForNextStart(IBoltMigrationCoordinatorFactory factory, out BoltMigrationCoordinator? coordinator, out string detail)
    {
        coordinator = null;
        detail = "A complete mode factory and no existing selected coordinator are required.";
        if (factory is null || _selected is not null)
        {
            return false;
        }
        // The transport must accept selection too. If it refuses, no coordinator is created and
        // its detail is passed through unchanged.
        if (!BoltMigrationTransport.SelectForNextStart(true, out detail))
        {
            return false;
        }

        coordinator = new(factory);
        _selected = coordinator;
        // Subscribing happens only after _selected is set, because every handler goes through
        // Enter, which requires this instance to be selected.
        BoltMigrationTransport.PrepareSourceReceived += coordinator.OnPrepareSource;
        BoltMigrationTransport.SnapshotReceived += coordinator.OnSnapshot;
        BoltMigrationTransport.ReceiptReceived += coordinator.OnReceipt;
        detail = "Dispatcher selected for the next Bolt start; enrollment, version authorization and complete adapters remain explicit.";
        return true;
    }

    /// <summary>
    /// Server-side entry point. On success a Destination transaction is active and PrepareSource
    /// has been queued to the source client. The returned requestId, together with generation, is
    /// what TryCancelMigration later requires. A false return with a non-empty requestId means the
    /// transaction was created and then failed, so its result is in LastResult.
    /// </summary>
    public bool TryRequestMigration(ControlPeer source, ulong oldNetworkId, ulong generation, IBoltMigrationAdapter? adapter, out Guid requestId, out string detail)
    {
        requestId = Guid.Empty;
        detail = "Use the selected, idle coordinator on its owner thread with a current enrolled client.";
        if (!Enter())
        {
            return false;
        }
        try
        {
            // BeginRun runs first because it may switch runs and clear a stale _active. A non-null
            // ServerSession marks the source as a client seen from the server. The base capability
            // 32768 is checked here, and the full mask is checked later by TryCaptureCohort.
            if (!BeginRun(source) || _active is not null || source.ServerSession is null || oldNetworkId == 0 || generation == 0 || adapter is null || !Authorized(source, 32768UL))
            {
                return false;
            }
            // Passes false as the third argument. OnPrepareSource passes true for the same call on
            // the source client.
            if (!BoltMigrationNative.TryCapture(source, oldNetworkId, false, out var native, out detail))
            {
                return false;
            }
            // A fresh Guid plus the caller's generation identify this attempt. The adapter
            // contract ID and version are bound into the plan, so AdapterMatches can later reject
            // a peer adapter with a different contract.
            var plan = new BoltMigrationPlan(Guid.NewGuid(), generation, oldNetworkId, native.PrefabId, native.StateTypeId, adapter.ContractId, adapter.ContractVersion);
            // Required capabilities come from the plan's prefab. Receivers recompute them with
            // Capabilities and refuse a request whose mask differs.
            var request = new BoltMigrationPrepareSource(plan, Capabilities(plan));
            if (!request.IsValid)
            {
                detail = "The adapter contract or requested migration identity is invalid.";
                return false;
            }
            if (!adapter.CanMigrate(native.Entity, out detail))
            {
                return false;
            }
            // Freezes every connected peer, and the server-session list, as the cohort. Current
            // later fails the transaction if that set or any enrollment mask changes.
            if (!TryCaptureCohort(source, request.RequiredCapabilities, out var participants, out var sessions))
            {
                detail = "The complete client cohort lacks current enrollment or explicit dispatcher-version support.";
                return false;
            }
            // Preflight called adapter and enrollment code, so the native capture is checked again
            // before anything is reserved.
            if (!native.IsCurrent())
            {
                detail = "The requested native source lifetime changed during preflight.";
                return false;
            }
            // Reservation happens only after every preflight check has passed. A refused request
            // therefore leaves the ledger untouched.
            if (!Reserve(source, plan.OldNetworkId, plan.Id))
            {
                detail = "This old identity was already attempted, or the bounded run ledger is full.";
                return false;
            }

            requestId = plan.Id;
            // ServerSessions keeps the list reference itself. Current compares by reference to
            // detect that the session collection was replaced.
            var transaction = new Transaction(source, request, BoltMigrationRole.Destination)
            {
                Adapter = adapter,
                Native = native,
                Participants = participants,
                ServerSessions = sessions
            };
            // Must be assigned before Current, because Current requires _active to be this
            // transaction. From here on, any failure goes through Fail and is recorded in
            // LastResult.
            _active = transaction;
            if (!Current(transaction))
            {
                Fail(transaction, "The request cohort changed before transmission.");
                detail = LastResult!.Detail;
                return false;
            }
            // Sent once. Any result other than Queued fails the transaction instead of resending.
            var send = BoltMigrationTransport.SendPrepareSource(source, request);
            if (send != BoltMigrationSendResult.Queued)
            {
                Fail(transaction, $"PrepareSource delivery was {send}; the request will not be replayed.");
                detail = LastResult!.Detail;
                return false;
            }
            detail = "PrepareSource queued to the exact client; waiting for its snapshot and readiness.";
            return true;
        }
        catch (Exception ex)
        {
            // If _active is a transaction that has already finished, Fail returns at once, so an
            // earlier result is not overwritten.
            detail = $"Migration request failed ({ex.GetType().Name}).";
            if (_active is not null)
            {
                Fail(_active, detail);
            }
            return false;
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>
    /// Requires the exact ID and generation of a running transaction, so a stale handle cannot
    /// cancel a newer request. A true return can still leave cleanup pending when Fail defers.
    /// </summary>
    public bool TryCancelMigration(Guid requestId, ulong generation, out string detail)
    {
        detail = "Use the selected coordinator on its non-reentrant owner thread.";
        if (!Enter())
        {
            return false;
        }
        try
        {
            var transaction = _active;
            if (requestId == Guid.Empty || generation == 0 || transaction is null || transaction.Terminal || transaction.Request.RequestedPlan.Id != requestId || transaction.Request.RequestedPlan.Generation != generation)
            {
                detail = "Cancellation requires the exact active request ID and generation; no request was changed.";
                return false;
            }
            Fail(transaction, "Migration cancellation requested by the coordinator owner.");
            // If Fail deferred, the transaction is not Terminal and PendingFailure holds the
            // reason. Later Update calls re-apply it until cleanup can finish.
            detail = transaction.Terminal ? LastResult!.Detail : transaction.PendingFailure + " Local cleanup is pending until native callbacks unwind; continue Update.";
            return true;
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>
    /// Drives the selected coordinator. Nothing happens while none is selected.
    /// </summary>
    internal static void Tick() => _selected?.Update();

    /// <summary>
    /// Periodic driver. It re-applies a deferred failure, fails on a changed cohort or an expired
    /// lifetime, and otherwise runs one Advance pass. Advance makes all pending and polled phase
    /// progress, since the callbacks only record receipts and advance opportunistically.
    /// </summary>
    public void Update()
    {
        if (!Enter()) return;
        try
        {
            // Runs on every tick, before the early returns, so it happens even when no migration
            // is active.
            PlayerLifecycle.PruneActionTracking();
            var transaction = _active;
            if (transaction is null || transaction.Terminal)
            {
                return;
            }
            // A deferred failure takes priority over progress. Fail either finishes now or defers
            // again.
            if (transaction.PendingFailure is not null)
            {
                Fail(transaction, transaction.PendingFailure);
                return;
            }
            if (!Current(transaction))
            {
                Fail(transaction, "The frozen peer, enrollment or server cohort changed.");
                return;
            }
            if (Expired(transaction))
            {
                Fail(transaction, "The migration lifetime expired; no phase will be retried.");
                return;
            }
            Advance(transaction);
        }
        catch (Exception ex)
        {
            if (_active is not null)
            {
                Fail(_active, $"Migration update failed ({ex.GetType().Name}).");
            }
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>
    /// Admission gate shared by every public and callback entry point. Each successful Enter must
    /// be paired with Exit, which the callers do in finally blocks.
    /// </summary>
    private bool Enter()
    {
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy || !ReferenceEquals(_selected, this))
        {
            return false;
        }
        _busy = true;
        return true;
    }

    /// <summary>
    /// A Dispose requested while busy is carried out here, once the outermost step has unwound.
    /// </summary>
    private void Exit()
    {
        _busy = false;
        if (_disposeRequested)
        {
            Dispose();
        }
    }

    /// <summary>
    /// Throws on a foreign thread. Elsewhere it either completes or leaves _disposeRequested set
    /// for Exit or a later call.
    /// </summary>
    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException("Dispose the migration coordinator on its owner thread.");
        }
        if (_disposed) return;
        // Inside an Enter/Exit section, so the request is postponed until Exit.
        if (_busy)
        {
            _disposeRequested = true;
            return;
        }
        // Marks the coordinator busy so that callbacks raised while Fail runs are ignored.
        _busy = true;
        try
        {
            if (_active is not null && !_active.Terminal)
            {
                Fail(_active, "Migration dispatcher disposed.");
            }
            // Fail deferred, for example because of a pending player protection release, so
            // disposal waits. The flag makes Authorized and Current refuse further work meanwhile.
            if (_active is { Terminal: false })
            {
                _disposeRequested = true;
                return;
            }
            // Set before unsubscribing. If the transaction finished as Unconfirmed, its barrier is
            // disposed here because _active still refers to it.
            _disposed = true;
            _active?.Barrier?.Dispose();
            BoltMigrationTransport.PrepareSourceReceived -= OnPrepareSource;
            BoltMigrationTransport.SnapshotReceived -= OnSnapshot;
            BoltMigrationTransport.ReceiptReceived -= OnReceipt;
            if (ReferenceEquals(_selected, this)) _selected = null;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Client side of the request. The peer passed in must be the server, because a peer with a
    /// ServerSession is rejected. Builds a Source transaction with an adapter from the factory and
    /// a native capture, then starts preparation.
    /// </summary>
    private void OnPrepareSource(ControlPeer server, BoltMigrationPrepareSource request)
    {
        if (!Enter()) return;
        try
        {
            // The order matters: BeginRun must run before the _active test because it may clear a
            // transaction from an older run, and Reserve comes last so only a fully acceptable
            // request consumes ledger entries.
            if (!request.IsValid || server?.ServerSession is not null || request.RequiredCapabilities != Capabilities(request.RequestedPlan) || !Authorized(server, request.RequiredCapabilities) || !BeginRun(server!) || _active is not null || !Reserve(server!, request.RequestedPlan.OldNetworkId, request.RequestedPlan.Id))
            {
                return;
            }
            var transaction = new Transaction(server!, request, BoltMigrationRole.Source);
            // Assigned before CaptureServer, because CaptureServer ends with Current, which
            // requires _active to be this transaction.
            _active = transaction;
            if (!CaptureServer(transaction) || !_factory.TryCreateAdapter(BoltMigrationRole.Source, server!, request.RequestedPlan, out transaction.Adapter, out _))
            {
                Fail(transaction, "The source factory or server lifetime refused preparation.");
                return;
            }
            // The factory's adapter must carry the contract in the plan, and the local entity must
            // match the plan's prefab and state type. Otherwise the source refuses rather than
            // migrating a different shape.
            if (!AdapterMatches(transaction)
                || !BoltMigrationNative.TryCapture(server!, request.RequestedPlan.OldNetworkId, true, out transaction.Native, out _)
                || transaction.Native.PrefabId != request.RequestedPlan.PrefabId
                || transaction.Native.StateTypeId != request.RequestedPlan.StateTypeId
                || !Check(transaction))
            {
                Fail(transaction, "The requested source identity or adapter contract is unavailable.");
                return;
            }
            PrepareSource(transaction);
        }
        catch (Exception ex)
        {
            if (_active is not null) Fail(_active, $"Source dispatch failed ({ex.GetType().Name}).");
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>
    /// Builds the local source session, then sends the snapshot followed by its own readiness
    /// receipt to the server. ReadySent records whether that receipt was queued. Player protection
    /// and adapter admission may return Pending, which leaves Session null so Advance calls this
    /// again.
    /// </summary>
    private void PrepareSource(Transaction transaction)
    {
        // Player adapters first take admission protection. Pending returns quietly, and Advance
        // retries preparation on later Updates because Session is still null.
        if (transaction.Adapter is PlayerMigrationAdapter playerAdapter)
        {
            var admission = playerAdapter.BeginSourceAdmissionProtection(transaction.Native!.Entity, transaction.Peer, transaction.Request.RequestedPlan, out var admissionDetail);
            if (admission != BoltMigrationAdmission.Ready)
            {
                if (admission != BoltMigrationAdmission.Pending)
                {
                    Fail(transaction, admissionDetail);
                }
                return;
            }
        }
        if (!AdmissionReady(transaction))
        {
            return;
        }
        var plan = transaction.Request.RequestedPlan;
        // On success the session owns the snapshot and the ReadyReceipt that are sent below.
        if (!BoltMigrationSession.TryPrepareSource(transaction.Peer, plan.OldNetworkId, plan.Generation, transaction.Adapter, out transaction.Session!, out var result))
        {
            Fail(transaction, result.Detail);
            return;
        }
        transaction.Snapshot = transaction.Session.Snapshot;
        // The session's snapshot must carry exactly the requested plan. A mismatch fails here
        // rather than being sent to the server.
        if (transaction.Snapshot is null || !transaction.Request.Matches(transaction.Snapshot.Plan) || transaction.Session.ReadyReceipt is null || !Check(transaction))
        {
            Fail(transaction, "The prepared source did not produce the exact requested snapshot contract.");
            return;
        }
        var send = BoltMigrationTransport.SendSnapshot(transaction.Peer, transaction.Snapshot);
        if (send != BoltMigrationSendResult.Queued)
        {
            Fail(transaction, $"Source snapshot delivery was {send}.");
            return;
        }
        // The snapshot goes first. The server keeps a Ready receipt that arrives before its
        // snapshot as EarlyReady.
        transaction.ReadySent = SendReceipt(transaction, transaction.Peer, transaction.Session.ReadyReceipt);
    }

    /// <summary>
    /// Shared admission step for all roles. True means proceed, and false means either pending or
    /// already failed. Identity and contract are checked both before and after the adapter
    /// callback, so anything that callback changes is detected.
    /// </summary>
    private bool AdmissionReady(Transaction transaction)
    {
        if (!Check(transaction) || !AdapterMatches(transaction) || !transaction.Native!.IsCurrent())
        {
            if (!transaction.Terminal) Fail(transaction, "The preparation identity or contract changed during admission.");
            return false;
        }
        if (transaction.Adapter is not IBoltMigrationAdmission admission)
        {
            // Adapters without an admission interface are admitted immediately.
            return true;
        }
        var admitted = admission.ReadAdmission(transaction.Native!.Entity, transaction.Role, transaction.Snapshot, out var detail);
        if (!Check(transaction) || !transaction.Native.IsCurrent() || !AdapterMatches(transaction))
        {
            if (!transaction.Terminal) Fail(transaction, "The admission callback changed its native identity or contract.");
            return false;
        }
        if (admitted == BoltMigrationAdmission.Ready) return true;
        // Pending returns false without failing, so the caller leaves Session null and a later
        // Advance asks again. An empty detail from the adapter is replaced with a fixed message.
        if (admitted != BoltMigrationAdmission.Pending) Fail(transaction, string.IsNullOrWhiteSpace(detail) ? "The adapter rejected migration admission." : detail);
        return false;
    }

    /// <summary>
    /// Handles a snapshot arriving from a peer. On the server it completes Destination preparation
    /// for the active request. On a client with no active transaction it starts an Observer. After
    /// either, it makes one Advance pass immediately.
    /// </summary>
    private void OnSnapshot(ControlPeer peer, BoltMigrationSnapshot snapshot)
    {
        if (!Enter()) return;
        try
        {
            if (snapshot is null || !Authorized(peer, Capabilities(snapshot.Plan)) || !BeginRun(peer)) return;
            var transaction = _active;
            if (transaction is not null)
            {
                // Ignored unless it comes from the transaction's own peer for the same plan.
                // Snapshots from other peers or for other requests are dropped silently.
                if (transaction.Terminal || !ReferenceEquals(transaction.Peer, peer) || !transaction.Request.Matches(snapshot.Plan) || !Check(transaction)) return;
                // A repeated snapshot with the same plan and digest is ignored, while a differing
                // one aborts the migration.
                if (transaction.Snapshot is not null)
                {
                    if (transaction.Snapshot.Plan != snapshot.Plan || !transaction.Snapshot.MatchesDigest(snapshot.DigestSpan))
                        Fail(transaction, "A conflicting snapshot was received for the active request.");
                    return;
                }
                // For a Source transaction nothing is prepared here. Its snapshot comes from its
                // own session.
                if (transaction.Role == BoltMigrationRole.Destination) PrepareDestination(transaction, snapshot);
            }
            else if (peer.ServerSession is null && Reserve(peer, snapshot.Plan.OldNetworkId, snapshot.Plan.Id))
            {
                transaction = new Transaction(peer, new(snapshot.Plan, Capabilities(snapshot.Plan)), BoltMigrationRole.Observer)
                {
                    Snapshot = snapshot
                };
                _active = transaction;
                PrepareObserver(transaction);
            }
            // Advance may also be reached from the branch that started an Observer. It runs only
            // if preparation neither failed nor replaced _active.
            if (transaction is not null && ReferenceEquals(_active, transaction) && !transaction.Terminal && Check(transaction)) Advance(transaction);
        }
        catch (Exception ex)
        {
            if (_active is not null) Fail(_active, $"Snapshot dispatch failed ({ex.GetType().Name}).");
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>
    /// Server step once the source snapshot arrives. It prepares the destination session, creates
    /// the barrier and records its own readiness there, applies any early source readiness, and
    /// forwards the snapshot to every other cohort member.
    /// </summary>
    private void PrepareDestination(Transaction transaction, BoltMigrationSnapshot snapshot)
    {
        transaction.Snapshot = snapshot;
        // The source is always in Participants because TryCaptureCohort requires it. Marking it
        // means its Ready is accepted and any later Fail sends it an Aborted receipt.
        FindParticipant(transaction, transaction.Peer)!.SnapshotSent = true;
        if (!AdapterMatches(transaction) || !transaction.Native!.IsCurrent())
        {
            Fail(transaction, "The destination adapter or old native identity changed before preparation.");
            return;
        }
        // Pending admission leaves Session null, and Advance calls this again later with the
        // stored snapshot.
        if (!AdmissionReady(transaction)) return;
        if (!BoltMigrationSession.TryPrepareDestination(transaction.Peer, snapshot, transaction.Adapter, out transaction.Session!, out var result))
        {
            Fail(transaction, result.Detail);
            return;
        }
        // The barrier is built from the snapshot, and the server's own ReadyReceipt is its local
        // entry. Check runs again because barrier creation can observe a changed cohort.
        if (!Check(transaction) || !BoltMigrationBarrier.TryCreate(snapshot, out transaction.Barrier!, out _) || !transaction.Barrier.RecordLocal(transaction.Session.ReadyReceipt!) || !Check(transaction))
        {
            Fail(transaction, "The destination could not establish the exact complete readiness barrier.");
            return;
        }
        // A Ready the source sent before its snapshot was admitted is checked against the snapshot
        // now and counted as the source's barrier entry.
        if (transaction.EarlyReady is not null)
        {
            if (!transaction.EarlyReady.Matches(snapshot) || !transaction.Barrier.TryRecord(transaction.Peer, transaction.EarlyReady))
            {
                Fail(transaction, "The source readiness did not match its snapshot.");
                return;
            }
            FindParticipant(transaction, transaction.Peer)!.Ready = true;
            transaction.EarlyReady = null;
        }
        foreach (var participant in transaction.Participants!)
        {
            if (ReferenceEquals(participant.Peer, transaction.Peer))
            {
                continue;
            }
            if (!Check(transaction)) return;
            // Set before sending, so a participant whose send fails still gets an Aborted receipt
            // from Fail.
            participant.SnapshotSent = true;
            var send = BoltMigrationTransport.SendSnapshot(participant.Peer, snapshot);
            if (send != BoltMigrationSendResult.Queued)
            {
                Fail(transaction, $"Observer snapshot delivery was {send}.");
                return;
            }
        }
    }

    /// <summary>
    /// Client step for a peer that receives a forwarded snapshot without having a request of its
    /// own. On the first pass it creates the adapter and captures the old entity. Then it prepares
    /// an observer session and sends readiness back to the server. Later passes, after Pending
    /// admission, skip the creation.
    /// </summary>
    private void PrepareObserver(Transaction transaction)
    {
        if (transaction.Adapter is null)
        {
            if (!CaptureServer(transaction) || !_factory.TryCreateAdapter(BoltMigrationRole.Observer, transaction.Peer, transaction.Snapshot!.Plan, out transaction.Adapter, out _) || !AdapterMatches(transaction) || !BoltMigrationNative.TryCapture(transaction.Peer, transaction.Snapshot.Plan.OldNetworkId, false, out transaction.Native, out _) || !Check(transaction))
            {
                Fail(transaction, "Observer preparation lacks an authorized complete adapter or current old identity.");
                return;
            }
        }
        if (!AdmissionReady(transaction)) return;
        if (!BoltMigrationSession.TryPrepareObserver(transaction.Peer, transaction.Snapshot!, transaction.Adapter, out transaction.Session!, out var result))
        {
            Fail(transaction, result.Detail);
            return;
        }
        transaction.ReadySent = SendReceipt(transaction, transaction.Peer, transaction.Session.ReadyReceipt!);
    }

    /// <summary>
    /// Both the contract ID and the version must equal the values frozen in the plan. A null
    /// adapter never matches.
    /// </summary>
    private static bool AdapterMatches(Transaction transaction) =>
        transaction.Adapter is not null
        && transaction.Adapter.ContractId == transaction.Request.RequestedPlan.ContractId
        && transaction.Adapter.ContractVersion == transaction.Request.RequestedPlan.ContractVersion;

    /// <summary>
    /// Routes a phase receipt to the active transaction. It handles early receipts from the source
    /// before destination preparation, rejects receipts that do not match the admitted snapshot,
    /// and turns any Aborted receipt into a failure before dispatching by role.
    /// </summary>
    private void OnReceipt(ControlPeer peer, BoltMigrationReceipt receipt)
    {
        if (!Enter()) return;
        try
        {
            if (receipt is null || !Authorized(peer, Capabilities(receipt.Plan)) || !BeginRun(peer)) return;
            var transaction = _active;
            if (transaction is null)
            {
                // With nothing active, a client records an Aborted plan in the ledger, so a later
                // PrepareSource or snapshot for it is refused.
                if (peer.ServerSession is null && receipt.Kind == BoltMigrationReceiptKind.Aborted)
                {
                    Reserve(peer, receipt.Plan.OldNetworkId, receipt.Plan.Id);
                }
                return;
            }
            // Only cohort members may contribute receipts, and receipts for other plans are
            // dropped without failing.
            if (transaction.Terminal || !transaction.Request.Matches(receipt.Plan) || FindParticipant(transaction, peer) is null || !Check(transaction))
            {
                return;
            }
            // The snapshot or the barrier is not ready yet. On the server, only the source's
            // receipts are meaningful here. Other roles and other peers are ignored until the
            // snapshot exists.
            if (transaction.Snapshot is null || (transaction.Role == BoltMigrationRole.Destination && transaction.Barrier is null))
            {
                if (transaction.Role != BoltMigrationRole.Destination || !ReferenceEquals(peer, transaction.Peer))
                {
                    return;
                }
                if (transaction.Snapshot is not null && !receipt.Matches(transaction.Snapshot))
                {
                    Fail(transaction, "The pending source receipt conflicts with its snapshot.");
                    return;
                }
                if (receipt.Kind == BoltMigrationReceiptKind.Aborted)
                {
                    Fail(transaction, "The source cancelled before snapshot admission.");
                }
                else if (receipt.Kind == BoltMigrationReceiptKind.Ready)
                {
                    // Only one early readiness is held. A second receipt with a different plan or
                    // digest fails the request, while an identical one simply replaces it.
                    if (transaction.EarlyReady is not null && (transaction.EarlyReady.Plan != receipt.Plan || !transaction.EarlyReady.DigestSpan.SequenceEqual(receipt.DigestSpan)))
                    {
                        Fail(transaction, "Conflicting early source readiness.");
                    }
                    else
                    {
                        transaction.EarlyReady = receipt;
                    }
                }
                else
                {
                    // Any other kind means the source may already have changed its entity, so the
                    // outcome is marked unconfirmed rather than cleanly aborted.
                    transaction.RetirementPossible = true;
                    Fail(transaction, "The source reported a destructive phase before snapshot admission.");
                }
                return;
            }
            if (!receipt.Matches(transaction.Snapshot))
            {
                Fail(transaction, "The receipt conflicts with the exact admitted snapshot.");
                return;
            }
            if (receipt.Kind == BoltMigrationReceiptKind.Aborted)
            {
                Fail(transaction, "A migration participant revoked its participation.");
                return;
            }
            if (transaction.Role == BoltMigrationRole.Destination)
            {
                ReceiveAtServer(transaction, peer, receipt);
            }
            else
            {
                ReceiveAtClient(transaction, receipt);
            }
            if (!transaction.Terminal && ReferenceEquals(_active, transaction) && Check(transaction))
            {
                Advance(transaction);
            }
        }
        catch (Exception ex)
        {
            if (_active is not null) Fail(_active, $"Receipt dispatch failed ({ex.GetType().Name}).");
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>
    /// Server handling for receipts from participants. Ready and Repaired go into the barrier, and
    /// Retired is accepted only from the source once aggregate readiness has been queued to it. Any
    /// other kind from a client fails the transaction.
    /// </summary>
    private void ReceiveAtServer(Transaction transaction, ControlPeer peer, BoltMigrationReceipt receipt)
    {
        var participant = FindParticipant(transaction, peer)!;
        switch (receipt.Kind)
        {
            case BoltMigrationReceiptKind.Ready:
                // Readiness counts only from a participant that was sent the snapshot, and the
                // barrier must accept it.
                if (!participant.SnapshotSent || !transaction.Barrier!.TryRecord(peer, receipt))
                {
                    Fail(transaction, "Readiness was outside the frozen snapshot cohort.");
                    return;
                }
                participant.Ready = true;
                break;
            case BoltMigrationReceiptKind.Retired:
                // A Retired receipt from the source is treated as possibly destructive before it
                // is validated, so even a rejected one yields an Unconfirmed result.
                if (ReferenceEquals(peer, transaction.Peer)) transaction.RetirementPossible = true;
                if (!ReferenceEquals(peer, transaction.Peer) || !transaction.ReadySent)
                {
                    Fail(transaction, "Retirement was not authorized for this participant and phase.");
                    return;
                }
                transaction.Retired = receipt;
                break;
            case BoltMigrationReceiptKind.Repaired:
                // Repair needs a Recreated receipt already broadcast, a participant that reported
                // Ready, and the session's new network ID. The barrier collects these entries
                // until TryGetRepairReceipt succeeds.
                if (transaction.Recreated is null || !participant.Ready || receipt.NewNetworkId != transaction.Session!.NewNetworkId || !transaction.Barrier!.TryRecord(peer, receipt))
                {
                    Fail(transaction, "Reference repair was outside the authorized replacement phase.");
                    return;
                }
                break;
            default:
                Fail(transaction, "A participant sent a server-only migration authorization.");
                break;
        }
    }

    /// <summary>
    /// Client handling for receipts from the server. It is used for both Source and Observer
    /// transactions.
    /// </summary>
    private void ReceiveAtClient(Transaction transaction, BoltMigrationReceipt receipt)
    {
        switch (receipt.Kind)
        {
            case BoltMigrationReceiptKind.Ready:
                if (!transaction.ReadySent)
                {
                    Fail(transaction, "Aggregate readiness preceded local readiness.");
                    return;
                }
                // A repeated aggregate Ready after the first is ignored, because
                // RetirementPossible is already set.
                if (transaction.RetirementPossible) break;
                transaction.RetirementPossible = true;
                // Observers never retire anything. They only record that later phases may change
                // state.
                if (transaction.Role == BoltMigrationRole.Observer) break;
                if (!transaction.Session!.TryRetire(transaction.Peer, receipt, null, out var retired))
                {
                    // If the session is still Prepared and the native entity is still current,
                    // retirement did not take effect, so the flag is cleared and Fail can abort
                    // cleanly instead of reporting Unconfirmed.
                    if (transaction.Session!.Status == BoltMigrationStatus.Prepared && transaction.Native!.IsCurrent())
                    {
                        transaction.RetirementPossible = false;
                    }
                    Fail(transaction, retired.Detail);
                    return;
                }
                SendReceipt(transaction, transaction.Peer, retired.Receipt!);
                break;
            case BoltMigrationReceiptKind.Recreated:
                transaction.RetirementPossible = true;
                // A Source accepts the replacement only after it has itself retired, or after it
                // has already attempted repair. Observers only need to have sent their readiness.
                if (!transaction.ReadySent || (transaction.Role == BoltMigrationRole.Source && transaction.Session!.Status != BoltMigrationStatus.Retired && !transaction.RepairAttempted))
                {
                    Fail(transaction, "Replacement authorization preceded source retirement.");
                    return;
                }
                if (transaction.Recreated is not null && transaction.Recreated.NewNetworkId != receipt.NewNetworkId)
                {
                    Fail(transaction, "Conflicting replacement identity.");
                    return;
                }
                // Replacement identity authorization runs on the first Recreated receipt only.
                // Advance authorizes again before attaching to the replacement.
                if (transaction.Recreated is null && transaction.Adapter is IBoltMigrationReplacementIdentity identityAdapter && (!identityAdapter.TryAuthorizeReplacementIdentity(receipt.NewNetworkId, out var authorizationDetail) || !Check(transaction)))
                {
                    Fail(transaction, $"Replacement identity authorization failed: {authorizationDetail}");
                    return;
                }
                transaction.Recreated = receipt;
                break;
            case BoltMigrationReceiptKind.Repaired:
                transaction.RetirementPossible = true;
                // Aggregate repair is accepted only after this client sent its own repair receipt,
                // and only for the same new network ID.
                if (!transaction.RepairSent || receipt.NewNetworkId != transaction.Session!.NewNetworkId)
                {
                    Fail(transaction, "Aggregate repair preceded exact local reference repair.");
                    return;
                }
                transaction.AuthorizedRepair = receipt;
                AdvanceParticipantCompletion(transaction);
                break;
            default:
                Fail(transaction, "The server sent an invalid client migration phase.");
                return;
        }
    }

    /// <summary>
    /// Single progress pass for any role. It first retries preparation while Session is null. The
    /// server role continues in AdvanceServer. A client attempts reference repair once the
    /// replacement exists, or finishes completion once its repair receipt has been sent.
    /// </summary>
    private void Advance(Transaction transaction)
    {
        if (!Check(transaction)) return;
        if (transaction.Session is null)
        {
            if (transaction.Role == BoltMigrationRole.Source) PrepareSource(transaction);
            else if (transaction.Snapshot is not null)
            {
                if (transaction.Role == BoltMigrationRole.Destination)
                {
                    PrepareDestination(transaction, transaction.Snapshot);
                }
                else
                {
                    PrepareObserver(transaction);
                }
            }
            if (transaction.Terminal || transaction.Session is null) return;
        }
        // Observers and Destinations have Session only after a snapshot, so this mainly stops when
        // the state became stale during preparation.
        if (transaction.Snapshot is null || !Check(transaction)) return;
        if (transaction.Role == BoltMigrationRole.Destination)
        {
            AdvanceServer(transaction);
            return;
        }
        if (transaction.RepairSent)
        {
            AdvanceParticipantCompletion(transaction);
            return;
        }
        // Repair is attempted at most once, and only after the old player hierarchy is reported
        // retired and a Recreated receipt has named the replacement.
        if (transaction.Recreated is null || transaction.RepairAttempted || !transaction.Native!.IsPlayerHierarchyRetired())
        {
            return;
        }
        // The replacement is looked up by the network ID from the server's Recreated receipt. A
        // lookup that does not yet match the snapshot just waits for a later pass.
        var replacement = BoltNetwork.FindEntity(new(transaction.Recreated.NewNetworkId));
        if (!BoltMigrationNative.MatchesReplacement(transaction.Peer, replacement, transaction.Snapshot, false))
        {
            return;
        }
        // A source migrating the player prefab waits until it has control of the replacement
        // entity.
        if (transaction.Role == BoltMigrationRole.Source && transaction.Snapshot.Plan.PrefabId == BoltPrefabs.PlayerNetwork.Value && !replacement!.hasControl)
        {
            return;
        }
        if (transaction.Adapter is IBoltMigrationReplacementIdentity identityAdapter && (!identityAdapter.TryAuthorizeReplacementIdentity(transaction.Recreated.NewNetworkId, out var identityDetail) || !Check(transaction)))
        {
            Fail(transaction, $"Replacement attachment authorization failed: {identityDetail}");
            return;
        }
        if (transaction.Adapter is IBoltMigrationReplacementAdmission replacementAdmission)
        {
            var admission = replacementAdmission.ReadReplacementAdmission(replacement, transaction.Role, transaction.Snapshot, out var admissionDetail);
            if (!Check(transaction)) return;
            if (admission == BoltMigrationAdmission.Pending) return;
            if (admission != BoltMigrationAdmission.Ready) { Fail(transaction, $"Replica initialization rejected: {admissionDetail}"); return; }
        }
        if (!Check(transaction)) return;
        // Set before the attempt, so a failure or exception never leads to a second repair.
        transaction.RepairAttempted = true;
        if (!transaction.Session.TryRepairReferences(transaction.Peer, transaction.Recreated, out var repair))
        {
            Fail(transaction, repair.Detail);
            return;
        }
        // The repair receipt must be queued before completion is tried. The server's aggregate
        // Repaired reply is checked against RepairSent.
        transaction.RepairSent = SendReceipt(transaction, transaction.Peer, transaction.Session.LocalRepairReceipt!);
        if (transaction.RepairSent)
        {
            AdvanceParticipantCompletion(transaction);
        }
    }

    /// <summary>
    /// Extra gate for player adapters before completion. Pending returns false so the caller
    /// retries on a later pass. Any other non-Ready result fails the transaction. Other adapters
    /// always pass.
    /// </summary>
    private bool RuntimeEndpointsReady(Transaction transaction)
    {
        if (transaction.Adapter is not PlayerMigrationAdapter playerAdapter)
        {
            return true;
        }
        var admission = playerAdapter.ReadRuntimePreparation(transaction.Session!, transaction.Barrier, out var detail);
        if (!Check(transaction))
        {
            return false;
        }
        if (admission == BoltMigrationAdmission.Pending)
        {
            return false;
        }
        if (admission != BoltMigrationAdmission.Ready)
        {
            Fail(transaction, $"Held player endpoint preparation rejected: {detail}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Final client step. It needs the aggregate repair from the server, resumes the session from
    /// ReferencesRepaired to Completed, activates the player runtime and finishes with the
    /// session's own result. Any Pending gate just returns and is retried from Advance or Update.
    /// </summary>
    private void AdvanceParticipantCompletion(Transaction transaction)
    {
        // While a protection release is pending, completion waits, and a Fail in that state is
        // deferred too.
        if (transaction.Adapter is PlayerMigrationAdapter playerAdapter &&
            playerAdapter.ProtectionReleasePending)
        {
            return;
        }
        if (!Check(transaction) ||
            !RuntimeEndpointsReady(transaction) ||
            transaction.AuthorizedRepair is null)
        {
            return;
        }
        // TryResumeParticipant runs only from ReferencesRepaired. When activation returns Pending, a
        // later pass finds Completed and goes straight to activation.
        if (transaction.Session!.Status == BoltMigrationStatus.ReferencesRepaired &&
            !transaction.Session.TryResumeParticipant(
                transaction.Peer,
                transaction.AuthorizedRepair,
                null,
                out var resume))
        {
            Fail(transaction, resume.Detail);
            return;
        }
        // Covers both a resume that did not reach Completed and a status that was already
        // something else.
        if (transaction.Session.Status != BoltMigrationStatus.Completed || !Check(transaction))
        {
            Fail(transaction, "The authorized local migration did not complete.");
            return;
        }
        if (!ActivatePlayerRuntime(transaction))
        {
            return;
        }
        Finish(transaction, transaction.Session.LastResult);
    }

    /// <summary>
    /// Completed player sessions need runtime activation before Finish, with the same Ready,
    /// Pending and failure handling as RuntimeEndpointsReady. Other adapters pass immediately.
    /// </summary>
    private bool ActivatePlayerRuntime(Transaction transaction)
    {
        if (transaction.Adapter is not PlayerMigrationAdapter playerAdapter)
        {
            return true;
        }
        var admission = playerAdapter.ReadRuntimeActivation(
            transaction.Session!,
            out var detail);
        if (!Check(transaction))
        {
            return false;
        }
        if (admission == BoltMigrationAdmission.Pending)
        {
            return false;
        }
        if (admission != BoltMigrationAdmission.Ready)
        {
            Fail(
                transaction,
                $"Completed player runtime activation failed: {detail}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Server phase machine after preparation. Each block below is skipped once its effect is
    /// recorded: aggregate readiness, retirement, recreation with replica initialization, repair
    /// broadcast, and then completion. A pass that is waiting simply returns.
    /// </summary>
    private void AdvanceServer(Transaction transaction)
    {
        if (!transaction.ReadySent)
        {
            // Nothing is sent until every cohort member's readiness, including the server's own,
            // is in the barrier.
            if (!transaction.Barrier!.TryGetReadyReceipt(out var ready)) return;
            foreach (var participant in transaction.Participants!)
            {
                // A failed send inside SendReceipt already called Fail, so returning here leaves
                // the transaction terminal or deferred.
                if (!ReferenceEquals(participant.Peer, transaction.Peer) && !SendReceipt(transaction, participant.Peer, ready)) return;
            }
            if (!Check(transaction)) return;
            transaction.RetirementPossible = true;
            // The source gets the aggregate readiness last because for it this receipt authorizes
            // retirement. Every other participant must already hold it. Rejected means nothing
            // reached the source, so a clean abort is still allowed. Any other non-queued result
            // stays unconfirmed.
            var aggregate = BoltMigrationTransport.SendReceipt(transaction.Peer, ready);
            if (aggregate != BoltMigrationSendResult.Queued)
            {
                if (aggregate == BoltMigrationSendResult.Rejected)
                {
                    transaction.RetirementPossible = false;
                }
                Fail(transaction, $"Source retirement authorization delivery was {aggregate}.");
                return;
            }
            transaction.ReadySent = true;
        }
        // Recreation waits for the source's Retired receipt from ReceiveAtServer.
        if (transaction.Retired is null) return;
        if (!transaction.RecreateAttempted)
        {
            if (!transaction.Native!.IsPlayerHierarchyRetired() || !Check(transaction)) return;
            // Recreation is attempted once. If it does not succeed, the transaction fails instead
            // of retrying.
            transaction.RecreateAttempted = true;
            if (!transaction.Session!.TryRecreate(transaction.Peer, transaction.Retired, transaction.Barrier!, out var recreated))
            {
                Fail(transaction, recreated.Detail);
                return;
            }
        }
        if (transaction.Recreated is null)
        {
            // Replica initialization is polled. TryFinishRecreation is called only while the
            // status is InitializingReplacement, and the pass returns until the status changes.
            if (transaction.Session!.Status == BoltMigrationStatus.InitializingReplacement &&
                !transaction.Session.TryFinishRecreation(
                    transaction.Barrier!,
                    out var replicated))
            {
                Fail(transaction, replicated.Detail);
                return;
            }
            if (transaction.Session.Status == BoltMigrationStatus.InitializingReplacement)
            {
                return;
            }
            var recreated = transaction.Session.LastResult;
            if (transaction.Session.Status != BoltMigrationStatus.Recreated || recreated.Receipt is null)
            {
                Fail(transaction, recreated.Detail);
                return;
            }
            // The server's own repair receipt for the replacement becomes its local barrier entry
            // before clients are told the new identity.
            if (!transaction.Barrier!.RecordLocal(transaction.Session.LocalRepairReceipt!) || !Check(transaction))
            {
                Fail(transaction, "The replacement's local repair could not enter the frozen barrier.");
                return;
            }
            // Recreated is set before broadcasting, so a failed send does not lead to recreation
            // being attempted or announced again.
            transaction.Recreated = recreated.Receipt;
            foreach (var participant in transaction.Participants!)
            {
                if (!SendReceipt(transaction, participant.Peer, transaction.Recreated)) return;
            }
        }
        // Completion waits until every participant's Repaired receipt for this new network ID is
        // in the barrier.
        if (!transaction.Barrier!.TryGetRepairReceipt(transaction.Session!.NewNetworkId, out var repair)) return;
        if (!Check(transaction) || !RuntimeEndpointsReady(transaction))
        {
            return;
        }
        if (!transaction.Session.TryComplete(null, repair, transaction.Barrier, out var completed))
        {
            Fail(transaction, completed.Detail);
            return;
        }
        if (!ActivatePlayerRuntime(transaction))
        {
            return;
        }
        // The aggregate repair goes out only after local completion and runtime activation
        // succeed, and Finish follows only if every send is queued.
        foreach (var participant in transaction.Participants!)
        {
            if (!SendReceipt(transaction, participant.Peer, repair)) return;
        }
        Finish(transaction, completed);
    }

    /// <summary>
    /// Capability mask for a plan. For example, a player-network prefab gives 32768 | 65536 =
    /// 98304, and any other prefab gives 32768.
    /// </summary>
    private static ulong Capabilities(BoltMigrationPlan plan)
        => 32768UL | (plan.PrefabId == BoltPrefabs.PlayerNetwork.Value ? 65536UL : 0UL);

    /// <summary>
    /// Confirms that a peer is current, enrolled with these capabilities, supported by the factory
    /// for dispatcher version 2, and is the live connection for this side. A peer without a
    /// ServerSession must be the Bolt server connection of a pure client. A peer with one must map
    /// to the same observed server session.
    /// </summary>
    private bool Authorized(ControlPeer? peer, ulong capabilities)
    {
        // Enrollment and disposal are read both before and after the factory call, so a change
        // made during that call also refuses authorization.
        if (_disposeRequested || peer is null || !peer.IsCurrent || !BoltMigrationTransport.IsAvailable || !ReadEnrollment(peer, capabilities, out _) || !_factory.SupportsDispatcher(peer, 2) || _disposeRequested || !ReadEnrollment(peer, capabilities, out _))
        {
            return false;
        }
        var connection = ControlTransport.Resolve(peer);
        if (connection is null || ((Il2CppObjectBase)connection).WasCollected || !BoltNetwork.isRunning)
        {
            return false;
        }
        return peer.ServerSession is null
            ? BoltNetwork.isClient && !BoltNetwork.isServer && BoltNetwork.server?.Pointer == ((Il2CppObjectBase)connection).Pointer
            : BoltNetwork.isServer && peer.ServerSession.IsCurrent && ReferenceEquals(peer.ServerSession, ServerSessions.ResolveObserved(connection));
    }

    /// <summary>
    /// Requires the enrolled state, permission for game traffic, and every requested bit in both
    /// the required and offered masks. For example, with required 98304 and requested 32768, the
    /// check 98304 &amp; 32768 == 32768 holds.
    /// </summary>
    private static bool ReadEnrollment(ControlPeer? peer, ulong capabilities, out EnrollmentSnapshot? enrollment)
    {
        enrollment = null;
        return peer is not null && peer.IsCurrent && ClientEnrollment.TryRead(peer, out enrollment) == EnrollmentReadStatus.Success && enrollment is not null && ReferenceEquals(enrollment.Peer, peer) && enrollment.State == EnrollmentState.Enrolled && ClientEnrollment.AllowsGameTraffic(peer) && (enrollment.RequiredCapabilities & capabilities) == capabilities && (enrollment.OfferedCapabilities & capabilities) == capabilities;
    }

    /// <summary>
    /// Freezes the complete server-side cohort. Every connected peer must be on the source's run
    /// and socket, authorized and enrolled, and each must map one-to-one to an entry in the
    /// server-session list. The source itself must be included.
    /// </summary>
    private bool TryCaptureCohort(ControlPeer source, ulong capabilities, out Participant[]? participants, out IReadOnlyList<ServerSession>? sessions)
    {
        participants = null;
        sessions = ServerSessions.Sessions;
        var peers = ControlTransport.GetPeers();
        // The peer and session counts must match before the one-to-one pairing below is attempted.
        if (peers.Count == 0 || peers.Count > MaxParticipants || sessions.Count != peers.Count)
        {
            return false;
        }
        var values = new Participant[peers.Count];
        // Reference equality makes two peers sharing one session object fail on the Add.
        var serverIdentities = new HashSet<ServerSession>(ReferenceEqualityComparer.Instance);
        var locallyAuthorized = false;
        for (int index = 0; index < peers.Count; index++)
        {
            var peer = peers[index];
            if (peer is null || peer.RunId != source.RunId || peer.SocketPointer != source.SocketPointer || peer.ServerSession is null || !serverIdentities.Add(peer.ServerSession) || !Authorized(peer, capabilities) || !ReadEnrollment(peer, capabilities, out var enrollment))
            {
                return false;
            }
            // Ensures the requested source is part of the frozen cohort, which PrepareDestination
            // relies on.
            locallyAuthorized |= ReferenceEquals(source, peer);
            values[index] = new(peer, enrollment!);
        }
        // Each listed session must remove exactly one peer's entry. A null, unknown or duplicate
        // session fails.
        foreach (var session in sessions)
        {
            if (session is null || !serverIdentities.Remove(session))
            {
                return false;
            }
        }
        // The list must also still be the same object read at the start, otherwise the pairing may
        // describe a collection that has since been replaced.
        if (!locallyAuthorized || serverIdentities.Count != 0 || !ReferenceEquals(sessions, ServerSessions.Sessions))
        {
            return false;
        }
        participants = values;
        return true;
    }

    /// <summary>
    /// Client-side cohort: the only participant is the server peer the request came from, with its
    /// enrollment masks frozen. Current at the end requires _active to already be this transaction.
    /// </summary>
    private bool CaptureServer(Transaction transaction)
    {
        if (!Authorized(transaction.Peer, transaction.Request.RequiredCapabilities) || !ReadEnrollment(transaction.Peer, transaction.Request.RequiredCapabilities, out var enrollment)) return false;
        transaction.Participants = [new(transaction.Peer, enrollment!)];
        return Current(transaction);
    }

    /// <summary>
    /// Staleness test used by Update, Check and the request path. It requires the same run, the
    /// same peer set with identical frozen enrollment masks, the same server-session list on the
    /// Destination, and a current barrier if one exists.
    /// </summary>
    private bool Current(Transaction transaction)
    {
        if (_disposeRequested || transaction.Terminal || !ReferenceEquals(_active, transaction) || transaction.Peer.RunId != _historyRun || transaction.Participants is null || !BoltMigrationTransport.IsAvailable)
        {
            return false;
        }
        var peers = ControlTransport.GetPeers();
        // Any change in the number of connected peers, for example a client joining mid-migration,
        // makes the cohort stale.
        if (peers.Count != transaction.Participants.Length)
        {
            return false;
        }
        foreach (var participant in transaction.Participants)
        {
            var matched = false;
            foreach (var peer in peers)
            {
                if (ReferenceEquals(peer, participant.Peer)) { matched = true; break; }
            }
            // Masks are compared for exact equality, so a re-enrollment that only adds capability
            // bits still counts as a change.
            if (!matched || !Authorized(participant.Peer, transaction.Request.RequiredCapabilities) || !ReadEnrollment(participant.Peer, transaction.Request.RequiredCapabilities, out var enrollment) || enrollment!.RequiredCapabilities != participant.Required || enrollment.OfferedCapabilities != participant.Offered)
            {
                return false;
            }
        }
        if (transaction.Role == BoltMigrationRole.Destination && !ReferenceEquals(transaction.ServerSessions, ServerSessions.Sessions))
        {
            return false;
        }
        return transaction.Barrier is null || transaction.Barrier.IsCurrent();
    }

    /// <summary>
    /// Switches the ledger to the peer's run. A run change first fails any unfinished transaction.
    /// If that failure is deferred, the switch is refused, otherwise the old transaction is dropped
    /// and both ledger sets are cleared.
    /// </summary>
    private bool BeginRun(ControlPeer peer)
    {
        if (peer is null || !peer.IsCurrent || !BoltMigrationTransport.IsAvailable) return false;
        if (_historyRun == peer.RunId) return true;
        if (_active is { Terminal: false }) Fail(_active, "The original Bolt transport run ended.");
        if (_active is { Terminal: false }) return false;
        // A transaction retained as Unconfirmed is released here, which is the only path that
        // clears it.
        _active?.Barrier?.Dispose();
        _active = null;
        _historyRun = peer.RunId;
        AttemptedEntities.Clear();
        AttemptedIds.Clear();
        return true;
    }

    /// <summary>
    /// Claims both IDs for the current run. A zero or empty ID, a full ledger, or either ID already
    /// present refuses the claim, and nothing is added unless both are new.
    /// </summary>
    private static bool Reserve(ControlPeer peer, ulong oldId, Guid id)
    {
        if (peer.RunId != _historyRun || oldId == 0 || id == Guid.Empty || AttemptedEntities.Count >= MaxTransactionsPerRun || AttemptedEntities.Contains(oldId) || AttemptedIds.Contains(id))
        {
            return false;
        }
        AttemptedEntities.Add(oldId);
        AttemptedIds.Add(id);
        return true;
    }

    /// <summary>
    /// Uses the Stopwatch timestamp taken when the Transaction was constructed, so preparation time
    /// counts toward the 60 seconds.
    /// </summary>
    private static bool Expired(Transaction transaction) => Stopwatch.GetElapsedTime(transaction.Started).TotalSeconds >= TransactionTimeoutSeconds;

    /// <summary>
    /// Guard used between phase steps. It re-applies a deferred failure, or fails a stale or
    /// expired transaction, and returns false in either case. Callers must stop when it does.
    /// </summary>
    private bool Check(Transaction transaction)
    {
        if (transaction.PendingFailure is not null)
        {
            Fail(transaction, transaction.PendingFailure);
            return false;
        }
        if (!Current(transaction) || Expired(transaction))
        {
            Fail(transaction, "Migration correlation, lifetime or frozen cohort is no longer current.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Ends a transaction with Aborted when local preparation is known to be undone, and
    /// Unconfirmed when effects may already exist. It may instead defer while a player protection
    /// release is pending, leaving PendingFailure for Update or Check to re-apply.
    /// </summary>
    private void Fail(Transaction transaction, string detail)
    {
        if (transaction.Terminal) return;
        // The first reason is kept. Later calls reuse it, so the final detail names the original
        // cause.
        transaction.PendingFailure ??= detail;
        detail = transaction.PendingFailure;
        transaction.Barrier?.Dispose();
        transaction.Barrier = null;
        var session = transaction.Session;
        // Once retirement became possible, or the session itself reports Unconfirmed, no abort is
        // attempted.
        var unconfirmed = transaction.RetirementPossible || session?.Status == BoltMigrationStatus.Unconfirmed;
        if (!unconfirmed
            && transaction.Adapter is PlayerMigrationAdapter pendingRelease
            && pendingRelease.ProtectionReleasePending)
        {
            return;
        }
        // A source stopped during admission, before any session existed, must cancel its admission
        // protection. If that fails, the outcome is Unconfirmed.
        if (!unconfirmed && session is null && transaction.Role == BoltMigrationRole.Source && transaction.Adapter is PlayerMigrationAdapter admissionProtectedAdapter && !admissionProtectedAdapter.TryCancelAdmissionProtection(out _))
        {
            unconfirmed = true;
        }
        // Only a Prepared session can be rolled back by TryAbort. Any later status, or an abort
        // that does not end Aborted, is reported as Unconfirmed.
        if (!unconfirmed && session is not null && session.Status != BoltMigrationStatus.Aborted)
        {
            if (session.Status != BoltMigrationStatus.Prepared || !session.TryAbort(out var abort) || abort.Status != BoltMigrationStatus.Aborted)
            {
                unconfirmed = true;
            }
        }
        // An exception here is folded into the detail so that Finish still runs.
        if (unconfirmed
            && transaction.Adapter is PlayerMigrationAdapter playerAdapter)
        {
            try
            {
                playerAdapter.RetainUnconfirmed(detail);
            }
            catch (Exception ex)
            {
                detail = $"{detail} Player runtime retirement was unconfirmed ({ex.GetType().Name}).";
            }
        }
        // Peers learn of the failure only after a snapshot exists. Send results are ignored,
        // because the transaction is ending anyway.
        if (transaction.Snapshot is not null)
        {
            var aborted = BoltMigrationReceipt.Create(transaction.Snapshot, BoltMigrationReceiptKind.Aborted, 0);
            if (transaction.Participants is not null)
            {
                foreach (var participant in transaction.Participants)
                {
                    // The server notifies only participants it sent the snapshot to. Clients
                    // notify their single participant, the server.
                    if (transaction.Role != BoltMigrationRole.Destination || participant.SnapshotSent)
                    {
                        BoltMigrationTransport.SendReceipt(participant.Peer, aborted);
                    }
                }
            }
        }
        // MutationAttempted comes from the session's last result and is false when no session
        // exists.
        Finish(transaction, new(unconfirmed ? BoltMigrationStatus.Unconfirmed : BoltMigrationStatus.Aborted, session?.LastResult.MutationAttempted ?? false, detail + (unconfirmed ? " Effects are unconfirmed; no rollback or retry is authorized." : " Local preparation cancelled; remote cleanup remains subject to delivery and timeout."), null));
    }

    /// <summary>
    /// Makes the transaction terminal exactly once and publishes the result. _active is released
    /// unless the result is Unconfirmed, which keeps the coordinator blocked for the rest of the
    /// run.
    /// </summary>
    private void Finish(Transaction transaction, BoltMigrationResult result)
    {
        if (transaction.Terminal) return;
        transaction.Terminal = true;
        transaction.PendingFailure = null;
        transaction.Barrier?.Dispose();
        transaction.Barrier = null;
        LastRequestId = transaction.Request.RequestedPlan.Id;
        LastRequestGeneration = transaction.Request.RequestedPlan.Generation;
        LastSession = transaction.Session;
        LastResult = result;
        if (result.Status != BoltMigrationStatus.Unconfirmed)
        {
            _active = null;
        }
        var observers = Finished;
        // Each handler is invoked separately, so a throwing observer neither stops the others nor
        // reaches the transport callback.
        if (observers is not null) foreach (var observer in Delegate.EnumerateInvocationList(observers)) { try { observer(transaction.Session, result); } catch (Exception) { } }
    }

    private static Participant? FindParticipant(Transaction transaction, ControlPeer peer)
    {
        if (transaction.Participants is not null) foreach (var participant in transaction.Participants) if (ReferenceEquals(participant.Peer, peer)) return participant;
        return null;
    }

    /// <summary>
    /// Sends one phase receipt after a fresh Check. A result other than Queued fails the
    /// transaction, so a false return always means the caller must stop.
    /// </summary>
    private bool SendReceipt(Transaction transaction, ControlPeer peer, BoltMigrationReceipt receipt)
    {
        if (!Check(transaction))
        {
            return false;
        }
        var send = BoltMigrationTransport.SendReceipt(peer, receipt);
        if (send == BoltMigrationSendResult.Queued) return true;
        Fail(transaction, $"Receipt delivery was {send}; the phase will not be replayed.");
        return false;
    }

    /// <summary>
    /// One frozen cohort member, together with its enrollment masks at capture time, plus
    /// per-transaction delivery state for the server.
    /// </summary>
    private sealed class Participant(ControlPeer peer, EnrollmentSnapshot enrollment)
    {
        internal readonly ControlPeer Peer = peer;
        /// <summary>
        /// Frozen copies of the masks, compared for exact equality in Current.
        /// </summary>
        internal readonly ulong Required = enrollment.RequiredCapabilities;
        internal readonly ulong Offered = enrollment.OfferedCapabilities;
        /// <summary>
        /// Set on the server when a snapshot is queued, or about to be queued, to this peer. It
        /// gates readiness acceptance and Aborted notifications.
        /// </summary>
        internal bool SnapshotSent;
        internal bool Ready;
    }

    /// <summary>
    /// Mutable state of the single active migration, shared by every handler and phase step. Phase
    /// flags only ever move from false to true, except where failure handling explicitly clears
    /// RetirementPossible.
    /// </summary>
    private sealed class Transaction(ControlPeer peer, BoltMigrationPrepareSource request, BoltMigrationRole role)
    {
        internal readonly ControlPeer Peer = peer;
        internal readonly BoltMigrationPrepareSource Request = request;
        internal readonly BoltMigrationRole Role = role;
        internal IBoltMigrationAdapter? Adapter;
        internal BoltMigrationNative? Native;
        internal BoltMigrationSession? Session;
        internal BoltMigrationSnapshot? Snapshot;
        internal BoltMigrationBarrier? Barrier;
        internal Participant[]? Participants;
        internal IReadOnlyList<ServerSession>? ServerSessions;
        /// <summary>
        /// Source readiness that arrived on the server before its snapshot. It is held until
        /// PrepareDestination checks it against the snapshot.
        /// </summary>
        internal BoltMigrationReceipt? EarlyReady;
        internal BoltMigrationReceipt? Retired;
        internal BoltMigrationReceipt? Recreated;
        internal BoltMigrationReceipt? AuthorizedRepair;
        /// <summary>
        /// Marks the point after which local effects may be irreversible. Once it is set, Fail
        /// reports Unconfirmed instead of aborting.
        /// </summary>
        internal bool RetirementPossible;
        internal bool ReadySent;
        internal bool RecreateAttempted;
        internal bool RepairAttempted;
        internal bool RepairSent;
        /// <summary>
        /// Set only by Finish. PendingFailure without Terminal means that failure cleanup was
        /// deferred.
        /// </summary>
        internal bool Terminal;
        internal string? PendingFailure;
        /// <summary>
        /// Construction timestamp used by Expired for the lifetime limit.
        /// </summary>
        internal readonly long Started = Stopwatch.GetTimestamp();
    }
}
