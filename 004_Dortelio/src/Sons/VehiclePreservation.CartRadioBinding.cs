/*
 * Captures what a retiring golf cart holds, namely transforms that fields point into, its radio
 * and an AI actor's seat reservation, and reapplies it to a replacement cart of the same schema. A
 * transform inside the source cart is recorded as a CartTransformPath of sibling indices and
 * names, which is later resolved under the replacement root. TransformReference uses such a path
 * to switch one field between the source transform and its replacement. CartRadioBinding takes a
 * snapshot of radio values and driver subscriptions when it is constructed, detaches them in Pause
 * and reattaches them on the replacement through RestoreFrom. The RequireCurrent and
 * RequireCallbacks checks confirm that nothing changed between these steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Sons.Ai.Vail;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons
{
    public static partial class VehiclePreservation
    {
        private sealed partial class CartOccupants
        {
            private sealed partial class IkNode
            {
                /// <summary>
                /// Checks that the retained IK node is still parented where the current phase
                /// expects (_after once moved, _before before the move). Its local position,
                /// rotation and scale must also still match the values that were captured; Unity's
                /// vector and quaternion equality operators tolerate tiny differences.
                /// </summary>
                internal void RequireCurrent(bool moved)
                {
                    Require(Live(Node) && Ptr(Node.parent) == Ptr(moved ? _after : _before) && Node.localPosition == _position &&
                        Node.localRotation == _rotation && Node.localScale == _scale, "Retained IK target parent/pose changed.");
                }
            }
            /// <summary>
            /// Wraps one field that holds a Transform through a read/write accessor pair. This lets
            /// the field be pointed forward at the replacement cart's matching transform, or back
            /// at the original one.
            /// </summary>
            private sealed class TransformReference
            {
                /// <summary>
                /// Accessors into the owning object's field; every read and write of the wrapped
                /// reference goes through them.
                /// </summary>
                private readonly Func<Transform> _read;
                private readonly Action<Transform> _write;
                /// <summary>
                /// The value read at construction, which never changes. _after starts equal to it
                /// and differs only once a captured path has been resolved against a replacement.
                /// </summary>
                private readonly Transform _before;
                private Transform _after;
                /// <summary>
                /// Stays null for null references, for references outside the source cart and for
                /// retained IK nodes, so Write never changes those fields.
                /// </summary>
                private readonly CartTransformPath _path;
                /// <summary>
                /// Set by Park after the field was nulled, so the next Write restores it even when
                /// _before and _after are the same object.
                /// </summary>
                private bool _clearedForParking;
                /// <summary>
                /// A null reference is accepted and left unpathed. A non-null reference to a
                /// destroyed object is rejected, since it could never be matched or restored.
                /// </summary>
                internal TransformReference(Func<Transform> read, Action<Transform> write, Binding source, Binding target,
                    List<IkNode> retained = null)
                {
                    _read = read; _write = write; _before = read();
                    _after = _before;
                    if (!Live(_before))
                    {
                        Require(_before is null, "A reference points at a destroyed transform.");
                        return;
                    }
                    // A transform that is one of the retained IK nodes keeps pointing at the same
                    // object, so the constructor returns before any path is captured.
                    if (retained != null) { foreach (var node in retained) if (node.Node.Pointer == _before.Pointer) return; }
                    // Capture yields null when _before is not under the source cart root, which
                    // leaves that reference fixed.
                    _path = CartTransformPath.Capture(_before, source.Entity.transform);
                    if (target != null) BindTarget(target);
                }
                /// <summary>
                /// May run in the constructor or later once the replacement exists. Without a path,
                /// _after stays _before; with one, Resolve walks the same indices under the new
                /// root and requires matching names.
                /// </summary>
                internal void BindTarget(Binding target)
                {
                    _after = _path == null ? _before : _path.Resolve(target.Entity.transform);
                }
                /// <summary>
                /// Forward writes _after and backward writes _before. The write is skipped when
                /// both are the same object, unless Park cleared the field, which must then be
                /// refilled.
                /// </summary>
                internal void Write(bool forward)
                {
                    // A pathed reference may only be written forward once its replacement
                    // transform is alive.
                    Require(!forward || _path == null || Live(_after), "A cart reference has not resolved its replacement path.");
                    if (_clearedForParking || Ptr(_before) != Ptr(_after)) _write(forward ? _after : _before);
                    _clearedForParking = false;
                }
                /// <summary>
                /// Only references into the source cart are cleared. The read back confirms the
                /// setter really stored null, so an accessor that ignores null makes this check
                /// fail.
                /// </summary>
                internal void Park()
                {
                    if (_path == null) return;
                    _clearedForParking = true; _write(null);
                    Require(_read() is null, "A player constraint still points into the retiring cart.");
                }
                /// <summary>
                /// A cleared reference is only valid in the parked, not-moved phase and must still
                /// read null. Otherwise the field must hold exactly the expected object for the
                /// phase, and that object must be alive unless it is null or is a pathed reference
                /// checked while parked and not moved.
                /// </summary>
                internal void RequireCurrent(bool moved, bool parked = false)
                {
                    if (_clearedForParking) { Require(parked && !moved && _read() is null, "A parked player constraint changed."); return; }
                    Transform expected = moved ? _after : _before;
                    Require((expected is null || (parked && !moved && _path != null) || Live(expected)) && Ptr(_read()) == Ptr(expected),
                        "An inbound cart transform reference changed or was destroyed.");
                }
            }
            /// <summary>
            /// Records how to reach a transform from a cart root as (sibling index, name) pairs
            /// ordered from the root downward.
            /// </summary>
            private sealed class CartTransformPath
            {
                private readonly (int Index, string Name)[] _steps;
                private CartTransformPath((int, string)[] steps) { _steps = steps; }
                /// <summary>
                /// Returns null for a null value and for a transform outside the root. Because
                /// IsChildOf counts the root itself, passing the root gives an empty path that
                /// resolves back to the new root.
                /// </summary>
                internal static CartTransformPath Capture(Transform value, Transform root)
                {
                    if (value is null) return null;
                    Require(Live(value) && Live(root), "Cart transform schema is unavailable.");
                    if (!value.IsChildOf(root)) return null;
                    var steps = new List<(int, string)>();
                    // Walks upward to the root, failing past 64 levels. For example,
                    // root/Body/Seat with Body at index 2 and Seat at index 0 is collected as
                    // [(0,"Seat"),(2,"Body")] and then reversed.
                    while (value.Pointer != root.Pointer)
                    {
                        Require(Live(value.parent) && steps.Count < 64, "Cart transform path exceeds its bound.");
                        steps.Add((value.GetSiblingIndex(), value.name)); value = value.parent;
                    }
                    steps.Reverse(); return new CartTransformPath(steps.ToArray());
                }
                /// <summary>
                /// Each step's index must be in range and the child's name must match the captured
                /// one. For the example above, the new root's child 2 must be named Body and its
                /// child 0 must be named Seat.
                /// </summary>
                internal Transform Resolve(Transform root)
                {
                    Require(Live(root), "Replacement cart root is unavailable.");
                    foreach (var step in _steps)
                    {
                        Require(step.Index >= 0 && step.Index < root.childCount, "Replacement cart path is missing.");
                        root = root.GetChild(step.Index);
                        Require(Live(root) && root.name == step.Name, "Replacement cart path differs from captured source schema.");
                    }
                    return root;
                }
            }
            /// <summary>
            /// Takes a snapshot of a cart radio's playback, screen and driver subscription state so
            /// it can be paused on the source cart and rebuilt on the replacement.
            /// </summary>
            private sealed class CartRadioBinding
            {
                private readonly global::Sons.Gameplay.GolfCartRadio _radio;
                /// <summary>
                /// Records which kind of driver subscription was active when captured: local,
                /// network through _networkDriver, or none.
                /// </summary>
                private readonly bool _local;
                private readonly IPlayerState _networkDriver;
                private readonly BoltEntity _driver;
                /// <summary>
                /// The driver's published player state and its RadioIsOn and RadioTrackHash at
                /// capture; Pause and RestoreFrom write these values back.
                /// </summary>
                private readonly IPlayerState _publishedState;
                private readonly bool _publishedOn;
                private readonly int _publishedTrack;
                private readonly CartRadioValues _values;
                private bool _paused;
                /// <summary>
                /// Set by RestoreFrom. After that, RequireCallbacks compares this replacement
                /// against the source snapshot and the mapped driver state.
                /// </summary>
                private CartRadioBinding _restoredFrom;
                private IPlayerState _restoredDriverState;
                /// <summary>
                /// Accepts zero or one radio; with none, every value is false or zero. It refuses a
                /// radio with pending Invoke calls or an advert playing, because that state cannot
                /// be reproduced by replaying a station.
                /// </summary>
                internal CartRadioBinding(global::Sons.Gameplay.GolfCartController cart)
                {
                    var radios = cart.GetComponentsInChildren<global::Sons.Gameplay.GolfCartRadio>(true);
                    Require(radios.Length <= 1, "Multiple cart radios require independent lifetime repair.");
                    _radio = radios.Length == 0 ? null : radios[0];
                    if (_radio is not null)
                    {
                        RequireExactSaveType(_radio);
                        var player = _radio._radioPlayer;
                        RequireExactSaveType(player);
                        Require(Live(player) && !(_radio as MonoBehaviour).IsInvoking() && !(player as MonoBehaviour).IsInvoking() && !player._isPlayingAdvert,
                            "Pending radio callbacks or adverts cannot be restarted as a known station.");
                        Require(Live(_radio._radioScreenVisuals), "Radio screen binding is unavailable.");
                        _local = _radio._hasLocalDriver; _networkDriver = _radio._driverState;
                        // Local and network subscriptions exclude each other, so at most one
                        // connect call is ever replayed.
                        Require(!_local || _networkDriver == null, "Radio has both local and network driver subscriptions.");
                        bool hasDriver = _local || _networkDriver != null;
                        if (hasDriver)
                        {
                            // Follows the cart's connected slot 0 to an entity carrying
                            // IGolfCartState, whose own slot 0 is taken as the driver entity.
                            Require(RequireCartEndpoint(cart.BoltEntityState.ConnectedSlots.GetValueNetworkId(0).PackedValue)
                                .TryFindState<IGolfCartState>(out var state), "Radio driver ghost is unavailable.");
                            _driver = RequireCartEndpoint(state.ConnectedSlots.GetValueNetworkId(0).PackedValue);
                            // A network subscription must point at that same driver's player
                            // state, compared by native pointer.
                            Require(_driver.TryFindState<IPlayerState>(out var driverState) &&
                                (_networkDriver == null || Ptr(driverState) == Ptr(_networkDriver)),
                                "Radio subscription does not belong to the exact ghost driver.");
                            // The player must agree with the published state: the same on/off, and
                            // the same track hash when on.
                            _publishedState = driverState; _publishedOn = driverState.RadioIsOn; _publishedTrack = driverState.RadioTrackHash;
                            Require(player.IsOn == _publishedOn && (!player.IsOn || player.GetCurrentTrackHash == _publishedTrack),
                                "Radio playback and published driver state have not settled.");
                            if (_local) RequireLocalDriver();
                        }
                        // A playing radio without a driver would have no subscription to restore,
                        // so it is rejected.
                        Require(!player.IsOn || _driver is not null, "An active radio has no exact driver lifecycle.");
                        _values = new CartRadioValues(true, player.IsOn, player.GetCurrentTrackHash, Finite(player._volume),
                            player._continuousPlayback, _radio._radioScreenVisuals.activeSelf, _radio._areRadioControlsActive,
                            _radio._uiIsActive);
                        RequirePlaylist(player, _values);
                    }
                    else _values = new CartRadioValues(false, false, 0, 0f, false, false, false, false);
                    RequireCallbacks(cart);
                }
                internal CartRadioValues Values { get { return _values; } }
                /// <summary>
                /// Both carts must either have a radio or lack one. When both have one, the other
                /// player's playlist must hold this binding's track exactly once if it was playing.
                /// </summary>
                internal void RequireCompatible(CartRadioBinding other)
                {
                    Require((_radio is null) == (other._radio is null), "Replacement radio topology differs.");
                    if (_radio is not null) RequirePlaylist(other._radio._radioPlayer, _values);
                }
                private void RequireLocalDriver()
                { RequireLocalDriver(_driver); }
                /// <summary>
                /// The driver must be attached, locally owned and the same entity as the local
                /// player.
                /// </summary>
                private static void RequireLocalDriver(BoltEntity driver)
                {
                    Require(Live(driver) && driver.isAttached && driver.isOwner && SameEntity(LocalPlayer.Entity, driver),
                        "Local radio callbacks require their exact local driver, never a server's unrelated host player.");
                }
                /// <summary>
                /// Without a radio only the flag is set, so the single-use check does not apply.
                /// Otherwise the matching disconnect is called, the radio is turned off and its UI
                /// buttons are hidden.
                /// </summary>
                internal void Pause()
                {
                    if (_radio is null) { _paused = true; return; }
                    Require(!_paused, "Radio pause is single-use.");
                    if (_local) { RequireLocalDriver(); _radio.OnLocalDriverDisconnected(); }
                    else if (_networkDriver != null) _radio.OnNetworkDriverDisconnected();
                    _radio._radioPlayer.SetRadioOn(false, false); _radio.ShowUiButtons(false);
                    // For a local driver, the captured published values are written back after the
                    // shutdown, so the driver's network state keeps its pre-pause intent.
                    if (_local) { RequireLocalDriver(); _publishedState.RadioIsOn = _publishedOn; _publishedState.RadioTrackHash = _publishedTrack; }
                    _paused = true; RequireCallbacks(_radio._golfCartController);
                }
                /// <summary>
                /// Called on the replacement's binding with the source binding. The remap function
                /// translates the source driver entity into the current one, and this may run only
                /// once, on a radio with no subscription.
                /// </summary>
                internal void RestoreFrom(CartRadioBinding source, Func<BoltEntity, BoltEntity> remap)
                {
                    source.RequireCompatible(this);
                    if (_radio is null) return;
                    Require(_restoredFrom == null && !_radio._hasLocalDriver && _radio._driverState == null, "Radio subscriptions were already restored or replaced.");
                    var values = source._values; var player = _radio._radioPlayer; RequirePlaylist(player, values);
                    var driver = source._driver is null ? null : remap(source._driver);
                    IPlayerState driverState = null;
                    if (source._driver is not null)
                    {
                        // The mapped driver's state must already publish the same radio on/off and
                        // track as the source captured.
                        Require(Live(driver) && driver.isAttached && driver.TryFindState<IPlayerState>(out driverState) &&
                            driverState.RadioIsOn == source._publishedOn && driverState.RadioTrackHash == source._publishedTrack,
                            "Mapped radio driver/state is unavailable or its authoritative radio intent differs.");
                    }
                    // Reconnects the same kind of subscription the source had; a network
                    // subscription is bound to the mapped driver state.
                    if (source._local) { RequireLocalDriver(driver); _radio.OnLocalDriverConnected(); }
                    else if (source._networkDriver != null) _radio.OnNetworkDriverConnected(driverState);
                    // Turning the radio off first resets playback before volume and continuous
                    // playback are applied. Then either the captured track is played or, while
                    // off, only its hash is stored.
                    RequirePlaylist(player, values); player.SetRadioOn(false, false); player._volume = values.Volume;
                    player.SetContinuousPlayback(values.ContinuousPlayback);
                    if (values.IsOn) { player.SetRadioOn(true, false); player.PlayTrackWithHash(values.TrackHash); }
                    else player._currentTrackHash = values.TrackHash;
                    _radio._radioScreenVisuals.SetActive(values.ScreenActive); _radio._areRadioControlsActive = values.ControlsActive;
                    _radio.ShowUiButtons(values.UiActive);
                    // After a local push, the published fields are overwritten with the source's
                    // captured values so the driver keeps the original intent.
                    if (source._local)
                    {
                        _radio.PushLocalPlayerRadioDataToNetwork(); RequireLocalDriver(driver);
                        driverState.RadioIsOn = source._publishedOn; driverState.RadioTrackHash = source._publishedTrack;
                    }
                    // From here on RequireCallbacks checks this binding against the source
                    // snapshot and the remapped driver state.
                    _restoredDriverState = driverState; _restoredFrom = source; _paused = false;
                    RequireCallbacks(_radio._golfCartController);
                }
                /// <summary>
                /// The playlist must hold between 1 and 256 events. When on, exactly one event name
                /// must hash through Animator.StringToHash to the track hash, so both zero matches
                /// and two matches fail.
                /// </summary>
                private static void RequirePlaylist(global::Sons.Items.RadioPlayer player, CartRadioValues values)
                {
                    Require(Live(player) && player._orderedEvents != null && player._orderedEvents.Count > 0 &&
                        player._orderedEvents.Count <= 256, "Radio's native playlist must be initialized and bounded.");
                    if (!values.IsOn) return;
                    int matches = 0;
                    var names = player._orderedEvents.GetEnumerator();
                    while (names.MoveNext())
                    {
                        var name = names.Current;
                        Require(name != null && name.Length <= 512, "Radio playlist contains an unknown event.");
                        if (Animator.StringToHash(name) == values.TrackHash) matches++;
                    }
                    Require(matches == 1, "Radio track hash is absent or ambiguous; native fallback-to-first-track is forbidden.");
                }
                /// <summary>
                /// The expected state is the source snapshot after restore, and this binding's own
                /// snapshot before. While paused there must be no local flag, no driver state and
                /// playback off. Otherwise the subscription kind, the driver state pointer and the
                /// on/track state must equal the snapshot.
                /// </summary>
                internal void RequireCallbacks(global::Sons.Gameplay.GolfCartController cart)
                {
                    if (_radio is not null)
                    {
                        CartRadioBinding expected = _restoredFrom ?? this;
                        Require(Live(_radio) && _radio._golfCartController?.Pointer == cart.Pointer &&
                            _radio._hasLocalDriver == (!_paused && expected._local) &&
                            Ptr(_radio._driverState) == (_paused || expected._networkDriver == null ? IntPtr.Zero :
                                Ptr(_restoredFrom == null ? expected._networkDriver : _restoredDriverState)) &&
                            _radio._radioPlayer.IsOn == (!_paused && expected._values.IsOn) &&
                            (_paused || !expected._values.IsOn || _radio._radioPlayer.GetCurrentTrackHash == expected._values.TrackHash),
                            "Radio driver subscription or retained station/play state changed.");
                        // Before restore this is the captured published state, and after restore
                        // the mapped driver's state; both must still carry the captured on/off and
                        // track.
                        IPlayerState published = _restoredFrom == null ? expected._publishedState : _restoredDriverState;
                        if (published != null) Require(published.RadioIsOn == expected._publishedOn &&
                            published.RadioTrackHash == expected._publishedTrack, "Published driver radio intent changed during handoff.");
                    }
                    // Each of the cart's four driver events must have no subscriber or only the
                    // radio's own handler of the same name.
                    Check(cart.OnLocalDriverConnected, "OnLocalDriverConnected");
                    Check(cart.OnLocalDriverDisconnected, "OnLocalDriverDisconnected");
                    Check(cart.OnNetworkDriverConnected, "OnNetworkDriverConnected");
                    Check(cart.OnNetworkDriverDisconnected, "OnNetworkDriverDisconnected");
                }
                /// <summary>
                /// A null delegate passes. Otherwise there must be exactly one target, whose object
                /// is this radio and whose method name equals the event name; with no radio, any
                /// subscriber fails.
                /// </summary>
                private void Check(Il2CppSystem.Delegate callback, string method)
                {
                    if (callback == null) return;
                    var targets = callback.GetInvocationList();
                    bool owned = _radio != null && targets.Length == 1 && targets[0].Target?.Pointer == _radio.Pointer &&
                        targets[0].Method?.Name == method;
                    Require(owned, "Opaque driver subscriber cannot be copied across the old cart lifetime.");
                }
            }
            private sealed partial class CartActorBinding
            {
                private readonly global::Sons.Ai.Vail.VailActor _actor;
                private readonly global::Sons.Gameplay.GolfCartController _source;
                private global::Sons.Gameplay.GolfCartController _target;
                /// <summary>
                /// The stimulus components of the source and replacement carts; _after is null
                /// until BindTarget runs.
                /// </summary>
                private readonly global::Sons.Ai.Vail.StimuliTypes.GolfCartStimuli _before;
                private global::Sons.Ai.Vail.StimuliTypes.GolfCartStimuli _after;
                private readonly VailActor.ActiveStimuliInfo _active;
                private readonly IStimuli _activeValue;
                private readonly MonoBehaviourStimuli _activeSource;
                /// <summary>
                /// The actor's captured stimulus at construction; the fourth reference reads and
                /// writes its collider through this object.
                /// </summary>
                private readonly MonoBehaviourStimuli _captured;
                private readonly List<TransformReference> _transforms = new List<TransformReference>();
                private readonly ActorStimuliList _recent;
                /// <summary>
                /// The seat entries reserved in the source and taken in the replacement at the same
                /// index, together with their cooldown start times.
                /// </summary>
                private readonly global::Sons.Ai.Vail.StimuliTypes.GolfCartStimuli.SeatInfo _oldSeat;
                private global::Sons.Ai.Vail.StimuliTypes.GolfCartStimuli.SeatInfo _newSeat;
                private readonly float _oldCooldown; private float _newCooldown;
                private readonly int _seatIndex, _seatCount, _actorId;
                private readonly CartTransformPath _seatPath;
                private readonly CartTransformPath _entryPath;
                /// <summary>
                /// The actor must not be inside the source cart hierarchy. The source cart's
                /// stimulus must be the one the actor references and must belong to the source
                /// entity. Among 1 to 4 seats exactly one may be reserved for this actor, and its
                /// seat and entry transforms must lie inside the source cart.
                /// </summary>
                internal CartActorBinding(VailActor actor, Binding source, Binding target)
                {
                    Require(Live(actor) && !actor.transform.IsChildOf(source.Entity.transform),
                        "The retained actor must survive source cart retirement independently.");
                    _actor = actor; _source = source.Cart; _actorId = actor.UniqueId;
                    _before = _source._robbyStimuli;
                    Require(_actorId > 0 && Live(_before) && actor._golfCartStimuli?.Pointer == _before.Pointer &&
                        _before._golfCart?.Pointer == source.Entity.gameObject.Pointer, "Kelvin's exact cart stimulus is missing or belongs to another cart.");
                    var seats = _before._seats;
                    Require(seats != null && seats.Length > 0 && seats.Length <= 4, "Kelvin stimulus seat topology differs.");
                    _seatCount = seats.Length; int matches = -1;
                    for (int index = 0; index < seats.Length; index++)
                    {
                        Require(seats[index] != null, "Source AI seat schema is unavailable.");
                        if (Ptr(seats[index]._actor) == actor.Pointer)
                        {
                            Require(matches < 0, "Kelvin has multiple reserved seats.");
                            matches = index;
                        }
                    }
                    Require(matches >= 0, "Seated Kelvin has no native stimulus seat reservation.");
                    _seatIndex = matches; _oldSeat = seats[matches];
                    _seatPath = CartTransformPath.Capture(_oldSeat._seatTransform, source.Entity.transform);
                    _entryPath = CartTransformPath.Capture(_oldSeat._enterTransform, source.Entity.transform);
                    Require(_seatPath != null && _entryPath != null, "AI seat/entry transforms must belong to the source cart.");
                    _oldCooldown = Finite(_oldSeat._cooldownStart);
                    _active = actor._activeStimuli;
                    Require(_active != null && !_active.WasCollected, "Kelvin active stimulus state is unavailable.");
                    _activeValue = _active._stimuli; _activeSource = _active._stimuliSource; _captured = actor._capturedStimuli;
                    // Registers one wrapped field with no retained IK list, capturing paths
                    // against the source cart and binding the target immediately when one is
                    // given.
                    void Reference(Func<Transform> read, Action<Transform> write)
                    {
                        _transforms.Add(new TransformReference(read, write, source, target));
                    }
                    // The first and fourth writers ignore null, so those fields can be repointed
                    // but never cleared through these references.
                    Reference(() => _active._stimuli?.TryCast<MonoBehaviourStimuli>()?.transform,
                        value => { if (value != null) _active._stimuli = value.GetComponent<MonoBehaviourStimuli>().Cast<IStimuli>(); });
                    Reference(() => _active._stimuliSource?.transform, value => _active._stimuliSource = value?.GetComponent<MonoBehaviourStimuli>());
                    Reference(() => actor._capturedStimuli?.transform, value => actor._capturedStimuli = value?.GetComponent<MonoBehaviourStimuli>());
                    Reference(() => _captured != null && _captured._transform != null ? _captured._transform.transform : null,
                        value => { if (value != null) _captured._transform = value.GetComponent<Collider>(); });
                    // The last known location is stored as a plain Transform, so it needs no
                    // component lookup.
                    Reference(() => _active._lastKnownLocation, value => _active._lastKnownLocation = value);
                    // _after is still null here, because BindTarget only runs afterwards; the list
                    // receives the replacement stimulus through _recent.BindTarget.
                    _recent = new ActorStimuliList(actor._recentlySeenStimuli, _before, _after);
                    if (target != null) BindTarget(target);
                    RequireCurrent(_source, false);
                }
                /// <summary>
                /// The replacement stimulus must belong to the target entity, have the same seat
                /// count and have no seat reserved. The seat at the captured index must expose
                /// exactly the seat and entry transforms that the captured paths resolve to under
                /// the new root.
                /// </summary>
                internal void BindTarget(Binding target)
                {
                    _target = target.Cart; _after = _target._robbyStimuli;
                    Require(Live(_after) && _after._golfCart?.Pointer == target.Entity.gameObject.Pointer && _after._seats != null &&
                        _after._seats.Length == _seatCount, "Replacement AI stimulus schema differs.");
                    foreach (var seat in _after._seats) Require(seat != null && seat._actor is null, "Replacement has an occupied/reserved AI seat.");
                    _newSeat = _after._seats[_seatIndex];
                    Require(_seatPath.Resolve(target.Entity.transform).Pointer == _newSeat._seatTransform?.Pointer &&
                        _entryPath.Resolve(target.Entity.transform).Pointer == _newSeat._enterTransform?.Pointer,
                        "Kelvin's replacement entry/seat transforms differ.");
                    _newCooldown = Finite(_newSeat._cooldownStart);
                    // Only after the seat schema has been checked are the wrapped references and
                    // the recently seen list pointed at the replacement.
                    foreach (var transform in _transforms) transform.BindTarget(target);
                    _recent.BindTarget(_after);
                }
            }
        }
    }
}
