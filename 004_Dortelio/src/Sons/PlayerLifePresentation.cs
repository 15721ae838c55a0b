/*
 * Binds the local player's native components once in TryPrepare, then drives one life ticket at a
 * time. TryBegin checks a StartDeath or ResetFromHeal command against sequence, migration, custody
 * and actor state. TryPump, once per frame, waits for empty held-only custody, begins the
 * projection, stows hands and invokes CheckDeath or HealedMp through InvokeNative. It then replays
 * delayed and burning steps, checks the settled downed or alive state, restores hands and
 * completes the projection. RequireCurrent runs at nearly every step, and FailureReason is only
 * assigned with ??=, so the first failure stays.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Environment = System.Environment;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections;
using global::Sons.Events;
using global::Sons.Inventory;
using global::Sons.Items.Core;
using global::Sons.Multiplayer;
using Dortelio.Loader;
using global::Sons.Player;
using global::Sons.Player.Stats;
using global::Sons.Save;
using global::Sons.StatSystem;
using global::TheForest.Items.Inventory;
using UnityEngine;
using global::TheForest.Items.Special;
using global::TheForest.Utils;

namespace Dortelio.Sons;

// Forwards only the native player's exact ordinary death and same-life recovery
// commands.  Respawn remains locally terminal until its death bag, destination,
// marker and replacement actor have distinct native lifetime owners.
internal sealed partial class PlayerLifePresentation : IDisposable {
    /// <summary>
    /// The last finished ticket sequence; TryBegin accepts only the next one.
    /// </summary>
    internal ulong CompletedSequence { get; private set; }
    internal bool BlocksMovement => IsDisposed || FailureReason != null || _pending || _downed;
    internal bool IsDisposed { get; private set; }
    internal string FailureReason { get; private set; }
    internal bool NativeCallbackActive => _calls.Count != 0;
    internal PlayerInventoryEnforcement ForcedInventory => _source;
    /// <summary>
    /// The innermost active native frame, or null at top level.
    /// </summary>
    private string Call => _calls.Count == 0 ? null : _calls[_calls.Count - 1];
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly PlayerBridge _bridge;
    private readonly PlayerInventoryEnforcement _source;
    private readonly PlayerStatProjection _projection;
    private readonly PlayerStats _stats;
    private readonly Vitals _vitals;
    private readonly PlayerInventory _inventory;
    private readonly HeldOnlyItemController _held;
    private readonly FirstPersonCharacter _character;
    private readonly PlayerAnimatorControl _animation;
    private readonly Animator _animator;
    private readonly camFollowHead _camera;
    private readonly SimpleMouseRotator _bodyRotation;
    private readonly SimpleMouseRotator _cameraRotation;
    private readonly playerScriptSetup _setup;
    private readonly GameObject _root;
    /// <summary>
    /// Captured at construction with matching instance ids; RequireCurrent checks every entry is
    /// still live with its id, and reads the last entry as PlayerStimuli.
    /// </summary>
    private readonly UnityEngine.Object[] _identities;
    private readonly int[] _instanceIds;
    private readonly int _scene;
    private PlayerLifeFrame _ticket;
    private PlayerLifeValuesFrame _values;
    /// <summary>
    /// 0 until the first ticket; afterwards every ticket must carry this generation.
    /// </summary>
    private ulong _lifeGeneration;
    /// <summary>
    /// Bumped for each accepted ticket and by Dispose, so older delayed calls and workers no longer
    /// match.
    /// </summary>
    private ulong _epoch;
    private readonly List<string> _calls = new List<string>();
    /// <summary>
    /// Names entered during the current ticket; CanEnter uses it to allow each once, and TryPump
    /// reads it to confirm the graph ran.
    /// </summary>
    private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
    private readonly List<DelayedCall> _delayed = new List<DelayedCall>();
    /// <summary>
    /// Limits TryPump to one step per rendered frame.
    /// </summary>
    private int _lastPumpFrame = -1;
    private bool _pending;
    private bool _projected;
    private bool _nativeStarted;
    private bool _pumping;
    private bool _downed;
    private bool _resetFinished;
    private readonly List<NativeWorker> _layerWorkers = new List<NativeWorker>();
    private bool _finalized;
    private bool _priorHitDetection;
    private Hand[] _hands = Array.Empty<Hand>();
    /// <summary>
    /// The top-level name InvokeNative is running, which CanEnter admits with no frame active.
    /// </summary>
    private string _entry;
    private int _healthSetters, _dyingWrites, _midActionCalls;
    /// <summary>
    /// Every instance ever prepared, kept after disposal; hooks search it by native pointer.
    /// </summary>
    private static readonly List<PlayerLifePresentation> Owners = new List<PlayerLifePresentation>();
    private static readonly Dictionary<string, MethodInfo> StatsMethods =
        new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
    /// <summary>
    /// Every invoke name cancelled at ticket start and disposal, and the only names
    /// BeforeLifeInvoke claims.
    /// </summary>
    private static readonly string[] DeathInvokes = {
        "resetInjuredBool", "disablePlayerControl", "ResetHit",
        "CheckFirstDeathRoutine", "CheckFirstDeathRoutineNoPrompt",
        "KillPlayer", "EndDeathRoutine", "EndSwimmingDeathRoutine"};
    private static bool _installAttempted;
    private static bool _installed;
    private static int _hookThread;
    private NativeWorker _resetWorker;
    private NativeWorker _audioWorker;
    private NativeWorker _layerWorker;
    private bool _layerFinished;
    private MultiplayerRespawnTimer _timer;
    /// <summary>
    /// Bit 1 marks a left-hand and bit 2 a right-hand restore request.
    /// </summary>
    private int _restoreCalls;
    /// <summary>
    /// A missing or dead component, including a held controller that fails the cast, throws. The
    /// scene handle and instance ids are taken so RequireCurrent can detect replacement.
    /// </summary>
    private PlayerLifePresentation(
        PlayerBridge bridge, PlayerInventoryEnforcement source,
        PlayerStatProjection projection, PlayerStats stats) {
        _bridge = bridge; _source = source; _projection = projection; _stats = stats;
        _vitals = stats._vitals; _inventory = LocalPlayer.Inventory;
        _character = LocalPlayer.FpCharacter;
        _held = _inventory.HeldOnlyItemController?.TryCast<HeldOnlyItemController>();
        _animation = LocalPlayer.AnimControl; _animator = LocalPlayer.Animator;
        _camera = LocalPlayer.CamFollowHead; _bodyRotation = LocalPlayer.MainRotator;
        _cameraRotation = LocalPlayer.CamRotator; _setup = LocalPlayer.ScriptSetup;
        _root = LocalPlayer.GameObject; _scene = _root.scene.handle;
        _identities = new UnityEngine.Object[] {
            _stats, _vitals, _inventory, _character, _animation, _animator,
            _camera, _bodyRotation, _cameraRotation, _setup, _root,
            _held, LocalPlayer.PlayerStimuli
        };
        _instanceIds = new int[_identities.Length];
        for (int i = 0; i < _identities.Length; i++) {
            if (!Live(_identities[i]))
                throw new InvalidOperationException("Native life component is unavailable.");
            _instanceIds[i] = _identities[i].GetInstanceID();
        }
        RequireCurrent();
    }

    /// <summary>
    /// Needs installed hooks, the hook thread, a client bridge not yet in gameplay, a healthy
    /// projection and a readable actor. Any non-disposed owner, or any owner ever bound to the same
    /// stats, refuses, so one stats object is bound at most once. The actor must be idle and alive
    /// with settled custody and no death invoke running. The candidate joins Owners only after the
    /// projection binds it, and it is disposed when the bridge retires.
    /// </summary>
    internal static bool TryPrepare(
        PlayerBridge bridge, PlayerInventoryEnforcement sourceInventory,
        PlayerStatProjection statProjection, out PlayerLifePresentation owner,
        out string detail) {
        owner = null;
        detail =
            "Source life requires installed native gates and the inactive original actor binding.";
        if (!_installed || Environment.CurrentManagedThreadId != _hookThread ||
            bridge == null || bridge.IsServer || bridge.IsDisposed ||
            bridge.IsGameplayActive || sourceInventory == null ||
            statProjection == null || statProjection.IsDisposed ||
            statProjection.FailureReason != null ||
            !sourceInventory.TryReadStatProjectionActor(bridge, out var stats)) return false;
        try {
            foreach (var active in Owners) {
                if (!active.IsDisposed || Same(active._stats, stats))
                    return false;
            }
            var candidate = new PlayerLifePresentation(
                bridge, sourceInventory, statProjection, stats);
            candidate.RequireAlive();
            if (!candidate.HeldCustodySettled())
                throw new InvalidOperationException(
                    "Life preparation requires the exact settled held-only custody and bound route.");
            foreach (string method in DeathInvokes) {
                if (stats.IsInvoking(method))
                    throw new InvalidOperationException(
                        "An earlier native life invoke is still active: " + method);
            }
            if (!statProjection.BindLife(bridge, candidate)) return false;
            Owners.Add(candidate);
            bridge.Retired += candidate.Dispose;
            owner = candidate;
            detail =
                "Original native life actor, callback gates and stat projector bound without starting gameplay.";
            return true;
        }
        catch (Exception exception) {
            detail = "Source life preparation refused: " + exception.Message;
        }
        return false;
    }

    /// <summary>
    /// Ordinary mismatches return false without latching, so a later call can retry. A projection
    /// failure or a Respawn ticket latches. The sequence must follow CompletedSequence and agree
    /// with the projection, and the life generation is fixed after the first ticket. Custody waits
    /// return false with a detail instead of failing.
    /// </summary>
    internal bool TryBegin(
        in PlayerLifeFrame ticket, in PlayerLifeValuesFrame values, out string detail) {
        detail = FailureReason ?? "Source life requires the next exact supported command.";
        if (_projection.FailureReason != null)
            return Fail(_projection.FailureReason, out detail);
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
            _pending || _pumping || NativeCallbackActive ||
            !_bridge.IsGameplayActive || !ticket.IsValid ||
            ticket.Kind != PlayerLifeMessage.Command ||
            ticket.MigrationId != _bridge.Plan.Id ||
            ticket.Generation != _bridge.Plan.Generation ||
            ticket.NetworkId != _bridge.NetworkId || !values.MatchesCommand(in ticket) ||
            ticket.Sequence != CompletedSequence + 1UL ||
            CompletedSequence != _projection.CompletedLifeSequence ||
            _lifeGeneration != 0UL && ticket.LifeGeneration != _lifeGeneration)
            return false;
        if (ticket.Action == PlayerLifeSourceAction.Respawn)
            return Fail(
                "Native respawn needs authoritative death-bag, destination, marker and new-actor lifetime ownership.",
                out detail);
        try {
            RequireCurrent();
            if (_source.HasPendingCustody) {
                detail = "Life awaits already accepted inventory and intake custody.";
                return false;
            }
            if (!HeldCustodyEmpty()) {
                detail =
                    "Life awaits settled and actually empty held-only custody; forced death drops are not ordinary drop-all.";
                return false;
            }
            if (ticket.Action == PlayerLifeSourceAction.StartDeath) {
                if (!_source.TryReadHeldOnlyForcedDropSettlement(
                        PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop,
                        ticket.Sequence, out detail)) return false;
                RequireAlive();
                RequireBurningStart(in ticket, in values);
                if (HasDamagingLanding()) {
                    detail = "Life awaits the accepted damaging landing before starting native death.";
                    return false;
                }
                // Unsupported death variants throw. With _blockFinalDeath false, a death count of
                // 3 against a maximum of 3 counts as final death and is refused.
                if (ticket.DeathType != default ||
                    ticket.Health > Mathf.Epsilon || ticket.TargetHealth > Mathf.Epsilon ||
                    _character._isAnimControllerSwimming ||
                    _animation._knockdownTime > 0f ||
                    _stats._debugInstantRespawn ||
                    (!PlayerStats._blockFinalDeath &&
                     _stats._playerDeathCount >= _stats._maxDeathCount))
                    throw new InvalidOperationException(
                        "This death requires drowning/final-death, knockdown or outstanding fall-damage ownership.");
                // Hit detection is kept from death start so the later get-up ticket can require it
                // restored.
                CaptureHands(); _priorHitDetection = _setup.HitDetection;
            }
            else {
                if (ticket.Action != PlayerLifeSourceAction.ResetFromHeal ||
                    !_downed || !DownedMatches())
                    throw new InvalidOperationException(
                        "Native same-life heal does not match this downed actor or its authoritative numbers.");
                RequireEmptyHands();
            }
            // Remote input waits at its last continuously retained body hold.
            // Once this exact accepted work is visible, yield that hold because
            // native life may intentionally flex or move without a local LX.
            if (!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(
                    _bridge, out detail))
                throw new InvalidOperationException(
                    "Accepted life work could not yield the source body hold: " + detail);
            // Invokes are cancelled before the epoch bump. checked turns an epoch overflow into an
            // exception that is latched as a failure.
            CancelDeathInvokes(); _epoch = checked(_epoch + 1UL);
            _ticket = ticket; _values = values; _lifeGeneration = ticket.LifeGeneration;
            _pending = true; _projected = false; _nativeStarted = false; _resetFinished = false;
            _finalized = false; _layerFinished = false; _healthSetters = 0; _dyingWrites = 0;
            _midActionCalls = 0; _seen.Clear(); BeginBurningPresentation();
            detail =
                "Exact native life command retained; equipment and numeric boundaries are pending.";
            return true;
        }
        catch (Exception exception) { return Fail(exception.Message, out detail); }
    }

    /// <summary>
    /// Refuses during FixedUpdate, reentry or an active frame. A second call in the same frame
    /// returns true without work, so true means no failure rather than completion. Each stage that
    /// is still waiting returns true, and the next frame resumes from the flags _projected,
    /// _nativeStarted and the completion flags.
    /// </summary>
    internal bool TryPump(out string detail) {
        detail = FailureReason ?? "Native life has no pending transition.";
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
            _pumping || NativeCallbackActive || Time.inFixedTimeStep || !_bridge.IsGameplayActive)
            return false;
        if (_lastPumpFrame == Time.frameCount) return true;
        _lastPumpFrame = Time.frameCount; _pumping = true;
        try {
            RequireCurrent();
            // Before accepted work starts the original hold must remain as the
            // body's recovery source. Pending work is an exact second-party
            // boundary: native stability, inventory, numbers, death prompts and
            // equipment callbacks supersede—and require exclusion of—that hold.
            if (_pending || _burnFxPending) {
                if (!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(
                        _bridge, out detail))
                    throw new InvalidOperationException(
                        "Pending life work could not yield the source body hold: " + detail);
            }
            PumpBurningTail();
            if (!_pending) return true;
            if (_source.IsFaulted) throw new InvalidOperationException(_source.Detail);
            if (!_projected) {
                // A refused projection waits while the source cannot yet apply stats or still has
                // pending custody; otherwise it latches.
                if (!HeldCustodyEmpty()) {
                    detail =
                        "Life numeric projection awaits settled and actually empty held-only custody.";
                    return true;
                }
                if (!_projection.TryBeginLife(this, in _ticket, in _values, out detail)) {
                    if (_projection.FailureReason != null)
                        throw new InvalidOperationException(_projection.FailureReason);
                    if (!_source.StatProjectionCanApply || _source.HasPendingCustody) return true;
                    throw new InvalidOperationException(
                        "Exact life projection was refused at a settled numeric boundary: " + detail);
                }
                _projected = true;
            }
            if (!_nativeStarted) {
                if (_ticket.Action == PlayerLifeSourceAction.StartDeath) {
                    // A waiting hand returns true because PumpHands throws rather than latching
                    // for real errors.
                    if (!PumpHands(true, out detail)) return FailureReason == null;
                    RequireEmptyHands(); RequireAlive();
                    if (_stats._isOnFire != _burnRequired ||
                        !HeldCustodyEmpty() || HasDamagingLanding())
                        throw new InvalidOperationException(
                            "Native death lost its settled held-only or landing boundary.");
                    _nativeDeathStartedAt = Time.time;
                    _nativeStarted = true;
                    // CheckDeath runs synchronously. Afterwards StartDeathRoutine and DoBasicDeath
                    // must have nested, this epoch's audio worker must exist and the prompt step
                    // must be queued.
                    InvokeNative("CheckDeath",
                                 () => _stats.CheckDeath(_ticket.DeathType));
                    if (!_seen.Contains("StartDeathRoutine") ||
                        !_seen.Contains("DoBasicDeath") ||
                        _audioWorker is not { } audioWorker || audioWorker.Epoch != _epoch ||
                        !_delayed.Exists(call => call.Method == "CheckFirstDeathRoutine"))
                        throw new InvalidOperationException(
                            "Native CheckDeath did not retain the ordinary death graph, audio and scheduled prompt.");
                }
                else {
                    if (!MatchesNativeHealNumbers(in _ticket))
                        throw new InvalidOperationException(
                            "Projected life commit does not match native same-life heal numbers.");
                    _nativeStarted = true;
                    // HealedMp(false) must create the reset iterator, make exactly two health
                    // writes and one dying-state lookup during its call.
                    InvokeNative("HealedMp", () => _stats.HealedMp(false));
                    if (_resetWorker == null || _healthSetters != 2 ||
                        _dyingWrites != 1)
                        throw new InvalidOperationException(
                            "HealedMp did not produce its exact native reset iterator and numeric boundaries.");
                }
            }
            PumpBurningExpiry();
            PumpDelayed(); RequireCurrent();
            if (_ticket.Action == PlayerLifeSourceAction.StartDeath) {
                // Death settles once the queue is empty and the prompt ran. It then needs the
                // downed state, one dying lookup, two mid-action writes (true from
                // StartDeathRoutine, false from the prompt) and a StopBurning entry, plus an
                // executed burn when one was required.
                if (_delayed.Count != 0 ||
                    !_seen.Contains("KillPlayerWithRespawnPrompt")) return true;
                if (!DownedMatches() || _dyingWrites != 1 || _midActionCalls != 2 ||
                    !_seen.Contains("StopBurning") || (_burnRequired && !_burnExecuted))
                    throw new InvalidOperationException(
                        "Native death did not settle its actual downed controls and state.");
                _downed = true;
            }
            else {
                // Get-up waits for the reset iterator, finalization and layer blend, then restores
                // both hands; alive controls, two mid-action writes and the hit-detection mode
                // from death start must follow.
                if (!_resetFinished || !_finalized || !_layerFinished) return true;
                if (!PumpHands(false, out detail)) return FailureReason == null;
                if (!AliveMatches() || _midActionCalls != 2 ||
                    _setup.HitDetection != _priorHitDetection)
                    throw new InvalidOperationException(
                        "Native get-up did not restore its retained controls or prior hit-detection mode.");
                _downed = false;
            }
            // Only after the projection completes does the sequence advance and the ticket stop
            // pending.
            if (!_projection.TryCompleteLife(this, in _ticket, out detail))
                throw new InvalidOperationException(
                    _projection.FailureReason ?? detail);
            CompletedSequence = _ticket.Sequence; _pending = false;
            detail = "Native callbacks, continuation and exact equipment receipts completed for this life sequence.";
            return true;
        }
        catch (Exception exception) { return Fail(exception.Message, out detail); }
        finally { _pumping = false; }
    }

    /// <summary>
    /// Not reentrant. _entry lets CanEnter admit this one name at top level, and is cleared in
    /// finally even if the call throws. A name absent from _seen afterwards means a prefix skipped
    /// the native method.
    /// </summary>
    private void InvokeNative(string name, Action invoke) {
        RequireCurrent();
        if (_entry != null || NativeCallbackActive)
            throw new InvalidOperationException("Native life entry is reentrant.");
        _entry = name;
        try { invoke(); } finally { _entry = null; }
        RequireCurrent();
        if (!_seen.Contains(name))
            throw new InvalidOperationException("Native life callback was suppressed: " + name);
    }

    /// <summary>
    /// Throws unless this instance is healthy on its thread, the bridge and projection are current,
    /// and every captured component is still the one LocalPlayer and its owners reference, in the
    /// same scene. Every captured id must still match. Custody must stay empty while a native
    /// action has started or the actor is downed.
    /// </summary>
    private void RequireCurrent() {
        if (IsDisposed || FailureReason != null ||
            Environment.CurrentManagedThreadId != _thread || _bridge.IsDisposed ||
            !_bridge.TryReadCurrentTarget(out _) || _projection.IsDisposed ||
            _projection.FailureReason != null ||
            !_source.TryReadStatProjectionActor(_bridge, out var stats) ||
            !Same(_stats, stats) || !Same(_stats, LocalPlayer.Stats) ||
            !Same(_inventory, LocalPlayer.Inventory) ||
            !Same(_inventory, _stats._inventory) ||
            !Same(_vitals, _stats._vitals) ||
            !Same(_character, LocalPlayer.FpCharacter) ||
            !Same(_animation, LocalPlayer.AnimControl) ||
            !Same(_animator, LocalPlayer.Animator) ||
            !Same(_animator, _stats._animator) ||
            !Same(_animator, _animation._animator) ||
            !Same(_camera, LocalPlayer.CamFollowHead) ||
            !Same(_bodyRotation, LocalPlayer.MainRotator) ||
            !Same(_cameraRotation, LocalPlayer.CamRotator) ||
            !Same(_setup, LocalPlayer.ScriptSetup) ||
            !Same(_root, LocalPlayer.GameObject) ||
            !Same(
                _held, _inventory.HeldOnlyItemController is { } current ?
                    current.TryCast<HeldOnlyItemController>() : null) ||
            !Same(_held._player, _inventory) ||
            !Same(_identities[_identities.Length - 1], LocalPlayer.PlayerStimuli) ||
            _root.scene.handle != _scene)
            throw new InvalidOperationException(
                "Native life lost its original actor, scene, bridge or numeric owner.");
        for (int i = 0; i < _identities.Length; i++) {
            if (!Live(_identities[i]) || _identities[i].GetInstanceID() != _instanceIds[i])
                throw new InvalidOperationException("A native life component was replaced.");
        }
        if ((_downed || (_pending && _nativeStarted)) && !HeldCustodyEmpty())
            throw new InvalidOperationException(
                "Held-only custody changed during the retained native life action.");
    }

    /// <summary>
    /// Expected control phase. Idle uses the downed or alive state. Before native start, death
    /// expects alive and heal downed. During death, controls stay disabled with mid-action set and
    /// dying state 0 until the prompt, then cleared with dying state 1. During heal before
    /// finalization, the controls stay in the down phase with mid-action set while the actor reads
    /// Alive and healing; after finalization AliveMatches applies.
    /// </summary>
    internal bool TryValidateRig(
        PlayerBridge bridge, FirstPersonCharacter character, out string detail) {
        detail = FailureReason ?? "Movement does not match the retained native life control phase.";
        if (!ReferenceEquals(bridge, _bridge) || !Same(character, _character) ||
            IsDisposed || FailureReason != null ||
            Environment.CurrentManagedThreadId != _thread || NativeCallbackActive) return false;
        try {
            RequireCurrent();
            bool matches = !_pending
                ? (_downed ? DownedMatches() : AliveMatches())
                : !_nativeStarted
                    ? _ticket.Action == PlayerLifeSourceAction.StartDeath
                        ? AliveMatches() : DownedMatches()
                : _ticket.Action == PlayerLifeSourceAction.StartDeath
                ? _seen.Contains("StartDeathRoutine") &&
                  DownControlsMatch(!_seen.Contains("KillPlayerWithRespawnPrompt")) &&
                  _vitals._hasDied && _stats._playerIsDowned && !_stats._healing &&
                  (int)_stats._dyingState == (_seen.Contains("KillPlayerWithRespawnPrompt") ? 1 : 0)
                : _finalized ? AliveMatches() :
                  _seen.Contains("StartResetFromHeal") && DownControlsMatch(true) &&
                  _stats._dyingState == PlayerStats.DyingState.Alive &&
                  !_vitals._hasDied && !_stats._playerIsDowned && _stats._healing;
            if (!matches) return false;
            detail = "Exact source rig and observed native life control phase remain current.";
            return true;
        }
        catch (Exception exception) { detail = exception.Message; return false; }
    }
}
