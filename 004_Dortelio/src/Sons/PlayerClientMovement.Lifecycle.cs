/*
 * Client-side prediction of the local player's first-person movement on a retained rig. A static
 * two-step lifecycle runs TryPrepare and then TryActivate, and allows one prepared and one active
 * instance through _prepared and _active. Hook methods with Harmony-style parameters (__instance,
 * __runOriginal, __state) bracket each native fixed step. BeforeFixed opens the step,
 * AfterTargetVelocity captures one input sample, AfterFixed closes it, and the ObservePhysics
 * coroutine reads the physics result, records it as a prediction, sends the sample and reconciles
 * against authority. The flags _insideFixed, _sampled and _awaitingPhysics enforce that order, and
 * any deviation calls Stop, which disposes the instance. A source input hold, coordinated with the
 * water endpoint and lifecycle, must be armed and acknowledged before a water-bound instance may
 * activate.
 */
namespace Dortelio.Sons
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using HarmonyLib;
    using Dortelio.Loader;
    using RedLoader;
    using RedLoader.Utils;
    using global::Sons.Ai.Vail;
    using global::Sons.Gameplay;
    using global::Sons.Gameplay.GameSetup;
    using global::Sons.Input;
    using global::Sons.StatSystem;
    using global::Sons.Weapon;
    using TheForest.Utils;
    using UnityEngine;

    public sealed partial class PlayerClientMovement : IDisposable
    {
        /// <summary>
        /// Creates an inactive instance from a bridge and retained rig, registers it as the single
        /// prepared instance and marks the rig consumed. It neither starts presentation nor
        /// observes physics. Returns false without side effects when any precondition fails, for
        /// example when limits.Position is 0, because the allowed range starts at 0.001.
        /// </summary>
        public static bool TryPrepare(
            PlayerBridge bridge,
            PlayerClientMovement.RetainedRig rig,
            PlayerClientCorrectionLimits limits,
            Func<bool> groundModeAllowed,
            out PlayerClientMovement movement,
            out string detail)
        {
            movement = null;
            // Default detail, returned by every early refusal below.
            detail = "An installed client sampler, prepared bridge and repaired retained rig are required.";
            // Runs only on the hook thread, on a client bridge, with no other prepared or active
            // instance. Limit ranges are Position 0.001–1, Velocity 0–10 and Clearance 0.001–0.1,
            // and NaN or infinity fails through Range.
            if (!_installed || _starting || Environment.CurrentManagedThreadId != _hookThread ||
                !PlayerRoles.IsAvailable || _active != null || _prepared != null || bridge == null ||
                bridge.IsServer || bridge.IsDisposed || rig == null || rig.Consumed ||
                groundModeAllowed == null || !Range(limits.Position, 0.001f, 1f) ||
                !Range(limits.Velocity, 0f, 10f) || !Range(limits.Clearance, 0.001f, 0.1f)) return false;
            // Blocks re-entrant TryPrepare calls made by anything the constructor or the checks
            // invoke; the finally clears it on every exit.
            _starting = true;
            PlayerClientMovement made = null;
            try
            {
                // Refuses inside a fixed step, where a hook could already be mid-capture, and
                // requires that the rig still belongs to the plan's old network id and matches the
                // current target.
                if (Time.inFixedTimeStep || !bridge.TryReadCurrentTarget(out var entity) ||
                    rig.OriginalNetworkId != bridge.Plan.OldNetworkId ||
                    !rig.Matches(entity, true, true)) return false;
                made = new PlayerClientMovement(bridge, rig, limits, groundModeAllowed);
                // Lets bridge retirement stop this instance; Dispose removes the handler.
                bridge.Retired += made.OnBridgeRetired;
                // A consumed rig fails the check above, so one rig backs at most one instance.
                rig.Consumed = true;
                _prepared = made;
                movement = made;
                detail = "Retained rig prepared without starting movement or presentation writers.";
                return true;
            }
            catch (Exception ex)
            {
                // If the constructor succeeded, Stop disposes the half-made instance, which also
                // clears _prepared if it had been set.
                made?.Stop("Retained movement preparation failed (" + ex.Message + ").");
                // Stop keeps the first recorded reason because StopReason is assigned with ??=.
                detail = made?.StopReason ?? "Retained rig validation failed.";
                return false;
            }
            finally { _starting = false; }
        }

        /// <summary>
        /// Promotes this prepared instance to the active one once gameplay is admitted. A second
        /// call on an already active instance reports whether its lifetime is still current. On any
        /// failure after promotion the instance is stopped, so a failed activation cannot leave
        /// _active set.
        /// </summary>
        public bool TryActivate(out string detail)
        {
            detail = "Complete gameplay admission and restore the original native prediction rig before activation.";
            if (Environment.CurrentManagedThreadId != _thread || _disposed || _starting || LifeMovementBlocked ||
                Time.inFixedTimeStep || !_bridge.IsGameplayActive)
                return false;
            // With water bound, the source hold must already be acknowledged and pumped to Ready;
            // without water this passes at once.
            if (!WaterReadyForActivation(out var waterDetail))
            {
                detail = waterDetail;
                return false;
            }
            if (_activated)
            {
                bool current = Current();
                detail = current
                    ? "Retained movement is already active."
                    : "The active retained movement lifetime changed.";
                return current;
            }
            // Only the instance that TryPrepare registered may activate, and only while nothing
            // else is active.
            if (!ReferenceEquals(_prepared, this) || _active != null) return false;
            _starting = true;
            try
            {
                // Requires committed ground mode with sequence 0. The target is read and matched
                // twice, around the external _groundModeAllowed callback, so a change made by that
                // callback is caught.
                if (!_bridge.IsCommittedMovementMode(NativeModeKey.Ground(0)) ||
                    !_bridge.TryReadCurrentTarget(out var first) ||
                    !_rig.Matches(first, true, false) || !SupportedMode() || !_groundModeAllowed() ||
                    !_bridge.TryReadCurrentTarget(out var second) ||
                    !_rig.Matches(second, true, false) || !SupportedMode() || _disposed)
                    return false;
                // The instance is registered as active before presentation and the coroutine
                // start, so a Stop from either of them clears _active through Dispose.
                _activated = true;
                _prepared = null;
                _active = this;
                _presentation = new ReplicaPresentation(this, second);
                _presentation.Start();
                if (!Dortelio.Loader.Coroutines.TryStartObserved(ObservePhysics(), OnCoroutineCompleted, out var routine, out detail))
                {
                    Stop(detail);
                    detail = StopReason;
                    return false;
                }
                _coroutine = routine;
                // If disposal happened while TryStartObserved ran, Dispose found no stored
                // coroutine to stop, so the returned routine is stopped here instead.
                if (_disposed && routine != null)
                {
                    _coroutine = null;
                    Dortelio.Loader.Coroutines.StopOwned(routine);
                }
                // A null routine or a lifetime that ended during start-up leaves no post-physics
                // observer, and without one the predictions can't be recorded.
                if (routine == null || _disposed || !Current())
                {
                    Stop("Post-physics observation did not start.");
                    detail = StopReason;
                    return false;
                }
                detail = "Original FPC sampling and reconciliation active; original controls and camera retained.";
                return true;
            }
            catch (Exception ex)
            {
                Stop("Retained movement activation failed (" + ex.Message + ").");
                detail = StopReason;
                return false;
            }
            finally { _starting = false; }
        }

        /// <summary>
        /// Prepares and activates in one call. When activation fails, the candidate is disposed so
        /// that _prepared is cleared and a later attempt can prepare again.
        /// </summary>
        public static bool TryStart(
            PlayerBridge bridge,
            PlayerClientMovement.RetainedRig rig,
            PlayerClientCorrectionLimits limits,
            Func<bool> groundModeAllowed,
            out PlayerClientMovement movement,
            out string detail)
        {
            movement = null;
            detail = "An active gameplay bridge is required.";
            if (bridge == null || !bridge.IsGameplayActive || !TryPrepare(
                    bridge,
                    rig,
                    limits,
                    groundModeAllowed,
                    out var candidate,
                    out detail)) return false;
            if (!candidate.TryActivate(out detail))
            {
                candidate.Dispose();
                return false;
            }
            movement = candidate;
            return true;
        }

        /// <summary>
        /// Per-frame pump for the active instance on the hook thread. Holds take priority over
        /// normal work, in this order: source hold, life hold, cart migration. Then lifetime and
        /// physics ordering are validated, native transitions advance, presentation refreshes and
        /// pending input is flushed.
        /// </summary>
        internal static void Tick()
        {
            var movement = _active;
            if (movement == null || Environment.CurrentManagedThreadId != _hookThread) return;
            try
            {
                // While a source hold exists it is pumped every tick; a Rejected result ends the
                // instance. While the hold still owns movement, only presentation is refreshed,
                // and only if the hold's identity is current.
                if (movement._sourceHold != null)
                {
                    if (movement.PumpSourceInputHold(out var sourceReason) ==
                        BoltMigrationAdmission.Rejected)
                    {
                        movement.Stop(sourceReason);
                        return;
                    }
                    if (movement.SourceMovementHeld)
                    {
                        if (movement.SourceHoldCurrent(false)) movement._presentation.Refresh();
                        return;
                    }
                }
                if (movement.HoldLifeMovement())
                {
                    if (!movement._disposed) movement._presentation.Refresh();
                    return;
                }
                if (movement.CartMigrationHeld) return;
                if (!movement.Current())
                {
                    movement.Stop("Retained player lifetime ended.");
                    return;
                }
                // By tick time a fixed step should be closed and its physics result consumed by
                // the coroutine. Either flag still set means the WaitForFixedUpdate observation
                // was missed, so the captured sample can no longer be paired with a result.
                if (movement._insideFixed || movement._awaitingPhysics)
                {
                    movement.Stop("Post-physics observation was missed; prediction ordering is unknown.");
                    return;
                }
                movement.PumpNativeTransition();
                if (movement._disposed) return;
                movement._presentation.Refresh();
                // No input is published while a native transition is in progress.
                if (movement._transition != null) return;
                // Native modes have their own state and input path. Ground mode instead retries a
                // sample that FlushInput left pending after a full send window.
                if (movement._nativeMode != null)
                {
                    movement.ReceiveNativeState();
                    if (!movement._disposed) movement.FlushNativeInput();
                }
                else movement.FlushInput();
            }
            catch (Exception ex)
            {
                movement.Stop("Retained movement tick failed (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Prefix on the native fixed step for ground or swim movement. It validates step ordering,
        /// stores the step's fixed time and delta, and records the body position at the start of
        /// the step so CompletePhysics can derive velocity from it.
        /// </summary>
        static void BeforeFixed(FirstPersonCharacter __instance, bool __runOriginal)
        {
            var movement = For(__instance);
            if (movement == null || movement._transition != null || movement._nativeMode != null) return;
            try
            {
                // When __runOriginal is false, another prefix has skipped the native step, so
                // nothing captured here would match real movement.
                if (!__runOriginal || !movement.Current(true) || !movement.CheckMode())
                {
                    movement.Stop("The native FPC or supported ground mode was suspended.");
                    return;
                }
                double fixedTime = Time.fixedTimeAsDouble;
                float delta = Time.fixedDeltaTime;
                // Fixed time must strictly increase over the last step, where a NaN _fixedTime
                // counts as no earlier step. The delta must lie within 0.001–0.1; for example,
                // 0.02 passes and 0.2 stops the instance.
                if (!Time.inFixedTimeStep || movement._insideFixed || movement._awaitingPhysics ||
                    !double.IsFinite(fixedTime) || (!double.IsNaN(movement._fixedTime) && fixedTime <= movement._fixedTime) ||
                    !Range(delta, 0.001f, 0.1f))
                {
                    movement.Stop("Native fixed-step ordering changed.");
                    return;
                }
                movement._fixedTime = fixedTime;
                movement._fixedDeltaTime = delta;
                movement._stepPosition = movement._rig.Body.position;
                if (!Finite(movement._stepPosition))
                {
                    movement.Stop("The native body position is not finite.");
                    return;
                }
                // Opens the step and clears _sampled so that AfterTargetVelocity must run exactly
                // once before AfterFixed accepts the step.
                movement._insideFixed = true;
                movement._sampled = false;
            }
            catch (Exception ex)
            {
                movement.Stop("FPC pre-step validation failed (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Postfix that turns the native input of the open step into one PlayerMotionInput. It
        /// checks that the call lies in the same fixed step as BeforeFixed and happens only once,
        /// and that the input is planar with x and z in −1..1 and the character exactly upright.
        /// </summary>
        static void AfterTargetVelocity(FirstPersonCharacter __instance, bool __runOriginal)
        {
            var movement = For(__instance);
            if (movement == null || movement._transition != null || movement._nativeMode != null ||
                !movement._insideFixed) return;
            try
            {
                // A sequence at uint.MaxValue would wrap to 0, and FlushInput treats a sequence of
                // 0 as nothing to send.
                if (!__runOriginal || movement._sampled || !movement.Current() || movement._sequence == uint.MaxValue ||
                    Time.fixedTimeAsDouble != movement._fixedTime ||
                    Time.fixedDeltaTime != movement._fixedDeltaTime)
                {
                    movement.Stop("Native input sampling did not have one unmodified boundary.");
                    return;
                }
                Vector3 velocity = __instance.inputVelocity;
                Vector3 direction = __instance.transform.forward;
                if (!Finite(velocity) || velocity.y != 0f || !Range(velocity.x, -1f, 1f) ||
                    !Range(velocity.z, -1f, 1f) || !Finite(direction) ||
                    !Upright(__instance.transform.up))
                {
                    movement.Stop("Native movement cannot be represented by the movement intent packet.");
                    return;
                }
                // Button bits are 1 for run and 2 for crouch; AfterFixed can add the jump button
                // later.
                var buttons = (PlayerMoveButtons)((__instance.IsRunInputActive ? 1U : 0U) |
                    (__instance._IsCrouchActive_k__BackingField ? 2U : 0U));
                // Heading is the yaw of the body's forward vector in degrees: forward (0,0,1)
                // gives 0 and (1,0,0) gives 90.
                float heading = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
                Vector3 view = movement._rig.CameraTransform.forward;
                if (!Finite(view)) { movement.Stop("Retained view direction is not finite."); return; }
                // Pitch is the negated elevation of the camera's forward vector. A view of (0,
                // 0.5, 0.866) is 30° upward and gives a pitch of −30.
                float pitch = -Mathf.Atan2(
                    view.y,
                    Mathf.Sqrt(view.x * view.x + view.z * view.z)) * Mathf.Rad2Deg;
                // The pre-increment gives every sample a sequence one above the previous sample's.
                movement._sample = new PlayerMotionInput(
                    movement._bridge.Plan.Id,
                    movement._bridge.Plan.Generation,
                    movement._bridge.NetworkId,
                    ++movement._sequence,
                    new Vector2(velocity.x, velocity.z), pitch, heading, buttons, movement._fixedDeltaTime)
                {
                    MovementTransitionSequence = movement._modeSequence
                };
                // The native fixed frame is stored so CompletePhysics can confirm that the physics
                // result belongs to this sample.
                movement._fixedFrame = __instance._currentFixedFrame;
                movement._sampled = true;
            }
            catch (Exception ex)
            {
                movement.Stop("Native input capture failed (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Postfix that closes the step. It folds jump state into the sample, then hands the sample
        /// to the coroutine by setting _awaitingPhysics.
        /// </summary>
        static void AfterFixed(FirstPersonCharacter __instance, bool __runOriginal)
        {
            var movement = For(__instance);
            if (movement == null || movement._transition != null || movement._nativeMode != null) return;
            try
            {
                if (!__runOriginal || !movement._insideFixed || !movement._sampled)
                {
                    movement.Stop("Native FPC skipped the captured movement step.");
                    return;
                }
                // A jump pending in this step latches the Jump button. The latch holds on later
                // steps while the native character reports _isJumping, and clears on the first
                // step without a pending jump or native jump.
                if (movement._jumpPending) movement._jumpLatched = true;
                else if (!__instance._isJumping) movement._jumpLatched = false;
                if (movement._jumpLatched)
                {
                    movement._sample = movement._sample with { MoveButtons = movement._sample.MoveButtons | PlayerMoveButtons.Jump };
                }
                // JumpSequence and RunPressSequence are stamped onto every sample.
                movement._sample = movement._sample with { JumpSequence = movement._jumpSequence };
                movement._sample = movement._sample with { RunPressSequence = movement._runPressSequence };
                movement._jumpPending = false;
                movement._insideFixed = false;
                movement._awaitingPhysics = true;
            }
            catch (Exception ex)
            {
                movement.Stop("Native post-step capture failed (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Postfix on native jump input, where __0 is the input value and only true counts. It
        /// counts the jump and marks it pending so that the next AfterFixed latches it.
        /// </summary>
        static void AfterJumpInput(
            FirstPersonCharacter __instance, bool __0, bool __runOriginal)
        {
            var movement = For(__instance);
            if (movement == null || movement._transition != null || movement._nativeMode != null ||
                !__runOriginal) return;
            try
            {
                if (!__0) return;
                // A jump arriving while one is already pending, or after the step closed but
                // before physics was observed, can't be tied to a single sample.
                if (movement._jumpPending || movement._awaitingPhysics || !movement.Current() ||
                    movement._jumpSequence == uint.MaxValue)
                {
                    movement.Stop("The native jump cannot be paired with one retained physics boundary.");
                    return;
                }
                ++movement._jumpSequence;
                movement._jumpPending = true;
            }
            catch (Exception ex)
            {
                movement.Stop("Native jump observation failed (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Prefix on the native water jump, active only when swimming is allowed and the input is
        /// true. It stores the previous out-of-water jump time in __state so the postfix can tell
        /// whether the native code accepted the jump.
        /// </summary>
        private static void BeforeSwimmingJump(
            FirstPersonCharacter __instance,
            bool __0,
            bool __runOriginal,
            out SwimJumpObservation __state)
        {
            __state = default;
            var movement = For(__instance);
            if (movement == null || movement._transition != null || movement._nativeMode != null ||
                !__runOriginal || !__0 || !movement._swimmingAllowed) return;
            try
            {
                if (!movement._insideFixed || !movement.Current())
                {
                    movement.Stop("Native water-jump intent escaped the captured physics boundary.");
                    return;
                }
                __state = new SwimJumpObservation(
                    true,
                    __instance._LastJumpOutOfWaterTime_k__BackingField);
            }
            catch (Exception ex)
            {
                movement.Stop("Water-jump observation failed (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Postfix that counts a water jump only when the native code changed the out-of-water jump
        /// time. Unchanged means the jump was declined, which is not an error.
        /// </summary>
        private static void AfterSwimmingJump(
            FirstPersonCharacter __instance,
            bool __runOriginal,
            SwimJumpObservation __state)
        {
            var movement = For(__instance);
            if (movement == null || movement._transition != null || !__runOriginal || !__state.Observed) return;
            try
            {
                float releaseTime = __instance._LastJumpOutOfWaterTime_k__BackingField;
                if (releaseTime == __state.PreviousTime) return;
                // An accepted jump must come with a finite time, the native jumping state and an
                // open fixed step, and no other jump may be pending.
                if (!float.IsFinite(releaseTime) || !__instance._isJumping ||
                    !movement._insideFixed || !movement.Current() ||
                    movement._jumpPending || movement._jumpSequence == uint.MaxValue)
                {
                    movement.Stop("Accepted water jump cannot be paired with one retained physics boundary.");
                    return;
                }
                ++movement._jumpSequence;
                movement._jumpPending = true;
            }
            catch (Exception ex)
            {
                movement.Stop("Water-jump acceptance observation failed (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Resumes after the physics of each fixed step and completes it. _insideCoroutine tells
        /// Dispose not to stop this routine from inside itself; the loop ends on its own once
        /// _disposed is set.
        /// </summary>
        IEnumerator ObservePhysics()
        {
            var wait = new WaitForFixedUpdate();
            while (!_disposed)
            {
                yield return wait;
                if (_disposed) yield break;
                _insideCoroutine = true;
                try { CompletePhysics(); }
                finally { _insideCoroutine = false; }
            }
        }

        /// <summary>
        /// Turns the finished physics step into a recorded prediction, publishes its sample, and
        /// reconciles against any authoritative state the bridge holds. Holds, transitions and
        /// native mode each take over this step before the ground path runs.
        /// </summary>
        private void CompletePhysics()
        {
            try
            {
                if (SourceMovementHeld) return;
                if (HoldLifeMovement()) return;
                if (CartMigrationHeld) return;
                if (_transition != null) return;
                if (_nativeMode != null)
                {
                    CompleteNativePhysics();
                    return;
                }
                if (!Current(true) || !CheckMode())
                {
                    Stop("Retained movement mode, topology or lifetime ended after physics.");
                    return;
                }
                // No step is waiting when the step was skipped or has already been consumed.
                if (!_awaitingPhysics) return;
                // Time, delta and native frame must match the capture, so the position belongs to
                // the step the sample described.
                if (_insideFixed || Time.fixedTimeAsDouble != _fixedTime ||
                    Time.fixedDeltaTime != _fixedDeltaTime ||
                    _rig.Character._currentFixedFrame != _fixedFrame)
                {
                    Stop("The post-physics sample no longer belongs to the captured input.");
                    return;
                }
                _awaitingPhysics = false;
                Vector3 result = _rig.Body.position;
                // The velocity is the displacement over one step; for example, a move of 0.1 m in
                // a 0.02 s step gives 5 m/s.
                Vector3 velocity = (result - _stepPosition) / _fixedDeltaTime;
                PlayerMotionFlags flags = _rig.ReadMotionFlags();
                // The prediction is stored under the sample's sequence, so an authoritative state
                // for that sequence can be compared with it and FlushInput can confirm that the
                // sample is still tracked.
                if (!_history.TryRecordPrediction(_sample.Sequence, result, velocity, flags))
                {
                    Stop("The resolved prediction boundary could not be retained.");
                    return;
                }
                // The first flush retries an older sample left waiting by a full window. Assigning
                // the new sample afterwards replaces whatever is still pending.
                FlushInput();
                if (_disposed || HoldLifeMovement()) return;
                _unsent = _sample;
                FlushInput();
                if (!_disposed && !HoldLifeMovement() && _bridge.TryTakeState(out var authority))
                    Reconcile(authority);
            }
            catch (Exception ex)
            {
                Stop("Post-physics reconciliation failed (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Publishes the pending ground sample. A sequence of 0 means nothing is pending, and
        /// samples whose prediction history no longer holds are dropped. A full send window keeps
        /// the sample for the next attempt; any other non-queued result ends the instance.
        /// </summary>
        private void FlushInput()
        {
            if (_disposed || HoldLifeMovement() || _transition != null || _unsent.Sequence == 0) return;
            if (!_history.ContainsPrediction(_unsent.Sequence))
            {
                _unsent = default(PlayerMotionInput);
                return;
            }
            DatagramSendResult result = _bridge.SendInput(_unsent);
            if (result == DatagramSendResult.Queued)
            {
                _unsent = default(PlayerMotionInput);
                return;
            }
            if (result != DatagramSendResult.WindowFull)
                Stop("Client intent publication failed (" + result.ToString() + "); it will not be replayed.");
        }

        /// <summary>
        /// Maps a native character callback to the active instance. It returns null unless the
        /// callback runs on the hook thread for the retained character and no source or life hold
        /// owns movement, so every hook becomes a no-op during holds.
        /// </summary>
        private static PlayerClientMovement For(FirstPersonCharacter character)
        {
            var movement = _active;
            return movement != null && !movement._disposed &&
                Environment.CurrentManagedThreadId == _hookThread &&
                Same(character, movement._rig.Character) && !movement.SourceMovementHeld &&
                !movement.HoldLifeMovement() ? movement : null;
        }

        /// <summary>
        /// Lighter currency check that does not require activation or active gameplay. It is used
        /// while arming the source hold and before a swim entry.
        /// </summary>
        private bool RetainedTargetCurrent(bool validateTopology = false)
        {
            return !_disposed && !LifeMovementBlocked &&
                Environment.CurrentManagedThreadId == _thread && !_bridge.IsDisposed &&
                _bridge.TryReadCurrentTarget(out var entity) &&
                _rig.Matches(entity, validateTopology, true);
        }

        /// <summary>
        /// Reports whether this lifetime is still valid, by current state. A source hold or a
        /// blocking life owner defers to its own check; a transition defers to TransitionCurrent.
        /// Otherwise the committed mode must equal the native mode key, or Ground with the current
        /// mode sequence, and the rig must match the target.
        /// </summary>
        private bool Current(bool validateTopology = false)
        {
            if (_disposed || !_activated || Environment.CurrentManagedThreadId != _thread ||
                !_bridge.IsGameplayActive ||
                (_life != null && (_life.IsDisposed || _life.FailureReason != null)))
                return false;
            if (SourceMovementHeld) return SourceHoldCurrent(validateTopology);
            if (_life?.BlocksMovement == true) return LifeCurrent();
            if (_transition != null) return TransitionCurrent(validateTopology);
            return _bridge.IsCommittedMovementMode(
                       _nativeMode?.Key ?? NativeModeKey.Ground(_modeSequence)) &&
                   _bridge.TryReadCurrentTarget(out var entity) && _rig.Matches(
                       entity, validateTopology, _nativeMode != null) &&
                   (_nativeMode == null || _nativeMode.Matches(_rig));
        }

        private bool SupportedMode()
        {
            return !LifeMovementBlocked && (_rig.GroundMode() ||
                (_swimmingAllowed && _rig.SwimMode()));
        }

        /// <summary>
        /// The mode is checked before and after the external callback, so a lifetime or mode change
        /// caused by the callback is still caught.
        /// </summary>
        private bool CheckMode()
        {
            return Current() && SupportedMode() && _groundModeAllowed() && Current() && SupportedMode();
        }

        private void OnBridgeRetired()
        {
            Stop("The completed player bridge was retired.");
        }

        /// <summary>
        /// _coroutine is cleared first so Dispose won't try to stop a routine that has already
        /// finished. An end while the instance is still alive stops it with the exception type, if
        /// there was one.
        /// </summary>
        private void OnCoroutineCompleted(bool completed, Exception error)
        {
            _coroutine = null;
            if (!_disposed)
                Stop("Post-physics observation ended" +
                     (error == null ? "." : " (" + error.GetType().Name + ")."));
        }

        /// <summary>
        /// The first reason wins; later reasons from cascading failures are ignored.
        /// </summary>
        private void Stop(string reason)
        {
            StopReason ??= reason;
            Dispose();
        }

        /// <summary>
        /// Tears down all state on the instance's thread and is idempotent. The source hold is
        /// retired first, then the singletons and prediction history are cleared. Presentation is
        /// released and any failure is appended to StopReason; for example, "A." and "B" give "A.
        /// B". Finally the coroutine is stopped unless Dispose was reached from inside it.
        /// </summary>
        public void Dispose()
        {
            if (Environment.CurrentManagedThreadId != _thread)
                throw new InvalidOperationException("Dispose retained movement on its game thread.");
            if (_disposed) return;
            _sourceHold?.Retire(
                "Retained movement retired; source hold writes were not released.");
            // Set early, so Stop calls made during cleanup return at the guard above.
            _disposed = true;
            _life = null;
            _lifeHeld = false;
            _water = null;
            _waterCameraRotator = _waterMainRotator = null;
            DisposeZipline();
            _bridge.Retired -= OnBridgeRetired;
            if (ReferenceEquals(_active, this)) _active = null;
            if (ReferenceEquals(_prepared, this)) _prepared = null;
            _activated = false;
            _transition = null;
            _deferredNativeExit = null;
            _resolveGliderAnchor = null;
            _history.Invalidate();
            _nativeMode = null;
            _nativeUnsent = default(NativeInput);
            _nativeState = default(NativeState);
            _unsent = _sample = default(PlayerMotionInput);
            _insideFixed = _awaitingPhysics = false;
            _jumpPending = false;
            _jumpLatched = false;
            ReplicaPresentation presentation = _presentation;
            _presentation = null;
            string cleanupFailure;
            try { cleanupFailure = presentation == null ? null : presentation.Release(); }
            catch (Exception ex)
            {
                cleanupFailure = "Replica presentation cleanup unconfirmed (" + ex.GetType().Name + ").";
            }
            if (cleanupFailure != null)
                StopReason = (StopReason == null ? "" : StopReason + " ") + cleanupFailure;
            Coroutine routine = _coroutine;
            _coroutine = null;
            // From inside the coroutine, stopping is skipped; the ObservePhysics loop exits
            // because _disposed is set.
            if (routine != null && !_insideCoroutine)
            {
                try { Dortelio.Loader.Coroutines.StopOwned(routine); }
                catch (Exception ex)
                {
                    StopReason ??= "Observation cleanup unconfirmed (" + ex.GetType().Name + ").";
                }
            }
        }

        /// <summary>
        /// NaN and infinity fail, so every caller rejects non-finite limits and inputs.
        /// </summary>
        private static bool Range(float value, float min, float max)
        {
            return float.IsFinite(value) && value >= min && value <= max;
        }

        private static bool Finite(Vector3 v)
        {
            return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        }

        /// <summary>
        /// True only when the up vector lies within 0.0001 of (0,1,0) on every axis.
        /// </summary>
        private static bool Upright(Vector3 v)
        {
            return Mathf.Abs(v.x) < 0.0001f && Mathf.Abs(v.y - 1f) < 0.0001f &&
                   Mathf.Abs(v.z) < 0.0001f;
        }

        /// <summary>
        /// True only when the instance is activated and fully idle: no open step or pending
        /// physics, no coroutine callback, jump or native send, no transition, special mode or
        /// hold, an acknowledged source hold, and a target that still matches the rig including
        /// topology.
        /// </summary>
        internal bool CanDispatchSwimmingEntry =>
            Environment.CurrentManagedThreadId == _thread && !_disposed && _activated && !_starting &&
            !Time.inFixedTimeStep && !_insideFixed && !_awaitingPhysics && !_insideCoroutine &&
            !_jumpPending && !_sendingNative && _transition == null && _nativeMode == null &&
            _zipline == null && _deferredNativeExit == null && !CartMigrationHeld && !LifeMovementBlocked &&
            _life?.NativeCallbackActive != true && _sourceHold?.IsAcknowledged == true &&
            RetainedTargetCurrent(true);

        /// <summary>
        /// Accepts only the same bridge and a route whose source is this instance's life owner,
        /// with water already bound and the source hold not yet armed; the water endpoint does the
        /// binding.
        /// </summary>
        internal bool TryBindSwimmingTransitions(PlayerBridge bridge, PlayerLifeRoute route, out string detail)
        {
            detail = "Bind swimming after the same retained source life and water owners, before source-hold activation.";
            if (!ReferenceEquals(bridge, _bridge) || _water == null || route == null ||
                !ReferenceEquals(_life, route.Source) || _sourceHold != null) return false;
            return _water.TryBindSourceSwimming(bridge, this, route, out detail);
        }

        /// <summary>
        /// Binds a water endpoint while this instance is prepared but not activated and the bridge
        /// has not yet entered gameplay. Both local-player rotators are captured with their
        /// instance ids, and they are stored only after the owner accepts the source movement.
        /// </summary>
        internal bool TryBindWater(PlayerBridge bridge, PlayerWaterPresentation owner, out string detail)
        {
            detail = "Bind the exact source water endpoint while movement and its bridge are prepared and inactive.";
            if (Environment.CurrentManagedThreadId != _thread || _disposed || _activated || _starting ||
                Time.inFixedTimeStep || _insideFixed || _awaitingPhysics || !ReferenceEquals(_prepared, this) ||
                !ReferenceEquals(bridge, _bridge) || _bridge.IsDisposed || _bridge.IsServer ||
                _bridge.IsGameplayActive || _water != null || owner == null || owner.IsDisposed ||
                owner.FailureReason != null || owner.IsActive) return false;
            try
            {
                if (!_bridge.TryReadCurrentTarget(out var entity) || !_rig.Matches(entity, true, true)) return false;
                SimpleMouseRotator cameraRotator = LocalPlayer.CamRotator;
                SimpleMouseRotator mainRotator = LocalPlayer.MainRotator;
                if (!Alive(cameraRotator) || !Alive(mainRotator)) return false;
                // These ids are compared again in OwnsWaterViewConsumer to confirm that the
                // captured objects are unchanged.
                int cameraRotatorId = cameraRotator.GetInstanceID();
                int mainRotatorId = mainRotator.GetInstanceID();
                if (!owner.TryBindSourceMovement(
                        bridge, this, _rig.Character, _rig.Animation, _rig.Body, _rig.Root, out detail))
                    return false;
                _waterCameraRotator = cameraRotator;
                _waterCameraRotatorId = cameraRotatorId;
                _waterMainRotator = mainRotator;
                _waterMainRotatorId = mainRotatorId;
                _water = owner;
                return true;
            }
            catch (Exception ex)
            {
                detail = "Movement water binding refused (" + ex.Message + ").";
                return false;
            }
        }

        /// <summary>
        /// True for either captured rotator while it is alive and keeps its captured instance id.
        /// </summary>
        internal bool OwnsWaterViewConsumer(Component component)
        {
            return !_disposed &&
                   ((Same(component, _waterCameraRotator) && Alive(_waterCameraRotator) &&
                     _waterCameraRotator.GetInstanceID() == _waterCameraRotatorId) ||
                    (Same(component, _waterMainRotator) && Alive(_waterMainRotator) &&
                     _waterMainRotator.GetInstanceID() == _waterMainRotatorId));
        }

        /// <summary>
        /// Requires that both of the local player's current rotators are exactly the captured ones.
        /// </summary>
        internal bool WaterBindingCurrent(PlayerWaterPresentation owner)
        {
            return !_disposed && ReferenceEquals(_water, owner) &&
                   OwnsWaterViewConsumer(LocalPlayer.CamRotator) &&
                   OwnsWaterViewConsumer(LocalPlayer.MainRotator) &&
                   Same(LocalPlayer.CamRotator, _waterCameraRotator) &&
                   Same(LocalPlayer.MainRotator, _waterMainRotator);
        }

        /// <summary>
        /// Without water, activation needs nothing more. With water, the swimming transitions must
        /// be prepared, the source hold acknowledged and the water endpoint active, and a pump must
        /// report Ready.
        /// </summary>
        private bool WaterReadyForActivation(out string detail)
        {
            detail = "The bound source water endpoint must apply its first fresh sample before releasing the retained rig.";
            if (_water == null) return true;
            if (!_water.SwimmingTransitionsPrepared)
            {
                detail = "The exact swimming receipt/commit owner and entry-only native executor are not prepared.";
                return false;
            }
            if (_sourceHold?.IsAcknowledged != true)
            {
                detail = SourceInputHoldFailure ??
                    "Arm the source input/body owner and acknowledge the confirmed lifecycle release before activation.";
                return false;
            }
            if (!_water.IsActive)
            {
                detail = _water.FailureReason ?? detail;
                return false;
            }
            return PumpSourceInputHold(out detail) == BoltMigrationAdmission.Ready;
        }

        internal string SourceInputHoldFailure => _sourceHold?.FailureReason;

        internal bool HasSourceInputHold => _sourceHold != null;

        internal bool SourcePhysicsHeld => _sourceHold?.IsPhysicsHeld ?? false;

        private bool SourceMovementHeld => _sourceHold?.OwnsPhysics ?? false;

        /// <summary>
        /// Arms the source input hold on the prepared instance through the lifecycle. The lifecycle
        /// must share the rig's root and original entity, and the water endpoint must be the bound
        /// one with its source schedule prepared.
        /// </summary>
        internal bool TryArmSourceInputHold(
            PlayerBridge bridge,
            PlayerWaterPresentation water,
            PlayerLifecycle lifecycle,
            PlayerLifecycle.SourceHoldAdmission acceptedWork,
            out string detail)
        {
            detail = "Arm the exact prepared movement/water/lifecycle hold before releasing initial migration writers.";
            if (Environment.CurrentManagedThreadId != _thread || !IsPrepared || !ReferenceEquals(_prepared, this) ||
                _sourceHold != null || acceptedWork == null || lifecycle == null ||
                !ReferenceEquals(bridge, _bridge) || !ReferenceEquals(water, _water) || water == null ||
                water.IsDisposed || water.FailureReason != null || !water.IsSourceSchedulePrepared ||
                Time.inFixedTimeStep || _insideFixed || _awaitingPhysics || !RetainedTargetCurrent(true) ||
                !Same(lifecycle.Root, _rig.Root) || !Same(lifecycle.OriginalEntity, _rig.Original)) return false;
            // Set before the callback is handed over because ReadSourceHoldAcceptedWork rejects
            // while it is null; it is cleared again if arming fails.
            _sourceAcceptedWork = acceptedWork;
            if (!lifecycle.TryArmSourceInputHold(bridge, ReadSourceHoldAcceptedWork, out var hold, out detail))
            {
                _sourceAcceptedWork = null;
                return false;
            }
            _sourceHold = hold;
            return true;
        }

        /// <summary>
        /// Accepts the lifecycle's release result before activation. A Pending pump after it still
        /// counts as success; only Rejected fails.
        /// </summary>
        internal bool TryAcknowledgeSourceLifecycleRelease(
            PlayerLifecycle lifecycle, BoltMigrationMutationResult releaseResult, out string detail)
        {
            detail = "The exact source hold must have been armed before lifecycle release.";
            if (Environment.CurrentManagedThreadId != _thread || _disposed || _activated || _sourceHold == null ||
                _water == null || !_water.IsActive || _insideFixed || _awaitingPhysics || Time.inFixedTimeStep)
                return false;
            if (!_sourceHold.TryAcknowledgeRelease(lifecycle, releaseResult, out detail)) return false;
            return PumpSourceInputHold(out detail) != BoltMigrationAdmission.Rejected;
        }

        /// <summary>
        /// Advances the source hold against the water endpoint. A nested call reports Pending
        /// instead of pumping twice. A failed or disposed water endpoint retires the hold, and this
        /// is checked both before and after pumping the water.
        /// </summary>
        internal BoltMigrationAdmission PumpSourceInputHold(out string detail)
        {
            detail = "The source water input/body owner is not armed.";
            if (Environment.CurrentManagedThreadId != _thread || _disposed || _sourceHold == null || _water == null)
                return BoltMigrationAdmission.Rejected;
            if (_pumpingSourceHold)
            {
                detail = "Retain the current source hold through its nested native consumer.";
                return BoltMigrationAdmission.Pending;
            }
            _pumpingSourceHold = true;
            try
            {
                if (_water.IsDisposed || _water.FailureReason != null)
                {
                    _sourceHold.Retire(_water.FailureReason ?? "The source water endpoint retired.");
                    detail = _sourceHold.FailureReason;
                    return BoltMigrationAdmission.Rejected;
                }
                // Until the release is acknowledged, the hold is pumped with no release.
                if (!_sourceHold.IsAcknowledged) return _sourceHold.Pump(false, out detail);
                bool released = _water.IsActive && _water.TryPump(out detail) && !_water.RequiresSourceInputHold;
                if (_water.IsDisposed || _water.FailureReason != null)
                {
                    _sourceHold.Retire(_water.FailureReason ?? "The source water endpoint retired.");
                    detail = _sourceHold.FailureReason;
                    return BoltMigrationAdmission.Rejected;
                }
                BoltMigrationAdmission admission = _sourceHold.Pump(released, out detail);
                // If the water endpoint requires the hold again after a Ready result, the hold is
                // pumped once more without release, and that result is returned.
                if (admission == BoltMigrationAdmission.Ready && _water.RequiresSourceInputHold)
                    return _sourceHold.Pump(false, out detail);
                return admission;
            }
            catch (Exception ex)
            {
                _sourceHold.Fail("Source hold coordination failed: " + ex.Message);
                detail = _sourceHold.FailureReason;
                return BoltMigrationAdmission.Rejected;
            }
            finally { _pumpingSourceHold = false; }
        }

        /// <summary>
        /// Throws instead of returning false, so a water projection without its bound instance
        /// stops its caller.
        /// </summary>
        internal void ValidateSourceWaterProjection(PlayerWaterPresentation water)
        {
            if (Environment.CurrentManagedThreadId != _thread || _disposed || !ReferenceEquals(water, _water))
                throw new InvalidOperationException("Water projection lost its exact prepared movement owner.");
            _sourceHold?.ValidateWaterProjection();
        }

        /// <summary>
        /// Callback given to the lifecycle. It answers Rejected when the lifetime is gone and
        /// Pending while any step, jump, native send, transition, special mode, life work or unsent
        /// sample remains. Only when all of these have drained does the accepted-work check decide.
        /// </summary>
        private BoltMigrationAdmission ReadSourceHoldAcceptedWork(out string detail)
        {
            detail = "The source hold no longer owns its retained movement lifetime.";
            if (_disposed || !_bridge.IsGameplayActive || !_bridge.TryReadCurrentTarget(out var entity) ||
                !_rig.Matches(entity, true, true) || _sourceAcceptedWork == null)
                return BoltMigrationAdmission.Rejected;
            if (_insideFixed || _awaitingPhysics || _insideCoroutine || _jumpPending || _sendingNative ||
                _transition != null)
            {
                detail = "Accepted movement sample, jump or mode transition is still draining.";
                return BoltMigrationAdmission.Pending;
            }
            if (_nativeMode != null || _zipline != null || _deferredNativeExit != null || CartMigrationHeld)
            {
                detail = "Accepted special-mode custody remains active; stale-water physics acquisition awaits a qualified settled motor.";
                return BoltMigrationAdmission.Pending;
            }
            if (LifeMovementBlocked)
            {
                detail = "The retained life owner still owns accepted native work.";
                return BoltMigrationAdmission.Pending;
            }
            // An unsent sample is flushed here first; it stays Pending only while the send window
            // is full.
            if (_unsent.Sequence != 0)
            {
                FlushInput();
                if (_disposed)
                {
                    detail = StopReason;
                    return BoltMigrationAdmission.Rejected;
                }
                if (_unsent.Sequence != 0)
                {
                    detail = "Accepted movement publication is waiting for transport capacity.";
                    return BoltMigrationAdmission.Pending;
                }
            }
            return _sourceAcceptedWork(out detail);
        }

        /// <summary>
        /// Hold currency needs the hold's identity, committed ground mode at the current mode
        /// sequence, and a rig that matches the target.
        /// </summary>
        private bool SourceHoldCurrent(bool topology)
        {
            return _sourceHold != null && _sourceHold.IdentityCurrent() &&
                   _bridge.IsCommittedMovementMode(NativeModeKey.Ground(_modeSequence)) &&
                   _bridge.TryReadCurrentTarget(out var entity) && _rig.Matches(entity, topology, true);
        }
    }
}
