/*
 * Hooks the game's own run input, hang glider physics step and golf cart seat updates so the local
 * player's movement predictor can keep predicting while the game's native controls stay in charge.
 * A bind call attaches a NativeBinding. From then on, the hooks find the client through ForNative.
 * Each step's input is captured, stamped with the next _sequence and recorded with its resulting
 * pose in a ring of predictions, then sent over the bridge. Authoritative native states are
 * checked and queued by TryQueueNativeState, then applied by ReconcileNativeState. For the glider,
 * applying a state means a guarded write to the glider body; for carts, it means a seat geometry
 * check. Static hook state (_runObservation, _active, _hookThread) and the instance flags
 * _insideFixed, _awaitingPhysics and _sendingNative must stay in step, so all of this runs only on
 * the owning game thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Gameplay;
using HarmonyLib;
using SonsSdk;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class PlayerClientMovement : IDisposable
{
    /// <summary>
    /// Resolves the instance void UpdateRun and the static bool GetButtonDown(Action) overload, and
    /// throws before patching either one if any signature differs. Because of this, the run hooks
    /// are either all installed or none are. Priority.Last makes these patches run after other
    /// patches of the same kind, so __runOriginal reflects every earlier prefix's decision.
    /// </summary>
    private static void InstallRunInput(Harmony harmony)
    {
        var update = AccessTools.DeclaredMethod(typeof(FirstPersonCharacter), nameof(
            FirstPersonCharacter.UpdateRun), Type.EmptyTypes);
        var observe = AccessTools.DeclaredMethod(typeof(
            global::Sons.Input.InputSystem), nameof(global::Sons.Input.InputSystem.GetButtonDown),
            new[] { typeof(global::Sons.Input.InputSystem.Action) });
        if (update == null || update.IsStatic || update.ReturnType != typeof(void)
            || observe == null || !observe.IsStatic || observe.ReturnType != typeof(bool))
            throw new MissingMethodException(
                "Recognized native Run input methods are unavailable.");
        // A finalizer runs even when UpdateRun throws. This is why FinishRunInput can always
        // release the static _runObservation slot opened by the prefix.
        harmony.Patch(update,
            prefix: new HarmonyMethod(typeof(PlayerClientMovement),
                nameof(BeforeRunInput))
            { priority = Priority.Last },
            finalizer: new HarmonyMethod(typeof(PlayerClientMovement),
                nameof(FinishRunInput)));
        // This postfix sees every GetButtonDown call, not only those made inside UpdateRun.
        // ObserveRunButton ignores calls while no observation is open.
        harmony.Patch(observe, postfix: new HarmonyMethod(typeof(
            PlayerClientMovement), nameof(ObserveRunButton))
        { priority = Priority.Last });
    }

    /// <summary>
    /// Opens a per-call observation window for the client that owns this character. __state carries
    /// the client to the finalizer only when the window actually opened. A null state makes
    /// FinishRunInput return at once. Nothing is observed if another prefix skipped the original or
    /// a transition or native mode is active.
    /// </summary>
    private static void BeforeRunInput(FirstPersonCharacter __instance,
        bool __runOriginal, out PlayerClientMovement? __state)
    {
        __state = null;
        var client = For(__instance);
        if (!__runOriginal || client == null || client._transition != null
            || client._nativeMode != null) return;
        try
        {
            // A non-null _runObservation here means another UpdateRun is still being observed, so
            // the window cannot be owned exclusively.
            if (_runObservation != null || !client.Current(false))
            {
                client.Stop(
                    "Native Run input lost its exclusive retained actor boundary.");
                return;
            }

            // Reset per call, so only a Run press seen during this UpdateRun can set it.
            client._runButtonObserved = false;
            _runObservation = __state = client;
        }
        catch (Exception exception)
        {
            client.Stop("Run input observation failed (" + exception.GetType().Name
                + ").");
        }
    }

    /// <summary>
    /// __0 is the queried action. Only a true result, seen while a window is open, marks the Run
    /// press.
    /// </summary>
    private static void ObserveRunButton(global::Sons.Input.InputSystem.Action __0,
        bool __result, bool __runOriginal)
    {
        var client = _runObservation;
        if (client == null || !__runOriginal || !__result) return;
        try
        {
            if (__0 == global::Sons.Input.InputSystem.Actions.Run)
                client._runButtonObserved = true;
        }
        catch (Exception exception)
        {
            client.Stop("Run button observation failed (" + exception.GetType().Name
                + ").");
        }
    }

    /// <summary>
    /// Any mismatch stops the client: another client owning the slot, a skipped original, an
    /// exception or a changed binding. After that, at most one press per frame is recorded, and
    /// only if Run was pressed and the native character reports run input active and running
    /// allowed.
    /// </summary>
    private static void FinishRunInput(FirstPersonCharacter __instance,
        PlayerClientMovement? __state, bool __runOriginal, Exception? __exception)
    {
        if (__state == null) return;
        var client = __state;
        try
        {
            if (_runObservation != client || !__runOriginal || __exception != null
                || !client.Current(false))
            {
                client.Stop("The retained native Run update did not finish successfully.");
                return;
            }

            if (!client._runButtonObserved || !__instance._runInputActive
                || !__instance._canRun
                || client._runPressFrame == Time.frameCount) return;
            // Inside a sampled fixed step, the press belongs to that sample's sequence. Otherwise
            // it belongs to the next sequence to be allocated: with _sequence at 41, the press is
            // stamped 42. The uint.MaxValue guard keeps _sequence + 1 from wrapping to 0.
            var insideMatchingStep = client._insideFixed && client._sampled;
            if (!insideMatchingStep && client._sequence == uint.MaxValue)
            {
                client.Stop("Run input sequence exhausted.");
                return;
            }

            client._runPressSequence = insideMatchingStep ? client._sample.Sequence
                : client._sequence + 1;
            client._runPressFrame = Time.frameCount;
        }
        catch (Exception exception)
        {
            client.Stop("Run input completion failed (" + exception.GetType().Name + ").");
        }
        finally
        {
            // Releases the static slot on every path, including Stop and caught exceptions, but
            // only if this client still owns it.
            if (_runObservation == client) _runObservation = null;
        }
    }

    /// <summary>
    /// Cart modes are reconciled by seat geometry instead of by body correction.
    /// </summary>
    private static bool IsCartMode(NativeMode mode) => mode is
        NativeMode.GolfCartDriver or NativeMode.GolfCartPassenger;

    /// <summary>
    /// These modes route prediction completion and reconciliation to the climb handlers.
    /// </summary>
    private static bool IsClimbMode(NativeMode mode) => mode is
        NativeMode.RopeClimb or NativeMode.WallClimb or NativeMode.CraneClimb;

    internal static bool IsZiplineMode(NativeMode mode) => mode is
        NativeMode.ZiplineToAnchorA or NativeMode.ZiplineToAnchorB;

    /// <summary>
    /// Every false return leaves the default detail in place, except for exceptions, which report
    /// their type name. The key must be a glider key with SeatIndex -1 that CanBindNative accepts.
    /// </summary>
    public bool TryBeginHangGlider(NativeModeKey key, PlayerHangGliderAction action,
        out string detail)
    {
        detail = "A committed glider identity and the original live native guide are required.";
        try
        {
            if (!CanBindNative(key) || key.Mode != NativeMode.HangGlider || key.SeatIndex != -1)
                return false;
            // The glider must be gliding under this rig's root. Its rigidbody must be live,
            // non-kinematic and distinct from the player's body, and it must be the guide
            // transform itself. CompleteNativePhysics reads this body and the glider correction
            // writes to it.
            if (!Alive(action) || !action.enabled || !action._isGliding
                || !action.transform.IsChildOf(_rig.Root.transform)
                || !Alive(action._rigidbody) || Same(action._rigidbody, _rig.Body)
                || action._rigidbody.isKinematic || !Alive(action._guideTransform)
                || !Same(action._rigidbody.transform, action._guideTransform)
                || !Alive(action._hangGliderTransform)) return false;
            return BindNative(new NativeBinding(key, _rig, action), out detail);
        }
        catch (Exception exception)
        {
            detail = "Glider binding failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Binds a driver or passenger seat. The cart's Bolt entity must be attached and carry the
    /// key's anchor network id, and the rig root must be the local player's transform.
    /// </summary>
    public bool TryBeginGolfCartSeat(NativeModeKey key, PlayerGolfCartAction action,
        GolfCartController cart, out string detail)
    {
        detail = "A committed local cart seat, original action and native locator are required.";
        try
        {
            if (!CanBindNative(key) || key.SeatIndex < 0
                || key.Mode is not NativeMode.GolfCartDriver and not NativeMode.GolfCartPassenger)
                return false;
            if (!Alive(action) || !Alive(cart) || !Alive(cart.entity) || !cart.entity.isAttached
                || cart.entity.networkId.PackedValue != key.AnchorNetworkId
                || !action.transform.IsChildOf(_rig.Root.transform)
                || !Same(LocalPlayer.Transform, _rig.Root.transform)) return false;
            // Exactly one cast must succeed, and both the key mode and the seat index must agree
            // on driver versus passenger. For example, a GolfCartPassenger key whose SeatIndex
            // equals GetDriverSlotIndex() is rejected.
            var driver = action.TryCast<PlayerGolfCartDriverAction>() != null;
            var passenger = action.TryCast<PlayerGolfCartPassengerAction>() != null;
            if (driver == passenger || driver != (key.Mode == NativeMode.GolfCartDriver)
                || driver != (key.SeatIndex == cart.GetDriverSlotIndex())) return false;
            return BindNative(new NativeBinding(key, _rig, action, cart), out detail);
        }
        catch (Exception exception)
        {
            detail = "Seat binding failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Native binding is refused while cart migration is held or while the hooks are not all
    /// installed. It is also refused off the owning thread, after disposal, during a send, while a
    /// mode is already bound, inside or just after a fixed step, and without a strictly newer
    /// transition sequence and a nonzero anchor. The bridge must also report the key as the
    /// committed mode, and its current target must match the rig.
    /// </summary>
    private bool CanBindNative(NativeModeKey key) =>
        !CartMigrationHeld
        && _nativeModesInstalled && _activated && Thread.CurrentThread.ManagedThreadId == _thread
        && !_disposed && !_sendingNative && _nativeMode == null && !_insideFixed
        && !_awaitingPhysics && !Time.inFixedTimeStep && key.TransitionSequence > _modeSequence
        && key.AnchorNetworkId != 0 && _bridge.IsGameplayActive
        && _bridge.IsCommittedMovementMode(key)
        && _bridge.TryReadCurrentTarget(out var entity) && _rig.Matches(entity, true, true);

    /// <summary>
    /// The committed-mode check is repeated after ResetModeHistory because the reset can call Stop
    /// and drains pending bridge states. _modeSequence and _nativeMode are only set once both
    /// checks still pass.
    /// </summary>
    private bool BindNative(NativeBinding binding, out string detail)
    {
        detail = "The native action's exact identity, physics layout or seat changed.";
        if (!binding.Matches(_rig) || !_bridge.IsCommittedMovementMode(binding.Key)) return false;
        ResetModeHistory(binding.Key.TransitionSequence);
        if (_disposed || !_bridge.IsCommittedMovementMode(binding.Key)) return false;
        _modeSequence = binding.Key.TransitionSequence;
        _nativeMode = binding;
        detail = "Original native controls retained; committed-mode bridge transport and reconciliation bound.";
        return true;
    }

    /// <summary>
    /// Returns to ground prediction from a bound native mode, or from no mode when
    /// HasCommittedNativeExit accepts the sequence. The exit sequence must be newer than
    /// _modeSequence, and the bridge must already have committed ground at that sequence.
    /// </summary>
    public bool TryResumeGround(uint committedExitSequence, out string detail)
    {
        detail = "Commit the ordered exit and let the original action restore the ground rig first.";
        if (Thread.CurrentThread.ManagedThreadId != _thread || _disposed || CartMigrationHeld
            || (_nativeMode == null && !HasCommittedNativeExit(committedExitSequence))
            || _sendingNative || _insideFixed
            || _awaitingPhysics || Time.inFixedTimeStep || committedExitSequence <= _modeSequence
            || !_bridge.IsGameplayActive
            || !_bridge.IsCommittedMovementMode(NativeModeKey.Ground(committedExitSequence)))
            return false;
        try
        {
            // The target is read and matched before and after SupportedMode and
            // _groundModeAllowed. This confirms nothing changed while those checks ran. Matches is
            // called here with its last argument false, unlike the native binds.
            if (!_bridge.TryReadCurrentTarget(out var before)
                || !_rig.Matches(before, true, false) || !SupportedMode()
                || !_groundModeAllowed()
                || !_bridge.TryReadCurrentTarget(out var after) || !_rig.Matches(after, true, false)
                || !SupportedMode() || _disposed
                || !_bridge.IsCommittedMovementMode(NativeModeKey.Ground(committedExitSequence)))
                return false;
            // The history is reset before _nativeMode is cleared, so a refused reset leaves the
            // native binding as it was.
            ResetModeHistory(committedExitSequence);
            if (_disposed
                || !_bridge.IsCommittedMovementMode(NativeModeKey.Ground(committedExitSequence)))
                return false;
            _nativeMode = null;
            _modeSequence = committedExitSequence;
            detail = "Original ground prediction resumed with a fresh history and pre-exit ACK cutoff.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Ground resumption failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// On success the prediction epoch is cleared as well. On refusal the client is stopped and
    /// nothing else is reset.
    /// </summary>
    private void ResetModeHistory(uint transitionSequence)
    {
        // A mode transition is also a correction boundary: identical sequence numbers
        // in different control domains must never collide in the wide history.
        if (!_history.TryBeginMode(transitionSequence))
        {
            Stop("A pending correction or retired history prevents the movement transition.");
            return;
        }
        ClearPredictionEpoch();
    }

    /// <summary>
    /// Starts a fresh prediction epoch. _groundInputFloor takes the current _sequence, so later
    /// states acknowledging inputs up to it are ignored. With _sequence at 100, a state for input
    /// 100 is dropped and a state for 101 is considered.
    /// </summary>
    private void ClearPredictionEpoch()
    {
        if (!_history.TryClearPredictions())
        {
            Stop("A pending correction or retired history prevents resetting predictions.");
            return;
        }
        _groundInputFloor = _sequence;
        _sample = _unsent = default;
        _nativeSample = _nativeUnsent = default;
        _nativeState = default;
        Array.Clear(_nativePredictions);
        _nativeHead = _nativeCount = 0;
        _lastNativeState = _lastNativeAck = 0;
        _jumpPending = _jumpLatched = false;
        // NaN lets the first glider step of the new epoch accept any finite fixed time.
        _fixedTime = double.NaN;
        // Drains any ground and native states still waiting in the bridge, since they belong to
        // the previous epoch.
        _bridge.TryTakeState(out _);
        _bridge.TryTakeNativeState(out _);
    }

    /// <summary>
    /// Pulls at most one native state from the bridge. A state that fails validation stops the
    /// client with the reason given.
    /// </summary>
    private void ReceiveNativeState()
    {
        if (_disposed || _transition != null || !_bridge.IsGameplayActive
            || !_bridge.TryTakeNativeState(out var state)) return;
        if (!TryQueueNativeState(state, out var detail)) Stop(detail);
    }

    /// <summary>
    /// A state whose key matches the bound mode is accepted in one of two ways. If it acknowledges
    /// an input at or below the epoch floor, it returns true without being queued. Otherwise it
    /// needs this plan's id and generation, this network id, zero flags and a protocol-encodable
    /// form. It also needs a newer state sequence and a newer acknowledged input than the last
    /// applied ones. If a state is already queued, the new one must also be newer and acknowledge
    /// no older input, and it replaces the queued one.
    /// </summary>
    private bool TryQueueNativeState(NativeState state, out string detail)
    {
        detail = "State must acknowledge an actually sent input of this exact committed native mode.";
        if (Thread.CurrentThread.ManagedThreadId != _thread || _disposed || _sendingNative
            || !_bridge.IsGameplayActive || _nativeMode == null || state.Key != _nativeMode.Key
            || !_bridge.IsCommittedMovementMode(state.Key)) return false;
        // The packet buffer is only used to prove the state encodes. Its bytes are discarded.
        Span<byte> packet = stackalloc byte[PlayerBridgeProtocol.NativeStateLength];
        var motion = state.Motion;
        if (motion.InputSequence <= _groundInputFloor) return true;
        if (motion.MigrationId != _bridge.Plan.Id || motion.Generation != _bridge.Plan.Generation
            || motion.NetworkId != _bridge.NetworkId || motion.Flags != 0
            || !PlayerBridgeProtocol.TryWriteNativeState(state, packet, out _)
            || motion.Sequence <= _lastNativeState || motion.InputSequence <= _lastNativeAck
            || (_nativeState.Motion.Sequence != 0 && (motion.Sequence <= _nativeState.Motion.Sequence
                || motion.InputSequence < _nativeState.Motion.InputSequence))) return false;
        // The acknowledged input must still be in the prediction ring and already sent. For carts
        // it must also have been captured with the seat settled.
        var index = FindNativePrediction(motion.InputSequence);
        if (index < 0 || !_nativePredictions[index].Sent
            || (IsCartMode(state.Key.Mode) && !_nativePredictions[index].SeatSettled)) return false;
        _nativeState = state;
        detail = "Correlated native state queued for its original pose boundary.";
        return true;
    }

    /// <summary>
    /// All three native methods are checked before any patch is applied, then the glider, driver
    /// and passenger hooks are installed along with the transition, climb and zipline hooks. The
    /// flag is set last, so CanBindNative refuses binds until every installer has run.
    /// </summary>
    private static void InstallNativeModes(Harmony harmony)
    {
        var glider = AccessTools.DeclaredMethod(typeof(PlayerHangGliderAction),
            nameof(PlayerHangGliderAction.FixedUpdate), Type.EmptyTypes);
        var driver = AccessTools.DeclaredMethod(typeof(PlayerGolfCartDriverAction),
            nameof(PlayerGolfCartDriverAction.LateUpdate), Type.EmptyTypes);
        var passenger = AccessTools.DeclaredMethod(typeof(PlayerGolfCartPassengerAction),
            nameof(PlayerGolfCartPassengerAction.LastUpdate), Type.EmptyTypes);
        foreach (var method in new[] { glider, driver, passenger })
            if (method == null || method.IsStatic || method.ReturnType != typeof(void))
                throw new MissingMethodException("Recognized native movement boundaries are unavailable.");
        harmony.Patch(glider,
            prefix: new HarmonyMethod(typeof(PlayerClientMovement), nameof(BeforeGliderFixed))
                { priority = Priority.Last },
            postfix: new HarmonyMethod(typeof(PlayerClientMovement), nameof(AfterGliderFixed))
                { priority = Priority.Last });
        harmony.Patch(driver, postfix: new HarmonyMethod(typeof(PlayerClientMovement),
            nameof(AfterDriverSeat)) { priority = Priority.Last });
        harmony.Patch(passenger, postfix: new HarmonyMethod(typeof(PlayerClientMovement),
            nameof(AfterPassengerSeat)) { priority = Priority.Last });
        InstallNativeActionTransitions(harmony);
        InstallNativeClimb(harmony);
        InstallZiplineActions(harmony);
        _nativeModesInstalled = true;
    }

    /// <summary>
    /// Returns the active client only when the hook runs on _hookThread and the action is exactly
    /// the bound native action. Hooks for other actions, or during migration or transitions, do
    /// nothing.
    /// </summary>
    private static PlayerClientMovement? ForNative(Behaviour action)
    {
        var client = _active;
        return client == null || client._disposed || client.CartMigrationHeld
            || Thread.CurrentThread.ManagedThreadId != _hookThread || client._transition != null
            || client._nativeMode == null
            || !Same(client._nativeMode.Action, action) ? null : client;
    }

    /// <summary>
    /// Checks the step's ordering first. The call must be inside a fixed step that has not already
    /// been opened or left awaiting physics. The fixed time must be finite and strictly later than
    /// the last captured step, and fixedDeltaTime must be within 0.001 to 0.1.
    /// </summary>
    private static void BeforeGliderFixed(PlayerHangGliderAction __instance, bool __runOriginal)
    {
        var client = ForNative(__instance);
        if (client == null) return;
        try
        {
            var time = Time.fixedTimeAsDouble;
            var dt = Time.fixedDeltaTime;
            if (!__runOriginal || !client.Current(true) || !Time.inFixedTimeStep || client._insideFixed
                || client._awaitingPhysics || !double.IsFinite(time)
                || (!double.IsNaN(client._fixedTime) && time <= client._fixedTime)
                || !Range(dt, 0.001f, 0.1f))
            {
                client.Stop("Native glider fixed-step ordering or binding changed.");
                return;
            }
            var controls = __instance._currentInput;
            // The glider's input vector must be finite with equal y and z. Only x and y are then
            // captured as the two control axes.
            if (!Finite(controls) || controls.y != controls.z)
            {
                client.Stop("Native glider controls no longer fit their two-axis contract.");
                return;
            }
            client._fixedTime = time;
            client._fixedDeltaTime = dt;
            client._nativeSample = client.CaptureNativeInput(
                new Vector2(controls.x, controls.y), false, false, false, dt);
            // Marks the step open, so AfterGliderFixed can confirm that the same step completed.
            client._insideFixed = true;
        }
        catch (Exception exception)
        {
            client.Stop("Native glider capture failed (" + exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Confirms the original ran in the same fixed step with an unchanged delta time. It then hands
    /// the step from _insideFixed to _awaitingPhysics, so the resulting pose is recorded only after
    /// the physics step by CompleteNativePhysics.
    /// </summary>
    private static void AfterGliderFixed(PlayerHangGliderAction __instance, bool __runOriginal)
    {
        var client = ForNative(__instance);
        if (client == null) return;
        try
        {
            if (!__runOriginal || !client._insideFixed || !client.Current(false)
                || Time.fixedTimeAsDouble != client._fixedTime
                || Time.fixedDeltaTime != client._fixedDeltaTime)
            {
                client.Stop("Native glider did not complete its captured physics step.");
                return;
            }
            client._insideFixed = false;
            client._awaitingPhysics = true;
        }
        catch (Exception exception)
        {
            client.Stop("Native glider completion failed (" + exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Climb modes complete through their own handler. For the glider, only a step awaiting physics
    /// is recorded, and only if the fixed time and delta still match the captured input. The sample
    /// captured before the step is paired with the body state after it, then a queued state is
    /// reconciled.
    /// </summary>
    private void CompleteNativePhysics()
    {
        if (!Current(true))
        {
            Stop("Native movement binding changed after physics.");
            return;
        }
        if (_nativeMode!.Climb != null)
        {
            CompleteClimbPhysics();
            return;
        }
        if (_nativeMode.Key.Mode != NativeMode.HangGlider || !_awaitingPhysics) return;
        if (_insideFixed || Time.fixedTimeAsDouble != _fixedTime
            || Time.fixedDeltaTime != _fixedDeltaTime)
        {
            Stop("The glider prediction no longer belongs to its captured input.");
            return;
        }
        _awaitingPhysics = false;
        var body = _nativeMode.MotionBody;
        RecordNativePrediction(_nativeSample, body.position, body.rotation, body.velocity);
        if (!_disposed) ReconcileNativeState();
    }

    private static void AfterDriverSeat(PlayerGolfCartDriverAction __instance, bool __runOriginal) =>
        AfterNativeSeat(__instance, __runOriginal);

    private static void AfterPassengerSeat(PlayerGolfCartPassengerAction __instance, bool __runOriginal) =>
        AfterNativeSeat(__instance, __runOriginal);

    /// <summary>
    /// Driver and passenger seats share this path. The first call in a frame consumes that frame
    /// even when inputs are not yet set up, so later calls in the same frame return early.
    /// </summary>
    private static void AfterNativeSeat(PlayerGolfCartAction action, bool ranOriginal)
    {
        var client = ForNative(action);
        if (client == null) return;
        try
        {
            if (!ranOriginal || !client.Current(true))
            {
                client.Stop("The original seat writer or exact cart binding changed.");
                return;
            }
            if (client._nativeMode!.LastSeatFrame == Time.frameCount) return;
            client._nativeMode.LastSeatFrame = Time.frameCount;
            if (!action._hasSetupInputs) return;
            var state = action._state;
            // dt is 0 because seats are captured per frame rather than per fixed step. The seat
            // counts as settled only when SeatLerp is exactly 1.
            var input = client.CaptureNativeInput(state.MovementInput, state.BoostInput,
                state.HandBrakeInput, client._nativeMode.SeatLerp == 1f, 0);
            var cart = client._nativeMode.Cart.transform;
            var player = client._rig.Root.transform;
            // The pose is stored relative to the cart: position in cart-local space and rotation
            // as cart-inverse times player. Velocity is zero, which is what reconciliation expects
            // of a seat.
            client.RecordNativePrediction(input, cart.InverseTransformPoint(player.position),
                Quaternion.Inverse(cart.rotation) * player.rotation, Vector3.zero);
            if (!client._disposed) client.ReconcileNativeState();
        }
        catch (Exception exception)
        {
            client.Stop("Native seat capture failed (" + exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Throws rather than clamping, so callers' catch blocks stop the client. Each call consumes
    /// one _sequence value. Yaw is atan2(x, z) of the camera forward vector and pitch is the
    /// negated elevation: forward (1, 0, 0) gives yaw 90. Forward (0, 0.5, 0.866) gives pitch about
    /// -30.
    /// </summary>
    private NativeInput CaptureNativeInput(Vector2 controls, bool boost, bool brake,
        bool seatSettled, float dt)
    {
        var forward = _rig.CameraTransform.forward;
        if (!Range(controls.x, -1, 1) || !Range(controls.y, -1, 1) || !Finite(forward)
            || !Range(dt, 0, .1f) || _sequence == uint.MaxValue)
            throw new InvalidOperationException("Native input cannot be represented without loss.");
        var yaw = MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        var pitch = -MathF.Atan2(forward.y, MathF.Sqrt(forward.x * forward.x
            + forward.z * forward.z)) * Mathf.Rad2Deg;
        var input = new PlayerMotionInput(_bridge.Plan.Id, _bridge.Plan.Generation,
            _bridge.NetworkId, ++_sequence, controls, pitch, yaw, PlayerMoveButtons.None, dt)
        {
            JumpSequence = 0,
            MovementTransitionSequence = _nativeMode!.Key.TransitionSequence
        };
        return new NativeInput(_nativeMode.Key, input, boost, brake, seatSettled);
    }

    /// <summary>
    /// Glider and climb predictions are also recorded in _history for later correction, while cart
    /// predictions live only in the ring. When the ring is full, the oldest slot is overwritten and
    /// the head advances. With length 4, head 1 and count 4, the slot is (1+4)%4 = 1 and the head
    /// moves to 2.
    /// </summary>
    private void RecordNativePrediction(NativeInput input, Vector3 position,
        Quaternion rotation, Vector3 velocity)
    {
        if (!Finite(position) || !Finite(velocity) || !UnitRotation(rotation)
            || ((_nativeMode!.Key.Mode == NativeMode.HangGlider
                || IsClimbMode(_nativeMode.Key.Mode))
                && !_history.TryRecordPrediction(input.Input.Sequence, position,
                    velocity)))
        {
            Stop("The native prediction boundary could not be retained.");
            return;
        }
        var slot = (_nativeHead + _nativeCount) % _nativePredictions.Length;
        if (_nativeCount == _nativePredictions.Length)
        {
            slot = _nativeHead;
            _nativeHead = (_nativeHead + 1) % _nativePredictions.Length;
        }
        else _nativeCount++;
        _nativePredictions[slot] = new NativePrediction(input.Input.Sequence, position,
            rotation, input.SeatSettled, false);
        // Flushing first gives an input held back by a full send window one more try before it is
        // replaced by the new one.
        FlushNativeInput();
        if (_disposed) return;
        _nativeUnsent = input;
        FlushNativeInput();
    }

    /// <summary>
    /// Holds at most one unsent input, and drops it once its prediction has left the ring.
    /// _sendingNative blocks re-entry and also makes binding and state queueing refuse during the
    /// send. Afterwards, the binding must be the same object before the result is used.
    /// </summary>
    private void FlushNativeInput()
    {
        if (_disposed || _transition != null || !_bridge.IsGameplayActive
            || _nativeUnsent.Input.Sequence == 0 || _sendingNative) return;
        var key = _nativeMode!;
        var input = _nativeUnsent;
        if (FindNativePrediction(input.Input.Sequence) < 0)
        {
            _nativeUnsent = default;
            return;
        }
        _sendingNative = true;
        DatagramSendResult result;
        try { result = _bridge.SendNativeInput(input); }
        finally { _sendingNative = false; }
        if (_disposed) return;
        if (!ReferenceEquals(_nativeMode, key) || !Current(false))
        {
            Stop("Native mode changed during input publication.");
            return;
        }
        // A zero result marks the prediction as sent, which makes it eligible for acknowledgement.
        // WindowFull keeps the input for a later flush, and any other result stops the client
        // without resending.
        if (result == 0)
        {
            var sentSlot = FindNativePrediction(input.Input.Sequence);
            if (sentSlot < 0)
            {
                Stop("Sent native input outlived its bounded prediction history.");
                return;
            }
            _nativePredictions[sentSlot] = _nativePredictions[sentSlot] with { Sent = true };
            _nativeUnsent = default;
        }
        else if (result != DatagramSendResult.WindowFull)
            Stop("Native intent publication failed (" + result + "); it will not be replayed.");
    }

    /// <summary>
    /// Scans live ring entries from oldest to newest and returns the slot index, or -1 when absent.
    /// </summary>
    private int FindNativePrediction(uint sequence)
    {
        for (var i = 0; i < _nativeCount; i++)
        {
            var slot = (_nativeHead + i) % _nativePredictions.Length;
            if (_nativePredictions[slot].Sequence == sequence) return slot;
        }
        return -1;
    }

    /// <summary>
    /// The squared norm must be within 0.001 of 1. (0, 0, 0, 1) passes, while (0, 0, 0, 1.001)
    /// gives about 0.002 and fails.
    /// </summary>
    private static bool UnitRotation(Quaternion value) => float.IsFinite(value.x)
        && float.IsFinite(value.y) && float.IsFinite(value.z) && float.IsFinite(value.w)
        && MathF.Abs(value.x * value.x + value.y * value.y + value.z * value.z
            + value.w * value.w - 1) <= 0.001f;

    /// <summary>
    /// Accepts only an attached entity that this client owns, whose network id matches the
    /// bindings, that is the local player's entity, and whose root is the local player object. The
    /// candidate is returned only after its objects pass topology validation.
    /// </summary>
    public static bool TryCaptureRig(PlayerRigBindings bindings, out RetainedRig? rig, out string detail)
    {
        rig = null;
        detail = "Capture the attached local player's exact rig on the player-role game thread.";
        if (!PlayerRoles.IsAvailable || bindings == null) return false;
        try
        {
            var entity = bindings.OriginalEntity;
            if (!Alive(entity) || !entity.isAttached || !entity.isOwner
                || entity.networkId.PackedValue != bindings.OriginalNetworkId
                || !Same(entity, LocalPlayer.Entity) || !Same(bindings.Root, LocalPlayer.GameObject)
                || !Same(entity.gameObject, bindings.Root)) return false;
            var candidate = new RetainedRig(bindings);
            if (!candidate.MatchesObjects(validateTopology: true, nativeMode: false)) return false;
            rig = candidate;
            detail = "Exact local controller, body, controls, cameras and collider lifetimes captured without mutation.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Retained rig capture rejected (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Live checks only the managed wrapper and native pointer. Alive adds Unity's object truth
    /// test, and Same compares native pointers, treating two nulls as equal.
    /// </summary>
    private static bool Live(Il2CppObjectBase? value) => value != null && !value.WasCollected
        && value.Pointer != IntPtr.Zero;

    private static bool Alive(UnityEngine.Object? value) => Live(value) && value;

    private static bool Same(Il2CppObjectBase? left, Il2CppObjectBase? right) =>
        left != null ? Live(left) && Live(right) && left.Pointer == right.Pointer : right == null;

    /// <summary>
    /// Each component must be within 0.0001 of 1.
    /// </summary>
    private static bool UnitScale(Vector3 v) => Math.Abs(v.x - 1) < .0001f
        && Math.Abs(v.y - 1) < .0001f && Math.Abs(v.z - 1) < .0001f;

    /// <summary>
    /// The queued state is cleared before it is checked, so it is applied at most once. Its
    /// acknowledged input must still be a sent prediction, and its orientation must match that
    /// prediction's.
    /// </summary>
    private void ReconcileNativeState()
    {
        if (CartMigrationHeld || _transition != null) return;
        ReceiveNativeState();
        if (_disposed) return;
        var state = _nativeState;
        if (state.Motion.Sequence == 0) return;
        _nativeState = default;
        var key = _nativeMode;
        var inputIndex = FindNativePrediction(state.Motion.InputSequence);
        if (key == null || state.Key != key.Key || !Current(true) || inputIndex < 0
            || !_nativePredictions[inputIndex].Sent)
        {
            Stop("Native acknowledgement outlived its exact action/prediction boundary.");
            return;
        }
        var prediction = _nativePredictions[inputIndex];
        if (!SameOrientation(state.Motion.Rotation, prediction.Rotation))
        {
            Stop("Native authoritative orientation requires action-state resynchronization.");
            return;
        }
        if (IsCartMode(key.Key.Mode))
        {
            // A cart state must come from a settled seat with SeatLerp 1 and exactly zero
            // velocity, and lie within 0.001 units of the prediction, the square root of the
            // 0.000001 squared bound.
            if (!prediction.SeatSettled || key.SeatLerp != 1
                || !Exact(state.Motion.Velocity, Vector3.zero)
                || (state.Motion.Position - prediction.Position).sqrMagnitude > .000001f)
            {
                Stop("Authoritative seat geometry differs from the bound native seat.");
                return;
            }
            RetireNativePredictions(state.Motion);
            return;
        }
        if (key.Climb != null)
        {
            ReconcileClimbState(key, state.Motion);
            return;
        }
        if (key.Key.Mode != NativeMode.HangGlider)
        {
            Stop("Native acknowledgement has no supported correction owner.");
            return;
        }
        // The history prepares an offset within the position and velocity limits. The glider body
        // is changed only through this prepared correction.
        var outcome = _history.TryPrepareCorrection(state.Motion, _limits.Position,
            _limits.Velocity, out var correction);
        // Stale states are skipped silently; any other outcome except Prepared stops.
        if (outcome == PlayerCorrectionStatus.StaleState) return;
        if (outcome != PlayerCorrectionStatus.Prepared)
        {
            Stop("Native glider state requires resynchronization (" + outcome + ").");
            return;
        }
        // Records whether the body was written, which decides the stop message if an exception
        // follows.
        var wrote = false;
        try
        {
            var body = key.MotionBody;
            var oldPosition = body.position;
            var oldVelocity = body.velocity;
            var oldRotation = body.rotation;
            var newPosition = oldPosition + correction.PositionOffset;
            var newVelocity = oldVelocity + correction.VelocityOffset;
            // The shifted pose must be finite, the guide's collision shape must qualify, and the
            // path along the offset must be clear.
            if (!Finite(newPosition) || !Finite(newVelocity)
                || !NativeGuideShapeMatches(key) || !GliderCorrectionClear(key, oldPosition,
                    correction.PositionOffset))
            {
                Stop("Glider correction has no qualified native collision shape or clear path.");
                return;
            }
            // The body is re-read after preflight so the offset is applied to the same pose it was
            // prepared for.
            if (!Current(false) || !Exact(body.position, oldPosition)
                || !Exact(body.velocity, oldVelocity) || !Exact(body.rotation, oldRotation))
            {
                Stop("Native guide changed during correction preflight.");
                return;
            }
            // Only non-zero offsets are written, and the binding is rechecked after each write.
            if (!Exact(correction.PositionOffset, Vector3.zero))
            {
                wrote = true;
                body.position = newPosition;
                if (!Current(false))
                {
                    Stop("Native guide retired during position correction.");
                    return;
                }
            }
            if (!Exact(correction.VelocityOffset, Vector3.zero))
            {
                wrote = true;
                body.velocity = newVelocity;
                if (!Current(false))
                {
                    Stop("Native guide retired during velocity correction.");
                    return;
                }
            }
            // Every written value is read back exactly before the correction is committed to the
            // history and the acknowledged predictions are retired.
            if (!Current(true) || !Exact(body.position, newPosition)
                || !Exact(body.velocity, newVelocity) || !Exact(body.rotation, oldRotation)
                || !_history.TryCommitCorrection(correction))
            {
                Stop("Native guide correction readback is unconfirmed; history was retired.");
                return;
            }
            RetireNativePredictions(state.Motion);
        }
        catch (Exception exception)
        {
            Stop((wrote ? "Native guide correction is unconfirmed"
                : "Native guide correction preflight failed") + " ("
                + exception.GetType().Name + "); no retry or rollback was attempted.");
        }
    }
}
