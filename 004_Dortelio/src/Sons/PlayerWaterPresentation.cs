/*
 * Carries a migrated player's water-contact state across a bridge between a server and a source
 * peer. The server side reads the native sensor's carrier sample and publishes sequenced frames.
 * The source side keeps only newer frames and projects them onto the retained native sensor, while
 * input stays held until a fresh sample is applied. On the source, Harmony prefixes on the
 * original water consumers make the outermost consumer call pump the presentation, and an owned
 * continuation replaces the native in-water update. Swimming entry is a separate handshake: the
 * server resends a committed edge until the source acknowledges it after a settled held-item drop.
 * Everything is pinned to the constructing thread, and the first recorded failure reason
 * deactivates the instance.
 */
using System;
using HarmonyLib;
using System.Diagnostics;
using Endnight.Utilities;
using UnityEngine;

namespace Dortelio.Sons;

internal sealed partial class PlayerWaterPresentation : IDisposable
{
    /// <summary>
    /// All three intervals are in Stopwatch ticks, so they compare directly with GetTimestamp
    /// differences. With a 10,000,000 Hz frequency they are 200,000, 1,000,000 and 2,500,000 ticks.
    /// </summary>
    static readonly long SendInterval = Stopwatch.Frequency / 50;
    static readonly long HeartbeatInterval = Stopwatch.Frequency / 10;
    /// <summary>
    /// A received sample stays fresh for a quarter second after it arrives. Fresh, activation and
    /// the source input hold all depend on this window.
    /// </summary>
    static readonly long SampleLifetime = Stopwatch.Frequency / 4;
    readonly PlayerBridge _bridge;
    /// <summary>
    /// The factories set exactly one of these: the server path passes a continuation with no
    /// source, and the source path the reverse. Later code picks between them by _bridge.IsServer
    /// and dereferences them with the null-forgiving operator.
    /// </summary>
    readonly PlayerWaterContactAuthority.ServerContinuation? _server;
    readonly PlayerWaterContactAuthority? _source;
    /// <summary>
    /// Captured at construction. Every entry point compares the current thread against it and
    /// refuses or throws on any other thread.
    /// </summary>
    readonly int _thread = Environment.CurrentManagedThreadId;
    bool _active, _pumping, _registered, _hasPending;
    ulong _sendSequence, _receiveSequence;
    /// <summary>
    /// On the server, _contactGeneration counts changes of the published contact bytes. On the
    /// source, it holds the newest generation received, and _appliedContactGeneration holds the one
    /// actually projected.
    /// </summary>
    ulong _contactGeneration, _sentContactGeneration, _appliedContactGeneration;
    /// <summary>
    /// _receiveFrame starts at -1 so the first frame passes the no-older-frame check.
    /// </summary>
    long _nextSend, _sentAt, _receivedAt; int _receiveFrame = -1;
    Collider? _hit; int _hitId, _hitScene;
    /// <summary>
    /// _receiveContact and _appliedContact are slices of received datagram payloads rather than
    /// copies made here.
    /// </summary>
    byte[]? _sendContact; ReadOnlyMemory<byte> _receiveContact, _appliedContact;
    PlayerWaterContactSample? _lastSent; PlayerWaterPresentationFrame _pending;
    internal bool IsDisposed { get; private set; }
    internal bool IsActive => _active && !IsDisposed && FailureReason == null;
    internal string? FailureReason { get; private set; }
    internal bool HasAppliedSample { get; private set; }
    internal PlayerWaterContactSample AppliedSample { get; private set; }
    internal ulong AppliedSequence { get; private set; }
    /// <summary>
    /// Always false on the server. On the source it holds while the instance is inactive or
    /// unscheduled, before any sample is applied, while a received frame awaits projection, or once
    /// the last sample has gone stale.
    /// </summary>
    internal bool RequiresSourceInputHold => !_bridge.IsServer &&
        (!IsActive || !IsSourceSchedulePrepared || !HasAppliedSample || _hasPending || !Fresh());

    PlayerWaterPresentation(PlayerBridge bridge, PlayerWaterContactAuthority.ServerContinuation? server,
        PlayerWaterContactAuthority? source)
    {
        _bridge = bridge; _server = server; _source = source;
    }

    /// <summary>
    /// Refuses without side effects when the bridge is not an inactive server bridge or the
    /// continuation already has a presentation. It also refuses when the carrier's source network
    /// id differs from the plan's old id. On success it links itself into contacts._presentation,
    /// so a second prepare for the same continuation fails.
    /// </summary>
    internal static bool TryPrepareServer(PlayerBridge bridge,
        PlayerWaterContactAuthority.ServerContinuation contacts,
        out PlayerWaterPresentation? presentation, out string detail)
    {
        presentation = null;
        detail = "Water publication requires the exact prepared bridge and native server sensor owner.";
        if (bridge == null || !bridge.IsServer || bridge.IsGameplayActive ||
            contacts == null || contacts._presentation != null ||
            contacts.Carrier.Profile.SourceNetworkId != bridge.Plan.OldNetworkId)
            return false;
        PlayerWaterPresentation? candidate = null;
        try { candidate = new(bridge, contacts, null);
            // RequireCurrent runs before Register, so a retired bridge throws before any handler
            // is attached. Dispose in the catch removes whatever registration did happen.
            candidate.RequireCurrent(); candidate.Register();
            contacts._presentation = candidate; presentation = candidate;
            detail = "Native water publisher prepared; no sample sent and no simulation activated.";
            return true;
        }
        catch (Exception exception) { candidate?.Dispose();
            detail = "Water publisher preparation refused: " + exception.Message; return false; }
    }

    /// <summary>
    /// The source counterpart requires an inactive client bridge and a retired sensor that still
    /// matches the bridge. The sensor may still refuse the binding, in which case the candidate is
    /// disposed so its event subscriptions do not outlive the refusal.
    /// </summary>
    internal static bool TryPrepareSource(PlayerBridge bridge,
        PlayerWaterContactAuthority retiredSource,
        out PlayerWaterPresentation? presentation, out string detail)
    {
        presentation = null;
        detail = "Water presentation requires the same retired sensor, retained rig and prepared migration bridge.";
        if (bridge == null || bridge.IsServer || bridge.IsGameplayActive ||
            retiredSource == null || !retiredSource.MatchesPresentationSource(bridge))
            return false;
        PlayerWaterPresentation? candidate = null;
        try { candidate = new(bridge, null, retiredSource);
            candidate.RequireCurrent(); candidate.Register();
            if (!retiredSource.TryBindPresentation(candidate)) { candidate.Dispose(); return false; }
            presentation = candidate;
            detail = "Retired native sensor bound without the old attachment; controls remain held pending an authoritative sample.";
            return true;
        }
        catch (Exception exception) { candidate?.Dispose();
            detail = "Water source preparation refused: " + exception.Message; return false; }
    }

    /// <summary>
    /// Dispose is tied to bridge retirement. Receive sees every datagram and filters by peer
    /// itself.
    /// </summary>
    void Register() { _bridge.Retired += Dispose; Datagrams.Received += Receive; _registered = true; }

    /// <summary>
    /// Refused while inside a pump or a hooked consumer, during a fixed step, off-thread, before
    /// gameplay is active, or before the swimming route is bound. Once active, later calls simply
    /// pump.
    /// </summary>
    internal bool TryActivate(out string detail)
    {
        detail = FailureReason ?? "Water activation awaits the completed bridge and first fresh authoritative sample.";
        if (IsDisposed || FailureReason != null || _pumping || _consumerDepth != 0 || Time.inFixedTimeStep ||
            Environment.CurrentManagedThreadId != _thread || !_bridge.IsGameplayActive ||
            !SwimmingTransitionsPrepared) return false;
        if (IsActive) return TryPump(out detail);
        try
        {
            RequireCurrent();
            if (_bridge.IsServer) { if (!_server!.IsActive) return false; }
            else { RequireSourceScheduleCurrent();
                // The source needs a fresh pending frame to activate. Freshness is rechecked after
                // ApplyPending so a sample that expired during projection does not arm the
                // instance.
                if (!_hasPending || !Fresh()) return false; ApplyPending();
                if (!Fresh()) return false; }
            _active = true;
            detail = _bridge.IsServer ? "Exact native water publisher activated."
                : "First authoritative water sample applied; original-consumer scheduling is armed, but native body/input release remains parent-owned.";
            return true;
        }
        catch (Exception exception) { Fail(exception.Message); detail = FailureReason!; return false; }
    }

    /// <summary>
    /// Order per pump: identity check, then swimming transitions, then either server publication or
    /// source projection. _pumping blocks re-entry while a pump is running and is cleared in
    /// finally even when it throws.
    /// </summary>
    internal bool TryPump(out string detail)
    {
        detail = FailureReason ?? "Water presentation is not active.";
        // The source may pump inside a fixed step because hooked FixedUpdate consumers call it
        // there. The server may not.
        if (!IsActive || _pumping || _consumerDepth != 0 || Environment.CurrentManagedThreadId != _thread ||
            (_bridge.IsServer && Time.inFixedTimeStep) || !_bridge.IsGameplayActive) return false;
        _pumping = true;
        try
        {
            RequireCurrent();
            if (!PumpSwimmingTransitions(out detail)) return false;
            if (_bridge.IsServer) return Publish(out detail);
            RequireSourceScheduleCurrent();
            // If the native sensor no longer shows the last applied sample and contact, something
            // else wrote to it, and the instance fails rather than overwrite silently.
            if (HasAppliedSample && !_source!.PresentationValuesMatch(AppliedSample, _hit))
                throw new InvalidOperationException("A competing writer or retired contact changed source water presentation.");
            if (!Fresh()) { detail = "Authoritative water presentation expired; keep controls held and await a fresh sample.";
                return false; }
            if (_hasPending) ApplyPending();
            // A null contact counts as current. A retained collider that was destroyed, replaced
            // or unloaded fails the pump.
            if (!HitCurrent()) throw new InvalidOperationException(
                "The authoritative water contact retired before its replacement observation arrived.");
            if (!Fresh()) { detail = "Authoritative water presentation expired during projection; retain the real source hold.";
                return false; }
            detail = "Current server water observation retained on the original sensor; no local sensor work resumed.";
            return true;
        }
        catch (Exception exception) { Fail(exception.Message); detail = FailureReason!; return false; }
        finally { _pumping = false; }
    }

    /// <summary>
    /// Server side: sends the carrier's current water sample at most every 20 ms, and an unchanged
    /// one again every 100 ms. A changed contact identity starts a new contact generation.
    /// </summary>
    bool Publish(out string detail)
    {
        // A failed carrier read throws, so TryPump records it as the failure reason.
        if (!_server!.TryRead(out var sample, out detail)) throw new InvalidOperationException(detail);
        // A fresh buffer is filled on each call and compared bytewise with the last one. Any
        // difference adopts it and bumps the generation, so the first call moves the generation
        // from 0 to 1.
        var contact = new byte[PlayerWaterPresentationFrame.ContactLength];
        _server.WritePresentationContact(contact);
        if (_sendContact == null || !_sendContact.AsSpan().SequenceEqual(contact))
        { _sendContact = contact; _contactGeneration++; }
        var now = Stopwatch.GetTimestamp();
        // A sample counts as unchanged when it equals the last sent one except for its Frame
        // number and the contact generation has not moved since.
        var unchanged = _lastSent is { } last && last with { Frame = sample.Frame } == sample &&
            _sentContactGeneration == _contactGeneration;
        // Sends are rate-limited to one per SendInterval even when the sample changed. An
        // unchanged sample is resent only once the heartbeat elapses: 50 ms after the last send it
        // is skipped, and at 100 ms it goes again.
        if (now < _nextSend || (unchanged && now - _sentAt < HeartbeatInterval))
        { detail = "No water sample is due."; return true; }
        Span<byte> payload = stackalloc byte[PlayerWaterPresentationFrame.Length];
        // The frame carries the next sequence number, but _sendSequence is advanced only after the
        // transport queues it.
        new PlayerWaterPresentationFrame(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId,
            _sendSequence + 1, _contactGeneration, sample).Write(payload, _sendContact);
        var result = Datagrams.Send(_bridge.Peer, payload);
        // A full window is retried on the next pump with the same sequence.
        if (result == DatagramSendResult.WindowFull) { detail = "Water publication window full."; return true; }
        if (result != DatagramSendResult.Queued)
            throw new InvalidOperationException("Water publication transport unavailable: " + result);
        // These fields are updated only on a queued send, so skipped or window-full calls leave
        // the heartbeat and rate-limit timers untouched.
        _sendSequence++; _lastSent = sample; _sentContactGeneration = _contactGeneration;
        _sentAt = now; _nextSend = now + SendInterval;
        detail = "Current carrier water sample published.";
        return true;
    }

    /// <summary>
    /// Ignores datagrams from other peers and anything arriving after disposal or failure. Both
    /// sides route swimming transition frames here, while presentation frames are only consumed on
    /// the source.
    /// </summary>
    void Receive(Datagram datagram)
    {
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
            datagram == null || !ReferenceEquals(datagram.Peer, _bridge.Peer)) return;
        try
        {
            if (PlayerWaterTransitionFrame.Matches(datagram.Payload.Span)) { RequireCurrent(); ReceiveSwimmingTransition(datagram); return; }
            if (_bridge.IsServer || !PlayerWaterPresentationFrame.Matches(datagram.Payload.Span)) return;
            RequireCurrent();
            // A frame must match the migration id, generation and network id. It must also have a
            // strictly higher sequence, a frame number no older, and a contact generation no older
            // than the last accepted. For example, after sequence 7, a repeat of 7 is dropped and
            // 8 is accepted.
            if (!PlayerWaterPresentationFrame.TryRead(datagram.Payload.Span, out var frame) ||
                frame.MigrationId != _bridge.Plan.Id || frame.Generation != _bridge.Plan.Generation ||
                frame.NetworkId != _bridge.NetworkId || frame.Sequence <= _receiveSequence ||
                frame.Sample.Frame < _receiveFrame || frame.ContactGeneration < _contactGeneration) return;
            // Everything from byte 96 onward is taken as the contact identity. A repeat of the
            // same contact generation must carry identical bytes, otherwise the stream is treated
            // as corrupted.
            var identity = datagram.Payload.Slice(96);
            if (frame.ContactGeneration == _contactGeneration && !_receiveContact.Span.SequenceEqual(identity.Span))
                throw new InvalidOperationException("An authoritative water contact generation changed identity.");
            _receiveSequence = frame.Sequence; _receiveFrame = frame.Sample.Frame;
            _contactGeneration = frame.ContactGeneration; _receiveContact = identity;
            // Reception only stores the frame and its arrival time. Projection onto the native
            // sensor happens later in a pump or activation, on the game loop.
            _pending = frame; _hasPending = true; _receivedAt = Stopwatch.GetTimestamp();
        }
        catch (Exception exception) { Fail("Water reception failed: " + exception.Message); }
    }

    /// <summary>
    /// For the first sample or a new contact generation, the collider is resolved afresh from the
    /// identity bytes. Within the same generation, the retained collider is reused, but only if the
    /// identity bytes are unchanged and the collider is still current.
    /// </summary>
    void ApplyPending()
    {
        var frame = _pending;
        var target = _hit;
        if (!HasAppliedSample || frame.ContactGeneration != _appliedContactGeneration)
            target = PlayerWaterContactAuthority.ResolvePresentationContact(_receiveContact.Span);
        else if (!_appliedContact.Span.SequenceEqual(_receiveContact.Span) || !HitCurrent())
            throw new InvalidOperationException("The projected water contact identity changed.");
        // Movement validation brackets the native write, so a projection that disturbs the source
        // movement binding throws before any bookkeeping is updated.
        _sourceMovement!.ValidateSourceWaterProjection(this);
        _source!.ApplyPresentation(this, frame.Sample, target);
        _sourceMovement.ValidateSourceWaterProjection(this);
        // Bookkeeping follows the write. If ApplyPending throws, _hasPending stays true and the
        // instance has already failed.
        RetainHit(target); _appliedContactGeneration = frame.ContactGeneration;
        _appliedContact = _receiveContact; AppliedSample = frame.Sample;
        AppliedSequence = frame.Sequence; HasAppliedSample = true; _hasPending = false;
    }

    /// <summary>
    /// A zero _receivedAt means nothing has been received yet, so the instance is never fresh
    /// before the first frame.
    /// </summary>
    bool Fresh() => _receivedAt != 0 && Stopwatch.GetTimestamp() - _receivedAt < SampleLifetime;
    /// <summary>
    /// The instance id and scene handle are stored alongside the reference so HitCurrent can detect
    /// a different object or scene behind the same reference.
    /// </summary>
    void RetainHit(Collider? hit) { _hit = hit; _hitId = hit is null ? 0 : hit.GetInstanceID();
        _hitScene = hit is null ? 0 : hit.gameObject.scene.handle; }
    bool HitCurrent() => _hit is null || (Live(_hit) && _hit.GetInstanceID() == _hitId &&
        _hit.gameObject.scene.handle == _hitScene && _hit.gameObject.scene.isLoaded);

    /// <summary>
    /// Throws unless the instance is alive, on its thread, and the bridge still reads a current
    /// target. On the server, the carrier entity must point at that target and its profile must
    /// match the plan's network, prefab and state ids. On the source, the retained sensor must
    /// still match the bridge.
    /// </summary>
    void RequireCurrent()
    {
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
            _bridge.IsDisposed || !_bridge.TryReadCurrentTarget(out var target))
            throw new InvalidOperationException("The exact authenticated water bridge retired.");
        if (_bridge.IsServer)
        {
            if (_server!.Carrier.Entity?.Pointer != target.Pointer ||
                _server.Carrier.Profile.SourceNetworkId != _bridge.Plan.OldNetworkId ||
                _server.Carrier.Profile.PrefabId != _bridge.Plan.PrefabId ||
                _server.Carrier.Profile.StateTypeId != _bridge.Plan.StateTypeId)
                throw new InvalidOperationException("Water publisher lost the exact migrated server actor.");
            _server.RequireCurrent(); return;
        }
        if (!_source!.MatchesPresentationSource(_bridge))
            throw new InvalidOperationException("The retained source sensor, original control rig or migration identity changed.");
    }
    /// <summary>
    /// Requires a non-null reference whose WasCollected is false and whose UnityEngine.Object
    /// boolean conversion is true.
    /// </summary>
    static bool Live(UnityEngine.Object? value) => value is not null && !value.WasCollected && value;
    /// <summary>
    /// Only the first failure is kept. Later failures do not overwrite it.
    /// </summary>
    void Fail(string reason) => FailureReason ??= reason;
    /// <summary>
    /// Must run on the game thread even when raised by bridge retirement. Repeat calls return
    /// early, and the first call clears activity, releases the static schedule and unsubscribes
    /// both handlers.
    /// </summary>
    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Retire water presentation on its game thread.");
        if (IsDisposed) return;
        IsDisposed = true; _active = false; _hasPending = false;
        ReleaseSourceSchedule();
        if (_registered) { _bridge.Retired -= Dispose; Datagrams.Received -= Receive; _registered = false; }
    }

    /// <summary>
    /// The hooks are installed at most once per process. _scheduledSource is the single instance
    /// every hooked consumer serves, and hooks pass straight through while it is null.
    /// </summary>
    static bool _sourceHooksAttempted, _sourceHooksReady;
    static int _sourceHookThread;
    static PlayerWaterPresentation? _scheduledSource;
    PlayerClientMovement? _sourceMovement;
    FirstPersonCharacter? _sourceCharacter;
    PlayerAnimatorControl? _sourceAnimation;
    camFollowHead? _sourceCamera;
    int _sourceCharacterId, _sourceAnimationId, _sourceCameraId;
    /// <summary>
    /// Counts hooked consumer calls currently on the stack for this instance. It is nonzero only
    /// inside an original consumer, and activation and pumping refuse while it is.
    /// </summary>
    int _consumerDepth;
    internal bool IsSourceSchedulePrepared => !_bridge.IsServer && !IsDisposed &&
        FailureReason == null && _sourceHooksReady && _sourceMovement != null &&
        !_sourceMovement.IsDisposed && ReferenceEquals(_scheduledSource, this);

    /// <summary>
    /// Binds the source instance to the live local player's character, animator control, rigidbody,
    /// root object and camera follow. The rig must still be held and inactive, and no other
    /// instance may already be scheduled. Instance ids are recorded so later checks catch a
    /// replaced component.
    /// </summary>
    internal bool TryBindSourceMovement(PlayerBridge bridge, PlayerClientMovement movement,
        FirstPersonCharacter character, PlayerAnimatorControl animation, Rigidbody body,
        GameObject root, out string detail)
    {
        detail = "Bind water to the exact prepared source movement rig before activating its bridge.";
        if (Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep || IsDisposed ||
            FailureReason != null || _active || _bridge.IsServer || !ReferenceEquals(bridge, _bridge) ||
            _bridge.IsGameplayActive || _sourceMovement != null || _scheduledSource != null ||
            movement == null || !movement.IsPrepared) return false;
        try
        {
            RequireCurrent();
            if (!SameSourceObject(character, TheForest.Utils.LocalPlayer.FpCharacter) ||
                !SameSourceObject(animation, TheForest.Utils.LocalPlayer.AnimControl) ||
                !SameSourceObject(body, TheForest.Utils.LocalPlayer.Rigidbody) ||
                !SameSourceObject(root, TheForest.Utils.LocalPlayer.GameObject) ||
                !Live(TheForest.Utils.LocalPlayer.CamFollowHead)) return false;
            // Hook installation happens before any field is written, so a refusal leaves this
            // instance unbound.
            if (!TryInstallSourceHooks(out detail)) return false;
            _sourceCharacter = character; _sourceCharacterId = character.GetInstanceID();
            _sourceAnimation = animation; _sourceAnimationId = animation.GetInstanceID();
            _sourceCamera = TheForest.Utils.LocalPlayer.CamFollowHead;
            _sourceCameraId = _sourceCamera.GetInstanceID();
            _sourceMovement = movement; _scheduledSource = this;
            detail = "Exact original water consumers bound while the rig is held; no callbacks, physics or input were resumed.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Source water scheduling preparation refused: " + exception.Message; return false;
        }
    }

    /// <summary>
    /// The first call decides for the whole process. Later calls return that earlier result, but
    /// only on the thread that installed the hooks. Because _sourceHooksAttempted is set before the
    /// Harmony and build checks, a refusal there is permanent.
    /// </summary>
    static bool TryInstallSourceHooks(out string detail)
    {
        detail = "Recognized original water-consumer hooks are unavailable.";
        if (_sourceHooksAttempted) return _sourceHooksReady && Environment.CurrentManagedThreadId == _sourceHookThread;
        _sourceHooksAttempted = true;
        if (Loader.HarmonySupport.CreateState()?.SafeForHarmonyPatches != true || !Loader.GameBuild.IsRecognized) return false;
        HarmonyLib.Harmony? harmony = null;
        try
        {
            // Every recognized non-Entity consumer of the native water sensor.
            var methods = new[]
            {
                QualifySourceConsumer(typeof(FirstPersonCharacter), "Update", 0x2F7E640),
                QualifySourceConsumer(typeof(FirstPersonCharacter), "FixedUpdate", 0x2F7FF20),
                QualifySourceConsumer(typeof(PlayerAnimatorControl), "Update", 0x35A2D90),
                QualifySourceConsumer(typeof(PlayerAnimatorControl), "FixedUpdate", 0x35A44D0),
                QualifySourceConsumer(typeof(PlayerAnimatorControl), "LateUpdate", 0x35A4CF0),
                QualifySourceConsumer(typeof(PlayerAnimatorControl), "OnAnimatorMove", 0x35A5B50),
                QualifySourceConsumer(typeof(PlayerAnimatorControl), "UpdateInWaterControl", 0x35B9DB0),
                QualifySourceConsumer(typeof(PlayerAnimatorControl), "GetWaterLevel", 0x35BC120,
                    typeof(float).MakeByRefType(), typeof(Vector3).MakeByRefType(),
                    typeof(Vector3).MakeByRefType()),
                QualifySourceConsumer(typeof(camFollowHead), "UpdateCamPosition", 0x3595FD0),
                QualifySourceConsumer(typeof(camFollowHead), "DoCamFollow", 0x35962A0),
                QualifySourceConsumer(typeof(SimpleMouseRotator), "Update", 0x2F911A0),
            };
            // The hook thread is recorded before patching. The prefix compares against it and
            // ignores calls from any other thread.
            _sourceHookThread = Environment.CurrentManagedThreadId;
            harmony = new("com.solmerel.sotf.endnightloader.sons-player-source-water-consumers");
            // Each consumer gets a prefix at priority 900 and a finalizer. The finalizer runs even
            // when the original throws, which keeps _consumerDepth balanced.
            foreach (var method in methods)
                harmony.Patch(method, new(typeof(PlayerWaterPresentation),
                    nameof(BeforeSourceConsumer)) { priority = 900 },
                    finalizer: new(typeof(PlayerWaterPresentation), nameof(FinishSourceConsumer)));
            // The native swimming prefix is added through the same Harmony instance, so
            // UnpatchSelf in the catch removes it along with the consumer patches.
            InstallNativeSwimming(harmony);
            _sourceHooksReady = true;
            return true;
        }
        catch (Exception exception)
        {
            try { harmony?.UnpatchSelf(); } catch (Exception) { }
            detail = "Source water-consumer hooks refused: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Beyond IsSourceSchedulePrepared, this requires the hook thread and a movement binding that
    /// still names this instance. Character, animator control and camera must each still be the
    /// retained object with its recorded instance id.
    /// </summary>
    void RequireSourceScheduleCurrent()
    {
        if (!IsSourceSchedulePrepared || Environment.CurrentManagedThreadId != _sourceHookThread ||
            !_sourceMovement!.WaterBindingCurrent(this) ||
            !SourceIdentity(_sourceCharacter, _sourceCharacterId, TheForest.Utils.LocalPlayer.FpCharacter) ||
            !SourceIdentity(_sourceAnimation, _sourceAnimationId, TheForest.Utils.LocalPlayer.AnimControl) ||
            !SourceIdentity(_sourceCamera, _sourceCameraId, TheForest.Utils.LocalPlayer.CamFollowHead))
            throw new InvalidOperationException("The exact original source water-consumer schedule retired.");
    }

    /// <summary>
    /// Does nothing when an earlier prefix already skipped the original, or when the consumer
    /// belongs to another object. Only the outermost owned call, at depth 0, pumps: it services the
    /// movement's input hold if one is pending, otherwise the presentation. __state is set only
    /// after the depth increment, so the finalizer decrements exactly what was incremented.
    /// </summary>
    static void BeforeSourceConsumer(Component __instance, bool __runOriginal,
        out PlayerWaterPresentation? __state)
    {
        __state = null;
        var owner = _scheduledSource;
        if (!__runOriginal || !_sourceHooksReady || owner == null || owner.IsDisposed ||
            Environment.CurrentManagedThreadId != _sourceHookThread) return;
        try
        {
            if (!owner.OwnsSourceConsumer(__instance)) return;
            if (owner._consumerDepth == 0 && owner.IsActive)
            {
                if (owner._sourceMovement!.HasSourceInputHold) owner._sourceMovement.PumpSourceInputHold(out _);
                else owner.TryPump(out _);
            }
            owner._consumerDepth++; __state = owner;
        }
        catch (Exception exception)
        {
            // A scheduling exception fails the owner, but __state stays null, so the original
            // consumer still runs and no depth is undone.
            owner.Fail("Source water preconsumer scheduling failed: " + exception.Message);
        }
    }

    static void FinishSourceConsumer(PlayerWaterPresentation? __state)
    {
        if (__state != null) __state._consumerDepth--;
    }

    /// <summary>
    /// A component belongs to the schedule when it is the retained character, animator control or
    /// camera with its recorded id, or when the source movement claims it as a water view consumer.
    /// </summary>
    bool OwnsSourceConsumer(Component component) => SourceIdentity(
        _sourceCharacter, _sourceCharacterId, component) || SourceIdentity(
        _sourceAnimation, _sourceAnimationId, component) || SourceIdentity(
        _sourceCamera, _sourceCameraId, component) ||
        (_sourceMovement != null && _sourceMovement.OwnsWaterViewConsumer(component));
    static bool SourceIdentity(Component? retained, int id, Component? current) =>
        SameSourceObject(retained, current) && retained!.GetInstanceID() == id;
    /// <summary>
    /// Both objects must be live and share the same native pointer. Two different wrappers of one
    /// native object therefore match.
    /// </summary>
    static bool SameSourceObject(UnityEngine.Object? retained, UnityEngine.Object? current) =>
        Live(retained) && Live(current) && retained!.Pointer == current!.Pointer;

    /// <summary>
    /// The static owner is cleared only if it is this instance. The installed hooks stay and fall
    /// through because the owner is null.
    /// </summary>
    void ReleaseSourceSchedule()
    {
        if (ReferenceEquals(_scheduledSource, this)) _scheduledSource = null;
        _sourceMovement = null;
    }

    PlayerGroundMovement? _swimmingMotor;
    PlayerLifeAuthority? _swimmingLife;
    // Paired inventory/life route for the settled enabling drop.
    PlayerLifeRoute? _swimmingRoute;
    /// <summary>
    /// _swimmingCommit is the edge in progress. _swimmingApplied is the last edge the source
    /// applied, or on the server the last one the source acknowledged.
    /// </summary>
    PlayerWaterTransitionKey _swimmingCommit;
    PlayerWaterTransitionKey _swimmingApplied;
    bool _swimmingAckDue, _swimmingNativeAttempted, _swimmingNativeApplied, _swimmingSourceReleased;
    long _swimmingSentAt;
    /// <summary>
    /// On the server, a commit is pending until its Applied acknowledgement arrives. On the source,
    /// it is pending until the held drop is released, the acknowledgement is sent and the route
    /// reports no forced transition.
    /// </summary>
    internal bool HasPendingSwimmingTransition => _swimmingCommit.IsValid && (_bridge.IsServer
        ? _swimmingCommit != _swimmingApplied
        : !_swimmingSourceReleased || _swimmingAckDue ||
          (_swimmingRoute?.HasPendingForcedTransition ?? false));
    internal bool SwimmingNativeCallbackActive { get; private set; }

    internal bool MatchesSourceActionOwner(PlayerBridge bridge) =>
        Environment.CurrentManagedThreadId == _thread && !IsDisposed && FailureReason == null &&
        ReferenceEquals(bridge, _bridge) && !_bridge.IsServer && _source != null;
    /// <summary>
    /// A new commit may only be retained when there is none yet or the previous one is fully
    /// applied.
    /// </summary>
    internal bool CanRetainSwimmingCommit => !IsDisposed && FailureReason == null &&
        (!_swimmingCommit.IsValid || _swimmingCommit == _swimmingApplied);
    internal bool SwimmingTransitionsPrepared => _swimmingRoute != null &&
        (_bridge.IsServer ? _swimmingMotor != null : _nativeSwimmingPrepared);

    /// <summary>
    /// One-time server binding to the prepared motor, the life authority and a route without a
    /// source part. It must also be the same continuation this publisher was prepared with.
    /// </summary>
    internal bool TryBindServerSwimming(PlayerBridge bridge, PlayerGroundMovement motor,
        PlayerWaterContactAuthority.ServerContinuation contacts, PlayerLifeAuthority life,
        PlayerLifeRoute route, out string detail)
    {
        detail = "Bind the inactive publisher to its exact motor and paired life route.";
        if (!ReferenceEquals(bridge, _bridge) || !_bridge.IsServer || _bridge.IsGameplayActive ||
            IsDisposed || _active || FailureReason != null || _swimmingRoute != null ||
            !ReferenceEquals(contacts, _server) || motor?.IsPrepared != true || life == null ||
            route == null || route.Source != null || route.IsDisposed || route.FailureReason != null ||
            !route.MatchesWaterOwner(bridge, life) || Environment.CurrentManagedThreadId != _thread)
            return false;
        _swimmingMotor = motor; _swimmingLife = life; _swimmingRoute = route;
        return true;
    }

    /// <summary>
    /// Needs the movement already bound by TryBindSourceMovement and a route with a source part
    /// able to read its stat projection actor. It snapshots the native swimming graph last, so a
    /// refused snapshot leaves the route unbound.
    /// </summary>
    internal bool TryBindSourceSwimming(PlayerBridge bridge, PlayerClientMovement movement,
        PlayerLifeRoute route, out string detail)
    {
        detail = "Bind the exact source life receipt owner and qualified entry-only native executor while held.";
        if (!ReferenceEquals(bridge, _bridge) || _bridge.IsServer || _bridge.IsGameplayActive ||
            IsDisposed || _active || FailureReason != null || _swimmingRoute != null ||
            !ReferenceEquals(movement, _sourceMovement) || movement?.IsPrepared != true ||
            route?.Source == null || route.IsDisposed || route.FailureReason != null ||
            !route.Source.ForcedInventory.TryReadStatProjectionActor(bridge, out _) ||
            !route.MatchesWaterOwner(bridge, null) ||
            Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep ||
            !PrepareNativeSwimming(out detail)) return false;
        _swimmingRoute = route; return true;
    }

    /// <summary>
    /// Accepts only the next ordinal for this bridge and the current life generation: with ordinal
    /// 3 applied, only 4 is taken. Zeroing _swimmingSentAt makes the next pump send the commit
    /// immediately.
    /// </summary>
    internal bool RetainSwimmingCommit(PlayerGroundMovement motor,
        PlayerWaterTransition? edge, out string detail)
    {
        detail = "Publish only the exact motor's completed authoritative swimming edge.";
        if (!ReferenceEquals(motor, _swimmingMotor) || !CanRetainSwimmingCommit ||
            edge == null || !edge.Key.Matches(_bridge) || edge.Key.LifeGeneration != _swimmingLife!.LifeGeneration ||
            edge.Key.Ordinal != _swimmingApplied.Ordinal + 1 ||
            Environment.CurrentManagedThreadId != _thread) return false;
        _swimmingCommit = edge.Key; _swimmingSentAt = 0;
        return true;
    }

    internal bool IsSwimmingCommitApplied(PlayerWaterTransitionKey key) => _swimmingApplied == key;

    /// <summary>
    /// The server only records an Applied frame for its current commit. The source accepts
    /// Committed frames: a repeat of the applied key re-arms the acknowledgement in case it was
    /// lost, and older ordinals are ignored.
    /// </summary>
    void ReceiveSwimmingTransition(Datagram datagram)
    {
        PlayerWaterTransitionFrame frame;
        var data = datagram.Payload;
        if (!PlayerWaterTransitionFrame.TryRead(data.Span, out frame) || !frame.Key.Matches(_bridge) ||
            _swimmingRoute == null) return;
        if (_bridge.IsServer)
        {
            if (frame.Kind == PlayerWaterTransitionMessage.Applied && frame.Key == _swimmingCommit)
                _swimmingApplied = frame.Key;
            return;
        }
        if (frame.Kind != PlayerWaterTransitionMessage.Committed) return;
        if (frame.Key == _swimmingApplied) { _swimmingAckDue = true; return; }
        if (frame.Key.Ordinal <= _swimmingApplied.Ordinal) return;
        // While an edge is unfinished, a resend of the same key is a duplicate and anything else
        // throws.
        if (_swimmingCommit.IsValid && !_swimmingSourceReleased)
        {
            if (_swimmingCommit != frame.Key) throw new InvalidOperationException(
                "An unfinished swimming commit cannot be replaced.");
            return;
        }
        // A new edge must be the next ordinal. Its per-edge flags are reset so the native entry
        // and release run once for it.
        if (frame.Key.Ordinal != _swimmingApplied.Ordinal + 1)
            throw new InvalidOperationException("Swimming commits must arrive in retained edge order after paired release.");
        _swimmingCommit = frame.Key;
        _swimmingNativeAttempted = _swimmingNativeApplied = _swimmingSourceReleased = false;
    }

    /// <summary>
    /// On the server, the motor's entry release runs first, then an unacknowledged commit is resent
    /// at most once per heartbeat. On the source, the edge moves through several stages across
    /// pumps: wait for the settled held-drop receipt, reach an outer native-entry boundary, run the
    /// native entry once, pump the inventory entry to completion, release the drop, then
    /// acknowledge.
    /// </summary>
    bool PumpSwimmingTransitions(out string detail)
    {
        detail = "No retained swimming commit is due."; if (_swimmingRoute == null) return true;
        if (_swimmingRoute.IsDisposed || _swimmingRoute.FailureReason != null)
            throw new InvalidOperationException(_swimmingRoute.FailureReason ?? "Swimming life route retired.");
        if (_bridge.IsServer)
        {
            if (!_swimmingMotor!.PumpSwimmingEntryRelease(out detail)) return false;
            if (_swimmingCommit.IsValid && _swimmingCommit != _swimmingApplied &&
                (_swimmingSentAt == 0 || Stopwatch.GetTimestamp() - _swimmingSentAt >= HeartbeatInterval))
                SendSwimmingTransition(PlayerWaterTransitionMessage.Committed, _swimmingCommit, out _swimmingSentAt);
            return true;
        }
        if (!_swimmingCommit.IsValid) return true;
        if (!_swimmingNativeApplied)
        {
            if (!_swimmingRoute.Source.CanPrepareForcedDrop(_swimmingCommit.LifeGeneration,
                    PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop, _swimmingCommit.Ordinal) ||
                !_swimmingRoute.HasSettledForcedDrop(PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop,
                    _swimmingCommit.Ordinal))
            {
                detail = "The committed swimming edge awaits its exact settled source held-drop receipt."; return true;
            }
            // Native entry runs only outside fixed steps and outside any hooked consumer. Before
            // its first attempt it also needs the movement to allow dispatching an entry.
            if (Time.inFixedTimeStep || _consumerDepth != 0 || (!_swimmingNativeAttempted &&
                !_sourceMovement!.CanDispatchSwimmingEntry))
            { detail = "Retain swimming until the outer source native-entry boundary."; return true; }
            // Yielding the input hold may let other work run, so the schedule and the settled drop
            // are re-read afterward and a change fails the edge.
            if (!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(_bridge, out detail))
                throw new InvalidOperationException(detail);
            RequireSourceScheduleCurrent();
            if (!_swimmingRoute.Source.CanPrepareForcedDrop(_swimmingCommit.LifeGeneration,
                    PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop, _swimmingCommit.Ordinal) ||
                !_swimmingRoute.HasSettledForcedDrop(PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop,
                    _swimmingCommit.Ordinal))
                throw new InvalidOperationException("The exact swimming settlement changed during source hold yield.");
            var inventory = _swimmingRoute.Source.ForcedInventory;
            if (!_swimmingNativeAttempted)
            {
                var admission = inventory.TryBeginSwimmingEntry(_swimmingCommit, _swimmingRoute, out detail);
                if (admission == BoltMigrationAdmission.Rejected) throw new InvalidOperationException(detail);
                if (admission == BoltMigrationAdmission.Pending) return true;
                // The attempt flag is set before invoking, so a failing native entry is never
                // retried for the same commit. SwimmingNativeCallbackActive marks the span of the
                // native call.
                _swimmingNativeAttempted = true;
                SwimmingNativeCallbackActive = true;
                var changed = false;
                try
                {
                    InvokeNativeSwimmingEntry(); RequireSourceScheduleCurrent(); RequireNativeSwimmingCurrent();
                    // The native entry must read back both the swimming latch and waterBlock.
                    // Otherwise changed stays false and the inventory is told so.
                    if (!_sourceAnimation!.IsSwimming || !_sourceAnimation.waterBlock)
                        throw new InvalidOperationException("Native swimming entry did not read back its latches.");
                    changed = true;
                }
                finally { SwimmingNativeCallbackActive = false;
                    // EndSwimmingEntry always runs, and the result of reading back the latches is
                    // passed to it.
                    if (!inventory.EndSwimmingEntry(_swimmingCommit, changed, out detail))
                        throw new InvalidOperationException(detail); }
            }
            // Pending pumps return true and retry on later pumps. Only a completed pump marks the
            // native part applied, after confirming the swimming latch survived.
            var pump = inventory.TryPumpSwimmingEntry(_swimmingCommit, out detail);
            if (pump == BoltMigrationAdmission.Rejected) throw new InvalidOperationException(detail);
            if (pump == BoltMigrationAdmission.Pending) return true;
            RequireNativeSwimmingCurrent();
            if (!_sourceAnimation!.IsSwimming)
                throw new InvalidOperationException("Swimming latch changed before equipment settlement.");
            _swimmingNativeApplied = true;
        }
        if (!_swimmingSourceReleased)
        {
            if (!_swimmingRoute.TryReleaseForcedDrop(PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop,
                    _swimmingCommit.Ordinal, out detail)) return true;
            _swimmingSourceReleased = true; _swimmingApplied = _swimmingCommit; _swimmingAckDue = true;
        }
        if (_swimmingAckDue)
        {
            SendSwimmingTransition(PlayerWaterTransitionMessage.Applied, _swimmingApplied, out var sent);
            // A zero timestamp means the window was full, so the acknowledgement stays due for the
            // next pump.
            if (sent != 0) _swimmingAckDue = false;
        }
        return true;
    }

    /// <summary>
    /// Returns a zero timestamp when the window is full. On the server this leaves _swimmingSentAt
    /// at 0, so the next pump resends at once instead of waiting a heartbeat.
    /// </summary>
    void SendSwimmingTransition(PlayerWaterTransitionMessage kind, PlayerWaterTransitionKey key,
        out long sent)
    {
        sent = 0; Span<byte> payload = stackalloc byte[PlayerWaterTransitionFrame.Length];
        new PlayerWaterTransitionFrame(kind, key).Write(payload);
        var result = Datagrams.Send(_bridge.Peer, payload);
        if (result == DatagramSendResult.WindowFull) return;
        if (result != DatagramSendResult.Queued)
            throw new InvalidOperationException("Swimming edge transport unavailable: " + result);
        sent = Stopwatch.GetTimestamp();
    }

    bool _nativeSwimmingPrepared = false;
    UnityEngine.Object[]? _nativeSwimmingObjects;
    int[]? _nativeSwimmingObjectIds;

    /// <summary>
    /// Verifies that the animator control's root, body, animator and script setup are the local
    /// player's, and that the stats' inventory is the local inventory. It then snapshots ten
    /// objects with their instance ids, whose slot order RequireNativeSwimmingCurrent relies on.
    /// Any object not live leaves _nativeSwimmingPrepared false.
    /// </summary>
    bool PrepareNativeSwimming(out string detail)
    {
        detail = "Native swimming requires the original water, inventory and animation graph.";
        RequireSourceScheduleCurrent();
        var animation = _sourceAnimation!;
        if (!SameSourceObject(animation.rootTr, TheForest.Utils.LocalPlayer.Transform) ||
            !SameSourceObject(animation.rb, TheForest.Utils.LocalPlayer.Rigidbody) ||
            !SameSourceObject(animation._animator, TheForest.Utils.LocalPlayer.Animator) ||
            !SameSourceObject(animation._playerScriptSetup, TheForest.Utils.LocalPlayer.ScriptSetup) ||
            !Live(animation._playerScriptSetup.targetInfo) || !Live(animation._aboveWaterGroup) ||
            !Live(animation._underWaterGroup) || !Live(TheForest.Utils.LocalPlayer.Stats) ||
            !SameSourceObject(TheForest.Utils.LocalPlayer.Stats._inventory,
                TheForest.Utils.LocalPlayer.Inventory)) return false;
        _nativeSwimmingObjects = new UnityEngine.Object[]
        {
            animation.rootTr, animation.rb, animation._animator, animation._playerScriptSetup,
            animation._playerScriptSetup.targetInfo, animation._aboveWaterGroup,
            animation._underWaterGroup, TheForest.Utils.LocalPlayer.Stats,
            TheForest.Utils.LocalPlayer.Inventory, TheForest.Utils.LocalPlayer.WaterLevelSensor
        };
        _nativeSwimmingObjectIds = new int[_nativeSwimmingObjects.Length];
        for (var index = 0; index < _nativeSwimmingObjects.Length; index++)
        {
            if (!Live(_nativeSwimmingObjects[index])) return false;
            _nativeSwimmingObjectIds[index] = _nativeSwimmingObjects[index].GetInstanceID();
        }
        _nativeSwimmingPrepared = true;
        return true;
    }

    void RequireNativeSwimmingCurrent()
    {
        var animation = _sourceAnimation!;
        // Where the animator control and the local player each hold a reference, both are checked
        // against the same snapshot slot. For example, slot 2 covers both animator references, and
        // slot 8 both inventory references.
        if (!_nativeSwimmingPrepared || !SameSourceObject(animation.rootTr, TheForest.Utils.LocalPlayer.Transform) ||
            !SameSourceObject(animation.rb, TheForest.Utils.LocalPlayer.Rigidbody) ||
            !NativeObject(0, animation.rootTr) || !NativeObject(1, animation.rb) ||
            !NativeObject(2, animation._animator) || !NativeObject(2, TheForest.Utils.LocalPlayer.Animator) ||
            !NativeObject(3, animation._playerScriptSetup) ||
            !NativeObject(3, TheForest.Utils.LocalPlayer.ScriptSetup) ||
            !NativeObject(4, animation._playerScriptSetup.targetInfo) ||
            !NativeObject(5, animation._aboveWaterGroup) || !NativeObject(6, animation._underWaterGroup) ||
            !NativeObject(7, TheForest.Utils.LocalPlayer.Stats) ||
            !NativeObject(8, TheForest.Utils.LocalPlayer.Inventory) ||
            !NativeObject(8, TheForest.Utils.LocalPlayer.Stats._inventory) ||
            !NativeObject(9, TheForest.Utils.LocalPlayer.WaterLevelSensor))
            throw new InvalidOperationException("The original swimming component graph changed.");
    }

    bool NativeObject(int index, UnityEngine.Object? current) =>
        SameSourceObject(_nativeSwimmingObjects![index], current) &&
        current!.GetInstanceID() == _nativeSwimmingObjectIds![index];

    /// <summary>
    /// Priority 0 places this prefix after the consumer prefix at 900, since Harmony runs higher
    /// priorities first. The depth counting therefore happens before the continuation decides to
    /// replace the original.
    /// </summary>
    static void InstallNativeSwimming(HarmonyLib.Harmony harmony)
    {
        var method = PlayerLifecycle.QualifyNative(typeof(PlayerAnimatorControl), "UpdateInWaterControl", 0x35B9DB0,
            false, typeof(void), Type.EmptyTypes);
        harmony.Patch(method, new(typeof(PlayerWaterPresentation),
            nameof(BeforeNativeSwimming)) { priority = 0 });
    }

    /// <summary>
    /// Lets the original run for unowned instances, before native swimming is prepared, and while
    /// the instance is inactive. Once active, the owned continuation always replaces the original,
    /// and a failure is recorded rather than falling back to native code. An original already
    /// skipped by an earlier prefix stays skipped.
    /// </summary>
    static bool BeforeNativeSwimming(PlayerAnimatorControl __instance, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        var owner = _scheduledSource;
        if (owner == null || !owner._nativeSwimmingPrepared ||
            !SourceIdentity(owner._sourceAnimation, owner._sourceAnimationId, __instance))
            return true;
        if (!owner._active) return true;
        try { owner.RequireCurrent(); owner.RequireSourceScheduleCurrent();
            owner.RequireNativeSwimmingCurrent(); owner.UpdateOwnedWaterControl(); }
        catch (Exception exception) { owner.Fail("Native swimming continuation failed: " + exception.Message); }
        return false;
    }

    /// <summary>
    /// Does nothing between a native entry attempt and its settlement. Otherwise it decides
    /// in-water state with hysteresis. With root y 10 and a minimum range of (-0.5, 0.8), water
    /// above 10.8 means in water, water below 9.5 means out, and anything between returns without
    /// changing state.
    /// </summary>
    void UpdateOwnedWaterControl()
    {
        var animation = _sourceAnimation!;
        if (_swimmingNativeAttempted && !_swimmingNativeApplied) return;
        if (animation.introCutScene) { if (animation._wasInWater) animation.DisableSwimming(); return; }
        if (!Live(animation.rootTr)) return;
        // Swimming is disabled on a rope, or once a started disable timer is older than
        // _forceDisableSwimmingAfter. Entry sets the timer to -1, which keeps this branch off.
        if (animation.onRope || (animation._disableSwimmingTimer > 0f &&
            Time.time - animation._disableSwimmingTimer > animation._forceDisableSwimmingAfter))
            animation.DisableSwimming();
        animation._rootPosition = animation.rootTr.position;
        if (TheForest.Utils.LocalPlayer.InWater && !animation.onRopeWithGroundBelow && !animation.onRope)
        {
            var waterHeight = TheForest.Utils.LocalPlayer.WaterLevelSensor._cachedWaterHeight;
            if (animation._rootPosition.y + animation._waterMinHeightRange.y < waterHeight)
            {
                animation._playerScriptSetup.targetInfo.inWater = true;
                if (animation._swimLayerChange || animation.waterBlock)
                    ContinueOwnedSwimming(waterHeight);
                return;
            }
            if (waterHeight < animation._rootPosition.y + animation._waterMinHeightRange.x)
            {
                animation._playerScriptSetup.targetInfo.inWater = false;
                if (animation.waterBlock)
                {
                    // Grounded or jumping exits swimming immediately. While airborne, the timer
                    // starts instead, and the rope/timer check above disables swimming later.
                    if (_sourceCharacter!._isGrounded || _sourceCharacter._isJumping) animation.DisableSwimming();
                    else animation._disableSwimmingTimer = Time.time;
                    animation.waterBlock = false;
                }
            }
            return;
        }
        // Out of water entirely, a blocked swimmer exits at once only if grounded or jumping and
        // previously in water. While airborne, the disable timer starts instead.
        animation._playerScriptSetup.targetInfo.inWater = false;
        if (!animation.waterBlock) return;
        if (!_sourceCharacter!._isGrounded && !_sourceCharacter._isJumping) animation._disableSwimmingTimer = Time.time;
        else if (animation._wasInWater) animation.DisableSwimming();
        animation.waterBlock = false;
    }

    /// <summary>
    /// Underwater holds when the native flag says so, or when the camera angle exceeds 0.65 with
    /// forward input, since &amp;&amp; binds tighter than ||. Above water, the water groups are
    /// restored and a diver surfaces. Underwater, gravity and jumping are suspended and hand items
    /// are stashed once per dive.
    /// </summary>
    void ContinueOwnedSwimming(float waterHeight)
    {
        var animation = _sourceAnimation!;
        var underwaterOffset = animation._rootPosition.y + animation._underWaterOffset;
        var input = global::Sons.Input.InputSystem.GetAxis(
            global::Sons.Input.InputSystem.Actions.Vertical);
        animation.UpdateUnderSurface(underwaterOffset - waterHeight);
        var underwater = animation._isUnderwater || animation._absCamX > 0.65f && input > 0f;
        if (TheForest.Utils.LocalPlayer.InWater) animation._wasInWater = true;
        var inventory = TheForest.Utils.LocalPlayer.Inventory;
        if (!underwater)
        {
            animation._aboveWaterGroup.SetActive(true);
            animation._underWaterGroup.SetActive(false);
            if (animation._isSwimmingUnderwater)
            {
                bool reequipHands = animation._divingStarted;
                // Hands are not re-equipped when a rebreather is in the accessory slot and the
                // rebreather controller found on the item in equipment slot 2 reports its
                // mouthpiece not lowered.
                if (reequipHands && inventory.HasInSlot(global::Sons.Items.Core.EquipmentSlot.Accessory, InventoryPower.RebreatherItemId) &&
                    inventory._equipmentSlots[2].ItemObject
                            .TryGetComponentInChildren<global::Sons.Gameplay.RebreatherController>(
                                out var rebreatherController, false) && !rebreatherController._mouthpieceIsLowered)
                    reequipHands = false;
                if (reequipHands)
                {
                    if (animation._divingStashedLeft) { animation._divingStashedLeft = false;
                        inventory.EquipPreviousLeftHandItem(false); }
                    // The right-hand item comes back only once the player has left the water.
                    // Until then its stash flag stays set.
                    if (animation._divingStashedRight && !TheForest.Utils.LocalPlayer.InWater)
                    { animation._divingStashedRight = false; inventory.EquipPreviousRightHandItem(false); }
                }
                animation._divingStarted = false;
                animation._animator.SetBool("swimDiveBool", false);
                // Gravity and jumping are restored only when the underwater offset point rises
                // above the water height, not merely on leaving the underwater state.
                if (underwaterOffset > waterHeight)
                {
                    if (!animation.IsSledding) animation.rb.useGravity = true;
                    animation._isSwimmingUnderwater = false;
                    _sourceCharacter!._canJump = true;
                }
            }
            // A right-hand item that reappeared while stash flags are set is stashed again.
            if ((animation._swimmingStashedRight || animation._divingStashedRight) &&
                !inventory.IsRightHandEmpty()) animation.SwimmingStashItems();
            return;
        }
        if (!animation.IsSledding) animation.rb.useGravity = false;
        animation._aboveWaterGroup.SetActive(false);
        animation._underWaterGroup.SetActive(true);
        animation._animator.SetBool("swimDiveBool", true);
        animation._isSwimmingUnderwater = true;
        // Stashing happens only at the start of a dive. The left item is memorized before it is
        // unequipped, and each side's flag stops a second stash.
        if (!animation._divingStarted)
        {
            var right = inventory._equipmentSlots[0];
            if (!animation._divingStashedLeft && inventory._equipmentSlots[1] is not null)
            {
                animation._divingStashedLeft = true;
                if (inventory._equipmentSlots[1] is not null)
                {
                    inventory.MemorizeEquippedSlot(global::Sons.Items.Core.EquipmentSlot.Left);
                    inventory.UnequipItemAtSlot(global::Sons.Items.Core.EquipmentSlot.Left,
                        false, true, false, true, false, false);
                }
            }
            if (!animation._divingStashedRight && right is not null)
            {
                animation._divingStashedRight = true;
                inventory.StashRightHandItem(false, true, false);
            }
        }
        animation._divingStarted = true;
        _sourceCharacter!._canJump = false;
        _sourceCharacter._isJumping = false;
        if (!_sourceCharacter._stepHelperEnabled)
        {
            _sourceCharacter._stepHelperEnabled = true;
            _sourceCharacter.UpdateStepHelperEnabled();
        }
        // Only vertical velocity is cleared. Horizontal components are kept.
        var vertical = _sourceCharacter._velocity;
        vertical.y = 0f;
        _sourceCharacter._velocity = vertical;
        // In caves, an owned rebreather is equipped during every underwater update.
        if (inventory.Owns(InventoryPower.RebreatherItemId, null) && TheForest.Utils.LocalPlayer.IsInCaves)
            inventory.TryEquip(InventoryPower.RebreatherItemId, false, true, false);
    }

    /// <summary>
    /// Writes the native swimming-entry state directly on the verified graph. Setting waterBlock
    /// and the swimming latch here is what PumpSwimmingTransitions reads back. The -1 timer keeps
    /// the delayed-disable branch inactive, and the final line levels pitch and roll while keeping
    /// yaw.
    /// </summary>
    void InvokeNativeSwimmingEntry()
    {
        RequireNativeSwimmingCurrent();
        var stats = TheForest.Utils.LocalPlayer.Stats;
        var animation = _sourceAnimation!;
        stats._doGotCleanCheck = true;
        stats._inventory.CleanWeapons(true);
        animation._animator.SetBool("swimmingBool", true);
        animation.SetIsSwimming(true);
        animation.SwimmingStashItems();
        animation._disableSwimmingTimer = -1f;
        animation.waterBlock = true;
        var transform = TheForest.Utils.LocalPlayer.Transform;
        transform.localEulerAngles = new Vector3(0f, transform.localEulerAngles.y, 0f);
    }

    /// <summary>
    /// Resolves a void method with the given parameter types against the recorded address through
    /// PlayerLifecycle.QualifyNative. It is used for every consumer hook target.
    /// </summary>
    internal static System.Reflection.MethodInfo QualifySourceConsumer(Type type, string name, int rva,
        params Type[] arguments) => PlayerLifecycle.QualifyNative(type, name, rva, false,
        typeof(void), arguments);
}
