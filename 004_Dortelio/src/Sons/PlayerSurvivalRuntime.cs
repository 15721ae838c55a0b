/*
 * Runs a server-side survival clock for one player actor whose native stat components must stay
 * disabled, and reproduces the survival math for each rendered frame directly on the native
 * fields: stat fade and regeneration, health recovery, temperature, wetness, rest drain, the
 * starvation damage timer, burning and skunk smell. TryPrepare checks the restored carrier and its
 * stats and binds to the dynamics owner. The smell receiver and the life authority may then be
 * bound, and TryActivate binds the cooking consumption owner and installs private sleep override
 * sets. After that, TryAdvance records one Frame per rendered frame in a bounded queue and drains
 * the queue only while no custody, external writer or life boundary holds writes back. Stat damage
 * and life transitions are settled with the bound PlayerLifeAuthority through revision-checked
 * handshakes, and caught failures go to Fault, which deactivates the clock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Dortelio.Loader;
using Sons.Ai.Vail.StimuliTypes;
using Sons.Environment;
using Sons.Gameplay;
using Sons.Gameplay.GameSetup;
using Sons.Multiplayer;
using Sons.Settings;
using Sons.StatSystem;
using Endnight.Types;
using UnityEngine;
using Type = System.Type;
using UnityObject = UnityEngine.Object;
namespace Dortelio.Sons;

public sealed class PlayerSurvivalRuntime : IDisposable {
    /// <summary>
    /// The creating thread's id. Instance entry points compare against it and return false on any
    /// other thread; RequireCurrent throws there and Dispose silently returns.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Captured but not yet applied frames, oldest first. TryAdvance adds at most one per rendered
    /// frame and dequeues a frame only after AdvanceFrame has finished it.
    /// </summary>
    private readonly Queue<Frame> _frames = new();
    /// <summary>
    /// When the backlog reaches this size, TryAdvance faults the clock instead of dropping a frame
    /// or refusing to record one.
    /// </summary>
    private const int MaximumRetainedFrames = 4096;
    /// <summary>
    /// Compared with the captured actor view: AdvanceFrame skips AdvanceTemperature when the view
    /// equals this value.
    /// </summary>
    private const int NoPlayerView = 0;
    /// <summary>
    /// AdvanceDamageTimer only counts down the starvation/dehydration tick when the captured actor
    /// view equals this value.
    /// </summary>
    private const int StatDamagePlayerView = 2;
    /// <summary>
    /// AdvanceSmell ORs this bit into the bound receiver's flags while the smell age is under its
    /// threshold and clears it afterwards.
    /// </summary>
    private const PlayerStimuli.Flags SkunkSmellFlag = (PlayerStimuli.Flags)2048;
    private readonly PlayerBridge _bridge;
    private readonly PlayerCarrier _carrier;
    private readonly PlayerAuthorityDynamics _dynamics;
    private readonly PlayerInventoryAuthority _authority;
    private readonly PlayerSurvivalSnapshot _snapshot;
    private readonly PlayerSurvivalSettings _settings;
    private readonly PlayerStats _stats;
    private readonly Vitals _vitals;
    private readonly StatsManager _manager;
    /// <summary>
    /// Both arrays have nine entries that share one index. _values holds this actor's stats in a
    /// fixed order, and _registeredStatOrder holds the pointer that the stats manager listed at the
    /// same index. RequireCurrent compares the two on every call, so a reorder or replacement
    /// inside the manager faults the clock.
    /// </summary>
    private readonly global::Sons.StatSystem.Stat[] _values; private readonly nint[] _registeredStatOrder;
    /// <summary>
    /// Supplies the actor-local environment record. Each reader requires the record's Frame to
    /// equal Time.frameCount at the moment it is used.
    /// </summary>
    private readonly Func<PlayerSurvivalEnvironment> _readEnvironment;
    /// <summary>
    /// Polled before each drained frame. While it returns true, retained frames are not applied and
    /// no life mutation is accepted.
    /// </summary>
    private readonly Func<bool> _externalMutationPending;
    /// <summary>
    /// Assigned only after the consumption owner accepts this clock in TryActivate, and cleared by
    /// Dispose.
    /// </summary>
    private InventoryConsumption _consumption;
    /// <summary>
    /// The last rendered frame that was captured. TryActivate seeds it with the activation frame,
    /// so that frame itself is never captured, and each later capture requires exactly the next
    /// frame number.
    /// </summary>
    private int _observedFrame;
    /// <summary>
    /// Guards against reentry while TryAdvance runs. TryAdvanceLifeBurning requires it, and
    /// TryCompleteStatDamage, LifeMutationReady and ReceiveNativeSleep refuse while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set on the first TryActivate call even if activation then fails, so activation is never
    /// retried. Once it is set, the smell and life binders also refuse.
    /// </summary>
    private bool _activationAttempted;
    /// <summary>
    /// True only while the consumption owner's cooking step runs inside AdvanceFrame.
    /// OwnsCookingNumericStep accepts a write only within this window.
    /// </summary>
    private bool _advancingCooking;
    /// <summary>
    /// The source frame recorded by the last TryAdvanceLifeBurning call, or -1 if none.
    /// BeginLifeBurning needs it to equal Progress.SourceFrame.
    /// </summary>
    private int _lifeBurnFrame = -1;
    /// <summary>
    /// A one-shot allowance that lets LifeNumbersBlocked stay false for a zero-health actor that
    /// has no native latch. AdvanceFrame clears it once health rises, a latch appears or damage
    /// comes due, and a settled stat-damage tick also clears it.
    /// </summary>
    private bool _godModeDeathCheckSuppressed;
    /// <summary>
    /// Seconds since the skunk spray. It is seeded from the snapshot and grows by scaled seconds in
    /// each applied frame.
    /// </summary>
    private float _smellAge;
    /// <summary>
    /// Health and target health recorded when a damage tick comes due. Commit requires both to be
    /// unchanged, and completion derives the expected values from them.
    /// </summary>
    private float _damageBefore;
    private float _damageTargetBefore;
    /// <summary>
    /// The bound receiver and its instance id. The id is checked again, so a different object
    /// reached through the same wrapper is rejected.
    /// </summary>
    private PlayerStimuli _smellReceiver;
    private int _smellReceiverId;
    /// <summary>
    /// Process-wide flags: installing the sleep hook is attempted only once, and after a failed
    /// attempt every later preparation throws immediately.
    /// </summary>
    private static bool _sleepHookAttempted;
    private static bool _sleepHookInstalled;
    public bool IsActive { get; private set; }
    public bool IsDisposed { get; private set; }
    public string FailureReason { get; private set; }
    public PlayerSurvivalProgress Progress { get; private set; }
    public int PendingFrames => _frames.Count;
    /// <summary>
    /// True while the last published progress still demands a life transition or holds stat damage
    /// that has not settled.
    /// </summary>
    public bool HasLifeBoundary => Progress.RequiresLifeTransition || Progress.StatDamageDue > 0f;
    /// <summary>
    /// True whenever another stat writer would race this clock: the clock is inactive or faulted, a
    /// frame is running or retained, a life boundary is open, or inventory custody is pending.
    /// </summary>
    public bool MustDeferStatWriters => !IsActive || IsDisposed || FailureReason is not null || _busy || _frames.Count != 0 || HasLifeBoundary || CustodyPending;
    /// <summary>
    /// Any outstanding native consumption reservation, unacknowledged consumption, pending power
    /// projection or supply, or native death transfer. While it is true, frames are retained and
    /// life mutations are refused.
    /// </summary>
    private bool CustodyPending => _authority.HasNativeConsumptionReservation
        || (_consumption?.HasPendingAcknowledgement ?? false)
        || _authority.HasPendingNativePowerProjection
        || _authority.HasPendingNativePowerSupply
        || _authority.HasNativeDeathTransfer;
    /// <summary>
    /// Reached only through TryPrepare, which catches the exceptions thrown here and reports them
    /// as refusal details.
    /// </summary>
    private PlayerSurvivalRuntime(PlayerBridge bridge, PlayerCarrier carrier, PlayerAuthorityDynamics dynamics, PlayerInventoryAuthority authority,
        PlayerSurvivalSettings settings, PlayerStats stats, Func<PlayerSurvivalEnvironment> readEnvironment,
        Func<bool> externalMutationPending) {
        _bridge = bridge; _carrier = carrier; _dynamics = dynamics; _authority = authority; _snapshot = carrier.RestoredSurvival;
        _settings = settings; _stats = stats; _vitals = stats._vitals; _readEnvironment = readEnvironment;
        _externalMutationPending = externalMutationPending;
        // This order fixes every per-stat index in the class: the fade-delegate bit i, the sleep
        // rate at index i and _sleepStatNames[i]. Index 6 is the rested stat.
        _values = [
            _vitals._health, _vitals._sickness, _vitals._stamina, _vitals._vitality,
            _vitals._hydration, _vitals._fullness, _vitals._rested, _vitals._strength, _vitals._temperature
        ];
        _manager = _vitals._statsManager;
        Il2CppSystem.Collections.Generic.List<global::Sons.StatSystem.Stat> registered = _manager?._stats;
        // The manager must register exactly these nine stats; a list of any other length is
        // rejected before any pointer is compared.
        if (registered is null || registered.WasCollected || registered.Count != _values.Length) {
            throw new InvalidOperationException("The registered survival stats are unavailable.");
        }
        _registeredStatOrder = new nint[_values.Length];
        for (int i = 0; i < _values.Length; i++) {
            // Each of this actor's stats must occur exactly once anywhere in the manager's list.
            // The pointer stored is the one at index i of the manager's list, so the manager's own
            // order is recorded even where it differs from _values.
            if (_values[i] is null || _values[i].WasCollected || registered[i] is null || registered[i].WasCollected) {
                throw new InvalidOperationException("An exact survival stat is unavailable.");
            }
            int matches = 0;
            for (int j = 0; j < registered.Count; j++) {
                global::Sons.StatSystem.Stat candidate = registered[j];
                if (candidate is not null && !candidate.WasCollected && candidate.Pointer == _values[i].Pointer) matches++;
            }
            if (matches != 1) throw new InvalidOperationException("The survival stat registration is not exact.");
            _registeredStatOrder[i] = registered[i].Pointer;
        }
        // Continues the restored skunk state instead of starting a fresh age.
        _smellAge = _snapshot.ReadScalar(PlayerSurvivalScalar.SkunkSprayAge);
    }
    /// <summary>
    /// Builds a runtime only from a server bridge, a restored carrier that is not yet
    /// physics-active, and approved settings. It returns false with a detail instead of throwing,
    /// and leaves runtime null on refusal.
    /// </summary>
    public static bool TryPrepare(PlayerBridge bridge, PlayerCarrier carrier,
        PlayerAuthorityDynamics dynamics, PlayerInventoryAuthority authority,
        Func<PlayerSurvivalSnapshot, PlayerSurvivalSettings, bool> approveSettings,
        Func<PlayerSurvivalEnvironment> readEnvironment,
        Func<bool> externalMutationPending,
        out PlayerSurvivalRuntime runtime, out string detail) {
        runtime = null;
        // This default detail goes back with every early refusal by the guard below.
        detail = "An exact restored carrier, native settings approval and actor-local environment reader are required.";
        // The carrier, not the current scene owner, owns the native stat/effect
        // components. A newly claimed scene actor can therefore inherit its exact
        // restored survival state while native restoration is still deferred.
        if (!GameBuild.IsRecognized || bridge?.IsServer != true || bridge.IsDisposed
            || carrier == null || carrier.IsDisposed || carrier.IsPhysicsActive
            || dynamics == null || dynamics.IsDisposed
            || authority == null || authority.IsDisposed || authority.IsFaulted
            || approveSettings == null || readEnvironment == null
            || externalMutationPending == null
            || Time.inFixedTimeStep || !carrier.IsSurvivalRestored
            || carrier.RestoredSurvival?.Settings == null) return false;
        // Declared outside the try so that the catch block can dispose a runtime that was only
        // partly bound.
        PlayerSurvivalRuntime candidate = null;
        try {
            PlayerSurvivalSnapshot snapshot = carrier.RestoredSurvival;
            PlayerSurvivalSettings settings = snapshot.Settings;
            // The frame is captured before calling approveSettings and compared again afterwards.
            // The snapshot's identity and its match with the stats are checked on both sides of
            // the callback, so every check belongs to one frame and one unchanged snapshot.
            int frame = Time.frameCount;
            if (!carrier.TryReadRestoredServerStats(out PlayerStats currentStats)
                || !snapshot.MatchesRestored(currentStats)
                || !approveSettings(snapshot, settings) || frame != Time.frameCount
                || !ReferenceEquals(carrier.RestoredSurvival, snapshot)
                || !snapshot.MatchesRestored(currentStats)) return false;
            candidate = new PlayerSurvivalRuntime(bridge, carrier, dynamics, authority, settings, currentStats, readEnvironment, externalMutationPending);
            // Rejects nonfinite stats or invalid authored denominators before any binding takes
            // place.
            candidate.ValidateNumerics();
            // Records the original override sets and builds the private copies. On the first
            // preparation in the process, this also installs the sleep continuation hook.
            candidate.PrepareSleepProfiles();
            // If the dynamics owner refuses, Dispose releases the sleep copies and the dynamics
            // registration made so far.
            if (!dynamics.TryBindSurvival(candidate, carrier, bridge)) {
                candidate.Dispose();
                return false;
            }
            candidate.RequireCurrent();
            // Dispose is subscribed to bridge retirement; Dispose removes this subscription again.
            bridge.Retired += candidate.Dispose;
            runtime = candidate;
            detail = "Actor survival prepared without restoration, elapsed time, physics or native effects.";
            return true;
        } catch (Exception exception) {
            // candidate is still null here when the constructor itself threw.
            candidate?.Dispose();
            detail = "Survival preparation refused: " + exception.Message;
            return false;
        }
    }
    public bool TryActivate(InventoryConsumption consumption, out string detail) {
        detail = "Survival activation requires the exact ready aggregate and consumption endpoint.";
        // The guard rejects a second call, another thread, a missing endpoint or a call inside a
        // fixed step.
        if (Environment.CurrentManagedThreadId != _thread || IsDisposed || _activationAttempted || consumption == null || Time.inFixedTimeStep) return false;
        // Set before the try block, so a failed activation faults the runtime for good instead of
        // leaving it open to another attempt.
        _activationAttempted = true;
        try {
            RequireCurrent();
            // Activation requires an idle baseline: live gameplay, the current consumption owner
            // with nothing pending, no custody or external writer, and stats that still match the
            // restored snapshot.
            if (!_bridge.IsGameplayActive || !_authority.ConsumptionCurrent(consumption)
                || consumption.IsDisposed || consumption.IsFaulted || consumption.HasPendingAcknowledgement
                || CustodyPending || _externalMutationPending() || !_snapshot.MatchesRestored(_stats))
                return Fault("The survival activation baseline is no longer idle/current.", out detail);
            RequireCurrent();
            // The consumption owner binds this runtime as its cooking clock. _consumption is
            // assigned only after the owner accepts.
            if (!consumption.TryBindSurvivalCooking(this, out detail))
                return Fault(detail ?? "The exact consumption owner refused the survival clock.", out detail);
            _consumption = consumption;
            // Swaps in the private awake/asleep override sets and registers the sleep receiver. A
            // throw here is caught below and faults the runtime.
            ActivateSleepProfiles();
            _observedFrame = Time.frameCount;
            IsActive = true;
            // The first Progress has revision 0, the activation frame as its source frame, -1 for
            // "no expired recipe" and zero damage due.
            Progress = ReadProgress(0uL, _observedFrame, -1, 0f);
            detail = "One actor survival clock activated; no preparation time or second restore applied.";
            return true;
        } catch (Exception exception) { return Fault("Survival activation failed: " + exception.Message, out detail); }
    }
    /// <summary>
    /// Identity test used by the consumption owner: the same thread, bridge, inventory authority
    /// and native PlayerStats pointer, on a runtime that is not faulted.
    /// </summary>
    internal bool OwnsCookingActor(PlayerBridge bridge, PlayerInventoryAuthority authority, PlayerStats stats) =>
        Environment.CurrentManagedThreadId == _thread && !IsDisposed && FailureReason is null
            && ReferenceEquals(_bridge, bridge) && ReferenceEquals(_authority, authority)
            && stats != null && !stats.WasCollected && !_stats.WasCollected
            && stats.Pointer == _stats.Pointer;
    /// <summary>
    /// Called once per rendered frame. It captures this frame's inputs, then applies retained
    /// frames while writes are allowed, and returns true even when the frames stay queued.
    /// </summary>
    public bool TryAdvance(out PlayerSurvivalProgress progress, out string detail) {
        progress = Progress;
        detail = "The active actor survival clock must run once per rendered frame.";
        // Refuses inside a fixed step, on reentry and after a fault, leaving Progress as it was.
        if (Environment.CurrentManagedThreadId != _thread || !IsActive || IsDisposed || _busy || FailureReason is not null || Time.inFixedTimeStep) return false;
        _busy = true;
        try {
            RequireCurrent();
            if (!_bridge.IsGameplayActive) throw new InvalidOperationException("Gameplay ended; retire the clock instead of rebasing it.");
            if (_consumption.IsDisposed || _consumption.IsFaulted) throw new InvalidOperationException("Consumption ownership ended.");
            int frameNow = Time.frameCount;
            // Consume only the rendered frame whose native survival controllers
            // actually run; a skipped rendered frame cannot be reconstructed.
            if (_observedFrame != frameNow) {
                // Example: if _observedFrame is 100, frame 101 is captured, but at frame 102 the
                // clock throws and faults, because frame 101's time delta is lost.
                if (_observedFrame + 1 != frameNow)
                    throw new InvalidOperationException("A rendered survival frame was missed; its game-time delta cannot be reconstructed.");
                if (_frames.Count == MaximumRetainedFrames)
                    throw new InvalidOperationException("Survival custody backlog is full; no elapsed frame was discarded.");
                PlayerSurvivalEnvironment environment = _readEnvironment();
                RequireCurrent();
                IPlayerState view = _stats._playerStateCache;
                if (view is null || view.WasCollected) throw new InvalidOperationException("The exact actor view is unavailable.");
                // Game seconds come from the time-of-day delta and drive stat ticks, cooking,
                // temperature blending, rest drain and the damage timer. Scaled seconds drive
                // health regeneration, wetness, shivering, burning and smell.
                float gameSeconds = (float)TimeOfDayHolder.GetTimeOfDayDelta();
                float scaledSeconds = Time.deltaTime;
                float scaledTime = Time.time;
                // Time.frameCount is read again after the environment and native reads, so that
                // every captured value belongs to frameNow.
                if (Time.frameCount != frameNow || environment.Frame != frameNow ||
                    !ValidEnvironment(environment) || !FiniteNonnegative(gameSeconds) || !FiniteNonnegative(scaledSeconds)
                    || !FiniteNonnegative(scaledTime) || Cheats.Setup == null || Cheats.Overrides == null)
                    throw new InvalidOperationException("The exact server environment, clock or native cheat settings are unavailable.");
                // Every native setting and cheat flag, the sleep rates and the life phase are
                // captured now. A frame drained later is therefore replayed with its own frame's
                // inputs, not with the values current at drain time.
                _frames.Enqueue(new Frame(environment, gameSeconds, scaledSeconds, scaledTime,
                    GameSetupManager.GetColdPenaltiesSetting()._intValue, GameSetupManager.GetStatRegenerationPenaltySetting()._intValue,
                    GameSetupManager.GetPlayerStatsDamageSetting()._intValue,
                    view.CurrentView, GameSetupManager.GetCreativeModeSetting(),
                    Cheats.Setup._InfiniteEnergy_k__BackingField || Cheats.Overrides._InfiniteEnergy_k__BackingField,
                    Cheats.GodModeEnabled, CaptureSleepRates(), _lifeAuthority?.Phase ?? PlayerLifePhase.Alive,
                    _lifeAuthority?.TransitionSequence ?? 0uL));
                _observedFrame = frameNow;
            }
            // Holding is success: the frame stays queued, no stat is written and true is returned.
            if (LifeNumbersBlocked || CustodyPending || _externalMutationPending()) {
                detail = "Survival frames retained behind exact custody/life ownership; no stat writes.";
                return true;
            }
            RequireCurrent();
            // At most 64 frames are applied per call, so a full backlog of 4096 needs at least 64
            // calls to drain, while capture adds only one frame per call.
            for (int i = 0; i < 64 && _frames.Count != 0; i++) {
                if (LifeNumbersBlocked || CustodyPending || _externalMutationPending()) break;
                RequireCurrent();
                Frame next = _frames.Peek();
                // A frame captured under a phase other than Alive may replay only while the life
                // owner still has that same phase and transition sequence.
                if (next.LifePhase != PlayerLifePhase.Alive &&
                    (_lifeAuthority is null || next.LifePhase != _lifeAuthority.Phase ||
                     next.LifeSequence != _lifeAuthority.TransitionSequence)) {
                    throw new InvalidOperationException("A life change crossed retained downed/get-up frames without draining them.");
                }
                // Dequeued only after AdvanceFrame returns. If it throws, the frame is still at
                // the head and the catch below faults the clock.
                AdvanceFrame(next); _frames.Dequeue();
                // Stops right after a frame opens a damage or life boundary, so later frames wait
                // for the life owner.
                if (LifeNumbersBlocked) break;
            }
            progress = Progress;
            detail = LifeNumbersBlocked ? "Survival reached an explicit damage/life boundary." :
                _frames.Count != 0 ? "Survival catch-up retained; new stat mutations must wait." :
                "Actor survival advanced; source presentation delivery remains aggregate-owned.";
            return true;
        } catch (Exception exception) { return Fault("Survival progression failed; never replay a partial frame: " + exception.Message, out detail); }
        finally { _busy = false; progress = Progress; }
    }
    /// <summary>
    /// Runs a full TryAdvance itself and then requires that this frame was captured, the queue is
    /// empty, no damage is due and nothing is pending, so the life owner changes numbers only on a
    /// drained state.
    /// </summary>
    internal bool TryDrainBeforeLifeChange(PlayerLifeAuthority owner, out string detail) {
        detail = "The exact life owner must drain the old life before changing its numbers.";
        if (!LifeMutationReady(owner) || Progress.StatDamageDue > 0f || !TryAdvance(out _, out detail)) return false;
        if (_observedFrame != Time.frameCount || _frames.Count != 0 || Progress.StatDamageDue != 0f ||
            CustodyPending || _externalMutationPending()) return false;
        return true;
    }

    /// <summary>
    /// True only inside AdvanceFrame's cooking window, for the bound consumption owner, and while
    /// no custody is pending.
    /// </summary>
    internal bool OwnsCookingNumericStep(InventoryConsumption consumption) =>
        _busy && _advancingCooking && IsActive && ReferenceEquals(_consumption, consumption)
        && OwnsCookingActor(_bridge, _authority, _stats) && !CustodyPending;

    internal bool TryAcknowledgeGodModeDeathBypass(PlayerLifeAuthority owner,
        out string detail) {
        detail = "GodMode recovery requires the exact settled alive life owner and native cheat state.";
        // The prebake GodMode OFF->ON bypass skips Vitals.UpdateHealth. Native
        // PlayerStatHealthSystemSimulation still passes at zero health, so the
        // ordered Vitals step can enqueue a life transition. Restoring native
        // death storage would be an actor life write, so only this exact prior
        // settled frame is explicitly accepted for a one-shot suppressed check.
        if (!LifeMutationReady(owner) || owner.Phase != PlayerLifePhase.Alive ||
            HasNativeLifeLatch() || Progress.StatDamageDue != 0f ||
            !Progress.RequiresLifeTransition ||
            _vitals._health._currentValue > Mathf.Epsilon ||
            !Cheats.GodModeEnabled) return false;
        // Read by LifeNumbersBlocked and cleared by AdvanceFrame or TryCompleteStatDamage.
        _godModeDeathCheckSuppressed = true;
        detail = "Native GodMode suppressed CheckDeath; the next ordered Vitals step may run without a life latch.";
        return true;
    }

    // Numeric recovery such as the skunk anti-venom reentry can cure a downed or
    // dead record. That cure is regenerative survival state; only explicitly
    // settled, nonpositive health authorizes CheckDeath to latch this actor's
    // stat-owned life. Native update queue, death message, pass-out, fade and
    // source population remain with the sole PlayerLifeAuthority.
    private bool LifeNumbersBlocked {
        get {
            // A life owner that is disposed or faulted blocks every numeric frame.
            if (_lifeAuthority is not null && (_lifeAuthority.IsDisposed || _lifeAuthority.FailureReason is not null)) {
                return true;
            }
            // Damage that has come due must be committed by the life owner before any further
            // frame runs.
            if (Progress.StatDamageDue > 0f) {
                return true;
            }
            // Health is above epsilon and no native latch is set, so life plays no part and frames
            // run.
            if (!RequiresLife()) {
                return false;
            }
            if (!HasNativeLifeLatch()) {
                // A cured skunk/bait or healing body can receive the final zero-health
                // damage frame while its native updates finish. Pause regeneration
                // until CheckDeath latches the exact life; otherwise a soon-to-die
                // native source can be overwritten by follow-on healing.
                return !_godModeDeathCheckSuppressed;
            }
            // Once a native latch exists, frames run only if the acknowledged transition belongs
            // to the current owner with the same sequence and life generation, and the native
            // flags match the owner's phase.
            PlayerLifeTransition acknowledged = AcknowledgedLifeTransition;
            if (_lifeAuthority == null || _lifeAuthority.IsDisposed ||
                _lifeAuthority.FailureReason is not null ||
                acknowledged == null || !ReferenceEquals(acknowledged.Owner, _lifeAuthority) ||
                acknowledged.Sequence != _lifeAuthority.TransitionSequence ||
                acknowledged.LifeGeneration != _lifeAuthority.LifeGeneration) {
                return true;
            }
            return !MatchesNumericLifeState(_lifeAuthority);
        }
    }

    // Check both native owners that consume either side of the death/heal latch.
    // Vitals uses _hasDied; PlayerStats uses _playerIsDowned/dying/get-up flags.
    internal bool MatchesNumericLifeState(PlayerLifeAuthority owner) {
        // Requires the acknowledged transition to be the owner's pending one, with the same
        // sequence and generation. It also accepts an Alive owner whose acknowledged Reviving
        // transition came from ResetFromHeal and whose source completion has reached that
        // sequence.
        bool matches = Environment.CurrentManagedThreadId == _thread &&
            IsActive && !IsDisposed && FailureReason is null && _bridge.IsGameplayActive &&
            ReferenceEquals(owner, _lifeAuthority) && owner != null && !owner.IsDisposed &&
            owner.FailureReason is null &&
            ReferenceEquals(AcknowledgedLifeTransition, owner.PendingTransition) &&
            AcknowledgedLifeTransition is not null &&
            AcknowledgedLifeTransition.Sequence == owner.TransitionSequence &&
            AcknowledgedLifeTransition.LifeGeneration == owner.LifeGeneration &&
            (AcknowledgedLifeTransition.Phase == owner.Phase ||
             owner.Phase == PlayerLifePhase.Alive &&
             AcknowledgedLifeTransition.Phase == PlayerLifePhase.Reviving &&
             AcknowledgedLifeTransition.SourceAction == PlayerLifeSourceAction.ResetFromHeal &&
             owner.SourceCompletedSequence == AcknowledgedLifeTransition.Sequence) &&
            !_stats._respawning && !_stats._doFinalDeath && !_stats._isHealing &&
            _stats._playerStateCache is not null && !_stats._playerStateCache.WasCollected;
        // Each phase demands one exact combination of native flags. For example, Downed needs
        // _hasDied and _playerIsDowned set, DyingState.Downed in both the stats and the cached
        // view, and a mid-action view; any phase not listed fails.
        if (matches) matches = owner.Phase switch {
            PlayerLifePhase.Alive => !_vitals._hasDied && !_stats._playerIsDowned &&
                !_stats._healing && _stats._dyingState == PlayerStats.DyingState.None &&
                _stats._playerStateCache.Dying == (int)PlayerStats.DyingState.None &&
                !_stats._playerStateCache.IsInMidAction,
            PlayerLifePhase.Downed => _vitals._hasDied && _stats._playerIsDowned &&
                !_stats._healing && _stats._dyingState == PlayerStats.DyingState.Downed &&
                _stats._playerStateCache.Dying == (int)PlayerStats.DyingState.Downed &&
                _stats._playerStateCache.IsInMidAction,
            PlayerLifePhase.Reviving => !_vitals._hasDied && !_stats._playerIsDowned &&
                _stats._dyingState == PlayerStats.DyingState.None && _stats._healing &&
                _stats._playerStateCache.Dying == (int)PlayerStats.DyingState.None &&
                _stats._playerStateCache.IsInMidAction,
            PlayerLifePhase.Dead => _vitals._hasDied && !_stats._playerIsDowned &&
                !_stats._healing && _stats._dyingState == PlayerStats.DyingState.Dead &&
                _stats._playerStateCache.Dying == (int)PlayerStats.DyingState.Dead &&
                _stats._playerStateCache.IsInMidAction,
            _ => false
        };
        return matches;
    }
    /// <summary>
    /// Confirms that native health now holds exactly what the pending damage tick should leave,
    /// then clears the damage while keeping the same revision.
    /// </summary>
    public bool TryCompleteStatDamage(ulong revision, bool applied, out string detail) {
        detail = "The exact pending stat damage and verified life-owner result are required.";
        if (!IsActive || IsDisposed || _busy || Environment.CurrentManagedThreadId != _thread ||
            revision != Progress.Revision || Progress.StatDamageDue <= 0f || CustodyPending) return false;
        try {
            RequireCurrent();
            // Example: with _damageBefore 50 and 8 due, applied damage expects health 42. The
            // target is then min(42, max minus sickness); with max 100 and sickness 10 that stays
            // 42. When damage was not applied, both values must be unchanged.
            float expectedHealth = applied ? Clamp(_vitals._health, _damageBefore - Progress.StatDamageDue) : _damageBefore;
            float expectedTarget = applied
                ? Mathf.Min(expectedHealth, _vitals._health._max - _vitals._sickness._currentValue) : _damageTargetBefore;
            if (_vitals._health._currentValue != expectedHealth || _vitals._targetHealth != expectedTarget) return false;
            // Native PlayerStats spaces its actor-level damage ticks; do not drain
            // an arbitrarily large value-accounting catch-up as repeated wounds.
            _stats._timeUntilNextStatDamageTick = _stats._gameSecondsBetweenStatDamageTicks;
            _godModeDeathCheckSuppressed = false;
            // Keeps the revision and source frame and only clears StatDamageDue, so
            // HasLifeBoundary can still report a zero-health actor.
            Progress = ReadProgress(Progress.Revision, Progress.SourceFrame, Progress.ExpiredCookingRecipeId, 0f);
            detail = "The exact damage tick settled; a zero-health actor still requires a life transition.";
            return true;
        } catch (Exception exception) { return Fault("Stat damage completion lost ownership: " + exception.Message, out detail); }
    }
    /// <summary>
    /// Throws unless every binding still holds: the thread, the build, the inventory authority, the
    /// bridge's current target entity, the same stats pointer, the same snapshot, the dynamics
    /// registration, the disabled native components, the smell receiver, the nine registered stats
    /// and the sleep binding. It runs before and after every outside call.
    /// </summary>
    private void RequireCurrent() {
        if (IsDisposed || Environment.CurrentManagedThreadId != _thread || !GameBuild.IsRecognized ||
            _authority.IsDisposed || _authority.IsFaulted || _bridge.IsDisposed || !_bridge.TryReadCurrentTarget(out BoltEntity current) ||
            current.Pointer != _carrier.Entity.Pointer || !_carrier.TryReadRestoredServerStats(out PlayerStats stats) ||
            stats.Pointer != _stats.Pointer || !ReferenceEquals(_carrier.RestoredSurvival, _snapshot) ||
            !_dynamics.SurvivalCurrent(this) || _stats.enabled || _vitals.enabled || _stats._vitals.Pointer != _vitals.Pointer ||
            Dortelio.Sons.Combat.StrictCombatLifeHooks.HasConsumptionHealthOwner(_vitals))
            throw new InvalidOperationException("The exact survival actor/aggregate binding is no longer current.");
        RequireSmellReceiver();
        StatsManager manager = _vitals._statsManager;
        Il2CppSystem.Collections.Generic.List<global::Sons.StatSystem.Stat> registered = manager?._stats;
        if (manager == null || manager.WasCollected || manager.Pointer != _manager.Pointer || registered == null ||
            registered.WasCollected || registered.Count != _values.Length) throw new InvalidOperationException("The registered survival stats changed.");
        for (int i = 0; i < _values.Length; i++) {
            global::Sons.StatSystem.Stat stat = registered[i];
            if (_values[i].WasCollected || stat == null || stat.WasCollected || stat.Pointer != _registeredStatOrder[i])
                throw new InvalidOperationException("An exact survival stat was replaced.");
        }
        RequireSleepBinding();
    }
    /// <summary>
    /// Keeps the first reason through ??=, deactivates the clock and returns false, so callers can
    /// write return Fault(...).
    /// </summary>
    private bool Fault(string reason, out string detail) { FailureReason ??= reason; IsActive = false; detail = FailureReason; return false; }
    /// <summary>
    /// Repeat calls and calls from other threads do nothing. Otherwise it marks the runtime
    /// disposed, unsubscribes from retirement, restores the sleep profiles, releases the dynamics
    /// binding and drops retained frames.
    /// </summary>
    public void Dispose() {
        if (IsDisposed || Environment.CurrentManagedThreadId != _thread) return;
        IsDisposed = true; IsActive = false; _bridge.Retired -= Dispose; ReleaseSleepProfiles();
        _dynamics.ReleaseSurvival(this); _consumption = null; _smellReceiver = null; _frames.Clear();
    }

    /// <summary>
    /// Rejects NaN, infinities and negative values.
    /// </summary>
    private static bool FiniteNonnegative(float value) => float.IsFinite(value) && value >= 0f;
    /// <summary>
    /// Wetness must lie in [0, 1], temperatures must be finite and the held item count must not be
    /// negative.
    /// </summary>
    private static bool ValidEnvironment(PlayerSurvivalEnvironment e) =>
        float.IsFinite(e.StatAmbientTemperature) && float.IsFinite(e.BodyAmbientTemperature) && float.IsFinite(e.ExternalWetness)
        && e.ExternalWetness >= 0f && e.ExternalWetness <= 1f && float.IsFinite(e.TemperatureVolumeTemperature)
        && e.HeldOnlyItemCount >= 0;

    /// <summary>
    /// Applies one captured frame in a fixed order. Stat ticks come first, then health recovery and
    /// buff factors, the cooking step, cheats, temperature, wetness, vitality, rest drain, the
    /// damage timer, burning and smell, and finally validation and a new Progress revision.
    /// </summary>
    private void AdvanceFrame(Frame frame) {
        ValidateNumerics();
        // The temperature stat's inputs are set before the stat ticks, so it moves toward this
        // frame's ambient value.
        _vitals._temperature._interiorSpaceWarmth = frame.Environment.InteriorSpaceWarmth;
        _vitals._temperature._baseValue = frame.Environment.StatAmbientTemperature;
        for (int i = 0; i < _values.Length; i++) {
            // Preserve a stat-mutated rate after advancing the normal elapsed frame.
            if ((frame.Rates.FadeDelegates & (1u << i)) == 0) {
                _values[i]._fadeRateMethod = null;
            }
            TickStat(_values[i], frame.Rates.Values[i], frame.GameSeconds);
        }
        _appliedSleepState = frame.Rates.State;
        // Runs after the stat ticks so that the sickness cap uses this frame's sickness.
        RecoverHealth(frame);
        // Each buff factor falls only by the drop in its stat's normalized factor. Example: cached
        // 0.8 and now 0.7 lowers the buff by 0.1, while a rise to 0.9 leaves it unchanged.
        _vitals._currentHydrationBuffFactor -= Mathf.Max(0f, _vitals._lastCachedHydrationFactor - Factor(_vitals._hydration));
        _vitals._lastCachedHydrationFactor = Factor(_vitals._hydration);
        _vitals._currentFullnessBuffFactor -= Mathf.Max(0f, _vitals._lastCachedFullnessFactor - Factor(_vitals._fullness));
        _vitals._lastCachedFullnessFactor = Factor(_vitals._fullness);
        _vitals._currentRestedBuffFactor -= Mathf.Max(0f, _vitals._lastCachedRestedFactor - Factor(_vitals._rested));
        _vitals._lastCachedRestedFactor = Factor(_vitals._rested);

        // Stays -1 unless the cooking step reports an expired recipe id.
        int expired = -1;
        _advancingCooking = true;
        try {
            if (!_authority.ConsumptionCurrent(_consumption)) {
                throw new InvalidOperationException("The exact cooking owner is no longer current.");
            }
            // Cooking advances by the same game seconds as the stats. The consumption owner may
            // write stats only during this call.
            if (!_consumption.TryAdvanceSurvivalCooking(
                    this, frame.GameSeconds, out ConsumptionVitals cooked, out expired, out string cookDetail)) {
                throw new InvalidOperationException(cookDetail ?? "The exact cooking owner refused its survival step.");
            }
            // The sole external numeric writer was just allowed to run. Publish its
            // projection only while this exact actor still is the active clock.
            RequireCurrent();
            // The projection that the consumption owner reported must read back unchanged from the
            // actor's stats.
            if (InventoryConsumption.ReadProjectionNumbers(_stats) != ConsumptionNumbers.From(cooked)) {
                throw new InvalidOperationException("Cooking progression did not retain its exact actor readback.");
            }
        } finally {
            _advancingCooking = false;
        }

        // Infinite energy fills rest and stamina after every frame's drain calculations up to this
        // point.
        if (frame.InfiniteEnergy) { SetRest(_vitals._rested._max); SetCurrent(_vitals._stamina, _vitals._stamina._max); }
        if (frame.GodMode) {
            // GodMode fills the positive stats, zeroes sickness and then caps target health by max
            // minus sickness, which leaves the target at max health.
            SetRest(_vitals._rested._max); SetCurrent(_vitals._stamina, _vitals._stamina._max); SetVitality(_vitals._vitality._max);
            SetCurrent(_vitals._sickness, 0f); _vitals._targetHealth = _vitals._health._max;
            SetCurrent(_vitals._health, _vitals._health._max); SetCurrent(_vitals._fullness, _vitals._fullness._max);
            SetCurrent(_vitals._hydration, _vitals._hydration._max); SetCurrent(_vitals._sickness, 0f);
            _vitals._targetHealth = Mathf.Min(_vitals._targetHealth, _vitals._health._max - _vitals._sickness._currentValue);
        }
        // Temperature is skipped for the no-view value, while wetness and the other steps still
        // run.
        if (frame.CurrentView != NoPlayerView) AdvanceTemperature(frame);
        AdvanceWetness(frame);
        float baseVitality = _vitals._vitality._baseValue / _vitals._vitality._max;
        float perStat = (1f - baseVitality) / 3f;
        // Example: base vitality 40 of max 100 gives baseVitality 0.4 and perStat 0.2. With
        // hydration factor 1, fullness 0.5 and rested 0, vitality becomes (0.4 + 0.2 + 0.1) × 100
        // = 70 before SetVitality's cold cap.
        SetVitality((baseVitality + Factor(_vitals._hydration) * perStat + Factor(_vitals._fullness) * perStat + Factor(_vitals._rested) * perStat) * _vitals._vitality._max);
        // Rest drains after vitality, so vitality uses the rested value from before this frame's
        // drain.
        AdvanceRest(frame);
        float damagePending = AdvanceDamageTimer(frame);
        // When the life authority advances a burning death, the local burn countdown is skipped;
        // otherwise an actor on fire burns down its timer by scaled seconds.
        if (!TryAdvanceLifeBurning(
                frame.ScaledSeconds, frame.ScaledTime, frame.Environment.Frame) &&
            _stats._isOnFire) {
            _stats._burnTime -= frame.ScaledSeconds;
            if (_stats._burnTime <= 0f) { _stats._burnTime = 0f; _stats._isOnFire = false; }
        }
        AdvanceSmell(frame.ScaledSeconds);
        ValidateNumerics(); RequireCurrent();
        // Cheat/regeneration can revive. Allow the native CheckDeath update that
        // follows a future zero-health frame, without accepting stale delayed reads.
        if (_vitals._health._currentValue > Mathf.Epsilon || HasNativeLifeLatch() || damagePending > 0f) {
            _godModeDeathCheckSuppressed = false;
        }
        // The revision grows by one for each applied frame; checked arithmetic throws on overflow,
        // and the throw faults the clock.
        Progress = ReadProgress(checked(Progress.Revision + 1uL), frame.Environment.Frame, expired, damagePending);
    }

    /// <summary>
    /// Writes the rates first, then moves the current value by game seconds. Example: current 80
    /// and base 100 with fade 1, regen 3 and dt 2 give regeneration 6 and motion -4, so the value
    /// rises to 84. Current 100 and base 50 with fade 2, regen 0 and dt 1 fall to 98.
    /// </summary>
    private static void TickStat(global::Sons.StatSystem.Stat stat, PlayerSurvivalRate rate, float dt) {
        stat._fadeRate = rate.Fade; stat._regenRate = rate.Regeneration;
        // When both rates are below epsilon, the written rates are kept and the value does not
        // change.
        if (rate.Fade < Mathf.Epsilon && rate.Regeneration < Mathf.Epsilon) return;
        float regeneration = rate.Regeneration * dt;
        float motionAmount = rate.Fade * dt - regeneration;
        float delta = stat._currentValue - stat._baseValue;
        float distance = MathF.Abs(delta);
        // Snaps to base when the stat is already at base with no regeneration, or when positive
        // motion would reach or pass the base this step.
        if ((regeneration < Mathf.Epsilon && distance <= 1E-11f) || (motionAmount > 0f && motionAmount >= distance)) {
            stat._currentValue = stat._baseValue;
        } else {
            float amount = delta < 0f ? MathF.Abs(motionAmount) : -motionAmount;
            if (!float.IsNaN(amount)) stat._currentValue = Mathf.Clamp(stat._currentValue + amount, stat._min, stat._max);
        }
    }
    /// <summary>
    /// Caps target health by max minus sickness and current health by the target, then moves health
    /// toward the target at the per-second regeneration setting, scaled by the penalties.
    /// </summary>
    private void RecoverHealth(Frame frame) {
        HealthStat health = _vitals._health;
        _vitals._targetHealth = Mathf.Min(_vitals._targetHealth, health._max - _vitals._sickness._currentValue);
        SetCurrent(health, Mathf.Min(health._currentValue, _vitals._targetHealth));
        if (_vitals._targetHealth <= health._currentValue) return;
        // Example: 0.5 scaled seconds at 2 per second gives 1, and a normal cold modifier of 0.5
        // while cold makes it 0.5.
        float amount = frame.ScaledSeconds * _settings.HealthRegenerationPerSecond;
        if (_vitals._isCold) amount *= Penalty(frame.ColdPenalty, _vitals._healthRegenColdModifierSurvivalNormal, _vitals._healthRegenColdModifierSurvivalHard);
        amount *= Penalty(frame.RegenerationPenalty, _vitals._healthRegenStatModifierSurvivalNormal, _vitals._healthRegenStatModifierSurvivalHard);
        SetCurrent(health, Mathf.MoveTowards(health._currentValue, _vitals._targetHealth, amount));
    }
    private void AdvanceTemperature(Frame frame) {
        PlayerSurvivalEnvironment e = frame.Environment;
        _stats._insideTemperatureModifierVolume = e.InsideTemperatureVolume;
        _stats._temperatureModifierVolumeTemperature = e.TemperatureVolumeTemperature;
        _stats._ambientAirTemperature = e.BodyAmbientTemperature;
        // The blend moves toward 1 inside a temperature volume and toward 0 outside it, at the
        // authored speed per game second.
        _stats._currentModifiedTemperatureBlendDelta = Mathf.Clamp01(_stats._currentModifiedTemperatureBlendDelta + frame.GameSeconds * _stats._blendSpeedOfTemperatureVolumeModifiers * (e.InsideTemperatureVolume ? 1 : -1));
        _stats._airTemperatureFromHeatSource = Mathf.Lerp(_stats._ambientAirTemperature, _stats._temperatureModifierVolumeTemperature, _stats._currentModifiedTemperatureBlendDelta);
        _stats._currentTempDropFromWetness = _stats._currentWetness * _stats._maxTempDropFromWetness;
        _stats._thermalRatingAfterWetnessPenalty = _stats._thermalRating * (1f - _stats._currentWetness * _stats._wetnessAffectsThermalRatingMultiplier);
        _stats._currentTempBoostFromThermalRating = _stats._thermalRatingAfterWetnessPenalty * _stats._maxTempBoostFromThermalRating;
        // Being on fire adds 100 to the target and sets body temperature to it directly; otherwise
        // the body moves toward the target by at most the change rate once per frame.
        float bodyTarget = _stats._airTemperatureFromHeatSource + _stats._currentTempBoostFromThermalRating - _stats._currentTempDropFromWetness + (_stats._isOnFire ? 100f : 0f);
        _stats._bodyTemperature = _stats._isOnFire ? bodyTarget : Mathf.MoveTowards(_stats._bodyTemperature, bodyTarget, _stats._bodyTemperatureChangeRate);
        _vitals._isCold = !frame.Creative && !e.InDeepCaves && _stats._bodyTemperature <= _stats._coldAtTemperature;
        // The denominator is nonzero because ValidateNumerics requires freeze < cold. Example:
        // cold 10, freeze 0 and body 5 give (5 - 10) / (0 - 10) = 0.5.
        _vitals._coldFactor = frame.Creative ? 0f : Mathf.Clamp01((_stats._bodyTemperature - _stats._coldAtTemperature) / (_stats._freezeAtTemperature - _stats._coldAtTemperature));
        _stats._IsFreezing_k__BackingField = !frame.Creative && !e.InDeepCaves && _stats._bodyTemperature <= _stats._freezeAtTemperature;
        _stats._shiverAnimBlendDelta = Mathf.Clamp01(_stats._shiverAnimBlendDelta + frame.ScaledSeconds * _stats._shiverAnimBlendSpeed * (_vitals._isCold ? 1 : -1));
    }
    /// <summary>
    /// Soaks in only while effective wetness exceeds current wetness, then dries in proportion to
    /// dryness and positive heat. Example: effective 0 at 20 degrees with a max dry-off of 40, a
    /// rate of 0.1 and 1 second removes 0.05.
    /// </summary>
    private void AdvanceWetness(Frame frame) {
        PlayerSurvivalEnvironment e = frame.Environment;
        _stats._externalWetnessLevel = e.ExternalWetness;
        float effectiveWetness = e.InteriorSpaceWarmth ? 0f : e.ExternalWetness;
        // Snow uses its own soak rate unless the actor is underwater or swimming.
        float soakRate = e.Snowing && !e.Underwater && !e.Swimming ? _stats._snowSoakInRate : _stats._waterSoakInRate;
        float wetness = (effectiveWetness > _stats._currentWetness) ? (1f - Mathf.Clamp01(_stats._waterResistRating)) * soakRate * frame.ScaledSeconds : 0f;
        if (wetness > Mathf.Epsilon) _stats._currentWetness += wetness;
        float dryOff = (1f - effectiveWetness) * Math.Max(0f, _stats._airTemperatureFromHeatSource) / _stats._maxDryOffTemperature * _stats._waterDryOffRate * frame.ScaledSeconds;
        _stats._currentWetness = Mathf.Clamp01(_stats._currentWetness - dryOff);
    }
    private void AdvanceRest(Frame frame) {
        bool hungry = _vitals._fullness._currentValue < Mathf.Epsilon || _vitals._fullness._currentValue < _vitals._hungryNotificationThreshold;
        bool thirsty = _vitals._hydration._currentValue < Mathf.Epsilon || _vitals._hydration._currentValue < _settings.ThirstyThreshold;
        // Drain per game second is the sum of the cold, hunger and thirst terms plus each
        // held-only item times the logs rate. Example: 0.1 cold + 0.2 hunger + 2 × 0.05 = 0.4 per
        // second, and 3 seconds remove 1.2.
        float drain = (_stats._IsFreezing_k__BackingField || _vitals._isCold ? _stats._energyLostFromCold : 0f) + (hungry ? _stats._energyLostFromHunger : 0f) + (thirsty ? _stats._energyLostFromThirst : 0f) + frame.Environment.HeldOnlyItemCount * _stats._energyLostFromLogs;
        // The native drain field keeps the value before the modifier; the rested-buff modifier
        // applies only to the amount removed.
        float overall = _stats._currentEnergyDrain = drain * frame.GameSeconds;
        overall = Math.Max(0f, overall) * (_vitals._currentRestedBuffFactor > 0f ? _vitals._restedDrainBuffModifier : 1f);
        SetCurrent(_vitals._rested, _vitals._rested._currentValue - overall);
        _vitals._currentRestedBuffFactor = Mathf.Clamp01(_vitals._currentRestedBuffFactor - overall / _vitals._rested._max);
        _vitals._lastCachedRestedFactor = Factor(_vitals._rested);
    }
    /// <summary>
    /// Returns the damage that came due this frame, or 0. It counts down only for the stat-damage
    /// view when the setting is not Off and the actor is starving or dehydrated.
    /// </summary>
    private float AdvanceDamageTimer(Frame frame) {
        if (frame.CurrentView != StatDamagePlayerView || frame.DamageSetting == SurvivalSetting.Off._intValue) return 0f;
        bool starving = _vitals._fullness._currentValue < Mathf.Epsilon;
        bool dehydrated = _vitals._hydration._currentValue < Mathf.Epsilon;
        if (!starving && !dehydrated) return 0f;
        _stats._timeUntilNextStatDamageTick -= frame.GameSeconds;
        if (_stats._timeUntilNextStatDamageTick > 0f) return 0f;
        // Any setting other than Normal that reached this point uses the hard multiplier. Example:
        // 5 starvation + 5 dehydration on hard with multiplier 1.5 gives 15.
        float damage = ((starving ? _stats._starvationDamagePerTick : 0f) + (dehydrated ? _stats._dehydrationDamagePerTick : 0f)) * (frame.DamageSetting == SurvivalSetting.Normal._intValue ? 1f : _stats._hardSettingStatsDamageMultiplier);
        if (!FiniteNonnegative(damage)) throw new InvalidOperationException("The native stat damage is invalid.");
        // Zero damage restarts the interval and opens no boundary.
        if (damage == 0f) {
            _stats._timeUntilNextStatDamageTick = _stats._gameSecondsBetweenStatDamageTicks;
            return 0f;
        }
        // Records the health state that TryCommitOwnedStatDamage and TryCompleteStatDamage compare
        // against.
        _damageBefore = _vitals._health._currentValue; _damageTargetBefore = _vitals._targetHealth;
        return damage;
    }
    /// <summary>
    /// Sets rest no lower than 0 and lets the rested buff only fall to the new factor.
    /// </summary>
    private void SetRest(float value) { SetCurrent(_vitals._rested, Math.Max(0f, value)); _vitals._currentRestedBuffFactor = Math.Min(_vitals._currentRestedBuffFactor, Factor(_vitals._rested)); _vitals._lastCachedRestedFactor = Factor(_vitals._rested); }
    /// <summary>
    /// The upper bound shrinks with cold: max minus coldFactor times the authored freezing loss.
    /// </summary>
    private void SetVitality(float value) { SetCurrent(_vitals._vitality, Mathf.Clamp(value, _vitals._vitality._min, _vitals._vitality._max - _vitals._coldFactor * _vitals._maxVitalityLostWhenFreezing)); }
    /// <summary>
    /// Any setting other than Normal or Hard gives a multiplier of 1.
    /// </summary>
    private static float Penalty(int setting, float normal, float hard) => setting == SurvivalSetting.Normal._intValue ? normal : setting == SurvivalSetting.Hard._intValue ? hard : 1f;
    /// <summary>
    /// Normalizes to [0, 1]; ValidateNumerics guarantees max &gt; min, so the division is never by
    /// zero.
    /// </summary>
    private static float Factor(global::Sons.StatSystem.Stat stat) => (stat._currentValue - stat._min) / (stat._max - stat._min);
    /// <summary>
    /// NaN falls back to the stat's default; every other value is clamped to the stat's range.
    /// </summary>
    private static float Clamp(global::Sons.StatSystem.Stat stat, float value) => float.IsNaN(value) ? stat._defaultValue : Mathf.Clamp(value, stat._min, stat._max);
    private static void SetCurrent(global::Sons.StatSystem.Stat stat, float value) => stat._currentValue = Clamp(stat, value);
    /// <summary>
    /// True while any native death, downed, dying, respawn or final-death flag is set.
    /// </summary>
    private bool HasNativeLifeLatch() =>
        _vitals._hasDied || _stats._playerIsDowned || _stats._dyingState != PlayerStats.DyingState.None ||
        _stats._respawning || _stats._doFinalDeath;
    /// <summary>
    /// A life is involved once health is at or below epsilon or any native latch is set.
    /// </summary>
    private bool RequiresLife() => _vitals._health._currentValue <= Mathf.Epsilon || HasNativeLifeLatch();
    /// <summary>
    /// Builds the published snapshot. Smell counts as active below the same age threshold that
    /// AdvanceSmell uses, and Sleep reports the state applied by the last frame.
    /// </summary>
    private PlayerSurvivalProgress ReadProgress(ulong revision, int frame, int expired, float damage) => new(
        revision, frame, _vitals._health._currentValue, _vitals._hydration._currentValue, _vitals._fullness._currentValue,
        _vitals._rested._currentValue, _vitals._vitality._currentValue, _stats._bodyTemperature, _stats._currentWetness,
        _vitals._isCold, _stats._IsFreezing_k__BackingField, _stats._isOnFire, _smellAge < 600f, expired, damage, RequiresLife()) {
        Sleep = _appliedSleepState};
    /// <summary>
    /// Runs at preparation and before and after each frame; any nonfinite or inverted value throws.
    /// </summary>
    private void ValidateNumerics() {
        foreach (global::Sons.StatSystem.Stat stat in _values) {
            if (stat == null || stat.WasCollected || !float.IsFinite(stat._currentValue) || !float.IsFinite(stat._baseValue) ||
                !float.IsFinite(stat._min) || !float.IsFinite(stat._max) || stat._max <= stat._min || !float.IsFinite(stat._defaultValue))
                throw new InvalidOperationException("An actor survival stat is invalid.");
        }
        // Guards every divisor used in the frame math: the vitality and rested maximums, the
        // dry-off temperature and the cold/freeze span.
        if (_vitals._vitality._max <= 0f ||
            _vitals._rested._max <= 0f ||
            !FiniteNonnegative(_stats._bodyTemperatureChangeRate) ||
            _stats._maxDryOffTemperature <= 0f ||
            _stats._freezeAtTemperature >= _stats._coldAtTemperature ||
            !FiniteNonnegative(_stats._gameSecondsBetweenStatDamageTicks)) {
            throw new InvalidOperationException("An authored thermal, vitality or damage denominator is invalid.");
        }
        Span<float> controller = stackalloc float[] { _vitals._targetHealth,
            _vitals._currentHydrationBuffFactor, _vitals._currentFullnessBuffFactor, _vitals._currentRestedBuffFactor,
            _vitals._coldFactor, _stats._currentWetness, _stats._bodyTemperature,
            _stats._currentModifiedTemperatureBlendDelta, _stats._currentTempDropFromWetness,
            _stats._currentTempBoostFromThermalRating, _stats._thermalRatingAfterWetnessPenalty,
            _stats._shiverAnimBlendDelta, _stats._airTemperatureFromHeatSource,
            _stats._timeUntilNextStatDamageTick, _stats._burnTime, _smellAge };
        foreach (float value in controller) if (!float.IsFinite(value)) throw new InvalidOperationException("A survival scalar is nonfinite.");
    }

    // ------------------------------------------------------------------
    // Actor skunk smell, sleep rates and life burning
    // ------------------------------------------------------------------

    /// True when this actor owns its non-local PlayerStimuli receiver (smell source).
    public bool HasSmellReceiver => _smellReceiver is not null;
    /// Binds this actor's native non-local stimuli receiver before activation.
    public bool TryBindSmellReceiver(PlayerStimuli receiver, out string detail) {
        // Must happen before activation and only once. The receiver has to be non-local and sit
        // under the carrier entity's transform.
        detail = "An exact non-local actor stimuli receiver is required before survival activation.";
        if (IsDisposed || _activationAttempted || HasSmellReceiver || Environment.CurrentManagedThreadId != _thread) return false;
        try {
            RequireCurrent();
            if (receiver == null || receiver.WasCollected || receiver._localPlayer
                || !receiver.transform.IsChildOf(_carrier.Entity.transform)) return false;
            _smellReceiver = receiver; _smellReceiverId = receiver.GetInstanceID();
            detail = "Actor-local smell receiver bound without effect writes.";
            return true;
        } catch (Exception exception) { detail = "Smell receiver refused: " + exception.Message; return false; }
    }
    /// <summary>
    /// Binding a receiver is optional. Once one is bound, it must stay the same live, non-local
    /// object under the carrier.
    /// </summary>
    private void RequireSmellReceiver() {
        if (_smellReceiver is null) return;
        if (_smellReceiver.WasCollected || !_smellReceiver || _smellReceiver._localPlayer || _smellReceiver.GetInstanceID() != _smellReceiverId
            || !_smellReceiver.transform.IsChildOf(_carrier.Entity.transform))
            throw new InvalidOperationException("The exact actor smell receiver changed.");
    }
    /// <summary>
    /// Ages the smell and expresses that age as a spray timestamp. Example: with Time.time 1000 and
    /// age 30, the spray time is 970.
    /// </summary>
    private void AdvanceSmell(float elapsedSeconds) {
        _smellAge += elapsedSeconds;
        _stats._skunkSprayTime = Time.time - _smellAge;
        if (_smellReceiver is null) return;
        RequireSmellReceiver();
        PlayerStimuli.Flags expected = _smellAge < 600f
            ? _smellReceiver._stimuliFlags | SkunkSmellFlag
            : _smellReceiver._stimuliFlags & ~SkunkSmellFlag;
        // The flags are written and then read back; any difference faults the frame.
        _smellReceiver._stimuliFlags = expected;
        if (_smellReceiver._stimuliFlags != expected)
            throw new InvalidOperationException("The actor smell receiver did not retain its exact flags.");
    }

    /// <summary>
    /// Installs, once per process, a prefix on the native SleepingManager snapshot method. The
    /// prefix forwards sleep fades to the actor receivers on dedicated servers.
    /// </summary>
    private static void EnsureSleepContinuationHook() {
        if (_sleepHookInstalled) return;
        if (_sleepHookAttempted) throw new InvalidOperationException("Native sleep continuation hook is unavailable.");
        _sleepHookAttempted = true;
        if (!GameBuild.IsRecognized || !(HarmonySupport.CreateState()?.SafeForHarmonyPatches ?? false)) {
            throw new InvalidOperationException("Native sleep continuation requires the recognized binary and supported hooks.");
        }
        // Resolves the native method with the expected void(TimeSpan) signature.
        MethodInfo original = PlayerLifecycle.QualifyNative(typeof(SleepingManager), "SnapshotSleepingTimes",
            54193104, false, typeof(void), typeof(Il2CppSystem.TimeSpan));
        var harmony = new Harmony("com.samplemods.sotf.endnightloader.sons-actor-sleep-continuation");
        try {
            // Priority.Last runs this prefix after other prefixes, so __runOriginal reflects
            // whether any of them cancelled the original.
            harmony.Patch(original, new HarmonyMethod(typeof(PlayerSurvivalRuntime),
                nameof(BeforeSleepContinuation)) { priority = Priority.Last });
            _sleepHookInstalled = true;
        }
        catch {
            // Removes whatever this Harmony instance patched before the exception, then rethrows.
            harmony.UnpatchSelf();
            throw;
        }
    }
    /// <summary>
    /// A void Harmony prefix, so it never cancels the original. It forwards only when the original
    /// method will run.
    /// </summary>
    private static void BeforeSleepContinuation(SleepingManager __instance, bool __runOriginal) {
        if (__runOriginal) PlayerSurvivalRuntime.BeforeNativeSleepFadeComplete(__instance);
    }
    /// <summary>
    /// False when no life authority is bound.
    /// </summary>
    internal bool BlocksPlayerLifeActions => _lifeAuthority?.BlocksActorActions ?? false;
    /// <summary>
    /// The last committed consumption transaction, or 0 when no consumption owner is bound.
    /// </summary>
    internal ulong LifeIntakeTransaction =>
        _consumption?.LastCommittedReceipt.Transaction ?? 0uL;
    /// <summary>
    /// Valid only inside a running frame. It records the frame and time for BeginLifeBurning and
    /// passes the life owner the revision that this frame will publish.
    /// </summary>
    internal bool TryAdvanceLifeBurning(
        float scaledSeconds, float gameTime, int sourceFrame) {
        if (!_busy || !IsActive || IsDisposed || FailureReason is not null ||
            !float.IsFinite(gameTime) || gameTime < 0f || !float.IsFinite(scaledSeconds) || scaledSeconds < 0f)
            throw new InvalidOperationException(
                "Life burning requires the exact executing survival frame.");
        _lifeBurnFrame = sourceFrame;
        _lifeBurnFrameTime = gameTime;
        return _lifeAuthority?.AdvanceBurningDeath(
            scaledSeconds, gameTime, sourceFrame,
            checked(Progress.Revision + 1uL)) ?? false;
    }

    /// <summary>
    /// A burning death may start only from the frame whose burn time was just recorded and
    /// published.
    /// </summary>
    internal void BeginLifeBurning(PlayerLifeAuthority owner,
        PlayerLifeTransition transition) {
        if (!LifeMutationReady(owner) ||
            _lifeBurnFrame != Progress.SourceFrame || _lifeBurnFrame < 0)
            throw new InvalidOperationException(
                "Burning death has no retained native survival frame time.");
        owner.BeginBurningDeath(
            transition, _lifeBurnFrameTime, _lifeBurnFrame);
    }
    /// <summary>
    /// Faulted for a broken owner or consumption binding, Pending until the current frame is
    /// captured, drained and free of life blocks, and Settled otherwise.
    /// </summary>
    internal PlayerLifeBoundaryResult ReadLifePublicationBoundary(
        PlayerLifeAuthority owner, out string detail) {
        detail = FailureReason ??
            "Survival has not reached this render frame's settled life boundary.";
        if (IsDisposed || FailureReason is not null || !ReferenceEquals(_lifeAuthority, owner) ||
            owner == null || owner.IsDisposed || owner.FailureReason is not null ||
            Environment.CurrentManagedThreadId != _thread)
            return PlayerLifeBoundaryResult.Faulted;
        RequireCurrent();
        if (_consumption == null || _consumption.IsDisposed || _consumption.IsFaulted ||
            !_authority.ConsumptionCurrent(_consumption)) {
            detail = "Life publication lost its exact consumption owner.";
            return PlayerLifeBoundaryResult.Faulted;
        }
        if (!LifeMutationReady(owner) || _externalMutationPending() ||
            _observedFrame != Time.frameCount || _frames.Count != 0 ||
            Progress.SourceFrame != Time.frameCount || LifeNumbersBlocked)
            return PlayerLifeBoundaryResult.Pending;
        detail = "Current-frame numeric life storage and all earlier accepted survival frames are settled.";
        return PlayerLifeBoundaryResult.Settled;
    }

    /// <summary>
    /// Commits the get-up completion once per sequence. Repeating the same sequence returns true,
    /// and an older sequence is refused.
    /// </summary>
    internal bool TryCompleteSourceLife(PlayerLifeAuthority owner,
        ulong sequence, out string detail) {
        detail = "Source completion requires the exact acknowledged life and drained numeric boundary.";
        if (!LifeMutationReady(owner) || sequence == 0uL ||
            owner.SourceCompletedSequence != sequence ||
            owner.Phase != PlayerLifePhase.Alive || !MatchesNumericLifeState(owner) ||
            _observedFrame != Time.frameCount || _frames.Count != 0 ||
            Progress.StatDamageDue != 0f) return false;
        if (_completedSourceLifeSequence == sequence) return true;
        if (_completedSourceLifeSequence > sequence) return false;
        // The revision grows so that observers see the completed get-up.
        Progress = ReadProgress(checked(Progress.Revision + 1uL), Progress.SourceFrame, Progress.ExpiredCookingRecipeId, 0f);
        _completedSourceLifeSequence = sequence;
        detail = "Actual get-up completion committed once at the drained survival boundary.";
        return true;
    }

    public PlayerLifeTransition AcknowledgedLifeTransition { get; private set; }
    /// <summary>
    /// Binds the single life owner before activation and hands it the native stats and the
    /// inventory authority.
    /// </summary>
    internal bool TryBindLifeAuthority(PlayerLifeAuthority owner,
        PlayerBridge bridge, PlayerCarrier carrier, out PlayerStats stats,
        out PlayerInventoryAuthority inventory) {
        stats = null; inventory = null;
        if (owner == null || _lifeAuthority != null || _activationAttempted ||
            IsDisposed || FailureReason is not null ||
            Environment.CurrentManagedThreadId != _thread ||
            !ReferenceEquals(bridge, _bridge) || !ReferenceEquals(carrier, _carrier)) return false;
        RequireCurrent();
        // Binding also requires stats that still match the restored snapshot.
        if (!_snapshot.MatchesRestored(_stats)) return false;
        _lifeAuthority = owner;
        stats = _stats;
        inventory = _authority;
        return true;
    }
    /// <summary>
    /// Checks identity and then throws through RequireCurrent if any binding was lost.
    /// </summary>
    internal bool LifeOwnerCurrent(PlayerLifeAuthority owner) {
        if (!ReferenceEquals(_lifeAuthority, owner) || IsDisposed || FailureReason is not null ||
            Environment.CurrentManagedThreadId != _thread) return false;
        RequireCurrent();
        return true;
    }
    /// <summary>
    /// Mutation additionally needs an active clock, live gameplay, no running frame, no custody or
    /// craft reservation, no fixed step and a current consumption owner.
    /// </summary>
    internal bool LifeMutationReady(PlayerLifeAuthority owner) =>
        LifeOwnerCurrent(owner) && IsActive && _bridge.IsGameplayActive && !_busy && !CustodyPending
        && !_authority.HasNativeCraftReservation && !Time.inFixedTimeStep
        && _consumption != null && !_consumption.IsDisposed && !_consumption.IsFaulted && _authority.ConsumptionCurrent(_consumption);
    /// <summary>
    /// The life owner applies the retained damage tick itself. Example: before 30 with 40 due
    /// clamps health to 0, and the downing drop must settle before health is written.
    /// </summary>
    internal bool TryCommitOwnedStatDamage(PlayerLifeAuthority owner,
        out PlayerStatDamageReceipt receipt, out string detail) {
        receipt = default; detail = "The bound life owner must settle the exact pending survival tick.";
        if (!LifeMutationReady(owner) || Progress.StatDamageDue <= 0f) return false;
        PlayerSurvivalProgress before = Progress;
        // Any change since the tick was recorded faults instead of applying stale damage.
        if (_vitals._health._currentValue != _damageBefore || _vitals._targetHealth != _damageTargetBefore) {
            return Fault("Health changed before its retained stat-damage tick settled.", out detail);
        }
        // Without hit detection, health stays as captured and the receipt reports
        // HitDetectionImmune.
        bool apply = owner.HitDetection;
        float health = apply ? Clamp(_vitals._health,
            _damageBefore - before.StatDamageDue) : _damageBefore;
        float target = apply ? Mathf.Min(health,
            _vitals._health._max - _vitals._sickness._currentValue) : _damageTargetBefore;
        if (!float.IsFinite(health) || !float.IsFinite(target)) {
            return Fault("Stat damage produced nonfinite native health storage.", out detail);
        }
        // GodMode is a retained no-hit-detection stat policy. Only the native
        // zero-health frame becomes eligible for the accounted downing drop.
        if (apply && health <= Mathf.Epsilon && (!Cheats.GodModeEnabled ||
            owner.HasPendingDowningDrop) && owner.Phase == PlayerLifePhase.Alive &&
            !owner.TrySettleDowningDrop(out detail)) {
            return false;
        }
        // The values are written before completion so that TryCompleteStatDamage can read them
        // back.
        if (apply) { _vitals._health._currentValue = health; _vitals._targetHealth = target; }
        if (!TryCompleteStatDamage(before.Revision, apply, out detail))
            return Fault("The committed stat-damage readback was not acknowledged; do not replay it.", out detail);
        // The receipt records the life generation, the revision before the tick, the amount due
        // and health before and after.
        receipt = new PlayerStatDamageReceipt(owner.LifeGeneration, before.Revision,
            before.StatDamageDue, _damageBefore, health,
            apply ? PlayerStatDamageResult.Applied : PlayerStatDamageResult.HitDetectionImmune);
        return true;
    }

    /// <summary>
    /// Accepts a committed transition only when it was built at the current survival revision; the
    /// revision then grows by one. Acknowledging the same object again only rechecks the native
    /// flags.
    /// </summary>
    public bool TryAcknowledgeLifeTransition(PlayerLifeAuthority owner,
        PlayerLifeTransition transition, out string detail) {
        detail = "An exact committed life transition and unchanged actor readback are required.";
        try {
            if (owner == null || transition == null || !LifeMutationReady(owner) ||
                Progress.StatDamageDue > 0f) return false;
            if (ReferenceEquals(AcknowledgedLifeTransition, transition)) {
                if (!MatchesNumericLifeState(owner)) return false;
                detail = "This exact server commit was acknowledged; later numeric ticks retain the same life owner.";
                return true;
            }
            if (!owner.MatchesCommittedTransition(transition)) return false;
            if (transition.SurvivalRevision != Progress.Revision) return false;
            Progress = ReadProgress(checked(Progress.Revision + 1uL), Progress.SourceFrame,
                Progress.ExpiredCookingRecipeId, 0f);
            AcknowledgedLifeTransition = transition;
            detail = Progress.RequiresLifeTransition
                ? "Server life commit acknowledged; downed/dead simulation and source presentation remain held."
                : "Server revive numbers acknowledged; source get-up/control completion remains pending.";
            return true;
        } catch (Exception exception) {
            return Fault("Life acknowledgement lost its exact owner: " + exception.Message, out detail);
        }
    }

    /// <summary>
    /// An immutable capture of one rendered frame, replayed later by AdvanceFrame.
    /// </summary>
    private readonly record struct Frame(PlayerSurvivalEnvironment Environment, float GameSeconds, float ScaledSeconds,
        float ScaledTime, int ColdPenalty, int RegenerationPenalty, int DamageSetting, int CurrentView, bool Creative,
        bool InfiniteEnergy, bool GodMode, SleepRates Rates, PlayerLifePhase LifePhase, ulong LifeSequence);
    /// <summary>
    /// Rates for one sleep profile plus the delegate mask and state. CaptureSleepRates reuses one
    /// instance until something changes, so unchanged frames share it.
    /// </summary>
    private sealed class SleepRates {
        internal readonly PlayerSurvivalRate[] Values;
        internal readonly uint FadeDelegates;
        internal readonly PlayerSurvivalSleepState State;
        internal SleepRates(ReadOnlySpan<PlayerSurvivalRate> values, uint delegates, PlayerSurvivalSleepState state) {
            Values = values.ToArray();
            FadeDelegates = delegates;
            State = state;
        }
    }
    private PlayerLifeAuthority _lifeAuthority;
    private ulong _completedSourceLifeSequence;
    private float _lifeBurnFrameTime;
    /// <summary>
    /// Private actor copies of the sleep override sets, plus the originals that
    /// ReleaseSleepProfiles restores.
    /// </summary>
    private StatOverrideSet _sleepAwakeOverrides, _sleepAsleepOverrides, _originalAwakeOverrides, _originalAsleepOverrides, _originalActiveOverrides;
    private PlayerSleepReceiver _sleepReceiver;
    private ISleepingReceiver _nativeSleepReceiver;
    private Il2CppSystem.Collections.Generic.List<ISleepingReceiver> _sleepReceivers;
    /// <summary>
    /// The last captured fade and regeneration per stat; a stat without an override carries its
    /// rate forward from here.
    /// </summary>
    private readonly PlayerSurvivalRate[] _observedRates = new PlayerSurvivalRate[9];
    /// <summary>
    /// Stat names in _values order, used as override keys; index 6 is the rested stat.
    /// </summary>
    private readonly string[] _sleepStatNames = new string[9];
    private SleepRates _lastSleepRates;
    private uint _observedFadeDelegates;
    private bool _sleepProfilesInstalled;
    private bool _sleepRegistered;
    private bool _sleepPrepared;
    /// <summary>
    /// _sleepState follows native transitions as they happen, while _appliedSleepState is the state
    /// of the last applied frame and is what Progress reports.
    /// </summary>
    private PlayerSurvivalSleepState _sleepState;
    private PlayerSurvivalSleepState _appliedSleepState;
    public PlayerSurvivalSleepState ObservedSleep => _sleepState;
    /// <summary>
    /// Records the original sets, builds the actor copies and stores each stat's current rates and
    /// name. It throws if the asleep set is missing or a name is empty.
    /// </summary>
    private void PrepareSleepProfiles() {
        EnsureSleepContinuationHook();
        _originalAwakeOverrides = _vitals._playerAwakeStatOverrides;
        _originalAsleepOverrides = _vitals._playerAsleepStatOverrides;
        _originalActiveOverrides = _manager._overrides;
        if (!_settings.AsleepOverrides.IsPresent) throw new InvalidOperationException("The approved actor has no native sleeping override set.");
        _sleepAwakeOverrides = _settings.AwakeOverrides.CreateActorCopy(_values);
        _sleepAsleepOverrides = _settings.AsleepOverrides.CreateActorCopy(_values);
        _observedFadeDelegates = _settings.FadeDelegateMask;
        for (int i = 0; i < _values.Length; i++) {
            _observedRates[i] = new PlayerSurvivalRate(_values[i]._fadeRate, _values[i]._regenRate);
            _sleepStatNames[i] = _values[i].GetName();
            if (string.IsNullOrEmpty(_sleepStatNames[i])) throw new InvalidOperationException("A registered survival stat name is unavailable.");
        }
        _sleepState = ReadSleepState(0uL, 0uL, _settings.IsAsleep);
        _appliedSleepState = _sleepState;
        _sleepPrepared = true;
    }
    /// <summary>
    /// Finds at most one native registration whose pointer is this PlayerStats and replaces it in
    /// place with an injected receiver, or registers the receiver fresh, then installs the private
    /// sets.
    /// </summary>
    private void ActivateSleepProfiles() {
        if (!_sleepPrepared || _sleepProfilesInstalled) throw new InvalidOperationException("The actor's sleep profiles are not prepared exactly once.");
        _sleepReceivers = SleepingManager.Receivers;
        if (_sleepReceivers is null || _sleepReceivers.WasCollected) throw new InvalidOperationException("The native sleeping receiver registry is unavailable.");
        int existing = -1;
        for (int i = 0; i < _sleepReceivers.Count; i++) {
            ISleepingReceiver item = _sleepReceivers[i];
            if (item is null || item.WasCollected || item.Pointer != _stats.Pointer) continue;
            if (existing != -1) throw new InvalidOperationException("The server actor has duplicate sleep registrations.");
            existing = i;
        }
        // The injected type is registered with Il2Cpp once, exposing ISleepingReceiver.
        if (!ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(PlayerSleepReceiver))) {
            ClassInjector.RegisterTypeInIl2Cpp<PlayerSleepReceiver>(new RegisterTypeOptions { Interfaces = new Type[] { typeof(ISleepingReceiver) } });
        }
        _sleepReceiver = _stats.gameObject.AddComponent<PlayerSleepReceiver>();
        if (!SleepAlive(_sleepReceiver)) throw new InvalidOperationException("The actor's sleep receiver could not be created.");
        _sleepReceiver.Bind(this);
        _nativeSleepReceiver = _sleepReceiver.TryCast<ISleepingReceiver>();
        if (_nativeSleepReceiver is null || _nativeSleepReceiver.WasCollected || _nativeSleepReceiver.Pointer != _sleepReceiver.Pointer)
            throw new InvalidOperationException("The native actor sleep interface is unavailable.");
        _sleepProfilesInstalled = true;
        _vitals._playerAwakeStatOverrides = _sleepAwakeOverrides;
        _vitals._playerAsleepStatOverrides = _sleepAsleepOverrides;
        _manager._overrides = _sleepState.IsAsleep ? _sleepAsleepOverrides : _sleepAwakeOverrides;
        _sleepRegistered = true;
        if (existing >= 0) _sleepReceivers[existing] = _nativeSleepReceiver;
        else SleepingManager.Register(_nativeSleepReceiver);
        // On a dedicated server, waking arrives through the time-jump callback, so this runtime
        // combines its own delegate into it and waits for wake only if already asleep.
        if (GameServerManager.IsDedicatedServer) {
            if (!SingletonBehaviour<SleepingManager>.TryGetInstance(out _dedicatedSleepManager) ||
                !SleepAlive(_dedicatedSleepManager) ||
                !SingletonBoltBehaviour<TimeOfDayHolder>.TryGetInstance(out _dedicatedSleepClock) ||
                !SleepAlive(_dedicatedSleepClock))
                throw new InvalidOperationException("The dedicated actor's actual native sleeping manager/clock is unavailable.");
            _dedicatedWake = new Action(ReceiveDedicatedTimeJumpComplete);
            TimeOfDayHolder.OnTimeJumpComplete = TimeOfDayHolder.OnTimeJumpComplete == null
                ? _dedicatedWake : Il2CppSystem.Delegate.Combine(TimeOfDayHolder.OnTimeJumpComplete, _dedicatedWake).Cast<Il2CppSystem.Action>();
            _dedicatedAwaitingWake = _sleepState.IsAsleep;
        }
        RequireSleepBinding();
    }
    private SleepingManager _dedicatedSleepManager;
    private TimeOfDayHolder _dedicatedSleepClock;
    private Il2CppSystem.Action _dedicatedWake;
    private nint _observedWakeCallbacks;
    private bool _dedicatedAwaitingWake;

    /// <summary>
    /// Called from the native prefix. It walks the registry and forwards to every receiver that
    /// casts to the injected type.
    /// </summary>
    internal static void BeforeNativeSleepFadeComplete(SleepingManager manager) {
        if (!GameServerManager.IsDedicatedServer || !BoltNetwork.isServer || !SleepAlive(manager)) return;
        Il2CppSystem.Collections.Generic.List<ISleepingReceiver> receivers = SleepingManager.Receivers;
        if (receivers is null || receivers.WasCollected) return;
        for (int i = 0; i < receivers.Count; i++) {
            ISleepingReceiver receiver = receivers[i];
            if (receiver is not null && !receiver.WasCollected)
                receiver.TryCast<PlayerSleepReceiver>()?.ReceiveDedicatedSleepFade(manager);
        }
    }
    /// <summary>
    /// Ignores a manager other than the one recorded at activation, and starts sleep only if the
    /// actor is not already asleep.
    /// </summary>
    internal void ReceiveDedicatedSleepFade(SleepingManager manager) {
        if (IsDisposed || FailureReason is not null) return;
        try {
            RequireCurrent();
            if (!SleepAlive(manager) || _dedicatedSleepManager == null ||
                manager.Pointer != _dedicatedSleepManager.Pointer)
                throw new InvalidOperationException("The dedicated sleep continuation belongs to another native manager.");
            if (!_sleepState.IsAsleep) ReceiveNativeSleep(_nativeSleepReceiver.Pointer, true);
        } catch (Exception exception) {
            Fault("Dedicated sleep continuation failed: " + exception.Message, out _);
        }
    }
    /// <summary>
    /// Wakes only after a dedicated sleep set the waiting flag.
    /// </summary>
    private void ReceiveDedicatedTimeJumpComplete() {
        if (IsDisposed || FailureReason is not null || !_dedicatedAwaitingWake) return;
        ReceiveNativeSleep(_nativeSleepReceiver.Pointer, false);
    }
    /// <summary>
    /// Switches the active set and records a new profile revision. Falling asleep scales rested
    /// regeneration by comfort: with range (0.5, 1.5) and comfort 0.25, the multiplier is 0.75.
    /// </summary>
    internal void ReceiveNativeSleep(nint receiver, bool asleep) {
        if (IsDisposed || FailureReason is not null) return;
        try {
            RequireCurrent();
            if (!IsActive || !_sleepRegistered || _busy || Time.inFixedTimeStep || receiver != _nativeSleepReceiver.Pointer ||
                !_bridge.IsServer || !_bridge.IsGameplayActive) throw new InvalidOperationException("A native sleep transition lost its exact active server actor.");
            int frameNow = Time.frameCount;
            float restMultiplier = 1f;
            if (asleep) {
                // Native reads PlayerStats.comfortRating there. Use the same
                // already-current environment record.
                PlayerSurvivalEnvironment environment = _readEnvironment();
                RequireCurrent();
                if (environment.Frame != frameNow || frameNow != Time.frameCount ||
                    !ValidEnvironment(environment) || !float.IsFinite(_stats._comfortRating))
                    throw new InvalidOperationException("The sleeping actor's comfort/environment observation is unavailable.");
                Vector2 range = environment.InteriorSpaceWarmth
                    ? _settings.IndoorRestGainComfortRange
                    : _settings.OutdoorRestGainComfortRange;
                restMultiplier = range.x + (range.y - range.x) * Mathf.Clamp01(_stats._comfortRating);
                if (!float.IsFinite(restMultiplier))
                    throw new InvalidOperationException("The sleeping comfort multiplier is invalid.");
                // Override Resting's exact value without mutating the approved set.
                _sleepAsleepOverrides.SetRuntimeRegenRateMultiplier(_sleepStatNames[6], restMultiplier);
                _manager._overrides = _sleepAsleepOverrides;
            } else {
                _manager._overrides = _sleepAwakeOverrides;
                // Waking resets the rested multiplier to 1.
                _sleepAsleepOverrides.SetRuntimeRegenRateMultiplier(_sleepStatNames[6], 1f);
            }
            PlayerSurvivalSleepState candidate = ReadSleepState(
                checked(_sleepState.ProfileRevision + 1uL), _sleepState.RateRevision, asleep);
            // The multiplier read back from the set must equal the one just written.
            if (candidate.HasRestedOverride && candidate.RestGainMultiplier != restMultiplier)
                throw new InvalidOperationException("The exact sleeping rest multiplier did not commit.");
            _sleepState = candidate;
            // Only dedicated-server runtimes track waiting for wake.
            if (_dedicatedWake != null) _dedicatedAwaitingWake = asleep;
            RequireSleepBinding();
        } catch (Exception exception) { Fault("Native actor sleep transition failed: " + exception.Message, out _); }
    }
    /// <summary>
    /// Losing the receiver before Dispose faults the clock.
    /// </summary>
    internal void SleepReceiverDestroyed() {
        if (!IsDisposed) Fault("The native actor sleep receiver was destroyed before retirement.", out _);
    }
    /// <summary>
    /// For each stat it takes the override fade if present, and that stat's delegate bit is
    /// cleared. If no override is present but the bit is set, it takes the project fade; otherwise
    /// the last captured rate. RateRevision grows only when rates, mask or state differ.
    /// </summary>
    private SleepRates CaptureSleepRates() {
        RequireSleepBinding();
        StatOverrideSet modifier = _sleepState.IsAsleep ? _sleepAsleepOverrides : _sleepAwakeOverrides;
        Span<PlayerSurvivalRate> rates = stackalloc PlayerSurvivalRate[9];
        uint delegates = _observedFadeDelegates;
        for (int i = 0; i < rates.Length; i++) {
            float fade = _observedRates[i].Fade;
            float regeneration = _observedRates[i].Regeneration;
            float value = 0f;
            if (modifier != null && modifier.TryGetFadeRate(_sleepStatNames[i], ref value)) {
                fade = value;
                delegates &= ~(1u << i);
            }
            else if ((delegates & (1u << i)) != 0) {
                fade = PlayerSurvivalSettings.ReadProjectFade(i);
            }
            if (modifier != null && modifier.TryGetRegenRate(_sleepStatNames[i], ref value)) regeneration = value;
            if (!float.IsFinite(fade) || !float.IsFinite(regeneration)) throw new InvalidOperationException("A native survival rate became nonfinite.");
            rates[i] = new PlayerSurvivalRate(fade, regeneration);
        }
        var state = ReadSleepState(_sleepState.ProfileRevision, _sleepState.RateRevision, _sleepState.IsAsleep);
        // Include the measured fade-delegate mask. Asleep/awake changes with a
        // stat-mutated original fade can leave all authored values identical.
        bool changed = _lastSleepRates is null || _lastSleepRates.FadeDelegates != delegates || _lastSleepRates.State != state;
        for (int i = 0; i < rates.Length && !changed; i++) {
            changed = rates[i] != _lastSleepRates.Values[i];
        }
        if (changed) {
            PlayerSurvivalSleepState published = state with { RateRevision = checked(state.RateRevision + 1uL) };
            state = published;
            _lastSleepRates = new SleepRates(rates, delegates, state);
        }
        // Stores these rates as the carry-forward for the next capture.
        rates.CopyTo(_observedRates.AsSpan());
        _observedFadeDelegates = delegates;
        _sleepState = state;
        return _lastSleepRates;
    }
    /// <summary>
    /// Reports whether the asleep set holds a rested entry and its multiplier; without one the
    /// multiplier is 1.
    /// </summary>
    private PlayerSurvivalSleepState ReadSleepState(ulong profile, ulong rates, bool asleep) {
        Il2CppSystem.Collections.Generic.List<StatOverride> restOverrides = _sleepAsleepOverrides?._stats;
        if (restOverrides is null || restOverrides.WasCollected) throw new InvalidOperationException("The actor's private sleeping entries are unavailable.");
        for (int i = 0; i < restOverrides.Count; i++) {
            StatOverride entry = restOverrides[i];
            if (entry is null || entry.WasCollected) throw new InvalidOperationException("An actor sleeping override was removed.");
            if (!string.Equals(entry._assignedType, _sleepStatNames[6], StringComparison.Ordinal)) continue;
            if (!float.IsFinite(entry._regenRateMultiplier)) throw new InvalidOperationException("The actor's sleeping multiplier is nonfinite.");
            return new PlayerSurvivalSleepState(profile, rates, asleep, true, entry._regenRateMultiplier);
        }
        return new PlayerSurvivalSleepState(profile, rates, asleep, false, 1f);
    }
    /// <summary>
    /// Before activation the original sets must still be in place; afterwards the private sets,
    /// exactly one registry entry and, on dedicated servers, one wake delegate.
    /// </summary>
    private void RequireSleepBinding() {
        if (!_sleepPrepared) throw new InvalidOperationException("Sleep continuity was not prepared.");
        for (int i = 0; i < _values.Length; i++) {
            if (!string.Equals(_values[i]._statName, _sleepStatNames[i], StringComparison.Ordinal)) throw new InvalidOperationException("A registered survival stat name changed.");
        }
        StatOverrideSet expectedAwake = _sleepProfilesInstalled ? _sleepAwakeOverrides : _originalAwakeOverrides;
        StatOverrideSet expectedAsleep = _sleepProfilesInstalled ? _sleepAsleepOverrides : _originalAsleepOverrides;
        StatOverrideSet activeSet = _sleepProfilesInstalled ? _sleepState.IsAsleep ? expectedAsleep : expectedAwake : _originalActiveOverrides;
        if (!SameSleepProfile(_vitals._playerAwakeStatOverrides, expectedAwake) ||
            !SameSleepProfile(_vitals._playerAsleepStatOverrides, expectedAsleep) ||
            !SameSleepProfile(_manager._overrides, activeSet)) throw new InvalidOperationException("The actor's native awake/asleep profile identity changed outside its owner.");
        if (!_sleepProfilesInstalled) return;
        if (!_sleepRegistered || !SleepAlive(_sleepReceiver) || !_sleepReceiver.IsBoundTo(this) ||
            _nativeSleepReceiver == null || _nativeSleepReceiver.WasCollected ||
            _sleepReceivers == null || _sleepReceivers.WasCollected || SleepingManager.Receivers?.Pointer != _sleepReceivers.Pointer)
            throw new InvalidOperationException("The native actor sleep registration was lost.");
        int matches = 0;
        for (int i = 0; i < _sleepReceivers.Count; i++) {
            ISleepingReceiver entry = _sleepReceivers[i];
            if (entry == null || entry.WasCollected) continue;
            // The native PlayerStats registration must not return after it was replaced.
            if (entry.Pointer == _stats.Pointer) throw new InvalidOperationException("The server actor's mixed LocalPlayer sleep callback was registered again.");
            if (entry.Pointer == _nativeSleepReceiver.Pointer) matches++;
        }
        if (matches != 1) throw new InvalidOperationException("The actor sleep receiver is not registered exactly once.");
        if (_dedicatedWake != null) {
            if (!GameServerManager.IsDedicatedServer || !SingletonBehaviour<SleepingManager>.TryGetInstance(out SleepingManager sleepingManager) ||
                !SleepAlive(sleepingManager) || sleepingManager.Pointer != _dedicatedSleepManager.Pointer ||
                !SingletonBoltBehaviour<TimeOfDayHolder>.TryGetInstance(out TimeOfDayHolder dedicatedClock) ||
                !SleepAlive(dedicatedClock) || dedicatedClock.Pointer != _dedicatedSleepClock.Pointer)
                throw new InvalidOperationException("The dedicated actor's native sleep lifecycle was replaced.");
            Il2CppSystem.Action callback = TimeOfDayHolder.OnTimeJumpComplete;
            if (callback == null || callback.WasCollected) throw new InvalidOperationException("The dedicated native wake callback was removed.");
            // The invocation list is rescanned only when the combined delegate's pointer changes.
            if (callback.Pointer != _observedWakeCallbacks) {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Delegate> invocations = callback.GetInvocationList();
                int wakeMatches = 0;
                for (int i = 0; i < invocations.Length; i++) if (invocations[i]?.Pointer == _dedicatedWake.Pointer) wakeMatches++;
                if (wakeMatches != 1) throw new InvalidOperationException("The dedicated native wake callback is not registered exactly once.");
                _observedWakeCallbacks = callback.Pointer;
            }
        }
    }
    /// <summary>
    /// Restores a native profile only where the private copy is still installed. It then destroys
    /// the receiver and both copies.
    /// </summary>
    private void ReleaseSleepProfiles() {
        if (_dedicatedWake != null) {
            Il2CppSystem.Action callback = TimeOfDayHolder.OnTimeJumpComplete;
            if (callback != null) TimeOfDayHolder.OnTimeJumpComplete = Il2CppSystem.Delegate.Remove(callback, _dedicatedWake)?.Cast<Il2CppSystem.Action>();
            _dedicatedWake = null; _observedWakeCallbacks = IntPtr.Zero; _dedicatedAwaitingWake = false;
        }
        if (SleepAlive(_sleepReceiver)) _sleepReceiver.Unbind(this);
        if (_sleepRegistered && _sleepReceivers != null && !_sleepReceivers.WasCollected) {
            // Iterates backwards so that RemoveAt does not skip entries.
            for (int i = _sleepReceivers.Count - 1; i >= 0; i--) if (_sleepReceivers[i]?.Pointer == _nativeSleepReceiver?.Pointer) _sleepReceivers.RemoveAt(i);
        }
        _sleepRegistered = false;
        if (_sleepProfilesInstalled && SleepAlive(_vitals) && _manager != null && !_manager.WasCollected) {
            if (SameSleepProfile(_manager._overrides, _sleepAwakeOverrides) || SameSleepProfile(_manager._overrides, _sleepAsleepOverrides)) _manager._overrides = _originalActiveOverrides;
            if (SameSleepProfile(_vitals._playerAwakeStatOverrides, _sleepAwakeOverrides)) _vitals._playerAwakeStatOverrides = _originalAwakeOverrides;
            if (SameSleepProfile(_vitals._playerAsleepStatOverrides, _sleepAsleepOverrides)) _vitals._playerAsleepStatOverrides = _originalAsleepOverrides;
        }
        if (SleepAlive(_sleepReceiver)) UnityObject.Destroy(_sleepReceiver);
        if (SleepAlive(_sleepAwakeOverrides)) UnityObject.Destroy(_sleepAwakeOverrides);
        if (SleepAlive(_sleepAsleepOverrides)) UnityObject.Destroy(_sleepAsleepOverrides);
        _sleepReceiver = null; _nativeSleepReceiver = null; _sleepReceivers = null;
    }
    /// <summary>
    /// Also uses Unity's bool conversion, which is false for destroyed objects.
    /// </summary>
    private static bool SleepAlive(UnityObject value) => value is not null && !value.WasCollected && value;
    /// <summary>
    /// A null expected profile requires a null actual profile; otherwise both must be alive and
    /// share one pointer.
    /// </summary>
    private static bool SameSleepProfile(StatOverrideSet actual, StatOverrideSet expected) => expected is not null ? SleepAlive(actual) && SleepAlive(expected) && actual.Pointer == expected.Pointer : actual is null;
}
