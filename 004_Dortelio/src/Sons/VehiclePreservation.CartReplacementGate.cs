/*
 * Preserves a golf cart's local state and occupants while its network entity is replaced by a new
 * one. CartLocalState captures timers, cart fields and per-component water and float state,
 * exports them as CartLifecycleData with times and frames made relative, validates and re-imports
 * them against the current clock, and writes them back with readback checks.
 * CartOccupiedParticipant moves through fixed phases: construct, quiesce (hold writers, park
 * occupants), bind the replacement, then resume onto it or cancel back to the source, quarantining
 * itself when a step fails after side effects. CartReplacementGate, kept in a static pending list,
 * claims the newborn cart, freezes its physics, filters its native callbacks and reports its
 * admission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bolt;
using TheForest.Utils;
using UnityEngine;
using Sons.Environment;
using Sons.Gameplay;
using Sons.Gameplay.Swimming;
using Sons.Physics;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    sealed partial class CartLocalState
    {
        /// <summary>
        /// Writes the captured state back onto the bound cart; resume controls whether timers and
        /// water sensors resume and whether shove interactions are re-registered. Every write is
        /// followed by a readback, so any mismatch throws instead of leaving a partly restored cart
        /// unnoticed.
        /// </summary>
        internal void Restore(Binding binding, Component[] components, bool resume)
        {
            RequireQuiet(binding);
            GolfCartController cart = binding.Cart;
            // Timer slots are positional: 0 is the idle brake, 1 the shove cooldown, 2 the reverse
            // beep. Export, Validate and the importing constructor all assume these three slots in
            // this order.
            _timers[0].Restore(cart._idleBrakeTimer, resume);
            _timers[1].Restore(cart._shoveCooldownTimer, resume);
            _timers[2].Restore(cart._reverseBeepTimer, resume);
            cart._cloudFactor = _cloud;
            cart._currentTimeOfDay = _time;
            cart._lightsOn = _lights;
            cart._distanceActivated = _distanceActive;
            cart._setToKinematic = _kinematic;
            cart._currentZoomLevel = _zoom;
            cart._terrainAudioType = (TerrainUtils.AudioTextureType)_terrainAudio;
            cart._activeWaterLevelSensorOffsetRotation = U(_waterRotation);
            if (resume)
            {
                // Registration goes through the cart's own enable/disable methods, and the flag it
                // sets is then read back against the captured value.
                if (_shove) cart.EnableShoveInteractions();
                else cart.DisableShoveInteractions();
                Require(cart._registeredShoveInteractions == _shove, "Shove-interaction registration readback failed.");
            }
            // The headlight materials are reapplied to match the restored light flag, because
            // setting _lightsOn alone does not change the renderer.
            if (Live(cart._headlightRenderer))
                ((Renderer)cart._headlightRenderer).sharedMaterials = _lights ? cart._headlightOnMaterials : cart._headlightOffMaterials;
            // components must line up index for index with the captured paths; a writer that moved
            // in the hierarchy or changed its enabled flag makes the whole restore throw before
            // its state is applied.
            for (int i = 0; i < components.Length; i++)
            {
                Require(_paths[i] == Path(binding.Entity.transform, components[i].transform) &&
                    ((Behaviour)components[i]).enabled == _enabled[i], "Held component topology changed.");
                if (_water[i] != null) _water[i].Restore((WaterLevelSensor)components[i], resume);
                if (_floating[i] != null) _floating[i].Restore((FloatController)components[i]);
            }
            RequireCartValues(cart, "Cart local-state readback failed.");
        }
        void RequireCartValues(GolfCartController cart, string detail)
        {
            Require(cart._cloudFactor == _cloud && cart._currentTimeOfDay.Equals(_time) &&
                cart._lightsOn == _lights && cart._distanceActivated == _distanceActive &&
                cart._setToKinematic == _kinematic && cart._currentZoomLevel == _zoom &&
                (int)cart._terrainAudioType == _terrainAudio &&
                Q(cart._activeWaterLevelSensorOffsetRotation) == _waterRotation, detail);
        }
        /// <summary>
        /// Builds a hierarchy key by walking from node up to root and recording each sibling index,
        /// leaf first. A node at index 2 under a child at index 0 of root gives "2/0"; root itself
        /// gives an empty string. The walk throws if it runs off the hierarchy or passes 64 levels.
        /// </summary>
        static string Path(Transform root, Transform node)
        {
            var indices = new List<int>();
            for (; node.Pointer != root.Pointer; node = node.parent)
            {
                Require(Live(node.parent) && indices.Count < 64, "Writer is outside the cart hierarchy.");
                indices.Add(node.GetSiblingIndex());
            }
            return string.Join("/", indices);
        }
        /// <summary>
        /// Produces a portable copy with no absolute clock values: timer starts are zeroed, and
        /// water-cache frames become ages relative to the capture frame. A CacheFrame of 100
        /// captured at frame 130 exports as -30; a negative (unset) frame exports as int.MinValue.
        /// </summary>
        internal CartLifecycleData Export()
        {
            var timers = new CartTimerState[_timers.Length];
            for (int i = 0; i < timers.Length; i++)
                timers[i] = _timers[i] with { Start = 0f };
            var water = new CartWaterState[_water.Length];
            for (int i = 0; i < water.Length; i++)
            {
                var state = _water[i];
                if (state is not null)
                    water[i] = state with
                    {
                        CacheFrame = state.CacheFrame < 0 ? int.MinValue : state.CacheFrame - state.CapturedFrame,
                        CaveFrame = state.CaveFrame < 0 ? int.MinValue : state.CaveFrame - state.CapturedFrame,
                        CapturedFrame = 0
                    };
            }
            // Arrays are cloned so that later edits to the exported data cannot reach this
            // instance.
            return new CartLifecycleData(timers, water, (CartFloatState[])_floating.Clone(),
                (string[])_paths.Clone(), (bool[])_enabled.Clone(), _cloud, _time.Ticks, _lights,
                _distanceActive, _kinematic, _shove, _zoom, _terrainAudio, _waterRotation);
        }
        /// <summary>
        /// Rejects data the importer cannot map: exactly three timers, 1 to 32 writer paths with
        /// matching enabled, water and floating arrays, and only zero-based, non-positive frame
        /// ages.
        /// </summary>
        internal static void Validate(CartLifecycleData data)
        {
            Require(data != null && data.Timers?.Length == 3 && data.Paths != null &&
                data.Paths.Length > 0 && data.Paths.Length <= 32 &&
                data.Enabled?.Length == data.Paths.Length &&
                data.Water?.Length == data.Paths.Length &&
                data.Floating?.Length == data.Paths.Length,
                "Cart lifecycle schema is incomplete or exceeds its bound.");
            foreach (var timer in data.Timers)
                Require(timer != null && timer.Start == 0f && float.IsFinite(timer.Interval) && timer.Interval >= 0f &&
                    float.IsFinite(timer.Elapsed) && timer.Elapsed >= 0f, "Unmapped or invalid cart timer.");
            for (int i = 0; i < data.Paths.Length; i++)
            {
                // Entry 0 is the cart root and carries neither water nor float state; every later
                // entry must carry exactly one of the two.
                Require(data.Paths[i] != null && data.Paths[i].Length <= 512 &&
                    (i == 0 ? data.Water[i] == null && data.Floating[i] == null :
                        (data.Water[i] == null) != (data.Floating[i] == null)), "Invalid native writer topology.");
                var water = data.Water[i];
                if (water is not null)
                    Require(water.CapturedFrame == 0 && water.CacheFrame <= 0 && water.CaveFrame <= 0,
                        "Water-cache frame ages are invalid.");
            }
            // The water rotation must be close to unit length, with squared length between 0.99
            // and 1.01.
            Require(data.TimeTicks >= 0L && data.TimeTicks <= TimeSpan.MaxValue.Ticks &&
                data.WaterRotation.LengthSquared() > 0.99f && data.WaterRotation.LengthSquared() < 1.01f,
                "Cart time or water rotation is invalid.");
        }
        /// <summary>
        /// Rebuilds absolute values against the current clock, the reverse of Export. A timer with
        /// Elapsed 2 imported at Time.time 12.5 gets Start 10.5.
        /// </summary>
        CartLocalState(CartLifecycleData data)
        {
            Validate(data);
            _timers = new CartTimerState[3];
            for (int i = 0; i < 3; i++)
                _timers[i] = data.Timers[i] with { Start = Finite(Time.time - data.Timers[i].Elapsed) };
            _water = new CartWaterState[data.Water.Length];
            for (int i = 0; i < _water.Length; i++)
            {
                var state = data.Water[i];
                if (state is not null)
                    _water[i] = state with
                    {
                        CapturedFrame = Time.frameCount,
                        CacheFrame = RebaseFrame(state.CacheFrame),
                        CaveFrame = RebaseFrame(state.CaveFrame)
                    };
            }
            _floating = (CartFloatState[])data.Floating.Clone();
            _paths = (string[])data.Paths.Clone();
            _enabled = (bool[])data.Enabled.Clone();
            var time = new TimeSpan(data.TimeTicks);
            // TimeOfDay is built from whole fields down to milliseconds, so ticks below a
            // millisecond are lost; the check below turns such data into a failure instead of
            // silently rounding it.
            _time = new TimeOfDay(time.Days, time.Hours, time.Minutes, time.Seconds, time.Milliseconds);
            Require(_time.Ticks == data.TimeTicks, "Cart time precision cannot be reproduced.");
            _cloud = data.Cloud;
            _lights = data.Lights;
            _distanceActive = data.DistanceActive;
            _kinematic = data.Kinematic;
            _shove = data.Shove;
            _zoom = data.Zoom;
            _terrainAudio = data.TerrainAudio;
            _waterRotation = data.WaterRotation;
        }
        internal static CartLocalState Import(CartLifecycleData data) => new CartLocalState(data);
        /// <summary>
        /// Turns an exported frame age back into an absolute frame. At frame 500 an age of -30
        /// gives 470; int.MinValue, or a result below zero, gives -1, which Export treats as unset.
        /// checked makes an overflowing sum throw.
        /// </summary>
        static int RebaseFrame(int age)
        {
            if (age == int.MinValue) return -1;
            int frame = checked(Time.frameCount + age);
            return frame >= 0 ? frame : -1;
        }
    }

    /// <summary>
    /// Occupant side of a cart migration. Each public method sets a failure detail, refuses
    /// reentrant calls through Enter, clears _busy in finally, and returns false instead of
    /// throwing.
    /// </summary>
    public sealed class CartOccupiedParticipant
    {
        CartOccupants _occupants;
        CartWriterHold _source;
        CartWriterHold _replacement;
        CartSnapshotData _captured;
        bool _held;
        bool _bound;
        /// <summary>
        /// Set once TryResumeCart or TryCancel has completed; every later call is then refused.
        /// </summary>
        bool _finished;
        /// <summary>
        /// Set by Quarantine after a failure that followed side effects; from then on every
        /// operation is refused, leaving the holds in place.
        /// </summary>
        bool _uncertain;
        internal CartOccupiedParticipant(Binding binding)
        {
            _occupants = OccupantsFor(binding.Cart);
            _source = new CartWriterHold(binding, allowReplica: true);
            _captured = CaptureCartSnapshotData(binding);
        }
        public ulong OriginalNetworkId => _occupants.Source.Id;
        /// <summary>Host-local native occupant references carried from registration; do not transport them.</summary>
        public IReadOnlyList<VehicleRetainedOccupant> RetainedOccupants =>
            _occupants.RetainedOccupants();
        /// <summary>Compares the snapshot's identities with the retained local handles without resolving old cart attachments. Valid before or after local quiescence/binding.</summary>
        public bool TryValidateSnapshot(GolfCartMigrationSnapshot snapshot, out string detail)
        {
            detail = "Cart snapshot comparison is unavailable or reentrant.";
            if (!Enter()) return false;
            try
            {
                RequireContext();
                Require(snapshot != null && !_uncertain && !_finished,
                    "The cart participant is unavailable.");
                // The snapshot is round-tripped through its encoded form and decoded under the
                // original network id, so it is compared in the same form this side captured.
                var received = DecodeCartSnapshot(snapshot.Encode(), OriginalNetworkId);
                Require(received.PrefabId == _captured.PrefabId &&
                    Equal(received.Seats, _captured.Seats) &&
                    received.Radio.Present == _captured.Radio.Present &&
                    received.Radio.IsOn == _captured.Radio.IsOn &&
                    (!received.Radio.IsOn || received.Radio.TrackHash ==
                        _captured.Radio.TrackHash),
                    "This peer's exact retained seat/actor/radio identities differ from the authoritative snapshot.");
                // Beyond the identity comparison, occupants must also be where the current phase
                // puts them: moved once bound, parked once held.
                if (_bound) _occupants.RequireMoved();
                else if (_held) _occupants.RequireParked();
                detail = "Peer-independent identities match the retained local handles; no old cart attachment was resolved.";
                return true;
            }
            catch (Exception error)
            {
                detail = Failure("Cart snapshot comparison rejected", error);
                return false;
            }
            finally { _busy = false; }
        }
        /// <summary>Holds retained local occupants before the original entity is disowned.</summary>
        public bool TryQuiesceCart(out string detail)
        {
            detail = "Cart quiescence is unavailable or reentrant."; bool attempted = false;
            if (!Enter()) return false; try { RequireContext();
                Require(!_uncertain && !_finished && !_bound, "The participant is no longer preparable.");
                // A repeat call after a successful hold changes nothing; it only rechecks that the
                // hold and the parking still stand.
                if (_held)
                {
                    _source.RequireSuspended();
                    _occupants.RequireParked();
                    detail = "Cart hold is still current; independent occupant holds are not certified here.";
                    return true;
                }
                // Set before the first side effect so that any failure from here on quarantines
                // the participant.
                attempted = true;
                _source.Suspend();
                _occupants.PauseSourceRadio();
                _occupants.ParkBeforeRetirement();
                _held = true;
                detail = "Cart writers held; retained local occupants parked. Their independent writer lifecycles must also be held before Ready.";
                return true; }
            catch (Exception error) { if (attempted) Quarantine(); detail = Failure(attempted ? "Cart quiescence unconfirmed" : "Cart quiescence rejected", error); return false; }
            finally { _busy = false; }
        }
        /// <summary>Binds the exact new cart while its writer chain remains held.</summary>
        public bool TryBindReplacement(BoltEntity replacement, out string detail)
        {
            detail = "Cart replacement binding is unavailable or reentrant."; bool staged = false;
            if (!Enter()) return false; try { RequireContext();
                Require(_held && !_bound && !_finished && !_uncertain, "The participant is not awaiting replacement.");
                // Order matters: the replacement is staged and its writers suspended before
                // occupants are rebound to it, and only then is the retired source's hold
                // released.
                var binding = new Binding(replacement); _occupants.StageReplacement(binding); _replacement = new CartWriterHold(binding, true); staged = true;
                _replacement.Suspend(); _occupants.BindAfterRetirement(binding); _source.ReleaseRetired(); _bound = true;
                detail = "Retained local occupants rebound to the exact new cart. Cart writers remain held; independent occupant holds remain caller-owned.";
                return true; }
            catch (Exception error) { if (staged || _occupants.Target != null) Quarantine(); detail = Failure(_uncertain ? "Replacement binding unconfirmed; keep held" : "Replacement binding rejected", error); return false; }
            finally { _busy = false; }
        }
        /// <summary>Revalidates current captured bindings and current writer holds.</summary>
        public bool TryValidateRetainedBindings(out string detail)
        {
            detail = "Retained binding validation is unavailable or reentrant.";
            if (!Enter()) return false;
            try { RequireContext(); Require(_held && !_finished && !_uncertain,
                    "The participant is not held.");
                if (_bound) { _replacement.RequireSuspended(); _occupants.RequireMoved(); }
                else { _occupants.RequireParked(); if (Live(_occupants.Source.Entity)) _source.RequireSuspended(); }
                detail = "Captured bindings still match. This does not establish independent player/AI/ghost writer quiescence."; return true; }
            catch (Exception error) { detail = Failure("Retained binding validation rejected", error); return false; }
            finally { _busy = false; }
        }
        public bool TryResumeCart(out string detail) => Finish(false, out detail);
        public bool TryCancel(out string detail) => Finish(true, out detail);
        /// <summary>
        /// Shared ending for resume and cancel. Cancelling before any hold only unregisters the
        /// occupants. Otherwise cancel needs an unbound, intact source and restores it; resume
        /// needs a bound replacement, confirms the occupants moved, and resumes it.
        /// </summary>
        bool Finish(bool cancel, out string detail)
        {
            detail = "Cart participant completion is unavailable or reentrant."; bool claimed = false;
            if (!Enter()) return false; try { RequireContext(); Require(!_finished && !_uncertain, "The participant is terminal.");
                if (!_held && cancel) { _occupants.Unregister(); _finished = true; return true; }
                Require(_held && (cancel ? !_bound && _occupants.Source.Matches() : _bound),
                    "Cancel requires the intact source; resume requires the exact repaired replacement.");
                claimed = true;
                if (cancel)
                {
                    _occupants.CancelParked(); _occupants.ResumeRadio(false); _source.Resume(_source);
                }
                else
                {
                    _occupants.RequireMoved(); _occupants.ResumeRadio(true); _replacement.Resume(_replacement);
                }
                _occupants.Unregister();
                _finished = true;
                detail = cancel ? "Original cart policy restored; independent occupant holds may cancel." :
                    "Repaired cart resumed under its new native owner/proxy policy; independent occupant holds may resume.";
                return true; }
            catch (Exception error) { if (claimed) Quarantine();
                detail = Failure(claimed ? "Cart participant completion unconfirmed" : "Cart participant completion rejected", error); return false; }
            finally { _busy = false; }
        }
        /// <summary>
        /// Marks the participant uncertain and quarantines each hold and any staged replacement;
        /// the replacement hold may not exist yet.
        /// </summary>
        void Quarantine()
        { _uncertain = true; _source.QuarantineIfHeld(); _replacement?.QuarantineIfHeld();
            _occupants.QuarantineStagedReplacement(); }
    }
    /// <summary>
    /// Birth gate for the entity that replaces a retired cart. It records the source's occupant
    /// ids, claims the exact new entity, freezes its rigidbody, and judges through the static Allow
    /// hook which native cart callbacks may run while the migration is pending.
    /// </summary>
    sealed class CartReplacementGate
    {
        /// <summary>
        /// Gates that are armed and not yet released; Allow consults all of them on each hooked
        /// call.
        /// </summary>
        static readonly List<CartReplacementGate> Pending = new();
        readonly Binding _source;
        GolfCartController _cart;
        BoltEntity _entity;
        Rigidbody _body;
        bool _kinematic, _collisions, _frozen, _restoredPhysics, _physicsHeld;
        CollisionDetectionMode _collisionMode;
        ulong _authorizedId;
        ulong _id;
        /// <summary>
        /// Native pointers recorded at Claim for the entity backing, its serializer and the UDP
        /// socket; Matches compares them to detect a recreated entity or a new session.
        /// </summary>
        nint _backing, _serializer, _socket;
        string _failure;
        readonly HashSet<ulong> _occupantIds = new();
        internal CartReplacementGate(Binding source)
        {
            _source = source;
            // Up to four connected-slot occupants are recorded; an id of zero is an empty slot and
            // is skipped.
            for (int i = 0; i < 4; i++)
            {
                var id = source.CartState.ConnectedSlots.GetValueNetworkId(i).PackedValue;
                if (id != 0) _occupantIds.Add(id);
            }
        }
        internal void Arm()
        {
            // At most one pending gate may exist per source network id.
            foreach (var gate in Pending) Require(gate._source.Id != _source.Id, "This exact cart already has a pending replacement.");
            Pending.Add(this);
        }
        /// <summary>
        /// Claims the replacement only once the source is retired and the entity is attached,
        /// carries the source's prefab and a different network id, and that id was authorized. A
        /// repeat call only verifies it is the same live entity. The hierarchy must hold exactly
        /// one cart controller and one rigidbody.
        /// </summary>
        internal void Claim(BoltEntity entity)
        {
            Require(_failure == null, _failure);
            Require(Live(entity) && entity.isAttached &&
                entity.networkId.PackedValue != _source.Id &&
                entity.prefabId.Value == _source.Prefab && SourceRetired,
                "Replacement identity is not ready.");
            if (_entity != null)
            {
                Require(SameEntity(_entity, entity) && Matches(), "A second cart or changed lifetime attempted to claim this migration.");
                return;
            }
            Require(_authorizedId != 0 && entity.networkId.PackedValue == _authorizedId, "Only the exact native recreation return value or an authoritative replacement receipt may identify the newborn cart.");
            var carts = entity.GetComponentsInChildren<GolfCartController>(true);
            var bodies = entity.GetComponentsInChildren<Rigidbody>(true);
            Require(carts.Length == 1 && bodies.Length == 1, "Replacement writer topology differs.");
            _entity = entity; _cart = carts[0]; _body = bodies[0]; _id = entity.networkId.PackedValue;
            _backing = entity._entity.Pointer; _serializer = entity._entity.Serializer.Pointer;
            _socket = BoltCore._udpSocket.Pointer;
        }
        /// <summary>
        /// Saves the body's kinematic, collision, collision-mode and frozen settings once, then
        /// freezes the entity and makes the body kinematic, Discrete and non-colliding until
        /// RestorePhysicsBeforeHold.
        /// </summary>
        internal void HoldPhysics()
        {
            Require(_failure == null && Matches(), "Exact replacement physics lifetime changed.");
            if (_physicsHeld) return; _kinematic = _body.isKinematic; _collisions = _body.detectCollisions;
            _frozen = _entity.isFrozen;
            _collisionMode = _body.collisionDetectionMode; _physicsHeld = true; _entity.Freeze(true);
            _body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            _body.isKinematic = true; _body.detectCollisions = false;
        }
        /// <summary>
        /// Records the id the replacement must carry; a second call must repeat the same id and
        /// agree with any claimed entity. If the source is already retired and the entity is
        /// attached, it is claimed and held at once; otherwise Allow claims it when its Attached
        /// callback arrives.
        /// </summary>
        internal void Authorize(ulong id)
        {
            Require(id != 0 && id != _source.Id && (_authorizedId == 0 || _authorizedId == id) &&
                (_entity == null || _id == id), "Replacement authorization conflicts with the recorded identity.");
            _authorizedId = id;
            if (!SourceRetired) return;
            var entity = BoltNetwork.FindEntity(new global::Bolt.NetworkId(id));
            if (Live(entity) && entity.isAttached) { Claim(entity); HoldPhysics(); }
        }
        bool SourceRetired => !Live(_source.Entity) && !Live(_source.Saver);
        bool Matches() => Live(_entity) && _entity.isAttached && _entity.networkId.PackedValue == _id &&
            _entity._entity?.Pointer == _backing && _entity._entity.Serializer?.Pointer == _serializer &&
            BoltCore._udpSocket?.Pointer == _socket && SameEntity(
                BoltNetwork.FindEntity(new global::Bolt.NetworkId(_id)), _entity);
        /// <summary>
        /// Reports admission: Rejected after a recorded failure or a broken identity or physics
        /// hold; Pending until the claimed entity is seen and its Start has settled; otherwise
        /// Ready.
        /// </summary>
        internal BoltMigrationAdmission Read(BoltEntity entity, out string detail)
        {
            detail = _failure; if (_failure != null) return BoltMigrationAdmission.Rejected;
            if (_entity == null || !SameEntity(_entity, entity))
            { detail = "Waiting for the exact replacement attachment to enter its birth gate."; return BoltMigrationAdmission.Pending; }
            if (!Matches() || !_physicsHeld || !_entity.isFrozen || !_body.isKinematic || _body.detectCollisions ||
                _body.collisionDetectionMode != CollisionDetectionMode.Discrete)
            { detail = "Replacement native lifetime or birth hold changed."; return BoltMigrationAdmission.Rejected; }
            if (!CartWriterHooks.HasSettledStart(_cart))
            { detail = "Waiting for ordinary native cart Start and the end of its initialization frame."; return BoltMigrationAdmission.Pending; }
            detail = "Replacement native Start observed once; driver callbacks remain held."; return BoltMigrationAdmission.Ready;
        }
        /// <summary>
        /// Runs once and only at Ready, putting back the physics settings saved by HoldPhysics.
        /// </summary>
        internal void RestorePhysicsBeforeHold()
        {
            string ignored;
            Require(_failure == null && !_restoredPhysics && Live(_body) && Read(_entity, out ignored) == BoltMigrationAdmission.Ready,
                "Replacement initialization is not ready.");
            _body.isKinematic = _kinematic; _body.collisionDetectionMode = _collisionMode; _body.detectCollisions = _collisions; _entity.Freeze(_frozen);
            _restoredPhysics = true;
        }
        internal void Release() => Pending.Remove(this);

        /// <summary>
        /// Returns false to block a native cart method. For a cart other than a gate's replacement,
        /// slot, ghost and passenger methods are blocked when its slots hold any of the source's
        /// occupants. An unclaimed gate claims the cart on its authorized Attached call. The
        /// replacement itself may run only the listed lifecycle methods.
        /// </summary>
        internal static bool Allow(Component component, string method)
        {
            if (Pending.Count == 0) return true;
            var cart = component.TryCast<GolfCartController>() ?? component.GetComponentInParent<GolfCartController>();
            if (!Live(cart)) return true;
            foreach (var gate in Pending)
            {
                // The source cart is never filtered here; its writers are governed by the
                // participant's holds.
                if (gate._source.Cart.Pointer == cart.Pointer) continue;
                if (gate._cart?.Pointer != cart.Pointer &&
                    (method == "OnConnectedSlotChanged" ||
                    method == "RefreshConnectedSlots" ||
                    method == "ConstrainToGhost" ||
                    method == "ConstrainPassenger") &&
                    Live(cart.entity) && cart.entity.isAttached &&
                    cart.entity.TryFindState<IGolfCartState>(out var retained) &&
                    retained.ConnectedSlots.Length == 4 &&
                    Enumerable.Range(0, 4).Any(i => gate._occupantIds.Contains(
                        retained.ConnectedSlots.GetValueNetworkId(i).PackedValue)))
                    return false;
                if (gate._cart == null)
                {
                    if (method != "Attached" ||
                        !gate.SourceRetired ||
                        !Live(cart.entity) ||
                        cart.entity.prefabId.Value != gate._source.Prefab ||
                        gate._authorizedId == 0 ||
                        cart.entity.networkId.PackedValue != gate._authorizedId)
                        continue;
                    try { gate.Claim(cart.entity); }
                    catch (Exception error) { gate._failure = error.Message; return false; }
                }
                // This returns for the first gate whose replacement is this cart, without looking
                // at the gates after it.
                if (gate._cart?.Pointer == cart.Pointer)
                    return method == "Start" ||
                        method == "Attached" ||
                        method == "OnEnable" ||
                        method == "OnDisable" ||
                        method == "OnDestroy" ||
                        method == "RegisterThreads";
            }
            return true;
        }
        /// <summary>
        /// Applies the physics hold after the replacement's Attached callback has finished; a
        /// failure is stored on the gate rather than thrown.
        /// </summary>
        internal static void AttachedCompleted(Component component)
        {
            foreach (var gate in Pending)
                if (gate._cart?.Pointer == component.Pointer)
                    try { gate.HoldPhysics(); } catch (Exception error) { gate._failure = error.Message; }
        }
    }

    sealed partial record CartSaveTransfer(CartSaveRecord Record, bool Active, bool IgnorePosition,
        bool IgnoreRotation, System.Numerics.Vector3 Position,
        System.Numerics.Vector3 Rotation);
}
