/*
 * Keeps a registry of proxy authorities that hold a non-owned golf cart replica kinematic and
 * bound to its own transform channel while players ride it, and that decide which cart methods may
 * run. Activate registers an authority and applies the kinematic settings while a policy-write
 * flag is set. Hooks then call Policy, Before and After around cart methods, and each call looks
 * up its authority through Find on a copy-on-write array. Migration runs RequireCanYield and then
 * Yield, which unregisters the authority, and ends in either Retire or CancelYield, which
 * registers it again. Quarantine pins the body kinematic after a failed check, and CartOccupants
 * holds the captured seats and endpoints from which remote player rigs are built.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Sons.Gameplay;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    private sealed partial class CartPlayerProxyAuthority
    {
        /// <summary>
        /// The array is replaced as a whole, never edited in place, so a Volatile.Read snapshot
        /// stays consistent while Find iterates it. Register caps it at 64 entries.
        /// </summary>
        private static CartPlayerProxyAuthority[] _active = Array.Empty<CartPlayerProxyAuthority>();
        /// <summary>
        /// Checks the driver in one of three cases: a local driver exit that has already settled,
        /// no recorded driver, or a recorded driver whose identity chain must still hold.
        /// </summary>
        private void RequireDriver()
        {
            // Once the local exit has settled, slot 0 may be empty or still hold the old seat id,
            // but no local slot flag or local driver action may appear again.
            if (_localDriverExited)
            {
                Bolt.NetworkId id = _binding.CartState.ConnectedSlots.GetValueNetworkId(0);
                Require((id.PackedValue == 0 || id.PackedValue == _driver.SeatNetworkId) &&
                    !_binding.Cart._isLocalConnectedSlots[0] &&
                    _binding.Cart._localPlayerDriverAction == null, "A new driver arrived before its authenticated replica lifecycle was bound.");
                return;
            }
            // With no recorded driver, slot 0 must stay empty, so a driver who arrives without a
            // recorded seat lifecycle fails here.
            if (_driver == null)
            {
                Bolt.NetworkId a = _binding.CartState.ConnectedSlots.GetValueNetworkId(0);
                Require(a.PackedValue == 0, "A new driver requires its own authenticated native seat lifecycle.");
                return;
            }
            // Chain: the player entity's id equals PlayerNetworkId, the driver ghost's id equals
            // SeatNetworkId, cart slot 0 points at the ghost, and the ghost's own state slot 0
            // points back at the player.
            bool ok = Live(_driver.Entity) && _driver.Entity.isAttached &&
                _driver.Entity.networkId.PackedValue == _driver.PlayerNetworkId &&
                Live(_driver.DriverGhost) && _driver.DriverGhost.isAttached &&
                _driver.DriverGhost.networkId.PackedValue == _driver.SeatNetworkId &&
                _binding.CartState.ConnectedSlots.GetValueNetworkId(0).PackedValue == _driver.SeatNetworkId &&
                _driver.DriverGhost.TryFindState<IGolfCartState>(out IGolfCartState state) &&
                state.ConnectedSlots.GetValueNetworkId(0).PackedValue == _driver.PlayerNetworkId;
            Require(ok, "The replica physical-driver -> ghost -> player identity changed.");
            // A local driver must keep the owned ghost and the same native action. Actions are
            // compared by Pointer, so a new wrapper around the same native object still passes.
            if (_driver.LocalAction != null)
            {
                Require(SameEntity(_binding.Cart._ownedGolfCartGhostEntity, _driver.DriverGhost) &&
                    _binding.Cart._localPlayerDriverAction != null &&
                    _binding.Cart._localPlayerDriverAction.Pointer == _driver.LocalAction.Pointer,
                    "The original local driver action and owned ghost must survive.");
                return;
            }
            // A remote driver must keep the external ghost, and external transform slot 0 must
            // still be the driver's projection.
            Require(SameEntity(_binding.Cart._externalGolfCartGhostEntity, _driver.DriverGhost) &&
                Live(_driver.Projection) &&
                _binding.Cart._externalEntityTransforms[0]?.Pointer == _driver.Projection.Pointer,
                "The original remote driver projection must survive.");
        }
        /// <summary>
        /// Precondition for the local driver's exit. Every mismatch goes through Require(false,
        /// ...), so all of them raise the same failure.
        /// </summary>
        internal void RequireLocalDriverExit(PlayerGolfCartAction action, ulong playerId)
        {
            if (!OnSelectedThread() || !_started || _quarantined ||
                _localDriverExited || !_binding.Matches() ||
                _binding.Entity.isOwner || _driver == null ||
                _driver.PlayerNetworkId != playerId ||
                _driver.LocalAction?.Pointer != action?.Pointer)
                Require(false, "Source driver exit must retain the exact migrated replica and original action.");
            ulong active = _binding.CartState.ConnectedSlots
                .GetValueNetworkId(0).PackedValue;
            // Slot 0 may already read 0, or may still hold the driver's seat. The owned ghost and
            // the exact action must still be in place.
            Require((active == 0 || active == _driver.SeatNetworkId) &&
                SameEntity(_binding.Cart._ownedGolfCartGhostEntity, _driver.DriverGhost) &&
                _binding.Cart._localPlayerDriverAction?.Pointer == action.Pointer,
                "The approved source driver exit lost its retained ghost or local action.");
        }
        /// <summary>
        /// Runs after the native disconnect. The local slot flag and the local driver action must
        /// both be cleared before the flag is set. Setting it moves RequireDriver to its first
        /// branch and makes RequireCanYield refuse from then on.
        /// </summary>
        internal void CompleteLocalDriverExit(PlayerGolfCartAction action)
        {
            if (!OnSelectedThread() || _quarantined || _localDriverExited ||
                _driver?.LocalAction?.Pointer != action?.Pointer ||
                _binding.Cart._isLocalConnectedSlots[0] ||
                _binding.Cart._localPlayerDriverAction != null)
                Require(false, "The original local driver disconnect did not settle its exact replica.");
            _localDriverExited = true;
        }
        /// <summary>
        /// True only while the client passenger-exit hook reports slot 0 of this cart with the
        /// driver's own action. Before uses it to skip RequireDriver during the exit, and Policy
        /// uses it to allow SetToKinematic.
        /// </summary>
        private bool ApplyingLocalDriverExit
        {
            get
            {
                LocalPassengerExit exit = CartPassengerExitHooks.Client;
                return exit != null && exit.Slot == 0 &&
                    exit.Cart.Pointer == _binding.Cart.Pointer &&
                    exit.Action.Pointer == _driver?.LocalAction?.Pointer;
            }
        }
        internal void Activate()
        {
            RequirePrepared();
            // The stock writer barrier and any CartOccupants entry for the cart must be released
            // first, so that two policies never govern the same cart.
            Require(!CartWriterHooks.IsHeld(_binding.Cart) && OccupantsFor(_binding.Cart) == null,
                "Release the stock cart barrier before installing replica authority.");
            // Registration comes before _policyWrite is set, so Policy finds this authority and
            // permits the two setter calls below.
            Register();
            _started = true;
            _policyWrite = true;
            try
            {
                _binding.Cart.SetToKinematic(true);
                _binding.Cart.SetRootTransformSynced(true);
                Require(_binding.Body.isKinematic &&
                    _binding.Cart._setToKinematic &&
                    _binding.CartState.Transform.Simulate?.Pointer == _binding.Entity.transform.Pointer,
                    "The physical replica did not bind its original authoritative transform channel.");
            }
            catch
            {
                Quarantine();
                throw;
            }
            finally
            {
                _policyWrite = false;
            }
        }
        /// <summary>
        /// Copy-on-write append: with 2 entries, a new array of length 3 is built with this
        /// authority at index 2 and then published in one write.
        /// </summary>
        private void Register()
        {
            CartPlayerProxyAuthority[] current = Volatile.Read(ref _active);
            Require(current.Length < 64 && Find(_binding.Cart) == null, "Cart replica registry is full or already owns this cart.");
            CartPlayerProxyAuthority[] next = new CartPlayerProxyAuthority[current.Length + 1];
            Array.Copy(current, next, current.Length);
            next[current.Length] = this;
            Volatile.Write(ref _active, next);
        }
        /// <summary>
        /// Copy-on-write removal. For index 1 of 3, element 0 is copied first, then current[2]
        /// moves to next[1], because next.Length - index = 2 - 1 = 1.
        /// </summary>
        private void Unregister()
        {
            CartPlayerProxyAuthority[] current = Volatile.Read(ref _active);
            int index = Array.IndexOf(current, this);
            Require(index >= 0, "The retained cart replica registration was lost.");
            CartPlayerProxyAuthority[] next = new CartPlayerProxyAuthority[current.Length - 1];
            Array.Copy(current, 0, next, 0, index);
            Array.Copy(current, index + 1, next, index, next.Length - index);
            Volatile.Write(ref _active, next);
        }
        /// <summary>
        /// Gate for a repeat migration. The replica must be started, registered, not owned,
        /// kinematic and on its own transform channel, with no exit, yield or policy write in
        /// progress and one runtime per recorded player.
        /// </summary>
        internal void RequireCanYield(IReadOnlyList<CartPlayerRuntime> runtimes)
        {
            if (!OnSelectedThread() || !_started || _quarantined ||
                _retired || _localDriverExited ||
                _migrationYield != null || _policyWrite ||
                ApplyingLocalDriverExit ||
                !_binding.Matches() ||
                _binding.Entity.isOwner || Find(_binding.Cart) != this ||
                !_binding.Body.isKinematic || !_binding.Cart._setToKinematic ||
                _binding.CartState.Transform.Simulate?.Pointer !=
                    _binding.Entity.transform.Pointer || runtimes.Count != _players.Count)
                Require(false, "The exact active occupied cart replica cannot yield at this boundary.");
            RequireDriver();
            CartPlayerCallbackSettlement.RequireSettled(_binding.Cart);
            // Each recorded player must match exactly one runtime by player id, seat index and
            // cart id, and its cart slot must still hold the recorded seat network id.
            foreach (CartMigrationPlayer player in _players)
            {
                int matches = 0;
                foreach (CartPlayerRuntime runtime in runtimes)
                    if (runtime.PlayerNetworkId == player.PlayerNetworkId &&
                        runtime.OriginalSeat.SeatIndex == player.Slot &&
                        runtime.OriginalSeat.AnchorNetworkId == _binding.Id)
                        matches++;
                Require(matches == 1 &&
                    _binding.CartState.ConnectedSlots.GetValueNetworkId(player.Slot).PackedValue == player.SeatNetworkId,
                    "Repeat migration must retain every original occupied replica seat and authenticated player.");
            }
        }
        /// <summary>
        /// The context is stored before Unregister, so Find returns null afterwards and the hooks
        /// stop applying this policy to the cart.
        /// </summary>
        internal void Yield(CartPlayerMigrationContext context,
            IReadOnlyList<CartPlayerRuntime> runtimes)
        {
            RequireCanYield(runtimes);
            Require(context.Plan.OldNetworkId == _binding.Id,
                "Replica yield changed its cart plan.");
            _migrationYield = context;
            Unregister();
        }
        /// <summary>
        /// When retiring, the source entity must also be dead or detached. Cancellation skips that
        /// condition.
        /// </summary>
        internal void RequireYielded(CartPlayerMigrationContext context,
            bool retiring)
        {
            Require(OnSelectedThread() && !_quarantined && !_retired &&
                ReferenceEquals(_migrationYield, context) &&
                Find(_binding.Cart) == null && !_policyWrite &&
                (!retiring || !Live(_binding.Entity) ||
                    !_binding.Entity.isAttached),
                "The exact replica policy must remain yielded until its original cart retires.");
        }
        /// <summary>
        /// After Retire, Quarantine returns early and the authority is left unregistered.
        /// </summary>
        internal void Retire(CartPlayerMigrationContext context)
        {
            RequireYielded(context, true);
            _retired = true;
            _migrationYield = null;
        }
        /// <summary>
        /// Cancellation re-registers only after the cart is back in the state Activate leaves it
        /// in, with the barrier released, kinematic set and the original transform channel bound.
        /// </summary>
        internal void CancelYield(CartPlayerMigrationContext context)
        {
            RequireYielded(context, false);
            Require(_binding.Matches() &&
                !_binding.Entity.isOwner &&
                !CartWriterHooks.IsHeld(_binding.Cart) &&
                OccupantsFor(_binding.Cart) == null &&
                _binding.Body.isKinematic && _binding.Cart._setToKinematic &&
                _binding.CartState.Transform.Simulate?.Pointer ==
                    _binding.Entity.transform.Pointer,
                "Restore the exact original stock cart and replica transform policy before cancellation.");
            RequireDriver();
            Register();
            _migrationYield = null;
        }
        /// <summary>
        /// Returns true for the cart methods this replica lets through and false for the ones it
        /// blocks or replaces.
        /// </summary>
        internal bool Before(string method)
        {
            // OnDestroy always passes, even when quarantined, so that After can drop the
            // registration.
            if (method == "OnDestroy") return true;
            // A quarantined cart lets only OnDisable and OnSerialize through.
            if (_quarantined)
                return method == "OnDisable" || method == "OnSerialize";
            try
            {
                Require(OnSelectedThread() && _binding.Matches() && !_binding.Entity.isOwner,
                    "The retained cart replica changed its session or attachment.");
                // During Activate's own writes, calls pass without the driver checks.
                if (_policyWrite) return true;
                // The driver is checked whenever an exit has settled or slot 0 is occupied, except
                // while the local exit is being applied.
                if (!ApplyingLocalDriverExit &&
                    (_localDriverExited ||
                    _binding.CartState.ConnectedSlots.GetValueNetworkId(0).PackedValue != 0))
                    RequireDriver();
                // Replaced for a seated remote driver: the projection is moved to seat 0's pose,
                // computed by the cart with a factor of 1f. The stock method never runs.
                if (method == "UpdateExternalGhostConstraint")
                {
                    if (!_localDriverExited && _driver?.LocalAction == null &&
                        _driver != null &&
                        _binding.CartState.ConnectedSlots.GetValueNetworkId(0).PackedValue == _driver.SeatNetworkId)
                    {
                        UnityEngine.Vector3 position = default;
                        UnityEngine.Quaternion rotation = default;
                        _binding.Cart.GetPlayerSeatPositionAndRotation(1f, ref position,
                            ref rotation, 0);
                        _driver.Projection.SetPositionAndRotation(position, rotation);
                    }
                    return false;
                }
                // These five update methods are blocked on the replica. Any other method passes.
                return method != "ManagedFixedUpdate" && method != "UpdateAccelerationFactor" && method != "UpdatePower" && method != "UpdateOwnedGolfCartGhost" && method != "UpdateLocalDynamicTransforms";
            }
            catch { Quarantine(); return false; }
        }
        /// <summary>
        /// Does nothing after Retire. Off the selected thread, only the flag is set.
        /// </summary>
        internal void Quarantine()
        {
            if (_retired) return;
            _quarantined = true;
            if (OnSelectedThread() && Live(_binding.Body))
            {
                // A yielded authority registers again when nothing else holds the cart, so that
                // the hooks keep finding it and the quarantine branch of Before applies.
                if (_migrationYield != null &&
                    !CartWriterHooks.IsHeld(_binding.Cart) && Find(_binding.Cart) == null)
                    Register();
                _binding.Body.isKinematic = true;
            }
        }
        /// <summary>
        /// Linear scan of one snapshot that compares native pointers, so different wrappers around
        /// the same cart still match.
        /// </summary>
        internal static CartPlayerProxyAuthority Find(UnityEngine.Component component)
        {
            if (component is null) return null;
            foreach (CartPlayerProxyAuthority authority in Volatile.Read(ref _active))
                if (authority._binding.Cart.Pointer == component.Pointer) return authority;
            return null;
        }
        /// <summary>
        /// Carts without an authority pass. A call off the selected thread quarantines the
        /// authority and is denied. Otherwise the write is allowed only during a policy write, or
        /// for SetToKinematic with requested true during the local driver exit.
        /// </summary>
        internal static bool Policy(UnityEngine.Component component, string method, bool requested)
        {
            CartPlayerProxyAuthority authority = Find(component);
            if (authority == null) return true;
            if (!OnSelectedThread())
            {
                authority.Quarantine();
                return false;
            }
            return authority._policyWrite ||
                (requested && method == "SetToKinematic" && authority.ApplyingLocalDriverExit);
        }
        /// <summary>
        /// Any exception from a method that ran quarantines the authority. After an OnDestroy that
        /// succeeds on the selected thread, the entry is removed with the same copy-on-write steps
        /// as Unregister, and a missing entry is ignored without failing.
        /// </summary>
        internal static void After(UnityEngine.Component component, string method, bool ran, Exception error)
        {
            CartPlayerProxyAuthority authority = Find(component);
            if (authority == null) return;
            if (ran && error != null) authority.Quarantine();
            if (method != "OnDestroy" || !ran || error != null || !OnSelectedThread())
                return;
            CartPlayerProxyAuthority[] current = Volatile.Read(ref _active);
            int index = Array.IndexOf(current, authority);
            if (index < 0) return;
            CartPlayerProxyAuthority[] next = new CartPlayerProxyAuthority[current.Length - 1];
            Array.Copy(current, 0, next, 0, index);
            Array.Copy(current, index + 1, next, index, next.Length - index);
            Volatile.Write(ref _active, next);
        }
    }
    private sealed partial class CartOccupants
    {
        /// <summary>
        /// Source is fixed when the object is built. Target is assignable afterwards, and so are
        /// _empty and _targetRadio.
        /// </summary>
        internal readonly Binding Source;
        internal Binding Target;
        private readonly Seat[] _seats;
        private readonly Dictionary<ulong, Endpoint> _endpoints;
        private readonly HashSet<ulong> _used;
        private readonly CartConnectionsSnapshot _connections;
        private CartConnectionsSnapshot _empty;
        private readonly List<CartIkBinding> _ik;
        private readonly CartRadioBinding _sourceRadio;
        private CartRadioBinding _targetRadio;
        private readonly PlayerGolfCartAction _localPlayer;
        private readonly Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _playerState;
        private readonly UnityEngine.GameObject _inputHolder;
        private readonly bool _inputsSet;
        private readonly UnityEngine.Component _originalFpc;
        private readonly UnityEngine.Transform _originalCamera;
        private readonly BoltEntity _localEntity;
        private readonly Endpoint _localEndpoint;
        private readonly UnityEngine.Transform _localRoot;
        private bool _moved;
        private bool _parked;
        private bool _uncertain;
        private bool _writingSeats;
        private bool _wroteSeats;
        private bool _targetSaveActive;
        private readonly UnityEngine.Vector3 _sourcePosition;
        private readonly UnityEngine.Vector3 _sourceScale;
        private readonly UnityEngine.Quaternion _sourceRotation;
        /// <summary>
        /// GhostDriver stands in as slot 0's endpoint in CaptureRemotePlayerRig, in place of that
        /// seat's own endpoint.
        /// </summary>
        private readonly BoltEntity Ghost;
        private readonly IGolfCartState GhostState;
        private readonly Endpoint GhostDriver;
        /// <summary>
        /// Slot 0 resolves through GhostDriver and other slots through their seat's Endpoint. The
        /// seat must have no Player or Actor, and _seats[slot] is indexed for every slot, including
        /// 0. The pointers set is handed to the new rig unchanged.
        /// </summary>
        internal RemotePlayerRig CaptureRemotePlayerRig(int slot, HashSet<nint> pointers)
        {
            Require((slot == 0 ? GhostDriver : _seats[slot].Endpoint) != null &&
                _seats[slot].Player == null && _seats[slot].Actor == null,
                "The remote seat must resolve to its exact player endpoint, not its driver ghost.");
            return new RemotePlayerRig(this, slot, pointers);
        }
    }
}
