/*
 * Carries one peer's player movement traffic over the control datagram channel once a Bolt player
 * entity has been migrated. Clients send ground or native-mode input and receive server state. The
 * server admits that input, records which input it simulated and replies with state. A static
 * registry keyed by peer id routes incoming datagrams to one bridge per peer, and Tick resends the
 * current packet of a four-kind mode-transition handshake (proposal, approval, ack, receipt).
 * Every entry point is tied to the creating thread, guarded by a busy flag, and revalidates the
 * entity, enrollment and session identity, disposing the bridge as soon as any of them stops
 * matching; sequence numbers, a per-mode input floor and token-bucket credit reject stale,
 * reordered or excess packets.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using Bolt;
using UnityEngine;
using TheForest.Utils;

namespace Dortelio.Sons;

/// <summary>
/// Available-state PlayerNetwork Intent/State adapter for one ControlPeer. It never touches the
/// owner's config/action and does not drive locomotion, camera, physics or endpoint preservation.
/// </summary>
public sealed class PlayerBridge : IDisposable
{
    /// <summary>
    /// Capability bit mask; MatchesCurrent requires both the peer's required and offered capability
    /// sets to contain every bit of it.
    /// </summary>
    const ulong RequiredCapabilities = 98304;
    /// <summary>
    /// A quarter second in Stopwatch ticks. Admitted input older than this is dropped by
    /// ExpireInput and ExpireNativeInput, and a native selection this old is refused at commit.
    /// </summary>
    static readonly long InputLifetime = Stopwatch.Frequency / 4;
    /// <summary>
    /// One bridge per peer id. The first insert subscribes the static datagram and close handlers,
    /// and removing the last bridge unsubscribes them.
    /// </summary>
    static readonly Dictionary<Guid, PlayerBridge> Bridges = new();
    /// <summary>
    /// Migration plan ids that have bound a bridge. Dispose leaves entries here, so a plan cannot
    /// bind again until ResetForStart clears the set.
    /// </summary>
    static readonly HashSet<Guid> UsedMigrations = new();
    /// <summary>
    /// Reusable buffer for Tick, which iterates a copy because validation or sending can dispose a
    /// bridge and remove it from Bridges mid-loop.
    /// </summary>
    static readonly List<PlayerBridge> TickSnapshot = new();
    /// <summary>
    /// Minimum spacing between resends of the current mode-transition packet, also a quarter
    /// second.
    /// </summary>
    static readonly long ModeTransitionRetryInterval = Stopwatch.Frequency / 4;
    /// <summary>
    /// Client record of a queued native input: its sequence and whether the seat was settled, used
    /// to vet server states that acknowledge it.
    /// </summary>
    readonly record struct NativeSentInput(uint Sequence, bool SeatSettled);
    /// <summary>
    /// Thread that registered the first bridge; the static receive, close, tick and reset handlers
    /// ignore calls from any other thread.
    /// </summary>
    static int _ownerThread;
    /// <summary>
    /// Reentrancy guards for TryCreateCore and Tick.
    /// </summary>
    static bool _creating, _ticking;
    /// <summary>
    /// Construction thread; every instance entry point and Dispose compare the calling thread
    /// against it.
    /// </summary>
    readonly int _thread = Environment.CurrentManagedThreadId;
    readonly bool _server;
    readonly Bolt.UniqueId _serializerId;
    /// <summary>
    /// Cached entity, attachment, game object, serializer state, player state and meta.
    /// MatchesCurrent re-reads each from the live entity and compares pointers, and Dispose nulls
    /// them all.
    /// </summary>
    BoltEntity?_entity; Bolt.Entity? _attachment; GameObject? _gameObject; NetworkState? _state; IPlayerState? _playerState;
    /// <summary>
    /// The server keeps the remote player's session binding; the client keeps the local player
    /// root, controller and body captured at construction.
    /// </summary>
    NetworkObj_Meta? _meta; PlayerHandle? _playerBinding; GameObject? _retainedRoot; FirstPersonCharacter? _retainedController;
    Rigidbody? _retainedBody;
    /// <summary>
    /// _busy blocks reentry: each operation sets it for its duration, so a datagram or nested call
    /// arriving meanwhile is ignored or refused.
    /// </summary>
    bool _disposed, _busy;
    IDisposable? _eventRoute;
    readonly BoltMigrationSession _migrationSession;
    bool _gameplayActive;
    /// <summary>
    /// Token-bucket balances refilled at 50 per second by ReserveCredit; sends are capped at 2 and
    /// receives at 4, and each starts full.
    /// </summary>
    double _sendCredit = 2, _receiveCredit = 4;
    long _lastSend, _lastReceive, _inputReceivedAt;
    /// <summary>
    /// _sentSequence and _receivedSequence are shared by ground and native traffic, so every
    /// outgoing or incoming packet must beat all earlier ones of either kind. _takenInputSequence
    /// is the input the server selected, _simulatedInputSequence the last one it committed as
    /// simulated, and _acknowledgedInputSequence the input last reported in a state (server) or
    /// acknowledged by one (client).
    /// </summary>
    uint _sentSequence, _receivedSequence, _takenInputSequence, _simulatedInputSequence, _acknowledgedInputSequence;
    bool _hasInput, _hasState;
    PlayerMotionInput _input;
    PlayerMotionState _receivedState;
    /// <summary>
    /// Sequence at the last mode switch; input, or state about input, at or below it belongs to an
    /// earlier mode and is rejected.
    /// </summary>
    uint _movementInputFloor;
    /// <summary>
    /// Committed movement mode with its transition ordinal; it starts as ground with ordinal 0 and
    /// advances by exactly one per committed transition.
    /// </summary>
    PlayerClientMovement.NativeModeKey _movementModeKey = PlayerClientMovement.NativeModeKey.Ground(0);
    /// <summary>
    /// Server side: the latest admitted native input, the one selected for simulation, and the one
    /// committed as simulated, which SendNativeState checks against.
    /// </summary>
    PlayerClientMovement.NativeInput _nativeInput, _selectedNativeInput, _simulatedNativeInput;
    PlayerClientMovement.NativeState _receivedNativeState;
    long _nativeInputReceivedAt, _selectedNativeInputAt;
    /// <summary>
    /// Ring of the last 128 queued native inputs. Once full, the oldest slot is overwritten, so a
    /// server state acknowledging an older input fails WasNativeInputSent.
    /// </summary>
    readonly NativeSentInput[] _nativeSentInputs = new NativeSentInput[128];
    int _nativeSentCursor;
    /// <summary>
    /// Prepared physical-cart rebind. While the session is set, CanAccessModeTransitions is false,
    /// which freezes the mode handshake and zipline traffic until commit.
    /// </summary>
    BoltMigrationSession? _cartRebindSession;
    CartPlayerMigrationContext? _cartRebindContext;
    PlayerClientMovement.NativeModeKey _cartRebindExpected, _cartRebindReplacement;
    /// <summary>
    /// Handshake state: the pending proposal (RequestSequence 0 means none) and its decision, plus
    /// the last completed request and decision, kept to answer duplicate acknowledgements.
    /// </summary>
    PlayerModeTransitionProposal _modeProposal;
    PlayerModeTransitionApproval _modeApproval, _modeCompletedApproval;
    uint _modeCompletedRequest;
    long _modeNextSend;
    /// <summary>
    /// _modeClientApplied marks that the client applied the decision and now sends Ack;
    /// _modeReceiptPending makes the server send a Receipt on the next tick.
    /// </summary>
    bool _modeClientApplied, _modeReceiptPending;
    /// <summary>
    /// Zipline records use their own fixed 172-byte frame whose first four bytes must equal
    /// ZiplineMagic.
    /// </summary>
    const uint ZiplineMagic = 0x4c5a504d; const int ZiplineRecordLength = 172;
    /// <summary>
    /// The client keeps entry, exit, latest exit-motion and terminal records; the server keeps only
    /// the newest entry request.
    /// </summary>
    PlayerZiplineRecord? _ziplineEntry, _ziplineExit, _ziplineTerminal, _ziplineEntryRequest, _ziplineExitMotion;

    public ControlPeer Peer { get; }
    public BoltMigrationPlan Plan { get; }
    public ulong NetworkId { get; }
    public bool IsServer => _server;
    public bool IsDisposed => _disposed;
    /// <summary>
    /// Gameplay traffic flows only after activation and while the migration session reports
    /// Completed; all send, receive and handshake paths check this.
    /// </summary>
    public bool IsGameplayActive => _gameplayActive && !_disposed &&
        _migrationSession.Status == BoltMigrationStatus.Completed;
    internal event Action? Retired;
    internal string? RetireReason { get; private set; }

    /// <summary>
    /// Captures the entity's attachment, serializer state and meta once, so later validation
    /// compares them with freshly read values. Prepared bridges start inactive. Clients also retain
    /// the local player root, controller and body, so a replaced local player fails validation.
    /// </summary>
    PlayerBridge(ControlPeer peer, BoltMigrationPlan plan, ulong networkId, BoltEntity entity, PlayerHandle playerBinding,
        BoltMigrationSession session, bool prepared)
    {
        Peer = peer;
        Plan = plan;
        NetworkId = networkId;
        // The bridge is the server side exactly when the peer carries a server session.
        _server = peer.ServerSession != null;
        _entity = entity;
        _attachment = entity._entity;
        _gameObject = entity.gameObject;
        _state = _attachment?.Serializer?.TryCast<NetworkState>();
        _playerState = entity.GetState<IPlayerState>();
        _meta = _state?.Meta;
        _serializerId = entity.serializerGuid;
        _playerBinding = playerBinding;
        _migrationSession = session;
        _gameplayActive = !prepared;
        if (!_server)
        {
            _retainedRoot = LocalPlayer.GameObject; _retainedController = LocalPlayer.FpCharacter;
            _retainedBody = LocalPlayer.Rigidbody;
        }
    }

    /// <summary>
    /// Creates an active bridge from a completed migration; TryCreatePrepared creates one that
    /// stays inactive until TryActivateCompleted.
    /// </summary>
    public static bool TryCreate(BoltMigrationSession completedMigrationSession, out PlayerBridge? bridge,
        out string? detail) => TryCreateCore(completedMigrationSession, false, out bridge, out detail);
    internal static bool TryCreatePrepared(BoltMigrationSession session, out PlayerBridge? bridge, out string? detail) =>
        TryCreateCore(session, true, out bridge, out detail);

    static bool TryCreateCore(BoltMigrationSession completedMigrationSession, bool prepared,
        out PlayerBridge? bridge, out string? detail)
    {
        // Early failures return with this default detail. The bridge is built and validated before
        // it is registered, so a failed validation, which disposes it, leaves no entry in Bridges
        // or UsedMigrations.
        bridge = null; detail = "A completed player migration on the game thread is required.";
        if (!PlayerRoles.IsAvailable || _creating || completedMigrationSession == null) return false;
        _creating = true; PlayerBridge? created = null;
        try
        {
            // TryReadPlayerBridgeTarget supplies the entity and overwrites detail; the prepared
            // flag is passed through to it.
            if (!completedMigrationSession.TryReadPlayerBridgeTarget(out var entity, out detail, prepared)) return false;
            var peer = completedMigrationSession.Peer;
            // At most one bridge per peer id.
            if (peer is not { IsCurrent: true } || Bridges.ContainsKey(peer.PeerId))
            { detail = "The peer is unavailable or already has a player bridge."; return false; }
            var plan = completedMigrationSession.Snapshot.Plan;
            var networkId = completedMigrationSession.NewNetworkId;
            // Rejects a plan for another prefab, a zero network id, an id unchanged from the
            // pre-migration one, and any plan id already used.
            if (!plan.IsValid || plan.PrefabId != BoltPrefabs.PlayerNetwork.Value || networkId == 0 ||
                networkId == plan.OldNetworkId || UsedMigrations.Contains(plan.Id)) return false;
            PlayerHandle? binding = null;
            // On the server, the captured player binding must belong to this peer's exact session
            // object.
            if (peer.ServerSession != null && (!ServerWorld.TryCapturePlayerBinding(peer.ServerSession,
                out binding, out _) || binding.PlayerSession != peer.ServerSession))
            { detail = "The destination must be mapped to the exact remote player's session."; return false; }
            created = new(peer, plan, networkId, entity, binding!, completedMigrationSession, prepared);
            // ValidateCurrent disposes the new bridge when it fails, so no further cleanup is
            // needed on this path.
            if (!created.ValidateCurrent())
            { detail = "The player attachment, control role or enrolled capabilities are not current."; return false; }
            // Active bridges bind the late-event router now when it is selected; prepared bridges
            // bind it during activation.
            if (!prepared && PlayerEventRouting.IsSelected && !PlayerEventRouting.TryBind(created,
                completedMigrationSession, out created._eventRoute, out detail)) return false;
            // The first registered bridge fixes the owner thread and subscribes the shared
            // handlers.
            if (Bridges.Count == 0)
            {
                _ownerThread = Environment.CurrentManagedThreadId;
                Datagrams.Received += OnReceived; ControlTransport.Closed += OnClosed;
            }
            UsedMigrations.Add(plan.Id); Bridges.Add(peer.PeerId, created); bridge = created;
            detail = "Player intent/state transport bound; locomotion and preservation remain adapter responsibilities.";
            return true;
        }
        catch (Exception ex) { created?.Dispose(); detail = $"Player bridge binding failed ({ex.GetType().Name})."; return false; }
        finally { _creating = false; }
    }

    /// <summary>Activates gameplay traffic once the completed migration's endpoint is current.</summary>
    internal bool TryActivateCompleted(out string detail)
    {
        // Activation re-reads the migration target as completed and requires the same native
        // entity this bridge captured, so a replaced entity cannot be activated.
        detail = "Gameplay activation requires the exact completed migration and current endpoint.";
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy ||
            !_migrationSession.TryReadPlayerBridgeTarget(out var entity, out detail, false) ||
            entity.Pointer != _entity!.Pointer || !ValidateCurrent()) return false;
        // Already active: succeed without rebinding the router.
        if (IsGameplayActive) return true;
        if (!PlayerEventRouting.IsSelected)
        { detail = "Gameplay activation requires the qualified late-event identity router."; return false; }
        // The router binding is stored in _eventRoute and released by Dispose.
        if (!PlayerEventRouting.TryBind(this, _migrationSession, out _eventRoute, out detail)) return false;
        _gameplayActive = true; detail = "Completed player endpoint activated; prepared traffic never drove gameplay."; return true;
    }

    /// <summary>Client intent. A non-idempotent credit reservation is held through the send call.</summary>
    public DatagramSendResult SendInput(PlayerMotionInput input)
    {
        // Wrong-thread calls get a distinct result and touch no state.
        if (Environment.CurrentManagedThreadId != _thread) return DatagramSendResult.WrongThread;
        if (_disposed || _busy || !IsGameplayActive) return DatagramSendResult.Unavailable;
        // _busy is held across validation and the send; finally clears it even when Send disposes
        // the bridge.
        _busy = true;
        try
        {
            if (!ValidateCurrent()) return DatagramSendResult.PeerUnavailable;
            // Client-only: the input must match the current ground mode and floor, carry this
            // plan's migration, generation and network id, and exceed every earlier sent sequence.
            if (_server || !MatchesGroundInput(input) || !Matches(input.MigrationId, input.Generation,
                input.NetworkId) || input.Sequence <= _sentSequence) return DatagramSendResult.InvalidPayload;
            var now = Stopwatch.GetTimestamp();
            Span<byte> packet = stackalloc byte[PlayerBridgeProtocol.InputLength];
            if (!PlayerBridgeProtocol.TryWriteInput(input, packet, out var written))
                return DatagramSendResult.InvalidPayload;
            // Credit is reserved only after serialization succeeds; an empty bucket reports
            // WindowFull without sending.
            if (!ReserveCredit(now, ref _lastSend, ref _sendCredit, 2))
                return DatagramSendResult.WindowFull;
            var result = Send(packet[..written]);
            // Any result other than WindowFull advances _sentSequence, so the same sequence cannot
            // be sent again even if the datagram layer failed.
            if (result != DatagramSendResult.WindowFull) _sentSequence = input.Sequence;
            return result;
        }
        catch (Exception ex) { Retire(ex); return DatagramSendResult.Failed; }
        finally { _busy = false; }
    }

    /// <summary>Server afterpath snapshot of locally simulated availability/presence/pose.</summary>
    public DatagramSendResult SendState(PlayerMotionState state)
    {
        if (Environment.CurrentManagedThreadId != _thread) return DatagramSendResult.WrongThread;
        if (_disposed || _busy || !IsGameplayActive) return DatagramSendResult.Unavailable;
        _busy = true;
        try
        {
            if (!ValidateCurrent()) return DatagramSendResult.PeerUnavailable;
            // Server-only. The state must report exactly the last committed simulated input, newer
            // than the previously reported one, so each simulated step yields at most one state.
            if (!_server || !MatchesGroundState(state) || !Matches(state.MigrationId, state.Generation,
                state.NetworkId) || state.Sequence <= _sentSequence || state.InputSequence != _simulatedInputSequence ||
                state.InputSequence <= _acknowledgedInputSequence) return DatagramSendResult.InvalidPayload;
            var now = Stopwatch.GetTimestamp();
            Span<byte> packet = stackalloc byte[PlayerBridgeProtocol.StateLength];
            if (!PlayerBridgeProtocol.TryWriteState(state, packet, out var written))
                return DatagramSendResult.InvalidPayload;
            if (!ReserveCredit(now, ref _lastSend, ref _sendCredit, 2))
                return DatagramSendResult.WindowFull;
            var result = Send(packet[..written]);
            if (result != DatagramSendResult.WindowFull)
            {
                // Recording the reported input means the next state must follow a newer
                // simulation.
                _sentSequence = state.Sequence;
                _acknowledgedInputSequence = state.InputSequence;
            }
            return result;
        }
        catch (Exception ex) { Retire(ex); return DatagramSendResult.Failed; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Terminal datagram results (peer unavailable, not enrolled, failed) dispose the bridge before
    /// returning, so later calls report Unavailable.
    /// </summary>
    DatagramSendResult Send(ReadOnlySpan<byte> payload)
    {
        var result = Datagrams.Send(Peer, payload);
        if (result is DatagramSendResult.PeerUnavailable or DatagramSendResult.NotEnrolled or DatagramSendResult.Failed)
            Dispose();
        return result;
    }

    /// <summary>Server ground simulation consumes the newest admitted input at most once.</summary>
    public bool TryTakeInput(out PlayerMotionInput input)
    {
        // Server ground path: expires stale input, then hands out the admitted input once by
        // clearing _hasInput. _input itself is kept, so peek and read calls still see it until it
        // expires or is replaced.
        input = default;
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy) return false;
        _busy = true;
        try
        {
            if (!IsGroundMovementMode || !ValidateCurrent() || !_server) return false;
            ExpireInput(Stopwatch.GetTimestamp());
            if (!_hasInput) return false;
            // Taking also marks the input as selected, which TryCommitSimulatedInput requires.
            input = _input; _takenInputSequence = input.Sequence; _hasInput = false; return true;
        }
        finally { _busy = false; }
    }

    /// <summary>Reads the newest committed ground input without consuming it or exposing action intent.</summary>
    public bool TryReadCurrentInput(out PlayerMotionInput input) => TryReadInput(true, out input);
    /// <summary>
    /// Peek reads the same input without selecting it; TryReadCurrentInput records it as the input
    /// to simulate.
    /// </summary>
    public bool TryPeekCurrentInput(out PlayerMotionInput input) => TryReadInput(false, out input);
    /// <summary>
    /// Succeeds only when the current input is the one last selected or taken, e.g.
    /// TryReadCurrentInput picked sequence 12 and nothing newer has arrived.
    /// </summary>
    internal bool TryPeekSelectedInput(out PlayerMotionInput input)
    {
        if (TryPeekCurrentInput(out input) && input.Sequence == _takenInputSequence) return true;
        input = default; return false;
    }
    /// <summary>
    /// Unlike TryTakeInput it tests _input.Sequence rather than _hasInput, so an already taken
    /// input stays readable until expiry or a mode change.
    /// </summary>
    bool TryReadInput(bool selectForSimulation, out PlayerMotionInput input)
    {
        input = default;
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy) return false;
        _busy = true;
        try
        {
            if (!IsGroundMovementMode || !ValidateCurrent() || !_server) return false;
            ExpireInput(Stopwatch.GetTimestamp());
            if (_input.Sequence == 0) return false; input = _input;
            if (selectForSimulation) _takenInputSequence = input.Sequence;
            return true;
        }
        finally { _busy = false; }
    }

    /// <summary>Marks the selected ground input as simulated.</summary>
    public bool TryCommitSimulatedInput(uint inputSequence)
    {
        // Accepts only the selected sequence, once: with taken 12 and simulated 11, committing 12
        // succeeds; a second commit of 12 fails because it no longer exceeds
        // _simulatedInputSequence.
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy) return false;
        _busy = true;
        try
        {
            if (!IsGroundMovementMode || !ValidateCurrent() || !_server || inputSequence == 0 ||
                inputSequence != _takenInputSequence || inputSequence <= _simulatedInputSequence) return false;
            _simulatedInputSequence = inputSequence;
            return true;
        }
        finally { _busy = false; }
    }

    /// <summary>Client receives only a validated server-native output for availability and reconciliation.</summary>
    public bool TryTakeState(out PlayerMotionState state)
    {
        // Client ground path: returns the buffered server state once and clears it; a newer
        // datagram overwrites a state not yet taken.
        state = default;
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy) return false;
        _busy = true;
        try
        {
            if (!IsGroundMovementMode || !ValidateCurrent() || _server || !_hasState) return false;
            state = _receivedState; _receivedState = default; _hasState = false; return true;
        }
        finally { _busy = false; }
    }

    /// <summary>Datagram.Payload is not retained by the bridge.</summary>
    static void OnReceived(Datagram datagram)
    {
        // Routes by peer id and then requires the registered bridge's peer to be the same object,
        // so a different peer object with the same id is ignored.
        if (Environment.CurrentManagedThreadId != _ownerThread || datagram?.Peer == null ||
            !Bridges.TryGetValue(datagram.Peer.PeerId, out var bridge) || !ReferenceEquals(bridge.Peer, datagram.Peer)) return;
        bridge.Receive(datagram.Payload.Span);
    }

    /// <summary>
    /// Dispatch order is mode-transition packets, then zipline and native-mode packets, then ground
    /// packets. An earlier parser claims a packet once its envelope matches, even if it then drops
    /// it, so a later parser never reinterprets it.
    /// </summary>
    void Receive(ReadOnlySpan<byte> bytes)
    {
        if (_disposed || _busy || !IsGameplayActive) return;
        if (TryReceiveModeTransition(bytes)) return;
        if (TryReceiveNativeModes(bytes)) return;
        if (!IsGroundMovementMode) return;
        // Ground packets: the server accepts only 80-byte packets and the client only 96-byte
        // ones, each with the protocol envelope.
        if (bytes.Length != (_server ? 80 : 96) || !PlayerBridgeProtocol.MatchesEnvelope(bytes)) return;
        // The timestamp is taken before validation so expiry and credit use the arrival time.
        var now = Stopwatch.GetTimestamp();
        _busy = true;
        try
        {
            if (!ValidateCurrent()) return;
            if (_server)
            {
                // Drops the previous input once it has aged past InputLifetime, even if the new
                // packet is then rejected.
                ExpireInput(now);
                // Server admission: current ground mode above the floor, this migration's
                // identity, a sequence above every received one, and available receive credit.
                // Failures drop the packet without a reply.
                if (!PlayerBridgeProtocol.TryReadInput(bytes, out var input) || !MatchesGroundInput(input) ||
                    !Matches(input.MigrationId, input.Generation,
                    input.NetworkId) || input.Sequence <= _receivedSequence ||
                    !ReserveCredit(now, ref _lastReceive, ref _receiveCredit, 4)) return;
                _receivedSequence = input.Sequence; _input = input; _inputReceivedAt = now; _hasInput = true;
            }
            else
            {
                // Client admission also bounds the acknowledged input: it may not name an input
                // never sent nor one older than the last acknowledged. With sent 20 and
                // acknowledged 15, states for inputs 15 through 20 pass.
                if (!PlayerBridgeProtocol.TryReadState(bytes, out var state) || !MatchesGroundState(state) ||
                    !Matches(state.MigrationId, state.Generation,
                    state.NetworkId) || state.Sequence <= _receivedSequence ||
                    state.InputSequence > _sentSequence || state.InputSequence < _acknowledgedInputSequence ||
                    !ReserveCredit(now, ref _lastReceive, ref _receiveCredit, 4)) return;
                _receivedSequence = state.Sequence; _acknowledgedInputSequence = state.InputSequence;
                _receivedState = state; _hasState = true;
            }
        }
        catch (Exception ex) { Retire(ex); return; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Clearing the struct sets Sequence to 0, which the read paths treat as no input.
    /// </summary>
    void ExpireInput(long now)
    {
        if (_input.Sequence == 0 || unchecked(now - _inputReceivedAt) < InputLifetime) return;
        _input = default; _hasInput = false;
    }

    /// <summary>
    /// Token bucket refilled at 50 credits per second of Stopwatch time, capped at capacity,
    /// spending one per accepted packet. With capacity 2, credit 0.3 plus 10 ms gives 0.8 and the
    /// packet is refused; 20 ms gives 1.3, so it passes and leaves 0.3. The first call (last is 0)
    /// and a backwards clock add nothing, and last moves to now even on refusal.
    /// </summary>
    static bool ReserveCredit(long now, ref long last, ref double credit, double capacity)
    {
        if (last != 0 && unchecked(now - last) >= 0)
            credit = Math.Min(capacity, credit + (now - last) * (50.0 / Stopwatch.Frequency));
        last = now;
        if (credit < 1) return false;
        credit--;
        return true;
    }

    /// <summary>
    /// Every packet's identity must name this plan's migration id and generation and the bridge's
    /// post-migration network id.
    /// </summary>
    bool Matches(Guid migrationId, ulong generation, ulong networkId) => migrationId == Plan.Id &&
        generation == Plan.Generation && networkId == NetworkId;

    /// <summary>Current exact entity after transient id changes; callers must not cache it.</summary>
    internal bool TryReadCurrentTarget(out BoltEntity entity)
    {
        entity = null!;
        if (!ValidateCurrent()) return false;
        entity = _entity!;
        return true;
    }

    /// <summary>
    /// Called at the start of most operations. A mismatch disposes the bridge and an exception
    /// retires it, so even a read-only query can end the bridge and raise Retired.
    /// </summary>
    bool ValidateCurrent()
    {
        if (_disposed || Environment.CurrentManagedThreadId != _thread) return false;
        // _disposed is rechecked because MatchesCurrent calls into other code that may dispose
        // this bridge.
        try { if (MatchesCurrent() && !_disposed) return true; }
        catch (Exception ex) { Retire(ex); return false; }
        Dispose(); return false;
    }

    /// <summary>
    /// Keeps only the first failure as RetireReason and logs it; disposal happens on every call.
    /// </summary>
    void Retire(Exception error)
    {
        if (!_disposed && RetireReason == null)
        {
            RetireReason = $"{error.GetType().Name}: {error.Message}";
            Loader.RuntimeEntryPoint.LogSource?.LogWarning($"Player bridge {Plan.Id} retired after an unexpected failure ({RetireReason}).");
        }
        Dispose();
    }

    /// <summary>
    /// Checks in three stages. First the migration lifetime, peer, enrollment and capability masks.
    /// Then the Bolt role and every cached wrapper against freshly read pointers, network id,
    /// prefab, ownership, serializer and state type. Finally side-specific control: the client must
    /// still be the local player with control through the server connection, and the server must be
    /// the controlling connection with a live migrated binding for this session.
    /// </summary>
    bool MatchesCurrent()
    {
        // Both the enrollment's required and offered capability sets must include all bits of
        // RequiredCapabilities.
        if (!_migrationSession.PlayerBridgeLifetimeCurrent || !PlayerRoles.IsAvailable || !Peer.IsCurrent ||
            ClientEnrollment.TryRead(Peer, out var whisper) != EnrollmentReadStatus.Success || whisper == null ||
            !ReferenceEquals(whisper.Peer, Peer) || whisper.State != EnrollmentState.Enrolled ||
            (whisper.RequiredCapabilities & RequiredCapabilities) != RequiredCapabilities ||
            (whisper.OfferedCapabilities & RequiredCapabilities) != RequiredCapabilities ||
            !ClientEnrollment.AllowsGameTraffic(Peer)) return false;
        var source = ControlTransport.Resolve(Peer);
        // The role must match the side: server bridges need a running Bolt server, and client
        // bridges a client that is not also the server.
        if (source is null || source.WasCollected || !BoltNetwork.isRunning ||
            (_server ? !BoltNetwork.isServer : !BoltNetwork.isClient || BoltNetwork.isServer) ||
            _entity == null || _entity.WasCollected || !_entity || !_entity.isAttached ||
            _attachment is null || _attachment.WasCollected || !_attachment.IsAttached ||
            _entity._entity?.Pointer != _attachment.Pointer || _attachment.UnityObject?.Pointer != _entity.Pointer ||
            _gameObject == null || _gameObject.WasCollected || !_gameObject ||
            _entity.gameObject?.Pointer != _gameObject.Pointer || _entity.networkId.PackedValue != NetworkId ||
            _attachment.NetworkId.PackedValue != NetworkId ||
            _entity.prefabId != BoltPrefabs.PlayerNetwork || _attachment.PrefabId.Value != Plan.PrefabId ||
            _entity.isOwner != _server || _attachment.IsOwner != _server || _state is null || _state.WasCollected ||
            _attachment.Serializer?.Pointer != _state.Pointer || _state.Entity?.Pointer != _attachment.Pointer ||
            _playerState is null || _playerState.WasCollected ||
            _playerState.Pointer != _state.Pointer || _entity.GetState<IPlayerState>()?.Pointer != _playerState.Pointer ||
            _meta is null || _meta.WasCollected || _state.Meta?.Pointer != _meta.Pointer ||
            _meta.TypeId.Value != Plan.StateTypeId || _entity.serializerGuid != _serializerId)
            return false;
        // Client: the retained root, controller and rigidbody must still be the live local player
        // objects, and entity and attachment must take their source from the server connection.
        if (!_server)
            return _retainedRoot != null && !_retainedRoot.WasCollected && _retainedRoot &&
                _retainedController != null && !_retainedController.WasCollected && _retainedController &&
                _retainedBody != null && !_retainedBody.WasCollected && _retainedBody &&
                LocalPlayer.GameObject?.Pointer == _retainedRoot.Pointer &&
                LocalPlayer.FpCharacter?.Pointer == _retainedController.Pointer &&
                LocalPlayer.Rigidbody?.Pointer == _retainedBody.Pointer &&
                _retainedController._rigidbody?.Pointer == _retainedBody.Pointer &&
                LocalPlayer.Entity?.Pointer == _entity.Pointer && LocalPlayer.State?.Pointer == _playerState.Pointer &&
                _entity.hasControl && BoltNetwork.server?.Pointer == source.Pointer &&
                _entity.source?.Pointer == source.Pointer && _attachment.Source?.Pointer == source.Pointer;
        // Server: the entity has no source because it is owned here, and its controller is this
        // peer's connection, matched by pointer and connection id.
        var controller = _entity.controller;
        return Peer.ServerSession!.IsCurrent && _entity.source is null && _attachment.Source is null &&
            controller is not null && !controller.WasCollected && controller.Pointer == source.Pointer &&
            controller.ConnectionId == Peer.ConnectionId && _attachment.Controller?.Pointer == source.Pointer &&
            _playerBinding is not null && !_playerBinding.IsRetired && !_playerBinding.IsLocalPlayer &&
            _playerBinding.PlayerSession == Peer.ServerSession &&
            _playerBinding.Player?.Pointer == _entity.Pointer && _playerBinding.Attachment?.Pointer == _attachment.Pointer &&
            _playerBinding.NetworkId == NetworkId && ServerWorld.IsCurrentMigratedPlayerBinding(_playerBinding, Peer);
    }

    static void OnClosed(ControlPeer peer) => RetirePeer(peer);
    /// <summary>
    /// Disposes the bridge for this exact peer object, and only on the owner thread.
    /// </summary>
    internal static void RetirePeer(ControlPeer? peer)
    {
        if (Environment.CurrentManagedThreadId == _ownerThread && peer != null &&
            Bridges.TryGetValue(peer.PeerId, out var bridge) && ReferenceEquals(bridge.Peer, peer)) bridge.Dispose();
    }

    /// <summary>
    /// Revalidates every bridge on the owner thread, then lets each surviving bridge resend its
    /// current handshake packet; the snapshot is needed because either step may dispose bridges.
    /// </summary>
    internal static void Tick()
    {
        if (_ticking || Bridges.Count == 0 || Environment.CurrentManagedThreadId != _ownerThread) return;
        _ticking = true;
        try
        {
            TickSnapshot.AddRange(Bridges.Values);
            foreach (var bridge in TickSnapshot)
                if (bridge.ValidateCurrent()) bridge.TickModeTransitions();
        }
        finally { TickSnapshot.Clear(); _ticking = false; }
    }

    /// <summary>
    /// Idempotent, but it must run on the bridge's thread. It marks the bridge disposed, clears
    /// handshake and native-mode state, releases the event route, and then runs each Retired
    /// handler once. Only the first handler failure is logged, and it does not stop the rest.
    /// References are then cleared, and the registry entry is removed only if it is still this
    /// instance.
    /// </summary>
    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Dispose the player bridge on its game thread.");
        if (_disposed) return;
        _disposed = true; _gameplayActive = false;
        DisposeModeTransitions();
        DisposeNativeModes();
        _eventRoute?.Dispose(); _eventRoute = null;
        // Detaching the event first means a handler that calls Dispose again finds _disposed set
        // and nothing left to invoke.
        var retired = Retired; Retired = null;
        bool reported = false;
        if (retired != null)
            foreach (var handler in retired.GetInvocationList())
            {
                try { ((Action)handler)(); }
                catch (Exception ex)
                {
                    if (reported) continue;
                    reported = true;
                    Loader.RuntimeEntryPoint.LogSource?.LogWarning($"Player bridge {Plan.Id} retirement handler failed ({ex.GetType().Name}: {ex.Message}).");
                }
            }
        _input = default; _receivedState = default; _hasInput = _hasState = false;
        _entity = null; _attachment = null; _gameObject = null; _state = null; _playerState = null; _meta = null;
        _playerBinding = null; _retainedRoot = null; _retainedController = null; _retainedBody = null;
        if (Bridges.TryGetValue(Peer.PeerId, out var removed) && ReferenceEquals(removed, this)) Bridges.Remove(Peer.PeerId);
        // Unsubscribing when the last bridge leaves lets the next created bridge resubscribe and
        // fix the owner thread again.
        if (Bridges.Count == 0) { Datagrams.Received -= OnReceived; ControlTransport.Closed -= OnClosed; }
    }

    /// <summary>
    /// Disposes every bridge from a copy, since Dispose edits Bridges, then forgets used plan ids
    /// so migrations can bind again.
    /// </summary>
    internal static void ResetForStart()
    {
        if (Environment.CurrentManagedThreadId != _ownerThread) return;
        foreach (var bridge in new List<PlayerBridge>(Bridges.Values)) bridge.Dispose();
        UsedMigrations.Clear();
    }

    internal bool TryPrepareCartMigrationRebind(BoltMigrationSession session, CartPlayerMigrationContext context,
        PlayerClientMovement.NativeModeKey expected, out PlayerClientMovement.NativeModeKey replacement,
        out string detail)
    {
        // Requires the expected key to be current, the boundary drained, and the session to
        // authorize the rebind, which yields the replacement key. The first success stores all
        // four values, and a repeat must match them exactly. While they are stored,
        // CanAccessModeTransitions freezes mode transitions.
        replacement = default;
        detail = "The exact held cart mode must be drained before preparing a physical-cart rebind.";
        if (session == null || expected != _movementModeKey || !CartMigrationBoundaryDrained ||
            !session.TryAuthorizeCartPlayerRebind(this, context, expected, out replacement, out detail))
            return false;
        // Once prepared, only an exact resend of the same rebind succeeds.
        if (_cartRebindSession != null)
            return ReferenceEquals(_cartRebindSession, session) && ReferenceEquals(_cartRebindContext, context) &&
                _cartRebindExpected == expected && _cartRebindReplacement == replacement;
        _cartRebindSession = session; _cartRebindContext = context;
        _cartRebindExpected = expected; _cartRebindReplacement = replacement;
        return true;
    }

    internal bool TryCommitCartMigrationRebind(BoltMigrationSession session, CartPlayerMigrationContext context,
        PlayerClientMovement.NativeModeKey expected, out PlayerClientMovement.NativeModeKey replacement,
        out string detail)
    {
        // Commit repeats the authorization and requires the same session, context, expected key
        // and replacement as the prepared call, with the key still current, before switching mode
        // and clearing the prepared rebind.
        replacement = default;
        detail = "Commit requires the prepared exact session and its still-current repaired authorization.";
        if (session == null || !ReferenceEquals(_cartRebindSession, session) ||
            !ReferenceEquals(_cartRebindContext, context) || expected != _cartRebindExpected ||
            !CartMigrationBoundaryDrained || !session.TryAuthorizeCartPlayerRebind(this, context,
            expected, out replacement, out detail) || replacement != _cartRebindReplacement ||
            _movementModeKey != expected) return false;
        // SelectMovementMode moves the input floor and clears the inboxes, but leaves the send,
        // receive and acknowledgement sequences as they are.
        SelectMovementMode(replacement);
        _cartRebindSession = null;
        _cartRebindContext = null;
        _cartRebindReplacement = _cartRebindExpected = default;
        detail = "Physical cart anchor committed without changing player identity or resetting input/ACK sequences.";
        return true;
    }

    public bool TryCommitMovementMode(PlayerClientMovement.NativeModeKey expected,
        PlayerClientMovement.NativeModeKey committed, out string detail)
    {
        // Single entry for both sides: the server approves the pending proposal, and the client
        // applies an approval it has already received. Both require the arguments to equal the
        // pending proposal's keys, and a received rejection is not applied here.
        detail = "The exact pending proposal or authenticated approval is required; direct mode selection is not allowed.";
        if (!CanAccessModeTransitions() || !HasPendingMovementTransition ||
            _modeProposal.Expected != expected || _modeProposal.Requested != committed) return false;
        if (!_server)
            return _modeApproval.Decision == PlayerModeTransitionDecision.Approved &&
                TryCommitMovementTransition(_modeApproval, out detail);
        return TryApproveMovementTransition(_modeProposal, out _, out detail);
    }

    bool TrySelectCommittedMovementMode(PlayerClientMovement.NativeModeKey expected,
        PlayerClientMovement.NativeModeKey committed, out string detail)
    {
        // A valid step advances the ordinal by exactly one and crosses the ground boundary.
        // Ground(3) to a non-ground mode with ordinal 4 passes; Ground(3) to Ground(4), or a
        // non-ground to non-ground step, fails. uint.MaxValue is refused because the next ordinal
        // would wrap.
        detail = "The exact next movement key and completed native authority handoff are required.";
        if (expected != _movementModeKey || !PlayerBridgeProtocol.IsValidMovementModeKey(committed) ||
            expected.TransitionSequence == uint.MaxValue || committed.TransitionSequence !=
            expected.TransitionSequence + 1 || (expected.Mode == PlayerClientMovement.NativeMode.Ground) ==
            (committed.Mode == PlayerClientMovement.NativeMode.Ground)) return false;
        // The server may not switch while a selected input is unsimulated: the taken ground input
        // in ground mode, otherwise the selected native input.
        if (_server && (expected.Mode == PlayerClientMovement.NativeMode.Ground ?
            _takenInputSequence > _simulatedInputSequence : _selectedNativeInput.Input.Sequence > _simulatedInputSequence))
        { detail = "The selected authoritative physics step must finish before changing movement mode."; return false; }
        SelectMovementMode(committed);
        detail = "Committed movement key selected; original action binding and server simulation remain required.";
        return true;
    }

    void SelectMovementMode(PlayerClientMovement.NativeModeKey committed)
    {
        // The floor becomes the last received (server) or sent (client) sequence, so an in-flight
        // packet from the old mode, at or below it, is rejected. Buffers and the selection are
        // cleared; _simulatedInputSequence is kept, so later commits must still exceed it.
        _movementInputFloor = _server ? _receivedSequence : _sentSequence;
        _movementModeKey = committed; ClearNativeMovementInboxes();
        _input = default; _receivedState = default; _hasInput = _hasState = false;
        _takenInputSequence = 0;
    }

    /// <summary>
    /// Runs full validation, so it can dispose the bridge.
    /// </summary>
    public bool IsCommittedMovementMode(PlayerClientMovement.NativeModeKey key) =>
        Environment.CurrentManagedThreadId == _thread && !_disposed && !_busy && IsGameplayActive && ValidateCurrent() &&
        key == _movementModeKey;
    internal bool IsGroundMovementMode => IsGameplayActive &&
        _movementModeKey.Mode == PlayerClientMovement.NativeMode.Ground;
    /// <summary>
    /// Clients always report 0.
    /// </summary>
    public uint LastSentStateSequence => _server ? _sentSequence : 0;
    /// <summary>
    /// Ground packets must carry the current transition ordinal and an input sequence above the
    /// mode floor. States are judged by the input they acknowledge, not by their own sequence.
    /// </summary>
    bool MatchesGroundInput(PlayerMotionInput input) =>
        IsGroundMovementMode && input.MovementTransitionSequence == _movementModeKey.TransitionSequence &&
        input.Sequence > _movementInputFloor;
    bool MatchesGroundState(PlayerMotionState state) =>
        IsGroundMovementMode && state.MovementTransitionSequence == _movementModeKey.TransitionSequence &&
        state.InputSequence > _movementInputFloor;

    /// <summary>Client native movement intent for the current mode.</summary>
    public DatagramSendResult SendNativeInput(PlayerClientMovement.NativeInput input)
    {
        if (Environment.CurrentManagedThreadId != _thread) return DatagramSendResult.WrongThread;
        if (_disposed || _busy || !IsGameplayActive) return DatagramSendResult.Unavailable;
        _busy = true;
        try
        {
            if (!ValidateCurrent()) return DatagramSendResult.PeerUnavailable;
            var motion = input.Input;
            // Client native input must carry the exact current key and exceed both the shared sent
            // sequence and the mode floor.
            if (_server || input.Key != _movementModeKey || !Matches(motion.MigrationId,
                motion.Generation, motion.NetworkId) || motion.Sequence <= _sentSequence ||
                motion.Sequence <= _movementInputFloor) return DatagramSendResult.InvalidPayload;
            Span<byte> packet = stackalloc byte[PlayerBridgeProtocol.NativeInputLength];
            if (!PlayerBridgeProtocol.TryWriteNativeInput(input, packet, out var written))
                return DatagramSendResult.InvalidPayload;
            if (!ReserveCredit(Stopwatch.GetTimestamp(), ref _lastSend, ref _sendCredit, 2))
                return DatagramSendResult.WindowFull;
            var result = Send(packet[..written]);
            if (result != DatagramSendResult.WindowFull) _sentSequence = motion.Sequence;
            // Only queued sends enter the ring, so a server state acknowledging an input whose
            // send was not queued fails WasNativeInputSent.
            if (result == DatagramSendResult.Queued)
            {
                _nativeSentInputs[_nativeSentCursor] = new(motion.Sequence, input.SeatSettled);
                _nativeSentCursor = (_nativeSentCursor + 1) % _nativeSentInputs.Length;
            }
            return result;
        }
        catch (Exception ex) { Retire(ex); return DatagramSendResult.Failed; }
        finally { _busy = false; }
    }

    /// <summary>Server native simulation output; cart states require a settled seat.</summary>
    public DatagramSendResult SendNativeState(PlayerClientMovement.NativeState state)
    {
        if (Environment.CurrentManagedThreadId != _thread) return DatagramSendResult.WrongThread;
        if (_disposed || _busy || !IsGameplayActive) return DatagramSendResult.Unavailable;
        _busy = true;
        try
        {
            if (!ValidateCurrent()) return DatagramSendResult.PeerUnavailable;
            var motion = state.Motion;
            // The state must answer exactly the committed simulated native input for the current
            // key and be newer than the last acknowledged input; cart-mode states also require
            // that input to have reported a settled seat.
            if (!_server || state.Key != _movementModeKey || _simulatedNativeInput.Key != state.Key || !Matches(motion.MigrationId,
                motion.Generation, motion.NetworkId) || motion.Sequence <= _sentSequence ||
                motion.InputSequence <= _movementInputFloor ||
                motion.InputSequence != _simulatedNativeInput.Input.Sequence ||
                motion.InputSequence != _simulatedInputSequence || motion.InputSequence <= _acknowledgedInputSequence ||
                (PlayerBridgeProtocol.IsCartMode(state.Key.Mode) && !_simulatedNativeInput.SeatSettled))
                return DatagramSendResult.InvalidPayload;
            Span<byte> packet = stackalloc byte[PlayerBridgeProtocol.NativeStateLength];
            if (!PlayerBridgeProtocol.TryWriteNativeState(state, packet, out var written))
                return DatagramSendResult.InvalidPayload;
            if (!ReserveCredit(Stopwatch.GetTimestamp(), ref _lastSend, ref _sendCredit, 2))
                return DatagramSendResult.WindowFull;
            var result = Send(packet[..written]);
            if (result != DatagramSendResult.WindowFull)
            {
                _sentSequence = motion.Sequence;
                _acknowledgedInputSequence = motion.InputSequence;
            }
            return result;
        }
        catch (Exception ex) { Retire(ex); return DatagramSendResult.Failed; }
        finally { _busy = false; }
    }

    public bool TryPeekCurrentNativeInput(out PlayerClientMovement.NativeInput input) =>
        TryReadNativeInput(false, out input);
    public bool TryReadCurrentNativeInput(out PlayerClientMovement.NativeInput input) =>
        TryReadNativeInput(true, out input);

    /// <summary>
    /// Returns the latest native input for the current key after expiry. Selecting it also records
    /// its arrival time, which TryCommitSimulatedNativeInput uses to refuse input older than
    /// InputLifetime.
    /// </summary>
    bool TryReadNativeInput(bool selectForSimulation, out PlayerClientMovement.NativeInput input)
    {
        input = default;
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy || !IsGameplayActive) return false;
        _busy = true;
        try
        {
            if (!ValidateCurrent() || !_server) return false;
            ExpireNativeInput(Stopwatch.GetTimestamp());
            if (_nativeInput.Input.Sequence == 0 || _nativeInput.Key != _movementModeKey) return false;
            input = _nativeInput;
            if (selectForSimulation) { _selectedNativeInput = input; _selectedNativeInputAt = _nativeInputReceivedAt; }
            return true;
        }
        finally { _busy = false; }
    }

    public bool TryCommitSimulatedNativeInput(PlayerClientMovement.NativeModeKey key, uint inputSequence)
    {
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy || !IsGameplayActive) return false;
        _busy = true;
        try
        {
            // Commits the selected native input once: key and sequence must match the selection
            // and exceed the last simulated sequence and the mode floor, and the selection must be
            // younger than a quarter second. For example, a selection at sequence 40 that arrived
            // 0.3 s ago cannot be committed.
            if (!ValidateCurrent() || !_server || key != _movementModeKey || key != _selectedNativeInput.Key ||
                inputSequence == 0 || inputSequence != _selectedNativeInput.Input.Sequence ||
                inputSequence <= _simulatedInputSequence || inputSequence <= _movementInputFloor ||
                Stopwatch.GetTimestamp() - _selectedNativeInputAt >= InputLifetime) return false;
            _simulatedInputSequence = inputSequence;
            // Stored so SendNativeState can check its key and seat flag.
            _simulatedNativeInput = _selectedNativeInput;
            return true;
        }
        finally { _busy = false; }
    }

    public bool TryTakeNativeState(out PlayerClientMovement.NativeState state)
    {
        state = default;
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy || !IsGameplayActive) return false;
        _busy = true;
        try
        {
            // Client: hands out the buffered native state once, only while its key still equals
            // the committed key.
            if (!ValidateCurrent() || _server || _receivedNativeState.Motion.Sequence == 0 ||
                _receivedNativeState.Key != _movementModeKey) return false;
            state = _receivedNativeState; _receivedNativeState = default; return true;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Returns true for any zipline or native envelope, even when the packet is dropped, so Receive
    /// stops dispatching. Validation and credit come after the parse checks, so malformed packets
    /// cost no credit.
    /// </summary>
    bool TryReceiveNativeModes(ReadOnlySpan<byte> bytes)
    {
        if (TryReceiveZipline(bytes)) return true;
        if (!PlayerBridgeProtocol.MatchesNativeEnvelope(bytes)) return false;
        // The packet is claimed but ignored when the bridge cannot handle it now.
        if (Environment.CurrentManagedThreadId != _thread || _disposed || _busy || !IsGameplayActive) return true;
        _busy = true;
        try
        {
            var now = Stopwatch.GetTimestamp();
            if (_server)
            {
                // Server: admits native input for the current key only; a newer packet replaces
                // the previous one.
                if (!PlayerBridgeProtocol.TryReadNativeInput(bytes, out var input) || input.Key != _movementModeKey ||
                    !Matches(input.Input.MigrationId, input.Input.Generation, input.Input.NetworkId) ||
                    input.Input.Sequence <= _receivedSequence || input.Input.Sequence <= _movementInputFloor ||
                    !ValidateCurrent() ||
                    !ReserveCredit(now, ref _lastReceive, ref _receiveCredit, 4)) return true;
                _receivedSequence = input.Input.Sequence; _nativeInput = input;
                _nativeInputReceivedAt = now;
            }
            else
            {
                // Client: the acknowledged input must have been sent, be strictly newer than the
                // last acknowledged input and above the mode floor; for cart modes the recorded
                // send must have had a settled seat.
                if (!PlayerBridgeProtocol.TryReadNativeState(bytes, out var state) || state.Key != _movementModeKey ||
                    !Matches(state.Motion.MigrationId, state.Motion.Generation, state.Motion.NetworkId) ||
                    state.Motion.Sequence <= _receivedSequence ||
                    state.Motion.InputSequence > _sentSequence || state.Motion.InputSequence <= _acknowledgedInputSequence ||
                    state.Motion.InputSequence <= _movementInputFloor ||
                    !WasNativeInputSent(state.Motion.InputSequence, PlayerBridgeProtocol.IsCartMode(state.Key.Mode)) || !ValidateCurrent() ||
                    !ReserveCredit(now, ref _lastReceive, ref _receiveCredit, 4)) return true;
                _receivedSequence = state.Motion.Sequence;
                _acknowledgedInputSequence = state.Motion.InputSequence; _receivedNativeState = state;
            }
        }
        catch (Exception ex) { Retire(ex); }
        finally { _busy = false; }
        return true;
    }
    /// <summary>
    /// Linear scan over all 128 slots. Empty slots hold sequence 0, which callers never ask for
    /// because they only pass sequences above the mode floor.
    /// </summary>
    bool WasNativeInputSent(uint sequence, bool requireSettledSeat)
    {
        foreach (var inbox in _nativeSentInputs)
            if (inbox.Sequence == sequence) return !requireSettledSeat || inbox.SeatSettled;
        return false;
    }
    void ExpireNativeInput(long now)
    {
        if (_nativeInput.Input.Sequence != 0 && unchecked(now - _nativeInputReceivedAt) >= InputLifetime) _nativeInput = default;
    }
    /// <summary>
    /// Also empties the sent ring, so after a mode switch only inputs sent in the new mode can be
    /// acknowledged.
    /// </summary>
    void ClearNativeMovementInboxes()
    {
        _simulatedNativeInput = _selectedNativeInput = _nativeInput = default(PlayerClientMovement.NativeInput);
        _receivedNativeState = default;
        _nativeInputReceivedAt = _selectedNativeInputAt = 0; Array.Clear(_nativeSentInputs);
        _nativeSentCursor = 0;
    }
    void DisposeNativeModes()
    {
        ClearZiplineReceipts();
        ClearNativeMovementInboxes();
        _cartRebindSession = null; _cartRebindContext = null;
        _cartRebindReplacement = _cartRebindExpected = default;
    }

    /// <summary>
    /// A nonzero request sequence marks a pending proposal on either side.
    /// </summary>
    public bool HasPendingMovementTransition =>
        !_disposed && _modeProposal.RequestSequence != 0;
    public bool TryGetCommittedMovementMode(out PlayerClientMovement.NativeModeKey key)
    {
        key = default;
        if (!CanAccessModeTransitions() || !ValidateCurrent()) return false;
        key = _movementModeKey;
        return true;
    }

    /// <summary>Client proposal records a request only; the current native key remains unchanged until approval.</summary>
    public bool TryProposeMovementTransition(PlayerClientMovement.NativeModeKey expected,
        PlayerClientMovement.NativeModeKey requested, out PlayerModeTransitionProposal proposal, out string detail)
    {
        // Client only, one proposal at a time. The request number is the last completed one plus
        // one, and expected must be the current key. The proposal is stored and any old decision
        // cleared; _modeNextSend 0 makes the next Tick send it at once.
        proposal = default;
        detail = "An active client bridge with no unsettled movement transition is required.";
        if (!CanAccessModeTransitions() || _server) return false;
        _busy = true;
        try
        {
            // Once the completed request reaches uint.MaxValue there is no next request number.
            if (!ValidateCurrent() || HasPendingMovementTransition || _modeCompletedRequest == uint.MaxValue) return false;
            var candidate = new PlayerModeTransitionProposal(Plan.Id, Plan.Generation, NetworkId,
                _modeCompletedRequest + 1, expected, requested);
            if (expected != _movementModeKey || !PlayerBridgeProtocol.IsValidMovementTransition(candidate))
            {
                detail = "Use the exact current key and next transition ordinal, with an explicit ground enter/exit boundary.";
                return false;
            }
            _modeProposal = candidate; _modeApproval = default; _modeClientApplied = false; _modeNextSend = 0;
            proposal = candidate;
            detail = "Proposal retained; native action and authority remain unchanged until server approval.";
            return true;
        }
        finally { _busy = false; }
    }

    public bool TryPeekMovementTransitionProposal(out PlayerModeTransitionProposal proposal)
    {
        // Server view of a received proposal that has not been decided yet.
        proposal = default;
        if (!CanAccessModeTransitions() || !_server || !ValidateCurrent() || !HasPendingMovementTransition ||
            _modeApproval.Decision != PlayerModeTransitionDecision.None) return false;
        proposal = _modeProposal; return true;
    }

    public bool TryApproveMovementTransition(PlayerModeTransitionProposal proposal,
        out PlayerModeTransitionApproval approval, out string detail)
    {
        approval = default;
        detail = "The exact pending server proposal and completed native authority handoff are required.";
        // Server only, and never inside a fixed-timestep callback. The server commits the mode
        // before recording approval, so ground and native traffic use the new key from here on;
        // the approval is resent each Tick until the client's Ack arrives.
        if (!CanAccessModeTransitions() || !_server || Time.inFixedTimeStep) return false;
        _busy = true;
        try
        {
            if (!ValidateCurrent() || !HasPendingMovementTransition || proposal != _modeProposal ||
                _modeApproval.Decision != PlayerModeTransitionDecision.None) return false;
            if (!TrySelectCommittedMovementMode(proposal.Expected, proposal.Requested, out detail)) return false;
            _modeApproval = approval = new(proposal, PlayerModeTransitionDecision.Approved); _modeNextSend = 0;
            detail = "Server mode committed; exact approval retained until client application acknowledgement.";
            return true;
        }
        finally { _busy = false; }
    }

    public bool TryRejectMovementTransition(PlayerModeTransitionProposal proposal, out string detail)
    {
        detail = "Only the exact undecided server proposal can be rejected.";
        // Rejection leaves the mode unchanged and is resent like an approval until acknowledged.
        if (!CanAccessModeTransitions() || !_server) return false;
        _busy = true;
        try
        {
            if (!ValidateCurrent() || !HasPendingMovementTransition || proposal != _modeProposal ||
                _modeApproval.Decision != PlayerModeTransitionDecision.None ||
                proposal.Expected != _movementModeKey) return false;
            _modeApproval = new(proposal, PlayerModeTransitionDecision.Rejected); _modeNextSend = 0;
            detail = "Rejection retained; committed movement mode is unchanged.";
            return true;
        }
        finally { _busy = false; }
    }

    public bool TryPeekMovementTransitionApproval(out PlayerModeTransitionApproval approval)
    {
        // Client: exposes a received decision until it has been applied.
        approval = default;
        if (!CanAccessModeTransitions() || _server || !ValidateCurrent() || _modeClientApplied ||
            !HasPendingMovementTransition || _modeApproval.Decision == PlayerModeTransitionDecision.None) return false;
        approval = _modeApproval; return true;
    }

    /// <summary>The native caller supplies the drained action; this bridge never integrates or applies preservation.</summary>
    public bool TryCommitMovementTransition(PlayerModeTransitionApproval approval, out string detail)
    {
        // The client applies the server's decision once: an approval switches mode, and a
        // rejection only checks that the mode is still the expected one. Tick then sends Ack until
        // the server's Receipt arrives, and the proposal stays pending until then.
        detail = "The exact received server decision and completed native action are required.";
        if (!CanAccessModeTransitions() || _server || Time.inFixedTimeStep) return false;
        _busy = true;
        try
        {
            if (!ValidateCurrent() || !HasPendingMovementTransition || _modeClientApplied ||
                approval != _modeApproval || approval.Proposal != _modeProposal ||
                approval.Decision == PlayerModeTransitionDecision.None) return false;
            if (approval.Decision == PlayerModeTransitionDecision.Approved)
            {
                if (!TrySelectCommittedMovementMode(approval.Proposal.Expected, approval.Proposal.Requested, out detail))
                    return false;
            }
            else if (approval.Decision != PlayerModeTransitionDecision.Rejected ||
                _movementModeKey != approval.Proposal.Expected) return false;
            _modeClientApplied = true; _modeNextSend = 0;
            detail = "Decision applied once; acknowledgement retained until the server confirms receipt.";
            return true;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Also false while a cart rebind is prepared, which blocks the handshake, zipline records and
    /// handshake ticking.
    /// </summary>
    bool CanAccessModeTransitions() => Environment.CurrentManagedThreadId == _thread && !_disposed && !_busy &&
        IsGameplayActive && _cartRebindSession == null;
    bool TryReceiveModeTransition(ReadOnlySpan<byte> bytes)
    {
        // Claims any packet with the mode-transition envelope and drops it when parsing, identity
        // or validation fails.
        if (!PlayerBridgeProtocol.MatchesModeTransitionEnvelope(bytes)) return false;
        if (!CanAccessModeTransitions()) return true;
        _busy = true;
        try
        {
            if (!PlayerBridgeProtocol.TryReadModeTransition(bytes, out var kind, out var proposal, out var decision) ||
                !Matches(proposal.MigrationId, proposal.Generation, proposal.NetworkId) || !ValidateCurrent()) return true;
            if (_server) ReceiveServerModeTransition(kind, proposal, decision);
            else ReceiveClientModeTransition(kind, proposal, decision);
        }
        catch (Exception ex) { Retire(ex); }
        finally { _busy = false; }
        return true;
    }
    void ReceiveServerModeTransition(PlayerBridgeProtocol.ModeTransitionPacketKind kind,
        PlayerModeTransitionProposal proposal, PlayerModeTransitionDecision decision)
    {
        // The server accepts a proposal only when none is pending, its number follows the last
        // completed request, and its expected key is current; after completed request 4, only
        // proposal 5 is accepted. A repeat of the pending proposal is ignored.
        if (kind == PlayerBridgeProtocol.ModeTransitionPacketKind.Proposal)
        {
            if (HasPendingMovementTransition || _modeCompletedRequest == uint.MaxValue ||
                proposal.RequestSequence != _modeCompletedRequest + 1 ||
                proposal.Expected != _movementModeKey) return;
            _modeProposal = proposal; _modeApproval = default; _modeReceiptPending = false; _modeNextSend = 0;
            return;
        }
        // An Ack equal to the current decision completes the request and queues a Receipt; a
        // repeated Ack of the completed decision queues the Receipt again.
        if (kind != PlayerBridgeProtocol.ModeTransitionPacketKind.Ack) return;
        var received = new PlayerModeTransitionApproval(proposal, decision);
        if (HasPendingMovementTransition)
        {
            if (_modeApproval.Decision == PlayerModeTransitionDecision.None || received != _modeApproval) return;
            _modeCompletedRequest = proposal.RequestSequence; _modeCompletedApproval = _modeApproval;
            _modeProposal = default; _modeApproval = default; _modeReceiptPending = true; _modeNextSend = 0;
        }
        else if (received == _modeCompletedApproval) _modeReceiptPending = true;
    }
    void ReceiveClientModeTransition(PlayerBridgeProtocol.ModeTransitionPacketKind kind,
        PlayerModeTransitionProposal proposal, PlayerModeTransitionDecision decision)
    {
        // The client reacts only to packets for its own pending proposal.
        if (!HasPendingMovementTransition || proposal != _modeProposal) return;
        var received = new PlayerModeTransitionApproval(proposal, decision);
        if (kind == PlayerBridgeProtocol.ModeTransitionPacketKind.Approval)
        {
            // The first decision received is kept and later ones are ignored.
            if (_modeApproval.Decision != PlayerModeTransitionDecision.None) return;
            _modeApproval = received;
        }
        else if (kind == PlayerBridgeProtocol.ModeTransitionPacketKind.Receipt && _modeClientApplied &&
            received == _modeApproval)
        {
            // A Receipt matching the applied decision completes the request, which allows the next
            // proposal.
            _modeCompletedRequest = proposal.RequestSequence; _modeCompletedApproval = received;
            _modeProposal = default; _modeApproval = default; _modeClientApplied = false; _modeNextSend = 0;
        }
    }
    void TickModeTransitions()
    {
        // Chooses at most one packet per tick by priority: server Receipt, server decision, client
        // Proposal while undecided, client Ack after applying. Each send pushes the next attempt a
        // quarter second out. A Receipt is sent until one is queued; the others are resent until
        // the peer's reply changes the state.
        if (!CanAccessModeTransitions()) return;
        var now = Stopwatch.GetTimestamp();
        if (now < _modeNextSend) return;
        _busy = true;
        try
        {
            PlayerBridgeProtocol.ModeTransitionPacketKind kind; PlayerModeTransitionProposal proposal;
            PlayerModeTransitionDecision decision;
            if (_server && _modeReceiptPending) { kind = PlayerBridgeProtocol.ModeTransitionPacketKind.Receipt;
                proposal = _modeCompletedApproval.Proposal; decision = _modeCompletedApproval.Decision; }
            else if (_server && HasPendingMovementTransition && _modeApproval.Decision != PlayerModeTransitionDecision.None)
            { kind = PlayerBridgeProtocol.ModeTransitionPacketKind.Approval; proposal = _modeProposal;
                decision = _modeApproval.Decision; }
            else if (!_server && HasPendingMovementTransition && !_modeClientApplied &&
                _modeApproval.Decision == PlayerModeTransitionDecision.None)
            { kind = PlayerBridgeProtocol.ModeTransitionPacketKind.Proposal; proposal = _modeProposal;
                decision = PlayerModeTransitionDecision.None; }
            else if (!_server && HasPendingMovementTransition && _modeClientApplied)
            { kind = PlayerBridgeProtocol.ModeTransitionPacketKind.Ack; proposal = _modeProposal;
                decision = _modeApproval.Decision; }
            else return;
            Span<byte> packet = stackalloc byte[PlayerBridgeProtocol.ModeTransitionLength];
            if (!PlayerBridgeProtocol.TryWriteModeTransition(kind, proposal, decision, packet, out var written))
            { Dispose(); return; }
            _modeNextSend = now + ModeTransitionRetryInterval;
            var result = Send(packet[..written]);
            // Send may have disposed the bridge, so _disposed is checked first.
            if (!_disposed && kind == PlayerBridgeProtocol.ModeTransitionPacketKind.Receipt &&
                result == DatagramSendResult.Queued) _modeReceiptPending = false;
        }
        catch (Exception ex) { Retire(ex); }
        finally { _busy = false; }
    }
    void DisposeModeTransitions()
    {
        _modeProposal = default; _modeApproval = _modeCompletedApproval = default;
        _modeCompletedRequest = 0; _modeNextSend = 0;
        _modeClientApplied = _modeReceiptPending = false;
    }
    /// <summary>
    /// Drained means no pending handshake and, on the server, every selected ground or native input
    /// already simulated.
    /// </summary>
    internal bool CartMigrationBoundaryDrained =>
        Environment.CurrentManagedThreadId == _thread && !_disposed && !_busy && IsGameplayActive && ValidateCurrent() &&
        !HasPendingMovementTransition && (!_server || (_takenInputSequence <= _simulatedInputSequence &&
        _selectedNativeInput.Input.Sequence <= _simulatedInputSequence));
    /// <summary>
    /// Server: true while the current proposal has been approved but not yet acknowledged.
    /// </summary>
    internal bool IsZiplineTransitionPending(PlayerModeTransitionProposal proposal) =>
        CanAccessModeTransitions() && _server && ValidateCurrent() && proposal.RequestSequence != 0 &&
        _modeProposal == proposal && _modeApproval.Decision == PlayerModeTransitionDecision.Approved;
    internal bool TryReadZiplineEntryRequest(PlayerModeTransitionProposal proposal,
        out PlayerZiplineRecord record)
    {
        record = default;
        // Server: the stored entry request, only if it belongs to the current proposal.
        if (CanAccessModeTransitions() && _server && ValidateCurrent() && proposal == _modeProposal &&
            _ziplineEntryRequest is PlayerZiplineRecord entryRequest && ZiplineMatchesProposal(entryRequest, proposal))
        { record = entryRequest; return true; }
        return false;
    }
    internal bool TryReadZiplineExitMotion(PlayerModeTransitionProposal proposal,
        out PlayerZiplineRecord record)
    {
        record = default;
        // Client: the latest exit motion, only for the current proposal and the same zipline
        // identity as the stored Exit.
        if (CanAccessModeTransitions() && !_server && ValidateCurrent() && proposal == _modeProposal &&
            _ziplineExitMotion is PlayerZiplineRecord motion && ZiplineMatchesProposal(motion, proposal) &&
            _ziplineExit is PlayerZiplineRecord exit && motion.Identity == exit.Identity)
        { record = motion; return true; }
        return false;
    }
    internal bool TryReadZiplineRecord(PlayerZiplineRecordKind kind, PlayerModeTransitionProposal proposal,
        out PlayerZiplineRecord record)
    {
        record = default;
        // Client: the stored Entry or Exit, only for an approved current proposal.
        if (!CanAccessModeTransitions() || _server || !ValidateCurrent() || proposal != _modeProposal ||
            _modeApproval.Decision != PlayerModeTransitionDecision.Approved) return false;
        var value = kind == PlayerZiplineRecordKind.Entry ? _ziplineEntry : _ziplineExit;
        if (value is not PlayerZiplineRecord current || current.Kind != kind || !ZiplineMatchesProposal(current, proposal))
            return false;
        record = current; return true;
    }
    /// <summary>
    /// Client: a terminal record for this zipline identity under the current key.
    /// </summary>
    internal bool HasZiplineTerminal(PlayerFlightZiplineIdentity identity) =>
        CanAccessModeTransitions() && !_server && ValidateCurrent() &&
        _ziplineTerminal is PlayerZiplineRecord terminal && terminal.Identity == identity &&
        terminal.Key == _movementModeKey;
    /// <summary>
    /// Writes one zipline record in the fixed 172-byte layout TryReceiveZipline reads.
    /// </summary>
    internal DatagramSendResult SendZiplineRecord(PlayerZiplineRecord record)
    {
        // Either side may send. The record must carry this bridge's identity and pass
        // ZiplineRecordValid, the same check the receiver applies.
        if (Environment.CurrentManagedThreadId != _thread) return DatagramSendResult.WrongThread;
        if (_busy || !CanAccessModeTransitions()) return DatagramSendResult.Unavailable;
        _busy = true;
        try
        {
            if (!ValidateCurrent()) return DatagramSendResult.PeerUnavailable;
            var id = record.Identity;
            if (!Matches(id.MigrationId, id.Generation, id.NetworkId) || !ZiplineRecordValid(record))
                return DatagramSendResult.InvalidPayload;
            Span<byte> bytes = stackalloc byte[ZiplineRecordLength];
            // Clearing first leaves the padding at bytes 6-7, 66-67 and 169-171 zero, which
            // TryReceiveZipline demands.
            bytes.Clear();
            // Little-endian layout: magic at 0-3, the fixed value 2 at 4 and kind at 5, ids and
            // sequences from 8 through 63, and two flag bytes at 64-65. The exit sequence is at
            // 68, vectors and rotations span 72 to 139, and exit-motion fields span 140 to 168.
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, ZiplineMagic);
            bytes[4] = 2; bytes[5] = (byte)record.Kind;
            // The Guid fills exactly the 16-byte slice.
            id.MigrationId.TryWriteBytes(bytes.Slice(8, 16));
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..], id.Generation);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..], id.NetworkId);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes[40..], id.TransitionSequence);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes[44..], record.RequestSequence);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[48..], id.ControllerNetworkId);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[56..], id.HookNetworkId);
            bytes[64] = (byte)(id.DestinationIsAnchorA ? 1 : 0);
            bytes[65] = (byte)(record.ReachedDestination ? 1 : 0);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes[68..], record.ExitSequence);
            // Vectors take 12 bytes and rotations 16, written x, y, z, then w.
            WriteZiplineVector(bytes[72..], record.Position); WriteZiplineRotation(bytes[84..], record.Rotation);
            WriteZiplineVector(bytes[100..], record.Velocity); WriteZiplineVector(bytes[112..], record.RiderLocalPosition);
            WriteZiplineRotation(bytes[124..], record.RiderLocalRotation);
            BinaryPrimitives.WriteSingleLittleEndian(bytes[140..], record.ConnectedHeightOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes[144..], record.MotionSequence);
            BinaryPrimitives.WriteSingleLittleEndian(bytes[148..], record.ExitElapsed);
            BinaryPrimitives.WriteSingleLittleEndian(bytes[152..], record.ExitMultiplier);
            WriteZiplineVector(bytes[156..], record.ExitForce);
            bytes[168] = (byte)(record.ExitForceActive ? 1 : 0);
            // Send may dispose the bridge on a terminal result.
            return Send(bytes);
        }
        catch (Exception ex) { Retire(ex); return DatagramSendResult.Failed; }
        finally { _busy = false; }
    }

    bool TryReceiveZipline(ReadOnlySpan<byte> bytes)
    {
        // Any packet starting with ZiplineMagic is claimed. It must then be exactly 172 bytes,
        // with the fixed value at byte 4, zero padding and flag bytes of 0 or 1, or it is dropped.
        if (bytes.Length < sizeof(uint) || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != ZiplineMagic) return false;
        if (!CanAccessModeTransitions()) return true;
        _busy = true;
        try
        {
            if (bytes.Length != ZiplineRecordLength || bytes[4] != 2 ||
                bytes[6] != 0 || bytes[7] != 0 || bytes[64] > 1 || bytes[65] > 1 || bytes[66] != 0 || bytes[67] != 0 ||
                bytes[168] > 1 || bytes[169] != 0 || bytes[170] != 0 || bytes[171] != 0) return true;
            // Decoding mirrors SendZiplineRecord offset for offset.
            var id = new PlayerFlightZiplineIdentity(new(bytes.Slice(8, 16)), BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
                BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]), BinaryPrimitives.ReadUInt32LittleEndian(bytes[40..]),
                BinaryPrimitives.ReadUInt64LittleEndian(bytes[48..]), BinaryPrimitives.ReadUInt64LittleEndian(bytes[56..]), bytes[64] != 0);
            var received = new PlayerZiplineRecord((PlayerZiplineRecordKind)bytes[5], id,
                BinaryPrimitives.ReadUInt32LittleEndian(bytes[44..]), BinaryPrimitives.ReadUInt32LittleEndian(bytes[68..]),
                ReadZiplineVector(bytes[72..]), ReadZiplineRotation(bytes[84..]), ReadZiplineVector(bytes[100..]),
                ReadZiplineVector(bytes[112..]), ReadZiplineRotation(bytes[124..]), bytes[65] != 0)
            { ConnectedHeightOffset = BinaryPrimitives.ReadSingleLittleEndian(bytes[140..]),
              MotionSequence = BinaryPrimitives.ReadUInt32LittleEndian(bytes[144..]),
              ExitElapsed = BinaryPrimitives.ReadSingleLittleEndian(bytes[148..]),
              ExitMultiplier = BinaryPrimitives.ReadSingleLittleEndian(bytes[152..]),
              ExitForce = ReadZiplineVector(bytes[156..]), ExitForceActive = bytes[168] != 0 };
            // The decoded record must pass the same validity check used on send.
            if (!Matches(id.MigrationId, id.Generation, id.NetworkId) || !ZiplineRecordValid(received) || !ValidateCurrent()) return true;
            if (_server)
            {
                // The server keeps entry requests only for the pending proposal before it is
                // decided. A higher request sequence replaces the stored one and an identical
                // repeat is ignored; a different record at the same or lower request sequence
                // disposes the bridge.
                if (received.Kind == PlayerZiplineRecordKind.EntryRequest &&
                    ZiplineMatchesProposal(received, _modeProposal) &&
                    _modeApproval.Decision == PlayerModeTransitionDecision.None)
                {
                    if (_ziplineEntryRequest is not PlayerZiplineRecord stored ||
                        stored.RequestSequence < received.RequestSequence) _ziplineEntryRequest = received;
                    else if (stored != received) Dispose();
                }
                return true;
            }
            switch (received.Kind)
            {
                // Clients ignore entry requests.
                case PlayerZiplineRecordKind.EntryRequest: break;
                // A terminal is kept once, only for the current key and the stored entry's
                // zipline.
                case PlayerZiplineRecordKind.Terminal:
                    if (received.Key == _movementModeKey && _ziplineEntry is PlayerZiplineRecord terminalEntry &&
                        terminalEntry.Identity == id) _ziplineTerminal ??= received;
                    break;
                default:
                    if (!ZiplineMatchesProposal(received, _modeProposal)) return true;
                    if (received.Kind == PlayerZiplineRecordKind.Entry)
                    {
                        // A newer entry with a higher transition ordinal replaces the stored one
                        // and discards the exit, exit-motion and terminal records tied to the old
                        // entry.
                        if (_ziplineEntry is not PlayerZiplineRecord current || current.Identity.TransitionSequence < id.TransitionSequence)
                        { _ziplineEntry = received; _ziplineExit = _ziplineExitMotion = _ziplineTerminal = null; }
                    }
                    else if (_ziplineEntry is PlayerZiplineRecord entry && entry.Identity == id)
                    {
                        // Exit is kept once per entry; for exit motion, the record with the
                        // highest motion sequence wins.
                        if (received.Kind == PlayerZiplineRecordKind.Exit) _ziplineExit ??= received;
                        else if (received.Kind == PlayerZiplineRecordKind.ExitMotion && (_ziplineExitMotion is not PlayerZiplineRecord motion ||
                            motion.MotionSequence < received.MotionSequence)) _ziplineExitMotion = received;
                    }
                    break;
            }
            return true;
        }
        catch (Exception ex) { Retire(ex); return true; }
        finally { _busy = false; }
    }
    /// <summary>
    /// Entry-side records need a proposal from ground to record.Key. Exit-side records need a
    /// proposal from record.Key back to ground at the next ordinal: a record whose key has ordinal
    /// 5 and exit sequence 6 matches only a proposal from that key to Ground(6).
    /// </summary>
    static bool ZiplineMatchesProposal(PlayerZiplineRecord record, PlayerModeTransitionProposal proposal) =>
        proposal.RequestSequence != 0 && record.RequestSequence == proposal.RequestSequence &&
        record.Identity.MigrationId == proposal.MigrationId && record.Identity.Generation == proposal.Generation &&
        record.Identity.NetworkId == proposal.NetworkId && (record.Kind switch
        {
            PlayerZiplineRecordKind.Entry or PlayerZiplineRecordKind.EntryRequest => proposal.Expected.Mode == PlayerClientMovement.NativeMode.Ground &&
                proposal.Requested == record.Key && record.ExitSequence == 0,
            PlayerZiplineRecordKind.Exit or PlayerZiplineRecordKind.ExitMotion => proposal.Expected == record.Key && proposal.Requested ==
                PlayerClientMovement.NativeModeKey.Ground(record.ExitSequence) &&
                record.ExitSequence == record.Key.TransitionSequence + 1,
            _ => false
        });
    static bool ZiplineRecordValid(PlayerZiplineRecord record)
    {
        // Shape by kind: Terminal has no request or exit sequence, and Entry and EntryRequest have
        // a request but no exit. Exit and ExitMotion have both, with exit one past the transition
        // ordinal, and any other kind fails.
        var shapeValid = record.Kind == PlayerZiplineRecordKind.Terminal
            ? record.RequestSequence == 0 && record.ExitSequence == 0
            : record.Kind is PlayerZiplineRecordKind.Entry or PlayerZiplineRecordKind.EntryRequest
            ? record.RequestSequence != 0 && record.ExitSequence == 0
            : record.Kind is PlayerZiplineRecordKind.Exit or PlayerZiplineRecordKind.ExitMotion
            ? record.RequestSequence != 0 && record.Identity.TransitionSequence != uint.MaxValue &&
              record.ExitSequence == record.Identity.TransitionSequence + 1
            : false;
        // Identity fields must be nonzero, and only an EntryRequest has a zero hook id. ExitMotion
        // needs a motion sequence, non-negative elapsed time and a multiplier within 0 to 1; every
        // other kind must leave all exit-motion fields zero.
        return record.Identity.MigrationId != Guid.Empty && record.Identity.Generation != 0 &&
            record.Identity.NetworkId != 0 && record.Identity.TransitionSequence != 0 &&
            record.Identity.ControllerNetworkId != 0 && (record.Kind == PlayerZiplineRecordKind.EntryRequest ?
            record.Identity.HookNetworkId == 0 : record.Identity.HookNetworkId != 0) &&
            shapeValid && ZiplineFinite(record.Position) && ZiplineFinite(record.Velocity) &&
            ZiplineFinite(record.RiderLocalPosition) && ZiplineUnit(record.Rotation) &&
            ZiplineUnit(record.RiderLocalRotation) && float.IsFinite(record.ConnectedHeightOffset) &&
            (record.Kind == PlayerZiplineRecordKind.ExitMotion ? record.MotionSequence != 0 &&
            float.IsFinite(record.ExitElapsed) && record.ExitElapsed >= 0 && float.IsFinite(record.ExitMultiplier) &&
            record.ExitMultiplier >= 0 && record.ExitMultiplier <= 1 && ZiplineFinite(record.ExitForce) :
            record.MotionSequence == 0 && record.ExitElapsed == 0 && record.ExitMultiplier == 0 &&
            record.ExitForce == Vector3.zero && !record.ExitForceActive);
    }
    void ClearZiplineReceipts() => _ziplineEntry = _ziplineExit = _ziplineTerminal =
        _ziplineEntryRequest = _ziplineExitMotion = null;
    static bool ZiplineFinite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    /// <summary>
    /// The squared norm must lie within 0.001 of 1: (0,0,0,1) passes, while (0,0,0,1.01) gives
    /// 1.0201 and fails.
    /// </summary>
    static bool ZiplineUnit(Quaternion q) => float.IsFinite(q.x) && float.IsFinite(q.y) && float.IsFinite(q.z) &&
        float.IsFinite(q.w) && Math.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w - 1) < 0.001f;
    static void WriteZiplineVector(Span<byte> bytes, Vector3 v)
    {
        BinaryPrimitives.WriteSingleLittleEndian(bytes, v.x);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[4..], v.y);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[8..], v.z);
    }
    static void WriteZiplineRotation(Span<byte> bytes, Quaternion q)
    {
        WriteZiplineVector(bytes, new(q.x, q.y, q.z));
        BinaryPrimitives.WriteSingleLittleEndian(bytes[12..], q.w);
    }
    static Vector3 ReadZiplineVector(ReadOnlySpan<byte> b) => new(BinaryPrimitives.ReadSingleLittleEndian(b),
        BinaryPrimitives.ReadSingleLittleEndian(b[4..]), BinaryPrimitives.ReadSingleLittleEndian(b[8..]));
    static Quaternion ReadZiplineRotation(ReadOnlySpan<byte> b) => new(BinaryPrimitives.ReadSingleLittleEndian(b),
        BinaryPrimitives.ReadSingleLittleEndian(b[4..]), BinaryPrimitives.ReadSingleLittleEndian(b[8..]),
        BinaryPrimitives.ReadSingleLittleEndian(b[12..]));
}
