/*
 * Freezes and re-verifies the independent writers tied to a golf cart's seated occupants while the
 * cart is being replaced. The writers covered are Vail actors, their Bolt network entities, cart
 * actions, animators and IK controllers with their solvers. The capture methods validate each
 * object and record its native pointer in a shared set. They also queue closures in
 * _independentChecks that later compare live state with the captured values. Acquire runs once,
 * RequireHeld re-validates, and Release or Cancel resumes animation and the player rig before
 * releasing the hooks. CartPlayerRuntime and CartPlayerMigrationRuntime carry and bound per-player
 * migration data.
 */
namespace Dortelio.Sons
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Bolt;

    using Il2CppInterop.Runtime;
    using Il2CppInterop.Runtime.InteropTypes;

    using UnityEngine;

    using global::Sons.Animation;
    using global::Sons.Animation.Mae;
    using global::Sons.Ai.Vail;
    using global::Sons.Characters;
    using global::Sons.Gameplay;


    public static partial class VehiclePreservation
    {
        private sealed partial class CartOccupantWriterHold
        {
            /// <summary>
            /// Re-validates the retained player action and ghost against their captured snapshot,
            /// then runs every queued writer check and the player-rig check; any mismatch stops at
            /// the failing Require with its message.
            /// </summary>
            private void RequireCurrent()
            {
                // Checked only when a player action was retained: its enabled flag must equal the
                // captured value and no Invoke may be pending on it.
                if (_player is not null)
                    Require(Live(_player) && _player.enabled == _playerEnabled
                        && !_player.IsInvoking(),
                        "Retained action lifecycle changed.");

                // The ghost must keep the same packed network id, the same backing entity and
                // serializer pointers, the same ownership, and a live controller whose enabled
                // flag is unchanged, whose entity is the ghost, and which has no pending Invoke.
                if (_ghost is not null)
                    Require(Live(_ghost) && _ghost.isAttached
                        && _ghost.networkId.PackedValue == _ghostId
                        && _ghost._entity?.Pointer == _ghostBacking
                        && _ghost._entity.Serializer?.Pointer == _ghostState
                        && _ghost.isOwner == _ghostOwner && Live(_controller)
                        && _controller.enabled == _controllerEnabled
                        && SameEntity(_controller.entity, _ghost)
                        && !_controller.IsInvoking(), "Retained ghost lifetime/authority changed.");

                RequireIndependentWriters();
                RequirePlayerRig();
            }

            /// <summary>
            /// Validates first, registers with the hooks, then pauses, so nothing is frozen for a
            /// hold whose snapshot is already stale.
            /// </summary>
            internal void Acquire()
            {
                // _used is never cleared, so a hold that has been acquired and released cannot be
                // acquired again.
                Require(!_used, "Occupant hold is single-use.");
                RequireCurrent();
                CartOccupantWriterHooks.Acquire(this);
                // These flags are set only after hook registration succeeds, so a failure there
                // leaves the hold unused and unheld. A failure in the pause steps below leaves it
                // marked held, which Cancel or Release then has to unwind.
                _held = true;
                _used = true;
                PauseActorAnimation();
                PausePlayerRig();
                // Confirms every animator really reached speed zero and the rig is held before
                // Acquire returns.
                RequireHeld();
            }

            /// <summary>
            /// Runs the cheap flag check first, then hook registration, then the full snapshot
            /// comparison, and finally the per-animator and rig pause state.
            /// </summary>
            internal void RequireHeld()
            {
                Require(_held, "Occupant writer hold is absent.");
                CartOccupantWriterHooks.RequireHeld(this);
                RequireCurrent();
                // Each animation hold must have both attempted and confirmed its pause.
                foreach (ActorAnimationHold hold in _animations) hold.RequirePaused();
                RequirePlayerRigHeld();
            }

            internal void Release()
            {
                RequireHeld();
                // Release is allowed only once a replacement cart exists and the occupant
                // references match it exactly.
                Require(_occupants.Target != null
                    && _occupants.MatchesRestoredReferences(_occupants.Target),
                    "Independent writers require the exact repaired replacement before release.");
                ResumeAndReleaseWriters();
            }

            internal void Cancel()
            {
                // Returns without effect when nothing is held, including after a successful
                // Release.
                if (!_held) return;
                CartOccupantWriterHooks.RequireRegistered(this);
                // A recorded terminal conflict blocks cancelling for good, and the conflict text
                // itself becomes the failure message.
                Require(TerminalConflict == null, TerminalConflict);
                // Cancelling requires the untouched original cart, unparked, with references
                // matching the source, so the writers resume against what they were captured from.
                Require(_occupants.Source.Matches() && !_occupants.IsParked
                    && _occupants.MatchesRestoredReferences(_occupants.Source),
                    "Restore the intact original cart and parked bindings before cancelling occupant holds.");
                RequireCurrent();
                ResumeAndReleaseWriters();
            }

            /// <summary>
            /// Restores animation and then the rig before releasing the hooks. If either restore
            /// throws, the hooks are not released and _held stays true. If the hook release throws,
            /// the rig and animators are re-paused so the still-held state stays consistent, and
            /// the original exception is rethrown.
            /// </summary>
            private void ResumeAndReleaseWriters()
            {
                RestoreActorAnimation();
                RestorePlayerRig();
                try
                {
                    CartOccupantWriterHooks.Release(this);
                    _held = false;
                }
                catch
                {
                    try { ReholdPlayerRig(); }
                    catch (Exception)
                    {
                        // Only the first terminal conflict is kept, so the earliest cause stays
                        // visible.
                        if (TerminalConflict == null)
                            TerminalConflict = "Original seated player could not be reheld after writer release failed.";
                    }

                    foreach (ActorAnimationHold hold in _animations)
                        try { hold.Pause(); }
                        catch (Exception)
                        {
                            if (TerminalConflict == null)
                                TerminalConflict = "Occupied animation could not be reheld after writer release failed.";
                        }

                    throw;
                }
            }

            /// <summary>
            /// Walks every retained occupant, capturing its local and external actors and its
            /// driver action, then captures the cart-level IK controllers.
            /// </summary>
            private void CaptureIndependentWriters(CartOccupants occupants,
                HashSet<IntPtr> pointers)
            {
                GolfCartController cart = occupants.Source.Cart;
                // A pending driver IK coroutine could write the rig while it is frozen, so the
                // capture refuses to start in that state.
                Require(cart._driverConnectIkCoroutine is null && cart._pendingDriverIkTargetsController == null,
                    "A pending driver IK coroutine cannot be suspended by a settled occupant hold.");
                foreach (VehicleRetainedOccupant occupant in occupants.RetainedOccupants())
                {
                    if (occupant.LocalActor is not null)
                        CaptureActor(occupant.LocalActor, occupant.SeatNetworkId, local: true, occupants, pointers);

                    // The external actor cache is indexed by the occupant's seat slot.
                    VailActor externalActor = cart._externalVailActors[occupant.Slot];
                    if (externalActor is not null)
                    {
                        // When both caches hold the same actor, the second CaptureActor call still
                        // validates it but returns at the pointer-set check without queuing
                        // duplicate closures.
                        Require(occupant.LocalActor is null || occupant.LocalActor.Pointer == externalActor.Pointer,
                            "Local and external actor caches name different occupants.");
                        CaptureActor(externalActor, occupant.SeatNetworkId,
                            local: false, occupants, pointers);
                    }

                    PlayerGolfCartDriverAction driver = occupant.LocalPlayerAction?.TryCast<PlayerGolfCartDriverAction>();
                    if (driver is not null)
                    {
                        Require(driver._driverConnectIkCoroutine is null,
                            "The original driver has a pending IK coroutine.");
                        // The closure re-checks later that the driver stayed live and never
                        // started a coroutine during the hold.
                        _independentChecks.Add(() => Require(Live(driver)
                            && driver._driverConnectIkCoroutine is null,
                            "The original driver started an IK coroutine while held."));
                    }
                }

                // Either controller may be null; CaptureController returns at once in that case.
                CaptureController(cart._currentDriverIkTargetsController, occupants, pointers);
                CaptureController(cart._externalDriverIkTargetsController, occupants, pointers);
            }

            /// <summary>
            /// Snapshots one seated actor and everything it writes through: network entity, cart
            /// action, animator and nested IK controllers.
            /// </summary>
            private void CaptureActor(VailActor actor, ulong seatId, bool local,
                CartOccupants occupants, HashSet<IntPtr> pointers)
            {
                // The actor must not sit under the cart's transform, because objects there go away
                // with the source cart.
                Require(Live(actor) && !actor.transform.IsChildOf(occupants.Source.Entity.transform)
                    && !actor.IsInvoking(), "The seated actor must survive the cart without pending invokes.");
                RequireExactSaveType(actor);
                VailActorNetworked network = actor._actorNetworked;
                Require(Live(network), "The seated actor has no retained network writer.");
                BoltEntity entity = network.entity;
                // The actor's network entity must carry exactly the occupied seat's network id.
                Require(Live(entity) && entity.isAttached && entity.networkId.PackedValue == seatId,
                    "The actor writer does not own the exact occupied seat identity.");
                // Returns only after the full validation, so a repeated actor is still checked
                // even though it is captured once.
                if (pointers.Contains(actor.Pointer)) return;

                Bolt.Entity backing = entity._entity;
                Bolt.IEntitySerializer serializer = backing?.Serializer;
                Require(backing != null && serializer != null, "The actor attachment is unavailable.");
                int uniqueId = actor.UniqueId;
                bool owner = entity.isOwner;
                bool enabled = actor.enabled;
                bool active = actor.gameObject.activeInHierarchy;
                bool networkEnabled = network.enabled;
                MaeSequence actionAsset = actor._activeActionAsset;
                MaeSequence actionInstance = actor._activeActionInstance;
                Thought thought = actor._activeThought;
                VailActor.ActiveStimuliInfo stimuli = actor._activeStimuli;
                // An actor without a positive UniqueId cannot be matched back to its persistent
                // identity.
                Require(uniqueId > 0, "A retained actor must have its original persistent identity.");
                pointers.Add(actor.Pointer);
                pointers.Add(network.Pointer);
                pointers.Add(backing.Pointer);
                // Compares live actor, network and entity state against the values captured above,
                // field by field and pointer by pointer.
                _independentChecks.Add(() =>
                {
                    Require(Live(actor) && actor.UniqueId == uniqueId
                        && actor.enabled == enabled && actor.gameObject.activeInHierarchy == active
                        && !actor.IsInvoking() && Same(actor._actorNetworked, network)
                        && Live(network) && network.enabled == networkEnabled
                        && Live(entity) && entity.isAttached && entity.networkId.PackedValue == seatId
                        && entity.isOwner == owner && Same(entity._entity, backing)
                        && Same(entity._entity.Serializer, serializer)
                        && SameEntity(network.entity, entity),
                        "The retained actor's exact lifetime or authority changed.");
                    Require(Same(actor._activeActionAsset, actionAsset)
                        && Same(actor._activeActionInstance, actionInstance)
                        && Same(actor._activeThought, thought)
                        && Same(actor._activeStimuli, stimuli),
                        "The retained Vail action or active-stimulus object was replaced.");
                });

                // Only the local path captures the cart action component; the external path relies
                // on the same actor having been captured locally when both exist.
                if (local)
                {
                    VailActorGolfCartAction action = actor.GetComponentInChildren<VailActorGolfCartAction>(true);
                    Require(Live(action) && action._golfCartController?.Pointer == occupants.Source.Cart.Pointer
                        && !action.IsInvoking(), "The original actor cart action is unavailable.");
                    RequireExactSaveType(action);
                    bool actionEnabled = action.enabled;
                    int slot = action._slotIndex;
                    pointers.Add(action.Pointer);
                    _independentChecks.Add(() =>
                    {
                        // The action must still be the first VailActorGolfCartAction under the
                        // actor, inactive children included, with the same slot and enabled flag.
                        Require(Live(action) && action.enabled == actionEnabled && action._slotIndex == slot
                            && !action.IsInvoking() && actor.GetComponentInChildren<VailActorGolfCartAction>(true)
                                ?.Pointer == action.Pointer,
                            "The retained Vail cart action changed.");
                    });
                }

                Animator animator = actor._animator;
                Require(Live(animator), "The seated actor's original animator is unavailable.");
                // Two actors sharing one animator would be paused and restored twice, so that case
                // is rejected.
                foreach (ActorAnimationHold existing in _animations)
                    Require(existing.Pointer != animator.Pointer, "Two retained actors share an animator.");
                _animations.Add(new ActorAnimationHold(animator));
                _independentChecks.Add(() => Require(Same(actor._animator, animator),
                    "The original Vail animator was replaced."));

                // Inactive children are included; controllers already seen are skipped by the
                // pointer set.
                foreach (IkTargetsController controller in actor.GetComponentsInChildren<IkTargetsController>(true))
                    CaptureController(controller, occupants, pointers);
            }

            /// <summary>
            /// Captures a settled IK controller, its active operation list, its hand limbs and its
            /// biped solvers. A null controller is ignored.
            /// </summary>
            private void CaptureController(IkTargetsController controller, CartOccupants occupants,
                HashSet<IntPtr> pointers)
            {
                if (controller is null) return;
                Require(Live(controller) && !controller.transform.IsChildOf(occupants.Source.Entity.transform)
                    && !controller.IsInvoking() && !controller.IsSmoothTransitioning(),
                    "Only retained settled IK controllers can be held.");
                RequireExactSaveType(controller);
                // Deduplication happens after validation, so a controller reached from several
                // actors is re-validated each time but snapshotted once.
                if (!pointers.Add(controller.Pointer)) return;
                bool enabled = controller.enabled;
                var operations = controller._activeOperations;
                // Bounds the list at 16 operations. A list with 0 passes and one with 17 fails.
                Require(operations != null && !(operations.Count > 16),
                    "The retained IK operation list is absent or unbounded.");
                // Copies the elements so the check can detect both a swapped list object and
                // replaced entries inside the same list.
                var retained = new Il2CppObjectBase[operations.Count];
                for (int i = 0; i < retained.Length; i++)
                {
                    IkTargetsController.IkOperation operation = operations[i];
                    Require(operation != null && !operation.WasCollected,
                        "An IK operation is unavailable.");
                    retained[i] = operation;
                    // Each operation's solver is optional; a null solver must stay null because
                    // Same(null, null) holds.
                    Il2CppObjectBase solver = ReadNative(operation, "_solver", required: false);
                    if (solver != null) pointers.Add(solver.Pointer);
                    _independentChecks.Add(() => Require(Same(ReadNative(operation, "_solver", false),
                        solver), "An active IK operation changed its solver."));
                }

                _independentChecks.Add(() =>
                {
                    Require(Live(controller) && controller.enabled == enabled
                        && !controller.IsInvoking() && !controller.IsSmoothTransitioning()
                        && Same(controller._activeOperations, operations)
                        && operations.Count == retained.Length,
                        "Retained IK controller or operation topology changed.");
                    for (int i = 0; i < retained.Length; i++)
                        Require(Same(operations[i], retained[i]), "A retained IK operation was replaced.");
                });

                // Both hand limbs and their solvers are required.
                CaptureLimb(controller, "_leftHandLimb", occupants, pointers);
                CaptureLimb(controller, "_rightHandLimb", occupants, pointers);
                // The biped is optional; when present its component and seven named solvers are
                // all required.
                Il2CppObjectBase biped = ReadNative(controller, "_bipped", required: false);
                if (biped != null)
                {
                    CaptureSolverComponent(biped, occupants, pointers);
                    Il2CppObjectBase solvers = ReadNative(biped, "solvers", true);
                    string[] names = { "leftFoot", "rightFoot", "leftHand", "rightHand", "spine", "lookAt", "aim" };
                    for (int i = 0; i < names.Length; i++)
                    {
                        string name = names[i];
                        Il2CppObjectBase solver = ReadNative(solvers, name, true);
                        pointers.Add(solver.Pointer);
                        _independentChecks.Add(() => Require(Same(ReadNative(solvers, name, true),
                            solver), "A retained biped solver was replaced."));
                    }
                    _independentChecks.Add(() => Require(Same(ReadNative(biped, "solvers", true),
                        solvers), "The retained biped solver set changed."));
                }

                // Queued even when the biped is null, so a biped that appears during the hold
                // fails the check.
                _independentChecks.Add(() => Require(Same(ReadNative(controller, "_bipped", false),
                    biped), "The retained biped component changed."));
            }

            /// <summary>
            /// Captures a required limb, its component activation and its solver, and queues one
            /// closure covering both identities.
            /// </summary>
            private void CaptureLimb(IkTargetsController controller, string name,
                CartOccupants occupants, HashSet<IntPtr> pointers)
            {
                Il2CppObjectBase limb = ReadNative(controller, name, true);
                CaptureSolverComponent(limb, occupants, pointers);
                Il2CppObjectBase solver = ReadNative(limb, "solver", true);
                pointers.Add(solver.Pointer);
                _independentChecks.Add(() => Require(Same(ReadNative(controller, name, true),
                    limb) && Same(ReadNative(limb, "solver", true), solver),
                    "An original hand solver was replaced."));
            }

            /// <summary>
            /// The value must cast to a live Behaviour outside the cart's hierarchy; its enabled
            /// flag and hierarchy activation are then frozen in a check.
            /// </summary>
            private void CaptureSolverComponent(Il2CppObjectBase value, CartOccupants occupants,
                HashSet<IntPtr> pointers)
            {
                Behaviour component = value.TryCast<Behaviour>();
                Require(Live(component) && !component.transform.IsChildOf(
                    occupants.Source.Entity.transform),
                    "A retained IK solver component would be destroyed with the cart.");
                if (!pointers.Add(component.Pointer)) return;
                bool enabled = component.enabled;
                bool active = component.gameObject.activeInHierarchy;
                _independentChecks.Add(() => Require(Live(component)
                    && component.enabled == enabled
                    && component.gameObject.activeInHierarchy == active,
                    "A retained IK solver component changed activation."));
            }

            /// <summary>
            /// Reads a public instance property through reflection on the interop wrapper. The
            /// property must exist, be readable and have an Il2CppObjectBase-derived type. A null
            /// result passes only when the property is not required, and a non-null result must not
            /// be collected. For example, required false with a null value returns null, while
            /// required true fails.
            /// </summary>
            private static Il2CppObjectBase ReadNative(Il2CppObjectBase instance, string name,
                bool required = true)
            {
                Require(instance != null && !instance.WasCollected,
                    "A retained IK object is unavailable.");
                PropertyInfo property = instance.GetType().GetProperty(name,
                    BindingFlags.Instance | BindingFlags.Public);
                Require(property != null && property.CanRead
                    && typeof(Il2CppObjectBase).IsAssignableFrom(property.PropertyType),
                    "The qualified native IK property is unavailable: " + name);
                var result = property.GetValue(instance) as Il2CppObjectBase;
                Require((result == null ? !required : !result.WasCollected),
                    "The native IK property is unavailable: " + name);
                return result;
            }

            /// <summary>
            /// Compares native identity. A null original matches only a null current. Otherwise
            /// both must be uncollected and share a pointer, so a wrapper for a different native
            /// object fails even if it has the same type.
            /// </summary>
            private static bool Same(Il2CppObjectBase current, Il2CppObjectBase original)
                => original == null ? current == null : current != null
                   && !original.WasCollected && !current.WasCollected
                   && current.Pointer == original.Pointer;

            private void RequireIndependentWriters()
            {
                // Closures run in capture order, then each animator's speed policy is checked.
                foreach (Action check in _independentChecks) check();
                foreach (ActorAnimationHold hold in _animations) hold.RequireCurrent();
            }

            private void PauseActorAnimation()
            {
                foreach (ActorAnimationHold hold in _animations) hold.Pause();
            }

            /// <summary>
            /// If any restore throws, every hold is paused again, including ones already restored,
            /// and the original exception is rethrown.
            /// </summary>
            private void RestoreActorAnimation()
            {
                try
                {
                    foreach (ActorAnimationHold hold in _animations) hold.Restore();
                }
                catch
                {
                    foreach (ActorAnimationHold hold in _animations)
                        try { hold.Pause(); }
                        catch (Exception)
                        {
                            if (TerminalConflict == null)
                                TerminalConflict = "Actor animation restoration could not be kept held.";
                        }

                    throw;
                }
            }

            /// <summary>
            /// Freezes one animator by setting its speed to zero and restores the captured speed
            /// later; the enabled flag is only checked, never changed.
            /// </summary>
            private sealed class ActorAnimationHold
            {
                private readonly Animator _animator;
                private readonly float _speed;
                private readonly bool _enabled;
                private bool _attempted;
                private bool _paused;
                internal IntPtr Pointer => _animator.Pointer;

                internal ActorAnimationHold(Animator animator)
                {
                    _animator = animator;
                    _speed = Finite(animator.speed);
                    _enabled = animator.enabled;
                }

                /// <summary>
                /// Before any pause, speed must equal the captured value, and once paused it must
                /// be 0. In the in-between state, where a pause was attempted but not confirmed or
                /// a restore has begun, both values are accepted. For example, with a captured
                /// speed of 1.5 either 0 or 1.5 passes there.
                /// </summary>
                internal void RequireCurrent()
                    => Require(Live(_animator) && _animator.enabled == _enabled
                        && (_attempted && !_paused ? _animator.speed == 0f || _animator.speed == _speed
                            : _animator.speed == (_paused ? 0f : _speed)),
                        "The retained actor animator policy changed.");

                internal void Pause()
                {
                    RequireCurrent();
                    // Marked before writing so a failed write still counts as a possible pause for
                    // the later checks.
                    _attempted = true;
                    _animator.speed = 0f;
                    Require(_animator.speed == 0f, "The retained actor animator did not pause.");
                    _paused = true;
                }

                internal void RequirePaused()
                {
                    Require(_attempted && _paused, "Actor animation suspension is not confirmed.");
                    RequireCurrent();
                }

                internal void Restore()
                {
                    RequireCurrent();
                    // A hold that was never paused is left as it is.
                    if (!_attempted) return;
                    // Cleared before writing so that, if the write fails, the in-between rule
                    // still accepts 0 or the captured speed.
                    _paused = false;
                    _animator.speed = _speed;
                    Require(_animator.speed == _speed, "The retained actor animator did not resume.");
                    _attempted = false;
                }
            }
        }

        /// <summary>
        /// Carries what one seated player needs for migration: the Bolt plan, the network id and
        /// the original seat mode. The bridge constructor takes the plan and id from a required
        /// bridge. The other constructor leaves Bridge and both movement references null.
        /// </summary>
        public sealed class CartPlayerRuntime
        {
            public BoltMigrationPlan PlayerPlan { get; }
            public ulong PlayerNetworkId { get; }
            public PlayerClientMovement.NativeModeKey OriginalSeat { get; }
            public PlayerBridge Bridge { get; }
            public PlayerClientMovement SourceMovement { get; }
            public PlayerGroundMovement ServerMovement { get; }

            public CartPlayerRuntime(PlayerBridge bridge,
                PlayerClientMovement.NativeModeKey originalSeat,
                PlayerClientMovement sourceMovement = null,
                PlayerGroundMovement serverMovement = null)
            {
                Bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
                PlayerPlan = bridge.Plan;
                PlayerNetworkId = bridge.NetworkId;
                OriginalSeat = originalSeat;
                SourceMovement = sourceMovement;
                ServerMovement = serverMovement;
            }

            public CartPlayerRuntime(BoltMigrationPlan playerPlan, ulong playerNetworkId,
                PlayerClientMovement.NativeModeKey originalSeat)
            {
                PlayerPlan = playerPlan;
                PlayerNetworkId = playerNetworkId;
                OriginalSeat = originalSeat;
            }
        }

        public sealed partial class CartPlayerMigrationRuntime : ICartPlayerMigrationLifecycle
        {
            /// <summary>
            /// Filled once in the constructor from the caller's list.
            /// </summary>
            private readonly CartPlayerRuntime[] _runtimes;
            private readonly ReadCartPlayerRuntimeBoundary _readBoundary;
            private readonly Func<BoltMigrationSession> _readSession;
            private RuntimeHold _hold;

            /// <summary>
            /// Null while no runtime hold exists.
            /// </summary>
            public CartDriverAuthority DriverAuthority => _hold?.Driver;
            /// <summary>
            /// False, rather than null, while no runtime hold exists.
            /// </summary>
            public bool IsQuarantined => _hold?.IsQuarantined == true;

            public CartPlayerMigrationRuntime(
                IReadOnlyList<CartPlayerRuntime> runtimes,
                ReadCartPlayerRuntimeBoundary readBoundary,
                Func<BoltMigrationSession> readCartSession)
            {
                // Accepts between 1 and 4 runtimes; a count of 0 or 5 throws.
                if (runtimes == null || runtimes.Count is < 1 or > 4)
                    throw new ArgumentException("One exact runtime per occupied player is required.",
                        nameof(runtimes));
                // Copied into a private array so later changes to the caller's list do not reach
                // this object.
                _runtimes = new CartPlayerRuntime[runtimes.Count];
                for (int i = 0; i < runtimes.Count; i++)
                    _runtimes[i] = runtimes[i] ?? throw new ArgumentException(
                        "A player runtime is null.", nameof(runtimes));
                _readBoundary = readBoundary
                    ?? throw new ArgumentNullException(nameof(readBoundary));
                _readSession = readCartSession
                    ?? throw new ArgumentNullException(nameof(readCartSession));
            }
        }
    }
}
