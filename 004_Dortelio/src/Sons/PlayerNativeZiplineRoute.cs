/*
 * Runs the server side of a migrated player's zipline ride: it admits a ground-to-zipline movement
 * proposal, adopts a hook motor, streams hook states and receipts while riding, then admits the
 * return to ground and streams exit poses. TryCreate hooks Pump to the per-frame update and
 * Dispose to the bridge's retirement, and every Pump first checks that the bridge, carrier and
 * inventory captured at construction are still the owner's current ones. Proposals peeked from the
 * bridge drive the flow in order: AdmitEntry, a riding phase, AdmitExit, then exit streaming until
 * the bridge clears the exit transition, after which all ride state resets for a new entry. Any
 * failure goes through Stop, which records Detail and disposes.
 */
using System;
using System.Diagnostics;
using RedLoader;
using UnityEngine;
using Sons.Gameplay.ZipLines;

namespace Dortelio.Sons
{
    public sealed class PlayerNativeZiplineRoute : IDisposable
    {
        private readonly PlayerMigrationAdapter _owner;
        private readonly PlayerBridge _bridge;
        private readonly PlayerGroundMovement _ground;
        private readonly PlayerCarrier _carrier;
        private readonly PlayerInventoryAuthority _inventory;
        /// <summary>
        /// Captured at construction; Pump and Dispose return without work on any other thread, and
        /// Current fails there.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;

        private PlayerFlightZipline _motor;
        private ZiplineHook _hook;
        /// <summary>
        /// Default means no entry yet; once set it is the exact proposal later repeats must equal
        /// and the mode key OwnsRide and exit matching compare against.
        /// </summary>
        private PlayerModeTransitionProposal _entry;
        /// <summary>
        /// A RequestSequence of 0 serves as "no exit proposal latched yet" in Pump and AdmitExit.
        /// </summary>
        private PlayerModeTransitionProposal _exitProposal;
        private PlayerZiplineRecord? _entryRecord;
        private PlayerZiplineRecord? _exitRecord;
        private PlayerFlightZiplineExit? _exit;
        private PlayerFlightZipline.ExitContinuation _exitContinuation;
        /// <summary>
        /// A ride state built but not yet accepted by the send window; Motion.Sequence 0 marks it
        /// empty.
        /// </summary>
        private PlayerClientMovement.NativeState _pendingState;
        /// <summary>
        /// Stopwatch timestamp before which PublishRecord skips sending; approvals reset it to 0 so
        /// their first receipt goes out at once.
        /// </summary>
        private long _nextRecord;
        private uint _exitMotionSequence;
        /// <summary>
        /// NaN never equals a fixed time, so the first exit pose after a reset always passes the
        /// once-per-fixed-step check.
        /// </summary>
        private double _lastExitFixedTime = double.NaN;
        private bool _groundResumed, _entryAttempted, _entryApproved, _exitApproved, _disposed;

        public bool IsDisposed { get { return _disposed; } }
        public string Detail { get; private set; }
        public PlayerFlightZipline Motor { get { return _motor; } }
        public ZiplineHook RetainedHook { get { return _hook; } }
        public PlayerFlightZiplineExit? CompletedExit { get { return _exit; } }

        private PlayerNativeZiplineRoute(PlayerMigrationAdapter owner, PlayerGroundMovement ground)
        {
            _owner = owner; _bridge = owner.Bridge; _ground = ground;
            _carrier = owner.Carrier; _inventory = owner.ServerInventory;
        }

        /// <summary>
        /// Only the destination side of a migration with a server bridge in active gameplay,
        /// carrier, server inventory and an active, unyielded ground motor qualifies, and never
        /// from inside a physics step; on any failure route stays null and detail explains.
        /// </summary>
        public static bool TryCreate(PlayerMigrationAdapter owner,
            PlayerGroundMovement ground, out PlayerNativeZiplineRoute route, out string detail)
        {
            route = null;
            detail = "Zipline routing requires this destination adapter's active bridge, restored actor, inventory and ground motor.";
            if (owner == null || owner.Role != BoltMigrationRole.Destination
                || owner.Bridge == null || !owner.Bridge.IsServer
                || !owner.Bridge.IsGameplayActive || owner.Carrier == null
                || owner.ServerInventory == null || ground == null
                || !ground.IsActive || ground.IsYieldedToNativeMode || Time.inFixedTimeStep)
                return false;
            PlayerNativeZiplineRoute result = new PlayerNativeZiplineRoute(owner, ground);
            // Checks the full liveness rules before any subscription, so a failed create leaves
            // nothing registered.
            if (!result.Current()) return false;
            try
            {
                owner.Bridge.Retired += result.Dispose;
                GlobalEvents.OnUpdate.Subscribe(result.Pump);
                route = result;
                detail = "Zipline proposals now have exact-actor rope admission, existing motor ownership and retained source receipts.";
                return true;
            }
            catch (Exception exception)
            {
                // Dispose unsubscribes both handlers, so a throw after the first subscription
                // leaves neither attached.
                result.Dispose();
                detail = "Zipline route binding failed (" + exception.GetType().Name + ").";
                return false;
            }
        }

        /// <summary>
        /// The reference checks make the route stop as soon as the owner swaps its bridge, carrier
        /// or inventory, and the bridge's current target must be the very carrier entity by native
        /// pointer.
        /// </summary>
        private bool Current()
        {
            BoltEntity target;
            return !_disposed && Environment.CurrentManagedThreadId == _thread
                && !Time.inFixedTimeStep && object.ReferenceEquals(_owner.Bridge, _bridge)
                && object.ReferenceEquals(_owner.Carrier, _carrier)
                && object.ReferenceEquals(_owner.ServerInventory, _inventory)
                && !_owner.IsCancelled && !_owner.IsUnconfirmed
                && _bridge.IsGameplayActive && _ground.IsActive
                && !_inventory.IsDisposed && !_inventory.IsFaulted
                && _carrier.IsCurrentForMotor && _bridge.TryReadCurrentTarget(out target)
                && Same(target, _carrier.Entity);
        }

        /// <summary>
        /// Handed to the motor as its ownership test; the ground motor must be yielded to the
        /// ride's mode, and until entry approval the bridge may still be committed to the expected
        /// ground mode, which covers the gap between TryEnter and approval.
        /// </summary>
        private bool OwnsRide()
        {
            return Current() && _ground.YieldedNativeMode == _entry.Requested
                && (_bridge.IsCommittedMovementMode(_entry.Requested)
                    || (!_entryApproved && _bridge.IsCommittedMovementMode(_entry.Expected)));
        }

        private void Pump()
        {
            if (_disposed || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep) return;
            try
            {
                if (!Current()) { Stop("Zipline route lost its retained actor or authority owners."); return; }
                // Exit phase: ground is restored first, then the exit receipt and poses repeat
                // while the bridge still holds the exit proposal pending.
                if (_exitApproved)
                {
                    if (!ResumeExit()) return;
                    if (_exitContinuation.Failure != null) { Stop(_exitContinuation.Failure); return; }
                    if (_bridge.IsZiplineTransitionPending(_exitProposal))
                    {
                        PublishRecord(_exitRecord);
                        PublishExitMotion();
                        return;
                    }
                    // The continuation keeps applying exit force to the body; reset waits until
                    // that force ends.
                    if (_exitContinuation.ForceActive) return;
                    _exitContinuation.Dispose();
                    _exitContinuation = null;
                    // Clears every ride field so the next ground-to-zipline proposal starts a
                    // fresh entry; the resumed ground motor is left running.
                    _motor = null; _hook = null; _exitProposal = default(PlayerModeTransitionProposal);
                    _entry = default(PlayerModeTransitionProposal);
                    _exitRecord = default(PlayerZiplineRecord?); _entryRecord = default(PlayerZiplineRecord?);
                    _exit = default(PlayerFlightZiplineExit?);
                    _entryAttempted = _entryApproved = _exitApproved = false;
                    _groundResumed = false; _exitMotionSequence = 0;
                    _lastExitFixedTime = double.NaN;
                    Detail = "Original source exit acknowledged; continuous server ground motion was retained.";
                    return;
                }
                PlayerModeTransitionProposal proposal;
                // Ground-to-zipline proposals go to entry; zipline-to-ground proposals matching
                // the current ride's mode go to exit only while a motor exists; anything else is
                // ignored here.
                if (_bridge.TryPeekMovementTransitionProposal(out proposal))
                {
                    if (proposal.Expected.Mode == PlayerClientMovement.NativeMode.Ground
                        && PlayerClientMovement.IsZiplineMode(proposal.Requested.Mode))
                        AdmitEntry(proposal);
                    else if (_motor != null && proposal.Expected == _entry.Requested
                        && proposal.Requested.Mode == PlayerClientMovement.NativeMode.Ground)
                        AdmitExit(proposal);
                }
                // Past this point only an approved, unexited ride is pumped.
                if (_disposed || !_entryApproved || _exitApproved || _exit.HasValue) return;
                if (_motor == null || _motor.IsDisposed) { Stop("The retained zipline motor stopped before ordered exit."); return; }
                // While the entry transition is still pending and no exit is latched, the entry
                // receipt repeats at the throttled rate.
                if (_bridge.HasPendingMovementTransition && _exitProposal.RequestSequence == 0)
                    PublishRecord(_entryRecord);
                // When the motor reports it must leave the rope, a copy of the entry receipt
                // retagged Terminal with RequestSequence 0 is sent each pump, subject to the same
                // throttle.
                if (_motor.ExitRequired && _entryRecord.HasValue)
                {
                    PlayerZiplineRecord terminal = _entryRecord.Value;
                    terminal = terminal with { Kind = PlayerZiplineRecordKind.Terminal,
                        RequestSequence = 0 };
                    PublishRecord(terminal);
                }
                PublishMotion();
            }
            catch (Exception exception)
            {
                Stop("Zipline route failed (" + exception.GetType().Name + "); retained bodies held.");
            }
        }

        /// <summary>
        /// Can run on several pumps for one proposal: the first run creates the motor, and later
        /// runs, which must see the identical proposal, finish capture and approval that earlier
        /// returned early.
        /// </summary>
        private void AdmitEntry(PlayerModeTransitionProposal proposal)
        {
            string detail;
            if (_entryAttempted)
            {
                if (proposal != _entry) { Stop("A different zipline request overtook the retained entry."); return; }
            }
            else
            {
                // Waits silently while a motor already exists or the bridge has not yet committed
                // the expected ground mode.
                if (_motor != null || !_bridge.IsCommittedMovementMode(proposal.Expected)) return;
                PlayerZiplineRecord record;
                if (!_bridge.TryReadZiplineEntryRequest(proposal, out record))
                {
                    Detail = "Awaiting the exact source action's retained native hanging height.";
                    return;
                }
                // Exact float comparison; any difference from the migration's approved profile
                // rejects the proposal.
                if (record.ConnectedHeightOffset != _carrier.Profile.ZiplineConnectedHeightOffset)
                {
                    Detail = "Zipline hanging height differs from this migration's independently approved movement profile.";
                    _bridge.TryRejectMovementTransition(proposal, out detail);
                    return;
                }
                ZipLineController controller; ZipLineAnchor destination;
                if (!TryAdmitRope(proposal.Requested, out controller, out destination, out detail))
                {
                    Detail = detail;
                    _bridge.TryRejectMovementTransition(proposal, out detail);
                    return;
                }
                // If the ground motor refuses to yield, nothing is marked attempted, so the next
                // pump retries the whole admission.
                if (!_ground.TryYieldToNativeMode(proposal.Expected, proposal.Requested, out detail)) { Detail = detail; return; }
                // Marked attempted before TryEnter so a later pump takes the retry branch; a
                // failed TryEnter stops the route instead.
                _entry = proposal; _entryAttempted = true;
                if (!PlayerFlightZipline.TryEnter(_bridge, controller, proposal.Requested.AnchorNetworkId,
                    destination, proposal.Requested.TransitionSequence,
                    _carrier.Profile.ZiplineConnectedHeightOffset, OwnsRide,
                    out _motor, out _hook, out detail)) { Stop(detail); return; }
            }
            // Built once from the motor's snapshot and the proposal's request sequence; its
            // hanging height is then overwritten with the action's own value read again from the
            // bridge.
            if (!_entryRecord.HasValue)
            {
                PlayerFlightZiplineSnapshot snapshot;
                if (!_motor.TryCapture(out snapshot, out detail)) { Detail = detail; return; }
                _entryRecord = new PlayerZiplineRecord(PlayerZiplineRecordKind.Entry,
                    snapshot.Identity, proposal.RequestSequence, 0u, snapshot.HookPosition,
                    snapshot.HookRotation, snapshot.Velocity, snapshot.RiderLocalPosition,
                    snapshot.RiderLocalRotation, snapshot.ReachedDestination);
                PlayerZiplineRecord action;
                if (!_bridge.TryReadZiplineEntryRequest(proposal, out action))
                { Stop("The retained zipline action profile disappeared after hook creation."); return; }
                PlayerZiplineRecord entry = _entryRecord.Value;
                entry = entry with { ConnectedHeightOffset = action.ConnectedHeightOffset };
                _entryRecord = entry;
            }
            PlayerModeTransitionApproval approval;
            // A refused approval keeps the built receipt and motor; the same proposal is approved
            // on a later pump.
            if (!_bridge.TryApproveMovementTransition(proposal, out approval, out detail))
            { Detail = detail; return; }
            _entryApproved = true; _nextRecord = 0;
            PublishRecord(_entryRecord);
            Detail = "Exact rope endpoint admitted; existing server hook motor adopted and source entry retained.";
        }

        /// <summary>
        /// Every check must pass; any failure returns false with the generic detail, and AdmitEntry
        /// rejects the proposal.
        /// </summary>
        private bool TryAdmitRope(PlayerClientMovement.NativeModeKey key, out ZipLineController controller,
            out ZipLineAnchor destination, out string detail)
        {
            controller = null; destination = null;
            detail = "The exact server rope, reachable trigger, clear native attachment and admitted rope gun are required.";
            PlayerAuthorityActionState actions; PlayerInventoryItem[] items; bool rope; string actionDetail;
            // Seat index must be -1; a null MutationEnforcement counts as pending custody and a
            // null Equipment also fails, since its null PendingCount is not 0.
            if (key.SeatIndex != -1 || !PlayerClientMovement.IsZiplineMode(key.Mode)
                || !_inventory.HasAcceptedBaseline || (_inventory.MutationEnforcement?.HasPendingCustody ?? true)
                || _inventory.Equipment?.PendingCount != 0
                || !PlayerAuthorityDynamics.TryReadCarrierActions(_carrier, out actions, out actionDetail)
                || !actions.CanUseInventory || !_inventory.TryReadItems(out items))
                return false;
            rope = false;
            // Consumed or empty stacks are skipped; item 630 held in slot 3 rejects outright,
            // while any stack of item 522 sets the rope flag.
            foreach (PlayerInventoryItem item in items)
            {
                if (item.Consumed || item.Quantity <= 0) continue;
                if (item.HeldSlot == 3 && item.ItemId == 630) return false;
                if (item.ItemId == 522) rope = true;
            }
            if (!rope || _carrier.Entity.GetState<IPlayerState>().HeadIsUnderwater) return false;
            // The anchor entity must be owned locally with no source connection, and its packed id
            // must equal the requested id exactly.
            BoltEntity entity = BoltNetwork.FindEntity(new Bolt.NetworkId(key.AnchorNetworkId));
            if (!Alive(entity) || !entity.isAttached || !entity.isOwner
                || (object)entity.source != null || entity.networkId.PackedValue != key.AnchorNetworkId)
                return false;
            controller = entity.GetComponent<ZipLineController>();
            // Bounds intersection is a cheap first test; the trigger must be enabled, active and
            // in the carrier's scene, with a live connection point and raycast buffer.
            if (!DirectRope(controller) || !Same(controller.entity, entity)
                || controller.gameObject.scene.handle != _carrier.Entity.gameObject.scene.handle
                || !Alive(controller._ropeTrigger) || !controller._ropeTrigger.enabled
                || !controller._ropeTrigger.bounds.Intersects(_carrier.PrimaryCollider.bounds)
                || !controller._ropeTrigger.gameObject.activeInHierarchy
                || !Alive(controller._connectionPoint) || controller._raycastHits == null
                || controller._raycastHits.Length == 0) return false;
            Collider capsule = _carrier.PrimaryCollider;
            Collider trigger = controller._ropeTrigger;
            Vector3 penetrationDirection; float ignoredPenetration;
            // ComputePenetration returns true only for a real overlap of the two collider shapes,
            // stricter than the box test above.
            if (!Physics.ComputePenetration(capsule, capsule.transform.position, capsule.transform.rotation,
                trigger, trigger.transform.position, trigger.transform.rotation,
                out penetrationDirection, out ignoredPenetration))
                return false;
            // ZiplineToAnchorA selects anchor A; any other zipline mode selects anchor B.
            destination = key.Mode == PlayerClientMovement.NativeMode.ZiplineToAnchorA
                ? controller._anchorA : controller._anchorB;
            if (!Alive(destination)) return false;
            Vector3 connectionPosition; Quaternion connectionRotation;
            // The requested anchor must match the one the controller itself picks from the rider's
            // connection frame and facing.
            if (!PlayerFlightZipline.TryGetConnectionFrame(controller, _carrier.Entity.transform,
                out connectionPosition, out connectionRotation)
                || !Same(controller.GetDestinationAnchor(
                    connectionPosition, connectionRotation * Vector3.forward), destination))
                return false;
            // Needs a finite, positive clearance that the controller confirms from the connection
            // point.
            return Finite(connectionPosition) && float.IsFinite(controller._playerGroundClearance)
                && controller._playerGroundClearance > 0f && controller.CanClearGround(
                    connectionPosition, controller._playerGroundClearance,
                    controller._raycastHits, controller._collideMask);
        }

        private void AdmitExit(PlayerModeTransitionProposal proposal)
        {
            // Ignored before entry approval, or while some pending transition does not start from
            // the ride's mode.
            if (!_entryApproved || (_bridge.HasPendingMovementTransition && proposal.Expected != _entry.Requested)) return;
            // The first exit proposal is latched; a different one arriving later stops the route.
            if (_exitProposal.RequestSequence != 0 && _exitProposal != proposal)
            { Stop("A different exit overtook the retained native detach request."); return; }
            _exitProposal = proposal;
            // The last ride state must be queued before detaching, so that state precedes the
            // exit; a full window retries on a later pump.
            if (!FlushMotion()) return;
            string detail;
            // Detach happens once; retries after a refused approval reuse the stored exit.
            if (!_exit.HasValue)
            {
                PlayerFlightZiplineSnapshot snapshot;
                if (!_motor.TryCapture(out snapshot, out detail)) { Detail = detail; return; }
                PlayerFlightZiplineExit completed;
                if (!_motor.TryDetach(_motor.Identity, proposal.Requested.TransitionSequence,
                    out completed, out detail)) { Detail = detail; return; }
                // Heading is flattened to horizontal, e.g. forward (0.6, -0.8, 0) becomes (0.6, 0,
                // 0) and normalizes to (1, 0, 0); a straight-down facing falls under 1e-6 and
                // stops the route.
                Vector3 heading = completed.Rotation * Vector3.forward;
                heading.y = 0f;
                if (!Finite(heading) || heading.sqrMagnitude < 1e-6f)
                { Stop("Zipline exit has no upright ground heading."); return; }
                completed = completed with { Rotation = Quaternion.LookRotation(heading.normalized, Vector3.up) };
                _exit = completed;
                // Exit receipts carry the detach pose and velocity; rider-local fields are zero
                // and identity.
                _exitRecord = new PlayerZiplineRecord(PlayerZiplineRecordKind.Exit,
                    completed.Identity, proposal.RequestSequence, completed.ExitSequence,
                    completed.Position, completed.Rotation, completed.Velocity, Vector3.zero,
                    Quaternion.identity, completed.ReachedDestination);
            }
            if (_exitProposal != proposal) { Stop("A different exit overtook the completed native detach."); return; }
            PlayerModeTransitionApproval approval;
            if (!_bridge.TryApproveMovementTransition(proposal, out approval, out detail))
            { Detail = detail; return; }
            // Receipts restart without delay for the exit.
            _exitApproved = true; _nextRecord = 0;
            if (!ResumeExit()) return;
            PublishRecord(_exitRecord);
            PublishExitMotion();
        }

        /// <summary>
        /// Idempotent once ground is resumed; if the ground motor refuses, it returns false and the
        /// pose is set again on the next pump's retry.
        /// </summary>
        private bool ResumeExit()
        {
            if (_groundResumed) return true;
            PlayerFlightZiplineExit exit = _exit.Value;
            _carrier.Entity.transform.SetPositionAndRotation(exit.Position, exit.Rotation);
            string detail;
            if (!_ground.TryResumeGroundMode(_exitProposal.Requested, exit.Velocity,
                Vector3.zero, false, false, out detail)) { Detail = detail; return false; }
            _groundResumed = true;
            // Starts the continuation only after ground succeeds; a failed start stops the route,
            // and Dispose then sets the body kinematic.
            if (!PlayerFlightZipline.ExitContinuation.TryStart(_bridge, _carrier.Body, exit,
                out _exitContinuation, out detail))
            { Stop(detail); return false; }
            Detail = "Native detach committed; the existing ground motor advances while source cleanup is delivered.";
            return true;
        }

        /// <summary>
        /// Sends at most one pose per fixed time value; a full window leaves sequence and time
        /// untouched so the same step retries next pump.
        /// </summary>
        private void PublishExitMotion()
        {
            if (!_groundResumed || _lastExitFixedTime == Time.fixedTimeAsDouble
                || !_exitRecord.HasValue) return;
            // Guards the +1 below against wrapping to 0.
            if (_exitMotionSequence == uint.MaxValue)
            { Stop("Zipline exit pose ordinal exhausted."); return; }
            Rigidbody body = _carrier.Body;
            PlayerZiplineRecord motion = _exitRecord.Value;
            motion = motion with { Kind = PlayerZiplineRecordKind.ExitMotion,
            MotionSequence = _exitMotionSequence + 1,
            Position = body.position,
            Rotation = Canonical(body.rotation),
            Velocity = body.velocity,
            ExitElapsed = _exitContinuation.Elapsed,
            ExitMultiplier = _exitContinuation.Multiplier,
            ExitForce = _exitContinuation.Force,
            ExitForceActive = _exitContinuation.ForceActive };
            DatagramSendResult result = _bridge.SendZiplineRecord(motion);
            if (result == DatagramSendResult.WindowFull) return;
            if (result != DatagramSendResult.Queued)
            { Stop("Zipline exit pose publication failed: " + result); return; }
            _exitMotionSequence = motion.MotionSequence;
            _lastExitFixedTime = Time.fixedTimeAsDouble;
        }

        /// <summary>
        /// Publishes only when the peeked input is for this ride, reading it consumes that same
        /// input, the hook snapshot still belongs to the entry's identity and the bridge commits
        /// the input's sequence.
        /// </summary>
        private void PublishMotion()
        {
            PlayerClientMovement.NativeInput input;
            PlayerFlightZiplineSnapshot snapshot;
            if (!FlushMotion() || _bridge.HasPendingMovementTransition
                || !_bridge.TryPeekCurrentNativeInput(out input) || input.Key != _entry.Requested
                || !_motor.TryCapture(out snapshot, out string detail)
                || snapshot.Identity != _entryRecord.Value.Identity
                || !_bridge.TryReadCurrentNativeInput(out PlayerClientMovement.NativeInput current)
                || current != input || !_bridge.TryCommitSimulatedNativeInput(current.Key, current.Input.Sequence))
                return;
            // Guards LastSentStateSequence + 1 against wrapping to 0, which would read as an empty
            // pending state.
            if (_bridge.LastSentStateSequence == uint.MaxValue)
            { Stop("Zipline state ordinal exhausted."); return; }
            _pendingState = new PlayerClientMovement.NativeState(current.Key,
                new PlayerMotionState(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId,
                    _bridge.LastSentStateSequence + 1, current.Input.Sequence,
                    snapshot.HookPosition, Canonical(snapshot.HookRotation), snapshot.Velocity,
                    PlayerMotionFlags.None) { MovementTransitionSequence = current.Key.TransitionSequence });
            // A full window leaves the state pending; the next PublishMotion or AdmitExit flushes
            // it first.
            FlushMotion();
        }

        /// <summary>
        /// Returns true when nothing is pending or the state was queued, false when the window is
        /// full or the send failed.
        /// </summary>
        private bool FlushMotion()
        {
            if (_pendingState.Motion.Sequence == 0) return true;
            DatagramSendResult result = _bridge.SendNativeState(_pendingState);
            if (result == DatagramSendResult.WindowFull) return false;
            if (result != DatagramSendResult.Queued) { Stop("Zipline state publication failed: " + result); return false; }
            _pendingState = default(PlayerClientMovement.NativeState);
            return true;
        }

        private void PublishRecord(PlayerZiplineRecord? record)
        {
            // Throttled to one receipt per quarter second: Stopwatch.Frequency / 4 ticks, e.g.
            // 2,500,000 ticks at a 10,000,000 Hz frequency; a full window does not advance the
            // timer.
            if (!record.HasValue || Stopwatch.GetTimestamp() < _nextRecord) return;
            DatagramSendResult result = _bridge.SendZiplineRecord(record.Value);
            if (result == DatagramSendResult.WindowFull) return;
            if (result != DatagramSendResult.Queued)
            { Stop("Zipline receipt publication failed: " + result); return; }
            _nextRecord = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 4;
        }

        /// <summary>
        /// Accepts only a single active rope with both anchors live, no daisy chaining and no
        /// connection to another zipline at either anchor.
        /// </summary>
        internal static bool DirectRope(ZipLineController controller)
        {
            return Alive(controller) && controller.gameObject.activeInHierarchy
                && Alive(controller.entity) && controller.entity.isAttached
                && Alive(controller._anchorA) && Alive(controller._anchorB)
                && !controller._shouldDaisiyChainZipline && !controller._connectingToAnotherZipline
                && !Alive(controller._ziplineConnectionForAnchorA)
                && !Alive(controller._ziplineConnectionForAnchorB);
        }

        private void Stop(string reason)
        {
            Detail = reason;
            Dispose();
        }

        /// <summary>
        /// Idempotent and ignored off the construction thread; unsubscribes first so no Pump runs
        /// after teardown, and exceptions while freezing the resumed body are discarded.
        /// </summary>
        public void Dispose()
        {
            if (_disposed || Environment.CurrentManagedThreadId != _thread) return;
            _disposed = true;
            GlobalEvents.OnUpdate.Unsubscribe(Pump);
            _bridge.Retired -= Dispose;
            if (_exitContinuation != null) _exitContinuation.Dispose();
            if (_motor != null) _motor.Dispose();
            if (_groundResumed)
            {
                try
                {
                    if (_carrier.IsCurrentForMotor && Alive(_carrier.Body))
                        _carrier.Body.isKinematic = true;
                }
                catch (Exception)
                {
                }
            }
        }

        private static bool Finite(Vector3 v)
        { return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z); }

        /// <summary>
        /// q and -q are the same rotation; this flips sign so the first nonzero of w, x, y, z is
        /// positive, e.g. (x -0.5, y 0, z 0, w 0) becomes (0.5, 0, 0, 0).
        /// </summary>
        private static Quaternion Canonical(Quaternion q)
        {
            return q.w < 0f || (q.w == 0f && (q.x < 0f || (q.x == 0f && (q.y < 0f || (q.y == 0f && q.z < 0f))))) ? new Quaternion(-q.x, -q.y, -q.z, -q.w) : q;
        }

        /// <summary>
        /// Requires a managed reference, an uncollected wrapper, a nonzero native pointer and a
        /// passing Unity null check.
        /// </summary>
        private static bool Alive(UnityEngine.Object value)
        { return (object)value != null && !value.WasCollected && value.Pointer != IntPtr.Zero && value != null; }
        /// <summary>
        /// Identity is decided by native pointer, so two wrappers of one object count as the same.
        /// </summary>
        private static bool Same(UnityEngine.Object a, UnityEngine.Object b)
        { return Alive(a) && Alive(b) && a.Pointer == b.Pointer; }
    }
}
