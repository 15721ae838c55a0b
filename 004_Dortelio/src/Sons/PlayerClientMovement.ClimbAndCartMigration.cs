/*
 * Predicts, corrects and hands off the local player's native movement around four cases: climbing,
 * golf-cart seat migration, the native life (knock-down and get-up) owner, and ziplines. The climb
 * hooks wrap the native animator evaluation. The prefix captures an input sample, and the postfix
 * or the next physics step pairs it with a readback that becomes a recorded prediction.
 * Acknowledged state is then reconciled against that prediction. Cart migration runs hold, prepare
 * rebind, then resume or cancel, and snapshots the seat clocks and rig physics so release can be
 * checked. Zipline entry and exit are queued as transitions and pumped through proposal, approval,
 * native application, commit and rebinding.
 */
using System;
using System.Diagnostics;
using Il2CppInterop.Runtime;
using RedLoader;
using Sons.Gameplay;
using Sons.Gameplay.ZipLines;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons
{
    public sealed partial class PlayerClientMovement : IDisposable
    {
        /// <summary>
        /// Prefix around the native climb animation evaluation; it opens one prediction boundary
        /// that AfterClimbAnimation must close. ForNative resolves the movement instance for this
        /// animator control, and nothing happens without one or without an active climb binding.
        /// </summary>
        static void BeforeClimbAnimation(PlayerAnimatorControl __instance, bool __runOriginal)
        {
            var movement = ForNative(__instance);
            if (movement?._nativeMode.Climb == null) return;
            try
            {
                var fixedStep = Time.inFixedTimeStep;
                var fixedTime = Time.fixedTimeAsDouble;
                var fixedDelta = Time.fixedDeltaTime;
                // Any of these stops prediction: the original was skipped, the movement is not
                // current, a boundary is already open or waiting on physics, or the fixed-step
                // state disagrees with the animator update mode (AnimatePhysics must run inside
                // fixed steps and nothing else outside them). In a fixed step, time must be finite
                // and strictly later than the last recorded fixed time (NaN means none yet), and
                // the delta must be within 0.001–0.1, so 0.02 passes and 0.2 stops. Outside fixed
                // steps, a second evaluation in one frame stops.
                if (!__runOriginal || !movement.Current(true) || movement._insideFixed ||
                    movement._awaitingPhysics ||
                    fixedStep != (__instance._animator.updateMode == AnimatorUpdateMode.AnimatePhysics) ||
                    (fixedStep ? !double.IsFinite(fixedTime) ||
                    !Range(fixedDelta, 0.001f, 0.1f) ||
                    (!double.IsNaN(movement._fixedTime) && fixedTime <= movement._fixedTime)
                    : movement._climbAnimationFrame == Time.frameCount))
                {
                    movement.Stop("Climb animation no longer has one exact native prediction boundary.");
                    return;
                }
                // The input is sampled before the animation runs, so the readback taken after it
                // belongs to exactly this input.
                movement._nativeSample = movement.CaptureNativeInput(
                    __instance._lastInputMovement, false, false, false,
                    0f);
                // Step kind, frame and fixed clock are saved so the postfix and
                // CompleteClimbPhysics can prove they are still in the same evaluation.
                movement._climbFixedStep = fixedStep;
                movement._climbAnimationFrame = Time.frameCount;
                if (fixedStep)
                {
                    movement._fixedTime = fixedTime;
                    movement._fixedDeltaTime = fixedDelta;
                }
                // Marks the boundary as open; a second prefix before the postfix clears this flag
                // hits the check above and stops.
                movement._insideFixed = true;
            }
            catch (Exception error) { movement.Stop("Native climb capture failed (" + error.GetType().Name + ")."); }
        }

        /// <summary>
        /// Postfix that closes the boundary opened by BeforeClimbAnimation. It requires the same
        /// step kind, the same frame and, for fixed steps, the identical fixed time and delta that
        /// the prefix saved.
        /// </summary>
        static void AfterClimbAnimation(PlayerAnimatorControl __instance, bool __runOriginal)
        {
            var movement = ForNative(__instance);
            if (movement?._nativeMode.Climb == null) return;
            try
            {
                if (!__runOriginal || !movement._insideFixed || !movement.Current(true) ||
                    movement._climbFixedStep != Time.inFixedTimeStep ||
                    movement._climbAnimationFrame != Time.frameCount ||
                    (movement._climbFixedStep &&
                     (movement._fixedTime != Time.fixedTimeAsDouble ||
                      movement._fixedDeltaTime != Time.fixedDeltaTime)))
                {
                    movement.Stop("Native climb action changed during its animation evaluation.");
                    return;
                }
                movement._insideFixed = false;
                // In a fixed step the rig pose is not final until physics has run, so the readback
                // waits for CompleteClimbPhysics. A frame-updated climb is read back at once.
                if (movement._climbFixedStep) movement._awaitingPhysics = true;
                else movement.CompleteClimbSample();
            }
            catch (Exception error) { movement.Stop("Native climb completion failed (" + error.GetType().Name + ")."); }
        }

        /// <summary>
        /// Finishes a fixed-step climb sample after physics. It does nothing unless a sample is
        /// waiting, and stops if the fixed clock moved or a new boundary opened since the postfix.
        /// </summary>
        void CompleteClimbPhysics()
        {
            if (!_awaitingPhysics) return;
            if (!_climbFixedStep || _insideFixed ||
                Time.fixedTimeAsDouble != _fixedTime ||
                Time.fixedDeltaTime != _fixedDeltaTime)
            {
                Stop("Climb physics no longer matches its native animation sample.");
                return;
            }
            // The flag is cleared before completing, so a failure inside CompleteClimbSample
            // cannot leave the sample waiting.
            _awaitingPhysics = false;
            CompleteClimbSample();
        }

        /// <summary>
        /// Reads the settled climb pose for the bound key and records it against the sample
        /// captured in the prefix. A failed read stops prediction rather than record a partial
        /// pose.
        /// </summary>
        void CompleteClimbSample()
        {
            if (!_nativeMode.Climb.TryRead(_rig, _nativeMode.Key, out var readback))
            {
                Stop("Climb readback lost its exact action, anchor or settled animation.");
                return;
            }
            RecordNativePrediction(_nativeSample, readback.Position, readback.Rotation,
                readback.Velocity);
            // Reconciliation is skipped once the movement has been disposed.
            if (!_disposed) ReconcileNativeState();
        }
        /// <summary>
        /// Applies a server correction to an active climb only when it can be proven in bounds,
        /// obstacle-free and confirmed by readback. History is committed only after the native
        /// state shows exactly the corrected values.
        /// </summary>
        void ReconcileClimbState(NativeBinding binding, PlayerMotionState state)
        {
            var status = _history.TryPrepareCorrection(state, _limits.Position,
                _limits.Velocity, out var correction);
            // A stale acknowledgement is ignored quietly. Any other status that is not Prepared
            // means history cannot be trusted, so prediction stops.
            if (status == PlayerCorrectionStatus.StaleState) return;
            if (status != PlayerCorrectionStatus.Prepared)
            { Stop("Climb acknowledgement requires resynchronization (" + status + ")."); return; }
            // Tracks whether any native write has started, and picks which message the catch
            // reports.
            var applying = false;
            try
            {
                var climb = binding.Climb;
                if (!climb.TryRead(_rig, binding.Key, out var current))
                { Stop("Native climb changed before correction."); return; }
                var anchor = climb.Anchor;
                var anchorPosition = anchor.position;
                var anchorRotation = anchor.rotation;
                // Expresses the world offset in the anchor's rotation frame. Requiring local x and
                // z within 1e-6 allows only movement along the anchor's local Y axis, so a pure
                // (0, 0.05, 0) offset on a yaw-only anchor passes, and any sideways part in anchor
                // space is refused.
                var correctedLocal = Quaternion.Inverse(anchorRotation) *
                                     correction.PositionOffset;
                var correctedPosition = current.Position + correction.PositionOffset;
                var correctedVelocity = current.Velocity + correction.VelocityOffset;
                // Also refused: a non-finite result, a velocity change on a kinematic body, a
                // target outside the climb's local bounds in anchor space, and a path that
                // ClimbCorrectionClear cannot prove free.
                if (!Finite(correctedPosition) || !Finite(correctedVelocity) ||
                    Mathf.Abs(correctedLocal.x) > 1e-6f ||
                    Mathf.Abs(correctedLocal.z) > 1e-6f ||
                    (current.Kinematic && !Exact(correction.VelocityOffset,
                        Vector3.zero)) ||
                    !climb.LocalBounds.Contains(
                        anchor.InverseTransformPoint(correctedPosition)) ||
                    !ClimbCorrectionClear(current.Position,
                        correction.PositionOffset))
                { Stop("Climb correction exceeds the authorized attachment or has no proven clear path."); return; }
                // A second read must match the first bit for bit, and the anchor must not have
                // moved. This makes the offset land on the same state it was computed from.
                if (!Current(true) || !climb.TryRead(_rig, binding.Key, out var postflight) ||
                    !Exact(postflight.Position, current.Position) ||
                    !Exact(postflight.Velocity, current.Velocity) ||
                    !Exact(postflight.Rotation, current.Rotation) ||
                    !Exact(anchor.position, anchorPosition) ||
                    !Exact(anchor.rotation, anchorRotation))
                { Stop("Climb action or anchor moved during correction preflight."); return; }
                // Zero offsets skip their write entirely, so an empty correction touches no native
                // state.
                if (!Exact(correction.PositionOffset, Vector3.zero))
                {
                    applying = true;
                    _rig.Root.transform.position = correctedPosition;
                    // Moving the root transform can retire the climb, so currency is checked
                    // before the velocity is written.
                    if (!Current(false)) { Stop("Climb retired during position correction."); return; }
                }
                if (!Exact(correction.VelocityOffset, Vector3.zero))
                {
                    applying = true;
                    _rig.Body.velocity = correctedVelocity;
                }
                // The confirmed readback must equal the corrected position and velocity exactly,
                // with rotation and anchor unchanged. Only then is the correction committed to
                // history; a failed commit also stops.
                if (!Current(true) || !climb.TryRead(_rig, binding.Key, out var confirmed) ||
                    !Exact(confirmed.Position, correctedPosition) ||
                    !Exact(confirmed.Velocity, correctedVelocity) ||
                    !Exact(confirmed.Rotation, current.Rotation) ||
                    !Exact(anchor.position, anchorPosition) ||
                    !Exact(anchor.rotation, anchorRotation) ||
                    !_history.TryCommitCorrection(correction))
                { Stop("Native climb correction readback is unconfirmed; history was retired."); return; }
                // Predictions covered by the acknowledged state are retired only after a confirmed
                // correction, or one that needed no change.
                RetireNativePredictions(state);
            }
            catch (Exception error)
            { Stop((applying ? "Native climb correction is unconfirmed" : "Climb correction preflight failed") + " (" + error.GetType().Name + "); no retry or rollback was attempted."); }
        }

        /// <summary>
        /// Proves that sweeping the rig from position by offset hits nothing but the rig's own
        /// colliders. It builds one conservative radius around position that encloses every rig
        /// collider, and returns true at once for a zero offset.
        /// </summary>
        bool ClimbCorrectionClear(Vector3 position, Vector3 offset)
        {
            if (Exact(offset, Vector3.zero)) return true;
            var maximumRadius = 0f;
            foreach (var collider in _rig.Colliders)
            {
                var transform = collider.transform;
                var lossyScale = transform.lossyScale;
                // Non-finite or non-positive scale cannot give a reliable bound, so the whole
                // check fails.
                if (!Finite(lossyScale) || lossyScale.x <= 0f || lossyScale.y <= 0f ||
                    lossyScale.z <= 0f) return false;
                Vector3 localCenter;
                float localRadius;
                var capsule = collider.TryCast<CapsuleCollider>();
                var sphere = collider.TryCast<SphereCollider>();
                var box = collider.TryCast<BoxCollider>();
                if (capsule != null)
                { localCenter = capsule.center;
                  // Each shape is bounded by a sphere about its center. A capsule uses the larger
                  // of half its height and its radius, a sphere its radius, and a box half its
                  // diagonal. Any other collider type fails the check.
                  localRadius = MathF.Max(capsule.height * 0.5f, capsule.radius); }
                else if (sphere != null)
                { localCenter = sphere.center; localRadius = sphere.radius; }
                else if (box != null)
                { localCenter = box.center;
                  localRadius = box.size.magnitude * 0.5f; }
                else return false;
                // The local radius is scaled by the largest axis of lossy scale. A sphere of
                // radius 0.3 at scale (1, 2, 1) whose center lies 0.5 from position gives 0.3 × 2
                // + 0.5 = 1.1.
                var worldRadius = localRadius *
                    MathF.Max(lossyScale.x, MathF.Max(lossyScale.y,
                        lossyScale.z));
                var centerDistance = (transform.TransformPoint(localCenter) -
                                      position).magnitude;
                var radius = worldRadius + centerDistance;
                // Radii outside 0.001–10 fail, as does a rig with no colliders, which leaves the
                // maximum at zero.
                if (!Range(radius, 0.001f, 10f)) return false;
                maximumRadius = MathF.Max(maximumRadius, radius);
            }
            if (maximumRadius == 0f) return false;
            try
            {
                // The sweep covers all layers (-1) and includes triggers, padded by the configured
                // clearance.
                var count = Physics.OverlapCapsuleNonAlloc(position,
                    position + offset, maximumRadius + _limits.Clearance,
                    _overlaps, -1, QueryTriggerInteraction.Collide);
                // A count that fills the buffer may have dropped hits, so it cannot prove the path
                // clear.
                if (count < 0 || count >= _overlaps.Length) return false;
                for (var index = 0; index < count; index++)
                {
                    var collider = _overlaps[index];
                    // Each hit must be alive and attached to the rig's own body; anything else
                    // blocks the correction.
                    if (!Alive(collider) || !Same(collider.attachedRigidbody, _rig.Body))
                        return false;
                }
                return true;
            }
            finally
            {
                // The shared buffer is cleared on every exit so it keeps no collider references
                // between queries.
                for (var index = 0; index < _overlaps.Length; index++) _overlaps[index] = null;
            }
        }
        /// <summary>
        /// True while a migration context is held or quarantined. Life, zipline and hold entry
        /// points refuse while this is set.
        /// </summary>
        internal bool CartMigrationHeld => _cartMigration != null || _cartMigrationQuarantined;

        /// <summary>
        /// Freezes the local seated player at a fully settled seat so the cart can be replaced
        /// under it. It snapshots everything CartMigrationClocksReleased later compares. On
        /// refusal, detail keeps the waiting message.
        /// </summary>
        internal bool TryHoldCartMigration(CartPlayerMigrationContext context,
            CartMigrationPlayer player, PlayerBridge bridge,
            NativeModeKey key, out string detail)
        {
            detail = "Wait for the exact source seat sampler's completed native callback boundary.";
            // Holding requires: no existing hold, the same bridge, no pending transition, exit or
            // callback, not inside a fixed step, a current rig, a native mode with exactly this
            // key, its seat being the player's local action, the seat lerp at exactly 1, and a
            // drained bridge boundary.
            if (context == null || CartMigrationHeld || !ReferenceEquals(_bridge, bridge) ||
                _transition != null || _deferredNativeExit != null || _insideFixed ||
                _insideCoroutine || _awaitingPhysics || _sendingNative ||
                Time.inFixedTimeStep || !Current(true) || _nativeMode == null ||
                _nativeMode.Key != key || !Same(_nativeMode.Seat, player.LocalAction) ||
                _nativeMode.SeatLerp != 1f || !_bridge.CartMigrationBoundaryDrained)
                return false;
            // Keeps the original binding object. IsCartMigrationHeld later demands that
            // _nativeMode is still this same reference.
            _cartMigrationOriginal = _nativeMode;
            // Pause time and seat clocks are saved so release can check that the seat clocks were
            // shifted by exactly the pause length.
            _cartMigrationPausedAt = Time.time;
            var state = _nativeMode.Seat._state;
            _cartMigrationInitializedAt = state.InitializedTime;
            _cartMigrationDriverStartedAt = state.DriverStartTime;
            _cartMigrationInitializedFrame = state.InitializedFrame;
            _cartMigrationPhysics = RigPhysics.Read(_rig);
            // Per-collider enabled and trigger flags are stored by index in parallel arrays that
            // match _rig.Colliders.
            _cartMigrationColliderEnabled = new bool[_rig.Colliders.Length];
            _cartMigrationColliderTrigger = new bool[_rig.Colliders.Length];
            for (var index = 0; index < _rig.Colliders.Length; index++)
            {
                _cartMigrationColliderEnabled[index] =
                    _rig.Colliders[index].enabled;
                _cartMigrationColliderTrigger[index] =
                    _rig.Colliders[index].isTrigger;
            }
            // The context is stored last, so CartMigrationHeld only becomes true once the snapshot
            // is complete.
            _cartMigration = context;
            detail = "Original source sampler retained with its input, camera and native action unchanged.";
            return true;
        }

        /// <summary>
        /// A hold counts only for the same context reference, while not quarantined, active, on the
        /// owning thread, with a current retained target, an unchanged native mode and no pending
        /// transition, exit, callback or send.
        /// </summary>
        internal bool IsCartMigrationHeld(CartPlayerMigrationContext context) =>
            ReferenceEquals(_cartMigration, context) && !_cartMigrationQuarantined &&
            !_disposed && _activated && Environment.CurrentManagedThreadId == _thread &&
            RetainedTargetCurrent(true) &&
            ReferenceEquals(_nativeMode, _cartMigrationOriginal) &&
            _transition == null && _deferredNativeExit == null &&
            !_insideFixed && !_awaitingPhysics && !_sendingNative;

        /// <summary>
        /// Builds the binding that will replace the held one on the new cart, and allows only one
        /// per hold.
        /// </summary>
        internal bool TryPrepareCartMigrationRebind(CartPlayerMigrationContext context,
            NativeModeKey key, GolfCartController cart, out string detail)
        {
            detail = "The exact held source sampler and repaired original native action are required.";
            // The key must keep mode and seat index, advance the transition sequence by exactly
            // one (7 becomes 8), and name a different anchor network id.
            if (!IsCartMigrationHeld(context) || _cartMigrationReplacement != null ||
                key.Mode != _cartMigrationOriginal.Key.Mode ||
                key.SeatIndex != _cartMigrationOriginal.Key.SeatIndex ||
                key.TransitionSequence != _cartMigrationOriginal.Key.TransitionSequence + 1u ||
                key.AnchorNetworkId == _cartMigrationOriginal.Key.AnchorNetworkId)
                return false;
            // The replacement reuses the original seat action with the new cart, and must match
            // the rig at a fully settled seat.
            var replacement = new NativeBinding(key, _rig, _cartMigrationOriginal.Seat, cart);
            if (!replacement.Matches(_rig) || replacement.SeatLerp != 1f) return false;
            _cartMigrationReplacement = replacement;
            detail = "Replacement locator bound to the same original action, ghost, rig and camera.";
            return true;
        }

        /// <summary>
        /// Re-checks the stored replacement against the current rig rather than trusting the
        /// earlier preparation.
        /// </summary>
        internal bool IsCartMigrationPrepared(CartPlayerMigrationContext context) =>
            IsCartMigrationHeld(context) &&
            _cartMigrationReplacement != null && _cartMigrationReplacement.Matches(_rig) &&
            _cartMigrationReplacement.SeatLerp == 1f;

        /// <summary>
        /// Moves the held player onto the replacement cart once the bridge has committed the
        /// replacement key and the seat clocks are released.
        /// </summary>
        internal bool TryResumeCartMigration(CartPlayerMigrationContext context, out string detail)
        {
            detail = "The repaired source seat must have its exact session-authorized replacement key.";
            if (!IsCartMigrationHeld(context) || _cartMigrationReplacement == null ||
                !_bridge.IsCommittedMovementMode(_cartMigrationReplacement.Key) ||
                !CartMigrationClocksReleased()) return false;
            // A fresh binding is built from the replacement's key and cart instead of reusing the
            // prepared object, and must still match.
            var native = new NativeBinding(_cartMigrationReplacement.Key, _rig,
                _cartMigrationOriginal.Seat, _cartMigrationReplacement.Cart);
            if (!native.Matches(_rig) || native.SeatLerp != 1f) return false;
            ResetModeHistory(_cartMigrationReplacement.Key.TransitionSequence);
            // ResetModeHistory can end in disposal, so nothing is switched afterwards.
            if (_disposed) return false;
            _nativeMode = native;
            _modeSequence = _nativeMode.Key.TransitionSequence;
            _cartMigration = null;
            _cartMigrationOriginal = _cartMigrationReplacement = null;
            // If the rig is not current after the switch, the hold is quarantined.
            // CartMigrationHeld then stays true, so later entry points keep refusing.
            if (!Current(true)) { _cartMigrationQuarantined = true; return false; }
            detail = "Same source sampler resumed on the replacement cart; transport high-water marks retained.";
            return true;
        }

        /// <summary>
        /// Returns the held player to the original cart and key. With nothing held and no
        /// quarantine, it succeeds only if the movement is still live and current.
        /// </summary>
        internal bool TryCancelCartMigration(CartPlayerMigrationContext context, out string detail)
        {
            detail = "Original source seat cannot resume after a replacement or changed movement key.";
            if (_cartMigration == null && !_cartMigrationQuarantined)
                return !_disposed && Current(true);
            // Cancelling is refused once a replacement has been prepared, or when the bridge no
            // longer has the original key committed.
            if (!IsCartMigrationHeld(context) || _cartMigrationReplacement != null ||
                !CartMigrationClocksReleased() ||
                !_bridge.IsCommittedMovementMode(_cartMigrationOriginal.Key)) return false;
            var original = new NativeBinding(_cartMigrationOriginal.Key, _rig,
                _cartMigrationOriginal.Seat, _cartMigrationOriginal.Cart);
            if (!original.Matches(_rig) || original.SeatLerp != 1f) return false;
            // Only the binding is rebuilt; the mode sequence is left as it was because the key has
            // not changed.
            _nativeMode = original;
            _cartMigration = null;
            _cartMigrationOriginal = null;
            detail = "Original source sampler resumed without changing its mode or replaying inputs.";
            return true;
        }

        /// <summary>
        /// Checks that the seat sampler came through the pause unchanged except for its clocks. The
        /// initialization time must equal its saved value plus the pause, the driver start time
        /// shifts only for seat 0, and the frame, rig physics and collider flags must be identical.
        /// </summary>
        bool CartMigrationClocksReleased()
        {
            // Paused at 100.0 and checked at 100.5 gives 0.5, so a saved initialization time of
            // 40.0 must now read exactly 40.5. The comparisons are exact float equality.
            var pausedFor = Time.time - _cartMigrationPausedAt;
            var state = _cartMigrationOriginal.Seat._state;
            if (!float.IsFinite(pausedFor) || pausedFor < 0f || state is null ||
                state.InitializedFrame != _cartMigrationInitializedFrame ||
                state.InitializedTime != _cartMigrationInitializedAt + pausedFor ||
                state.DriverStartTime !=
                    (_cartMigrationOriginal.Key.SeatIndex == 0 ?
                        _cartMigrationDriverStartedAt + pausedFor :
                        _cartMigrationDriverStartedAt) ||
                RigPhysics.Read(_rig) != _cartMigrationPhysics) return false;
            for (var index = 0; index < _rig.Colliders.Length; index++)
            {
                var collider = _rig.Colliders[index];
                if (!Alive(collider) || collider.enabled != _cartMigrationColliderEnabled[index] ||
                    collider.isTrigger != _cartMigrationColliderTrigger[index]) return false;
            }
            return true;
        }

        internal void QuarantineCartMigration(CartPlayerMigrationContext context)
        {
            // A different held context is left alone. Otherwise the given context is recorded and
            // quarantined, even when nothing was held.
            if (_cartMigration != null && !ReferenceEquals(_cartMigration, context)) return;
            _cartMigration = context;
            _cartMigrationQuarantined = true;
        }

        /// <summary>
        /// Attaches the native life owner before activation so later movement can defer to
        /// knock-down and get-up.
        /// </summary>
        internal bool TryBindLife(PlayerBridge bridge, PlayerLifePresentation owner,
            out string detail)
        {
            detail = "Bind the exact source life owner while movement and its bridge are prepared and inactive.";
            // Binding needs the owning thread, a prepared but inactive, non-starting movement, a
            // client bridge without gameplay running, no existing owner, and a fresh owner: not
            // failed, not blocking, completion sequence 0, outside any physics step or open
            // boundary.
            if (Environment.CurrentManagedThreadId != _thread || _disposed || _activated ||
                _starting || !ReferenceEquals(_prepared, this) ||
                !ReferenceEquals(bridge, _bridge) || _bridge.IsDisposed || _bridge.IsServer ||
                _bridge.IsGameplayActive || _life != null || owner == null ||
                owner.IsDisposed || owner.FailureReason != null ||
                owner.BlocksMovement || owner.CompletedSequence != 0UL ||
                Time.inFixedTimeStep || _insideFixed || _awaitingPhysics) return false;
            try
            {
                if (!owner.TryValidateRig(bridge, _rig.Character, out detail)) return false;
                if (!RetainedTargetCurrent(true))
                { detail = "The prepared movement rig no longer matches its retained objects and topology."; return false; }
                _life = owner;
                // The baseline completion sequence, which is 0 by the precondition.
                // HoldLifeMovement treats any later value as a finished get-up.
                _lifeCompletedSequence = owner.CompletedSequence;
                detail = "Exact native life owner bound without starting callbacks, movement or presentation.";
                return true;
            }
            catch (Exception error)
            {
                detail = "Movement life binding refused (" + error.Message + ").";
                return false;
            }
        }

        /// <summary>
        /// True while the owner is gone, failed or blocking, while movement is held, or after a
        /// completion the hold logic has not yet accepted.
        /// </summary>
        bool LifeMovementBlocked => _life != null &&
            (_life.IsDisposed || _life.FailureReason != null || _life.BlocksMovement ||
             _lifeHeld || _life.CompletedSequence != _lifeCompletedSequence);

        /// <summary>
        /// Life holds are valid only in plain ground movement: no native mode, zipline, transition
        /// or cart hold, the ground key for the current sequence committed, and the bridge target
        /// matching the rig for this owner.
        /// </summary>
        bool LifeCurrent() => !_disposed && _activated &&
            Environment.CurrentManagedThreadId == _thread && _bridge.IsGameplayActive &&
            _life != null && !_life.IsDisposed && _life.FailureReason == null &&
            _nativeMode == null && _transition == null && _deferredNativeExit == null &&
            _zipline == null && !CartMigrationHeld && !_sendingNative &&
            _bridge.IsCommittedMovementMode(NativeModeKey.Ground(_modeSequence)) &&
            _bridge.TryReadCurrentTarget(out var targetNow) && _rig.MatchesLife(targetNow, _bridge, _life);

        /// <summary>
        /// Returns true when movement must pause this call and false when it may proceed. It enters
        /// a hold while the owner blocks and leaves it only after a validated get-up, which raises
        /// the completion sequence.
        /// </summary>
        bool HoldLifeMovement()
        {
            var owner = _life;
            if (owner == null) return false;
            try
            {
                if (_disposed) return true;
                if (owner.IsDisposed || owner.FailureReason != null)
                { Stop(owner.FailureReason ?? "The retained native life owner retired."); return true; }
                var completed = owner.CompletedSequence;
                // The completion sequence may only grow; a lower value stops prediction.
                if (completed < _lifeCompletedSequence)
                { Stop("The retained native life completion sequence regressed."); return true; }
                if (owner.BlocksMovement)
                {
                    if (!LifeCurrent())
                    { Stop("Native life lost its exact retained ground rig or movement custody."); return true; }
                    // Entering the hold clears prediction once; later blocked calls only recheck
                    // custody.
                    if (!_lifeHeld) { _lifeHeld = true; ClearLifePrediction(); }
                    return true;
                }
                // Normal movement: not held and no new completion.
                if (!_lifeHeld && completed == _lifeCompletedSequence) return false;
                _lifeHeld = true;
                DiscardCapturedStep();
                // Validation waits for a frame update, so fixed steps stay held.
                if (Time.inFixedTimeStep) return true;
                // Released with the same sequence means no get-up finished. With baseline 3, an
                // unblock reporting 3 stops, while 4 continues to validation.
                if (completed == _lifeCompletedSequence)
                { Stop("Native life released movement without a completed get-up sequence."); return true; }

                if (!owner.TryValidateRig(_bridge, _rig.Character, out var validation))
                { Stop(validation ?? "The native life owner no longer validates its retained rig."); return true; }
                // After get-up the rig must be back in plain ground movement with the ground key
                // committed and the target matched, in ground mode or, if allowed, swim mode.
                if (!_bridge.IsGameplayActive || _nativeMode != null || _transition != null ||
                    _deferredNativeExit != null || _zipline != null || CartMigrationHeld ||
                    _sendingNative ||
                    !_bridge.IsCommittedMovementMode(NativeModeKey.Ground(_modeSequence)) ||
                    !_bridge.TryReadCurrentTarget(out var target) || !_rig.Matches(target, true, false) ||
                    (!_rig.GroundMode() && (!_swimmingAllowed || !_rig.SwimMode())))
                { Stop("Native get-up did not restore the exact retained movement rig."); return true; }

                // Block state and sequence are read again after the admission call. A renewed
                // block keeps the hold, and a changed sequence stops.
                var admitted = _groundModeAllowed();
                if (owner.BlocksMovement) return true;
                if (!admitted || owner.CompletedSequence != completed || !Current(true) ||
                    (!_rig.GroundMode() && (!_swimmingAllowed || !_rig.SwimMode())))
                { Stop("Native get-up did not restore the admitted ground movement boundary."); return true; }

                // Prediction from before the hold is dropped, then the new completion becomes the
                // baseline.
                ClearLifePrediction();
                if (_disposed) return true;
                _lifeCompletedSequence = completed;
                _lifeHeld = false;
                return false;
            }
            catch (Exception error)
            { Stop("Retained native life coordination failed (" + error.Message + ")."); return true; }
        }

        /// <summary>
        /// Drops the captured step and prediction epoch, and resets run-press tracking, with -1
        /// meaning no press frame.
        /// </summary>
        void ClearLifePrediction()
        {
            DiscardCapturedStep();
            ClearPredictionEpoch();
            _runPressSequence = 0;
            _runPressFrame = -1;
            _runButtonObserved = false;
        }

        /// <summary>
        /// Turns on zipline routing once per movement, on a client with native modes installed,
        /// outside any native mode, transition, hold or physics step, and with the rig current.
        /// </summary>
        public bool TryEnableZiplineActions(out string detail)
        {
            detail = "Zipline source routing requires the retained original rig and recognized native hooks.";
            if (Environment.CurrentManagedThreadId != _thread || _disposed || _bridge.IsServer ||
                _ziplineEnabled || !_nativeModesInstalled || _nativeMode != null || _transition != null ||
                CartMigrationHeld || Time.inFixedTimeStep || _insideFixed || _awaitingPhysics ||
                !RetainedTargetCurrent(true) || (_activated && !CheckMode())) return false;
            // The flag is set before subscribing, so DisposeZipline in the catch can undo a
            // partial subscription.
            _ziplineEnabled = true;
            try
            {
                _bridge.Retired += DisposeZipline;
                GlobalEvents.OnLateUpdate.Subscribe(ZiplineLateUpdate, 0, false);
                detail = "Original zipline callbacks bound to authenticated transitions and server hook identity.";
                return true;
            }
            catch (Exception error) { DisposeZipline(); detail = "Zipline source binding failed (" + error.GetType().Name + ")."; return false; }
        }

        /// <summary>
        /// Turns a grab on a direct rope zipline into a pending transition from ground. It returns
        /// quietly on any mismatch, leaving the native grab unrecorded.
        /// </summary>
        void QueueZiplineEntry(ZipLineController controller)
        {
            // The committed mode must be ground at the current sequence, and the sequence below
            // uint.MaxValue so the +1 cannot wrap.
            if (_transition != null || _nativeMode != null || _zipline != null || !CheckMode() ||
                !Same(LocalPlayer.PlayerBase, _rig.Root) || _modeSequence == uint.MaxValue ||
                !_bridge.TryGetCommittedMovementMode(out var source) ||
                source != NativeModeKey.Ground(_modeSequence) ||
                !PlayerNativeZiplineRoute.DirectRope(controller) ||
                !controller.PlayerCanGrabZipLine() || !Alive(controller._connectionPoint)) return;
            var action = LocalPlayer.PlayerBase.GetComponentInChildren<PlayerZipLineAction>();
            // The zipline action must belong to this rig, be enabled, not already be riding, and
            // have a finite hanging height.
            if (!OwnsAction(action) || !((Behaviour)action).enabled || action.IsOnZipLine ||
                !float.IsFinite(action._connectedHeightOffset)) return;
            if (!PlayerFlightZipline.TryGetConnectionFrame(controller,
                _rig.Root.transform, out var frameRigPosition, out var frameRigRotation)) return;
            // The destination is chosen from the connection frame's forward direction, and only
            // one of the controller's two anchors is accepted.
            ZipLineAnchor tentativeDestination = controller.GetDestinationAnchor(
                frameRigPosition, frameRigRotation * Vector3.forward);
            if (!Same(tentativeDestination, controller._anchorA) &&
                !Same(tentativeDestination, controller._anchorB)) return;
            // The key encodes the destination anchor, the next sequence and the controller's
            // network id; -1 marks no seat index.
            var key = new NativeModeKey(Same(tentativeDestination, controller._anchorA) ?
                NativeMode.ZiplineToAnchorA : NativeMode.ZiplineToAnchorB,
                source.TransitionSequence + 1u, controller.entity.networkId.PackedValue, -1);
            _zipline = new ZiplineBinding(key, action, controller);
            // Resets the send throttle so the first entry request goes out on the next pump.
            _ziplineNextRequest = 0L;
            _transition = new NativeActionTransition(source, key, action, null, false, false);
            DiscardCapturedStep();
        }

        /// <summary>
        /// Queues a return to ground at the next sequence, but only while riding the bound zipline
        /// and while current.
        /// </summary>
        void QueueZiplineExit()
        {
            if (_transition != null || _zipline == null || !ReferenceEquals(_nativeMode?.Zipline, _zipline) ||
                _modeSequence == uint.MaxValue || !Current(true)) return;
            _transition = new NativeActionTransition(_zipline.Key,
                NativeModeKey.Ground(_modeSequence + 1u), _zipline.Action, null, false, false);
            DiscardCapturedStep();
        }

        /// <summary>
        /// Advances a zipline transition once per frame update, outside physics. It proposes once,
        /// repeats the entry request, waits for approval, applies the native action once, commits,
        /// then binds the zipline mode or resumes ground. Each step returns and retries on the next
        /// call until it succeeds.
        /// </summary>
        void PumpZiplineTransition()
        {
            var transition = _transition;
            var binding = _zipline;
            if (transition == null || binding == null || !IsZiplineMode(transition.NativeKey.Mode) ||
                Time.inFixedTimeStep || _insideFixed || _awaitingPhysics) return;
            if (!RetainedTargetCurrent(true) || !OwnsAction(binding.Action) || binding.Key != transition.NativeKey ||
                !Same(transition.Action, binding.Action))
            { Stop("Zipline transition lost its original source action or retained rig."); return; }
            // A request sequence of 0 means no proposal yet; proposing happens only once per
            // transition.
            if (transition.Proposal.RequestSequence == 0u)
            {
                if (!_bridge.TryProposeMovementTransition(transition.Expected, transition.Requested,
                    out var proposal, out var detail)) { NativeTransitionDetail = detail; return; }
                transition.Proposal = proposal;
            }

            // Until the action is applied, the entry record is resent. After a Queued send the
            // next one waits a quarter second (Stopwatch.Frequency / 4 ticks); WindowFull retries
            // on the next call.
            if (transition.Entering && !transition.Attempted &&
                Stopwatch.GetTimestamp() >= _ziplineNextRequest)
            {
                if (binding.Action._connectedHeightOffset != binding.ConnectedHeightOffset)
                { Stop("The original zipline action's native hanging height changed during admission."); return; }
                var recordIdentity = new PlayerFlightZiplineIdentity(
                    _bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId,
                    binding.Key.TransitionSequence, binding.Key.AnchorNetworkId, 0UL,
                    binding.Key.Mode == NativeMode.ZiplineToAnchorA);
                var entryRecord = new PlayerZiplineRecord(
                    PlayerZiplineRecordKind.EntryRequest, recordIdentity,
                    transition.Proposal.RequestSequence, 0u, Vector3.zero,
                    Quaternion.identity, Vector3.zero, Vector3.zero, Quaternion.identity, false)
                { ConnectedHeightOffset = binding.ConnectedHeightOffset };
                var result = _bridge.SendZiplineRecord(entryRecord);
                if (result != DatagramSendResult.Queued && result !=
                    DatagramSendResult.WindowFull)
                { Stop("Zipline native action profile publication failed: " + result); return; }
                if (result == DatagramSendResult.Queued)
                    _ziplineNextRequest = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 4L;
            }
            if (!transition.Committed)
            {
                if (!_bridge.TryPeekMovementTransitionApproval(out var approval)) return;
                if (approval.Proposal != transition.Proposal)
                { Stop("Zipline approval changed transaction identity."); return; }
                // A rejection is committed so the bridge closes the transaction, and an entry also
                // drops its binding. Nothing native is undone because nothing was applied.
                if (approval.Decision == PlayerModeTransitionDecision.Rejected)
                {
                    if (!_bridge.TryCommitMovementTransition(approval, out var rejectionDetail))
                    { NativeTransitionDetail = rejectionDetail; return; }
                    if (transition.Entering) _zipline = null;
                    ClearPredictionEpoch();
                    _transition = null;
                    NativeTransitionDetail = "Zipline request rejected without replaying a native action.";
                    return;
                }
                if (approval.Decision != PlayerModeTransitionDecision.Approved) return;
                var kind = transition.Entering ? PlayerZiplineRecordKind.Entry :
                    PlayerZiplineRecordKind.Exit;
                // The approved server record must be present before anything native runs.
                if (!_bridge.TryReadZiplineRecord(kind, transition.Proposal, out var record)) return;
                if (!transition.Attempted)
                {
                    if (!PlayerNativeZiplineRoute.DirectRope(binding.Controller) ||
                        binding.Controller.entity.networkId.PackedValue !=
                            record.Identity.ControllerNetworkId || record.Key != binding.Key)
                    { Stop("Approved zipline controller or destination changed before native application."); return; }
                    // Attempted is set before applying, so the native action runs at most once
                    // even if confirmation fails.
                    transition.Attempted = true;
                    // Marks native zipline callbacks triggered by this apply as self-caused for
                    // the duration.
                    _applyingZipline = true;
                    try
                    {
                        if (transition.Entering) ApplyZiplineEntry(binding, record);
                        else ApplyZiplineExit(binding, record);
                    }
                    finally { _applyingZipline = false; }
                    if (_disposed) return;
                }
                if (transition.Entering)
                {
                    if (!binding.Matches(_rig, binding.Key)) { Stop("Native zipline entry was not confirmed; no replay attempted."); return; }
                    transition.NativeCompleted = true;
                }
                else
                {
                    // The exit must have fired its callback and supplied its velocity iterator.
                    if (!_ziplineExitCallback || _ziplineExitRoutine == null)
                    { Stop("Native zipline exit did not produce its exact callback and velocity iterator."); return; }
                    ApplyZiplineExitMotion(transition);
                    if (_disposed) return;
                    // Exit completes only after motion has started and either a force was applied
                    // or the exit finished, and with the rider detached and unparented.
                    if (_ziplineExitMotionSequence == 0u) return;
                    if (_ziplineExitForceSequence == 0u && !_ziplineExitCompleted) return;
                    if (binding.Action.IsOnZipLine || _rig.Root.transform.parent != null)
                    { Stop("Native zipline exit cleanup was not confirmed."); return; }
                    transition.NativeCompleted = true;
                }
                // The bridge commit happens only after native completion is confirmed.
                if (!_bridge.TryCommitMovementTransition(approval, out var transitionDetail))
                { NativeTransitionDetail = transitionDetail; return; }
                transition.Committed = true;
            }

            // Rebinding runs every call until it succeeds, with the transition kept so the status
            // keeps being reported.
            if (transition.Entering)
            {
                if (CanBindNative(binding.Key) &&
                    BindNative(new NativeBinding(binding.Key, _rig, binding), out var localDetail))
                { NativeTransitionDetail = localDetail; _transition = null; }
                else NativeTransitionDetail = "Zipline action completed; awaiting exact native movement binding.";
            }
            else if (TryResumeGround(transition.Requested.TransitionSequence, out var resumeDetail))
            { _transition = null; NativeTransitionDetail = resumeDetail; }
            else NativeTransitionDetail = resumeDetail;
        }
    }
}
