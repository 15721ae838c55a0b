/*
 * Lets a server-side animation binding take temporary control of an actor's Animator for climbing
 * and then hand it back. TryAcquireClimbRootMotion creates a lease that saves the Animator's
 * update and culling modes, switches to physics-timed, always-animating root motion with the clock
 * at speed zero, and restores the captured layers and parameters. TryCaptureClimbHandoff stores a
 * snapshot on the held lease, and TryValidateClimbHandoff checks it against the live Animator.
 * TryReleaseClimbRootMotion needs that handoff, restores the saved modes and ends the lease. Every
 * entry point checks the owning thread and Enter() first, and clears _busy in its finally block.
 */
using System;
using System.IO;
using Bolt;
using UnityEngine;

namespace Dortelio.Sons;
public static partial class PlayerPreservation
{
    internal sealed partial class AnimationRuntimeBinding : IDisposable
    {
        /// <summary>
        /// Acquiring is the zero value, so a new lease starts in it without assignment;
        /// RequireClimbMutationCurrent allows Animator changes only in Acquiring or Releasing.
        /// </summary>
        private enum ClimbLeasePhase { Acquiring, Held, Releasing, Faulted, Released }

        /// <summary>
        /// One lease per binding, held in _climbLease. It records the Animator's update and culling
        /// modes at construction so that release can put them back.
        /// </summary>
        private sealed class ClimbRootMotionLease
        {
            internal readonly PlayerClimbMotor Motor;
            internal readonly PlayerClimbDriver Driver;
            internal readonly PlayerClientMovement.NativeModeKey Key;
            internal readonly int DriverInstance, ControllerInstance;
            internal readonly AnimatorUpdateMode UpdateMode;
            internal readonly AnimatorCullingMode CullingMode;
            /// <summary>
            /// Left at the default Acquiring by the constructor; the acquire and release methods
            /// move it on.
            /// </summary>
            internal ClimbLeasePhase Phase;
            internal bool Evaluating;
            /// <summary>
            /// Snapshot taken by TryCaptureClimbHandoff; release refuses to run while it is null.
            /// </summary>
            internal AnimationData Handoff;

            internal ClimbRootMotionLease(PlayerClimbMotor motor, PlayerClimbDriver driver, Animator animator)
            {
                Motor = motor; Driver = driver; Key = motor.Key;
                DriverInstance = driver.GetInstanceID();
                ControllerInstance = animator.runtimeAnimatorController.GetInstanceID();
                UpdateMode = animator.updateMode;
                CullingMode = animator.cullingMode;
            }
        }

        private sealed record Parameter(Scalar Field, int Hash, AnimatorControllerParameterType Kind,
            int PropertyIndex, NetworkProperty_Mecanim? Property, int StorageOffset);

        private sealed record Layer(MecanimLayerConfig Configuration, int Index, string Name, bool SyncWeight);

        internal bool TryAcquireClimbRootMotion(PlayerClimbMotor motor, PlayerClimbDriver driver, out string detail)
        {
            // Callers that fail the thread check or Enter() get this default message unchanged.
            detail = "Climb requires its active server animation binding and a drained settled action boundary.";
            if (_thread != Environment.CurrentManagedThreadId || !Enter()) return false;
            bool attachmentBegun = false;
            ClimbRootMotionLease lease = null;
            try
            {
                Validate(true, true);
                Require(IsServer && _climbLease == null && ClimbBridgeCurrent() && _continuationDepth == 0 &&
                    !HasActiveNativeAnimationCall && !Time.inFixedTimeStep && motor != null && driver != null &&
                    motor.IsExecuting && motor.IsPaused && motor.MatchesAnimationLease(this, _climbBridge, Animator,
                        _controller, driver, motor.Key, false),
                    "Climb preparation does not match the active server binding and committed actor mode.");

                // Position and rotation are read before any Animator change, so the check after
                // restoration can prove the zero-delta update did not move the transform.
                var preAcquisition = CaptureClimbSnapshot();
                var transform = _entity.transform;
                Vector3 position = transform.position;
                Quaternion rotation = transform.rotation;
                // The lease is published before the mutations because each
                // RequireClimbMutationCurrent call reads _climbLease.
                _climbLease = lease = new ClimbRootMotionLease(motor, driver, Animator);
                ValidateClimbRootMotion();
                // From here on a failure faults the lease instead of discarding it, because
                // Animator settings may already have changed.
                attachmentBegun = true;
                // Speed goes to zero first so later evaluations advance no animation time.
                Animator.speed = 0; RequireClimbMutationCurrent();
                Animator.updateMode = AnimatorUpdateMode.AnimatePhysics; RequireClimbMutationCurrent();
                Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; RequireClimbMutationCurrent();
                Animator.applyRootMotion = true;
                RestoreClimbSnapshot(preAcquisition, true, AnimatorUpdateMode.AnimatePhysics, AnimatorCullingMode.AlwaysAnimate);
                Require(position.Equals(transform.position) && rotation.Equals(transform.rotation),
                    "Climb animation restoration moved the actor outside its physics consumer.");
                lease.Phase = ClimbLeasePhase.Held;
                Validate(true, true);
                detail = "Exact climb root-motion lease acquired; all settled layers and parameters restored with the clock paused.";
                return true;
            }
            catch (Exception exception)
            {
                // Before any Animator change, only our own lease is cleared, which leaves the
                // binding able to try again. After a change, the lease stays in place and is
                // marked Faulted.
                if (attachmentBegun) FailClimbLease();
                else if (lease != null && ReferenceEquals(_climbLease, lease)) _climbLease = null;
                detail = Describe(exception);
                return false;
            }
            finally { _busy = false; }
        }

        internal bool TryCaptureClimbHandoff(PlayerClimbMotor motor, out string detail)
        {
            detail = "The exact paused climb lease is required for an animation handoff.";
            if (_thread != Environment.CurrentManagedThreadId || !Enter()) return false;
            try
            {
                // The default detail text also serves as the failure message when the guard fails.
                Require(_climbLease?.Phase == ClimbLeasePhase.Held && ReferenceEquals(_climbLease.Motor, motor) && motor.IsPaused && motor.IsExecuting && Animator.speed == 0, detail);
                Validate(true, true);
                AnimationData captured = CaptureClimbSnapshot();
                // Capturing again replaces any earlier handoff on the same lease.
                _climbLease.Handoff = captured;
                detail = "All settled climb layers and parameters captured for this same-lease cancellation boundary.";
                return true;
            }
            catch (Exception exception) { detail = Describe(exception); return false; }
            finally { _busy = false; }
        }

        internal bool TryValidateClimbHandoff(PlayerClimbMotor motor)
        {
            if (_thread != Environment.CurrentManagedThreadId || !Enter()) return false;
            try
            {
                // Exceptions are swallowed, so callers only learn pass or fail.
                Require(_climbLease?.Phase == ClimbLeasePhase.Held && ReferenceEquals(_climbLease.Motor, motor) &&
                    _climbLease.Handoff != null && motor.IsPaused, "No exact climb animation handoff remains.");
                Validate(true, true);
                // Compares the stored handoff with a fresh capture of the live Animator.
                VerifyAnimation(_climbLease.Handoff, CaptureAnimation(_entity, _state, Animator));
                Validate(true, true);
                return true;
            }
            catch (Exception) { return false; }
            finally { _busy = false; }
        }

        internal bool TryReleaseClimbRootMotion(PlayerClimbMotor motor, uint committedExitSequence, out string detail)
        {
            detail = "Climb release requires a drained native exit and its exact next committed ground mode.";
            if (_thread != Environment.CurrentManagedThreadId || !Enter()) return false;
            bool mutationBegun = false;
            ClimbRootMotionLease lease = _climbLease;
            try
            {
                // The MaxValue guard stops the +1 from wrapping. A lease keyed at sequence 41
                // accepts only exit 42, but one at uint.MaxValue would otherwise accept 0.
                Require(lease != null && lease.Phase == ClimbLeasePhase.Held && ReferenceEquals(lease.Motor, motor) && lease.Handoff != null &&
                    lease.Key.TransitionSequence != uint.MaxValue && committedExitSequence == lease.Key.TransitionSequence + 1 &&
                    motor.IsExecuting && motor.IsPaused && Animator.speed == 0 && !Time.inFixedTimeStep && _continuationDepth == 0 && !HasActiveNativeAnimationCall &&
                    motor.MatchesAnimationLease(this, _climbBridge, Animator, _controller, lease.Driver, lease.Key, true), detail);
                // Marking Releasing both allows the mutation calls below and lets the catch block
                // return the lease to Held if nothing has changed yet.
                lease.Phase = ClimbLeasePhase.Releasing;
                Validate(true, true);
                AnimationData preRelease = CaptureClimbSnapshot();
                var entityTransform = _entity.transform;
                Vector3 position = entityTransform.position; Quaternion rotation = entityTransform.rotation;
                RequireClimbMutationCurrent();
                mutationBegun = true;
                Animator.applyRootMotion = false; RequireClimbMutationCurrent();
                Animator.updateMode = lease.UpdateMode; RequireClimbMutationCurrent();
                Animator.cullingMode = lease.CullingMode;
                RestoreClimbSnapshot(preRelease, false, lease.UpdateMode, lease.CullingMode);
                Require(position.Equals(entityTransform.position) && rotation.Equals(entityTransform.rotation),
                    "Ground animation restoration moved the actor outside its physics consumer.");
                // The lease is dropped before the final Validate. If that Validate throws, the
                // catch block puts the lease back so it can be marked Faulted.
                lease.Phase = ClimbLeasePhase.Released; _climbLease = null;
                Validate(true, true);
                detail = "Climb root motion released; current settled exit animation preserved and left paused for ground activation.";
                return true;
            }
            catch (Exception exception)
            {
                if (mutationBegun) { _climbLease = lease; FailClimbLease(); }
                else if (lease != null && lease.Phase == ClimbLeasePhase.Releasing) lease.Phase = ClimbLeasePhase.Held;
                detail = Describe(exception);
                return false;
            }
            finally { _busy = false; }
        }

        private void RequireClimbMutationCurrent()
        {
            Require(_climbLease != null && (_climbLease.Phase == ClimbLeasePhase.Acquiring ||
                _climbLease.Phase == ClimbLeasePhase.Releasing), "No exact climb settings operation is active.");
            Validate(true, false);
        }

        /// <summary>
        /// The returned snapshot is the decoded copy of an encode/decode round trip, checked
        /// against a second live capture, so only data that survives encoding gets restored.
        /// </summary>
        private AnimationData CaptureClimbSnapshot()
        {
            var encoded = CaptureAnimation(_entity, _state, Animator);
            AnimationData decoded = DecodeAnimation(EncodeAnimation(encoded), _id);
            VerifyAnimation(decoded, CaptureAnimation(_entity, _state, Animator));
            Validate(true, true);
            return decoded;
        }

        private void RestoreClimbSnapshot(AnimationData snapshot, bool rootMotion,
            AnimatorUpdateMode updateMode, AnimatorCullingMode cullingMode)
        {
            RequireClimbMutationCurrent();
            Animator.speed = 0;
            // The clone keeps the caller's snapshot unchanged. The reader skips three strings and
            // a boolean, and the writer, sharing the stream position, then overwrites the next
            // root-motion, update-mode and culling-mode fields with the target settings.
            byte[] schema = (byte[])snapshot.ControllerSchema.Clone();
            using (MemoryStream stream = new(schema, true))
            using (BinaryReader reader = new(stream, Utf8, true))
            using (BinaryWriter writer = new(stream, Utf8, true))
            {
                ReadString(reader); ReadString(reader); ReadString(reader); ReadBoolean(reader);
                writer.Write(rootMotion); writer.Write((int)updateMode); writer.Write((int)cullingMode);
            }
            ValidateControllerSchema(schema);
            // The expected snapshot differs from the captured one only in the rewritten schema and
            // a speed of zero.
            var expected = snapshot with { ControllerSchema = schema, Speed = 0 };
            AnimationData current = CaptureAnimation(_entity, _state, Animator);
            RequireAnimationSchema(expected, current);
            // A layer captured with state 0 must still have none. Any other captured state must
            // exist in the controller before any playback starts.
            for (int index = 0; index < expected.Layers.Length; index++)
                Require(expected.Layers[index].State == 0 ? current.Layers[index].State == 0 :
                    Animator.HasState(index, expected.Layers[index].State), "A captured climb layer state is unavailable.");
            foreach (AnimationParameter parameter in expected.Parameters)
            {
                RequireClimbMutationCurrent();
                // Triggers are reset rather than replayed. Parameters flagged Curve are not
                // written.
                if (parameter.Kind == AnimatorControllerParameterType.Trigger)
                    Animator.ResetTrigger(parameter.Hash);
                else if (!parameter.Curve)
                    WriteAnimationParameter(Animator, parameter);
            }
            for (int index = 0; index < expected.Layers.Length; index++)
            {
                RequireClimbMutationCurrent();
                var layer = expected.Layers[index];
                Animator.SetLayerWeight(index, layer.Weight); RequireClimbMutationCurrent();
                // Weight is applied before Play, and layers with state 0 are only reweighted, not
                // replayed.
                if (layer.State != 0) Animator.Play(layer.State, index, layer.Time);
            }
            RequireClimbMutationCurrent();
            var lease = _climbLease; lease.Evaluating = true;
            // A zero-delta update applies the queued Play calls without advancing time. Evaluating
            // is cleared in finally even if Update throws.
            try { Animator.Update(0); } finally { lease.Evaluating = false; }
            RequireClimbMutationCurrent();
            // The final capture must match the expected snapshot, or the restoration fails.
            VerifyAnimation(expected, CaptureAnimation(_entity, _state, Animator));
            RequireClimbMutationCurrent();
        }

        private void FailClimbLease()
        {
            // The lease itself stays in _climbLease as Faulted, so neither acquisition nor release
            // accepts it afterwards.
            _failed = true;
            if (_climbLease != null) _climbLease.Phase = ClimbLeasePhase.Faulted;
        }
    }
    /// <summary>
    /// Mutable data container. Its array and reference fields stay null until a caller assigns
    /// them.
    /// </summary>
    private sealed class StateData
    {
        internal ulong SourceId, RaftId;
        internal int StateType;
        internal int[] Values;
        internal string Name;
        internal Color Color;
        internal Vector3 LoopingPosition;
        internal int[][] Integers;
        internal float[][] Floats;
        internal ItemData[] Items;
        internal WeaponData[] Weapons;
        internal int PerishableState, DismemberType, DismemberSeed;
        internal float PerishableTime;
        internal bool DismemberBloody;
        internal int StoredId, StoredCount, TokenCount;
        internal bool StoredUnique;
        internal ItemTokenData LoadedAmmo;
        internal ItemTokenData[] StoredTokens;
        internal int TransferId, TransferFrom, TransferTo;
        internal TransformData[] Transforms;
    }
    /// <summary>
    /// Record equality compares these scalar members by value. In WeaponData, the generated
    /// equality compares the Mods array by reference.
    /// </summary>
    private sealed record ItemData(int Id, int Bonus, float BonusValue, int IntVal1, float FloatVal1);
    private sealed partial record WeaponData(int ItemId, int[] Mods);
}
