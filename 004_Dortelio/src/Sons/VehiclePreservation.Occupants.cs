/*
 * Moves the occupants of a cart (seated players, IK rigs, cached connections, replicated seat IDs
 * and radio state) from one cart entity to a replacement, or holds them while the original cart is
 * retired and then binds them to the new one. CartOccupants tracks its lease through the _parked,
 * _moved, _uncertain, _wroteSeats and _writingSeats flags, and the state checks read these flags.
 * The mutating methods here check the expected state first, write, and then check the new state
 * again; when one of them throws, it sets _uncertain so that later parked or moved checks fail.
 * There are two paths: Move with RollBack for two coexisting carts, or ParkBeforeRetirement, then
 * an optional StageReplacement, then BindAfterRetirement or CancelParked. Remap turns original
 * entity references into replacements, and RemotePlayerRig pauses and restores a seated remote
 * player's animator.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using SonsSdk;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    private sealed partial class CartOccupants
    {
        /// <summary>
        /// Confirms the state before any move: both bindings still match, the connection snapshot
        /// is current on the source, and the empty snapshot is current on a target if one exists.
        /// It also confirms that every endpoint, seat and IK record still reports the unmoved
        /// (false) side.
        /// </summary>
        private void RequireUnmoved()
        {
            Require(
                Source.Matches() && (Target is null || Target.Matches()),
                "A cart lifetime changed before occupant transfer.");
            _connections.RequireCurrent(Source.Cart);
            if (Target is not null)
                _empty.RequireCurrent(Target.Cart);
            RequireActorReservations();
            foreach (var endpoint in _endpoints.Values)
                endpoint.RequireCurrent(false);
            for (var slot = 0; slot < 4; slot++)
                _seats[slot].RequireCurrent(Source.Cart, false);
            foreach (var ik in _ik)
                ik.RequireCurrent(false);
        }

        /// <summary>
        /// Used only for a fresh lease that has no target, while the original cart is frozen and
        /// inactive so that it cannot overwrite the parked references. Seats and IK are parked, and
        /// then RequireParked confirms the result.
        /// </summary>
        internal void ParkBeforeRetirement()
        {
            Require(Target is null && !_parked && !_moved, "The source-only occupant lease is not fresh.");
            RequireUnmoved();
            RequireParticipants();
            Require(
                Source.Entity.isFrozen && !Source.Entity.gameObject.activeSelf,
                "Suspend the original cart before parking retained occupants.");
            try
            {
                foreach (var seat in _seats) seat.ParkPlayerReferences();
                foreach (var ik in _ik) ik.Park();
                _parked = true;
                RequireParked();
            }
            catch
            {
                // Marking the lease uncertain makes RequireParked and RequireMoved throw, and
                // makes OwnSeatNotification return false, until the lease is discarded.
                _uncertain = true;
                throw;
            }
        }

        internal bool IsParked => _parked;

        /// <summary>
        /// Checks the source cart only while its entity is still live, because after retirement
        /// there is nothing left to compare against.
        /// </summary>
        internal void RequireParked()
        {
            Require(_parked && !_moved && !_uncertain, "The retained occupant set is not confirmed parked.");
            RequireParticipants();
            foreach (var seat in _seats) seat.RequireRetained(Source.Cart);
            foreach (var ik in _ik) ik.RequireCurrent(false);
            if (Target is not null)
                Require(Target.Matches(), "The staged replacement attachment changed.");
            if (Live(Source.Entity))
            {
                Require(Source.Matches(), "The original cart attachment changed before retirement.");
                _connections.RequireCurrent(Source.Cart);
                // An empty slot must read 0, and a slot whose endpoint has OldId 7 must still read
                // packed ID 7.
                for (var slot = 0; slot < 4; slot++)
                    Require(
                        Source.CartState.ConnectedSlots.GetValueNetworkId(slot).PackedValue ==
                            (_seats[slot].Endpoint?.OldId ?? 0UL),
                        "Original replicated seat identities changed while parked.");
            }
        }

        /// <summary>
        /// Needs a parked lease, a source that has already retired, and a new cart with a different
        /// ID and the same prefab. If a target was staged, this must be the same entity pointer.
        /// The target must also be frozen and inactive.
        /// </summary>
        internal void BindAfterRetirement(Binding target)
        {
            RequireParked();
            Require(
                (Target is null || Target.Entity.Pointer == target.Entity.Pointer) &&
                    !Live(Source.Entity) && target.Id != Source.Id &&
                    target.Prefab == Source.Prefab,
                "Bind the exact new cart only after ordinary source retirement.");
            Require(
                target.Entity.isFrozen && !target.Entity.gameObject.activeSelf,
                "The replacement must be held before binding retained occupants.");
            // The existing owner may be this lease, because StageReplacement may have registered
            // it already.
            var previousOwner = OccupantsFor(target.Cart);
            Require(previousOwner is null || ReferenceEquals(previousOwner, this), "Replacement already has an occupant lease.");
            foreach (var seat in _seats) seat.BindTarget(target);
            foreach (var ik in _ik) ik.BindTarget(target);
            _targetRadio = new CartRadioBinding(target.Cart);
            _sourceRadio.RequireCompatible(_targetRadio);
            // A new empty snapshot is taken only when staging has not already taken one.
            _empty ??= new CartConnectionsSnapshot(target.Cart, true);
            _empty.RequireCurrent(target.Cart);
            // When the ghost driver's ID changes and this peer does not own the ghost, the
            // authoritative state must already show NewId in slot 0 before this code continues.
            Require(
                Ghost is null || GhostDriver.OldId == GhostDriver.NewId ||
                Ghost.isOwner || GhostState.ConnectedSlots.GetValueNetworkId(0).PackedValue ==
                    GhostDriver.NewId,
                "Wait for the retained ghost owner's exact driver remap before proxy repair.");
            // The owner may see 0 (it writes the IDs below) or the exact new ID. A non-owner must
            // already see the exact ID. For example, if the expected ID is 12, an owner reading 0
            // passes and a non-owner reading 0 throws.
            for (var slot = 0; slot < 4; slot++)
            {
                var reserved = target.CartState.ConnectedSlots.GetValueNetworkId(slot).PackedValue;
                var expected = _seats[slot].Endpoint?.NewId ?? 0UL;
                Require(
                    target.Entity.isOwner
                        ? reserved is 0 || reserved == expected
                        : reserved == expected,
                    "Replacement seat IDs are not the exact captured IDs; wait for authoritative state before repair.");
                // If any local slot cache is already filled, the replacement has handled its own
                // connection callbacks, and writing the seats again would replay them.
                Require(
                    !target.Cart._isLocalConnectedSlots[slot] &&
                        target.Cart._localConnectedActions[slot] is null &&
                        target.Cart._localConnectedActors[slot] is null &&
                        target.Cart._previousProcessedConnectedSlots[slot] is null,
                    "Replacement already processed occupant connection callbacks; do not replay them.");
            }
            // Target and the handoff entry are set before the writes so that the callbacks raised
            // below can find this lease. The indexer is used because staging may already have
            // added the same key.
            Target = target;
            OccupiedCartHandoffs[target.Cart.Pointer] = this;
            try
            {
                foreach (var ik in _ik) ik.Move(true);
                _connections.Apply(target.Cart, Remap);
                // While _writingSeats is set, OwnSeatNotification accepts every callback on these
                // carts. _wroteSeats stays set so that later callbacks are read back against the
                // expected IDs.
                _writingSeats = true;
                _wroteSeats = true;
                for (var slot = 0; slot < 4; slot++)
                {
                    _seats[slot].Rebind(target.Cart);
                    // Only the owner writes replicated slots, because non-owners were already
                    // required to hold the exact IDs.
                    if (target.Entity.isOwner)
                        target.CartState.ConnectedSlots[slot] = _seats[slot].Endpoint?.Replacement;
                }

                if (Ghost is not null && GhostDriver.OldId != GhostDriver.NewId && Ghost.isOwner)
                    GhostState.ConnectedSlots[0] = GhostDriver.Replacement;
                // The flags change before RequireMoved, which checks them together with the target
                // storage.
                _parked = false;
                _moved = true;
                RequireMoved();
            }
            catch
            {
                _uncertain = true;
                throw;
            }
            finally
            {
                _writingSeats = false;
            }
        }

        /// <summary>
        /// Registers a replacement after the source has retired but before binding. It captures the
        /// target's radio and empty connections and checks that the radio is compatible.
        /// </summary>
        internal void StageReplacement(Binding target)
        {
            RequireParked();
            Require(
                Target is null && !Live(Source.Entity) && target.Id != Source.Id &&
                    target.Prefab == Source.Prefab && OccupantsFor(target.Cart) is null,
                "Replacement staging identity is invalid.");
            _targetRadio = new CartRadioBinding(target.Cart);
            _sourceRadio.RequireCompatible(_targetRadio);
            _empty = new CartConnectionsSnapshot(target.Cart, true);
            Target = target;
            // This entry makes OccupantsFor report this lease for the target cart, which
            // BindAfterRetirement then accepts.
            OccupiedCartHandoffs.Add(target.Cart.Pointer, this);
        }

        /// <summary>
        /// Marks the lease uncertain first, then tries to freeze the staged target, deactivate it
        /// and stop its saving. Each step runs in its own try so that one failure does not skip the
        /// steps after it, and exceptions are ignored.
        /// </summary>
        internal void QuarantineStagedReplacement()
        {
            _uncertain = true;
            if (Target is null) return;
            try
            {
                if (Live(Target.Entity) && Target.Entity.isAttached)
                    Target.Entity.Freeze(true);
            }
            catch (Exception) { }
            try { if (Live(Target.Entity)) Target.Entity.gameObject.SetActive(false); }
            catch (Exception) { }
            try { if (Live(Target.Saver)) Target.Saver.SetSaveActive(false); }
            catch (Exception) { }
        }
        internal CartRadioValues RadioValues => _sourceRadio.Values;

        /// <summary>
        /// Builds one entry for each occupied slot. For slot 0 it reports the ghost driver's old ID
        /// and the ghost instead of the seat player's network ID. For example, if slots 0 and 2 are
        /// occupied, it returns two entries, for slots 0 and 2.
        /// </summary>
        internal IReadOnlyList<VehicleRetainedOccupant> RetainedOccupants()
        {
            var retained = new List<VehicleRetainedOccupant>();
            for (var slot = 0; slot < 4; slot++)
            {
                var seat = _seats[slot];
                if (seat.Endpoint is null) continue;
                retained.Add(new VehicleRetainedOccupant(
                    slot,
                    seat.Endpoint.OldId,
                    slot == 0 ? GhostDriver?.OldId ?? 0 : seat.PlayerNetworkId,
                    seat.Player,
                    seat.Actor,
                    slot == 0 ? Ghost : null));
            }
            return retained.AsReadOnly();
        }

        /// <summary>
        /// Reads radio values from a fresh binding without involving any lease.
        /// </summary>
        internal static CartRadioValues CaptureRadio(Binding binding) =>
            new CartRadioBinding(binding.Cart).Values;

        internal void PauseSourceRadio()
        {
            try { _sourceRadio.Pause(); }
            catch { _uncertain = true; throw; }
        }

        /// <summary>
        /// Restores either radio from the captured source values. The replacement path maps entity
        /// references through Remap, and the source path keeps them as they are.
        /// </summary>
        internal void ResumeRadio(bool replacement)
        {
            try
            {
                (replacement ? _targetRadio : _sourceRadio).RestoreFrom(
                    _sourceRadio,
                    replacement
                        ? Remap
                        : value => value);
            }
            catch { _uncertain = true; throw; }
        }

        /// <summary>
        /// Undoes parking only while the source still matches and no target is staged. The ghost's
        /// slot 0 must already be back at OldId. IK is moved back and player references are
        /// restored, and then the unmoved state is checked again.
        /// </summary>
        internal void CancelParked()
        {
            RequireParked();
            Require(
                Source.Matches() && Target is null,
                "A retired source cannot be cancelled.");
            foreach (var endpoint in _endpoints.Values)
                endpoint.RequireCurrent(false);
            Require(
                Ghost is null || GhostState.ConnectedSlots.GetValueNetworkId(0).PackedValue == GhostDriver.OldId,
                "Cancel the ghost-driver remap before cancelling parked occupants.");
            try
            {
                foreach (var ik in _ik) ik.Move(false);
                foreach (var seat in _seats) seat.RestorePlayerReferences();
                _parked = false;
                RequireUnmoved();
                RequireParticipants();
            }
            catch
            {
                _uncertain = true;
                throw;
            }
        }

        /// <summary>
        /// Live transfer between two carts that exist at the same time. It relies on Target being
        /// set, and both carts must be frozen and inactive. Connections are applied to the target
        /// through Remap, the empty snapshot clears the source, and the replicated slots are
        /// written to the target and set to null on the source.
        /// </summary>
        internal void Move()
        {
            RequireUnmoved();
            RequireParticipants();
            Require(
                Source.Entity.isFrozen && Target.Entity.isFrozen &&
                    !Source.Entity.gameObject.activeSelf && !Target.Entity.gameObject.activeSelf,
                "Both cart writers must be suspended before occupant mutation.");
            try
            {
                foreach (var ik in _ik) ik.Move(true);
                _connections.Apply(Target.Cart, Remap);
                _empty.Apply(Source.Cart, value => value);
                _writingSeats = true;
                _wroteSeats = true;
                for (var slot = 0; slot < 4; slot++)
                {
                    _seats[slot].Rebind(Target.Cart);
                    Target.CartState.ConnectedSlots[slot] = _seats[slot].Endpoint?.Replacement;
                    Source.CartState.ConnectedSlots[slot] = null;
                }
                // The ghost's slot 0 is switched only when the driver's ID actually changes.
                if (Ghost is not null && GhostDriver.OldId != GhostDriver.NewId)
                    GhostState.ConnectedSlots[0] = GhostDriver.Replacement;
                _moved = true;
                RequireMoved();
            }
            catch
            {
                _uncertain = true;
                throw;
            }
            finally
            {
                _writingSeats = false;
            }
        }

        /// <summary>
        /// Null stays null, and a known original is found by its native pointer. Any other entity
        /// throws, so that Apply or RequireMapped fails instead of keeping a reference to the old
        /// cart.
        /// </summary>
        private BoltEntity Remap(BoltEntity value)
        {
            if (value is null) return null;
            foreach (var endpoint in _endpoints.Values)
                if (value.Pointer == endpoint.Original.Pointer)
                    return endpoint.Replacement;
            throw new InvalidOperationException("A cached occupant is outside the exact map.");
        }

        /// <summary>
        /// The target must hold the mapped connections, rebound seats and moved IK. While the
        /// source is still live, it must hold the empty snapshot and zero seat IDs, which catches a
        /// new occupant who sat down before retirement.
        /// </summary>
        internal void RequireMoved()
        {
            Require(_moved && !_uncertain && Target.Matches(), "Occupied replacement is not confirmed.");
            RequireParticipants();
            _empty.RequireStorage(Target.Cart);
            _connections.RequireMapped(Target.Cart, Remap);
            for (var slot = 0; slot < 4; slot++)
                _seats[slot].RequireCurrent(Target.Cart, true);
            foreach (var ik in _ik) ik.RequireCurrent(true);
            if (Live(Source.Entity))
            {
                Require(Source.Matches(), "Source attachment changed before retirement.");
                _connections.RequireStorage(Source.Cart);
                _empty.RequireCurrent(Source.Cart);
                for (var slot = 0; slot < 4; slot++)
                    Require(
                        Source.CartState.ConnectedSlots.GetValueNetworkId(slot).PackedValue is 0,
                        "The source acquired a new seat occupant before retirement.");
            }
        }

        /// <summary>
        /// Reverses Move only while the source still matches and stays frozen and inactive.
        /// Connections go back unchanged, the empty snapshot is applied to the target, seat IDs are
        /// restored from Original, and the ghost goes back to Original.
        /// </summary>
        internal void RollBack()
        {
            RequireMoved();
            Require(Source.Matches() && Source.Entity.isFrozen && !Source.Entity.gameObject.activeSelf,
                "Occupants cannot roll back after source retirement or resumption.");
            foreach (var endpoint in _endpoints.Values)
                endpoint.RequireCurrent(false);
            try
            {
                _writingSeats = true;
                foreach (var ik in _ik) ik.Move(false);
                _connections.Apply(Source.Cart, value => value);
                _empty.Apply(Target.Cart, value => value);
                for (var slot = 0; slot < 4; slot++)
                {
                    _seats[slot].Rebind(Source.Cart);
                    Source.CartState.ConnectedSlots[slot] = _seats[slot].Endpoint?.Original;
                    Target.CartState.ConnectedSlots[slot] = null;
                }
                if (Ghost is not null && GhostDriver.OldId != GhostDriver.NewId)
                    GhostState.ConnectedSlots[0] = GhostDriver.Original;
                _moved = false;
                RequireUnmoved();
                RequireParticipants();
            }
            catch
            {
                _uncertain = true;
                throw;
            }
            finally
            {
                _writingSeats = false;
            }
        }

        /// <summary>
        /// Swaps in a new Binding object only when it has the same entity pointer and ID as the
        /// current target.
        /// </summary>
        internal void RebindTarget(Binding rebound)
        {
            Require(rebound.Entity.Pointer == Target.Entity.Pointer && rebound.Id == Target.Id,
                "The occupied replacement attachment differs.");
            Target = rebound;
        }

        /// <summary>
        /// Puts the target's saving flag back to the value held in _targetSaveActive.
        /// </summary>
        internal void RestoreCancelledTargetSaving() =>
            Target.Saver.SetSaveActive(_targetSaveActive);

        // Covers only callbacks produced while our exact cart assignment is
        // allowed on either active attachment. Readback rejects stale racing
        // callbacks before they are evaluated as ordinary occupant interactions.
        internal bool OwnSeatNotification(Binding binding)
        {
            // Callbacks are never claimed after a failure or before any seat write, and only
            // callbacks on the source or target cart are considered.
            if (_uncertain || !_wroteSeats) return false;
            if (binding.Cart.Pointer != Source.Cart.Pointer &&
                (Target is null || binding.Cart.Pointer != Target.Cart.Pointer))
                return false;
            if (_writingSeats) return true;
            // After writing, the active side (the target once moved, the source before that) must
            // carry the endpoint IDs, and the other side must read zero. For example, when moved,
            // a target slot with NewId 9 expects 9, and the source expects 0 in every slot.
            var targetActive = Target is not null && binding.Entity.Pointer == Target.Entity.Pointer;
            for (var slot = 0; slot < 4; slot++)
            {
                var expected = targetActive == _moved && _seats[slot].Endpoint is not null
                    ? _moved ? _seats[slot].Endpoint!.NewId : _seats[slot].Endpoint!.OldId
                    : 0UL;
                if (binding.CartState.ConnectedSlots.GetValueNetworkId(slot).PackedValue != expected)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reports whether any retained IK record contains this transform.
        /// </summary>
        internal bool IsRetainedIkNode(Transform node)
        {
            foreach (var ik in _ik)
                if (ik.Contains(node)) return true;
            return false;
        }

        /// <summary>
        /// The order matters: a moved target is checked first, then a parked source before an
        /// unmoved source. Each match runs its throwing check and then returns true. Unrelated
        /// carts return false.
        /// </summary>
        internal bool MatchesRestoredReferences(Binding binding)
        {
            if (_moved && binding.Cart.Pointer == Target.Cart.Pointer)
            {
                RequireMoved();
                return true;
            }
            if (_parked && binding.Cart.Pointer == Source.Cart.Pointer)
            {
                RequireParked();
                return true;
            }
            if (!_moved && binding.Cart.Pointer == Source.Cart.Pointer)
            {
                RequireUnmoved();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps null to zero so that optional objects can be compared by pointer.
        /// </summary>
        private static nint Ptr(Il2CppObjectBase value) =>
            value is null ? IntPtr.Zero : value.Pointer;

        /// <summary>
        /// References outside the source hierarchy are returned unchanged. Inside it, the path up
        /// to the source is recorded as sibling index and name (at most 64 steps) and replayed from
        /// the target root. For example, for source/child 2 "Seat"/child 0 "Hand", the recorded
        /// path is [(0,Hand),(2,Seat)], which resolves to target.GetChild(2).GetChild(0) with both
        /// names checked. The source itself maps to the target.
        /// </summary>
        private static Transform MapCartTransform(Transform value, Transform source, Transform target)
        {
            if (value is null) return null;
            Require(Live(value), "A cart transform reference was destroyed.");
            if (!value.IsChildOf(source)) return value;
            var path = new List<(int Index, string Name)>();
            var node = value;
            while (node.Pointer != source.Pointer)
            {
                Require(Live(node.parent) && path.Count < 64, "Invalid source cart transform path.");
                path.Add((node.GetSiblingIndex(), node.name));
                node = node.parent;
            }
            node = target;
            for (var i = path.Count - 1; i >= 0; i--)
            {
                var step = path[i];
                Require(step.Index < node.childCount, "Replacement cart transform path is missing.");
                node = node.GetChild(step.Index);
                Require(node.name == step.Name, "Replacement cart transform path differs.");
            }
            return node;
        }

        internal sealed partial class RemotePlayerRig
        {
            private readonly CartOccupants _occupants;
            private readonly Endpoint _endpoint;
            private readonly int _slot;
            private readonly Transform _root;
            private readonly Transform _parent;
            private readonly Transform _projection;
            private readonly BoltPlayerSetup _setup;
            private readonly CoopMecanimReplicator _replicator;
            private readonly global::Sons.Multiplayer.Client.CoopPlayerRemoteSetup _remote;
            private readonly Animator _animator;
            private readonly RuntimeAnimatorController _controller;
            private readonly Rigidbody[] _bodies;
            private readonly Vector3 _position;
            private readonly Vector3 _scale;
            private readonly Quaternion _rotation;
            private readonly int _setupInstance;
            private readonly int _replicatorInstance;
            private readonly bool _setupEnabled;
            private readonly bool _replicatorEnabled;
            private readonly bool _remoteEnabled;
            private readonly bool _animatorEnabled;
            private readonly bool _rootMotion;
            private readonly float _speed;
            private bool _paused;

            internal RemotePlayerRig(
                CartOccupants occupants,
                int slot,
                HashSet<nint> pointers)
            {
                // Slot 0 uses the ghost driver's endpoint, and the other slots use the seat's
                // endpoint.
                var endpoint = slot is 0 ? occupants.GhostDriver! : occupants._seats[slot].Endpoint!;
                _occupants = occupants;
                _endpoint = endpoint;
                _slot = slot;
                var entity = endpoint.Original;
                Require(entity.TryFindState<IPlayerState>(out _) &&
                        !SameEntity(entity, TheForest.Utils.LocalPlayer.Entity),
                    "A remote occupied rig must be an exact player, never the host player or driver ghost.");
                _root = entity.transform;
                _parent = _root.parent;
                _projection = occupants.Source.Cart._externalEntityTransforms[slot];
                // The seat projection must be the player root or lie under it, and the player must
                // not be parented into the cart. The replacement must keep the same root transform
                // unless the ID stays unchanged.
                Require(
                    Live(_projection) &&
                        (_projection.Pointer == _root.Pointer ||
                            _projection.IsChildOf(_root)) &&
                        !_root.IsChildOf(occupants.Source.Entity.transform) &&
                    (endpoint.OldId == endpoint.NewId ||
                        endpoint.Replacement!.transform.Pointer == _root.Pointer),
                    "Remote cart occupancy requires the original retained player hierarchy.");
                var setups = entity.GetComponentsInChildren<BoltPlayerSetup>(true);
                var replicators = entity.GetComponentsInChildren<CoopMecanimReplicator>(true);
                var remotes = entity
                    .GetComponentsInChildren<global::Sons.Multiplayer.Client.CoopPlayerRemoteSetup>(true);
                // Exactly one of each remote writer must exist, and there must be no local-player
                // controller components.
                Require(
                    setups.Length == 1 &&
                        replicators.Length == 1 &&
                        remotes.Length == 1 &&
                        entity.GetComponentsInChildren<FirstPersonCharacter>(true).Length == 0 &&
                        entity.GetComponentsInChildren<PlayerAnimatorControl>(true).Length == 0,
                    "The exact remote seated player writer topology is unavailable.");
                _setup = setups[0];
                _replicator = replicators[0];
                _remote = remotes[0];
                // Writers that a separate player migration already holds are refused, so that two
                // owners never pause the same components.
                Require(
                    CartOccupantWriterHooks.PlayerRigWritersQualified &&
                    !PlayerMigrationAdapter.IsReplicaWriterHeld(_setup) &&
                    !PlayerMigrationAdapter.IsReplicaWriterHeld(_replicator),
                    "Remote seat writers must be qualified and cannot be owned by a separate player migration.");
                _setupInstance = _setup.GetInstanceID();
                _replicatorInstance = _replicator.GetInstanceID();
                _setupEnabled = _setup.enabled;
                _replicatorEnabled = _replicator.enabled;
                _remoteEnabled = _remote.enabled;
                _animator = _replicator.GetTargetAnimator();
                Require(
                    Live(_animator) &&
                        _remote._playerAnimator?.Pointer == _animator.Pointer &&
                        (_animator.transform.Pointer == _root.Pointer ||
                            _animator.transform.IsChildOf(_root)),
                    "Remote seated animation must use its original player animator.");
                _controller = _animator.runtimeAnimatorController;
                _animatorEnabled = _animator.enabled;
                _rootMotion = _animator.applyRootMotion;
                _speed = _animator.speed;
                // The captured speed becomes the restore value, so it must be finite and
                // non-negative. The animator must also be in a plain initialized state with
                // between 1 and 32 layers.
                Require(
                    float.IsFinite(_speed) && _speed >= 0 &&
                        _animator.isInitialized && Live(_controller) &&
                        !_animator.hasBoundPlayables &&
                        _animator.recorderMode is AnimatorRecorderMode.Offline &&
                        !_animator.isMatchingTarget &&
                        _animator.layerCount is > 0 and <= 32,
                    "The remote seat animator is not at a supported native boundary.");
                // Any layer that is still transitioning rejects the capture, so the caller waits
                // and tries again.
                for (var layer = 0; layer < _animator.layerCount; layer++)
                    Require(
                        !_animator.IsInTransition(layer),
                        "Wait for the remote seat animation transition to settle.");
                var bodies = entity.GetComponentsInChildren<Rigidbody>(true);
                _bodies = new Rigidbody[bodies.Length];
                for (var i = 0; i < bodies.Length; i++) _bodies[i] = bodies[i];
                // The root pose is captured alongside the state so that RequireCurrent can compare
                // against it later.
                _position = _root.position;
                _rotation = _root.rotation;
                _scale = _root.localScale;
                RequireCurrent(false);
                // Registers the writer and entity pointers in the caller's set.
                pointers.Add(_setup.Pointer);
                pointers.Add(_replicator.Pointer);
                pointers.Add(endpoint.Original._entity.Pointer);
                pointers.Add(endpoint.Replacement._entity.Pointer);
            }

            /// <summary>
            /// Matches on both pointer and instance ID, so a different object at a reused native
            /// address does not count.
            /// </summary>
            internal bool Owns(Component? component) =>
                component is not null &&
                ((component.Pointer == _setup.Pointer &&
                        component.GetInstanceID() == _setupInstance) ||
                    (component.Pointer == _replicator.Pointer &&
                        component.GetInstanceID() == _replicatorInstance));

            /// <summary>
            /// The paused flag is set before the speed changes so that the RequireCurrent(true)
            /// check that follows matches the new state.
            /// </summary>
            internal void Pause()
            {
                RequireCurrent(false);
                _paused = true;
                _animator.speed = 0;
                RequireCurrent(true);
            }

            /// <summary>
            /// Restores the captured speed and then confirms the unpaused state.
            /// </summary>
            internal void Restore()
            {
                RequireCurrent(true);
                _animator.speed = _speed;
                _paused = false;
                RequireCurrent(false);
            }

            /// <summary>
            /// Does not run the full state check. It only requires that the animator is alive and
            /// still uses the captured controller, and then sets the speed back to zero.
            /// </summary>
            internal void Rehold()
            {
                Require(
                    Live(_animator) &&
                        Ptr(_animator.runtimeAnimatorController) == Ptr(_controller),
                    "Cannot rehold a replaced remote seat animator.");
                _paused = true;
                _animator.speed = 0;
            }
        }
    }
}
