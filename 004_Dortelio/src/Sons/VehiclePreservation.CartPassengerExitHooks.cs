/*
 * Runs the host-side exit of a player passenger from a golf cart and installs Harmony hooks on the
 * native cart disconnect methods. ApplyReceivedExit checks the passenger state and the pending
 * passenger-to-ground movement proposal, builds a native disconnect event and calls
 * DisconnectSlot. The BeforeSlot prefix routes that call to AcceptDispatch, and AfterSlot marks
 * the dispatch done or quarantines. ObserveExit and the continuation methods track the native
 * delayed-rotation routine. Once both are finished, RequireEmptySeat and ApproveAndRetire approve
 * the transition and drop the authority from the shared registry. Qualify must run before Arm,
 * which patches the qualified methods.
 */
using System;
using System.Reflection;
using System.Threading;
using Dortelio.Loader;
using Sons.Gameplay;
using UnityEngine;
using HarmonyLib;
using HookBinding = HarmonyLib.Harmony;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    private sealed partial class CartPlayerPassengerAuthority
    {
        /// <summary>
        /// Copy-on-write registry of live passenger authorities. Readers take a snapshot with
        /// Volatile.Read and iterate it. Writers replace the whole array rather than mutating it,
        /// so a snapshot being iterated never changes.
        /// </summary>
        private static CartPlayerPassengerAuthority[] _active = Array.Empty<CartPlayerPassengerAuthority>();

        internal void ApplyReceivedExit()
        {
            // A second call after the exit was issued only revalidates the retained exit; it never
            // sends another disconnect.
            if (_exitRequested)
            {
                RequireExiting();
                return;
            }
            // The exit may only start outside the physics step, after projection started, with the
            // player outside and no unconsumed selected input.
            Require(_started && !_inside && !Time.inFixedTimeStep && _selected.Input.Sequence == 0,
                "Finish the exact selected passenger projection before requesting exit.");
            RequireIdentity(true);
            // Publish flushes the pending acknowledgement; the check that follows fails if any
            // motion receipt is still outstanding.
            Publish();
            Require(_pending.Motion.Sequence == 0,
                "Publish the completed passenger input acknowledgement before exit.");
            // The proposal must lead from exactly the current passenger key to Ground at the next
            // transition sequence, e.g. sequence 7 must request Ground(8). The uint.MaxValue guard
            // keeps the +1 from wrapping to 0.
            Require(_bridge.TryPeekMovementTransitionProposal(out var proposal) &&
                proposal.Expected == _key && proposal.Expected.Mode == PlayerClientMovement.NativeMode.GolfCartPassenger &&
                _key.TransitionSequence < uint.MaxValue && proposal.Requested == PlayerClientMovement.NativeModeKey.Ground(_key.TransitionSequence + 1) &&
                proposal.MigrationId == _bridge.Plan.Id && proposal.Generation == _bridge.Plan.Generation &&
                proposal.NetworkId == _player.PlayerNetworkId && _bridge.Peer.ServerSession != null,
                "Exit requires the exact authenticated passenger-to-ground bridge proposal.");
            Require(!CartWriterHooks.IsHeld(_binding.Cart) && OccupantsFor(_binding.Cart) == null,
                "Passenger exit cannot cross a cart migration hold.");
            CartPlayerCallbackSettlement.RequireSettled(_binding.Cart);
            // Stored before dispatch so RequireExiting can compare the live proposal against this
            // exact value on every later check.
            _exitProposal = proposal;
            var exitEvent = GolfCartConnectSlotEvent.Create(_binding.Entity);
            Require(exitEvent != null && !exitEvent.WasCollected, "Native passenger disconnect event allocation failed.");
            try
            {
                // These fields are set before DisconnectSlot because the BeforeSlot prefix calls
                // AcceptDispatch. That call only accepts an event whose pointer equals _exitEvent,
                // and only while _exitRequested is true.
                exitEvent.SlotIndex = _player.Slot;
                exitEvent.OccupiedEntity = _player.Entity;
                exitEvent.Disconnect = true;
                _exitEvent = exitEvent;
                _exitRequested = true;
                _binding.Cart.DisconnectSlot(exitEvent);
                // _exitDispatchCompleted is set by the AfterSlot finalizer, and the slot's packed
                // network id must now read 0.
                Require(!_quarantined && !_reentered && _exitDispatchCompleted &&
                    _binding.CartState.ConnectedSlots.GetValueNetworkId(_player.Slot).PackedValue == 0UL,
                    "The original native passenger disconnect did not complete its exact slot mutation.");
            }
            finally
            {
                // Runs even when dispatch throws. After this, RequireExiting accepts only an empty
                // slot, because the _exitEvent exemption is gone.
                _exitEvent = null;
                exitEvent.FreeStorage();
            }
        }
        internal void RequireExiting()
        {
            // Revalidates the whole chain on every step of an exit: thread, ownership, server
            // session, player target, committed mode, unchanged proposal, and the absence of any
            // cart hold or migration occupants.
            Require(OnSelectedThread() && _started && !_quarantined && _exitRequested && _binding.Matches() &&
                _binding.Entity.isOwner && _bridge.IsServer && _bridge.IsGameplayActive && _bridge.Peer.IsCurrent &&
                _bridge.Peer.ServerSession != null && _bridge.NetworkId == _player.PlayerNetworkId &&
                Live(_player.Projection) && _bridge.TryReadCurrentTarget(out var target) &&
                SameEntity(target, _player.Entity) && _bridge.IsCommittedMovementMode(_key) &&
                _bridge.TryPeekMovementTransitionProposal(out var current) && current == _exitProposal &&
                !CartWriterHooks.IsHeld(_binding.Cart) && OccupantsFor(_binding.Cart) == null,
                "The pending passenger exit lost its exact cart, player, input epoch or authenticated proposal.");
            var packed = _binding.CartState.ConnectedSlots.GetValueNetworkId(_player.Slot).PackedValue;
            // While the disconnect event is still retained, the slot may still show this player.
            // Any other non-zero id means someone else took the seat.
            Require(packed == 0UL || (_exitEvent != null && packed == _player.PlayerNetworkId),
                "A different occupant arrived before the retained passenger exit settled.");
        }
        internal bool AcceptDispatch(GolfCartConnectSlotEvent request)
        {
            // Accepts only the single retained event, once, with Disconnect set, the player's
            // slot, and the player's network id and entity. A false result makes BeforeSlot
            // quarantine the authority and skip the native call.
            if (!OnSelectedThread() || _quarantined || !_exitRequested || _exitEvent == null || _exitDispatchEntered ||
                request?.Pointer != _exitEvent.Pointer || request.WasCollected || !request.Disconnect ||
                request.SlotIndex != _player.Slot || request.GetOccupiedEntityNetworkIdValue().PackedValue !=
                _player.PlayerNetworkId || !SameEntity(request.OccupiedEntity, _player.Entity)) return false;
            // Marking entry rejects a re-entrant or repeated dispatch of the same event.
            _exitDispatchEntered = true;
            return true;
        }
        internal static CartPlayerPassengerAuthority ObserveExit(GolfCartController cart, Transform target,
            GolfCartController._DelayedFixPlayerProxyRotation_d__270 routine)
        {
            // Matches by cart pointer and by the passenger projection transform pointer. It
            // returns null when no authority matches, so unrelated routines are left alone.
            foreach (var item in Volatile.Read(ref _active))
                if (item._binding.Cart.Pointer == cart.Pointer && item._player.Projection?.Pointer == target?.Pointer)
                {
                    // Any failed check quarantines the matched authority before the exception
                    // propagates.
                    try
                    {
                        item.RequireExiting();
                        // Only one continuation routine may be recorded per exit, and it must
                        // target this cart and this projection.
                        Require(item._exitRoutine == null && routine.__4__this?.Pointer == cart.Pointer &&
                            routine.targetTransform?.Pointer == target.Pointer, "Unexpected or duplicate native passenger exit continuation.");
                        item._exitRoutine = routine;
                    }
                    catch { item.Quarantine(); throw; }
                    return item;
                }
            return null;
        }
        internal void RequireContinuation(GolfCartController._DelayedFixPlayerProxyRotation_d__270 routine)
        {
            RequireExiting();
            // Ties each later step of the routine to the instance recorded by ObserveExit, by
            // pointer identity.
            Require(!_exitComplete && _exitRoutine?.Pointer == routine.Pointer && routine.__4__this?.Pointer == _binding.Cart.Pointer &&
                routine.targetTransform?.Pointer == _player.Projection.Pointer, "Passenger continuation identity changed.");
        }
        internal void CompleteContinuation(bool ran, bool more, Exception error)
        {
            // An error quarantines the authority. The exit counts as complete only when a step ran
            // and reported no further step, i.e. ran true and more false.
            if (error != null) { Quarantine(); return; }
            if (ran && !more) _exitComplete = true;
        }
        internal void RequireEmptySeat()
        {
            // Every per-slot native array must be cleared for the seat to count as empty, not only
            // the networked slot id.
            var slot = _player.Slot;
            Require(!_inside && _selected.Input.Sequence == 0 && _pending.Motion.Sequence == 0 &&
                _binding.CartState.ConnectedSlots.GetValueNetworkId(slot).PackedValue == 0UL &&
                _binding.Cart._externalEntityTransforms[slot] == null && _binding.Cart._externalPlayerAnimators[slot] == null &&
                _binding.Cart._externalVailActors[slot] == null && !_binding.Cart._isLocalConnectedSlots[slot] &&
                _binding.Cart._localConnectedActions[slot] == null && _binding.Cart._localConnectedActors[slot] == null,
                "The native passenger slot, projection or input receipt has not settled.");
        }
        /// <summary>
        /// Example: with 3 entries and this at index 1, next has length 2. Element 0 is copied,
        /// then element 2 moves to position 1.
        /// </summary>
        internal void ApproveAndRetire()
        {
            var current = Volatile.Read(ref _active);
            var index = Array.IndexOf(current, this);
            Require(index >= 0, "The passenger authority registry changed before retirement.");
            var next = new CartPlayerPassengerAuthority[current.Length - 1];
            Array.Copy(current, 0, next, 0, index);
            Array.Copy(current, index + 1, next, index, next.Length - index);
            // The transition is approved before the shrunken array is published. If approval
            // fails, Require throws and the registry keeps this authority.
            Require(_bridge.TryApproveMovementTransition(_exitProposal.Value, out _, out var requestFailure), requestFailure);
            Volatile.Write(ref _active, next);
        }
        internal bool GroundExitSettled => _exitDispatchCompleted && _exitComplete;
        internal Transform RequireGroundExit(PlayerModeTransitionProposal proposal)
        {
            // Before the exit is issued only identity is checked. Afterwards the full exiting
            // invariants apply and the proposal must equal the retained one.
            if (_exitRequested) RequireExiting(); else RequireIdentity(true);
            Require(!_inside && _bridge.TryPeekMovementTransitionProposal(out var current) && current == proposal &&
                proposal.Expected == _key && _key.Mode == PlayerClientMovement.NativeMode.GolfCartPassenger &&
                _key.TransitionSequence < uint.MaxValue && proposal.Requested == PlayerClientMovement.NativeModeKey.Ground(_key.TransitionSequence + 1) &&
                proposal.MigrationId == _bridge.Plan.Id && proposal.Generation == _bridge.Plan.Generation &&
                proposal.NetworkId == _player.PlayerNetworkId && _bridge.Peer.ServerSession != null &&
                (!_exitRequested || proposal == _exitProposal) && !CartWriterHooks.IsHeld(_binding.Cart) &&
                OccupantsFor(_binding.Cart) == null, "The received passenger exit, cart lifetime or movement receipt changed.");
            // The result is the native disconnect locator transform for this slot. Callers use it
            // as the ground exit placement.
            var locators = _binding.Cart._disconnectPlayerLocators;
            Require(locators != null && !locators.WasCollected && _player.Slot < locators.Length &&
                Live(locators[_player.Slot]), "The exact native passenger disconnect locator is unavailable.");
            // The seat is only required empty after both dispatch and continuation finished.
            // Before that the slot may still hold this player.
            if (GroundExitSettled) RequireEmptySeat();
            return locators[_player.Slot];
        }
    }
    /// <summary>
    /// Describes the one local client seat exit the hooks are expecting; Client holds the current
    /// one and BeforeLocal matches against its cart and flags.
    /// </summary>
    private sealed record LocalPassengerExit(
        global::Sons.Gameplay.PlayerGolfCartAction Action,
        GolfCartController Cart,
        int Slot,
        bool SkipReequip)
    {
        internal int Entered, Completed;
        internal string Failure;
    }
    private static partial class CartPassengerExitHooks
    {
        /// <summary>
        /// _attempted makes patching run at most once; a failure message is kept and reported by
        /// every later Arm.
        /// </summary>
        private static bool _attempted, _installed;
        private static string _failure;
        private static MethodInfo[] _methods;
        internal static LocalPassengerExit Client;
        internal static void Qualify()
        {
            // Qualification is done once; later calls return early.
            if (_methods != null) return;
            Require(GameBuild.IsRecognized, "Passenger native qualification requires the recognized game build.");
            // Each entry is checked through CartWriterHooks.Qualify against its declaring type,
            // name, void return, parameter types and the expected native location, length and
            // hash. Arm patches by index, so the order here is relied on.
            var methods = new[] {
                Q(typeof(GolfCartController),"DisconnectSlot",54348608,672,"3A53B4A367038E6726C693D4C0BF572B2D925D3E4261A552CC25886EDB4D70CD",typeof(GolfCartConnectSlotEvent)),
                Q(typeof(GolfCartController),"DisconnectPassenger",54314144,320,"BED09FD94C5CBFC4124307665D39B45863D85D3C68EA3AA5CFE2663F0F603120",typeof(int),typeof(bool),typeof(bool)),
                Q(typeof(global::Sons.Gameplay.PlayerGolfCartAction),"Disconnect",54387792,912,"7FCE9075A8EA2FF906F701813FEA36ADCEC9AD32FC0E455DAD9264000191A4C0",typeof(GolfCartController),typeof(bool)),
                Q(typeof(global::Sons.Gameplay.PlayerGolfCartPassengerAction),"DisconnectPlayerHook",54403440,2640,"DE6CD8C1A03CE7B515EEEBA7BD1FF93AA365A7DE5000282D212859E59C2153AA",typeof(GolfCartController),typeof(bool)),
                Q(typeof(global::Sons.Gameplay.PlayerGolfCartPassengerAction),"ClearInputs",54402976,336,"5A67BFD383D0FDBA76E08B842AE324B06DB406D70FC628CF2AB4694695105736"),
                Q(typeof(GolfCartController),"DisconnectLocalDriver",54312624,656,"B691F5A4B51F177BB4C9D39E1B683B3A2B8B622F4CBA7340651AB38E45152E28",typeof(bool),typeof(bool)),
                Q(typeof(global::Sons.Gameplay.PlayerGolfCartDriverAction),"DisconnectPlayerHook",54394496,2704,"26728A10CFF21B4CF60698C06F119635FB2B02916A0B72CEFB031F025D841DCD",typeof(GolfCartController),typeof(bool)),
                Q(typeof(global::Sons.Gameplay.PlayerGolfCartDriverAction),"ClearInputs",54394160,336,"E72ADD715A604D784C7EE3F4047CBD5BFB8D09216F41822468DFC3FB4312411D"),
                Q(typeof(global::Sons.Gameplay.PlayerGolfCartDriverAction),"DisconnectIk",54397504,240,"498B1C080B2337B6DB3B8E3F16F9ECE6E7066A0735244DB23DD0FC2F250543F8",typeof(GolfCartController))};
            Q(typeof(GolfCartController),"OnPassengerSlotChanged",54327632,1104,"39AF3000306B20B4311A272601A1EB5762EEBE86101AEA2C6795095AC90AD693",typeof(BoltEntity),typeof(int));
            _methods = methods;
        }
        internal static void Arm()
        {
            Require(OnSelectedThread() && CartWriterHooks.Installed && GameBuild.IsRecognized && _methods != null,
                "Passenger exit requires early native qualification and the selected cart lifecycle thread.");
            if (!_attempted)
            {
                _attempted = true;
                HookBinding harmony = null;
                // On any patch failure, every patch this Harmony instance applied is removed, so
                // no partial hook set stays installed.
                try
                {
                    harmony = new HookBinding("com.solmerel.sotf.endnightloader.sons-cart-passenger-exit");
                    // Attaches a prefix and finalizer from this class, looked up by method name.
                    void Patch(MethodInfo method, string prefix, string finalizer) =>
                        harmony.Patch(method, prefix: new HarmonyLib.HarmonyMethod(typeof(CartPassengerExitHooks), prefix),
                            finalizer: new HarmonyLib.HarmonyMethod(typeof(CartPassengerExitHooks), finalizer));
                    Patch(_methods[0], "BeforeSlot", "AfterSlot"); Patch(_methods[1], "BeforeLocal", "AfterLocal");
                    Patch(_methods[2], "BeforeAction", "AfterLocal"); Patch(_methods[3], "BeforeAction", "AfterLocal");
                    Patch(_methods[4], "BeforeClear", "AfterLocal"); Patch(_methods[5], "BeforeLocalDriver", "AfterLocal");
                    Patch(_methods[6], "BeforeAction", "AfterLocal"); Patch(_methods[7], "BeforeClear", "AfterLocal");
                    Patch(_methods[8], "BeforeDriverIk", "AfterLocal");
                    _installed = true;
                }
                catch (Exception failure) { _failure = failure.Message; try { harmony?.UnpatchSelf(); } catch (Exception) { } }
            }
            Require(_installed, _failure ?? "Qualified passenger exit hooks are unavailable.");
        }
        private static MethodInfo Q(Type type, string name, int rva, int length, string hash, params Type[] args) =>
            CartWriterHooks.Qualify(type, name, typeof(void), rva, length, hash, args);
        /// <summary>
        /// A Harmony prefix, where returning false skips the native method. If an earlier prefix
        /// already skipped it, the call stays skipped.
        /// </summary>
        private static bool BeforeSlot(GolfCartController __instance, GolfCartConnectSlotEvent __0, bool __runOriginal, out object __state)
        {
            __state = null;
            if (!__runOriginal) return false;
            // A cart with an exit in flight lets only its own retained event through. The accepted
            // authority travels in __state to the finalizer.
            if (CartPlayerPassengerAuthority.DispatchFor(__instance) is { } passenger)
            {
                if (!passenger.AcceptDispatch(__0)) { passenger.Quarantine(); return false; }
                __state = passenger;
                return true;
            }
            // A null event may only run when no passenger authority holds this cart.
            if (__0 == null) return !CartPlayerPassengerAuthority.IsAcquired(__instance);
            CartDriverAuthority authority = CartDriverAuthorityHooks.ForMigration(__instance);
            // A driver authority that needs an ordered exit accepts only its own slot-0 event. Any
            // other slot-0 disconnect quarantines it and is skipped.
            if (authority?.RequiresOrderedExit == true && __0.SlotIndex == 0)
            {
                if (!authority.AcceptExitDispatch(__0)) { authority.Quarantine("An unordered native driver disconnect crossed its retained authority."); return false; }
                __state = authority;
                return true;
            }
            // Other disconnects run only if no passenger authority owns that seat.
            return CartPlayerPassengerAuthority.ForSeat(__instance, __0.SlotIndex) == null;
        }
        /// <summary>
        /// The finalizer returns the exception unchanged, so Harmony rethrows it. A suppressed
        /// original counts as a failure just like a thrown one.
        /// </summary>
        private static Exception AfterSlot(object __state, bool __runOriginal, Exception __exception)
        {
            if (__state is CartPlayerPassengerAuthority passenger)
            {
                if (!__runOriginal || __exception != null) passenger.Quarantine();
                else passenger._exitDispatchCompleted = true;
            }
            else if (__state is CartDriverAuthority authority)
            {
                if (!__runOriginal || __exception != null) authority.Quarantine("Original driver slot disconnect failed or was suppressed.");
                else authority._exitDispatchCompleted = true;
            }
            return __exception;
        }
        /// <summary>
        /// Calls on carts other than the expected client exit keep whatever __runOriginal already
        /// decided. A matching cart proceeds only for the same slot, __1 false and __2 equal to
        /// SkipReequip.
        /// </summary>
        private static bool BeforeLocal(GolfCartController __instance, int __0, bool __1, bool __2, bool __runOriginal, out int __state)
        {
            __state = 0;
            var exit = Client;
            if (exit == null || exit.Cart.Pointer != __instance?.Pointer) return __runOriginal;
            return BeginLocal(1, __runOriginal && __0 == exit.Slot && !__1 && __2 == exit.SkipReequip, out __state);
        }
    }
}
