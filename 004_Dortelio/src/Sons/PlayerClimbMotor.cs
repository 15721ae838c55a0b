/*
 * Drives a server-side climb of a committed rope, wall or crane mode by turning animator root
 * motion into rigidbody velocity, one fixed step at a time. TryPrepareCommitted checks the actor,
 * anchor, animator and profile, adds a PlayerClimbDriver and leaves the motor paused.
 * TryActivateRestoredAnimation then starts it. Each step runs in a fixed order: FixedTick picks
 * the input and animation direction, AnimatorMove inside the same physics step sets the body's
 * velocity, and UpdateTick or the next FixedTick runs CompleteStep after physics to build a
 * receipt and any state to publish. TryPrepareHandoff pauses the climb, and the caller then either
 * resumes it or releases it to ground. Enter and Exit stop a call from running inside another one,
 * and any disposal asked for meanwhile is put off until Exit.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Dortelio.Loader;

namespace Dortelio.Sons;

/// <summary>
/// Complete fixed-step climb actor. Exact state/transition/anchor/animation/collision leases are acquired before commit;
/// post-physics receipts are collected first and only then passed through the existing action-input transaction.
/// </summary>
public sealed class PlayerClimbMotor : IDisposable
{
    /// <summary>
    /// The motor writes these three animator parameters, so entry requires each to exist with the
    /// matching type and not be driven by an animation curve.
    /// </summary>
    private static readonly int DirectionId = Animator.StringToHash("climbDirInt");
    private static readonly int TypeId = Animator.StringToHash("climbTypeInt");
    private static readonly int SpeedId = Animator.StringToHash("climbSpeed");
    /// <summary>
    /// Thread that built the motor; OnThread compares against it, and Enter, Dispose and
    /// DriverDisabled return early on any other thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly PlayerBridge _bridge;
    private readonly PlayerPreservation.AnimationRuntimeBinding _animation;
    private readonly PlayerCarrier _carrier;
    private readonly PlayerClimbMotorProfile _profile;
    private readonly BoltEntity _entity;
    private readonly Rigidbody _body;
    private readonly Animator _animator;
    private readonly RuntimeAnimatorController _controller;
    private readonly Transform _anchor;
    /// <summary>
    /// Parent and its native pointer at entry; a zero pointer means the anchor had no live parent,
    /// so CurrentCore then rejects any parent that appears later.
    /// </summary>
    private readonly Transform? _anchorParent;
    private readonly Transform _root;
    /// <summary>
    /// Scale at entry; CurrentCore requires the current lossyScale to equal it exactly, since
    /// anchor-local positions would otherwise map to different world points.
    /// </summary>
    private readonly Vector3 _anchorScale;
    private readonly IntPtr _anchorParentPointer;
    /// <summary>
    /// Instance IDs and scene handle from entry, so a destroyed object that was replaced, or a move
    /// to another scene, fails the identity checks even when the new object is alive.
    /// </summary>
    private readonly int _entityId, _bodyId, _animatorId, _anchorId, _controllerId, _scene;
    // Ownership restore values captured while these Unity native properties are known readable.
    private readonly bool _gravity;
    private readonly float _drag;
    /// <summary>
    /// Speed before entry; activation requires the animation lease to have left the speed at zero
    /// and then writes this value back.
    /// </summary>
    private readonly float _animatorSpeed;
    private PlayerClimbCollision? _collision;
    private PlayerClimbDriver? _driver;
    /// <summary>
    /// Input chosen for the current fixed step; the default has Sequence 0, which means no intent:
    /// root motion and rotation are dropped and no input is committed.
    /// </summary>
    private PlayerClientMovement.NativeInput _input;
    /// <summary>
    /// State waiting to be sent; Motion.Sequence 0 means nothing is waiting, and a WindowFull
    /// result keeps it for another try.
    /// </summary>
    private PlayerClientMovement.NativeState _publication;
    /// <summary>
    /// Body pose relative to the anchor; AnimatorMove rebuilds the starting world position from it,
    /// so the body keeps following an anchor that moves.
    /// </summary>
    private Vector3 _anchorLocalPosition;
    private Quaternion _anchorLocalRotation;
    /// <summary>
    /// Anchor frame taken in AnimatorMove and reused by CompleteStep, so the settled pose is
    /// measured in the same frame the motion was chosen in, even if the anchor has moved since.
    /// </summary>
    private Quaternion _stepAnchorRotation;
    private Matrix4x4 _stepAnchorWorldToLocal;
    /// <summary>
    /// NaN until the first step, so the backwards-time check is skipped once; a repeated fixed time
    /// is ignored as the same step.
    /// </summary>
    private double _fixedTime = double.NaN;
    private float _deltaTime;
    private ulong _step;
    /// <summary>
    /// Highest input sequence already committed; CompleteStep commits only greater sequences, so an
    /// input seen again on a later step is not committed twice.
    /// </summary>
    private uint _committedInput;
    /// <summary>
    /// _busy marks a running entry point, _retirementRequested puts disposal off until Exit or the
    /// next Enter, and _ownsSettings marks that gravity and drag were overridden and must be
    /// restored by ReleaseSettings.
    /// </summary>
    private bool _pending, _rootMotionApplied, _collisionLimited, _paused, _activated, _ownsSettings, _busy, _disposed, _released, _retirementRequested, _disposing;
    private PlayerClimbStepReceipt _receipt;
    private PlayerClimbHandoff _handoff;

    public PlayerClientMovement.NativeModeKey Key { get; }
    public bool IsDisposed => _disposed;
    public bool IsPaused => _paused;
    public bool IsActivated => _activated && !_disposed && !_released && !_retirementRequested && StopReason is null;
    public bool HasPendingStep => _pending;
    public string? StopReason { get; private set; }
    /// <summary>
    /// True while a guarded call or Dispose is running; Dispose uses it to defer itself.
    /// </summary>
    internal bool IsExecuting => _busy || _disposing;

    private PlayerClimbMotor(PlayerBridge bridge, PlayerPreservation.AnimationRuntimeBinding animation,
        PlayerCarrier carrier, Animator animator, Transform anchor, PlayerClientMovement.NativeModeKey key, PlayerClimbMotorProfile profile)
    {
        _bridge = bridge; _animation = animation; _carrier = carrier; _profile = profile; Key = key;
        _entity = carrier.Entity; _root = _entity.transform; _body = carrier.Body; _animator = animator; _controller = animator.runtimeAnimatorController;
        _anchor = anchor; _anchorParent = anchor.parent; _anchorScale = anchor.lossyScale; _anchorParentPointer = Alive(_anchorParent) ? _anchorParent.Pointer : IntPtr.Zero; _entityId = _entity.GetInstanceID();
        _bodyId = _body.GetInstanceID(); _animatorId = animator.GetInstanceID(); _anchorId = anchor.GetInstanceID();
        _controllerId = _controller.GetInstanceID(); _scene = _root.gameObject.scene.handle;
        _gravity = _body.useGravity; _drag = _body.drag; _animatorSpeed = animator.speed;
        // Starting anchor-local pose; activation captures it again from the settled pose.
        _anchorLocalPosition = anchor.InverseTransformPoint(_body.position);
        _anchorLocalRotation = Quaternion.Inverse(anchor.rotation) * _body.rotation;
    }

    public bool TryReadLastStep(out PlayerClimbStepReceipt receipt)
    {
        // A receipt exists only once a step has completed, because _step is increased before the
        // first receipt, so a zero Step means no step yet.
        receipt = default; if (!OnThread() || _disposed || _busy || StopReason is not null || _receipt.Step == 0UL) return false;
        try { if (!Current(true)) return false; receipt = _receipt; return true; } catch (Exception) { return false; }
    }

    internal static bool TryPrepareCommitted(
        PlayerBridge bridge,
        PlayerPreservation.AnimationRuntimeBinding animation,
        PlayerCarrier carrier,
        Animator animator,
        Transform actionOrigin,
        Transform anchor,
        PlayerClientMovement.NativeModeKey key,
        PlayerClimbMotorProfile profile,
        int serverCeilingLayers,
        out PlayerClimbMotor? motor,
        out string detail)
    {
        // This default detail is what every early false returns, unless animation.TryValidate or
        // collision creation replaces it.
        motor = null; detail = "Commit the climb mode and restore its exact server actor/anchor/animation first.";
        // Entry must happen outside a physics step, on the server, for a climb mode that is
        // already committed, with no seat (-1) and non-zero anchor ID and transition sequence.
        if (!GameBuild.IsRecognized || bridge?.IsServer != true || !bridge.IsGameplayActive || Time.inFixedTimeStep ||
            carrier is null || !carrier.IsPhysicsActive || !carrier.IsCurrentForMotor || !Alive(animator) || !Alive(anchor) ||
            !Valid(profile) || key.Mode != profile.Mode || key.AnchorNetworkId == 0UL || key.SeatIndex != -1 ||
            key.TransitionSequence == 0U || !bridge.IsCommittedMovementMode(key) || animation is null ||
            !Same(animation.Animator, animator) || !animation.TryValidate(out detail)) return false;
        try
        {
            // Preserve the complete visual name/hash/clip/root-motion/cull/speed state exactly; this native class is the necessary driver host.
            if (!animator.enabled || !animator.isInitialized || animator.applyRootMotion || !Alive(animator.runtimeAnimatorController) ||
                !float.IsFinite(animator.speed) || animator.speed <= 0f || profile.AnimationLayer >= animator.layerCount ||
                !HasParameter(animator, DirectionId, AnimatorControllerParameterType.Int) ||
                !HasParameter(animator, TypeId, AnimatorControllerParameterType.Int) ||
                !HasParameter(animator, SpeedId, AnimatorControllerParameterType.Float) ||
                animator.GetInteger(TypeId) != profile.NativeClimbType || !float.IsFinite(animator.GetFloat(SpeedId)) ||
                animator.IsParameterControlledByCurve(DirectionId) || animator.IsParameterControlledByCurve(TypeId) ||
                animator.IsParameterControlledByCurve(SpeedId)) return false;
            var root = carrier.Entity.transform;
            // By operator precedence the first two tests group with &&: entry fails if the
            // animator is outside the actor root, if the anchor is the root or inside it, if the
            // root is inside the anchor, or if the body starts outside the profile bounds.
            if (!Same(animator.transform, root) && !animator.transform.IsChildOf(root) || Same(anchor, root) || anchor.IsChildOf(root) || root.IsChildOf(anchor) ||
                !profile.LocalBounds.Contains(anchor.InverseTransformPoint(carrier.Body.position)) ||
                (ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(PlayerClimbDriver)) && animator.GetComponent<PlayerClimbDriver>() is not null))
                return false;
            if (animator.GetComponent<PlayerAnimatorControl>() is not null) return false;
            // Any enabled PlayerAnimatorControl anywhere under the root, inactive children
            // included, blocks entry.
            foreach (var control in root.GetComponentsInChildren<PlayerAnimatorControl>(true))
                if (Alive(control) && control.enabled) return false;
            // Collision is created first, so each later failure before the motor exists disposes
            // it.
            if (!PlayerClimbCollision.TryCreate(bridge, carrier, actionOrigin, serverCeilingLayers, out var collision, out detail)) return false;
            PlayerClimbMotor climb; try { climb = new PlayerClimbMotor(bridge, animation, carrier, animator, anchor, key, profile) { _collision = collision }; }
            catch { collision.Dispose(); throw; }
            if (!climb.Current(false)) { collision.Dispose(); return false; }
            // The motor is assigned here, so the catch below can stop it and the finally can run
            // Exit, which clears this directly set _busy. It stays paused until
            // TryActivateRestoredAnimation.
            motor = climb; climb._busy = true; climb._paused = true;
            // Retirement of the bridge disposes the motor; Dispose removes this handler again.
            bridge.Retired += climb.Dispose;
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(PlayerClimbDriver))) ClassInjector.RegisterTypeInIl2Cpp<PlayerClimbDriver>();
            // The driver goes on the animator's GameObject because Unity delivers OnAnimatorMove
            // only to scripts next to the Animator.
            climb._driver = animator.gameObject.AddComponent<PlayerClimbDriver>(); climb._driver.Bind(climb); climb._ownsSettings = true;
            if (!climb.Current(false)) throw new InvalidOperationException("Climb preparation lost its actor.");
            // With gravity off, drag zero and velocities cleared, only the per-step velocity set
            // from root motion moves the body; ReleaseSettings restores gravity and drag.
            carrier.Body.useGravity = false; carrier.Body.drag = 0f; carrier.Body.velocity = Vector3.zero; carrier.Body.angularVelocity = Vector3.zero;
            if (!animation.TryAcquireClimbRootMotion(climb, climb._driver, out detail)) { climb.Stop(detail); return false; }
            if (!climb.Current(false) || !animation.TryValidateClimbMotor(climb)) { climb.Stop("Climb ownership changed during entry."); detail = climb.StopReason; return false; }
            detail = "Committed actor climb prepared; exact animation lease restored all settled state and remains paused for activation."; return true;
        }
        catch (Exception error) { detail = $"Climb motor entry failed ({error.GetType().Name})."; motor?.Stop(detail); return false; }
        finally { motor?.Exit(); }
    }

    /// <summary>
    /// Activates a paused motor only after the exact restored animation still matches its typed resource aggregate's
    /// cached state hash and settled clip time, then restores normal speed and captures only the settled pose.
    /// This is called immediately after public server actor activation and before any client movement acknowledgement.
    /// </summary>
    internal bool TryActivateRestoredAnimation(int expectedStateHash, float expectedNormalizedTime, out string detail)
    {
        detail = "Activate the exact prepared and restored climb animation outside physics.";
        if (!Enter()) return false;
        try
        {
            // The lease must have switched on root motion, AnimatePhysics and AlwaysAnimate with
            // speed zero; AnimatePhysics makes OnAnimatorMove run inside the fixed step, which
            // AnimatorMove checks for.
            if (!_paused || _activated || StopReason is not null || Time.inFixedTimeStep || !Current(false) ||
                expectedStateHash == 0 || !float.IsFinite(expectedNormalizedTime) || !_ownsSettings ||
                !Alive(_driver) || !_driver!.IsBoundTo(this) || !_animation.TryValidateClimbMotor(this) ||
                !_animator.applyRootMotion || _animator.speed != 0f || _animator.updateMode != AnimatorUpdateMode.AnimatePhysics ||
                _animator.cullingMode != AnimatorCullingMode.AlwaysAnimate ||
                _animator.GetInteger(TypeId) != _profile.NativeClimbType) return false;
            // A transition on any layer means the state is not settled, so its hash and time
            // cannot be compared.
            for (int layer = 0; layer < _animator.layerCount; layer++) if (_animator.IsInTransition(layer)) return false;
            var state = _animator.GetCurrentAnimatorStateInfo(_profile.AnimationLayer);
            // For example, expecting 0.5 allows actual values within 1e-5 of it; see
            // AnimationTimeMatches.
            if (state.fullPathHash != expectedStateHash || !AnimationTimeMatches(state.normalizedTime, expectedNormalizedTime) ||
                !_profile.LocalBounds.Contains(_anchor.InverseTransformPoint(_body.position))) return false;
            // No player input may select the first climb clip; the native state is already settled.
            _animator.SetInteger(DirectionId, 0);
            // Each native write is followed by a check, so a change of ownership during the write
            // throws into the catch and stops the motor.
            if (!Current(false) || !_animation.TryValidateClimbMotor(this)) throw new InvalidOperationException("Climb activation was retired.");
            _animator.SetFloat(SpeedId, _profile.ClimbSpeed);
            if (!Current(true)) throw new InvalidOperationException("Climb activation lost its settings.");
            // Speed is restored last, so the clip resumes with direction and climb speed already
            // set.
            _animator.speed = _animatorSpeed;
            if (!Current(true)) { Stop("Climb animation activation lost its exact actor binding."); detail = StopReason!; return false; }
            // The baseline is taken again from the settled pose, so the first step starts from the
            // restored position, not the entry one.
            _anchorLocalPosition = _anchor.InverseTransformPoint(_body.position);
            _anchorLocalRotation = Quaternion.Inverse(_anchor.rotation) * _body.rotation;
            _activated = true; _paused = false; detail = "Restored actor climb activated with typed input and post-physics receipts."; return true;
        }
        catch (Exception error) { Stop($"Climb activation failed ({error.GetType().Name})."); detail = StopReason!; return false; }
        finally { Exit(); }
    }

    internal void FixedTick()
    {
        if (!Enter()) return;
        try
        {
            // When several fixed steps run in one frame, Update does not run between them, so a
            // step still pending from the previous one is completed here first.
            if (_paused || StopReason is not null) return;
            if (!Current(true)) { Stop("Climb actor, anchor, mode or animation lifetime changed."); return; }
            // A repeated fixed time counts as the same step and does nothing.
            double now = Time.fixedTimeAsDouble; if (!double.IsFinite(now) || now == _fixedTime) return;
            if (!double.IsNaN(_fixedTime) && now < _fixedTime) { Stop("Climb simulation time moved backwards."); return; }
            if (_pending && !CompleteStep()) return;
            // CompleteStep can commit the action-phase ladder/exit transition; never overwrite its native controller choice
            // with a speculative current-axis sample from this fixed step.
            if (!_bridge.IsCommittedMovementMode(Key)) return;
            float delta = Time.fixedDeltaTime;
            // Steps longer than 0.1 s are refused, and the step counter must not wrap.
            if (!float.IsFinite(delta) || delta <= 0f || delta > .1f || _step == ulong.MaxValue) { Stop("Unsupported climb fixed-step timing."); return; }
            _input = default;
            // The waiting input is checked before it is read. If none is waiting, _input stays
            // default and the step still runs with no intent.
            if (_bridge.TryPeekCurrentNativeInput(out var peeked))
            {
                if (!ValidInput(peeked)) { Stop("Climb input does not match the committed actor mode."); return; }
                if (_bridge.TryReadCurrentNativeInput(out var input))
                {
                    if (!ValidInput(input)) { Stop("Climb selected input changed mode."); return; }
                    _input = input;
                }
            }
            // This opens a new step: root motion is not yet applied, so CompleteStep stops the
            // motor unless AnimatorMove runs for it.
            _fixedTime = now; _deltaTime = delta; _step++; _rootMotionApplied = _collisionLimited = false; _pending = true;
            // Track held axes even during action-only presentation while leaving no-input physics publications empty.
            float desired = _input.Input.Sequence == 0U ? 0f : _input.Input.Movement.y;
            // Example with InputDeadZone 0.2: y 0.5 gives 1, y −0.1 gives 0, y −0.9 gives −1. The
            // x axis is never used.
            int state = Mathf.Abs(desired) <= _profile.InputDeadZone ? 0 : (desired > 0f ? 1 : -1);
            _animator.SetInteger(DirectionId, state); if (!Current(true)) { Stop("Climb ownership changed while selecting its animation input."); return; }
            // Rigidbody is swept, interpolated independently and serialized by the verified actor contract. All pose
            // publication therefore comes from settled physics; never additionally integrate or set root transforms.
            _body.velocity = Vector3.zero; _body.angularVelocity = Vector3.zero;
        }
        catch (Exception error) { Stop($"Climb fixed step failed ({error.GetType().Name})."); }
        finally { Exit(); }
    }

    internal void AnimatorMove()
    {
        // During the binding's restore evaluation the callback is ignored before Enter, so it
        // neither moves the body nor marks the motor busy.
        if (_animation.IsClimbRestoreEvaluation(this, _driver)) return;
        if (!Enter()) return; try
        {
            if (_paused || StopReason is not null) return;
        // Root motion is accepted only once, inside the same physics step that FixedTick opened.
        if (!Current(true) || !_pending || !Time.inFixedTimeStep || _fixedTime != Time.fixedTimeAsDouble || _rootMotionApplied) { Stop("Climb animator evaluation did not match its selected physics step."); return; }
        Vector3 delta = _animator.deltaPosition;
        // Example: MaximumRootMotionSpeed 3 and delta time 0.02 allow at most 0.06 m per step.
        if (!Finite(delta) || delta.magnitude > _profile.MaximumRootMotionSpeed * _deltaTime) { Stop("Climb animation produced an invalid root-motion delta."); return; }
        // With no intent the animation delta is dropped, but the pull back to the anchor-relative
        // pose below still applies.
        if (_input.Input.Sequence == 0U) delta = Vector3.zero;
        Vector3 start = _anchor.TransformPoint(_anchorLocalPosition);
        _stepAnchorWorldToLocal = _anchor.worldToLocalMatrix;
        _stepAnchorRotation = _anchor.rotation;
        // Desired motion is the correction from the body to its anchor-relative position plus the
        // animation delta; if the anchor rose 0.1 m and delta is zero, desired is 0.1 m up.
        Vector3 desired = start - _body.position + delta;
        Vector3 desiredLocal = _anchor.InverseTransformPoint(_body.position + desired);
        // A target outside the bounds turns into no motion, and the step is marked
        // collision-limited, not stopped.
        if (!Finite(desiredLocal) || !_profile.LocalBounds.Contains(desiredLocal)) { desired = Vector3.zero; _collisionLimited = true; }
        if (!_collision!.TryConstrainRootMotion(desired, _profile.Kind == PlayerClimbKind.Rope, out var actual, out bool limited, out string reason))
        { Stop(reason); return; }
        // Preserve the entry anchor orientation for the complete action. Animation root rotation is not native per-step
        // intent and must not make actor/animation evaluation depend on Unity's frame schedule.
        Quaternion rotation = _stepAnchorRotation * _anchorLocalRotation;
        if (_profile.ApplyRootRotation)
        {
            // Intent-idle physics steps remain motionless to preserve the exact-link/no-input equivalence.
            if (_input.Input.Sequence != 0U) rotation *= _animator.deltaRotation;
        }
        if (!Finite(rotation) || !Current(true)) { Stop("Climb anchor pose changed during animation."); return; }
        // Velocity is set so one physics step covers exactly the allowed motion: 0.03 m over 0.02
        // s gives 1.5 m/s.
        _collisionLimited |= limited; _body.velocity = actual / _deltaTime;
        if (!Current(true)) { Stop("Climb ownership changed while applying root motion."); return; }
        _body.MoveRotation(rotation);   // Completes the lease-validated actor physics authority transaction.
        if (!Current(true)) { Stop("Climb ownership changed before its physics receipt."); return; }
        // CompleteStep requires this flag before it accepts the settled pose.
        _rootMotionApplied = true;
        }
        catch (Exception error) { Stop($"Climb root motion failed ({error.GetType().Name})."); }
        finally { Exit(); }
    }

    internal void UpdateTick()
    {
        if (!Enter()) return;
        try
        {
            if (_paused || StopReason is not null) return;
            if (!Current(true)) { Stop("Climb publication lost its exact animation and physics owner."); return; }
            // Publish runs even when no step completed, so a state held back by a full window is
            // tried again each frame.
            if (_pending && !CompleteStep()) return;
            Publish();
        }
        catch (Exception error) { Stop($"Climb post-physics step failed ({error.GetType().Name})."); }
        finally { Exit(); }
    }

    internal void DriverDisabled()
    {
        if (!OnThread() || _disposed) return;
        // An earlier stop reason is kept; Dispose may itself be put off while a call is running.
        StopReason ??= "The actor's climb root-motion receiver was disabled.";
        Dispose();
    }

    private bool CompleteStep()
    {
        if (!Current(true) || !_rootMotionApplied) { Stop("Climb physics has no matching root-motion evaluation."); return false; }
        Vector3 position = _body.position, velocity = _body.velocity;
        Quaternion rotation = _body.rotation;
        // Measured with the matrix taken in AnimatorMove, not the anchor's current frame.
        Vector3 localPosition = _stepAnchorWorldToLocal.MultiplyPoint3x4(position);
        if (!Finite(position) || !Finite(velocity) || !Finite(rotation) || !Finite(localPosition) || !_profile.LocalBounds.Contains(localPosition)) { Stop("Climb physics returned a non-finite or out-of-bounds pose."); return false; }
        // Only a sequence newer than the last committed one is committed; no input or a repeated
        // one leaves this false.
        bool input = _input.Input.Sequence > _committedInput;
        if (input && !_bridge.TryCommitSimulatedNativeInput(Key, _input.Input.Sequence)) { Stop("The exact climb input receipt expired or was replaced before physics completed."); return false; }
        if (!Current(true)) { Stop("Climb ownership changed during input receipt commit."); return false; }
        if (input) _committedInput = _input.Input.Sequence;
        // The settled pose becomes the baseline the next AnimatorMove starts from, so motion cut
        // short by collision is not carried forward.
        _anchorLocalPosition = localPosition; _anchorLocalRotation = Quaternion.Inverse(_stepAnchorRotation) * rotation;
        // A receipt is recorded for every completed step, including steps with no input.
        _receipt = new PlayerClimbStepReceipt(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, Key, _step, _fixedTime, _input.Input.Sequence, input, _collisionLimited, position, rotation, velocity, localPosition);
        _pending = false;
        // Only steps that committed new input produce a publication, and it replaces any state
        // from an earlier step that is still unsent.
        if (input)
        {
            // Guards the +1 below against wrapping.
            if (_bridge.LastSentStateSequence == uint.MaxValue) { Stop("Climb publication sequence is exhausted."); return false; }
            // Transport state rotations remain in the canonical quaternion hemisphere.
            if (rotation.w < 0f || (rotation.w == 0f && (rotation.x < 0f || (rotation.x == 0f && (rotation.y < 0f || (rotation.y == 0f && rotation.z < 0f)))))) rotation = new Quaternion(-rotation.x, -rotation.y, -rotation.z, -rotation.w);
            // Numbered one past the last sent state and tagged with the current transition
            // sequence.
            var motion = new PlayerMotionState(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, _bridge.LastSentStateSequence + 1U, _committedInput, position, rotation, velocity, PlayerMotionFlags.None)
                { MovementTransitionSequence = Key.TransitionSequence };
            _publication = new PlayerClientMovement.NativeState(Key, motion);
        }
        return true;
    }

    /// <summary>
    /// Queued clears the waiting state, WindowFull keeps it for the next UpdateTick, and any other
    /// result stops the motor.
    /// </summary>
    private void Publish()
    {
        if (_publication.Motion.Sequence == 0U) return;
        var result = _bridge.SendNativeState(_publication);
        if (result == DatagramSendResult.WindowFull) return;
        if (result != DatagramSendResult.Queued) { Stop($"Climb state publication failed ({result})."); return; }
        _publication = default;
    }

    internal bool TryPrepareHandoff(out PlayerClimbHandoff handoff, out string detail)
    {
        handoff = default; detail = "Climb handoff requires a settled animation and completed input/publication boundary.";
        if (!Enter()) return false;
        try
        {
            // A handoff needs a clean boundary: no step waiting to complete and no unsent state.
            if (_paused || !_activated || StopReason is not null || Time.inFixedTimeStep || !Current(true) || _pending || _publication.Motion.Sequence != 0U) return false;
            for (int layer = 0; layer < _animator.layerCount; layer++) if (_animator.IsInTransition(layer)) return false;
            var state = _animator.GetCurrentAnimatorStateInfo(_profile.AnimationLayer);
            if (!float.IsFinite(state.normalizedTime)) return false;
            // Captures the anchor-relative pose, velocity, animation state, clip time and speed;
            // TryResumeCommitted accepts only a handoff equal to this one.
            _handoff = new PlayerClimbHandoff(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, Key, _step, _committedInput,
                _anchor.InverseTransformPoint(_body.position), Quaternion.Inverse(_anchor.rotation) * _body.rotation, _body.velocity,
                state.fullPathHash, state.normalizedTime, _animator.speed);
            // Pausing first makes FixedTick and UpdateTick return early before the animator and
            // body are frozen.
            _paused = true; _animator.speed = 0f; if (!Current(true)) { Stop("Climb handoff lost its exact animation owner."); return false; }
            _body.velocity = Vector3.zero; _body.angularVelocity = Vector3.zero;
            if (!_animation.TryCaptureClimbHandoff(this, out detail)) { Stop(detail); return false; }
            handoff = _handoff; detail = "Actor climb paused at an exact input/animation boundary; aggregate snapshot and exit commit remain explicit.";
            return true;
        }
        catch (Exception error) { Stop($"Climb handoff failed ({error.GetType().Name})."); detail = StopReason!; return false; }
        finally { Exit(); }
    }

    internal bool TryResumeCommitted(PlayerClimbHandoff handoff, out string detail)
    {
        detail = "Only this exact paused actor/anchor receipt can resume this motor.";
        if (!Enter()) return false;
        try
        {
            if (!_paused || StopReason is not null || Time.inFixedTimeStep || handoff != _handoff || !_activated || !Current(true) || _animator.speed != 0f || !_animation.TryValidateClimbHandoff(this)) return false;
            var state = _animator.GetCurrentAnimatorStateInfo(_profile.AnimationLayer);
            // Vector3 and Quaternion Equals compare exactly, unlike Unity's approximate ==,
            // because with speed zero and velocity zero nothing should have moved.
            if (state.fullPathHash != handoff.AnimationState || state.normalizedTime != handoff.NormalizedTime ||
                !_anchor.InverseTransformPoint(_body.position).Equals(handoff.AnchorLocalPosition) || !(Quaternion.Inverse(_anchor.rotation) * _body.rotation).Equals(handoff.AnchorLocalRotation)) return false;
            _animator.speed = handoff.AnimatorSpeed; if (!Current(true)) { Stop("Climb ownership changed during cancellation resume."); return false; }
            _anchorLocalPosition = handoff.AnchorLocalPosition; _anchorLocalRotation = handoff.AnchorLocalRotation;
            // Cleared so the first resumed step chooses input again instead of reusing the old
            // sample.
            _input = default; _paused = false; detail = "Exact actor climb resumed; the next step selects current intent again."; return true;
        }
        catch (Exception error) { Stop($"Climb resume failed ({error.GetType().Name})."); detail = StopReason!; return false; }
        finally { Exit(); }
    }

    /// <summary>
    /// Releases a paused climb after the caller has committed the next native ground state. The exact legacy settled
    /// animation is left paused; PlayerCarrier owns any subsequent Ground/Vault clip selection.
    /// </summary>
    internal bool TryReleaseToGround(uint committedExitSequence, out string detail)
    {
        detail = "Pause the climb motor, complete native exit, then commit the exact next ground mode.";
        if (!Enter()) return false;
        try
        {
            // Example: with TransitionSequence 7 the exit must be 8 and Ground(8) committed.
            // ActorCurrent is used in place of Current because the climb mode is no longer
            // committed.
            if (!_paused || !_activated || StopReason is not null || _pending || _publication.Motion.Sequence != 0U ||
                Time.inFixedTimeStep || Key.TransitionSequence == uint.MaxValue || committedExitSequence != Key.TransitionSequence + 1U ||
                !ActorCurrent() || !_bridge.IsCommittedMovementMode(PlayerClientMovement.NativeModeKey.Ground(committedExitSequence))) return false;
            if (!_animation.TryReleaseClimbRootMotion(this, committedExitSequence, out detail)) { Stop(detail); return false; }
            // With _retirementRequested set, the finally's Exit disposes at once unless the
            // binding reports a call in progress, and Dispose then unbinds and destroys the driver
            // because settings are no longer owned.
            ReleaseSettings(); _released = true; _retirementRequested = true;
            detail = "Climb lease and physics released to exact committed ground; settled exit animation preserved and paused for ground activation."; return true;
        }
        catch (Exception error) { Stop($"Climb release failed ({error.GetType().Name})."); detail = StopReason!; return false; }
        finally { Exit(); }
    }

    /// <summary>
    /// Climb input must belong to this key, migration, generation, network ID and transition, have
    /// a non-zero sequence, and carry only finite axes in [−1, 1]; any buttons, DeltaTime, cart or
    /// seat flags reject it.
    /// </summary>
    private bool ValidInput(PlayerClientMovement.NativeInput input) => input.Key == Key && input.Input.MigrationId == _bridge.Plan.Id &&
        input.Input.Generation == _bridge.Plan.Generation && input.Input.NetworkId == _bridge.NetworkId && input.Input.Sequence != 0U &&
        input.Input.MovementTransitionSequence == Key.TransitionSequence && float.IsFinite(input.Input.Movement.x) && float.IsFinite(input.Input.Movement.y) &&
        Mathf.Abs(input.Input.Movement.x) <= 1f && Mathf.Abs(input.Input.Movement.y) <= 1f && input.Input.MoveButtons == 0 &&
        input.Input.DeltaTime == 0f && !input.CartBoost && !input.CartHandBrake && !input.SeatSettled;
    /// <summary>
    /// Compares identities with the IDs captured at entry, not only liveness, so a replacement
    /// animator, controller or body fails.
    /// </summary>
    private bool ActorCurrent(bool requireBridge = true) => !_disposed && !_released && !_retirementRequested && OnThread() && (!requireBridge || (!_bridge.IsDisposed && _bridge.IsGameplayActive && _bridge.TryReadCurrentTarget(out var entity) && Same(entity, _entity))) &&
        BodyCurrent() && Alive(_animator) && _animator.GetInstanceID() == _animatorId && _animator.enabled && _animator.isInitialized && _animator.gameObject.activeInHierarchy &&
        (Same(_animator.transform, _root) || _animator.transform.IsChildOf(_root)) && Alive(_controller) && _controller.GetInstanceID() == _controllerId && Same(_animator.runtimeAnimatorController, _controller) &&
        _root.gameObject.scene.handle == _scene;
    /// <summary>
    /// Checks only the carrier and body, so Stop can still halt the body after the bridge or
    /// animator has changed.
    /// </summary>
    private bool BodyCurrent() => !_disposed && OnThread() && _carrier.IsPhysicsActive && _carrier.IsCurrentForMotor && Alive(_entity) && _entity.GetInstanceID() == _entityId && Same(_entity.transform, _root) && Same(_carrier.Body, _body) && _body.GetInstanceID() == _bodyId &&
        !_body.isKinematic && _body.detectCollisions && _carrier.PrimaryCollider.enabled && !_carrier.PrimaryCollider.isTrigger && _root.gameObject.scene.handle == _scene;
    /// <summary>
    /// Current(false) checks the actor and anchor before settings exist; Current(true) also needs
    /// the applied settings and the animation binding's approval.
    /// </summary>
    private bool Current(bool owned) => CurrentCore(owned)
        && (!owned || _animation.TryValidateClimbMotor(this));

    private bool CurrentCore(bool owned)
    {
        if (!ActorCurrent() || !_bridge.IsCommittedMovementMode(Key) || !Alive(_anchor) || _anchor.GetInstanceID() != _anchorId ||
            !_anchor.gameObject.activeInHierarchy || _anchor.gameObject.scene.handle != _scene ||
            _collision?.Matches(_bridge, _carrier) != true) return false;
        var parent = _anchor.parent;
        // With no parent at entry, any live parent fails; otherwise the parent must still be the
        // same object.
        if (_anchorParentPointer == IntPtr.Zero ? Alive(parent) : !Same(parent, _anchorParent)) return false;
        if (!Finite(_anchor.position) || !Finite(_anchor.rotation) ||
            !_anchorScale.Equals(_anchor.lossyScale) || !Finite(_anchor.lossyScale) || _anchor.lossyScale.x <= 0f || _anchor.lossyScale.y <= 0f || _anchor.lossyScale.z <= 0f) return false;
        // Owned checks confirm the settings this motor applied are still in place, including
        // parameters the controller might have changed.
        return !owned || (_ownsSettings && Alive(_driver) && _driver!.isActiveAndEnabled && _driver.IsBoundTo(this) && _animator.applyRootMotion && _animator.updateMode == AnimatorUpdateMode.AnimatePhysics &&
               _animator.cullingMode == AnimatorCullingMode.AlwaysAnimate && !_body.useGravity && _body.drag == 0f &&
               _animator.GetInteger(TypeId) == _profile.NativeClimbType && _animator.GetFloat(SpeedId) == _profile.ClimbSpeed);
    }
    /// <summary>
    /// Each kind pairs with one native mode; the dead zone must lie in [0, 1) and the bounds must
    /// have a finite centre and positive size.
    /// </summary>
    private static bool Valid(PlayerClimbMotorProfile profile) => profile.Kind switch
    {
        PlayerClimbKind.Rope => profile.Mode == PlayerClientMovement.NativeMode.RopeClimb,
        PlayerClimbKind.Wall => profile.Mode == PlayerClientMovement.NativeMode.WallClimb,
        PlayerClimbKind.Crane => profile.Mode == PlayerClientMovement.NativeMode.CraneClimb,
        _ => false
    } && profile.NativeClimbType >= 0 && profile.AnimationLayer >= 0 && float.IsFinite(profile.ClimbSpeed) && profile.ClimbSpeed > 0f &&
        float.IsFinite(profile.InputDeadZone) && profile.InputDeadZone >= 0f && profile.InputDeadZone < 1f &&
        float.IsFinite(profile.MaximumRootMotionSpeed) && profile.MaximumRootMotionSpeed > 0f && Finite(profile.LocalBounds.center) && Finite(profile.LocalBounds.size) && profile.LocalBounds.size.x > 0f && profile.LocalBounds.size.y > 0f && profile.LocalBounds.size.z > 0f;
    private static bool HasParameter(Animator animator, int id, AnimatorControllerParameterType type)
    {
        // The first parameter with a matching hash decides the result; a type mismatch gives
        // false.
        foreach (var parameter in animator.parameters) if (parameter.nameHash == id) return parameter.type == type;
        return false;
    }
    /// <summary>
    /// A call made while another is running, while disposing, or during the binding's climb call
    /// does not run; it marks the motor for retirement instead.
    /// </summary>
    private bool Enter()
    {
        if (!OnThread() || _disposed || _released) return false;
        // A retirement left pending completes on the next guarded call.
        if (_retirementRequested) { Dispose(); return false; }
        if (_busy || _disposing || _animation.ClimbCallInProgress) { _retirementRequested = true; return false; }
        _busy = true; return true;
    }
    private void Exit() { _busy = false; if (_retirementRequested) Dispose(); }
    /// <summary>
    /// For a non-releasing lease it uses CurrentCore(false), which skips the TryValidateClimbMotor
    /// check that Current(true) adds. For release it requires the busy, paused, settled state
    /// TryReleaseToGround checks, with the next ground mode committed.
    /// </summary>
    internal bool MatchesAnimationLease(PlayerPreservation.AnimationRuntimeBinding binding, PlayerBridge bridge, Animator animator, RuntimeAnimatorController controller,
        PlayerClimbDriver driver, PlayerClientMovement.NativeModeKey key, bool releasing)
    {
        if (!ReferenceEquals(_animation, binding) || !ReferenceEquals(_bridge, bridge) || Key != key || StopReason is not null ||
            !_ownsSettings || !Same(animator, _animator) || !Same(controller, _controller) || !ReferenceEquals(driver, _driver) || !Alive(driver) || !driver!.IsBoundTo(this)) return false;
        if (!releasing) return CurrentCore(false);
        return _busy && _paused && _activated && !_pending && _publication.Motion.Sequence == 0U && Key.TransitionSequence != uint.MaxValue &&
            ActorCurrent() && _bridge.IsCommittedMovementMode(PlayerClientMovement.NativeModeKey.Ground(Key.TransitionSequence + 1U));
    }

    private void Stop(string reason)
    {
        // Only the first reason is kept. Stop never disposes; it only halts motion.
        StopReason ??= reason;
        try
        {
            if (!_released && !_disposed && _ownsSettings && BodyCurrent() && _animation.OwnsClimbSafetyStop(this, _driver) &&
                // Never write a safe stop over an independently committed lateral state.
                (_bridge.IsCommittedMovementMode(Key) || (_paused && _activated && !_pending && Key.TransitionSequence != uint.MaxValue &&
                _bridge.IsCommittedMovementMode(PlayerClientMovement.NativeModeKey.Ground(Key.TransitionSequence + 1U))))) { _body.velocity = Vector3.zero; _body.angularVelocity = Vector3.zero; if (Alive(_animator) && _animator.GetInstanceID() == _animatorId) _animator.speed = 0f; }
        }
        catch (Exception) { }
    }
    private void ReleaseSettings()
    {
        if (!_ownsSettings) return;
        // Gravity and drag are restored only once the animation is settled with root motion off,
        // speed zero and the next ground mode committed.
        if (!ActorCurrent() || _animator.applyRootMotion || _animator.speed != 0f || Key.TransitionSequence == uint.MaxValue ||
            !_bridge.IsCommittedMovementMode(PlayerClientMovement.NativeModeKey.Ground(Key.TransitionSequence + 1U)))
            throw new InvalidOperationException("Climb settings cannot release without the exact restored ground animation.");
        _body.useGravity = _gravity; _body.drag = _drag; _ownsSettings = false;
    }
    public void Dispose()
    {
        if (!OnThread() || _disposed) return;
        // Called inside a running call, disposal is only requested and finishes at Exit or the
        // next Enter.
        if (IsExecuting || _animation.ClimbCallInProgress) { _retirementRequested = true; return; }
        _disposing = true;
        try
        {
            // Stop runs before _disposed is set, because its halt is skipped once the motor is
            // disposed.
            Stop("Climb motor retired; aggregate cleanup owns any unfinished native action.");
            _disposed = true; _bridge.Retired -= Dispose; _collision?.Dispose();
            // The driver is unbound, so its own OnDestroy finds no motor, and destroyed only after
            // settings were released.
            if (!_ownsSettings && Alive(_driver)) { _driver!.Unbind(this); UnityEngine.Object.Destroy(_driver!); }
        }
        finally { _disposing = false; }
    }
    private bool OnThread() => Environment.CurrentManagedThreadId == _thread;
    /// <summary>
    /// Example: expecting 0.5, twice the float gap is about 1.2e-7, so the 1e-5 floor applies;
    /// expecting 1000, the gap is about 6.1e-5, giving a tolerance of about 1.22e-4.
    /// </summary>
    private static bool AnimationTimeMatches(float actual, float expected)
    {
        if (!float.IsFinite(actual) || !float.IsFinite(expected)) return false;
        // Keep this tied to IEEE precision instead of admitting a visually distinct frame near a loop boundary.
        float tolerance = MathF.Max(1e-5f, 2f * MathF.Abs(MathF.BitIncrement(expected) - expected));
        return MathF.Abs(actual - expected) <= tolerance;
    }
    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    /// <summary>
    /// Besides finite parts, the quaternion must be near unit length, its squared norm within 0.001
    /// of 1.
    /// </summary>
    private static bool Finite(Quaternion q) => float.IsFinite(q.x) && float.IsFinite(q.y) && float.IsFinite(q.z) && float.IsFinite(q.w) && Mathf.Abs(Quaternion.Dot(q, q) - 1f) < .001f;
    /// <summary>
    /// The last test uses Unity's overloaded null comparison, which also catches a destroyed native
    /// object whose wrapper still exists.
    /// </summary>
    private static bool Alive(UnityEngine.Object? value) => value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero && value != null;
    /// <summary>
    /// Same means the same native pointer and instance ID, both alive.
    /// </summary>
    private static bool Same(UnityEngine.Object? left, UnityEngine.Object? right) => Alive(left) && Alive(right) && left!.Pointer == right!.Pointer && left.GetInstanceID() == right.GetInstanceID();
}
