/*
 * Captures a golf cart controller's native seat, driver and ghost caches, plus the transforms its
 * driver IK rig points at, so they can be written into a cart and read back for checking.
 * CartConnectionsSnapshot copies the four slots of seven native arrays and the driver/ghost
 * fields, checking them for consistency as it copies. Apply writes them back with BoltEntity
 * references passed through a remap function, and RequireCurrent or RequireMapped compares the
 * cart against the snapshot. CartIkBinding records a driver IK controller's active operations and
 * the IK target nodes under the source cart, which IkNode moves between source and target parents
 * or parks on the controller. A forward Move needs a target from the constructor or BindTarget,
 * because IkNode._after is set only there.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bolt;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Ai.Vail;
using Sons.Animation;
using Sons.Gameplay;
using Sons.Multiplayer;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    private sealed partial class CartOccupants
    {
        private sealed partial class CartConnectionsSnapshot
        {
            /// <summary>
            /// Per-seat copies indexed 0 to 3, filled once in the constructor and never changed
            /// afterwards.
            /// </summary>
            private readonly bool[] _local = new bool[4];
            private readonly IGolfCartAction[] _actions = new IGolfCartAction[4];
            private readonly VailActor[] _actors = new VailActor[4], _externalActors = new VailActor[4];
            private readonly BoltEntity[] _previous = new BoltEntity[4];
            private readonly Transform[] _transforms = new Transform[4];
            private readonly Animator[] _animators = new Animator[4];
            /// <summary>
            /// With unprocessed set, the cart must not yet hold any seat, driver or ghost cache, as
            /// the checks below require.
            /// </summary>
            internal CartConnectionsSnapshot(GolfCartController cart, bool unprocessed = false)
            {
                Require((CartConnections(cart) & VehiclePreservationBlockers.LocalConnectionUnavailable) == 0, "All seven native connection arrays must contain exactly four entries.");
                // The cart pointer and the seven array wrappers are kept in this order so
                // RequireStorage can match _storage[0..6] against the cart's current fields.
                _cartPointer = cart.Pointer;
                _storage = [cart._isLocalConnectedSlots, cart._localConnectedActions, cart._localConnectedActors, cart._previousProcessedConnectedSlots,
                    cart._externalEntityTransforms, cart._externalPlayerAnimators, cart._externalVailActors];
                for (var i = 0; i < 4; i++)
                {
                    _local[i] = cart._isLocalConnectedSlots[i];
                    _actions[i] = cart._localConnectedActions[i];
                    _actors[i] = cart._localConnectedActors[i];
                    _previous[i] = cart._previousProcessedConnectedSlots[i];
                    _transforms[i] = cart._externalEntityTransforms[i];
                    _animators[i] = cart._externalPlayerAnimators[i];
                    _externalActors[i] = cart._externalVailActors[i];
                    // Packed network id of the seat's occupant in the replicated state; 0 marks an
                    // empty seat.
                    var id = cart.BoltEntityState.ConnectedSlots.GetValueNetworkId(i).PackedValue;
                    // Ternary binds looser than ||, so with unprocessed or an empty seat the
                    // processed slot must be null; otherwise, for id 5 say, it must be a live
                    // entity whose packed id is also 5.
                    Require(unprocessed || id == 0 ? _previous[i] is null : Live(_previous[i]) && _previous[i].networkId.PackedValue == id,
                        "A seat notification is not yet processed; retry only after ordinary native settlement.");
                    Require(!unprocessed || (!_local[i] && _actions[i] == null && _actors[i] is null && _transforms[i] is null && _animators[i] is null && _externalActors[i] is null),
                        "Replacement has already populated native occupant caches.");
                    // An empty seat may keep no local flag, action, actor, transform, animator or
                    // external actor.
                    Require(id != 0 || (!_local[i] && _actions[i] == null && _actors[i] is null && _transforms[i] is null && _animators[i] is null && _externalActors[i] is null),
                        "An empty seat retains stale occupant references.");
                    // Cached components must be null, or live and outside the cart's entity
                    // hierarchy, so they stay valid when written into another cart.
                    RequireSurvivor(_transforms[i], cart);
                    RequireSurvivor(_animators[i], cart);
                    RequireSurvivor(_externalActors[i], cart);
                }
                // These fields are stored as they are; Apply passes only the ghost entities and
                // the driver state through remap.
                _driver = cart._localPlayerDriverAction;
                CurrentIk = cart._currentDriverIkTargetsController;
                _ownedGhost = cart._ownedGolfCartGhost;
                _ownedController = cart._ownedGolfCartGhostController;
                OwnedGhostEntity = cart._ownedGolfCartGhostEntity;
                _ghostState = cart._externalGolfCartGhostState;
                _externalController = cart._externalGolfCartGhostController;
                ExternalGhostEntity = cart._externalGolfCartGhostEntity;
                _ghostTransform = cart._externalGolfCartGhostTransform;
                _driverInitialized = cart._externalDriverPlayerInitialized;
                _driverState = cart._externalDriverPlayerState;
                ExternalIk = cart._externalDriverIkTargetsController;
                _smooth = cart._externalDriverPlayerSmoothScript;
                _rootSynced = cart._currentRootTransformSyncedValue;
                RequireSurvivor(CurrentIk, cart); RequireSurvivor(ExternalIk, cart); RequireSurvivor(_smooth, cart);
                if (_driverState != null)
                {
                    Require(_ghostState != null, "External player state has no ghost.");
                    // The external driver is found through slot 0 of the external ghost's
                    // replicated connected slots.
                    _driverEntity = BoltNetwork.FindEntity(_ghostState.ConnectedSlots.GetValueNetworkId(0));
                    // The found entity's serializer must be the very driver state cached on the
                    // cart.
                    Require(Live(_driverEntity) && Ptr(_driverEntity._entity.Serializer) == Ptr(_driverState),
                        "External player state does not match the ghost's exact driver ID.");
                }
                // At most one of the owned and external ghost lifetimes may be present.
                Require(OwnedGhostEntity is null || ExternalGhostEntity is null, "Both owned and external ghost lifetimes are present.");
                // No owned ghost entity means no owned ghost or controller; otherwise all three
                // are live, the ghost is the entity's game object and the controller belongs to
                // the same entity.
                Require((OwnedGhostEntity is null ? _ownedGhost is null && _ownedController is null :
                    Live(OwnedGhostEntity) && Live(_ownedGhost) && Live(_ownedController) && _ownedGhost.Pointer == OwnedGhostEntity.gameObject.Pointer && SameEntity(_ownedController.entity, OwnedGhostEntity)), "Owned ghost cache is inconsistent.");
                // Without an external ghost entity every external ghost and driver field must be
                // cleared and the initialized flag false; with one, its controller and transform
                // are live and the ghost state is the entity's serializer.
                Require(ExternalGhostEntity is null ? _externalController is null && _ghostState == null && _ghostTransform is null && !_driverInitialized && _driverState == null && ExternalIk is null && _smooth is null :
                    Live(ExternalGhostEntity) && Live(_externalController) && Live(_ghostTransform) && SameEntity(_externalController.entity, ExternalGhostEntity) && Ptr(_ghostState) == Ptr(ExternalGhostEntity._entity.Serializer), "External ghost cache is inconsistent.");
                Require(!unprocessed || (_driver == null && CurrentIk is null && OwnedGhostEntity is null && ExternalGhostEntity is null), "Replacement already owns native driver/ghost connections.");
            }
            internal void RequireStorage(GolfCartController cart)
            {
                // Each retained array wrapper must still be present and its native object not
                // collected.
                foreach (var array in _storage) Require(array != null && !array.WasCollected, "Retained occupant cache storage is unavailable.");
                // Compares pointers, so a cart that swapped in a new array of equal contents still
                // fails.
                Require(cart.Pointer == _cartPointer && Ptr(cart._isLocalConnectedSlots) == Ptr(_storage[0]) && Ptr(cart._localConnectedActions) == Ptr(_storage[1]) && Ptr(cart._localConnectedActors) == Ptr(_storage[2]) && Ptr(cart._previousProcessedConnectedSlots) == Ptr(_storage[3]) && Ptr(cart._externalEntityTransforms) == Ptr(_storage[4]) && Ptr(cart._externalPlayerAnimators) == Ptr(_storage[5]) && Ptr(cart._externalVailActors) == Ptr(_storage[6]), "Native occupant cache storage was replaced.");
            }
            /// <summary>
            /// Writes every captured value into the cart; with an identity remap this restores the
            /// capture exactly, while another remap redirects only the processed slots, the ghost
            /// entities and the driver state.
            /// </summary>
            internal void Apply(GolfCartController cart, Func<BoltEntity,BoltEntity> remap)
            {
                for (var i = 0; i < 4; i++)
                {
                    cart._isLocalConnectedSlots[i] = _local[i]; cart._localConnectedActions[i] = _actions[i]; cart._localConnectedActors[i] = _actors[i];
                    cart._previousProcessedConnectedSlots[i] = remap(_previous[i]); cart._externalEntityTransforms[i] = _transforms[i];
                    cart._externalPlayerAnimators[i] = _animators[i]; cart._externalVailActors[i] = _externalActors[i];
                }
                cart._localPlayerDriverAction = _driver; cart._currentDriverIkTargetsController = CurrentIk; cart._ownedGolfCartGhost = _ownedGhost;
                cart._ownedGolfCartGhostController = _ownedController; cart._ownedGolfCartGhostEntity = remap(OwnedGhostEntity);
                cart._externalGolfCartGhostState = _ghostState; cart._externalGolfCartGhostController = _externalController;
                cart._externalGolfCartGhostEntity = remap(ExternalGhostEntity); cart._externalGolfCartGhostTransform = _ghostTransform;
                cart._externalDriverPlayerInitialized = _driverInitialized; cart._externalDriverPlayerState = DriverState(remap); cart._externalDriverIkTargetsController = ExternalIk;
                cart._externalDriverPlayerSmoothScript = _smooth; cart._currentRootTransformSyncedValue = _rootSynced;
            }
            /// <summary>
            /// Returns null when no external driver was captured, and otherwise the player state
            /// matching the remapped driver entity.
            /// </summary>
            private IPlayerState DriverState(Func<BoltEntity,BoltEntity> remap)
            {
                if (_driverState == null) return null;
                Require(_ghostState != null, "External driver state has no ghost state.");
                // If remap leaves the driver entity unchanged, the captured state is reused;
                // otherwise the state is looked up on the mapped entity.
                var driverEntity = remap(_driverEntity); if (driverEntity?.Pointer == _driverEntity.Pointer) return _driverState;
                Require(driverEntity.TryFindState<IPlayerState>(out var state), "Mapped external driver has no player state.");
                return state;
            }
            /// <summary>
            /// Identity remap: the cart must hold exactly the captured values.
            /// </summary>
            internal void RequireCurrent(GolfCartController cart) => RequireMapped(cart, value => value);
            internal void RequireMapped(GolfCartController cart, Func<BoltEntity, BoltEntity> remap)
            {
                // Storage identity is checked only on the captured cart; another cart is compared
                // by shape and values alone.
                if (cart.Pointer == _cartPointer) RequireStorage(cart);
                Require((CartConnections(cart) & VehiclePreservationBlockers.LocalConnectionUnavailable) == 0, "Cart connection arrays changed shape.");
                for (var i = 0; i < 4; i++)
                {
                    // Survivors are checked again against this cart's hierarchy, which can differ
                    // from the captured one.
                    RequireSurvivor(_transforms[i], cart); RequireSurvivor(_animators[i], cart); RequireSurvivor(_externalActors[i], cart);
                    // Every slot value is compared by native pointer, with processed slots
                    // compared after remap.
                    Require(cart._isLocalConnectedSlots[i] == _local[i] && Ptr(cart._localConnectedActions[i]) == Ptr(_actions[i]) &&
                        Ptr(cart._localConnectedActors[i]) == Ptr(_actors[i]) && Ptr(cart._previousProcessedConnectedSlots[i]) == Ptr(remap(_previous[i])) && Ptr(cart._externalEntityTransforms[i]) == Ptr(_transforms[i]) && Ptr(cart._externalPlayerAnimators[i]) == Ptr(_animators[i]) && Ptr(cart._externalVailActors[i]) == Ptr(_externalActors[i]), "Cart seat cache readback differs.");
                }
                RequireSurvivor(CurrentIk, cart); RequireSurvivor(ExternalIk, cart); RequireSurvivor(_smooth, cart); RequireSurvivor(_ownedController, cart); RequireSurvivor(_externalController, cart); RequireSurvivor(_ghostTransform, cart);
                // Besides the readback, no driver IK controller may be pending and no connect
                // coroutine running, and the nullable root sync value must match in both presence
                // and value.
                Require(Ptr(cart._localPlayerDriverAction) == Ptr(_driver) && Ptr(cart._currentDriverIkTargetsController) == Ptr(CurrentIk) &&
                    Ptr(cart._ownedGolfCartGhost) == Ptr(_ownedGhost) && Ptr(cart._ownedGolfCartGhostController) == Ptr(_ownedController) && Ptr(cart._ownedGolfCartGhostEntity) == Ptr(remap(OwnedGhostEntity)) &&
                    Ptr(cart._externalGolfCartGhostState) == Ptr(_ghostState) && Ptr(cart._externalGolfCartGhostController) == Ptr(_externalController) && Ptr(cart._externalGolfCartGhostEntity) == Ptr(remap(ExternalGhostEntity)) &&
                    Ptr(cart._externalGolfCartGhostTransform) == Ptr(_ghostTransform) && cart._externalDriverPlayerInitialized == _driverInitialized && Ptr(cart._externalDriverPlayerState) == Ptr(DriverState(remap)) && Ptr(cart._externalDriverIkTargetsController) == Ptr(ExternalIk) &&
                    Ptr(cart._externalDriverPlayerSmoothScript) == Ptr(_smooth) && cart._currentRootTransformSyncedValue.HasValue == _rootSynced.HasValue && (!_rootSynced.HasValue || cart._currentRootTransformSyncedValue.Value == _rootSynced.Value) && cart._pendingDriverIkTargetsController == null && cart._driverConnectIkCoroutine == null,
                    "Cart ghost/driver cache readback differs.");
            }
            /// <summary>
            /// Null passes; otherwise the component must be live and not under the given cart's
            /// entity transform.
            /// </summary>
            private static void RequireSurvivor(Component component, GolfCartController cart) => Require(component is null || (Live(component) && !component.transform.IsChildOf(cart.entity.transform)), "An occupant cache is destroyed or owned by the retiring cart hierarchy.");
        }

        /// <summary>
        /// Holds a driver IK controller's operations and target nodes so they can be moved between
        /// a source and a target cart and then verified.
        /// </summary>
        private sealed class CartIkBinding
        {
            private readonly IkTargetsController _controller;
            private readonly List<IkNode> _nodes = [];
            private readonly Il2CppObjectBase _operations;
            /// <summary>
            /// Operation pointers in list order, used by RequireCurrent to spot a replaced or
            /// reordered operation.
            /// </summary>
            private readonly IntPtr[] _operationIds;
            private readonly List<TransformReference> _references = [];
            /// <summary>
            /// Set by Park and cleared by Move; it decides which check RequireCurrent makes on each
            /// node.
            /// </summary>
            private bool _parked;
            internal CartIkBinding(IkTargetsController controller, Binding source, Binding target)
            {
                // A controller in a smooth transition is refused, so the operations read here are
                // not mid-change.
                Require(Live(controller) && !controller.IsSmoothTransitioning(), "Driver IK is unavailable or still transitioning.");
                _controller = controller; var operations = controller._activeOperations;
                // At most 16 operations are accepted, which bounds _operationIds and the
                // references made below.
                Require(operations != null && operations.Count <= 16, "Unbounded or absent driver IK operations.");
                _operations = operations; _operationIds = new IntPtr[operations.Count];
                for (var i = 0; i < operations.Count; i++)
                {
                    var operation = operations[i]; Require(operation != null && !operation.WasCollected, "An active IK operation is unavailable.");
                    // Each operation's own IK target becomes a node if it qualifies under
                    // FindNode.
                    _operationIds[i] = operation.Pointer; FindNode(operation._ikTarget, source, target, operations);
                }
                for (var i = 0; i < operations.Count; i++)
                {
                    var operation = operations[i];
                    // The operation variable is declared inside the loop body, so each pair of
                    // closures reads and writes its own operation's _relativeTo and _relativeTo2.
                    _references.Add(new TransformReference(() => operation._relativeTo, value => operation._relativeTo = value, source, target, _nodes));
                    _references.Add(new TransformReference(() => operation._relativeTo2, value => operation._relativeTo2 = value, source, target, _nodes));
                }
                // Two limbs with two solver properties each add four references, so there are 2 ×
                // operations + 4 references in total.
                foreach (var name in new[] { "_leftHandLimb", "_rightHandLimb" })
                {
                    var limb = ReadNativeProperty(controller, name);
                    var solver = ReadNativeProperty(limb, "solver");
                    foreach (var targetName in new[] { "target", "bendGoal" })
                    {
                        // The solver comes back as an interop wrapper, so its target and bendGoal
                        // are reached through public reflection and must be readable and writable
                        // Transform properties.
                        var property = solver.GetType().GetProperty(targetName, BindingFlags.Instance | BindingFlags.Public);
                        Require(property is not null && property.PropertyType == typeof(Transform) && property.CanRead && property.CanWrite, "The qualified IK target API is unavailable.");
                        // A solver target becomes a node only if some operation also targets it,
                        // yet it always gets a reference.
                        var node = (Transform)property.GetValue(solver); FindNode(node, source, target, operations);
                        _references.Add(new TransformReference(
                            () => (Transform)property.GetValue(solver), value => property.SetValue(solver, value), source, target, _nodes));
                    }
                }
            }
            /// <summary>
            /// Reads a public instance property by name; a missing property, a value that is not an
            /// Il2CppObjectBase, or a collected value all fail the requirement.
            /// </summary>
            private static Il2CppObjectBase ReadNativeProperty(Il2CppObjectBase instance, string name)
            {
                Require(instance != null && !instance.WasCollected, "IK object is unavailable.");
                var value = instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(instance) as Il2CppObjectBase;
                Require(value != null && !value.WasCollected, "Qualified IK property unavailable: " + name);
                return value;
            }
            /// <summary>
            /// Matches by native pointer, since two wrappers can stand for the same transform.
            /// </summary>
            internal bool Contains(Transform node) { foreach (var existing in _nodes) if (existing.Node.Pointer == node.Pointer) return true; return false; }
            /// <summary>
            /// References are written before nodes are reparented; any move ends the parked state.
            /// </summary>
            internal void Move(bool forward) { foreach (var reference in _references) reference.Write(forward); foreach (var node in _nodes) node.Move(forward); _parked = false; }
            internal void BindTarget(Binding target) { foreach (var reference in _references) reference.BindTarget(target); foreach (var node in _nodes) node.BindTarget(target.Entity.transform); }
            internal void Park()
            {
                // Parking requires the unmoved state, with every reference and node still as
                // captured at the source.
                RequireCurrent(false);
                foreach (var node in _nodes) node.Park(_controller.transform);
                _parked = true;
            }
            internal void RequireCurrent(bool moved)
            {
                // The controller must still hold the same operations list object with the same
                // count.
                Require(Live(_controller) && Ptr(_controller._activeOperations) == Ptr(_operations) && _controller._activeOperations.Count == _operationIds.Length, "Driver IK operation lifetime changed.");
                for (var i = 0; i < _operationIds.Length; i++) Require(Ptr(_controller._activeOperations[i]) == _operationIds[i], "Driver IK operation was replaced.");
                // Parked nodes must sit directly under the controller's transform; otherwise they
                // are checked for the moved or unmoved placement.
                foreach (var reference in _references) reference.RequireCurrent(moved, _parked);
                foreach (var node in _nodes)
                    if (_parked) node.RequireParked(_controller.transform);
                    else node.RequireCurrent(moved);
            }
            /// <summary>
            /// Adds a node only if it is live, below the source entity, not yet recorded and the
            /// _ikTarget of some active operation.
            /// </summary>
            private void FindNode(Transform node, Binding source, Binding target, Il2CppSystem.Collections.Generic.List<IkTargetsController.IkOperation> operations)
            {
                if (!Live(node) || !node.IsChildOf(source.Entity.transform) || Contains(node)) return;
                var operative = false; foreach (var operation in operations) operative |= Ptr(operation._ikTarget) == node.Pointer;
                if (!operative) return;
                // A node must be a leaf whose only component is its Transform, so reparenting it
                // carries nothing else along.
                Require(node.childCount == 0 && node.GetComponents<Component>().Length == 1, "An IK target has unsupported owned children/components.");
                _nodes.Add(new IkNode(node, source.Entity.transform, target?.Entity.transform));
            }
        }
        private sealed partial class IkNode
        {
            internal readonly Transform Node;
            /// <summary>
            /// Original parent, used by a backward Move.
            /// </summary>
            private readonly Transform _before;
            /// <summary>
            /// Parent in the target cart, resolved by BindTarget; null until then.
            /// </summary>
            private Transform _after;
            /// <summary>
            /// Path of the original parent relative to the source root, resolved again under each
            /// target root.
            /// </summary>
            private readonly CartTransformPath _parentPath;
            private readonly Vector3 _position, _scale;
            private readonly Quaternion _rotation;
            private readonly int _sibling;
            internal IkNode(Transform node, Transform source, Transform target)
            {
                // Capture must yield a path, so the original parent has to be the source root or
                // lie below it.
                Node = node; _before = node.parent; _parentPath = CartTransformPath.Capture(_before, source);
                Require(_parentPath != null, "Generated IK target must have a source-cart parent.");
                if (target is not null) BindTarget(target);
                // Local pose and sibling index are read here, and Move reapplies them after every
                // reparent.
                _position = node.localPosition; _rotation = node.localRotation; _scale = node.localScale; _sibling = node.GetSiblingIndex();
            }
            internal void Move(bool forward)
            {
                // The destination parent of the chosen direction must be live before anything is
                // moved.
                Require(Live(forward ? _after : _before), "An IK destination parent is unavailable.");
                // SetParent with false keeps local values; the captured pose is then set
                // explicitly so the node lands the same under either parent.
                Node.SetParent(forward ? _after : _before, false); Node.localPosition = _position; Node.localRotation = _rotation;
                // Only a backward move restores the sibling index under the original parent.
                Node.localScale = _scale; if (!forward) Node.SetSiblingIndex(_sibling);
            }
            /// <summary>
            /// Resolves the captured parent path under the given target root.
            /// </summary>
            internal void BindTarget(Transform target) => _after = _parentPath.Resolve(target);
            internal void Park(Transform retainedRoot)
            {
                // The root must be live and not inside the node, which would make the reparent
                // circular.
                Require(Live(retainedRoot) && !retainedRoot.IsChildOf(Node), "IK parking root is invalid.");
                // SetParent with true keeps the node's world pose while it is parked.
                Node.SetParent(retainedRoot, true);
                RequireParked(retainedRoot);
            }
            internal void RequireParked(Transform retainedRoot) =>
                Require(Live(Node) && Live(retainedRoot) && Ptr(Node.parent) == Ptr(retainedRoot), "A retained IK target left its independent parking root.");
        }
    }
}
