/*
 * Harmony hooks track a native golf cart exit sequence through bit flags on the shared Client
 * record, and CartPlayerGroundExit then places the held player at the native exit locator and
 * resumes its ground motor. Each hook's prefix checks that its call matches the recorded cart,
 * action, slot and arguments and that the required earlier steps have entered or completed. It
 * then records its own bit in Entered, and the paired finalizer moves that bit into Completed once
 * the native method has run. CartPlayerGroundExit is built by TryPrepare and then advanced by
 * repeated TryPump calls; any broken invariant sends it to Fail, which quarantines the cart
 * authority. CartPlayerProxyAuthority keeps the driver slot and the passenger projections of a
 * replica cart.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Sons.Gameplay;

namespace Dortelio.Sons;

/// <summary>Preserves an occupied communicated cart across its owner host's scene change.</summary>
public static partial class VehiclePreservation {
    private static partial class CartPassengerExitHooks {
        /// <summary>
        /// Prefix for two PlayerGolfCartAction methods: "Disconnect" uses bit 2 and the other uses
        /// bit 4. Calls on an unrelated action instance pass straight through with the incoming
        /// __runOriginal.
        /// </summary>
        private static bool BeforeAction(PlayerGolfCartAction __instance, GolfCartController __0,
            bool __1, MethodBase __originalMethod, bool __runOriginal, out int __state)
        {
            __state = 0;
            var exit = Client;
            if (exit == null || exit.Action.Pointer != __instance?.Pointer) return __runOriginal;
            var disconnect = __originalMethod.Name == "Disconnect";
            var flag = disconnect ? 2 : 4;
            // The call counts as exact only when no earlier prefix skipped it, the cart and
            // reequip argument match, and the step before it has happened. Disconnect needs bit 1
            // already entered, and the other method needs bit 8 (clear) already completed.
            var suppress = __runOriginal && __0?.Pointer == exit.Cart.Pointer &&
                __1 == exit.SkipReequip && (disconnect ? (exit.Entered & 1) != 0
                    : (exit.Completed & 8) != 0);
            // A non-exact call does not simply pass through: BeginLocal records a failure and
            // skips the native method.
            return BeginLocal(flag, suppress, out __state);
        }

        /// <summary>
        /// Prefix for the local-driver method on the recorded cart, bit 1. It is exact only for
        /// slot 0 when the first argument is false and the second matches SkipReequip.
        /// </summary>
        private static bool BeforeLocalDriver(GolfCartController __instance, bool __0, bool __1,
            bool __runOriginal, out int __state)
        {
            __state = 0;
            var exit = Client;
            return exit == null || exit.Cart.Pointer != __instance?.Pointer ? __runOriginal
                : BeginLocal(1, __runOriginal && exit.Slot == 0 && !__0 && __1 == exit.SkipReequip, out __state);
        }

        /// <summary>
        /// Prefix for the driver IK step, bit 16. It requires slot 0, the recorded cart, and bit 4
        /// already completed, so it only runs after the non-Disconnect action step.
        /// </summary>
        private static bool BeforeDriverIk(PlayerGolfCartDriverAction __instance,
            GolfCartController __0, bool __runOriginal, out int __state)
        {
            __state = 0;
            var exit = Client;
            return exit == null || exit.Action.Pointer != __instance?.Pointer ? __runOriginal
                : BeginLocal(16, __runOriginal && exit.Slot == 0 &&
                    __0?.Pointer == exit.Cart.Pointer && (exit.Completed & 4) != 0, out __state);
        }

        /// <summary>
        /// Prefix for the clear step, bit 8. It is exact only after Disconnect (bit 2) has entered.
        /// </summary>
        private static bool BeforeClear(PlayerGolfCartAction __instance, bool __runOriginal,
            out int __state)
        {
            __state = 0;
            var exit = Client;
            return exit == null || exit.Action.Pointer != __instance?.Pointer ? __runOriginal
                : BeginLocal(8, __runOriginal && (exit.Entered & 2) != 0, out __state);
        }

        /// <summary>
        /// Shared by all four prefixes. It returns true to run the native method and sets state to
        /// the flag, so the finalizer knows which step to credit. It returns false and leaves state
        /// at 0 otherwise.
        /// </summary>
        private static bool BeginLocal(int flag, bool exact, out int state)
        {
            state = 0;
            var exit = Client;
            // The step is refused when the call is off the selected thread, is not exact, follows
            // an earlier failure, or repeats a flag already entered, which catches reentry.
            if (!OnSelectedThread() || !exact || exit.Failure != null || (exit.Entered & flag) != 0)
            {
                // ??= keeps the first failure message, so later refusals do not overwrite the
                // original cause.
                exit.Failure ??= "Native passenger exit was suppressed, reentered or changed its receiver/arguments.";
                return false;
            }
            exit.Entered |= flag;
            state = flag;
            return true;
        }

        /// <summary>
        /// Finalizer paired with each prefix. A state of 0 means the prefix did not admit the call,
        /// so nothing is recorded. The exception is returned unchanged, so Harmony rethrows any
        /// native error.
        /// </summary>
        private static Exception AfterLocal(int __state, bool __runOriginal, Exception __exception)
        {
            if (__state == 0) return __exception;
            var exit = Client;
            if (exit == null) return __exception;
            // A Completed bit is set only when the native method really ran on the selected thread
            // without throwing. If a later-running prefix skipped it, or it threw, Failure is
            // recorded instead.
            if (!OnSelectedThread() || !__runOriginal || __exception != null)
                exit.Failure ??= "Original native passenger exit failed or was suppressed.";
            else exit.Completed |= __state;
            return __exception;
        }

        internal static void PatchPair(MethodInfo method, string before, string after, ref PatchContext context)
        {
            // Priority 0 is Harmony's lowest, so these prefixes run after other prefixes and see
            // any skip those prefixes decided through __runOriginal.
            context.harmony.Patch(original: method,
                prefix: new HarmonyMethod(typeof(CartPassengerExitHooks), before, null) { priority = 0 },
                finalizer: new HarmonyMethod(typeof(CartPassengerExitHooks), after, null) { priority = 0 });
        }

        /// <summary>
        /// Carries the Harmony instance that PatchPair patches through.
        /// </summary>
        [StructLayout(LayoutKind.Auto)] internal struct PatchContext
        {
            public HarmonyLib.Harmony harmony;
        }
    }

    /// <summary>Completes a received cart exit by placing the held player at the native exit locator
    /// and resuming the same ground motor.</summary>
    internal sealed class CartPlayerGroundExit
    {
        private readonly CartPlayerPassengerAuthority _passenger;
        private readonly CartDriverAuthority _driver;
        private readonly PlayerBridge _bridge;
        private readonly PlayerCarrier _carrier;
        private readonly PlayerGroundMovement _movement;
        private readonly PlayerModeTransitionProposal _proposal;
        private readonly Rigidbody _body;
        private readonly CapsuleCollider _capsule;
        private readonly Transform _root;
        private readonly Transform _locator;
        private readonly bool _crouched;
        /// <summary>
        /// The buffers are preallocated so that physics queries in TryReadPlacement do not
        /// allocate. A result that fills a buffer is treated as possibly truncated.
        /// </summary>
        private readonly Il2CppReferenceArray<Collider> _overlaps = new(64);
        private readonly Il2CppStructArray<RaycastHit> _support = new(32);
        /// <summary>
        /// Guards TryPump against reentry from within its own native calls.
        /// </summary>
        private bool _pumping;
        /// <summary>
        /// Set just before the pose is written. After that point Fail also disposes the ground
        /// motor, because the body has moved.
        /// </summary>
        private bool _placed;

        private CartPlayerGroundExit(CartPlayerPassengerAuthority passenger,
            CartDriverAuthority driver,
            PlayerBridge bridge,
            PlayerCarrier carrier,
            PlayerGroundMovement movement,
            PlayerModeTransitionProposal proposal,
            Transform locator,
            bool crouched)
        {
            _passenger = passenger;
            _driver = driver;
            _bridge = bridge;
            _carrier = carrier;
            _movement = movement;
            _proposal = proposal;
            _locator = locator;
            _crouched = crouched;
            _body = carrier.Body;
            _capsule = carrier.PrimaryCollider;
            _root = carrier.Entity.transform;
        }

        internal bool IsComplete { get; private set; }
        internal bool IsFaulted { get; private set; }
        /// <summary>
        /// Reports whether the received exit has already been handed to native code, through the
        /// driver flag or the passenger request flag, depending on which authority exists.
        /// </summary>
        internal bool HasDispatched => _driver?.GroundExitDispatched ?? _passenger._exitRequested;
        internal string FailureReason { get; private set; }

        /// <summary>
        /// Builds an exit only from the pending movement proposal. The expected mode selects either
        /// the passenger or the driver authority, and any other mode leaves both null and refuses.
        /// </summary>
        internal static bool TryPrepare(PlayerBridge bridge, PlayerCarrier carrier, PlayerGroundMovement movement,
            out CartPlayerGroundExit exit, out string detail)
        {
            exit = null;
            detail = "An exact received cart exit and its active yielded ground motor are required.";
            // Enter is a shared busy guard; the finally block clears _busy again on every path
            // after it.
            if (!Enter()) return false;
            try
            {
                RequireContext();
                if (bridge == null || carrier == null || movement == null
                        || !bridge.TryPeekMovementTransitionProposal(out var proposal))
                    return false;
                var passenger = proposal.Expected.Mode == PlayerClientMovement.NativeMode.GolfCartPassenger
                    ? CartPlayerPassengerAuthority.Find(bridge) : null;
                var driver = proposal.Expected.Mode == PlayerClientMovement.NativeMode.GolfCartDriver
                    ? CartDriverAuthorityHooks.ForMigration(
                        new Binding(RequireCartEndpoint(proposal.Expected.AnchorNetworkId)).Cart)
                    : null;
                // A driver exit already dispatched, or a passenger exit already requested, is
                // refused, so preparation never takes over a sequence already in progress.
                if (driver == null ? passenger == null || passenger._exitRequested
                        : driver.GroundExitDispatched) return false;
                var locator = driver != null ? driver.RequireGroundExit(bridge, proposal)
                    : passenger.RequireGroundExit(proposal);
                var capsule = carrier.PrimaryCollider;
                Require(Live(capsule), "The retained player capsule is unavailable.");
                var geometry = carrier.Profile.Geometry;
                // Posture is inferred by exact float equality with the profile's crouching or
                // standing dimensions. A capsule that matches both or neither is rejected instead
                // of guessed.
                var crouching = capsule.height == geometry.CrouchingHeight
                    && capsule.center.Equals(new Vector3(0f, geometry.CrouchingCenterY, 0f));
                var standing = capsule.height == geometry.StandingHeight
                    && capsule.center.Equals(geometry.StandingCenter);
                Require(crouching != standing,
                    "The held capsule has an unknown or indistinguishable ground posture.");
                var value = new CartPlayerGroundExit(passenger, driver, bridge, carrier, movement, proposal,
                    locator, crouching);
                // The whole held-state invariant is checked before the instance is returned, so a
                // caller only receives an exit whose carrier is still valid.
                value.RequireCarrier();
                exit = value;
                detail = "Exact cart receipt, native exit locator and yielded carrier retained without mutation.";
                return true;
            }
            catch (Exception exception)
            {
                detail = Failure("Cart ground exit preparation refused", exception);
                return false;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Called once per render frame. It returns false while waiting, true once complete, and
        /// false with FailureReason after Fail.
        /// </summary>
        internal bool TryPump(out string detail)
        {
            detail = FailureReason ?? "Cart ground exit is awaiting its native boundary.";
            // Work inside FixedUpdate is skipped, so pose writes and queries happen between
            // physics steps.
            if (!OnSelectedThread() || Time.inFixedTimeStep || IsFaulted) return false;
            if (IsComplete) { detail = "Cart ground exit already completed."; return true; }
            if (_pumping)
            {
                Fail("Cart ground exit reentered its render pump.");
                detail = FailureReason;
                return false;
            }
            _pumping = true;
            try
            {
                RequireContext();
                RequireCarrier();
                Require((_driver != null ? _driver.RequireGroundExit(_bridge, _proposal)
                        : _passenger.RequireGroundExit(_proposal)).Pointer == _locator.Pointer,
                    "The native exit locator changed during cart exit.");
                // Before dispatching, the exit capsule must already be clear. The received exit is
                // then applied once; a non-quarantined refusal just retries on a later pump.
                if (!HasDispatched)
                {
                    if (!TryReadPlacement(out _, out _, out _, out detail)) return false;
                    if (!(_driver != null ? _driver.TryApplyReceivedDriverExit(out detail)
                            : TryApplyReceivedServerCartPassengerExit(_bridge, out detail)))
                    {
                        if (_driver?.IsQuarantined == true || _passenger?.IsQuarantined == true)
                            Fail(detail);
                        return false;
                    }
                }
                Require(_driver?.IsQuarantined != true && _passenger?.IsQuarantined != true,
                    "The native cart exit is quarantined.");
                // The pose is read again only after native code reports the exit settled, so
                // placement uses the final locator and a fresh support observation.
                if (!(_driver?.GroundExitSettled ?? _passenger.GroundExitSettled)
                        || !TryReadPlacement(out var position, out var rotation, out var grounded, out detail))
                    return false;
                RequireCarrier();
                // Velocities are captured before the pose write and handed unchanged to
                // TryResumeGroundMode.
                var velocity = _body.velocity;
                var angular = _body.angularVelocity;
                Require(FiniteVector(velocity) && FiniteVector(angular),
                    "The authoritative held body has invalid velocity.");
                _placed = true;
                // Both the transform and the kinematic body are written, so that neither keeps the
                // old seat pose.
                _root.SetPositionAndRotation(position, rotation);
                _body.position = position;
                _body.rotation = rotation;
                RequireCarrier();
                PlayerClientMovement.NativeModeKey requested;
                if (_driver != null)
                {
                    Require(_driver.TryReleaseAfterDismount(out detail), detail);
                    requested = _proposal.Requested;
                }
                else
                {
                    Require(TryCompleteReceivedServerCartPassengerExit(_bridge, out requested, out detail), detail);
                }
                // Completion must hand back the exact requested mode from the proposal, which must
                // already be committed on the bridge.
                Require(requested == _proposal.Requested && _bridge.IsCommittedMovementMode(requested),
                    "Cart completion did not retain the exact received ground epoch.");
                Require(_movement.TryResumeGroundMode(requested, velocity, angular, grounded, _crouched, out detail),
                    detail);
                // After resuming, the motor must be active and no longer yielded, with the carrier
                // still bound to the same body.
                Require(!_movement.IsYieldedToNativeMode && _movement.IsActive && _carrier.IsCurrentForMotor
                        && _carrier.Body?.Pointer == _body.Pointer && _bridge.IsCommittedMovementMode(requested),
                    "The original ground motor did not retain the resumed body.");
                IsComplete = true;
                detail = "Native cart exit settled; server locator pose applied and the same ground motor resumed.";
                return true;
            }
            catch (Exception exception)
            {
                detail = Failure("Cart ground exit unconfirmed", exception);
                Fail(detail);
                return false;
            }
            finally { _pumping = false; }
        }

        /// <summary>
        /// Invariant for the held state: same migration plan, generation and entity, yielded motor,
        /// and an unparented root at unit scale. The body must be kinematic, non-colliding and
        /// discrete, and the capsule disabled and non-trigger.
        /// </summary>
        private void RequireCarrier()
        {
            Require(!IsFaulted && _bridge.IsServer && _bridge.IsGameplayActive && !_bridge.IsDisposed
                    && _bridge.Peer.IsCurrent && _bridge.Peer.ServerSession != null
                    && _bridge.Plan.Id == _proposal.MigrationId && _bridge.Plan.Generation == _proposal.Generation
                    && _bridge.NetworkId == _proposal.NetworkId && _bridge.TryReadCurrentTarget(out var entity)
                    && SameEntity(entity, _carrier.Entity) && _carrier.IsCurrentForMotor && _movement.IsActive
                    && _movement.YieldedNativeMode == _proposal.Expected
                    && (_driver == null || _movement.RetainsCartDriver(_driver, _bridge, _proposal.Expected))
                    && Live(_root) && _root.parent == null && UnitScale(_root.lossyScale)
                    && Live(_body) && _carrier.Body?.Pointer == _body.Pointer
                    && _body.transform.Pointer == _root.Pointer && _body.isKinematic
                    && !_body.detectCollisions && _body.collisionDetectionMode == CollisionDetectionMode.Discrete
                    && Live(_capsule) && _carrier.PrimaryCollider?.Pointer == _capsule.Pointer
                    && _capsule.attachedRigidbody?.Pointer == _body.Pointer && !_capsule.enabled && !_capsule.isTrigger,
                "The exit lost its exact authenticated actor, yielded motor or held authoritative body.");
            var geometry = _carrier.Profile.Geometry;
            var transform = _capsule.transform;
            // Direction 1 is the Y axis. The local position must be within 1e-4 units (squared
            // 1e-8) and the rotation within 0.01 degrees of the profile, with height and center
            // matching the posture captured at preparation.
            Require(_capsule.direction == 1 && _capsule.radius == geometry.Radius
                    && _capsule.contactOffset == geometry.ContactOffset
                    && _capsule.gameObject.layer == _carrier.Profile.CapsuleLayer && UnitScale(transform.lossyScale)
                    && transform.IsChildOf(_root)
                    && (_root.InverseTransformPoint(transform.position) - geometry.LocalPosition).sqrMagnitude < 0.00000001f
                    && Quaternion.Angle(Quaternion.Inverse(_root.rotation) * transform.rotation,
                        geometry.LocalRotation) < 0.01f
                    && _capsule.height == (_crouched ? geometry.CrouchingHeight : geometry.StandingHeight)
                    && _capsule.center.Equals(_crouched ? new Vector3(0f, geometry.CrouchingCenterY, 0f)
                        : geometry.StandingCenter),
                "The retained ground capsule geometry or posture changed during the cart exit.");
        }

        /// <summary>
        /// Computes the standing pose at the locator and tests that the player capsule fits there,
        /// with the overlap buffer cleared on every exit.
        /// </summary>
        private bool TryReadPlacement(out Vector3 position, out Quaternion rotation, out bool grounded,
            out string detail)
        {
            grounded = false;
            detail = "The native exit capsule is obstructed or its server collision observation is incomplete.";
            position = default;
            var nativeRotation = default(Quaternion);
            _locator.GetPositionAndRotation(out position, out nativeRotation);
            // Only yaw is kept. A locator pitched 30° has forward (0, -0.5, 0.866), which flattens
            // to (0, 0, 0.866) and normalizes to (0, 0, 1). A straight-up or straight-down forward
            // fails the 1e-6 check.
            var forward = nativeRotation * Vector3.forward;
            forward.y = 0f;
            Require(FiniteVector(position) && FiniteVector(forward) && forward.sqrMagnitude > 0.000001f,
                "The native seat exit locator has no finite upright pose.");
            rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
            var geometry = _carrier.Profile.Geometry;
            var center = _crouched ? new Vector3(0f, geometry.CrouchingCenterY, 0f) : geometry.StandingCenter;
            var height = _crouched ? geometry.CrouchingHeight : geometry.StandingHeight;
            // Places the capsule center as it would sit under the root at this pose, using the
            // profile's local offset, local rotation and posture center.
            var worldCenter = position + rotation * (geometry.LocalPosition + (geometry.LocalRotation * center));
            // Half the segment between the sphere centers. With height 1.8 and radius 0.3 it is
            // 0.6, so the endpoints sit 0.6 above and below the center.
            var axis = rotation * geometry.LocalRotation * Vector3.up * (height * 0.5f - geometry.Radius);
            // The test radius is shrunk by the contact offset, e.g. 0.3 - 0.01 = 0.29, so that
            // surfaces merely touching the capsule do not count as overlaps.
            var clearanceRadius = geometry.Radius - geometry.ContactOffset;
            Require(clearanceRadius > 0f && geometry.ContactOffset > 0f && height >= geometry.Radius * 2f,
                "The retained ground capsule has invalid clearance geometry.");
            // The mask is built from the physics collision matrix, so it includes exactly the
            // layers the capsule's layer collides with.
            var mask = 0;
            for (var layer = 0; layer < 32; layer++)
                if (!Physics.GetIgnoreLayerCollision(_capsule.gameObject.layer, layer)) mask |= 1 << layer;
            Require(mask != 0, "The carrier has no physical collision layers.");
            // With auto sync off, the transform writes would be invisible to the queries below
            // until synced.
            if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
            var scene = Physics.defaultPhysicsScene;
            Require(scene.IsValid() && _root.gameObject.scene.GetPhysicsScene() == scene,
                "The actor's authoritative physics scene is unavailable.");
            try
            {
                // Any overlap other than the player's own capsule counts as an obstruction, and a
                // count that fills the buffer is treated as incomplete.
                var count = scene.OverlapCapsule(worldCenter - axis, worldCenter + axis, clearanceRadius,
                    _overlaps, mask, QueryTriggerInteraction.Ignore);
                if (count < 0 || count >= _overlaps.Length) return false;
                for (var index = 0; index < count; index++)
                    if (!Live(_overlaps[index]) || _overlaps[index].Pointer != _capsule.Pointer) return false;
                // Casts the bottom sphere down by twice the contact offset. Any valid hit on
                // another collider with an upward normal marks the pose grounded; no hits still
                // succeeds, with grounded false.
                var casts = scene.SphereCast(worldCenter - axis, clearanceRadius, Vector3.down, _support,
                    geometry.ContactOffset * 2f, mask, QueryTriggerInteraction.Ignore);
                if (casts < 0 || casts >= _support.Length) return false;
                for (var index = 0; index < casts; index++)
                {
                    var hit = _support[index];
                    if (!Live(hit.collider) || !FiniteVector(hit.point) || !FiniteVector(hit.normal)
                            || !float.IsFinite(hit.distance) || hit.distance < 0f) return false;
                    grounded |= hit.collider.Pointer != _capsule.Pointer && hit.normal.y > 0f;
                }
                detail = "Native seat exit pose has server capsule clearance and a fresh support observation.";
                return true;
            }
            finally
            {
                // Clearing the slots drops the collider references left from the last query.
                for (var index = 0; index < _overlaps.Length; index++) _overlaps[index] = null;
            }
        }
        /// <summary>
        /// Runs at most once. The first reason is kept, and later cleanup errors are appended to it
        /// rather than thrown.
        /// </summary>
        internal void Fail(string detail)
        {
            if (IsFaulted) return;
            IsComplete = false;
            IsFaulted = true;
            FailureReason = detail;
            // Off the selected thread only the state is recorded; native objects are left alone.
            if (!OnSelectedThread()) return;
            try
            {
                // Quarantine is needed only once native code has received the exit or the body has
                // been moved.
                if (HasDispatched || _placed)
                {
                    _passenger?.Quarantine();
                    _driver?.Quarantine(detail);
                }
            }
            catch (Exception exception) { FailureReason += " Cart hold unconfirmed (" + exception.GetType().Name + ")."; }
            try { if (_placed) _movement.Dispose(); }
            catch (Exception exception) { FailureReason += " Ground motor hold unconfirmed (" + exception.GetType().Name + ")."; }
        }
        private static bool FiniteVector(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y)
            && float.IsFinite(value.z);
        /// <summary>
        /// Accepts each axis within 1e-4 of 1 and rejects non-finite values.
        /// </summary>
        private static bool UnitScale(Vector3 value) => FiniteVector(value)
            && MathF.Abs(value.x - 1f) < 0.0001f && MathF.Abs(value.y - 1f) < 0.0001f
            && MathF.Abs(value.z - 1f) < 0.0001f;
    }

    /// <summary>Holds replica authority over a cart and its occupants for the exact non-owner replacement.</summary>
    private sealed partial class CartPlayerProxyAuthority
    {
        /// <summary>
        /// _passengerProjections is filled once in the constructor and read by
        /// OwnsPassengerProjection.
        /// </summary>
        private readonly Binding _binding;
        private readonly List<Transform> _passengerProjections = new();
        private readonly CartMigrationPlayer _driver;
        private readonly List<CartMigrationPlayer> _players = new();
        private bool _started;
        private bool _quarantined;
        private bool _policyWrite;
        private bool _localDriverExited;
        private CartPlayerMigrationContext _migrationYield;
        private bool _retired;
        internal bool IsQuarantined => _quarantined;

        /// <summary>
        /// Players in slot 0 become the driver, and if several are in slot 0 the last one wins.
        /// Other players count as passengers only when their projection is live.
        /// </summary>
        internal CartPlayerProxyAuthority(Binding binding, IReadOnlyList<CartMigrationPlayer> players)
        {
            _binding = binding;
            foreach (var player in players)
            {
                _players.Add(player);
                if (player.Slot == 0) _driver = player;
                else if (Live(player.Projection)) _passengerProjections.Add(player.Projection);
            }
            RequirePrepared();
        }

        /// <summary>
        /// Matches by native pointer, so a null target or a destroyed wrapper with a different
        /// pointer returns false.
        /// </summary>
        internal bool OwnsPassengerProjection(Transform target)
        {
            foreach (var projection in _passengerProjections)
                if (projection.Pointer == target?.Pointer) return true;
            return false;
        }

        internal void RequirePrepared()
        {
            // Preparation is allowed only once, before start, on the non-owner replica, and only
            // when no other authority is registered for this cart.
            Require(OnSelectedThread() && !_started && !_quarantined && _binding.Matches() && !_binding.Entity.isOwner
                && Find(_binding.Cart) == null,
                "Only the exact non-owner replacement may prepare replica authority.");
            RequireDriver();
        }
    }
}
