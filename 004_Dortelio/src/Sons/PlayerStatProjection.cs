/*
 * Keeps a player's native stat objects and a networked copy of their numbers in step across the
 * server and source sides of one bridge. On the server, TryPump captures the native stats at a
 * limited rate and queues absolute frames. Each frame carries a send sequence, the last committed
 * consumption transaction and a life transition sequence. On the source side, Receive keeps only
 * the newest matching frame, and TryPump writes it into the native stats once its intake and life
 * sequences line up with what has been projected locally. Consumption and life callbacks move
 * those boundaries forward and update the expected snapshot, which each client path compares
 * against a fresh capture to detect any other writer.
 */
using System;
using System.Diagnostics;
using PathologicalGames;
using Sons.StatSystem;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Dortelio.Sons.Combat;

namespace Dortelio.Sons;

/// <summary>
/// The exact numeric transaction for health, sustenance,
/// stamina, strength, temperature, sickness, rested, vitality, and life.
/// Prediction is bounded and idempotent; the bridge source remains numeric owner.
/// </summary>
internal sealed class PlayerStatProjection : IDisposable
{
    /// <summary>
    /// Minimum gap between server captures, one fiftieth of a second in Stopwatch ticks; at a
    /// frequency of 10,000,000 this is 200,000 ticks, and Math.Max keeps it at least 1 tick when
    /// the frequency is below 50.
    /// </summary>
    private static readonly long SendInterval = Math.Max(1L, Stopwatch.Frequency / 50L);
    /// <summary>
    /// An unchanged frame is re-sent only after a quarter second; at 10,000,000 ticks per second
    /// that is 2,500,000 ticks, so unchanged state goes out about four times a second.
    /// </summary>
    private static readonly long HeartbeatInterval = Math.Max(1L, Stopwatch.Frequency / 4L);

    private readonly PlayerBridge _bridge;
    private readonly PlayerCarrier _carrier;
    private readonly InventoryConsumption _consumption;
    private readonly PlayerInventoryEnforcement _source;
    private readonly PlayerStats _stats;
    private readonly Vitals _vitals;
    /// <summary>
    /// The nine Stat objects captured at construction, in the same order RequireCurrent fills its
    /// pointer array; reordering either side makes the identity check fail.
    /// </summary>
    private readonly Stat[] _statsIdentity;
    private readonly int _statsId;
    private readonly int _vitalsId;
    private readonly int _scene;
    /// <summary>
    /// Native pointer of the actor's game object: the carrier's entity on the server, the local
    /// player on the source side; RequireCurrent compares it on every call.
    /// </summary>
    private readonly IntPtr _root;
    /// <summary>
    /// Entry points compare the current managed thread against this one, captured when the object
    /// is built.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Snapshot the native stats should currently equal; SourceNumbersCurrent compares a fresh
    /// capture against it, and the client paths update it after each projection they perform.
    /// </summary>
    private PlayerStatValues _expected;
    private PlayerStatValues _lastSent;
    /// <summary>
    /// Only the newest accepted frame is kept; a later frame overwrites it before it is applied.
    /// </summary>
    private PlayerStatFrame _pending;
    private uint _sendSequence;
    private uint _receiveSequence;
    private uint _appliedSequence;
    private uint _lastSentLife;
    /// <summary>
    /// Highest consumption transaction projected locally; a pending frame is applied only when its
    /// intake transaction equals this value.
    /// </summary>
    private UInt64 _minimumIntake;
    private UInt64 _lastSentIntake;
    private long _nextSend;
    private long _sentAt;
    private bool _hasPending;
    private bool _pumping;
    private bool _registered;
    private PlayerLifeAuthority _lifeAuthority;
    private PlayerLifePresentation _lifePresentation;
    private PlayerLifeFrame _lifeTicket;
    private bool _lifePending;
    /// <summary>
    /// Life sequence and stat sequence floor from the last burning commit; LifeStatFrameCurrent
    /// uses them to reject frames for that life sequence at or below the floor.
    /// </summary>
    private UInt64 _burnLifeSequence;
    private uint _burnStatFloor;

    internal bool IsDisposed { get; private set; }
    internal string FailureReason { get; private set; }
    internal bool AwaitingLifePresentation { get; private set; }
    internal ConsumptionNumbers ExpectedIntake => _expected.Intake;
    internal bool HasAppliedState => _appliedSequence != 0;

    /// <summary>
    /// Captures identities of the actor, its vitals, scene and nine stat objects, verifies them
    /// through RequireCurrent, then takes the initial expected snapshot; an invalid snapshot
    /// throws, which the prepare methods turn into a refusal.
    /// </summary>
    private PlayerStatProjection(
        PlayerBridge bridge, PlayerStats stats, PlayerCarrier carrier, InventoryConsumption consumption,
        PlayerInventoryEnforcement source)
    {
        _bridge = bridge;
        _stats = stats;
        _vitals = stats._vitals;
        _carrier = carrier;
        _consumption = consumption;
        _source = source;
        _statsId = stats.GetInstanceID();
        _vitalsId = _vitals.GetInstanceID();
        _scene = stats.gameObject.scene.handle;
        _root = bridge.IsServer ? carrier.Entity.gameObject.Pointer : LocalPlayer.GameObject.Pointer;
        _statsIdentity =
        [
            _vitals._health, _vitals._sickness, _vitals._stamina,
            _vitals._vitality, _vitals._hydration, _vitals._fullness,
            _vitals._rested, _vitals._strength, _vitals._temperature
        ];
        RequireCurrent();
        _expected = PlayerStatValues.Capture(stats);
        if (!_expected.IsValid) throw new InvalidOperationException("Initial projected stats are invalid.");
    }

    /// <summary>
    /// Builds the server publisher before gameplay starts, from a carrier whose restored server
    /// stats can be read and a consumption owner that is neither disposed nor faulted; a
    /// constructor failure becomes false with the exception message in detail.
    /// </summary>
    internal static bool TryPrepareServer(
        PlayerBridge bridge, PlayerCarrier carrier, InventoryConsumption consumption,
        out PlayerStatProjection projection, out string detail)
    {
        projection = null;
        detail = "Stat publication requires the exact restored carrier and prepared consumption owner.";
        if (bridge?.IsServer != true || bridge.IsGameplayActive || carrier == null ||
            consumption == null || consumption.IsDisposed || consumption.IsFaulted ||
            !carrier.TryReadRestoredServerStats(out var stats)) return false;
        try
        {
            var value = new PlayerStatProjection(bridge, stats, carrier, consumption, null);
            value.Register();
            projection = value;
            detail = "Server stat publisher prepared without advancing or sending gameplay.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Server stat preparation refused: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds the source-side projection before gameplay starts; the source must hand out its stat
    /// actor and accept the binding before events are registered, and a refused binding or
    /// exception disposes the half-built object, which then has no subscriptions to remove.
    /// </summary>
    internal static bool TryPrepareSource(
        PlayerBridge bridge, PlayerInventoryEnforcement source,
        out PlayerStatProjection projection, out string detail)
    {
        projection = null;
        detail = "Stat projection requires the exact guarded retained source and disabled native stat clocks.";
        if (bridge is null || bridge.IsServer ||
            bridge.IsGameplayActive || source == null ||
            !source.TryReadStatProjectionActor(bridge, out var stats)) return false;
        PlayerStatProjection value = null;
        try
        {
            value = new PlayerStatProjection(bridge, stats, null, null, source);
            if (!source.TryBindStatProjection(bridge, value))
            {
                value.Dispose();
                return false;
            }
            value.Register();
            projection = value;
            detail = "Source stat projection prepared on original HUD/stat objects.";
            return true;
        }
        catch (Exception exception)
        {
            value?.Dispose();
            detail = "Source stat preparation refused: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Ties lifetime to the bridge's Retired event; only the source side listens for datagrams,
    /// since the server only sends.
    /// </summary>
    private void Register()
    {
        _bridge.Retired += Dispose;
        if (!_bridge.IsServer) Datagrams.Received += Receive;
        _registered = true;
    }

    /// <summary>
    /// Called on the owning thread; it refuses re-entry, fixed-step calls and inactive gameplay.
    /// The server publishes, while the source side holds while a life action is open or the source
    /// cannot apply, checks that no other writer changed the stats, then applies any pending frame.
    /// Any exception becomes a permanent failure.
    /// </summary>
    internal bool TryPump(out string detail)
    {
        detail = FailureReason ?? "Stat stream is not active.";
        if (IsDisposed || FailureReason != null ||
            Environment.CurrentManagedThreadId != _thread || _pumping ||
            Time.inFixedTimeStep || !_bridge.IsGameplayActive) return false;
        _pumping = true;
        try
        {
            RequireCurrent();
            if (_bridge.IsServer) return Publish(out detail);
            if (_lifePending || !_source.StatProjectionCanApply)
            {
                detail = "Stat projection retained behind the exact source action boundary.";
                return true;
            }
            if (!SourceNumbersCurrent()) throw new InvalidOperationException(
                "A competing source writer changed authoritative stats.");
            if (!_hasPending)
            {
                detail = "No newer authoritative stat frame.";
                return true;
            }
            return ApplyPending(out detail);
        }
        catch (Exception exception)
        {
            Fail(exception.Message);
            detail = FailureReason;
            return false;
        }
        finally { _pumping = false; }
    }

    /// <summary>
    /// Server side, at most once per SendInterval: captures the stats and queues an absolute frame.
    /// An unchanged frame within HeartbeatInterval of the last send is skipped, so idle state is
    /// re-sent about four times a second.
    /// </summary>
    private bool Publish(out string detail)
    {
        detail = "No stat publication is due.";
        long now = Stopwatch.GetTimestamp();
        if (now < _nextSend) return true;
        _nextSend = now + SendInterval;
        var values = PlayerStatValues.Capture(_stats);
        if (!values.IsValid) throw new InvalidOperationException(
            "Authoritative stat values are invalid.");
        UInt64 intake = _consumption.LastCommittedReceipt.Transaction;
        // The checked cast throws if the life authority's sequence exceeds uint range. Without a
        // bound life authority the life value is sent as 0, and any change of the captured life
        // against the initial snapshot throws.
        uint life = checked((uint)(_lifeAuthority?.TransitionSequence ?? 0));
        if (_lifeAuthority == null && values.Life != _expected.Life)
            throw new InvalidOperationException(
                "A life transition has no ordered callback owner.");
        if (intake < _lastSentIntake) throw new InvalidOperationException(
            "Authoritative consumption order regressed.");
        if (_sendSequence != 0 && intake == _lastSentIntake &&
            life == _lastSentLife && values == _lastSent && now - _sentAt < HeartbeatInterval) return true;
        // Stops before the sequence would wrap, since receivers drop any sequence not above the
        // last one they saw.
        if (_sendSequence == uint.MaxValue) throw new InvalidOperationException("Stat sequence exhausted.");
        var frame = new PlayerStatFrame(
            _bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId,
            _sendSequence + 1, life, intake, values);
        Span<byte> payload = stackalloc byte[PlayerStatFrame.Length];
        frame.Write(payload);
        DatagramSendResult result = Datagrams.Send(_bridge.Peer, payload);
        // A full window leaves the send sequence and last-sent state untouched, so the retry after
        // SendInterval reuses the same next sequence with freshly captured values.
        if (result == DatagramSendResult.WindowFull)
        {
            detail = "Stat transport is busy; the next attempt will carry current absolute state.";
            return true;
        }
        if (result != DatagramSendResult.Queued)
            throw new InvalidOperationException("Stat transport unavailable: " + result);
        // Bookkeeping advances only once the transport has queued the frame.
        _sendSequence = frame.Sequence;
        _lastSent = values;
        _lastSentIntake = intake;
        _lastSentLife = life;
        _sentAt = now;
        detail = "Authoritative absolute stats queued; delivery is not implied.";
        return true;
    }

    /// <summary>
    /// Source-side datagram handler: ignores anything not from the bridge's peer or not shaped as a
    /// stat frame, then keeps the frame only if it matches this migration, generation and network
    /// id and its sequence is newer than any seen.
    /// </summary>
    private void Receive(Datagram datagram)
    {
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
            datagram == null || !ReferenceEquals(datagram.Peer, _bridge.Peer) ||
            !_bridge.IsGameplayActive || !PlayerStatFrame.Matches(datagram.Payload.Span)) return;
        try
        {
            RequireCurrent();
            if (!PlayerStatFrame.TryRead(datagram.Payload.Span, out var frame) ||
                frame.MigrationId != _bridge.Plan.Id || frame.Generation != _bridge.Plan.Generation ||
                frame.NetworkId != _bridge.NetworkId || frame.Sequence <= _receiveSequence) return;
            // The receive sequence advances before the staleness checks, so a frame dropped here
            // for old intake or life still blocks every older frame.
            _receiveSequence = frame.Sequence;
            if (frame.IntakeTransaction < _minimumIntake || frame.LifeSequence < CompletedLifeSequence) return;
            _pending = frame;
            _hasPending = true;
        }
        catch (Exception exception)
        {
            Fail("Stat reception failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Decides the pending frame's fate in order: drop it if its life sequence is behind, hold it
    /// while a life action is open or its life sequence is ahead, drop it if its intake is behind,
    /// hold it if its intake is ahead, hold it until the native life state matches, otherwise apply
    /// it. Example: with minimum intake 5, a frame carrying intake 6 waits until TryProjectIntake
    /// raises the minimum to 6.
    /// </summary>
    private bool ApplyPending(out string detail)
    {
        detail = "The latest stat frame is awaiting its consumption or life presentation.";
        if (!_hasPending) return true;
        if (_pending.LifeSequence < CompletedLifeSequence)
        {
            _hasPending = false;
            return true;
        }
        if (_lifePending || _pending.LifeSequence != CompletedLifeSequence)
        {
            AwaitingLifePresentation = true;
            return true;
        }
        if (_pending.IntakeTransaction < _minimumIntake)
        {
            _hasPending = false;
            return true;
        }
        if (_pending.IntakeTransaction != _minimumIntake) return true;
        AwaitingLifePresentation = !_pending.Values.LifeMatches(_stats);
        if (AwaitingLifePresentation) return true;
        var body = _pending;
        // Applying requires the lifecycle to release the source input hold first; a refusal is
        // treated as a failure rather than a retry.
        if (!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(_bridge, out detail))
            throw new InvalidOperationException(
                "Authoritative stats could not yield the source body hold: " + detail);
        if (!body.Values.TryApply(_stats))
            throw new InvalidOperationException("Authoritative stat readback failed.");
        // Taking the frame's values as the expected snapshot keeps later SourceNumbersCurrent
        // checks from flagging this write as a competing writer.
        _expected = body.Values;
        _appliedSequence = body.Sequence;
        _hasPending = false;
        detail = "Authoritative stats projected once to the retained native objects.";
        return true;
    }

    /// <summary>
    /// Exposes the pending frame only once its intake matches the local intake boundary; the
    /// sequence returned is the frame's stat sequence.
    /// </summary>
    internal bool TryReadPendingLife(out UInt64 sequence, out PlayerStatValues values)
    {
        sequence = 0;
        values = default;
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
            _bridge.IsServer || !_hasPending || _pending.IntakeTransaction != _minimumIntake) return false;
        sequence = _pending.Sequence;
        values = _pending.Values;
        return true;
    }

    /// <summary>
    /// Projects a local consumption ahead of the server's frame. The frame must be a ConsumeProject
    /// action for this bridge with a transaction above the current minimum, and its Before numbers
    /// must equal the expected intake. The minimum is raised first; if the server frame for that
    /// transaction is already pending and its life state matches, it is applied instead of the
    /// local projection.
    /// </summary>
    internal bool TryProjectIntake(in PlayerConsumptionFrame frame)
    {
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
            _bridge.IsServer || _pumping || _lifePending || !_bridge.IsGameplayActive ||
            frame.Action.Kind != PlayerInventoryMessage.ConsumeProject ||
            frame.Action.MigrationId != _bridge.Plan.Id || frame.Action.Generation != _bridge.Plan.Generation ||
            frame.Action.NetworkId != _bridge.NetworkId ||
            frame.Action.Transaction <= _minimumIntake) return false;
        // Marks the call as pumping so TryPump, TryBeginLife and the life checks refuse to
        // interleave with it.
        _pumping = true;
        try
        {
            RequireCurrent();
            if (!SourceNumbersCurrent() || frame.Before != _expected.Intake) return false;
            _minimumIntake = frame.Action.Transaction;
            if (_hasPending && _pending.IntakeTransaction == _minimumIntake &&
                _pending.LifeSequence == CompletedLifeSequence &&
                _pending.Values.LifeMatches(_stats))
                return ApplyPending(out _);
            if (!InventoryConsumption.TryProjectIntake(_stats, frame.Before, frame.After)) return false;
            // Recapturing after the local projection makes the projected intake the new baseline.
            _expected = PlayerStatValues.Capture(_stats);
            if (!_expected.IsValid) throw new InvalidOperationException(
                "Consumption left invalid projected stats.");
            return true;
        }
        catch (Exception exception)
        {
            Fail("Consumption/stat ordering failed: " + exception.Message);
            return false;
        }
        finally { _pumping = false; }
    }

    /// <summary>
    /// Compares a fresh capture with the expected snapshot. The two masks are complementary, so
    /// flag bits under 0x00FF00F0 are copied from the expected snapshot and never compared, while
    /// every other field and flag bit must match exactly.
    /// </summary>
    internal bool SourceNumbersCurrent()
    {
        if (_bridge.IsServer || IsDisposed || FailureReason != null ||
            Environment.CurrentManagedThreadId != _thread) return false;
        RequireCurrent();
        var observed = PlayerStatValues.Capture(_stats);
        var expected = observed;
        expected = expected with { Flags = (observed.Flags & 0xFF00FF0Fu) | (_expected.Flags & 0x00FF00F0u) };
        return expected == _expected;
    }

    /// <summary>
    /// Throws unless the actor, its vitals and all nine Stat objects are the same live native
    /// objects captured at construction, the native stats and vitals components are disabled, no
    /// consumption health owner is hooked on the vitals, and the side-specific binding still points
    /// at them.
    /// </summary>
    private unsafe void RequireCurrent()
    {
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
            _bridge.IsDisposed || !_bridge.TryReadCurrentTarget(out var target) ||
            !Live(_stats) || !Live(_vitals) || _stats.enabled || _vitals.enabled ||
            _stats.GetInstanceID() != _statsId || _vitals.GetInstanceID() != _vitalsId ||
            _stats.gameObject.scene.handle != _scene ||
            _stats._vitals?.Pointer != _vitals.Pointer || Dortelio.Sons.Combat.StrictCombatLifeHooks.HasConsumptionHealthOwner(_vitals))
            throw new InvalidOperationException("The stat stream lost its exact actor or exclusive numeric clocks.");
        if (_bridge.IsServer)
        {
            if (_carrier == null || _carrier.IsDisposed || _carrier.Entity?.Pointer != target.Pointer ||
                _carrier.Entity.gameObject.Pointer != _root ||
                !_carrier.TryReadRestoredServerStats(out var current) ||
                current.Pointer != _stats.Pointer ||
                _consumption.IsDisposed || _consumption.IsFaulted)
                throw new InvalidOperationException("The authoritative stat actor retired.");
        }
        else
        {
            if (LocalPlayer.GameObject?.Pointer != _root ||
                LocalPlayer.Stats?.Pointer != _stats.Pointer ||
                !_source.TryReadStatProjectionActor(_bridge, out var current) ||
                current.Pointer != _stats.Pointer)
                throw new InvalidOperationException("The original source stat/HUD binding retired.");
        }
        // A null stat becomes a zero pointer, which the loop below rejects like a replaced object.
        IntPtr* pointers = stackalloc IntPtr[9];
        pointers[0] = _vitals._health == null ? 0 : _vitals._health.Pointer;
        pointers[1] = _vitals._sickness == null ? 0 : _vitals._sickness.Pointer;
        pointers[2] = _vitals._stamina == null ? 0 : _vitals._stamina.Pointer;
        pointers[3] = _vitals._vitality == null ? 0 : _vitals._vitality.Pointer;
        pointers[4] = _vitals._hydration == null ? 0 : _vitals._hydration.Pointer;
        pointers[5] = _vitals._fullness == null ? 0 : _vitals._fullness.Pointer;
        pointers[6] = _vitals._rested == null ? 0 : _vitals._rested.Pointer;
        pointers[7] = _vitals._strength == null ? 0 : _vitals._strength.Pointer;
        pointers[8] = _vitals._temperature == null ? 0 : _vitals._temperature.Pointer;
        var native = new ReadOnlySpan<IntPtr>(pointers, 9);
        for (int i = 0; i < native.Length; i++)
            if (_statsIdentity[i] == null || _statsIdentity[i].WasCollected ||
                native[i] == 0 || native[i] != _statsIdentity[i].Pointer)
                throw new InvalidOperationException("A native Stat object was replaced.");
    }

    /// <summary>
    /// Requires a non-null wrapper whose native object was not collected and that Unity's own
    /// object test still treats as alive.
    /// </summary>
    private static bool Live(UnityEngine.Object value)
        => value != null && !value.WasCollected && value;

    /// <summary>
    /// Keeps only the first failure reason, but notifies the source on every call.
    /// </summary>
    private void Fail(string detail)
    {
        FailureReason ??= detail;
        _source?.FailStatProjection(this, FailureReason);
    }

    /// <summary>
    /// Must run on the owning thread; repeated calls return early. It removes the event
    /// subscriptions and drops any pending frame, but leaves the bound life owners in place.
    /// </summary>
    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId != _thread) throw new InvalidOperationException(
            "Retire stat projection on the game thread.");
        if (IsDisposed) return;
        IsDisposed = true;
        if (_registered)
        {
            _bridge.Retired -= Dispose;
            if (!_bridge.IsServer) Datagrams.Received -= Receive;
            _registered = false;
        }
        _hasPending = false;
    }

    internal uint CompletedLifeSequence { get; private set; }
    /// <summary>
    /// Server-side stat sequence last queued; reading it on the source side or while TryPump is
    /// running throws.
    /// </summary>
    internal uint LifePublishedSequence
    {
        get
        {
            RequireCurrent();
            if (!_bridge.IsServer || _pumping) throw new InvalidOperationException(
                "Burning commit crossed stat publication.");
            return _sendSequence;
        }
    }

    /// <summary>
    /// A frame is stale only when a burn commit is recorded, the frame carries that burn's life
    /// sequence, and its stat sequence is at or below the floor. Example: with burn life sequence 4
    /// and floor 10, life 4 with sequence 9 is stale, while sequence 11 or life 5 is current.
    /// </summary>
    private bool LifeStatFrameCurrent(in PlayerStatFrame frame)
        => _burnLifeSequence == 0 || frame.LifeSequence != _burnLifeSequence ||
            frame.Sequence > _burnStatFloor;

    /// <summary>
    /// After a verified burn commit, clears the flag bit with value 4 from the expected snapshot,
    /// records the burn's life sequence and stat floor, raises the receive sequence to the floor so
    /// Receive drops older frames, and discards a pending frame the floor makes stale.
    /// </summary>
    internal bool TryCompleteLifeBurning(
        PlayerLifePresentation owner, in PlayerLifeFrame ticket,
        in PlayerLifeBurnFrame receipt)
    {
        if (!LifeBurningNumbersCurrent(owner, in ticket, in receipt)) return false;
        _expected = _expected with { Flags = _expected.Flags & ~4u };
        _burnLifeSequence = ticket.Sequence;
        _burnStatFloor = receipt.StatSequenceFloor;
        _receiveSequence = Math.Max(_receiveSequence, receipt.StatSequenceFloor);
        if (_hasPending && !LifeStatFrameCurrent(in _pending)) _hasPending = false;
        return true;
    }

    /// <summary>
    /// Checks a burn commit against the open life ticket and the native stats. The expected
    /// snapshot must still carry the flag bit with value 4, and the native actor must not be on
    /// fire with a burn time of exactly zero. The fresh capture, with its masked flag bits replaced
    /// by the expected life value, must then equal the expected snapshot with that bit cleared.
    /// </summary>
    internal bool LifeBurningNumbersCurrent(
        PlayerLifePresentation owner, in PlayerLifeFrame ticket,
        in PlayerLifeBurnFrame receipt)
    {
        if (!ReferenceEquals(owner, _lifePresentation) || !_lifePending || ticket != _lifeTicket ||
            !receipt.MatchesCommand(in ticket) || receipt.Kind != PlayerLifeBurnMessage.Commit ||
            _pumping || _bridge.IsServer || IsDisposed || FailureReason != null ||
            Environment.CurrentManagedThreadId != _thread) return false;
        RequireCurrent();
        var before = _expected;
        before = before with { Flags = before.Flags & ~4u };
        var current = PlayerStatValues.Capture(_stats);
        if ((_expected.Flags & 4u) != 0 && !_stats._isOnFire && _stats._burnTime == 0f)
        {
            var expected = current;
            expected = expected with { Flags = (current.Flags & 0xFF00FF0Fu) | before.Life };
            return expected == before;
        }
        return false;
    }

    /// <summary>
    /// Server-only, before gameplay: binds the life authority once, and only one whose migration
    /// and actor network id match the bridge. Until bound, Publish rejects any life change.
    /// </summary>
    internal bool BindLife(PlayerBridge bridge, PlayerLifeAuthority owner)
    {
        if (!ReferenceEquals(bridge, _bridge) || !_bridge.IsServer ||
            _bridge.IsGameplayActive || owner is null || owner.IsDisposed || owner.FailureReason != null ||
            _lifeAuthority != null || owner.Migration != bridge.Plan.Id ||
            owner.ActorNetworkId != bridge.NetworkId || Environment.CurrentManagedThreadId != _thread ||
            IsDisposed || FailureReason != null) return false;
        RequireCurrent();
        _lifeAuthority = owner;
        return true;
    }

    /// <summary>
    /// Source-only, before gameplay: binds the life presentation once; later calls return false.
    /// </summary>
    internal bool BindLife(PlayerBridge bridge, PlayerLifePresentation owner)
    {
        if (!ReferenceEquals(bridge, _bridge) || _bridge.IsServer ||
            _bridge.IsGameplayActive || owner is null || _lifePresentation != null ||
            Environment.CurrentManagedThreadId != _thread || IsDisposed || FailureReason != null) return false;
        RequireCurrent();
        _lifePresentation = owner;
        return true;
    }

    /// <summary>
    /// Starts a life action on the source side. The ticket must be the next life sequence after the
    /// completed one and carry the current intake boundary, so a life action never overtakes an
    /// unprojected consumption. The numbers and burn time are written natively, while the expected
    /// flags keep the native life value captured beforehand until the action completes.
    /// </summary>
    internal bool TryBeginLife(
        PlayerLifePresentation owner, in PlayerLifeFrame ticket,
        in PlayerLifeValuesFrame values, out string detail)
    {
        detail = "Life projection awaits its exact ordered action and settled intake boundary.";
        if (!ReferenceEquals(owner, _lifePresentation) || owner is null || _lifePending ||
            _pumping || IsDisposed || FailureReason != null || _bridge.IsServer ||
            !_bridge.IsGameplayActive || Environment.CurrentManagedThreadId != _thread ||
            !ticket.IsValid || ticket.Kind != PlayerLifeMessage.Command ||
            ticket.MigrationId != _bridge.Plan.Id || ticket.Generation != _bridge.Plan.Generation ||
            ticket.NetworkId != _bridge.NetworkId ||
            ticket.Sequence != CompletedLifeSequence + 1UL ||
            !values.MatchesCommand(in ticket) || ticket.IntakeTransaction != _minimumIntake ||
            !_source.StatProjectionCanApply) return false;
        try
        {
            RequireCurrent();
            if (!SourceNumbersCurrent()) throw new InvalidOperationException(
                    "Life projection lost its exact numeric baseline or bounds.");
            _lifeTicket = ticket;
            _lifePending = true;
            uint before = PlayerStatValues.Capture(_stats).Life;
            if (!values.Values.TryApplyLifeNumbers(_stats)) throw new InvalidOperationException(
                    "The exact life numeric snapshot could not be projected.");
            _stats._burnTime = ticket.BurnTime;
            _expected = values.Values;
            _expected = _expected with { Flags = (values.Values.Flags & 0xFF00FF0Fu) | before };
            // Readback compares the native stats with the new expected snapshot, catching a write
            // that did not take.
            if (!SourceNumbersCurrent()) throw new InvalidOperationException(
                    "Life numeric readback failed.");
            detail = "Exact life numbers projected; native action completion is still required.";
            return true;
        }
        catch (Exception exception)
        {
            Fail(exception.Message);
            detail = FailureReason;
            return false;
        }
    }

    /// <summary>
    /// Finishes the open life action once the native state reaches the ticket's phase: downed means
    /// died, downed and not healing; reviving means alive, not downed and not healing. A respawn or
    /// final death in progress, or any other phase, leaves it open and returns false.
    /// </summary>
    internal bool TryCompleteLife(PlayerLifePresentation owner, in PlayerLifeFrame ticket, out string detail)
    {
        detail = "Life projection requires the retained native action and exact final readback.";
        if (!ReferenceEquals(owner, _lifePresentation) || owner is null || !_lifePending ||
            ticket != _lifeTicket || _pumping || IsDisposed || FailureReason != null ||
            Environment.CurrentManagedThreadId != _thread) return false;
        try
        {
            RequireCurrent();
            if (!SourceNumbersCurrent()) throw new InvalidOperationException(
                    "A life callback changed unowned numeric storage.");
            bool complete = ticket.Phase switch
            {
                PlayerLifePhase.Downed => _vitals._hasDied && _stats._playerIsDowned &&
                    _stats._dyingState == PlayerStats.DyingState.Downed &&
                    !_stats._healing && !_stats._isHealing,
                PlayerLifePhase.Reviving => !_vitals._hasDied && !_stats._playerIsDowned &&
                    _stats._dyingState == PlayerStats.DyingState.Alive &&
                    !_stats._healing && !_stats._isHealing,
                _ => false
            };
            if (complete && (_stats._respawning || _stats._doFinalDeath)) complete = false;
            if (!complete) return false;
            // Only now do the expected flags take the native life value, which TryBeginLife held
            // back.
            _expected = _expected with { Flags = (_expected.Flags & 0xFF00FF0Fu) |
                PlayerStatValues.Capture(_stats).Life };
            // Completing the life sequence lets ApplyPending accept frames for it; the checked
            // cast throws if the ticket sequence exceeds uint range.
            CompletedLifeSequence = checked((uint)ticket.Sequence);
            _lifePending = false;
            AwaitingLifePresentation = false;
            // A pending frame from an earlier life, or one made stale by the burn floor, is
            // dropped.
            if (_hasPending && (_pending.LifeSequence < CompletedLifeSequence ||
                !LifeStatFrameCurrent(in _pending))) _hasPending = false;
            detail = "Exact native life completion and numeric readback retained.";
            return true;
        }
        catch (Exception exception)
        {
            Fail(exception.Message);
            detail = FailureReason;
            return false;
        }
    }
}
