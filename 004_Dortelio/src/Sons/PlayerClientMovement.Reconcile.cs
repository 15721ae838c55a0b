/*
 * Keeps the locally simulated player body in step with authoritative motion states, and guards the
 * native movement modes that are handed off to game actions. Reconcile asks the history for a
 * bounded correction and checks the start pose, end pose and path with CorrectionClear and
 * ClearAt. It then writes position and velocity to the rigidbody, reads them back, and only then
 * commits the correction to the history. ClimbBinding and ZiplineBinding snapshot a native mode at
 * entry and later re-read it to confirm nothing has drifted. The Bind helpers install Harmony
 * prefixes and postfixes on native action methods.
 */
using System;
using HarmonyLib;
using Bolt;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Gameplay;
using Sons.Gameplay.ZipLines;
using TheForest.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using PlayerHangGliderAction = Sons.Gameplay.PlayerHangGliderAction;
using Quaternion = UnityEngine.Quaternion;
using Rigidbody = UnityEngine.Rigidbody;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Dortelio.Sons;

public sealed partial class PlayerClientMovement : IDisposable
{
    public readonly partial record struct NativeModeKey(NativeMode Mode, uint TransitionSequence, ulong AnchorNetworkId,
        int SeatIndex)
    {
        /// <summary>
        /// A ground key carries no anchor: it uses 0 for the anchor network ID and -1 for the seat
        /// index, and only the transition sequence varies.
        /// </summary>
        public static NativeModeKey Ground(uint transitionSequence = 0) =>
            new(NativeMode.Ground, transitionSequence, 0, -1);
    }

    private readonly record struct SwimJumpObservation(bool Observed, float PreviousTime);

    /// <summary>
    /// Tracks one hand-off between ground movement and a native action. Expected is the mode before
    /// and Requested the mode asked for. Proposal, Attempted, NativeCompleted and Committed are the
    /// only fields the constructor leaves for the owner to set.
    /// </summary>
    private sealed class NativeActionTransition
    {
        internal readonly NativeModeKey Expected;
        internal readonly NativeModeKey Requested;
        internal readonly Behaviour Action;
        internal readonly GolfCartController Cart;
        internal readonly Transform GliderTransform;
        internal readonly bool SendDisconnectEvent;
        internal readonly bool SkipReequip;
        internal PlayerModeTransitionProposal Proposal;
        internal bool Attempted;
        internal bool NativeCompleted;
        internal bool Committed;
        /// <summary>
        /// Any requested mode other than Ground counts as entering; a request for Ground means
        /// leaving.
        /// </summary>
        internal bool Entering => Requested.Mode != NativeMode.Ground;
        /// <summary>
        /// Names the non-ground side of the transition: the requested key when entering, the
        /// expected key when returning to ground.
        /// </summary>
        internal NativeModeKey NativeKey => Entering ? Requested : Expected;

        internal NativeActionTransition(NativeModeKey expected, NativeModeKey requested, Behaviour action,
            GolfCartController cart, bool sendDisconnectEvent, bool skipReequip)
        {
            Expected = expected;
            Requested = requested;
            Action = action;
            Cart = cart;
            SendDisconnectEvent = sendDisconnectEvent;
            SkipReequip = skipReequip;
            // Only a hang-glider action carries a glider transform; for any other action the cast
            // yields null, and so does GliderTransform.
            GliderTransform = action.TryCast<PlayerHangGliderAction>()?._hangGliderTransform;
        }
    }

    /// <summary>
    /// Pops predictions from the ring buffer head while their sequence is covered by the state's
    /// acknowledged input sequence. Example: with queued sequences 5, 6 and 9 and InputSequence 7,
    /// entries 5 and 6 are cleared and the head advances two slots, leaving 9. The state and ack
    /// sequences are recorded even when nothing is retired.
    /// </summary>
    private void RetireNativePredictions(PlayerMotionState state)
    {
        while (_nativeCount > 0 && _nativePredictions[_nativeHead].Sequence <= state.InputSequence) {
            // Resetting the slot to default drops any references the retired entry held.
            _nativePredictions[_nativeHead] = default;
            _nativeHead = (_nativeHead + 1) % _nativePredictions.Length;
            _nativeCount--;
        }

        _lastNativeState = state.Sequence;
        _lastNativeAck = state.InputSequence;
    }

    /// <summary>
    /// Matches only if the motion body's child colliders, inactive ones included, are the same
    /// objects in the same order as those captured in the binding, and each is still attached to
    /// the motion body. Adding, removing or reparenting a collider makes it fail.
    /// </summary>
    private static bool NativeGuideShapeMatches(NativeBinding binding)
    {
        var colliders = binding.MotionBody.GetComponentsInChildren<Collider>(true);
        if (colliders.Length != binding.Colliders.Length) return false;
        for (var i = 0; i < colliders.Length; i++) {
            var current = colliders[i];
            if (!Same(current, binding.Colliders[i]) || !Same(current.attachedRigidbody, binding.MotionBody))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A zero offset needs no check. Only bindings without captured colliders are handled. The
    /// obstacle's bounds give a capsule radius covering the guide's extent, its distance from the
    /// rig root, the guide translation offset and the clearance margin. The capsule from position
    /// to position plus offset may touch only the guide, the player body, or colliders the guide
    /// ignores.
    /// </summary>
    private bool GliderCorrectionClear(NativeBinding binding, Vector3 position, Vector3 offset)
    {
        if (Exact(offset, Vector3.zero)) return true;
        if (binding.Colliders.Length != 0) return false;
        var guide = binding.Obstacle;
        var bounds = guide.bounds;
        var radius = bounds.extents.magnitude + (bounds.center - _rig.Root.transform.position).magnitude +
                     binding.GuideTranslationOffset.magnitude + _limits.Clearance;
        // A radius outside 0.001 to 10 is refused rather than queried.
        if (!Range(radius, .001f, 10)) return false;
        try {
            var count = Physics.OverlapCapsuleNonAlloc(position, position + offset, radius, _overlaps, -1,
                QueryTriggerInteraction.Collide);
            // A count that fills the whole buffer may mean hits were dropped, so it is treated as
            // blocked.
            if (count < 0 || (uint)count >= (uint)_overlaps.Length) return false;
            for (var i = 0; i < count; i++) {
                var other = _overlaps[i];
                if (!Alive(other)) return false;
                if (!Same(other, guide) && !Same(other.attachedRigidbody, _rig.Body) &&
                    !Physics.GetIgnoreLayerCollision(guide.gameObject.layer, other.gameObject.layer) &&
                    !Physics.GetIgnoreCollision(guide, other)) return false;
            }
            return true;
        }
        finally {
            // Clearing the shared buffer in finally drops references to scene colliders on every
            // return path.
            for (var i = 0; i < _overlaps.Length; i++) _overlaps[i] = null!;
        }
    }

    /// <summary>
    /// Compares rotations by the absolute normalized dot product, so q and -q, which are the same
    /// rotation, match. Example: identical unit quaternions give 1, while rotations about 0.16
    /// degrees apart fall below 0.999999.
    /// </summary>
    private static bool SameOrientation(Quaternion left, Quaternion right)
    {
        if (!UnitRotation(left) || !UnitRotation(right)) return false;
        var dot = left.x * right.x + left.y * right.y + left.z * right.z + left.w * right.w;
        var leftLength = left.x * left.x + left.y * left.y + left.z * left.z + left.w * left.w;
        var rightLength = right.x * right.x + right.y * right.y + right.z * right.z + right.w * right.w;
        return MathF.Abs(dot) / MathF.Sqrt(leftLength * rightLength) >= .999999f;
    }

    private void Reconcile(PlayerMotionState state)
    {
        // The state is skipped silently in these cases: a mode transition is pending, gameplay is
        // inactive, the state belongs to another mode sequence, or its input is at or below the
        // ground floor.
        if (_transition != null || !_bridge.IsGameplayActive || state.MovementTransitionSequence != _modeSequence ||
            state.InputSequence <= _groundInputFloor) return;
        // A body whose up vector is not upright cannot be corrected in ground mode.
        if (!Upright(state.Rotation * Vector3.up)) {
            Stop("Authoritative body orientation is outside the supported ground mode.");
            return;
        }

        // The history bounds the correction by the position and velocity limits and returns the
        // offsets in request; nothing is written to the body yet.
        var preflight = _history.TryPrepareCorrection(state, _limits.Position, _limits.Velocity, out var request);
        // A stale state is dropped silently; every status other than Prepared stops
        // movement.
        if (preflight == PlayerCorrectionStatus.StaleState) return;
        if (preflight != PlayerCorrectionStatus.Prepared) {
            Stop("Authoritative state requires resynchronization (" + preflight + ").");
            return;
        }

        // Marks that a write to the body may have happened, so a later exception reports an
        // unconfirmed correction rather than a failed preflight.
        var native = false;
        try {
            if (!CheckMode()) {
                Stop("Retained rig changed before correction.");
                return;
            }
            var body = _rig.Body;
            // The starting pose is captured so the targets can be computed and any change during
            // preflight detected.
            var initialPosition = body.position;
            var initialVelocity = body.velocity;
            var initialRotation = body.rotation;
            var finalPosition = initialPosition + request.PositionOffset;
            var finalVelocity = initialVelocity + request.VelocityOffset;
            if (!Finite(finalPosition) || !Finite(finalVelocity) ||
                !CorrectionClear(initialPosition, initialRotation, request.PositionOffset)) {
                Stop("Bounded correction would cross a collision/trigger or an unsupported body shape.");
                return;
            }
            // The body is re-read after the collision queries so the offsets are applied to
            // exactly the pose that was checked.
            if (!Current(false) || !Exact(body.position, initialPosition) ||
                !Exact(body.velocity, initialVelocity) || !Exact(body.rotation, initialRotation)) {
                Stop("Retained body changed during correction preflight.");
                return;
            }

            // Each offset is written only when non-zero, and Current(false) is checked after each
            // write.
            if (!Exact(request.PositionOffset, Vector3.zero)) {
                native = true;
                body.position = finalPosition;
                if (!Current(false)) {
                    Stop("Retained body retired during position correction.");
                    return;
                }
            }
            if (!Exact(request.VelocityOffset, Vector3.zero)) {
                native = true;
                body.velocity = finalVelocity;
                if (!Current(false)) {
                    Stop("Retained body retired during velocity correction.");
                    return;
                }
            }
            // Requires Current(true) plus an exact readback of the written position and velocity
            // and the unchanged rotation before the history accepts the correction; a failed
            // commit also stops.
            var committed = Current(true) && Exact(body.position, finalPosition) &&
                            Exact(body.velocity, finalVelocity) && Exact(body.rotation, initialRotation);
            if (!committed || !_history.TryCommitCorrection(request)) {
                Stop("Native correction readback is unconfirmed; this history will not be reused.");
                return;
            }
        }
        catch (Exception exception) {
            // The exception is not rethrown. The message records whether the body might already
            // have been written.
            Stop((native ? "Native correction is unconfirmed" : "Correction preflight failed") +
                 " (" + exception.GetType().Name + "); no retry or rollback was attempted.");
        }
    }

    /// <summary>
    /// Approximates the rig by one bounding sphere, where each enabled collider adds its center
    /// offset to its half size. Example: a capsule with center (0,1,0), height 2 and radius 0.5
    /// gives 1 + max(1, 0.5) = 2. Triggers, colliders on other transforms and other shapes refuse
    /// the correction. The start and end poses must be clear, and the body sweep along the offset
    /// must hit nothing.
    /// </summary>
    private bool CorrectionClear(Vector3 position, Quaternion rotation, Vector3 offset)
    {
        if (Exact(offset, Vector3.zero)) return true;
        var radius = 0f;
        var measured = false;
        foreach (var current in _rig.Colliders) {
            if (!current.enabled || !current.gameObject.activeInHierarchy) continue;
            if (!Same(current.transform, _rig.Body.transform) || current.isTrigger) return false;
            float currentRadius;
            var capsule = current.TryCast<CapsuleCollider>();
            var sphere = current.TryCast<SphereCollider>();
            var box = current.TryCast<BoxCollider>();
            if (capsule != null)
                currentRadius =
                    capsule.center.magnitude + MathF.Max(capsule.height * .5f, capsule.radius);
            else if (sphere != null)
                currentRadius = sphere.center.magnitude + sphere.radius;
            else if (box != null) currentRadius = box.center.magnitude + box.size.magnitude * .5f;
            else return false;
            if (!Range(currentRadius, .001f, 10)) return false;
            radius = MathF.Max(radius, currentRadius);
            measured = true;
        }
        // With no enabled collider measured there is no radius, so the correction is refused.
        if (!measured || !ClearAt(position, rotation, radius + _limits.Clearance)) return false;
        var distance = offset.magnitude;
        if (!float.IsFinite(distance) || distance <= 0) return false;
        // The sweep reaches past the offset by the clearance margin and counts triggers as hits.
        if (_rig.Body.SweepTest(offset / distance, out _, distance + _limits.Clearance,
                QueryTriggerInteraction.Collide)) return false;
        return ClearAt(position + offset, rotation, radius + _limits.Clearance);
    }

    /// <summary>
    /// Finds colliders within radius, then tests each enabled rig collider, placed at position and
    /// rotation, for penetration against them. Colliders on the player's own body are skipped, as
    /// are pairs that ignore each other by layer or by pair.
    /// </summary>
    private bool ClearAt(Vector3 position, Quaternion rotation, float radius)
    {
        try {
            var count = Physics.OverlapSphereNonAlloc(position, radius, _overlaps, -1,
                QueryTriggerInteraction.Collide);
            if (count < 0 || (uint)count >= (uint)_overlaps.Length) return false;
            for (var i = 0; i < count; i++) {
                var other = _overlaps[i];
                if (!Alive(other)) return false;
                if (Same(other.attachedRigidbody, _rig.Body)) continue;
                var otherTransform = other.transform;
                var otherPosition = otherTransform.position;
                var otherRotation = otherTransform.rotation;
                var body = other.attachedRigidbody;
                if (body != null) {
                    if (!Alive(body)) return false;
                    var bodyTransform = body.transform;
                    var inverse = Quaternion.Inverse(bodyTransform.rotation);
                    // A collider on a rigidbody is placed from the body's physics pose, keeping
                    // its offset from the body transform, so the test uses the pose the physics
                    // engine holds.
                    otherPosition = body.position + body.rotation * (inverse * (otherPosition - bodyTransform.position));
                    otherRotation = body.rotation * inverse * otherRotation;
                }

                foreach (var mine in _rig.Colliders) {
                    if (!mine.enabled || !mine.gameObject.activeInHierarchy ||
                        Physics.GetIgnoreLayerCollision(mine.gameObject.layer, other.gameObject.layer) ||
                        Physics.GetIgnoreCollision(mine, other)) continue;
                    // Only a positive penetration depth blocks; contact at zero depth passes.
                    if (Physics.ComputePenetration(mine, position, rotation, other, otherPosition, otherRotation,
                        out _, out var distance) && distance > 0) return false;
                }
            }
            return true;
        }
        finally {
            for (var i = 0; i < _overlaps.Length; i++) _overlaps[i] = null!;
        }
    }

    /// <summary>
    /// Compares bitwise-equal components with no tolerance, so any change made by a write shows up;
    /// a NaN component never compares equal.
    /// </summary>
    private static bool Exact(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
    private static bool Exact(Quaternion a, Quaternion b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;

    /// <summary>
    /// Snapshots a climb at entry: the anchor, its local bounds, the validator, the last issued
    /// climb sequence, the rope and gravity-lock flags, and the animator update mode. TryRead
    /// accepts a later readback only if all of these still hold and the climb position lies inside
    /// the bounds in anchor space.
    /// </summary>
    private sealed class ClimbBinding
    {
        private readonly PlayerClientMovement _owner;
        private readonly PlayerClimb _climb;
        private readonly ValidateClimbAnchor _validate;
        private readonly uint _issuedSequence;
        private readonly bool _onRope, _gravityLocked;
        private readonly AnimatorUpdateMode _updateMode;
        internal readonly Transform Anchor;
        internal readonly Bounds LocalBounds;
        internal ClimbBinding(PlayerClientMovement owner, PlayerClimb climb, Transform anchor, Bounds bounds,
            ValidateClimbAnchor validate, PlayerClimbReadback state)
        {
            _owner = owner;
            _climb = climb;
            Anchor = anchor;
            LocalBounds = bounds;
            _validate = validate;
            _issuedSequence = state.LastIssuedSequence;
            _onRope = state.OnRope;
            _gravityLocked = state.GravityLocked;
            _updateMode = owner._rig.Animation._animator.updateMode;
        }

        internal bool TryRead(RetainedRig rig, NativeModeKey key, out PlayerClimbReadback state)
        {
            state = default;
            var plan = _owner._bridge.Plan;
            if (_climb.IsDisposed || !Alive(Anchor) || !Anchor.gameObject.activeInHierarchy ||
                Anchor.gameObject.scene.handle != rig.Root.scene.handle ||
                !UnitScale(Anchor.lossyScale) || Anchor.IsChildOf(rig.Root.transform) ||
                !Finite(Anchor.position) || !UnitRotation(Anchor.rotation) || !_validate(
                    plan.Id, plan.Generation, _owner._bridge.NetworkId, key, Anchor) ||
                !_climb.TryRead(out state, out _) || state.NativeCallUncertain ||
                state.LastIssuedSequence != _issuedSequence || state.AnimatorInTransition ||
                !state.RootMotion || state.OnRope != _onRope || state.GravityLocked != _gravityLocked ||
                rig.Animation._isNetworkPlayer || rig.Animation.cliffClimb ||
                !Alive(rig.Animation._animator) || !rig.Animation._animator.enabled ||
                !rig.Animation._animator.applyRootMotion ||
                rig.Animation._animator.updateMode != _updateMode ||
                _updateMode is not (AnimatorUpdateMode.Normal or AnimatorUpdateMode.AnimatePhysics) ||
                !Finite(state.Position) || !Finite(state.Velocity) || !UnitRotation(state.Rotation) ||
                !LocalBounds.Contains(Anchor.InverseTransformPoint(state.Position))) return false;
            // The active climb flags must fit the mode exactly, with one set and the other two
            // clear. Rope and crane modes also require the reported root or trigger to be the
            // anchor, and any other mode fails.
            return key.Mode switch {
                NativeMode.RopeClimb => state.RopeActive && !state.WallActive && !state.CraneActive &&
                                        Same(state.RopeRoot, Anchor),
                NativeMode.WallClimb => state.WallActive && !state.RopeActive && !state.CraneActive,
                NativeMode.CraneClimb => state.CraneActive && !state.RopeActive && !state.WallActive &&
                                         Same(state.CraneTrigger, Anchor),
                _ => false
            };
        }
    }

    /// <summary>
    /// Records the zipline action, the controller and their instance IDs at entry. Hook, its
    /// instance ID, the delegates, the identity and the rig's local pose are not set by the
    /// constructor.
    /// </summary>
    private sealed class ZiplineBinding
    {
        internal readonly NativeModeKey Key;
        internal readonly PlayerZipLineAction Action;
        internal readonly ZipLineController Controller;
        internal readonly float ConnectedHeightOffset;
        private readonly int _actionId, _controllerId;
        internal PlayerFlightZiplineIdentity Identity;
        internal ZiplineHook? Hook;
        internal int HookInstance;
        internal Vector3 LocalPosition;
        internal Quaternion LocalRotation;
        internal Il2CppSystem.Action<ZiplineHook>? Detached;
        internal nint DetachRequested;
        internal ZiplineBinding(NativeModeKey key, PlayerZipLineAction action, ZipLineController controller)
        {
            Key = key;
            Action = action;
            Controller = controller;
            ConnectedHeightOffset = action._connectedHeightOffset;
            _actionId = action.GetInstanceID();
            _controllerId = controller.GetInstanceID();
        }

        /// <summary>
        /// Passes only if all of these hold: the rider is still the local player, parented to the
        /// same disabled, kinematic, unattached hook heading for the anchor named by the mode; the
        /// delegates still point at the recorded ones; the rig's local pose is unchanged; and the
        /// controller lists the hook exactly once with a non-zero hook network ID.
        /// </summary>
        internal bool Matches(RetainedRig rig, NativeModeKey key)
        {
            if (key != Key || !Alive(Action) || Action.GetInstanceID() != _actionId || !Action.IsOnZipLine ||
                !Same(Action._zipLineController, Controller) || !Same(LocalPlayer.Transform, rig.Root.transform) ||
                !PlayerNativeZiplineRoute.DirectRope(Controller) || Controller.GetInstanceID() != _controllerId ||
                ((EntityBehaviour)Controller).entity.networkId.PackedValue != Key.AnchorNetworkId ||
                !Alive((EntityBehaviour?)(UnityEngine.Object?)Hook) ||
                !Alive(((EntityBehaviour)Hook).entity) ||
                ((EntityBehaviour)Hook).entity.isAttached ||
                ((UnityEngine.Object)Hook).GetInstanceID() != HookInstance ||
                ((Behaviour)Hook).enabled || !Hook._riderIsAPlayer || !Same(Hook.RiderTransform, rig.Root.transform) ||
                !Same(rig.Root.transform.parent, ((Component)Hook).transform) ||
                !Same(Hook.DestinationAnchor, key.Mode == NativeMode.ZiplineToAnchorA
                    ? Controller._anchorA
                    : Controller._anchorB)
                || !Same(Hook.OnDetached, Detached) ||
                Hook.OnDetachRequested?.Pointer != DetachRequested ||
                Hook.OnDetached?.Target?.Pointer != ((Il2CppObjectBase)Action).Pointer ||
                !Alive(Hook._rigidbody) || !Hook._rigidbody.isKinematic || !rig.Body.isKinematic ||
                ((Behaviour)rig.Character).enabled || !UnitScale(((Component)Hook).transform.lossyScale) ||
                ((Component)Hook).gameObject.scene.handle != rig.Root.scene.handle ||
                !Exact(rig.Root.transform.localPosition, LocalPosition) ||
                !SameOrientation(rig.Root.transform.localRotation, LocalRotation)) return false;
            var hooks = Controller._hooks;
            if (hooks == null || hooks.WasCollected) return false;
            var occurrences = 0;
            for (var i = 0; i < hooks.Count; i++) if (Same(hooks[i], Hook)) occurrences++;
            return occurrences == 1 && Identity.HookNetworkId != 0;
        }
    }

    /// <summary>
    /// Patches a declared instance void method with a prefix from this class at Priority.Last, so
    /// prefixes with higher priority run first. A missing or mismatched method throws instead of
    /// silently leaving the method unpatched.
    /// </summary>
    private static void BindActionBoundary(Harmony harmony, Type type, string name, Type[] parameters, string prefix)
    {
        var method = AccessTools.DeclaredMethod(type, name, parameters);
        if (method == null || method.IsStatic || method.ReturnType != typeof(void))
            throw new MissingMethodException("Recognized native action boundary is unavailable: " + name);
        harmony.Patch(method,
            new HarmonyMethod(typeof(PlayerClientMovement), prefix) { priority = Priority.Last });
    }

    /// <summary>
    /// Works like BindActionBoundary, and adds an optional postfix, also at Priority.Last.
    /// </summary>
    private static void BindZiplineBoundary(Harmony harmony, Type type, string name, Type[] parameters, string prefix,
        string? postfix = null)
    {
        var method = AccessTools.DeclaredMethod(type, name, parameters);
        if (method == null || method.IsStatic || method.ReturnType != typeof(void)) throw new MissingMethodException("Native zipline boundary unavailable: " + name);
        harmony.Patch(method,
            new HarmonyMethod(typeof(PlayerClientMovement), prefix) { priority = Priority.Last },
            postfix == null ? null : new HarmonyMethod(typeof(PlayerClientMovement), postfix) { priority = Priority.Last });
    }
}
