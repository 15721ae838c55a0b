/*
 * Moves the player's and an AI actor's references from a source golf cart to a replacement cart
 * and back, and checks after each step that nothing else has changed them. CartActorBinding and
 * ActorStimuliList switch the actor's stimulus and seat references from a captured before stimulus
 * to an after stimulus. CartPlayerBinding switches the player action's zoom-map callback and the
 * constraint sources on its proxy transform. Each Move takes a cart and treats it as forward when
 * its pointer matches the bound target; otherwise it writes the captured originals back. Each
 * RequireCurrent recomputes what that same direction should have produced and asserts it through
 * Require.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Ai.Vail;
using Sons.Gameplay;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.InputSystem;
using StimuliTypes = Sons.Ai.Vail.StimuliTypes;

namespace Dortelio.Sons
{
    public static partial class VehiclePreservation
    {
        private sealed partial class CartOccupants
        {
            private sealed partial class CartActorBinding
            {
                /// <summary>
                /// The direction is decided by pointer identity with _target, so a null _target
                /// turns every call into a reverse move that writes the captured values back. A
                /// reference is redirected to _after only if its captured value was the before
                /// stimulus. References that pointed elsewhere keep their captured value in both
                /// directions.
                /// </summary>
                internal void Move(GolfCartController cart)
                {
                    var forward = cart.Pointer == _target?.Pointer;
                    _actor._golfCartStimuli = forward ? _after : _before;
                    // The _stimuli field is typed as IStimuli, so the after stimulus is cast to
                    // that interface before it is stored.
                    _active._stimuli = forward && VehiclePreservation.CartOccupants.Ptr(_activeValue) == _before.Pointer
                        ? _after.Cast<IStimuli>()
                        : _activeValue;
                    _active._stimuliSource = forward && VehiclePreservation.CartOccupants.Ptr(_activeSource) == _before.Pointer
                        ? _after
                        : _activeSource;
                    _actor._capturedStimuli = forward && VehiclePreservation.CartOccupants.Ptr(_captured) == _before.Pointer
                        ? _after
                        : _captured;
                    foreach (var transform in _transforms) transform.Write(forward);
                    _recent.Move(forward);
                    // Forward empties the old seat and gives the actor to the new seat; reverse
                    // puts the actor back in the old seat and empties the new one. When _newSeat
                    // is null, only the old seat changes.
                    _oldSeat._actor = forward ? null : _actor;
                    if (_newSeat != null)
                    {
                        _newSeat._actor = forward ? _actor : null;
                        // Forward carries the old seat's cooldown start over to the new seat;
                        // reverse restores the new seat's own captured cooldown.
                        _newSeat._cooldownStart = forward ? _oldCooldown : _newCooldown;
                    }
                }

                /// <summary>
                /// Recomputes, for the same direction, every value Move writes and compares them by
                /// pointer. A check after Move(cart) passes only if nothing else touched the
                /// actor's stimuli, active record, seats or cooldowns. It also requires the actor
                /// to be live with its captured UniqueId, and the old seat's cooldown to be
                /// unchanged in both directions. The parked flag is only passed on to the transform
                /// references.
                /// </summary>
                internal void RequireCurrent(GolfCartController cart, bool parked = false)
                {
                    var forward = cart.Pointer == _target?.Pointer;
                    var loadedCoordinatorIntact = Live(_actor) && _actor.UniqueId == _actorId
                        && _actor._golfCartStimuli?.Pointer == (forward ? _after : _before).Pointer
                        && VehiclePreservation.CartOccupants.Ptr(_actor._activeStimuli) == VehiclePreservation.CartOccupants.Ptr(_active)
                        && VehiclePreservation.CartOccupants.Ptr(_active._stimuli) == (forward && VehiclePreservation.CartOccupants.Ptr(_activeValue) == _before.Pointer ? _after.Pointer : VehiclePreservation.CartOccupants.Ptr(_activeValue))
                        && VehiclePreservation.CartOccupants.Ptr(_active._stimuliSource) == (forward && VehiclePreservation.CartOccupants.Ptr(_activeSource) == _before.Pointer ? _after.Pointer : VehiclePreservation.CartOccupants.Ptr(_activeSource))
                        && VehiclePreservation.CartOccupants.Ptr(_actor._capturedStimuli) == (forward && VehiclePreservation.CartOccupants.Ptr(_captured) == _before.Pointer ? _after.Pointer : VehiclePreservation.CartOccupants.Ptr(_captured))
                        && VehiclePreservation.CartOccupants.Ptr(_oldSeat._actor) == (forward ? IntPtr.Zero : _actor.Pointer)
                        && (_newSeat == null || VehiclePreservation.CartOccupants.Ptr(_newSeat._actor) == (forward ? _actor.Pointer : IntPtr.Zero))
                        && _oldSeat._cooldownStart == _oldCooldown && (_newSeat == null || _newSeat._cooldownStart == (forward ? _oldCooldown : _newCooldown));
                    VehiclePreservation.Require(loadedCoordinatorIntact, "Kelvin's stimulus/seat reservation changed during cart handoff.");
                    foreach (var transform in _transforms) transform.RequireCurrent(forward, parked);
                    // The actor's current list object is passed in so that a replaced list fails
                    // the check, not only changed entries.
                    _recent.RequireCurrent(_actor._recentlySeenStimuli, forward);
                }
            }

            /// <summary>
            /// Takes a snapshot of an actor's stimulus list when built, then switches each entry
            /// that held _before to _after and back, leaving every other entry as captured.
            /// </summary>
            private sealed class ActorStimuliList
            {
                private readonly Il2CppSystem.Collections.Generic.List<MonoBehaviourStimuli> _list;
                private readonly MonoBehaviourStimuli[] _values;
                private readonly StimuliTypes.GolfCartStimuli _before;
                private StimuliTypes.GolfCartStimuli _after;

                internal ActorStimuliList(Il2CppSystem.Collections.Generic.List<MonoBehaviourStimuli> list, StimuliTypes.GolfCartStimuli before, StimuliTypes.GolfCartStimuli after)
                {
                    _list = list; _before = before; _after = after;
                    // The count is bounded by MaximumArrayLength before the snapshot array is
                    // sized from it.
                    VehiclePreservation.Require(list != null && !list.WasCollected && list.Count <= MaximumArrayLength, "Kelvin's local stimulus list is unavailable or unbounded.");
                    _values = new MonoBehaviourStimuli[list.Count];
                    // The entries are copied one by one so the snapshot keeps the original
                    // references after later writes to the native list.
                    for (var index = 0; index < _values.Length; index++) _values[index] = list[index];
                }

                /// <summary>
                /// Move and RequireCurrent read _after at call time, so rebinding changes what
                /// later forward moves write and expect.
                /// </summary>
                internal void BindTarget(StimuliTypes.GolfCartStimuli target)
                {
                    _after = target;
                }

                internal void Move(bool forward)
                {
                    // Before writing, each entry must either match its snapshot or be a before
                    // slot that already holds _after, which is the state a forward move leaves.
                    // Repeated moves in either direction therefore pass, while any other edit is
                    // rejected. For example, with snapshot [A, before, B], the list [A, after, B]
                    // passes, but [C, after, B] fails at index 0.
                    VehiclePreservation.Require(!_list.WasCollected && _list.Count == _values.Length, "Kelvin stimulus list changed before reference repair.");
                    for (var index = 0; index < _values.Length; index++)
                        VehiclePreservation.Require(VehiclePreservation.CartOccupants.Ptr(_list[index]) == VehiclePreservation.CartOccupants.Ptr(_values[index]) || VehiclePreservation.CartOccupants.Ptr(_values[index]) == _before.Pointer && VehiclePreservation.CartOccupants.Ptr(_list[index]) == VehiclePreservation.CartOccupants.Ptr(_after), "An actor-owned stimulus entry changed before exact reference repair.");
                    // Only the slots whose snapshot was the before stimulus are written; a reverse
                    // move puts before back into them.
                    for (var index = 0; index < _values.Length; index++)
                        if (VehiclePreservation.CartOccupants.Ptr(_values[index]) == _before.Pointer) _list[index] = (MonoBehaviourStimuli)(forward ? _after : _before);
                }

                /// <summary>
                /// When moved is true, before slots must hold _after; when it is false, the list
                /// must match the snapshot exactly. In both cases the list must be the same object
                /// it was built from.
                /// </summary>
                internal void RequireCurrent(Il2CppSystem.Collections.Generic.List<MonoBehaviourStimuli> current, bool moved)
                {
                    VehiclePreservation.Require(VehiclePreservation.CartOccupants.Ptr(current) == VehiclePreservation.CartOccupants.Ptr(_list) && !_list.WasCollected && _list.Count == _values.Length, "Kelvin stimulus list changed.");
                    for (var index = 0; index < _values.Length; index++)
                        VehiclePreservation.Require(VehiclePreservation.CartOccupants.Ptr(_list[index]) == (moved && VehiclePreservation.CartOccupants.Ptr(_values[index]) == _before.Pointer ? _after.Pointer : VehiclePreservation.CartOccupants.Ptr(_values[index])), "Kelvin stimulus references changed.");
                }
            }

            /// <summary>
            /// Keeps the player's seated cart action together with its cart-specific references:
            /// the zoom-map callback and the constraint sources on the proxy transform. The
            /// constructor captures and validates the originals, Move writes either the target or
            /// the source versions, and Park switches the constraints off.
            /// </summary>
            private sealed class CartPlayerBinding
            {
                private readonly PlayerGolfCartAction _action;
                private readonly GolfCartPlayerState _state;
                private readonly GameObject _inputHolder;
                private readonly int _slot;
                internal readonly GolfCartController SourceCart;
                private GolfCartController _target;
                private readonly Transform _proxy;
                private readonly Il2CppObjectBase _activators;
                private readonly Il2CppSystem.Action<InputAction.CallbackContext> _zoom;
                private Il2CppSystem.Action<InputAction.CallbackContext> _targetZoom;
                private readonly PositionConstraint _position;
                private readonly RotationConstraint _rotation;
                /// <summary>
                /// The counts and active flags are captured once. RequireCurrent later requires the
                /// same source counts, and active flags equal to these values unless the binding is
                /// parked.
                /// </summary>
                private readonly int _positionCount;
                private readonly int _rotationCount;
                private readonly bool _positionActive;
                private readonly bool _rotationActive;
                /// <summary>
                /// True from Park until the next Move; while set, RequireCurrent expects both
                /// constraints to be inactive.
                /// </summary>
                private bool _parked;
                private readonly List<VehiclePreservation.CartOccupants.TransformReference> _sources = new List<VehiclePreservation.CartOccupants.TransformReference>();
                /// <summary>
                /// Holds one closure per constraint source, each comparing that source's weight
                /// with its value at construction.
                /// </summary>
                private readonly List<Action> _constraintChecks = new List<Action>();

                /// <summary>
                /// The action must be live, must not sit under the source entity's transform, must
                /// be connected to the source cart and must have its inputs set up. The target may
                /// be null and can be supplied later through BindTarget.
                /// </summary>
                internal CartPlayerBinding(PlayerGolfCartAction action, VehiclePreservation.Binding source, VehiclePreservation.Binding target)
                {
                    _action = action; SourceCart = source.Cart;
                    VehiclePreservation.Require(Live(action) && !action.transform.IsChildOf(source.Entity.transform), "The original player action must survive source cart retirement.");
                    _state = action._state; _inputHolder = action._inputStateHolder;
                    VehiclePreservation.Require(_state is not null && _state.IsConnected && action._hasSetupInputs && Live(_inputHolder) && _state.ConnectedGolfCartController?.Pointer == source.Cart.Pointer, "The exact connected seat and original native input subscription must already be initialized.");
                    _slot = _state.ConnectedSlotIndex; _proxy = action._networkProxyConnectedTransform; _activators = action._cachedFullBodyActivators;
                    var driver = action.TryCast<PlayerGolfCartDriverAction>(); var passenger = action.TryCast<PlayerGolfCartPassengerAction>();
                    // The exclusive or rejects an action that casts to both types as well as one
                    // that casts to neither.
                    VehiclePreservation.Require((driver != null) ^ (passenger != null), "Only native driver/passenger player actions are supported.");
                    // A driver must occupy slot 0, and a passenger one of slots 1 to 3.
                    VehiclePreservation.Require(driver != null ? _slot == 0 : _slot >= 1 && _slot <= 3, "The original action type does not match its exact native seat.");
                    if (driver != null) VehiclePreservation.RequireExactSaveType(driver); else VehiclePreservation.RequireExactSaveType(passenger);
                    _zoom = driver != null ? driver._zoomMapAction : passenger._zoomMapAction;
                    // The callback must be a single delegate whose receiver is the source cart and
                    // whose method is OnZoomMapAction, so BindTarget can rebuild the same method
                    // on another cart.
                    VehiclePreservation.Require(_zoom != null && !_zoom.WasCollected && _zoom.GetInvocationList().Length == 1 && VehiclePreservation.CartOccupants.Ptr(_zoom.Target) == source.Cart.Pointer && _zoom.Method?.Name == "OnZoomMapAction", "The native map callback must target the exact source cart.");
                    if (target != null) BindTarget(target);
                    // Without a proxy, no constraints are captured and _sources stays empty, so
                    // Move and Park handle only the callback.
                    if (_proxy is null) return;
                    VehiclePreservation.Require(Live(_proxy) && !_proxy.IsChildOf(source.Entity.transform), "The player's retained proxy transform would be destroyed with the source cart.");
                    _position = _proxy.GetComponent<PositionConstraint>(); _rotation = _proxy.GetComponent<RotationConstraint>();
                    _positionCount = _position == null ? 0 : _position.sourceCount; _rotationCount = _rotation == null ? 0 : _rotation.sourceCount;
                    _positionActive = _position != null && _position.constraintActive; _rotationActive = _rotation != null && _rotation.constraintActive;
                    VehiclePreservation.Require(_positionCount <= 16 && _rotationCount <= 16, "Player seat constraints exceed the supported bound.");
                    for (var index = 0; index < _positionCount; index++)
                    {
                        // A copy of the index is needed because the for-loop variable is shared,
                        // and each closure must keep its own source slot.
                        var captured = index;
                        var original = _position.GetSource(captured);
                        _constraintChecks.Add(() => VehiclePreservation.Require(_position.GetSource(captured).weight == original.weight, "Player position-constraint source weight changed."));
                        // The setter re-reads the source and checks its weight, replaces only
                        // sourceTransform, and writes it back with SetSource, because GetSource
                        // returns the ConstraintSource struct by value.
                        _sources.Add(new VehiclePreservation.CartOccupants.TransformReference(() => _position.GetSource(captured).sourceTransform, value => { var item = _position.GetSource(captured); VehiclePreservation.Require(item.weight == original.weight, "Player position-constraint weight changed."); item.sourceTransform = value; _position.SetSource(captured, item); }, source, target));
                    }
                    for (var index = 0; index < _rotationCount; index++)
                    {
                        var captured = index;
                        var original = _rotation.GetSource(captured);
                        _constraintChecks.Add(() => VehiclePreservation.Require(_rotation.GetSource(captured).weight == original.weight, "Player rotation-constraint source weight changed."));
                        _sources.Add(new VehiclePreservation.CartOccupants.TransformReference(() => _rotation.GetSource(captured).sourceTransform, value => { var item = _rotation.GetSource(captured); VehiclePreservation.Require(item.weight == original.weight, "Player rotation-constraint weight changed."); item.sourceTransform = value; _rotation.SetSource(captured, item); }, source, target));
                    }
                }

                /// <summary>
                /// The cart must be either the bound target (forward) or the source cart; any other
                /// cart is rejected. Move also restores the captured active flags and clears
                /// _parked, which undoes Park.
                /// </summary>
                internal void Move(GolfCartController cart)
                {
                    RequireOriginalInputs();
                    var forward = cart.Pointer == _target?.Pointer;
                    VehiclePreservation.Require(forward || cart.Pointer == SourceCart.Pointer, "Unknown player cart reference destination.");
                    foreach (var source in _sources) source.Write(forward);
                    var callback = forward ? _targetZoom : _zoom;
                    // A forward move made before BindTarget finds _targetZoom null and is rejected
                    // here.
                    VehiclePreservation.Require(callback != null, "The exact destination map callback has not been bound.");
                    var driver = _action.TryCast<PlayerGolfCartDriverAction>();
                    // The callback field belongs to the concrete driver or passenger type, so it
                    // is written through the matching cast.
                    if (driver != null) driver._zoomMapAction = callback; else _action.Cast<PlayerGolfCartPassengerAction>()._zoomMapAction = callback;
                    if (_position is not null) _position.constraintActive = _positionActive;
                    if (_rotation is not null) _rotation.constraintActive = _rotationActive;
                    _parked = false;
                }

                /// <summary>
                /// Park first checks the unparked state against the source cart, so it is valid
                /// only while the references point at the source. After switching constraints off
                /// and parking each source, it checks again expecting the parked state.
                /// </summary>
                internal void Park()
                {
                    RequireCurrent(SourceCart);
                    _parked = true;
                    if (_position is not null) _position.constraintActive = false;
                    if (_rotation is not null) _rotation.constraintActive = false;
                    foreach (var source in _sources) source.Park();
                    RequireCurrent(SourceCart, true);
                }

                internal void BindTarget(VehiclePreservation.Binding target)
                {
                    _target = target.Cart;
                    // Builds a new delegate of the same Il2Cpp type and method, with the target
                    // cart as receiver. The original _zoom is kept for reverse moves.
                    _targetZoom = Il2CppSystem.Delegate.CreateDelegate(_zoom.GetIl2CppType(), target.Cart, _zoom.Method).Cast<Il2CppSystem.Action<InputAction.CallbackContext>>();
                    VehiclePreservation.Require(VehiclePreservation.CartOccupants.Ptr(_targetZoom.Target) == target.Cart.Pointer && _targetZoom.Method?.Name == _zoom.Method.Name, "The native map callback did not bind the replacement cart.");
                    foreach (var source in _sources) source.BindTarget(target);
                }

                /// <summary>
                /// The cart argument selects which callback is expected. The seat must still be
                /// connected to that cart in the captured slot, and the proxy and activators must
                /// still be the captured objects.
                /// </summary>
                internal void RequireCurrent(GolfCartController cart, bool parked = false)
                {
                    RequireOriginalInputs();
                    VehiclePreservation.Require(_state.IsConnected && _state.ConnectedSlotIndex == _slot && _state.ConnectedGolfCartController?.Pointer == cart.Pointer, "The original player seat exited or changed during replacement.");
                    VehiclePreservation.Require(Live(_action) && VehiclePreservation.CartOccupants.Ptr(_action._networkProxyConnectedTransform) == VehiclePreservation.CartOccupants.Ptr(_proxy) && VehiclePreservation.CartOccupants.Ptr(_action._cachedFullBodyActivators) == VehiclePreservation.CartOccupants.Ptr(_activators), "Original player proxy/body activation binding changed.");
                    var driver = _action.TryCast<PlayerGolfCartDriverAction>();
                    VehiclePreservation.Require(VehiclePreservation.CartOccupants.Ptr(driver != null ? driver._zoomMapAction : _action.Cast<PlayerGolfCartPassengerAction>()._zoomMapAction) == VehiclePreservation.CartOccupants.Ptr(cart.Pointer == _target?.Pointer ? _targetZoom : _zoom), "The retained map input callback has the wrong cart receiver.");
                    if (_proxy is not null)
                    {
                        // The constraint components must still be the captured ones. Each must be
                        // inactive while parked and otherwise keep its captured active flag.
                        Require(Live(_proxy) && VehiclePreservation.CartOccupants.Ptr(_proxy.GetComponent<PositionConstraint>()) == VehiclePreservation.CartOccupants.Ptr(_position) && VehiclePreservation.CartOccupants.Ptr(_proxy.GetComponent<RotationConstraint>()) == VehiclePreservation.CartOccupants.Ptr(_rotation) && (_position is null || Live(_position) && _position.sourceCount == _positionCount && _position.constraintActive == (!_parked && _positionActive)) && (_rotation is null || Live(_rotation) && _rotation.sourceCount == _rotationCount && _rotation.constraintActive == (!_parked && _rotationActive)), "The player's seat constraints changed.");
                    }
                    foreach (var source in _sources) source.RequireCurrent(cart.Pointer == _target?.Pointer, parked);
                    foreach (var check in _constraintChecks) check();
                }

                /// <summary>
                /// This precondition is shared by Move and RequireCurrent: the action must be live,
                /// keep the same state object and input holder, and still have its inputs set up.
                /// </summary>
                private void RequireOriginalInputs()
                {
                    VehiclePreservation.Require(Live(_action) && VehiclePreservation.CartOccupants.Ptr(_action._state) == VehiclePreservation.CartOccupants.Ptr(_state) && _action._hasSetupInputs && Live(_inputHolder) && VehiclePreservation.CartOccupants.Ptr(_action._inputStateHolder) == VehiclePreservation.CartOccupants.Ptr(_inputHolder), "The original native seat input subscription was cleared or replaced.");
                }
            }
        }
    }
}
