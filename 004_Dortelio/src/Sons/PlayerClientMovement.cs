/*
 * Intercepts the game's own hang-glider and golf-cart enter and exit methods with Harmony
 * prefixes. For the local rig, each such call is turned into one queued transition instead of
 * running at once. PumpNativeTransition then takes that transition through bridge proposal, server
 * approval, a single native application, a native-state check and a commit, and only after that
 * resumes ground movement or binds the glider or cart mode. Static fields name the active instance
 * and the hook thread, which is how the static prefixes find their owner. Climb entry methods are
 * refused, and a settled climb can be bound only through TryBeginClimb.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Bolt;
using HarmonyLib;
using RedLoader;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class PlayerClientMovement : IDisposable
{
    private static PlayerClientMovement _active;
    private static PlayerClientMovement _prepared;
    private static bool _installAttempted;
    private static bool _installed;
    private static bool _starting;
    /// <summary>
    /// Managed thread id that prefixes compare against the calling thread; on any other thread the
    /// hooks let the original method run untouched.
    /// </summary>
    private static int _hookThread;

    private readonly PlayerBridge _bridge;
    private readonly RetainedRig _rig;
    private readonly PlayerMotionHistory _history;
    private readonly PlayerClientCorrectionLimits _limits;
    private readonly Func<bool> _groundModeAllowed;

    private Coroutine _coroutine;
    private ReplicaPresentation _presentation;
    private PlayerMotionInput _sample;
    private PlayerMotionInput _unsent;
    private ResolveHangGliderAnchor _resolveGliderAnchor;
    /// <summary>
    /// The single in-flight native transition. While it is non-null, QueueNativeAction refuses new
    /// captures, so at most one proposal exists at a time.
    /// </summary>
    private NativeActionTransition _transition;
    /// <summary>
    /// An exit captured while an entry was already attempted but not yet settled;
    /// PumpNativeTransition swaps it into _transition once that entry has committed.
    /// </summary>
    private NativeActionTransition _deferredNativeExit;
    /// <summary>
    /// True only while ApplyNativeAction runs, so the prefixes can tell our own re-entrant call
    /// apart from a player-driven one and let it through.
    /// </summary>
    private bool _applyingNativeTransition;
    private float _fixedDeltaTime;
    private Vector3 _stepPosition;
    private int _fixedFrame;
    private uint _sequence, _jumpSequence;
    private bool _insideFixed, _sampled, _awaitingPhysics, _insideCoroutine, _climbFixedStep, _jumpPending, _jumpLatched, _disposed, _swimmingAllowed, _activated;
    private CartPlayerMigrationContext _cartMigration;
    private NativeBinding _cartMigrationOriginal, _cartMigrationReplacement;
    private bool _cartMigrationQuarantined;
    private float _cartMigrationPausedAt, _cartMigrationInitializedAt, _cartMigrationDriverStartedAt;
    private int _cartMigrationInitializedFrame;
    private RigPhysics _cartMigrationPhysics;
    private bool[] _cartMigrationColliderEnabled, _cartMigrationColliderTrigger;

    private PlayerLifePresentation _life;
    private ulong _lifeCompletedSequence;
    private bool _lifeHeld;

    private PlayerWaterPresentation _water;
    private SimpleMouseRotator _waterCameraRotator, _waterMainRotator;
    private int _waterCameraRotatorId, _waterMainRotatorId;
    private PlayerLifecycle.SourceInputHold _sourceHold;
    private PlayerLifecycle.SourceHoldAdmission _sourceAcceptedWork;
    private bool _pumpingSourceHold;

    [ThreadStatic] private static PlayerClientMovement _runObservation;
    private uint _runPressSequence;
    private bool _runButtonObserved;

    private NativeBinding _nativeMode;
    private NativeInput _nativeSample, _nativeUnsent;
    private NativeState _nativeState;
    /// <summary>
    /// _modeSequence is the committed transition sequence. Each new proposal requests _modeSequence
    /// + 1, and uint.MaxValue blocks queueing so the increment cannot wrap.
    /// </summary>
    private uint _modeSequence, _groundInputFloor, _lastNativeState, _lastNativeAck;
    private int _nativeHead, _nativeCount;
    private bool _sendingNative;
    private static bool _nativeModesInstalled;

    private bool _ziplineEnabled, _applyingZipline, _ziplineExitCallback, _ziplineExitCompleted;
    private ZiplineBinding _zipline;
    private PlayerZiplineRecord? _ziplineExitReceipt;
    private global::Sons.Gameplay.ZipLines.PlayerZipLineAction._PreserveExitVelocity_d__17 _ziplineExitRoutine;
    private long _ziplineNextRequest;
    private uint _ziplineExitMotionSequence, _ziplineExitForceSequence;
    private PlayerModeTransitionProposal _ziplineExitProposal;
    private PlayerZiplineRecord? _ziplineLatestExitMotion;

    /// <summary>
    /// Reads false after disposal even if a transition object is still held.
    /// </summary>
    public bool HasPendingNativeActionTransition => !_disposed && _transition != null;
    public string NativeTransitionDetail { get; private set; }
    /// <summary>
    /// One-time registration of the glider anchor resolver. It is refused on the wrong thread,
    /// inside any fixed or physics step, while a native mode or transition exists, or when a
    /// resolver is already set.
    /// </summary>
    public bool TryEnableNativeActionTransitions(ResolveHangGliderAnchor resolveGliderAnchor, out string detail)
    {
        // Default failure text; it is returned unchanged by every rejected path.
        detail = "Native action hooks and an exact admitted glider identity resolver are required.";
        if (Environment.CurrentManagedThreadId != _thread || _disposed || CartMigrationHeld
            || !_nativeModesInstalled || resolveGliderAnchor == null || _resolveGliderAnchor != null
            || _insideFixed || _awaitingPhysics || Time.inFixedTimeStep || _nativeMode != null
            || _transition != null || !RetainedTargetCurrent(validateTopology: true)
            || (_activated && !CheckMode()))
            return false;
        // Once the resolver is set, NativeActionOwner can return this instance even when no cart
        // migration is held, which is what activates the hooks.
        _resolveGliderAnchor = resolveGliderAnchor;
        detail = "Original glider/cart actions bound to bridge proposal, approval and commit.";
        return true;
    }
    /// <summary>
    /// Patches six native methods with prefixes at Priority.Last, so other prefixes run first and
    /// __runOriginal reflects their decision. The explicit argument arrays select the exact
    /// overload by signature.
    /// </summary>
    private static void InstallNativeActionTransitions(Harmony harmony)
    {
        Type glider = typeof(global::Sons.Gameplay.PlayerHangGliderAction);
        Type cart = typeof(global::Sons.Gameplay.GolfCartController);
        Patch(glider, "BeginGliding", System.Type.EmptyTypes, "BeforeGliderEntry");
        Patch(glider, "StopGliding", System.Type.EmptyTypes, "BeforeGliderExit");
        Patch(cart, "OnDriverInteraction", System.Type.EmptyTypes, "BeforeCartDriverEntry");
        Patch(cart, "OnPlayerPassengerInteraction", new[] { typeof(int) }, "BeforeCartPassengerEntry");
        Patch(cart, "DisconnectLocalDriver", new[] { typeof(bool), typeof(bool) }, "BeforeCartDriverExit");
        Patch(cart, "DisconnectPassenger", new[] { typeof(int), typeof(bool), typeof(bool) }, "BeforeCartPassengerExit");

        void Patch(Type owner, string method, Type[] args, string prefix)
            => harmony.Patch(owner.GetMethod(method, args),
                prefix: new HarmonyMethod(typeof(PlayerClientMovement), prefix) { priority = Priority.Last });
    }

    /// <summary>
    /// Resolves the instance the static prefixes act for. It returns null, which makes each prefix
    /// let the original run, unless the active instance is live and activated, has a resolver or a
    /// held cart migration, and the call arrives on the hook thread.
    /// </summary>
    private static PlayerClientMovement NativeActionOwner()
    {
        PlayerClientMovement owner = _active;
        if (owner == null || owner._disposed || !owner._activated
            || (owner._resolveGliderAnchor == null && !owner.CartMigrationHeld)
            || Environment.CurrentManagedThreadId != _hookThread)
            return null;
        return owner;
    }
    /// <summary>
    /// Only components under the retained rig root count, so the same methods on other players'
    /// objects pass through unchanged.
    /// </summary>
    private bool OwnsAction(UnityEngine.Behaviour action) => Alive(action)
        && action.transform.IsChildOf(_rig.Root.transform);
    /// <summary>
    /// Glider transitions carry no cart, so two nulls must compare equal here; otherwise Same
    /// decides.
    /// </summary>
    private static bool SameTransitionCart(global::Sons.Gameplay.GolfCartController left,
        global::Sons.Gameplay.GolfCartController right) =>
        ((object)left == null && (object)right == null) || Same(left, right);
    /// <summary>
    /// Recognises the call that ApplyNativeAction itself triggers. The flag must be set and
    /// direction, action and cart must all match. A seat of -1 skips the seat check, as the glider
    /// paths pass no seat.
    /// </summary>
    private bool Applying(UnityEngine.Behaviour action, global::Sons.Gameplay.GolfCartController cart,
        bool entering, int seat = -1)
    {
        if (!_applyingNativeTransition || _transition == null || _transition.Entering != entering
            || !Same(_transition.Action, action) || !SameTransitionCart(_transition.Cart, cart))
            return false;
        return seat < 0 || _transition.NativeKey.SeatIndex == seat;
    }
    /// <summary>
    /// Builds the proposal key from the bridge's committed mode. It silently returns when any guard
    /// fails, so the prefix that called it still suppresses the native call.
    /// </summary>
    private void QueueNativeAction(UnityEngine.Behaviour action, global::Sons.Gameplay.GolfCartController cart,
        NativeMode mode, ulong anchor, int seat, bool sendDisconnectEvent = true, bool skipReequip = false)
    {
        // Capture only atomically pre-existing, immutable bridge truth; never
        // let action switch state become the proposal's predecessor.
        if (_transition != null || _applyingNativeTransition || _modeSequence == uint.MaxValue
            || !OwnsAction(action) || !RetainedTargetCurrent(false)
            || !_bridge.TryGetCommittedMovementMode(out NativeModeKey expected))
            return;
        // Any mode other than Ground counts as an entry.
        bool entering = mode != NativeMode.Ground;
        if (entering && mode != NativeMode.HangGlider && !IsCartMode(mode))
        {
            NativeTransitionDetail = "This native mode has no supported automatic entry choreography.";
            return;
        }
        // An entry needs no current binding and a committed Ground key at the current sequence. An
        // exit needs a binding whose key equals the committed mode and whose action is this one.
        if (entering ? (_nativeMode != null || expected != NativeModeKey.Ground(_modeSequence) || !CheckMode())
            : (_nativeMode == null || expected != _nativeMode.Key || !Same(_nativeMode.Action, action)))
            return;
        // Example: with _modeSequence 4 and a resolved glider anchor A, the requested key is
        // (HangGlider, 5, A, -1).
        NativeModeKey requested = new(mode, _modeSequence + 1u, anchor, seat);
        if (!PlayerBridgeProtocol.IsValidMovementModeKey(requested)) return;
        _transition = new NativeActionTransition(expected, requested, action, cart, sendDisconnectEvent, skipReequip);
        // Drops any sampled or pending step input, so no captured physics step spans the mode
        // change.
        DiscardCapturedStep();
    }
    /// <summary>
    /// With nothing pending, an exit is queued as a plain transition to Ground with anchor 0 and
    /// seat -1.
    /// </summary>
    private void QueueNativeExit(UnityEngine.Behaviour action, global::Sons.Gameplay.GolfCartController cart,
        bool sendDisconnectEvent = true, bool skipReequip = false)
    {
        if (_transition == null) { QueueNativeAction(action, cart, NativeMode.Ground, 0, -1, sendDisconnectEvent, skipReequip); return; }
        // An exit raced against an attempted entry is deferred until that entry settles.
        if (!_transition.Entering || !_transition.Attempted || _deferredNativeExit != null
            || _transition.Requested.TransitionSequence == uint.MaxValue || !Same(_transition.Action, action)
            || !SameTransitionCart(_transition.Cart, cart)) return;
        // The deferred exit expects the entry's requested key and asks for Ground one sequence
        // later. Example: an entry requesting sequence 5 yields an exit from that key to
        // Ground(6). The earlier uint.MaxValue check keeps this +1 from wrapping.
        _deferredNativeExit = new NativeActionTransition(_transition.Requested,
            NativeModeKey.Ground(_transition.Requested.TransitionSequence + 1u), action, cart,
            sendDisconnectEvent, skipReequip);
    }
    /// <summary>
    /// Returning false skips the original. An original already cancelled by an earlier prefix stays
    /// cancelled. A held cart migration blocks entry. Our own applied call, or a glider already
    /// flying, runs natively.
    /// </summary>
    private static bool BeforeGliderEntry(global::Sons.Gameplay.PlayerHangGliderAction __instance, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        PlayerClientMovement owner = NativeActionOwner();
        if (owner == null || !owner.OwnsAction(__instance)) return true;
        if (owner.CartMigrationHeld) return false;
        if (owner.Applying(__instance, null, true) || __instance._isGliding) return true;
        try
        {
            // If the resolver yields no anchor, nothing is queued, yet the original is still
            // skipped below.
            if (owner._resolveGliderAnchor(__instance, out ulong anchor))
                owner.QueueNativeAction(__instance, null, NativeMode.HangGlider, anchor, -1);
        }
        catch (Exception exception) { owner.Stop($"Glider entry capture failed ({exception.GetType().Name})."); }
        return false;
    }
    /// <summary>
    /// Only an owned glider that is actually gliding is intercepted; every other call runs the
    /// original.
    /// </summary>
    private static bool BeforeGliderExit(global::Sons.Gameplay.PlayerHangGliderAction __instance, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        PlayerClientMovement owner = NativeActionOwner();
        if (owner == null || !owner.OwnsAction(__instance) || !__instance._isGliding) return true;
        if (owner.CartMigrationHeld) return false;
        if (owner.Applying(__instance, null, false)) return true;
        try { owner.QueueNativeExit(__instance, null); }
        catch (Exception exception) { owner.Stop($"Glider exit capture failed ({exception.GetType().Name})."); }
        return false;
    }
    private static bool BeforeCartDriverEntry(global::Sons.Gameplay.GolfCartController __instance, bool __runOriginal)
        => BeforeCartEntry(__instance, -1, true, __runOriginal);
    private static bool BeforeCartPassengerEntry(global::Sons.Gameplay.GolfCartController __instance, int __0, bool __runOriginal)
        => BeforeCartEntry(__instance, __0, false, __runOriginal);
    /// <summary>
    /// Shared by driver and passenger entry. Unlike the glider path, ownership is not read from the
    /// cart; the action is taken from the local player's components.
    /// </summary>
    private static bool BeforeCartEntry(global::Sons.Gameplay.GolfCartController cart, int seat, bool driver, bool ranOriginal)
    {
        if (!ranOriginal) return false;
        PlayerClientMovement owner = NativeActionOwner();
        if (owner == null) return true;
        if (owner.CartMigrationHeld) return false;
        try
        {
            // A dead or detached cart suppresses the native call entirely rather than passing it
            // through.
            if (!Alive(cart) || !Alive(cart.entity) || !cart.entity.isAttached) return false;
            // A driver entry takes its seat from the cart's driver slot, while a passenger uses
            // the index the game passed in.
            if (driver) seat = cart.GetDriverSlotIndex();
            // Two independent native truths must name the same bounded seat; a slot
            // swap between driver/passenger routing can never enter either action.
            if (seat < 0 || seat >= cart.GetMaxPlayerSlotCount() || driver != (seat == cart.GetDriverSlotIndex())) return false;
            UnityEngine.Behaviour action = driver
                ? (UnityEngine.Behaviour)TheForest.Utils.LocalPlayer.PlayerBase
                    .GetComponentInChildren<global::Sons.Gameplay.PlayerGolfCartDriverAction>()
                : TheForest.Utils.LocalPlayer.PlayerBase
                    .GetComponentInChildren<global::Sons.Gameplay.PlayerGolfCartPassengerAction>();
            if (owner.Applying(action, cart, true, seat)) return true;
            // The anchor recorded in the key is the packed network id of the cart's entity.
            owner.QueueNativeAction(action, cart, driver ? NativeMode.GolfCartDriver : NativeMode.GolfCartPassenger,
                cart.entity.networkId.PackedValue, seat);
        }
        catch (Exception exception) { owner.Stop($"Cart entry capture failed ({exception.GetType().Name})."); }
        return false;
    }
    private static bool BeforeCartDriverExit(global::Sons.Gameplay.GolfCartController __instance, bool __0, bool __1, bool __runOriginal)
        => BeforeCartExit(__instance, -1, true, __0, __1, __runOriginal);
    private static bool BeforeCartPassengerExit(global::Sons.Gameplay.GolfCartController __instance, int __0, bool __1, bool __2, bool __runOriginal)
        => BeforeCartExit(__instance, __0, false, __1, __2, __runOriginal);
    /// <summary>
    /// The retained action, key and cart come from the current binding, or else from the pending
    /// transition. With neither, the action is null and the original runs.
    /// </summary>
    private static bool BeforeCartExit(global::Sons.Gameplay.GolfCartController cart, int seat, bool driver,
        bool sendDisconnectEvent, bool skipReequip, bool ranOriginal)
    {
        if (!ranOriginal) return false;
        PlayerClientMovement owner = NativeActionOwner();
        if (owner == null) return true;
        if (owner.CartMigrationHeld) return false;
        try
        {
            // The native disconnect API can name any live controller/slot. Replace
            // only our exact retained cart/action/seat; never partially delegate.
            NativeBinding mode = owner._nativeMode;
            NativeActionTransition transition = owner._transition;
            UnityEngine.Behaviour action = mode?.Action ?? transition?.Action;
            NativeModeKey key = mode?.Key ?? transition?.NativeKey ?? NativeModeKey.Ground(0);
            global::Sons.Gameplay.GolfCartController retainedCart = mode?.Cart ?? transition?.Cart;
            // A different cart or mode passes through. The passenger path also requires the same
            // seat, while the driver path relies on the mode alone.
            if (action == null || !Same(retainedCart, cart) ||
                (driver ? key.Mode != NativeMode.GolfCartDriver
                    : key.Mode != NativeMode.GolfCartPassenger || key.SeatIndex != seat))
                return true;
            if (owner.Applying(action, cart, false, key.SeatIndex)) return true;
            owner.QueueNativeExit(action, cart, sendDisconnectEvent, skipReequip);
        }
        catch (Exception exception) { owner.Stop($"Cart exit capture failed ({exception.GetType().Name})."); }
        return false;
    }

    /// <summary>
    /// Clears every captured input and state sample and the jump latches, so the next fixed step
    /// starts from nothing.
    /// </summary>
    private void DiscardCapturedStep()
    {
        _insideFixed = _awaitingPhysics = _sampled = false;
        _sample = _unsent = default;
        _nativeSample = _nativeUnsent = default;
        _nativeState = default;
        _jumpPending = _jumpLatched = false;
    }
    /// <summary>
    /// A transition stays current on either side of its commit, because the bridge may hold the
    /// expected key or the requested one.
    /// </summary>
    private bool TransitionCurrent(bool topology) => RetainedTargetCurrent(topology) &&
        (_bridge.IsCommittedMovementMode(_transition.Expected) || _bridge.IsCommittedMovementMode(_transition.Requested));
    /// <summary>
    /// Advances the pending transition at most one stage per call and returns whenever it must
    /// wait. Stop ends the whole flow on any identity or ordering break.
    /// </summary>
    private void PumpNativeTransition()
    {
        NativeActionTransition transition = _transition;
        // Runs only outside fixed steps and captured physics work, so native enter and exit never
        // happen mid-step.
        if (transition == null || Time.inFixedTimeStep || _insideFixed || _awaitingPhysics) return;
        // Zipline transitions follow their own pump.
        if (IsZiplineMode(transition.NativeKey.Mode)) { PumpZiplineTransition(); return; }
        if (!OwnsAction(transition.Action)) { Stop("Pending native action lifetime ended."); return; }
        // A RequestSequence of 0 means the transition has not been proposed yet. A failed proposal
        // keeps the transition and only records the detail, so a later pump retries it.
        if (transition.Proposal.RequestSequence == 0)
        {
            if (!_bridge.TryProposeMovementTransition(transition.Expected, transition.Requested, out PlayerModeTransitionProposal proposal, out string proposeDetail))
            { NativeTransitionDetail = proposeDetail; return; }
            transition.Proposal = proposal;
        }
        if (!transition.Committed)
        {
            // No approval yet; keep waiting without touching native state.
            if (!_bridge.TryPeekMovementTransitionApproval(out PlayerModeTransitionApproval approval)) return;
            if (approval.Proposal != transition.Proposal) { Stop("Movement approval does not match the retained native action."); return; }
            // A rejection is also committed to the bridge. If that commit fails, the transition
            // stays so the rejection can be committed on a later pump.
            if (approval.Decision == PlayerModeTransitionDecision.Rejected)
            {
                // Rejection is terminal; never move from retained physics into native entry.
                if (!_bridge.TryCommitMovementTransition(approval, out string rejectDetail)) { NativeTransitionDetail = rejectDetail; return; }
                // This case arises when a deferred exit was swapped in and _nativeMode was cleared
                // before any binding for the entry existed.
                if (!transition.Entering && _nativeMode == null)
                { Stop("Server rejected the exit before its native entry binding settled; lifecycle recovery is required."); return; }
                ClearPredictionEpoch();
                _transition = null;
                _deferredNativeExit = null;
                NativeTransitionDetail = "Server rejected the native action; no native enter/exit was invoked.";
                return;
            }
            // Any decision other than Approved or Rejected leaves the transition waiting.
            if (approval.Decision != PlayerModeTransitionDecision.Approved) return;
            if (!transition.NativeCompleted)
            {
                // Attempted is set before the native call, so an application that fails or throws
                // is never retried; a second pass stops instead.
                if (transition.Attempted) { Stop("Approved native action has an unconfirmed application."); return; }
                if (!CanApplyNativeAction(transition)) { Stop("Approved native action lost its exact retained object or seat boundary."); return; }
                transition.Attempted = true;
                _applyingNativeTransition = true;
                try { ApplyNativeAction(transition); }
                finally { _applyingNativeTransition = false; }
                // If the application left this instance disposed, nothing further is touched.
                if (_disposed) return;
                if (!NativeActionCompleted(transition))
                { Stop("Approved native action did not complete; it will not be invoked twice."); return; }
                transition.NativeCompleted = true;
            }
            // A failed commit keeps NativeCompleted true, so the next pump retries only the commit
            // and does not reapply the native action.
            if (!_bridge.TryCommitMovementTransition(approval, out string commitDetail)) { NativeTransitionDetail = commitDetail; return; }
            transition.Committed = true;
        }

        // Commit is not enough; approved entry must also be the native behavior's truth.
        if (!NativeActionCompleted(transition)) { Stop("Committed native action changed before its movement binding settled."); return; }
        // The entry's committed sequence becomes current and its binding is cleared. The deferred
        // exit then becomes the transition, which the next pump proposes.
        if (_deferredNativeExit != null)
        {
            ResetModeHistory(transition.Requested.TransitionSequence);
            if (_disposed) return;
            _modeSequence = transition.Requested.TransitionSequence;
            _nativeMode = null;
            _transition = _deferredNativeExit;
            _deferredNativeExit = null;
            return;
        }
        bool ready;
        string detail;
        if (transition.Requested.Mode == NativeMode.Ground)
            ready = TryResumeGround(transition.Requested.TransitionSequence, out detail);
        else if (transition.Requested.Mode == NativeMode.HangGlider)
            ready = TryBeginHangGlider(transition.Requested, transition.Action.TryCast<global::Sons.Gameplay.PlayerHangGliderAction>(), out detail);
        else if (IsCartMode(transition.Requested.Mode))
            ready = TryBeginGolfCartSeat(transition.Requested, transition.Action.TryCast<global::Sons.Gameplay.PlayerGolfCartAction>(), transition.Cart, out detail);
        else { Stop("Committed native mode has no supported automatic entry choreography."); return; }
        NativeTransitionDetail = detail;
        // The transition is cleared only once resume or begin reports ready; otherwise the same
        // committed transition retries these calls later.
        if (ready && !_disposed) _transition = null;
    }
    /// <summary>
    /// True only for a pending exit that was applied natively, committed to Ground at the given
    /// sequence, and started from the current _modeSequence.
    /// </summary>
    private bool HasCommittedNativeExit(uint sequence) => _transition != null && !_transition.Entering &&
        _transition.NativeCompleted && _transition.Committed && _transition.Requested == NativeModeKey.Ground(sequence) && _transition.Expected.TransitionSequence == _modeSequence;
    /// <summary>
    /// Rechecks right before application that the native objects still match what was captured,
    /// since approval can arrive many frames later.
    /// </summary>
    private bool CanApplyNativeAction(NativeActionTransition transition)
    {
        if (!RetainedTargetCurrent(true) || !OwnsAction(transition.Action)) return false;
        var glider = transition.Action.TryCast<global::Sons.Gameplay.PlayerHangGliderAction>();
        // Glider entry needs an enabled, idle glider whose transform is still the captured one and
        // whose anchor still resolves to the requested id; exit needs only that it is gliding.
        if (glider != null)
            return transition.Entering
                ? glider.enabled && !glider._isGliding && SupportedMode()
                    && Alive(transition.GliderTransform)
                    && Same(glider._hangGliderTransform, transition.GliderTransform)
                    && _resolveGliderAnchor(glider, out ulong anchor)
                    && anchor == transition.Requested.AnchorNetworkId
                : glider._isGliding;
        // Both cart paths need the same attached entity, identified by the network id stored in
        // the key.
        global::Sons.Gameplay.GolfCartController cart = transition.Cart;
        NativeModeKey key = transition.NativeKey;
        if (!Alive(cart) || !Alive(cart.entity) || !cart.entity.isAttached || cart.entity.networkId.PackedValue != key.AnchorNetworkId)
            return false;
        global::Sons.Gameplay.PlayerGolfCartAction action = transition.Action.TryCast<global::Sons.Gameplay.PlayerGolfCartAction>();
        global::Sons.Gameplay.GolfCartPlayerState state = action?._state;
        if (!Live(state)) return false;
        // Exit requires the connection to be to this cart and in the seat named by the key.
        if (!transition.Entering)
            return state.IsConnected && Same(state.ConnectedGolfCartController, cart) && state.ConnectedSlotIndex == key.SeatIndex;
        // Entry requires the local player's component for this mode, no current connection, and a
        // free target seat.
        UnityEngine.Behaviour expected = key.Mode == NativeMode.GolfCartDriver
            ? (UnityEngine.Behaviour)TheForest.Utils.LocalPlayer.PlayerBase
                .GetComponentInChildren<global::Sons.Gameplay.PlayerGolfCartDriverAction>()
            : TheForest.Utils.LocalPlayer.PlayerBase
                .GetComponentInChildren<global::Sons.Gameplay.PlayerGolfCartPassengerAction>();
        return !state.IsConnected && Same(expected, action) && SupportedMode() && !cart.HasSlotConnection(key.SeatIndex);
    }
    /// <summary>
    /// Calls the game's own methods. The prefixes see _applyingNativeTransition and let these calls
    /// run. Cart exits go through VehiclePreservation with the approved proposal, and a failure
    /// there stops the flow.
    /// </summary>
    private void ApplyNativeAction(NativeActionTransition transition)
    {
        var glider = transition.Action.TryCast<global::Sons.Gameplay.PlayerHangGliderAction>();
        if (glider != null) { if (transition.Entering) glider.BeginGliding(); else glider.StopGliding(); return; }
        if (transition.Entering)
        {
            if (transition.NativeKey.Mode == NativeMode.GolfCartDriver) transition.Cart.OnDriverInteraction();
            else transition.Cart.OnPlayerPassengerInteraction(transition.NativeKey.SeatIndex);
        }
        else
        {
            if (transition.NativeKey.Mode == NativeMode.GolfCartDriver)
            {
                if (!VehiclePreservation.TryApplyApprovedClientCartDriverExit(_bridge, transition.Proposal,
                        transition.Action.TryCast<global::Sons.Gameplay.PlayerGolfCartDriverAction>(),
                        transition.Cart, transition.SkipReequip, out string driverDetail))
                    Stop(driverDetail);
            }
            else if (!VehiclePreservation.TryApplyApprovedClientCartPassengerExit(_bridge, transition.Proposal,
                        transition.Action.TryCast<global::Sons.Gameplay.PlayerGolfCartPassengerAction>(),
                        transition.Cart, transition.SkipReequip, out string passengerDetail))
                Stop(passengerDetail);
        }
    }
    /// <summary>
    /// Reads whether the native object now reflects the transition: a glider's gliding flag equals
    /// Entering; a cart state is connected to the cart and requested seat on entry, and
    /// disconnected on exit.
    /// </summary>
    private bool NativeActionCompleted(NativeActionTransition transition)
    {
        if (!RetainedTargetCurrent(false) || !OwnsAction(transition.Action)) return false;
        var glider = transition.Action.TryCast<global::Sons.Gameplay.PlayerHangGliderAction>();
        if (glider != null)
            return glider._isGliding == transition.Entering;
        global::Sons.Gameplay.GolfCartPlayerState state = transition.Action.TryCast<global::Sons.Gameplay.PlayerGolfCartAction>()?._state;
        return Live(state) && (transition.Entering
            ? state.IsConnected && Same(state.ConnectedGolfCartController, transition.Cart) && state.ConnectedSlotIndex == transition.Requested.SeatIndex
            : !state.IsConnected);
    }

    /// <summary>
    /// Binds a climb that is already settled; it never performs climb entry. The bounds must be
    /// finite with every axis positive, the climb must be live, and its readback must succeed.
    /// </summary>
    public bool TryBeginClimb(NativeModeKey key, PlayerClimb climb, Transform authorizedAnchor,
        Bounds approvedLocalBounds, ValidateClimbAnchor validateAnchor, out string detail)
    {
        detail = "Climb entry choreography is unsupported here; bind only an authorized, settled native climb after commit.";
        try
        {
            if (!CanBindNative(key) || !IsClimbMode(key.Mode) || key.SeatIndex != -1 || _transition != null
                || climb == null || climb.IsDisposed || validateAnchor == null
                || !Alive(authorizedAnchor) || !Finite(approvedLocalBounds.center) || !Finite(approvedLocalBounds.size)
                || approvedLocalBounds.size.x <= 0 || approvedLocalBounds.size.y <= 0 || approvedLocalBounds.size.z <= 0
                || !climb.TryRead(out PlayerClimbReadback expectedReadback, out _))
                return false;
            // The binding is built from that readback and must read successfully against the rig
            // and key before BindNative runs.
            var domain = new ClimbBinding(this, climb, authorizedAnchor, approvedLocalBounds, validateAnchor, expectedReadback);
            if (!domain.TryRead(_rig, key, out _)) return false;
            // The climb animation frame marker is reset before binding.
            _climbAnimationFrame = -1;
            NativeBinding binding = new(key, _rig, domain);
            return BindNative(binding, out detail);
        }
        catch (Exception exception) { detail = $"Settled climb binding failed ({exception.GetType().Name})."; return false; }
    }
    /// <summary>
    /// Each target is looked up by its exact declared signature. A method that is missing, static
    /// or non-void throws, so installation fails instead of patching an unexpected member.
    /// </summary>
    private static void InstallNativeClimb(Harmony harmony)
    {
        void RefuseEntry(Type type, string name, Type argument)
        {
            var method = AccessTools.DeclaredMethod(type, name, new[] { argument });
            if (method == null || method.IsStatic || method.ReturnType != typeof(void))
                throw new MissingMethodException("Recognized climb entry boundary is unavailable: " + name);
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(PlayerClientMovement),
                nameof(BeforeUnsupportedClimbEntry)) { priority = Priority.Last });
        }
        // The animator move callback is wrapped by a prefix and postfix that pair with climb
        // animation handling.
        MethodInfo animation = AccessTools.DeclaredMethod(typeof(PlayerAnimatorControl),
            "OnAnimatorMove", System.Type.EmptyTypes);
        if (animation == null || animation.IsStatic || animation.ReturnType != typeof(void))
            throw new MissingMethodException("Recognized native climb animation boundary is unavailable.");
        harmony.Patch(animation, prefix: new HarmonyMethod(typeof(PlayerClientMovement), nameof(BeforeClimbAnimation)) { priority = Priority.Last },
            postfix: new HarmonyMethod(typeof(PlayerClientMovement), nameof(AfterClimbAnimation)) { priority = Priority.Last });
        // The five climb entry methods are all routed to the same refusal prefix.
        RefuseEntry(typeof(TheForest.Player.Actions.PlayerClimbRopeAction), "EnterClimbRopeFromBottom", typeof(activateClimb));
        RefuseEntry(typeof(TheForest.Player.Actions.PlayerClimbRopeAction), "EnterClimbRopeFromTop", typeof(activateClimbTop));
        RefuseEntry(typeof(TheForest.Player.Actions.PlayerClimbWallAction), "enterClimbWall", typeof(Transform));
        RefuseEntry(typeof(TheForest.Player.Actions.PlayerClimbWallAction), "enterClimbWallTop", typeof(Transform));
        RefuseEntry(typeof(playerCraneClimbAction), "EnterCraneClimb", typeof(Transform));
    }
    /// <summary>
    /// Uses _active directly, without NativeActionOwner, so an owned climb entry is refused even
    /// when no glider resolver is registered. Entries on other objects run natively.
    /// </summary>
    private static bool BeforeUnsupportedClimbEntry(UnityEngine.Behaviour __instance, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        PlayerClientMovement owner = _active;
        if (owner == null || owner._disposed || Environment.CurrentManagedThreadId != _hookThread) return true;
        try { if (!owner.OwnsAction(__instance)) return true; owner.NativeTransitionDetail = "Climb entry refused: ordered native coroutine/inventory choreography is not implemented."; }
        catch (Exception exception) { owner.Stop($"Climb entry identity is unconfirmed ({exception.GetType().Name})."); }
        return false;
    }
}
