/*
 * Keeps server-side driver authority over one golf cart. It checks that the cart, driver, driver
 * ghost and connection are still the ones that hold the lease. Driver input arrives either
 * directly through TrySetInput or through a bound PlayerBridge, and is written into the native
 * GolfCartController's goal fields. Before and After wrap the native cart callbacks, vetoing some
 * and bracketing others with reentrancy flags, so motor and steering integrate once per frame and
 * a completed seat step is committed back to the bridge and published. Driver exits dispatch
 * DisconnectSlot under _exitDispatch, the later proxy-rotation coroutine is tracked through
 * ObserveExit, BeforeExit and AfterExit, and every fault routes to Quarantine.
 */
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Events;
using Sons.Gameplay;
using System;
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>
    /// Preserves a driven golf cart across a host's clean peer-map refresh.
    /// The proven driver movement route supplies exact input and committed
    /// state; native cart code then simulates the bound body as its driver.
    /// Every authority, state, drain and old-world release remains domain-local.
    /// </summary>
    public static partial class VehiclePreservation
    {
        /// <summary>Trusted movement state for cart GameObjects on the server.</summary>
        public sealed partial class CartDriverAuthority
        {
            /// <summary>Proves the exact cart, driver and connection still own this lease.</summary>
            internal void RequireIdentity()
            {
                // Cart identity is checked first. The driver and ghost must then be live,
                // attached, carry their stored packed network ids and share the stored serializer
                // pointers, so a replaced native object fails even when its id matches.
                RequireCartIdentity();
                GolfCartController cart = _binding.Cart;
                bool current = Live(_driver) && _driver.isAttached && _driver.networkId.PackedValue == _driverId
                    && _driver._entity?.Serializer?.Pointer == _driverState.Pointer;
                // The slot links must run in both directions: cart slot 0 names the ghost and
                // ghost slot 0 names the driver. The cart's external ghost, driver state and
                // transform pointers must also match.
                current = current && Live(_ghost) && _ghost.isAttached && _ghost.networkId.PackedValue == _ghostId
                    && _ghost._entity?.Serializer?.Pointer == _ghostState.Pointer
                    && _binding.CartState.ConnectedSlots.GetValueNetworkId(0).PackedValue == _ghostId
                    && _ghostState.ConnectedSlots.GetValueNetworkId(0).PackedValue == _driverId
                    && cart._externalGolfCartGhostEntity?.Pointer == _ghost.Pointer
                    && cart._externalDriverPlayerState?.Pointer == _driverState.Pointer
                    && Live(_driverTransform) && cart._externalEntityTransforms[0]?.Pointer == _driverTransform.Pointer;
                // The connection check comes last, and any single mismatch fails the whole lease
                // through Require.
                current = current && _peer.IsCurrent;
                Require(current, "Server cart, driver, ghost or authenticated connection lifetime changed.");
            }

            /// <summary>
            /// Accepts only the selected bridge and exactly committed driver seat,
            /// then makes the native cart read it during its own physics phases.
            /// </summary>
            public bool TryBindInput(PlayerBridge bridge, PlayerClientMovement.NativeModeKey committedSeat, out string detail)
            {
                // Set before Enter so that an early false return still carries this message.
                detail = "An active exact-driver bridge and committed driver seat are required.";
                if (!Enter()) return false;
                // Becomes true only once the lease state is about to change, so an exception
                // before that point is only reported and is not quarantined.
                bool owned = false;
                try
                {
                    // A bridge binds only to a started, unreleased and unfailed lease with no
                    // migration yield, no dismount and no bridge already bound, so each lease
                    // binds at most one bridge.
                    Require(_started && !_released && _cartMigrationYield == null && !_dismounting && FailureDetail == null && _bridge == null, detail);
                    RequireInputBridge(bridge, committedSeat);
                    Require(bridge.IsCommittedMovementMode(committedSeat), detail);
                    RequireIdentity();
                    Require(ServerWorld.TryValidatePlayerBinding(_playerBinding, out _),
                        "The authenticated player attachment changed before driver input binding.");
                    owned = true;
                    // Clearing _hasInput before ApplyInput sets zero goals and the hand brake
                    // until SelectBridgeInput reads the first native input.
                    _bridge = bridge; _mode = committedSeat; _hasInput = false; ApplyInput();
                    detail = "Committed driver input bound; native cart fixed/seat callbacks now consume and acknowledge it.";
                    return true;
                }
                catch (Exception error) { if (owned) Quarantine(error.Message); detail = Failure("Cart input binding rejected", error); return false; }
                finally { _busy = false; }
            }

            /// <summary>Applies one exact driver exit through Sons' same-frame native
            /// event before any provider proof is accepted by the caller.</summary>
            public bool TryApplyDriverExit(ControlPeer peer, PlayerClientMovement.NativeModeKey committedSeat,
                GolfCartConnectSlotEvent request, out string detail)
            {
                // Caller route: the caller supplies the event it received together with its peer
                // and seat, so no native event is created here.
                return TryApplyDriverExitCore(peer, committedSeat, request, false, out detail);
            }

            public bool TryApplyReceivedDriverExit(out string detail)
            {
                // Received route: reuses the stored peer and mode and builds its own disconnect
                // event.
                return TryApplyDriverExitCore(_peer, _mode, null, true, out detail);
            }

            private bool TryApplyDriverExitCore(ControlPeer peer, PlayerClientMovement.NativeModeKey committedSeat,
                GolfCartConnectSlotEvent request, bool createNativeEvent, out string detail)
            {
                // Preset so that an early false return from Enter explains itself.
                detail = "The exact driver exit must wait for the selected native step to finish.";
                if (!Enter()) return false;
                // createdEvent marks that this call owns the event's storage, so it is freed
                // exactly once, either after success or in finally.
                bool owned = false; bool createdEvent = false;
                try
                {
                    RequireContext(); CartPassengerExitHooks.Arm();
                    // Exit is refused while any callback bracket is open, during a fixed step,
                    // while a selected input is uncommitted or while a pending state is
                    // unpublished. The seat can therefore only empty between simulation steps.
                    Require(_started && !_released && _cartMigrationYield == null && !_dismounting && !_exitRequested
                        && FailureDetail == null && !_fixed && !_late && !_power && !_visual && !_audio
                        && !Time.inFixedTimeStep && _selectedInput.Input.Sequence == 0 && _bridge != null
                        && _pendingState.Motion.InputSequence == 0
                        && ReferenceEquals(peer, _peer) && committedSeat == _mode
                        && _bridge.IsCommittedMovementMode(_mode), detail);
                    RequireIdentity();
                    RequireReceivedExit();
                    if (createNativeEvent)
                    {
                        // A self-created event disconnects slot 0 and names the driver ghost as
                        // its occupant, matching what the check below demands of caller events.
                        request = GolfCartConnectSlotEvent.Create(_binding.Entity);
                        createdEvent = true;
                        request.SlotIndex = 0;
                        request.OccupiedEntity = _ghost;
                        request.Disconnect = true;
                    }
                    Require(request != null && !((Il2CppObjectBase)request).WasCollected
                        && request.Disconnect && request.SlotIndex == 0
                        && request.GetOccupiedEntityNetworkIdValue().PackedValue == _ghostId
                        && request.OccupiedEntity?.Pointer == _ghost.Pointer,
                        "A physical driver exit names the exact driver ghost, never the player entity.");
                    // A null sender is accepted, as with a locally created event. Any other sender
                    // must be the connection currently resolved for the peer's server session.
                    BoltConnection raised = ((Bolt.Event)request).RaisedBy;
                    Require(raised == null || raised.Pointer == ServerSessions.ResolveCurrent(_peer.ServerSession)?.Pointer,
                        "The native exit event sender is not the exact authenticated driver session.");
                    CartPlayerCallbackSettlement.RequireSettled(_binding.Cart);
                    owned = true;
                    // _exitRequested is set before dispatch so that Before admits the slot change
                    // and SelectBridgeInput stops reading. Clearing the input leaves the cart
                    // braked.
                    _exitRequested = true; _hasInput = false; ApplyInput();
                    // These two fields let AcceptExitDispatch and Before recognise this exact
                    // call, and the inner finally clears them even if DisconnectSlot throws.
                    _exitDispatch = true; _exitEvent = request;
                    try { _binding.Cart.DisconnectSlot(request); }
                    finally { _exitDispatch = false; _exitEvent = null; }
                    // After dispatch the native side must have completed without reentry and left
                    // seat 0 holding packed id 0.
                    Require(FailureDetail == null && !_reentered && _exitDispatchCompleted
                        && _binding.CartState.ConnectedSlots.GetValueNetworkId(0).PackedValue == 0,
                        "Native driver exit did not clear its exact raw seat.");
                    // Clearing the flag before freeing stops the finally block from freeing the
                    // same storage a second time.
                    if (createdEvent) { createdEvent = false; ((Bolt.Event)request).FreeStorage(); }
                    detail = "Native driver exit applied once; retain the lease until its exact proxy continuation completes.";
                    return true;
                }
                catch (Exception error)
                {
                    if (owned) Quarantine(error.Message);
                    detail = Failure("Driver exit rejected or unconfirmed", error);
                    return false;
                }
                finally
                {
                    // On the failure path the created event is freed here, and a fault during that
                    // cleanup quarantines instead of escaping.
                    try { if (createdEvent) ((Bolt.Event)request).FreeStorage(); }
                    catch (Exception cleanupFault) { Quarantine("Scoped native driver exit cleanup failed: " + cleanupFault.Message); }
                    _busy = false;
                }
            }

            internal bool AcceptExitDispatch(GolfCartConnectSlotEvent request)
            {
                // Accepts only the first entry of the exact event object while dispatch is in
                // progress, and only for slot 0 naming the driver ghost. _exitDispatchEntered
                // refuses any second entry.
                if (!OnSelectedThread() || FailureDetail != null || !_exitRequested || !_exitDispatch
                    || _exitDispatchEntered || _exitEvent == null
                    || request?.Pointer != _exitEvent.Pointer
                    || ((Il2CppObjectBase)request).WasCollected || !request.Disconnect || request.SlotIndex != 0
                    || request.GetOccupiedEntityNetworkIdValue().PackedValue != _ghostId
                    || !SameEntity(request.OccupiedEntity, _ghost))
                    return false;
                return _exitDispatchEntered = true;
            }

            internal void Start()
            {
                // While _policyWrite is set, Before lets through every callback triggered by the
                // two writes below.
                _policyWrite = true;
                try
                {
                    _binding.Cart.SetRootTransformSynced(true);
                    _binding.Cart.SetToKinematic(false);
                    // Afterwards the body must be dynamic and the cart state's simulate transform
                    // must be the entity's own transform.
                    Require(!_reentered && !_binding.Body.isKinematic && !_binding.Cart._setToKinematic
                        && _binding.CartState.Transform.Simulate?.Pointer == _binding.Entity.transform.Pointer,
                        "Native cart physics/transform authority did not bind to the server body.");
                    // ApplyInput runs with no input yet, so the cart starts with zero goals and
                    // the hand brake on.
                    _started = true; ApplyInput();
                }
                finally { _policyWrite = false; }
            }

            /// <summary>Records the driver's newest input for GolfCartController's own read order.</summary>
            public bool TrySetInput(ControlPeer peer, uint sequence, float throttle, float steering, bool boost, bool handBrake, out string detail)
            {
                detail = "Cart input requires its exact live driver lease and increasing sequence.";
                if (!Enter()) return false;
                try
                {
                    // Sequences are compared in wrapping uint space. With _sequence 4294967295 and
                    // sequence 2 the difference is 3, so the input is accepted. Equal sequences
                    // give 0 and are rejected, and 3 after 5 gives -2 and is rejected. Both axes
                    // must be finite and within -1 to 1.
                    Require(_started && !_released && _cartMigrationYield == null && !_dismounting && !_exitRequested && FailureDetail == null
                        && _bridge == null && ReferenceEquals(peer, _peer)
                        && sequence != 0 && (!_hasInput || (int)(sequence - _sequence) > 0)
                        && float.IsFinite(throttle) && Mathf.Abs(throttle) <= 1 && float.IsFinite(steering) && Mathf.Abs(steering) <= 1, detail);
                    RequireIdentity();
                    Require(ServerWorld.TryValidatePlayerBinding(_playerBinding, out _),
                        "The authenticated player attachment no longer owns this driver lease.");
                    // The receive time lets ApplyInput treat the input as stale once it is old
                    // enough.
                    _sequence = sequence; _hasInput = true; _receivedAt = Time.realtimeSinceStartup;
                    _throttle = throttle; _steering = steering; _boost = boost; _brake = handBrake;
                    detail = "Exact driver input accepted for the native cart motor.";
                    return true;
                }
                catch (Exception error) { detail = Failure("Cart input rejected", error); return false; }
                finally { _busy = false; }
            }

            private void ApplyInput()
            {
                // Input older than 0.5 s of real time counts as absent. Received at 10.0 and
                // applied at 10.6, it is not live, so both goals become 0 and the hand brake
                // engages.
                bool live = _hasInput && Time.realtimeSinceStartup - _receivedAt <= 0.5f;
                GolfCartController cart = _binding.Cart;
                cart._accelerationFactorGoal = live ? _throttle : 0;
                cart._steeringFactorGoal = live ? _steering : 0;
                cart._boostInput = live && _boost;
                // The hand brake engages whenever input is not live, so a silent driver's cart
                // stays parked.
                cart._handBrakeInput = !live || _brake;
            }

            private void SelectBridgeInput()
            {
                if (_bridge == null) return;
                // Once an exit is requested, no further bridge input drives the cart.
                if (_exitRequested) { _hasInput = false; return; }
                Require(_bridge.IsCommittedMovementMode(_mode), "The committed cart mode changed before the native driver lifecycle ended.");
                // A sealed step must finish beside the exact input being simulated
                // before same-frame exports may inspect any later mail.
                if (_selectedInput.Input.Sequence != 0) return;
                // Cleared before the read, so a failed read leaves the cart braked.
                _hasInput = false;
                if (!_bridge.TryReadCurrentNativeInput(out PlayerClientMovement.NativeInput selected)) return;
                Require(selected.Key == _mode && selected.Input.NetworkId == _driverId,
                    "Native cart input belongs to a different driver, seat or transition.");
                _sequence = selected.Input.Sequence; _receivedAt = Time.realtimeSinceStartup;
                // The movement vector's y drives throttle and its x drives steering.
                _throttle = selected.Input.Movement.y; _steering = selected.Input.Movement.x;
                _boost = selected.CartBoost; _brake = selected.CartHandBrake; _hasInput = true;
                // Only a sequence beyond the last simulated one is selected for commit. With
                // _simulatedSequence at 7, input 7 still sets the goals but is not committed
                // again.
                if (selected.Input.Sequence > _simulatedSequence) _selectedInput = selected;
            }

            private void CompleteSeatStep()
            {
                if (_bridge == null) return;
                // With no completed step, this call only retries any state that is still pending
                // publication.
                if (!_stepCompleted || _selectedInput.Input.Sequence == 0) { PublishPendingState(); return; }
                PlayerClientMovement.NativeInput input = _selectedInput;
                RequireIdentity();
                Require(_bridge.TryCommitSimulatedNativeInput(_mode, input.Input.Sequence),
                    "The completed native cart step could not commit its selected input.");
                // The step is now committed, so its selection, completion flag and pending state
                // are cleared before a new state is built.
                _simulatedSequence = input.Input.Sequence; _selectedInput = default; _stepCompleted = false; _pendingState = default;
                // An unsettled seat commits its input but publishes no state.
                if (!input.SeatSettled) return;
                var cartTransform = _binding.Entity.transform;
                uint seq = _bridge.LastSentStateSequence;
                // Guards seq + 1 below, which would otherwise wrap to 0.
                Require(seq != uint.MaxValue, "Cart state publication sequence is exhausted.");
                // The driver pose is stored in cart-local space: position through
                // InverseTransformPoint and rotation as the inverse cart rotation times the driver
                // rotation, with zero velocity.
                var motion = new PlayerMotionState(input.Input.MigrationId, input.Input.Generation,
                    _driverId, seq + 1, input.Input.Sequence, cartTransform.InverseTransformPoint(_driverTransform.position),
                    Quaternion.Inverse(cartTransform.rotation) * _driverTransform.rotation, Vector3.zero, PlayerMotionFlags.None){
                    MovementTransitionSequence = _mode.TransitionSequence};
                _pendingState = new PlayerClientMovement.NativeState(_mode, motion);
                PublishPendingState();
            }

            private void PublishPendingState()
            {
                // An InputSequence of 0 marks that no state is pending.
                if (_pendingState.Motion.InputSequence == 0) return;
                DatagramSendResult result = _bridge.SendNativeState(_pendingState);
                // WindowFull keeps the state pending for a later retry, success clears it, and
                // every other result fails.
                Require(result == 0 || result == DatagramSendResult.WindowFull,
                    "Native cart seat publication failed: " + result);
                if (result == 0) _pendingState = default;
            }

            /// <summary>
            /// Returns whether the native cart method may run.
            /// </summary>
            internal bool Before(string method)
            {
                if (!OnSelectedThread()) { Quarantine("A server cart callback left the selected game thread."); return false; }
                // Teardown must never be suppressed or synchronously repaired.
                if (method == "OnDestroy") return true;
                // After a failure only OnDisable and OnSerialize, plus OnDestroy above, still run.
                if (FailureDetail != null) return method == "OnDisable" || method == "OnSerialize";
                // Nested calls made by this class's own policy or motor writes pass unchecked.
                if (_policyWrite || _motorWrite) return true;
                try
                {
                    // With a bridge bound, ConnectSlot and DisconnectSlot pass only during this
                    // lease's exit dispatch or a received passenger exit.
                    Require(_bridge == null || _exitDispatch
                        || (method == "DisconnectSlot" && IsApplyingReceivedPassengerExit(_binding.Cart))
                        || (method != "ConnectSlot" && method != "DisconnectSlot"),
                        "An unrouted native slot mutation crossed the ordered driver authority lease.");
                    // An empty seat 0 on a started, attached cart switches the lease into
                    // dismount.
                    if (_started && Live(_binding.Entity) && _binding.Entity.isAttached
                        && _binding.CartState.ConnectedSlots.GetValueNetworkId(0).PackedValue == 0)
                    {
                        RequireCartIdentity();
                        Require(_bridge == null || _exitRequested,
                            "The bound driver seat emptied outside its received, ordered exit proposal.");
                        PlayerMotionInput pending = _selectedInput.Input;
                        Require(pending.Sequence == 0,
                            "Driver exit crossed an unfinished native input step; retain the lease for lifecycle recovery.");
                        // Dismount zeroes input and freezes the body. Only the listed teardown and
                        // seat methods may still run, and every other callback is vetoed.
                        _dismounting = true; _hasInput = false; ApplyInput(); _binding.Body.isKinematic = true;
                        return method == "OnConnectedSlotChanged" || method == "RefreshConnectedSlots"
                            || method == "UnconstrainToGhost" || method == "UnconstrainPassenger"
                            || method == "DisconnectSlot" || method == "DisconnectDriverIkChains"
                            || method == "LastUpdate" || method == "OnDisable" || method == "OnSerialize";
                    }
                    // Once dismounting, a filled seat means a new driver arrived too early.
                    Require(!_dismounting, "A new driver arrived before the prior driver lease was released.");
                    RequireIdentity();
                    switch (method)
                    {
                        // Bracket/publish its exact deterministic seat adapter as
                        // pure simulation, then veto the local write.
                        case "UpdateExternalGhostConstraint":
                            Vector3 seat = default; Quaternion rotation = default;
                            // Computes the slot 0 seat pose at factor 1, moves the driver
                            // transform there, commits the finished step and vetoes the native
                            // write.
                            _binding.Cart.GetPlayerSeatPositionAndRotation(1f, ref seat, ref rotation, 0);
                            _driverTransform.SetPositionAndRotation(seat, rotation);
                            CompleteSeatStep();
                            return false;
                        case "OnDeactivated": return false;
                        case "UpdateAudio": Require(!_audio, "Reentrant cart audio update."); _audio = true; return true;
                        case "ManagedFixedUpdate":
                            Require(!_fixed, "Reentrant cart fixed update.");
                            // Lets at most one fixed update run per Time.fixedTime value.
                            if (_fixedTime == Time.fixedTime) return false;
                            _fixedTime = Time.fixedTime;
                            _fixed = true; ApplyInput(); return true;
                        case "ManagedLateUpdate":
                            Require(!_late, "Reentrant cart late update.");
                            // Lets at most one late update run per frameCount value.
                            if (_lateFrame == Time.frameCount) return false;
                            _lateFrame = Time.frameCount;
                            _late = true;
                            SelectBridgeInput();
                            ApplyInput();
                            // Saves the steering filter state so UpdateLocalDynamicTransforms can
                            // restore it before advancing steering exactly once.
                            _steeringBefore = _binding.Cart._steeringFactor;
                            _steeringVelocityBefore = _binding.Cart._steeringFactorVel;
                            return true;
                        case "UpdateAccelerationFactor":
                            // ManagedLateUpdate owns the only objective motor/turn
                            // simulation. Native frame-rate callbacks cannot
                            // integrate the cart a second time.
                            if (!_late) return false;
                            // RunMotor's nested call passes Before through _motorWrite, so this
                            // outer native call itself is vetoed.
                            RunMotor(true);
                            return false;
                        case "UpdateLocalDynamicTransforms":
                            // Native late work has finished. Restore the just
                            // advanced continuous filter, then keep its wheel
                            // visuals while hiding only its external driver ghost.
                            if (_late)
                            {
                                // RunMotor(false) calls UpdateSteeringFactor, so steering advances
                                // once from the saved values rather than from the native late
                                // pass.
                                _binding.Cart._steeringFactor = _steeringBefore;
                                _binding.Cart._steeringFactorVel = _steeringVelocityBefore;
                                ApplyInput();
                                RunMotor(false);
                            }
                            Require(!_visual, "Reentrant native wheel presentation.");
                            // The ghost controller is hidden for this call and restored in After.
                            _visual = true; _visualGhost = _binding.Cart._externalGolfCartGhostController;
                            _binding.Cart._externalGolfCartGhostController = null;
                            return true;
                        case "UpdatePower":
                            Require(!_power, "Reentrant cart power update.");
                            _power = true;
                            // The local flag is saved here and restored in After once UpdatePower
                            // ends.
                            _powerLocal = _binding.Cart._isLocalConnectedSlots[0];
                            _binding.Cart._isLocalConnectedSlots[0] = true;
                            return true;
                        default:
                            return true;
                    }
                }
                catch (Exception error) { Quarantine(error.Message); return false; }
            }

            private void RunMotor(bool acceleration)
            {
                GolfCartController cart = _binding.Cart;
                // Forcing slot 0 local lets the native methods compute the motor. The finally
                // block restores the previous flag and clears _motorWrite even on failure.
                bool local = cart._isLocalConnectedSlots[0];
                _motorWrite = true;
                try { cart._isLocalConnectedSlots[0] = true; if (acceleration) cart.UpdateAccelerationFactor(); else cart.UpdateSteeringFactor(); }
                finally { cart._isLocalConnectedSlots[0] = local; _motorWrite = false; }
            }

            /// <summary>
            /// Closes the brackets that Before opened, receiving whether the native method ran and
            /// any error it threw.
            /// </summary>
            internal void After(string method, bool ran, Exception error)
            {
                if (method == "UpdateAudio") _audio = false;
                if (method == "ManagedFixedUpdate" && _fixed)
                {
                    _fixed = false;
                    // A step counts as completed only after a clean fixed update with a selected
                    // input, and CompleteSeatStep then commits it.
                    if (ran && error == null && FailureDetail == null && !_dismounting)
                        _stepCompleted = _selectedInput.Input.Sequence != 0;
                }
                if (method == "ManagedLateUpdate")
                {
                    _late = false;
                    if (ran && error == null && FailureDetail == null && !_dismounting)
                    {
                        // After a clean late update the body velocity is copied into cart state,
                        // and non-finite values quarantine the lease instead.
                        try { RequireIdentity(); Vector3 velocity = _binding.Body.velocity; Require(float.IsFinite(velocity.x) && float.IsFinite(velocity.y) && float.IsFinite(velocity.z), "The server cart body produced an invalid velocity."); _binding.CartState.Velocity = velocity; }
                        catch (Exception fault) { Quarantine(fault.Message); }
                    }
                }
                if (method == "UpdatePower" && _power)
                {
                    _binding.Cart._isLocalConnectedSlots[0] = _powerLocal; _power = false;
                }
                if (method == "UpdateLocalDynamicTransforms" && _visual)
                {
                    _binding.Cart._externalGolfCartGhostController = _visualGhost;
                    _visualGhost = null;
                    _visual = false;
                }
                // Any native exception from a method that ran quarantines the lease.
                if (ran && error != null) Quarantine("Native cart " + method + " failed: " + error.Message);
                // OnDestroy ends the lease and removes it from the hook registry.
                if (method == "OnDestroy" && ran)
                {
                    _released = true;
                    CartDriverAuthorityHooks.Remove(this);
                }
            }

            internal void Quarantine(string detail)
            {
                // Only the first failure detail is kept.
                FailureDetail ??= detail;
                if (!OnSelectedThread() || !Live(_binding.Body) || !Live(_binding.Cart)) return;
                // During a migration yield the lease registers itself only when no writer holds
                // the cart and no other authority is registered for it.
                if (_cartMigrationYield != null && !CartWriterHooks.IsHeld(_binding.Cart)
                    && CartDriverAuthorityHooks.ForMigration(_binding.Cart) == null)
                    CartDriverAuthorityHooks.Add(this);
                // Freezes the body and parks the cart with zero goals and the hand brake on.
                _binding.Body.isKinematic = true;
                _binding.Cart._accelerationFactorGoal = 0;
                _binding.Cart._steeringFactorGoal = 0;
                _binding.Cart._boostInput = false;
                _binding.Cart._handBrakeInput = true;
            }

            internal void ObserveExit(Transform target, Il2CppSystem.Collections.IEnumerator routine)
            {
                try
                {
                    // Records the exit coroutine once, and only while dismounting, for the
                    // driver's own transform.
                    Require(OnSelectedThread() && _dismounting && !_exitObserved && Live(target)
                        && target.Pointer == _driverTransform.Pointer, "Unexpected or duplicate driver exit continuation.");
                    // Only the specific coroutine type is accepted, and only when it points at
                    // this cart and at the same target transform.
                    var exact = routine?.TryCast<GolfCartController._DelayedFixPlayerProxyRotation_d__270>();
                    Require(exact != null && exact.__4__this?.Pointer == _binding.Cart.Pointer
                        && exact.targetTransform?.Pointer == target.Pointer,
                        "Native driver exit did not retain its exact cart and player transform.");
                    _exitRoutine = exact; _exitObserved = true;
                }
                catch (Exception error) { Quarantine(error.Message); }
            }

            internal bool BeforeExit(GolfCartController._DelayedFixPlayerProxyRotation_d__270 routine)
            {
                try
                {
                    RequireCartIdentity();
                    // Each coroutine step runs only if it is the recorded routine, the seat is
                    // still empty and the driver transform is unchanged.
                    Require(OnSelectedThread() && FailureDetail == null && _dismounting && !_released
                        && _exitObserved && !_exitComplete && routine.Pointer == _exitRoutine.Pointer
                        && _binding.CartState.ConnectedSlots.GetValueNetworkId(0).PackedValue == 0
                        && Live(_driverTransform) && routine.targetTransform?.Pointer == _driverTransform.Pointer,
                        "Native driver exit continuation lost its exact empty seat or retained player.");
                    return true;
                }
                catch (Exception error) { Quarantine(error.Message); return false; }
            }

            internal void AfterExit(bool ran, bool more, Exception error)
            {
                if (error != null) { Quarantine("Native driver exit continuation failed: " + error.Message); return; }
                // A step that ran and reports no further work marks the exit continuation
                // complete.
                if (ran && !more) _exitComplete = true;
            }
        }
    }
}
