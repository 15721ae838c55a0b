/*
 * Validates an occupied golf cart and an optional precreated replacement before their occupants
 * are handed over, and records what must stay fixed until then. The constructor runs in a set
 * order. It checks pose and the replacement map, walks the four physical seats, resolves the ghost
 * driver, and then confirms that every map entry was used. After that it binds radio, IK and
 * local-player controls. Register and Unregister keep one lease per cart pointer in
 * OccupiedCartHandoffs, with both carts pointing to the same instance. Later checks read the
 * _uncertain, _moved and _parked flags to decide which state the carts must now be in.
 */
using System;
using System.Collections.Generic;
using Sons.Gameplay;
using TheForest.Utils;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    private sealed partial class CartOccupants
    {
        internal CartOccupants(Binding source, Binding? target,
            IReadOnlyList<VehicleOccupantReplacement> replacements)
        {
            // The source pose is read before any other step so the target can be compared against
            // it and later checks have a baseline.
            Source = source; Target = target;
            _sourcePosition = source.Entity.transform.position;
            _sourceRotation = source.Entity.transform.rotation;
            _sourceScale = source.Entity.transform.localScale;
            if (target != null)
            {
                // The target's save flag is recorded before the handoff touches the target cart.
                _targetSaveActive = target.Saver._saveActive;
                Require(_sourcePosition == target.Entity.transform.position &&
                    _sourceRotation == target.Entity.transform.rotation &&
                    _sourceScale == target.Entity.transform.localScale,
                    "The precreated replacement must already have the source cart's exact world pose and scale.");
            }
            // Five is the most identities that can be used: four seat ids plus the ghost's own
            // driver id. For example, seats [G,0,K,0] and a ghost slot 0 of P use three entries:
            // G, K and P.
            Require(replacements != null && replacements.Count > 0 && replacements.Count <= 5,
                "The exact bounded seat/ghost-driver replacement map is required.");
            // _endpoints keyed by OldId rejects a duplicate source id, and newIds rejects two
            // entries that share a destination id.
            var newIds = new HashSet<ulong>();
            foreach (var replacement in replacements!)
            {
                Require(replacement != null, "A replacement-map entry is null.");
                var endpoint = new Endpoint(replacement!.Original, replacement.Replacement);
                Require(_endpoints.TryAdd(endpoint.OldId, endpoint) && newIds.Add(endpoint.NewId),
                    "Duplicate source or destination occupant identity.");
                // With no target, target?.Id is null, so the comparisons against it are simply
                // true.
                Require(endpoint.OldId != source.Id && endpoint.OldId != target?.Id &&
                    endpoint.NewId != source.Id && endpoint.NewId != target?.Id,
                    "Cart identities cannot be seat occupants.");
            }
            _connections = new CartConnectionsSnapshot(source.Cart, false);
            if (target != null) _empty = new CartConnectionsSnapshot(target.Cart, false);
            // Passes unless the connection probe reports the local connection arrays as
            // unavailable.
            Require(CartConnections(source.Cart) != VehiclePreservationBlockers.LocalConnectionUnavailable,
                "Occupied cart connection arrays are unavailable.");
            Require(source.Cart._pendingDriverIkTargetsController == null &&
                source.Cart._driverConnectIkCoroutine is null,
                "A driver IK transition is pending.");
            var localCount = 0;
            var seen = new HashSet<ulong>();
            // Slot 0 is the driver seat and slots 1 to 3 are passengers. A packed id of 0 means
            // the seat is empty. Use consumes the matching map entry, so it fails if the id is not
            // in the map.
            for (var i = 0; i < 4; i++)
            {
                var id = source.CartState.ConnectedSlots.GetValueNetworkId(i).PackedValue;
                Require(id == 0 || seen.Add(id), "An occupant identity is assigned to multiple physical seats.");
                var endpoint = id == 0 ? null : Use(id);
                var seat = _seats[i] = new Seat(source, target, i, endpoint);
                if (seat.Player is not null)
                {
                    // The pre-increment makes a second local seat action fail at the point it is
                    // found.
                    Require(++localCount == 1, "Multiple local player actions are ambiguous.");
                    _localPlayer = seat.Player;
                    // The local action's own state must say it is connected to this exact slot of
                    // this exact cart.
                    Require(seat.Player._state is not null && seat.Player._state.IsConnected &&
                        seat.Player._state.ConnectedSlotIndex == i &&
                        seat.Player._state.ConnectedGolfCartController?.Pointer == source.Cart.Pointer,
                        "The original local player's connected state does not match its seat.");
                    Require(seat.Player._state!.Definition?.Pointer == source.Cart._definition?.Pointer &&
                        (target == null || source.Cart._definition?.Pointer == target.Cart._definition?.Pointer),
                        "Local action and replacement definitions differ.");
                    // Only the driver seat needs the driver-action cast and must have no IK
                    // coroutine pending.
                    if (i == 0)
                    {
                        var driver = seat.Player.TryCast<PlayerGolfCartDriverAction>();
                        Require(driver != null && driver._driverConnectIkCoroutine is null,
                            "The local driver is not settled or has a pending IK coroutine.");
                    }
                }
                if (seat.Actor is not null)
                {
                    // Actors may sit only in passenger seats. Their map entry must map the entity
                    // to itself, so the same native actor is kept rather than replaced.
                    Require(i > 0 && seat.Actor._actorNetworked != null &&
                        (seat.Actor._actorNetworked._entity is not null && endpoint != null &&
                         seat.Actor._actorNetworked._entity.Pointer == endpoint.Original.Pointer &&
                         endpoint.Original.Pointer == endpoint.Replacement.Pointer),
                        "Kelvin/actor seats require the exact retained native actor and network lifetime.");
                }
            }
            // The owned ghost is preferred; the external one is used only when there is no owned
            // ghost.
            var ghost = _connections.OwnedGhostEntity ?? _connections.ExternalGhostEntity;
            if (ghost is not null)
            {
                Require(!ghost.transform.IsChildOf(source.Entity.transform),
                    "A retained ghost must not be destroyed as a child of the source cart.");
                // The ghost's own id must be in the map and must map to itself.
                var endpoint = Use(ghost.networkId.PackedValue);
                Require(endpoint.Original.Pointer == ghost.Pointer && endpoint.Replacement.Pointer == ghost.Pointer,
                    "Ghost replacement/ownership has an independent lifecycle; retain its exact live identity.");
                // The raw driver slot holds the ghost's id, not the player's id.
                Require(_seats[0].Endpoint != null && _seats[0].Endpoint!.Original.Pointer == ghost.Pointer,
                    "The physical driver seat must name this exact cached ghost, not its player or another ghost.");
                Require(ghost.TryFindState<IGolfCartState>(out var state) &&
                    state.ConnectedSlots.Length == 4, "Driver ghost state is unavailable.");
                // The ghost's slot 0 holds the actual driver player's id. Adding it to seen makes
                // it fail if that player is also listed in a passenger seat.
                var ghostId = state.ConnectedSlots.GetValueNetworkId(0).PackedValue;
                Require(ghostId != 0 && seen.Add(ghostId), "The ghost driver is missing or also occupies a physical passenger seat.");
                var ghostDriver = Use(ghostId);
                Require(ghostDriver.Original.TryFindState<IPlayerState>(out _) &&
                    ghostDriver.Replacement.TryFindState<IPlayerState>(out _),
                    "Ghost driver endpoints must both be player states.");
                // A driver id that changes between old and new is allowed only when this peer owns
                // the ghost or there is no target.
                Require(ghostDriver.OldId == ghostDriver.NewId || ghost.isOwner || target == null,
                    "Only the ghost's real owner can rewrite its driver identity.");
                for (var i = 1; i < 4; i++)
                    Require(state.ConnectedSlots.GetValueNetworkId(i).PackedValue == 0,
                        "Unexpected occupied ghost passenger slot.");
                Ghost = ghost; GhostState = state; GhostDriver = ghostDriver;
            }
            // _used is a set, so this compares distinct consumed ids with the map size. In the G,
            // K, P example, a fourth map entry would leave the counts at 3 against 4 and be
            // rejected.
            Require(_used.Count == _endpoints.Count, "The supplied map contains unrelated occupant identities.");
            // An occupied driver slot with no ghost is rejected rather than read as a player id.
            Require(_seats[0].Endpoint == null || Ghost != null,
                "A raw driver slot must resolve through its exact ghost, not be guessed to be a player.");
            // When the local player drives, the cached driver action must be the slot-0 connected
            // action; otherwise the cache must be empty.
            Require(Ptr(source.Cart._localPlayerDriverAction) ==
                (_seats[0].Player is null ? IntPtr.Zero : Ptr(source.Cart._localConnectedActions[0])),
                "Local driver cache disagrees with the exact seat action.");
            RequireActorReservations();
            _sourceRadio = new CartRadioBinding(source.Cart);
            if (target != null)
            {
                _targetRadio = new CartRadioBinding(target.Cart);
                _sourceRadio.RequireCompatible(_targetRadio);
            }
            // The external IK is added only when it is a different object from the current IK, so
            // the same IK is never bound twice.
            if (_connections.CurrentIk is not null) _ik.Add(new CartIkBinding(_connections.CurrentIk, source, target));
            if (_connections.ExternalIk is not null && _connections.ExternalIk.Pointer != _connections.CurrentIk?.Pointer)
                _ik.Add(new CartIkBinding(_connections.ExternalIk, source, target));
            // The local player's identity comes from GhostDriver when it sits in seat 0, or from
            // the seat's own endpoint for a passenger seat. The live local entity must match
            // either side of that endpoint.
            if (_localPlayer is not null)
            {
                Endpoint? member = null;
                for (var i = 0; i < 4; i++)
                    if (_seats[i].Player?.Pointer == _localPlayer.Pointer)
                        member = i == 0 ? GhostDriver : _seats[i].Endpoint;
                _localEntity = LocalPlayer.Entity; _localEndpoint = member; _localRoot = LocalPlayer.Transform;
                Require(member != null && Live(_localEntity) && Live(_localRoot) &&
                    (SameEntity(_localEntity!, member.Original) || SameEntity(_localEntity!, member.Replacement)) &&
                    _localPlayer.transform.IsChildOf(_localRoot!) && _localEntity!.gameObject.Pointer == LocalPlayer.GameObject?.Pointer,
                    "The local seat action does not belong to the exact local occupant; host input cannot drive a remote player.");
                // These references are the baseline that RequireParticipants compares against on
                // later checks.
                _playerState = _localPlayer._state; _inputHolder = _localPlayer._inputStateHolder;
                _inputsSet = _localPlayer._hasSetupInputs; _originalFpc = LocalPlayer.FpCharacter; _originalCamera = LocalPlayer.MainCamTr;
                Require(Live(_originalFpc) && Live(_originalCamera), "Original controls/camera are unavailable.");
            }
            RequireUnmoved();
        }

        /// <summary>
        /// Looks up a raw id in the map and records it as used. It rejects any id the map lacks,
        /// which is what lets the constructor catch unmapped seats.
        /// </summary>
        private Endpoint Use(ulong id)
        {
            Require(_endpoints.TryGetValue(id, out var endpoint),
                "The exact raw seat/driver identity is missing from the replacement map.");
            _used.Add(id); return endpoint!;
        }

        /// <summary>
        /// Both lookups run before either Add, so a conflict on the target leaves the source
        /// unleased as well.
        /// </summary>
        internal void Register()
        {
            Require(!OccupiedCartHandoffs.ContainsKey(Source.Cart.Pointer) &&
                (Target == null || !OccupiedCartHandoffs.ContainsKey(Target.Cart.Pointer)),
                "A cart already has an occupant lease.");
            OccupiedCartHandoffs.Add(Source.Cart.Pointer, this);
            if (Target != null) OccupiedCartHandoffs.Add(Target.Cart.Pointer, this);
        }

        /// <summary>
        /// Removes an entry only while it still points to this instance, so a lease taken later by
        /// another handoff is left in place and repeated calls do nothing.
        /// </summary>
        internal void Unregister()
        {
            if (OccupantsFor(Source.Cart) == this) OccupiedCartHandoffs.Remove(Source.Cart.Pointer);
            if (Target != null && OccupantsFor(Target.Cart) == this) OccupiedCartHandoffs.Remove(Target.Cart.Pointer);
        }

        /// <summary>
        /// Any cart that is not the source uses the target radio binding.
        /// </summary>
        internal void RequireCallbacks(GolfCartController cart)
        {
            Require(!_uncertain, "An occupant mutation is unconfirmed; keep both carts quarantined.");
            (cart.Pointer == Source.Cart.Pointer ? _sourceRadio : _targetRadio!).RequireCallbacks(cart);
        }

        /// <summary>
        /// The checks are tried in order: moved first, then parked, then unmoved.
        /// </summary>
        internal void RequireCart(Binding binding)
        {
            Require(!_uncertain && (binding.Cart.Pointer == Source.Cart.Pointer ||
                binding.Cart.Pointer == Target?.Cart.Pointer), "The occupied cart lease is not current.");
            if (_moved) { RequireMoved(); return; }
            if (_parked) { RequireParked(); return; }
            RequireUnmoved();
        }

        /// <summary>
        /// Endpoints are checked against their replacements once the carts are moved or parked.
        /// Before the move, the ghost's slot 0 must hold the old driver id, and after the move it
        /// must hold the new one. While parked, a peer that does not own the ghost may also see the
        /// new id already.
        /// </summary>
        private void RequireParticipants()
        {
            foreach (var endpoint in _endpoints.Values) endpoint.RequireCurrent(_moved || _parked);
            if (Ghost is not null)
                Require(Live(Ghost) && Ghost.isAttached && GhostState != null &&
                    (GhostState.ConnectedSlots.GetValueNetworkId(0).PackedValue ==
                        (_moved ? GhostDriver!.NewId : GhostDriver!.OldId) ||
                    (_parked && !Ghost.isOwner &&
                     GhostState.ConnectedSlots.GetValueNetworkId(0).PackedValue == GhostDriver!.NewId)),
                    "Ghost driver identity changed during the occupant handoff.");
            // Every captured control, camera and entity reference must still match. After a move
            // or park, the local entity may also have become the replacement endpoint.
            if (_localPlayer is not null && Live(_localPlayer) &&
                _localPlayer._state?.Pointer == _playerState!.Pointer &&
                _localPlayer._inputStateHolder?.Pointer == _inputHolder?.Pointer &&
                _localPlayer._hasSetupInputs == _inputsSet &&
                (SameEntity(LocalPlayer.Entity!, _localEntity!) ||
                 ((_moved || _parked) && SameEntity(LocalPlayer.Entity!, _localEndpoint!.Replacement))) &&
                LocalPlayer.Transform?.Pointer == _localRoot!.Pointer &&
                _localPlayer.transform.IsChildOf(_localRoot!) &&
                LocalPlayer.FpCharacter?.Pointer == _originalFpc!.Pointer &&
                LocalPlayer.MainCamTr?.Pointer == _originalCamera!.Pointer)
                return;
            // With no local player the check above is skipped and nothing is required.
            if (_localPlayer is not null)
                Require(false, "Original player action/input holder, controls or camera changed.");
        }

        /// <summary>
        /// With no target, every actor reservation on the source stimulus must belong to a seat
        /// actor. With a target, both carts must have or both lack a stimulus, with equal seat
        /// counts of at most four. The target's reservations must all be empty.
        /// </summary>
        private void RequireActorReservations()
        {
            var source = Source.Cart._robbyStimuli;
            var target = Target?.Cart._robbyStimuli;
            if (Target == null)
            {
                if (source is null) return;
                Require(Live(source) && source._seats != null && source._seats.Length <= 4,
                    "AI seat reservations are unavailable.");
                foreach (var reservation in source._seats!)
                {
                    Require(reservation != null, "AI seat reservation is unavailable.");
                    if (reservation!._actor is not null)
                    {
                        var modeled = false;
                        // The flag is accumulated over all four seats, so an actor in any seat
                        // counts as modeled.
                        foreach (var endpoint in _seats)
                            modeled |= endpoint.Actor?.Pointer == reservation._actor.Pointer;
                        Require(modeled, "An unmodeled AI reservation references the source cart.");
                    }
                }
                return;
            }
            Require((source is null) == (target is null), "Replacement AI stimulus topology differs.");
            if (source is null) return;
            Require(Live(source!) && Live(target!) && source!._seats != null &&
                target!._seats != null && source._seats.Length == target._seats.Length &&
                source._seats.Length <= 4, "AI seat reservations are unavailable.");
            // Seats are compared index by index, so the same reservation slot is checked on both
            // carts.
            for (var i = 0; i < source._seats.Length; i++)
            {
                Require(source._seats[i] != null && target._seats[i] != null &&
                    target._seats[i]._actor is null, "The replacement has an unmodeled AI reservation.");
                var actor = source._seats[i]._actor;
                if (actor is not null)
                {
                    var modeled = false;
                    foreach (var endpoint in _seats)
                        modeled |= endpoint.Actor?.Pointer == actor.Pointer;
                    Require(modeled, "An approaching or external actor holds an unmodeled source-cart reservation.");
                }
            }
        }
    }
}
