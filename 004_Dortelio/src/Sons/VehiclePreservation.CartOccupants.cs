/*
 * Checks that each seat of a golf cart, and each player or actor in it, still points at exactly
 * the entities, native pointers and components recorded earlier while the cart moves from a source
 * binding to a target binding. Endpoint pairs an occupant's original Bolt entity with its
 * replacement and records their IDs, prefab and backing pointers. Seat reads one slot of the
 * cart's per-slot local arrays, links it to an optional Endpoint, and can rebind, park or restore
 * that slot's actions. RemotePlayerRig checks a remote seated player's rig against its recorded
 * transform, component and animator state. Every check is a Require call with a message describing
 * the drift, and the occupants' moved and parked flags decide whether the original or the
 * replacement entity is expected.
 */
using System;
using System.Runtime.InteropServices;
using Bolt;
using UdpKit;
using BepInEx.Logging;
using Endnight.Extensions;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Ai.Vail;
using Sons.Animation;
using Sons.Characters;
using Sons.Events;
using Sons.Gameplay;
using Sons.Multiplayer;
using Sons.Multiplayer.Client;
using UnityEngine;
using UnityEngine.AI;
namespace Dortelio.Sons
{
    public static partial class VehiclePreservation
    {
        private sealed partial class CartOccupants
        {
            /// <summary>
            /// Pairs an occupant's original entity with its expected replacement and records
            /// identities and native addresses once, so later checks compare against them instead
            /// of finding the player again.
            /// </summary>
            private sealed class Endpoint
            {
                internal readonly BoltEntity Original;
                internal readonly BoltEntity Replacement;
                internal readonly ulong OldId;
                internal readonly ulong NewId;
                /// <summary>
                /// Native addresses of each side's internal attachment object; RequireCurrent
                /// compares live pointers with these, so a swapped attachment is caught even when
                /// the IDs still match.
                /// </summary>
                private readonly nint _oldBacking;
                private readonly nint _newBacking;
                /// <summary>
                /// Native addresses of each attachment's serializer, compared the same way.
                /// </summary>
                private readonly nint _oldState;
                private readonly nint _newState;
                /// <summary>
                /// Kept so that, after the original wrapper loses its attachment, the retired
                /// attachment object and root GameObject can still be checked.
                /// </summary>
                private readonly Entity _oldAttachment;
                private readonly GameObject _oldRoot;
                /// <summary>
                /// Set only when the IDs differ; it is the simulated rig transform that both player
                /// states shared at construction.
                /// </summary>
                private readonly Transform _retainedPlayerTransform;
                private readonly int _prefab;
                internal Endpoint(BoltEntity original, BoltEntity replacement)
                {
                    Require(Live(original) && Live(replacement) && original.isAttached && replacement.isAttached, "Every occupant-map endpoint must be an exact live attachment.");
                    Original = original; Replacement = replacement;
                    OldId = original.networkId.PackedValue; NewId = replacement.networkId.PackedValue; _prefab = original.prefabId.Value;
                    // A packed ID of zero is rejected on either side, and both sides must come
                    // from the same prefab; equal IDs are allowed and mean the occupant keeps its
                    // network identity.
                    Require(OldId != 0ul && NewId != 0ul && replacement.prefabId.Value == _prefab, "Occupant replacement prefab/identity differs.");
                    _oldBacking = original._entity.Pointer; _newBacking = replacement._entity.Pointer; _oldAttachment = original._entity; _oldRoot = original.gameObject;
                    _oldState = original._entity.Serializer.Pointer; _newState = replacement._entity.Serializer.Pointer;
                    if (OldId != NewId)
                    {
                        // With a new network ID, both entities must expose player states whose
                        // simulated transform is the same native object, meaning one rig carried
                        // over to the new identity; if they don't, construction fails.
                        Require(original.TryFindState<IPlayerState>(out var os) && replacement.TryFindState<IPlayerState>(out var ns) && Live(os.Transform?.Simulate) && Live(ns.Transform?.Simulate) && os.Transform.Simulate.Pointer == ns.Transform.Simulate.Pointer, "A changed occupant ID requires an explicitly retained player rig. Actor/ghost recreation is not covered.");
                        _retainedPlayerTransform = os.Transform.Simulate;
                    }
                    // Runs with moved false, so at construction the original must still be
                    // attached and intact too.
                    RequireCurrent();
                }
                internal void RequireCurrent(bool moved = false)
                {
                    // The replacement is always checked: live, attached, same ID, prefab,
                    // attachment and serializer pointers, and the entity Bolt resolves for NewId
                    // must be this one.
                    Require(Live(Replacement) && Replacement.isAttached && Replacement.networkId.PackedValue == NewId && Replacement.prefabId.Value == _prefab && Replacement._entity?.Pointer == _newBacking && Replacement._entity.Serializer?.Pointer == _newState && SameEntity(BoltNetwork.FindEntity(new NetworkId(NewId)), Replacement), "An occupant endpoint changed; do not resolve by prefab, name, or nearest player.");
                    // Retirement path, taken only when moved, IDs differ and the original is dead
                    // or detached: the old attachment must be uncollected, unchanged and detached,
                    // and neither BoltNetwork nor BoltCore may still find OldId. A surviving
                    // wrapper must have no attachment and the same root, and the replacement must
                    // still simulate the retained rig. For example, moved with OldId 5, NewId 9
                    // and the original detached goes here; the same case with the original still
                    // attached takes the else branch.
                    if (moved && OldId != NewId && (!Live(Original) || !Original.isAttached)) Require(_oldAttachment != null && !_oldAttachment.WasCollected && _oldAttachment.Pointer == _oldBacking && !_oldAttachment.IsAttached && BoltNetwork.FindEntity(new NetworkId(OldId)) == null && BoltCore.FindEntity(new NetworkId(OldId)) == null && (!Live(Original) || (Original._entity == null && !Original.isAttached && Live(_oldRoot) && Original.gameObject.Pointer == _oldRoot.Pointer)) && Live(_retainedPlayerTransform) && Replacement.TryFindState<IPlayerState>(out var os) && os.Transform?.Simulate?.Pointer == _retainedPlayerTransform.Pointer, "The exact retained player attachment has not retired or its original rig changed.");
                    else Require(Live(Original) && Original.isAttached && Original.networkId.PackedValue == OldId && Original.prefabId.Value == _prefab && Original._entity?.Pointer == _oldBacking && Original._entity.Serializer?.Pointer == _oldState && SameEntity(BoltNetwork.FindEntity(new NetworkId(OldId)), Original), "An original occupant attachment changed.");
                }
            }
            internal sealed partial class RemotePlayerRig
            {
                /// <summary>
                /// held demands that the animator is paused.
                /// </summary>
                internal void RequireCurrent(bool held)
                {
                    // Parked counts as moved here, so the endpoint accepts a retired original in
                    // either state.
                    _endpoint.RequireCurrent(_occupants._moved || _occupants._parked);
                    // Each recorded rigidbody must stay kinematic and be the root or sit under it.
                    foreach (var b in _bodies) Require(Live(b) && b.isKinematic && (b.transform.Pointer == _root.Pointer || b.transform.IsChildOf(_root)), "A remote seated player has an independent dynamic body or changed hierarchy.");
                    // The root keeps its parent and exact pose, and each component is the same
                    // instance with the same enabled flag. Animator speed must be 0 while paused
                    // and the recorded speed otherwise, and held without paused fails. Replicator
                    // and remote must target this animator, and no replica-writer hold may sit on
                    // setup or replicator.
                    Require(Live(_root) && Ptr(_root.parent) == Ptr(_parent) && _root.position == _position && _root.rotation == _rotation && _root.localScale == _scale && Live(_projection) && (_projection.Pointer == _root.Pointer || _projection.IsChildOf(_root)) && Live(_setup) && _setup.GetInstanceID() == _setupInstance && _setup.enabled == _setupEnabled && Live(_replicator) && _replicator.GetInstanceID() == _replicatorInstance && _replicator.enabled == _replicatorEnabled && Live(_remote) && _remote.enabled == _remoteEnabled && Live(_animator) && _animator.enabled == _animatorEnabled && _animator.speed == (_paused ? 0f : _speed) && (!held || _paused) && _animator.applyRootMotion == _rootMotion && Ptr(_animator.runtimeAnimatorController) == Ptr(_controller) && Ptr(_replicator.GetTargetAnimator()) == Ptr(_animator) && Ptr(_remote._playerAnimator) == Ptr(_animator) && !PlayerMigrationAdapter.IsReplicaWriterHeld(_setup) && !PlayerMigrationAdapter.IsReplicaWriterHeld(_replicator), "Original remote seat rig changed or a separate player hold claimed its clocks.");
                    // && binds tighter than ||, so the replacement is expected when moved, or when
                    // parked with the original dead or detached; parked with the original still
                    // attached expects the original.
                    var expected = _occupants._moved || _occupants._parked && (!Live(_endpoint.Original) || !_endpoint.Original.isAttached) ? _endpoint.Replacement : _endpoint.Original;
                    Require(SameEntity(_setup.entity, expected) && SameEntity(_replicator.entity, expected) && SameEntity(_remote.entity, expected), "Remote seat writers were not rebound to the exact retained player.");
                    // The admission must be Ready; the out text becomes the failure message.
                    Require(PlayerCarrier.ReadNativeInitialization(expected, out var init) == BoltMigrationAdmission.Ready, init);
                    // Skipped while parked; otherwise the cart that currently holds the seat
                    // (Target once moved, Source before) must still route this slot's external
                    // transform to the projection.
                    if (!_occupants._parked) Require(Ptr(((Il2CppArrayBase<Transform>)(_occupants._moved ? _occupants.Target : _occupants.Source).Cart._externalEntityTransforms)[_slot]) == Ptr(_projection), "Remote seat projection no longer targets its original player rig.");
                    // Same pattern as the initialization check: Ready or fail with the returned
                    // boundary text.
                    Require(PlayerLifecycle.ReadReplicaActionBoundary(_setup, _replicator, out var boundary) == BoltMigrationAdmission.Ready, boundary);
                }
            }
            /// <summary>
            /// One slot of a cart: what it holds locally and which replicated occupant, if any, the
            /// slot names.
            /// </summary>
            private sealed class Seat
            {
                internal readonly Endpoint Endpoint;
                internal readonly PlayerGolfCartAction Player;
                internal readonly VailActor Actor;
                /// <summary>
                /// Nonzero only for slots above index zero whose original endpoint carries a player
                /// state; 0 otherwise.
                /// </summary>
                internal readonly ulong PlayerNetworkId;
                private readonly VailActorGolfCartAction _actorAction;
                private readonly int _index;
                /// <summary>
                /// _local, _action and Actor are recorded from the cart's three per-slot arrays at
                /// construction.
                /// </summary>
                private readonly bool _local;
                private readonly IGolfCartAction _action;
                private readonly CartActorBinding _actorBindings;
                private readonly CartPlayerBinding _playerBindings;

                internal Seat(Binding source, Binding target, int index, Endpoint endpoint)
                {
                    // All slot data is read from the source cart; target is only passed on to the
                    // bindings.
                    var cart = source.Cart; _index = index; Endpoint = endpoint;
                    if (index > 0 && endpoint != null && endpoint.Original.TryFindState<IPlayerState>(out _)) PlayerNetworkId = endpoint.OldId;
                    _local = ((Il2CppArrayBase<bool>)cart._isLocalConnectedSlots)[index]; _action = ((Il2CppArrayBase<IGolfCartAction>)cart._localConnectedActions)[index]; Actor = ((Il2CppArrayBase<VailActor>)cart._localConnectedActors)[index];
                    Player = _action?.TryCast<PlayerGolfCartAction>(); _actorAction = _action?.TryCast<VailActorGolfCartAction>();
                    // Slot rules: with no endpoint the slot is empty; a local slot holds exactly
                    // one of a player action or an actor action; a non-local slot holds neither an
                    // action nor an actor; an actor action and an actor come together.
                    Require(endpoint != null || !_local && _action == null && Actor == null, "Local occupancy has no settled replicated identity.");
                    Require(!_local || (Player != null) ^ (_actorAction != null), "Unknown or missing local seat action.");
                    Require(_local || (_action == null && Actor == null), "Unflagged local occupant state.");
                    Require((_actorAction == null) == (Actor == null), "Actor action and Kelvin reference disagree.");
                    if (Player != null) _playerBindings = new CartPlayerBinding(Player, source, target);
                    if (_actorAction != null)
                    {
                        // The actor action must name this slot and cart and be the same object
                        // found under the actor, inactive children included.
                        Require(_actorAction._slotIndex == index && _actorAction._golfCartController?.Pointer == cart.Pointer && Live(Actor) && Actor.GetComponentInChildren<VailActorGolfCartAction>(true)?.Pointer == _actorAction.Pointer, "Actor action does not belong to the exact seated actor.");
                        _actorBindings = new CartActorBinding(Actor, source, target);
                    }
                    // Checked against OldId, because nothing has been mapped yet.
                    RequireCurrent(cart, false);
                }
                /// <summary>
                /// Points each present action's controller reference at the given cart and moves
                /// its bindings along with it.
                /// </summary>
                internal void Rebind(GolfCartController cart)
                {
                    if (Player != null) { Player._state.ConnectedGolfCartController = cart; _playerBindings.Move(cart); }
                    if (_actorAction != null) { _actorAction._golfCartController = cart; _actorBindings.Move(cart); }
                }
                /// <summary>
                /// For a player seat, the target cart's definition must be the same native object
                /// the retained action already holds.
                /// </summary>
                internal void BindTarget(Binding target)
                {
                    _actorBindings?.BindTarget(target);
                    _playerBindings?.BindTarget(target);
                    if (Player != null)
                    {
                        var sourceDefinition = Player._state.Definition; var targetDefinition = target.Cart._definition;
                        Require(sourceDefinition?.Pointer == targetDefinition?.Pointer, "Replacement cart definition differs from the retained local action.");
                    }
                }
                /// <summary>
                /// Only player bindings are parked; actor bindings are left as they are.
                /// </summary>
                internal void ParkPlayerReferences()
                {
                    _playerBindings?.Park();
                }
                internal void RestorePlayerReferences()
                {
                    // Moves player bindings back to the source cart recorded in the binding.
                    _playerBindings?.Move(_playerBindings.SourceCart);
                }
                /// <summary>
                /// While the replacement is pending, each action must still be connected to the
                /// original cart at this slot.
                /// </summary>
                internal void RequireRetained(GolfCartController original)
                {
                    if (Player != null) Require(Live(Player) && Player._state.IsConnected && Player._state.ConnectedSlotIndex == _index && Player._state.ConnectedGolfCartController?.Pointer == original.Pointer, "Retained player action changed while awaiting replacement.");
                    if (_actorAction != null) Require(Live(_actorAction) && Live(Actor) && _actorAction._slotIndex == _index && _actorAction._golfCartController?.Pointer == original.Pointer, "Retained actor action changed while awaiting replacement.");
                    _actorBindings?.RequireCurrent(original, true); _playerBindings?.RequireCurrent(original, true);
                }
                internal void RequireCurrent(GolfCartController cart, bool mapped)
                {
                    // The expected replicated ID is 0 without an endpoint, NewId when mapped and
                    // OldId otherwise; for example, OldId 5 and NewId 9 with mapped false expects
                    // 5. The three local arrays must still hold the recorded values by pointer.
                    Require(cart.BoltEntityState.ConnectedSlots.GetValueNetworkId(_index).PackedValue == (Endpoint == null ? 0ul : mapped ? Endpoint.NewId : Endpoint.OldId) && ((Il2CppArrayBase<bool>)cart._isLocalConnectedSlots)[_index] == _local && ((Il2CppArrayBase<IGolfCartAction>)cart._localConnectedActions)[_index]?.Pointer == _action?.Pointer && ((Il2CppArrayBase<VailActor>)cart._localConnectedActors)[_index]?.Pointer == Actor?.Pointer, "Seat identity/action binding changed.");
                    if (Player != null) Require(Live(Player) && Player._state.IsConnected && Player._state.ConnectedSlotIndex == _index && Player._state.ConnectedGolfCartController?.Pointer == cart.Pointer, "Original player action was disconnected or rebound elsewhere.");
                    if (_actorAction != null) Require(Live(_actorAction) && Live(Actor) && _actorAction._slotIndex == _index && _actorAction._golfCartController?.Pointer == cart.Pointer, "Retained Kelvin action/stimulus was disconnected or rebound elsewhere.");
                    _actorBindings?.RequireCurrent(cart); _playerBindings?.RequireCurrent(cart);
                }
            }
            private sealed partial class CartConnectionsSnapshot
            {
                /// <summary>
                /// Recorded connection state of one cart: the driver action, IK controllers, ghost
                /// objects and their entities, the driver's player state and the smoothing
                /// component.
                /// </summary>
                private readonly IGolfCartAction _driver;
                internal readonly IkTargetsController CurrentIk, ExternalIk;
                private readonly GameObject _ownedGhost;
                private readonly GolfCartGhostController _ownedController, _externalController;
                internal readonly BoltEntity OwnedGhostEntity, ExternalGhostEntity;
                private readonly IGolfCartState _ghostState;
                private readonly Transform _ghostTransform;
                private readonly bool _driverInitialized;
                private readonly IPlayerState _driverState;
                private readonly BoltEntity _driverEntity;
                private readonly BoltEntityDynamicSmooth _smooth;
                private readonly Il2CppSystem.Nullable<bool> _rootSynced;
                /// <summary>
                /// Native address of the cart when the snapshot was taken.
                /// </summary>
                private readonly nint _cartPointer;
                private readonly Il2CppObjectBase[] _storage;
            }
        }
    }
}
