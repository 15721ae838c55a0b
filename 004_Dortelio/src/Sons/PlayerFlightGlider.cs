/*
 * Runs a hang-glider movement mode for a networked player, with a server motor and a client
 * wrapper. On the server, a PlayerFlightGlider motor owns a detached guide rigidbody and the
 * kinematic rider: Update integrates bridge input, each fixed step adds glide forces, the next
 * Update moves the rider onto the guide and publishes a motion state, and LateUpdate applies
 * rotation and damping. Entry, restore and adoption create the motor, and the exit paths latch the
 * exit, freeze both bodies and record the result. On the client, SourceAction drives the game's
 * own glider action once per received approval and then binds client movement. Both kinds are kept
 * in static pointer-keyed dictionaries and leave them when the bridge raises Retired.
 */
using System;
using System.Collections.Generic;
using Bolt;
using PathologicalGames;
using RedLoader;
using UnityEngine;
using Sons.Gameplay;
using TheForest.Utils;
using Dortelio.Loader;

namespace Dortelio.Sons;

/// <summary>Guide rigidbody, authenticated input, original entry/exit calls.</summary>
public sealed class PlayerFlightGlider : IDisposable
{
    /// <summary>
    /// Client wrappers keyed by the native action pointer; TryBindSourceAction hands back an
    /// existing matching entry instead of adding a second one.
    /// </summary>
    private static readonly Dictionary<IntPtr, SourceAction> SourceActions = new Dictionary<IntPtr, SourceAction>();
    /// <summary>
    /// Client-side wrapper around the game's glider action. It captures instance IDs at
    /// construction so that later calls refuse work when the action, entity or glider transform has
    /// been replaced.
    /// </summary>
    public sealed class SourceAction
    {
        private readonly PlayerBridge _bridge;
        private readonly global::Sons.Gameplay.PlayerHangGliderAction _action;
        private readonly BoltEntity _entity;
        private readonly int _actionId;
        private readonly int _entityId;
        private readonly UnityEngine.Transform _item;
        private readonly int _itemId;
        /// <summary>
        /// Thread that constructed the wrapper; TryApplyApproval and Current refuse calls made from
        /// any other thread.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        /// <summary>
        /// Guide rigidbody remembered after native entry, or at construction when the action is
        /// already gliding; the id is 0 when the body was not alive at that point.
        /// </summary>
        private UnityEngine.Rigidbody _guideBody;
        private int _guideBodyId;
        /// <summary>
        /// Makes BeginGliding one-shot: once set, TryEnter will not call it again for this wrapper.
        /// </summary>
        private bool _entryAttempted;
        /// <summary>
        /// Sticky failure flag, set by any exception or by a native step that did not complete;
        /// Current and TryApplyApproval refuse all later work once it is set.
        /// </summary>
        private bool _failed;
        private bool _drop;
        /// <summary>
        /// Zero means no exit has been dispatched. Once it is set together with _drop, a repeated
        /// TryApplyExit must pass the same sequence and drop flag.
        /// </summary>
        private uint _exitSequence;
        /// <summary>
        /// Last approval committed through the bridge. _movementBound records that client movement
        /// was bound for it, so repeated calls return true without binding again.
        /// </summary>
        private PlayerModeTransitionApproval? _committedApproval;
        private bool _movementBound;

        public PlayerClientMovement.NativeModeKey Key { get; }

        /// <summary>Applies one received decision to original speed/effects idempotently.</summary>
        public bool TryApplyApproval(PlayerClientMovement movement, bool approvedDrop, out string detail)
        {
            // Refuses calls from another thread, after a failure, with no movement, or from inside
            // a fixed step; detail keeps this text on every early false.
            detail = "Source glide needs its exact received approval and retained movement projection."; if (Environment.CurrentManagedThreadId != _thread || _failed || movement == null || Time.inFixedTimeStep) return false;
            try {
                // A pending approval is classified as entry (Ground to this key) or exit (this key
                // to Ground); any other transition does not belong to this action.
                if (_bridge.TryPeekMovementTransitionApproval(out var approval)) {
                    var proposal = approval.Proposal;
                    bool enters = proposal.Expected.Mode == PlayerClientMovement.NativeMode.Ground && proposal.Requested == Key;
                    bool exits = proposal.Expected == Key && proposal.Requested.Mode == PlayerClientMovement.NativeMode.Ground;
                    if (!enters && !exits) return false;
                    // A rejection is committed without touching the native action, and the commit
                    // result is returned.
                    if (approval.Decision == PlayerModeTransitionDecision.Rejected) return _bridge.TryCommitMovementTransition(approval, out detail);
                    if (approval.Decision != PlayerModeTransitionDecision.Approved) return false;
                    // Native entry or exit effects run before the bridge commit, so a failed
                    // native step returns false and leaves the approval uncommitted.
                    if (!(enters ? TryEnter(out detail) : TryApplyExit(Key, proposal.Requested.TransitionSequence, approvedDrop, out detail))) return false;
                    if (!_bridge.TryCommitMovementTransition(approval, out detail)) return false;
                    // Clearing _movementBound makes the binding step below run for the newly
                    // committed approval.
                    _committedApproval = approval; _movementBound = false;
                }
                // With no pending approval, work continues only while the last committed
                // approval's requested mode is still the bridge's committed mode.
                if (_committedApproval is not { } activeCommit || !_bridge.IsCommittedMovementMode(activeCommit.Proposal.Requested)) return false;
                if (_movementBound) { detail = "Native glide effects and movement binding already completed."; return true; }
                // An entry binds glider movement to this action; an exit resumes ground movement
                // at the exit's transition sequence.
                bool ok = activeCommit.Proposal.Requested == Key ? movement.TryBeginHangGlider(Key, _action, out detail) : movement.TryResumeGround(activeCommit.Proposal.Requested.TransitionSequence, out detail);
                _movementBound = ok;
                // Once ground movement has resumed, the wrapper unregisters itself, so a later
                // bind of the same action builds a fresh wrapper.
                if (ok && activeCommit.Proposal.Requested.Mode == PlayerClientMovement.NativeMode.Ground) Retire();
                return ok;
            } catch (Exception ex) { _failed = true; detail = $"Source glide decision failed ({ex.GetType().Name})."; return false; }
        }

        /// <summary>
        /// Captures identities up front. If the action is already gliding, its guide is remembered
        /// here so TryEnter can accept that glide without calling BeginGliding.
        /// </summary>
        internal SourceAction(PlayerBridge bridge, PlayerClientMovement.NativeModeKey key, global::Sons.Gameplay.PlayerHangGliderAction action, BoltEntity entity)
        {
            _bridge = bridge; Key = key; _action = action; _entity = entity; _actionId = action.GetInstanceID(); _entityId = entity.GetInstanceID();
            _item = action._hangGliderTransform; _itemId = _item.GetInstanceID(); if (action._isGliding) RememberGuide();
        }

        public bool TryEnter(out string detail)
        {
            detail = "Source glider entry requires its original admitted action.";
            try {
                // Requires a live binding, no dispatched exit, and the same glider transform, by
                // pointer and instance ID, that was seen at construction.
                if (!Current() || _exitSequence != 0 || !Alive(_item) || _item.GetInstanceID() != _itemId || !Same(_action._hangGliderTransform, _item)) return false;
                // An existing glide on the remembered guide is accepted as it stands, with no
                // second BeginGliding and so no second uplift.
                if (_action._isGliding && MatchesGuide()) { detail = "Existing source glide retained without uplift replay."; return true; }
                // Refuses after an earlier attempt, or when the action glides on a guide other
                // than the remembered one.
                if (_entryAttempted || _action._isGliding) return false;
                // The flag is set before BeginGliding, so even a throwing call leaves entry spent.
                // The guide is captured right after so that MatchesGuide has a reference.
                _entryAttempted = true; _action.BeginGliding(); RememberGuide();
                // Post-check: the binding must still hold and the action must be gliding on that
                // guide; otherwise the wrapper is permanently failed.
                if (!Current() || !_action._isGliding || !MatchesGuide()) { _failed = true; detail = "Native source entry did not complete; do not replay it."; return false; }
                detail = "Native source entry completed with original camera, controls and guide.";
                return true;
            } catch (Exception ex) { _failed = true; detail = $"Source glider entry failed ({ex.GetType().Name})."; return false; }
        }

        /// <summary>
        /// Reads the native heading, momentum, pitch and tilt together with the guide body and
        /// entity poses into a snapshot, without writing to any of them.
        /// </summary>
        public bool TryCapture(out PlayerFlightGliderSnapshot snapshot, out string detail)
        {
            snapshot = default; detail = "Source glide capture requires the exact retained native guide at a settled frame boundary.";
            try {
                if (!Current() || Time.inFixedTimeStep || !_action._isGliding || !MatchesGuide()) return false;
                var dynamics = new PlayerFlightGliderState(_action._heading, _action._forwardMomentum, _action._pitch, _action._tilt);
                // Any non-finite component returns false without marking the wrapper failed, so
                // capture can be retried later.
                if (!Finite(dynamics) || !Finite(_guideBody.position) || !Finite(_guideBody.rotation) || !Finite(_guideBody.velocity) || !Finite(_guideBody.angularVelocity) || !Finite(_entity.transform.position) || !Finite(_entity.transform.rotation)) return false;
                snapshot = new PlayerFlightGliderSnapshot(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, Key, dynamics, _guideBody.position, _guideBody.rotation, _guideBody.velocity, _guideBody.angularVelocity, _entity.transform.position, _entity.transform.rotation, _action._hasHitObstacle, _action._hasHitObstacle);
                detail = "Original source glide captured for aggregate validation without mutating it."; return true;
            } catch (Exception ex) { _failed = true; detail = $"Source glide capture failed ({ex.GetType().Name})."; return false; }
        }

        /// <summary>
        /// Dispatches the native exit at most once per wrapper; repeated calls only report whether
        /// the native glide has stopped.
        /// </summary>
        public bool TryApplyExit(PlayerClientMovement.NativeModeKey key, uint exitSequence, bool drop, out string detail)
        {
            detail = "Source glide exit requires the exact ordered action and native inventory routing.";
            try {
                // The exit must be for this key and must be later than its entry; for example,
                // with transition sequence 5, exit sequence 6 or higher is accepted.
                if (key != Key || exitSequence <= Key.TransitionSequence || !Current()) return false;
                // After dispatch, a call with the same sequence and drop flag returns true once
                // the action no longer glides; a call with different values is refused.
                if (_exitSequence != 0) {
                    if (_exitSequence != exitSequence || _drop != drop) return false;
                    detail = "Source glide exit was already dispatched; native custody settlement remains separate.";
                    return !_action._isGliding;
                }
                if (!_action._isGliding || !MatchesGuide() || !Alive(_item) || _item.GetInstanceID() != _itemId || !Same(_action._hangGliderTransform, _item)) return false;
                // Recorded before the native call, so any later call sees the exit as already
                // dispatched and does not trigger it again.
                _exitSequence = exitSequence; _drop = drop;
                // A drop goes through the action's obstacle-hit path; a plain exit goes through
                // StopGliding.
                if (drop) _action.TriggerHitObstacle(); else _action.StopGliding();
                if (_action._isGliding) { _failed = true; detail = "Native source exit did not complete; do not replay its inventory effects."; return false; }
                detail = "Original source glider exit effects dispatched once; inventory settlement remains aggregate-owned.";
                return true;
            } catch (Exception ex) { _failed = true; detail = $"Source glider exit failed ({ex.GetType().Name})."; return false; }
        }

        /// <summary>
        /// Full client binding: not failed, same thread, not the server, key authorized, the bridge
        /// target is the captured entity by pointer and ID and is the local player, and the action
        /// is unchanged and sits under that entity.
        /// </summary>
        private bool Current() => !_failed && Environment.CurrentManagedThreadId == _thread && !_bridge.IsServer && SourceKeyAuthorized(_bridge, Key) && _bridge.TryReadCurrentTarget(out var entity) && Same(entity, _entity) && entity.GetInstanceID() == _entityId && Same(LocalPlayer.Transform, entity.transform) && Alive(_action) && _action.GetInstanceID() == _actionId && _action.transform.IsChildOf(entity.transform);
        /// <summary>
        /// Lets TryBindSourceAction reuse a registration. The bridge is compared by reference and
        /// Unity objects by native pointer and instance ID.
        /// </summary>
        internal bool Matches(PlayerBridge bridge, PlayerClientMovement.NativeModeKey key, global::Sons.Gameplay.PlayerHangGliderAction action, BoltEntity entity) => ReferenceEquals(bridge, _bridge) && key == Key && Same(action, _action) && Same(entity, _entity) && action.GetInstanceID() == _actionId && entity.GetInstanceID() == _entityId;
        /// <summary>
        /// Detaches from Retired, then removes the dictionary entry only if it is still this
        /// wrapper, so a newer wrapper under the same pointer is kept.
        /// </summary>
        internal void Retire() { _bridge.Retired -= Retire; if (SourceActions.TryGetValue(_action.Pointer, out var current) && ReferenceEquals(current, this)) SourceActions.Remove(_action.Pointer); }
        private void RememberGuide() { _guideBody = _action._rigidbody; _guideBodyId = Alive(_guideBody) ? _guideBody.GetInstanceID() : 0; }
        /// <summary>
        /// The action must still use the remembered rigidbody, its guide transform must be that
        /// body's transform, and the body must not be kinematic.
        /// </summary>
        private bool MatchesGuide() => Alive(_guideBody) && _guideBody.GetInstanceID() == _guideBodyId && Same(_action._rigidbody, _guideBody) && Same(_action._guideTransform, _guideBody.transform) && !_guideBody.isKinematic;
    }

    /// <summary>
    /// Guards BindDispatch and UnbindDispatch so the three global handlers are subscribed at most
    /// once and are unsubscribed only after being subscribed.
    /// </summary>
    private bool _dispatchBound;
    /// <summary>
    /// Server admission of a Ground to HangGlider proposal. It validates inputs, checks an optional
    /// adoption snapshot against the live bodies, yields ground, creates and registers the motor,
    /// approves the transition, binds frame dispatch, and applies uplift only for a fresh entry.
    /// </summary>
    public static bool TryApproveEntry(
        PlayerBridge bridge,
        PlayerGroundMovement ground,
        PlayerModeTransitionProposal proposal,
        Rigidbody guideBody,
        HangGliderSettings settings,
        PlayerFlightGliderSnapshot? approvedActiveState,
        Func<bool> hasExclusiveAuthority,
        out PlayerFlightGlider? motor,
        out string detail)
    {
        motor = null;
        detail = "Glider admission requires the exact proposal, prepared guide and validated actor custody.";
        PlayerFlightGlider? candidate = null;
        try {
            bool activeAdoption = approvedActiveState.HasValue;
            // A fresh entry starts from default (zero) dynamics; an adoption starts from the
            // captured dynamics.
            var state = approvedActiveState?.Dynamics ?? default;

            // The proposal must equal the bridge's pending one while ground is still committed.
            // The guide must be alive, top-level, non-kinematic and separate from the rider, no
            // motor may already exist for the entity, and InitialUplift is checked only when
            // uplift will be applied.
            if (!GameBuild.IsRecognized || bridge?.IsServer != true || ground == null || hasExclusiveAuthority == null || Time.inFixedTimeStep
                || proposal.Expected.Mode != PlayerClientMovement.NativeMode.Ground
                || proposal.Requested.Mode != PlayerClientMovement.NativeMode.HangGlider
                || !bridge.TryPeekMovementTransitionProposal(out var pendingProposal)
                || pendingProposal != proposal
                || !bridge.IsCommittedMovementMode(proposal.Expected)
                || !bridge.TryReadCurrentTarget(out var entity)
                || !Alive(guideBody)
                || !Valid(settings) || !Finite(state) || Mathf.Abs(state.Pitch) > settings.MinMaxPitch || Mathf.Abs(state.Tilt) > settings.MinMaxTilt
                || (!activeAdoption && !Nonnegative(settings.InitialUplift))
                || Active.ContainsKey(entity.Pointer) || Same(guideBody.gameObject, entity.gameObject) || guideBody.transform.parent != null || guideBody.isKinematic)
                return false;
            // An adoption snapshot must match this plan, generation, network id and key. The live
            // guide and rider must match it within a squared distance of 1e-6 (0.001 units) and
            // 0.01 degrees, and a drop without an exit is refused.
            if (approvedActiveState is { } approved && (approved.MigrationId != bridge.Plan.Id || approved.Generation != bridge.Plan.Generation || approved.NetworkId != bridge.NetworkId
                || approved.Key != proposal.Requested || !Finite(approved.GuidePosition) || !Finite(approved.GuideRotation) || !Finite(approved.Velocity) || !Finite(approved.AngularVelocity)
                || !Finite(approved.RiderPosition) || !Finite(approved.RiderRotation) || (approved.DropRequired && !approved.ExitRequired)
                || (guideBody.position - approved.GuidePosition).sqrMagnitude > 1e-6f || Quaternion.Angle(guideBody.rotation, approved.GuideRotation) > .01f
                || (guideBody.velocity - approved.Velocity).sqrMagnitude > 1e-6f || (guideBody.angularVelocity - approved.AngularVelocity).sqrMagnitude > 1e-6f
                || (entity.transform.position - approved.RiderPosition).sqrMagnitude > 1e-6f || Quaternion.Angle(entity.transform.rotation, approved.RiderRotation) > .01f))
                return false;
            // Ground gives up the rider first; from here on, failure paths leave ground yielded.
            if (!ground.TryYieldToNativeMode(proposal.Expected, proposal.Requested, out detail)) return false;
            var rider = entity.GetComponent<Rigidbody>();
            if (!Alive(rider) || !rider.isKinematic) { detail = "Ground handoff did not retain its exact held rider."; return false; }
            // Drop and exit flags carry over from the snapshot, so an exit pending before adoption
            // stays pending.
            candidate = new PlayerFlightGlider(bridge, proposal.Requested, entity, guideBody, rider, guideBody.transform, settings, state, hasExclusiveAuthority) { _dropRequired = approvedActiveState?.DropRequired == true, ExitRequired = approvedActiveState?.ExitRequired == true };
            // Current(false) skips the committed-mode check, because the glider mode is still only
            // proposed at this point.
            if (!candidate.Current(false)) return candidate.Stop("Prepared glider writer did not retain exclusive authority; ground remains yielded.", out detail);
            // Registered before approval so that Dispose, reached through the bridge's Retired
            // event or the failure path below, removes this exact entry.
            Active.Add(entity.Pointer, candidate);
            bridge.Retired += candidate.Dispose;
            // A failed approval disposes the motor, which freezes both bodies through Stop.
            if (!bridge.TryApproveMovementTransition(proposal, out var approval, out detail)) { candidate.Dispose(); detail = $"Glider writer held after approval failed; resolve the retained handoff before retrying. {detail}"; return false; }
            // The approval has already been made here, so a dispatch binding failure stops the
            // motor after the transition was approved.
            if (!candidate.BindDispatch(out detail)) return false;
            if (!activeAdoption) {
                // VelocityChange adds InitialUplift straight to velocity regardless of mass. With
                // forward (0,0,1), the direction is (0,0.707,0.707). _awaitingPhysics then blocks
                // input until a physics step has moved the body.
                guideBody.AddForce((guideBody.transform.forward + Vector3.up).normalized * settings.InitialUplift, ForceMode.VelocityChange);
                candidate._awaitingPhysics = true;
            }
            motor = candidate;
            detail = "Exact glider proposal approved and server Update/physics/LateUpdate dispatch connected.";
            return true;
        } catch (Exception ex) { candidate?.Stop($"Glider admission failed ({ex.GetType().Name}).", out _); detail = $"Glider admission failed ({ex.GetType().Name}); retain the native/ground hold."; return false; }
    }

    /// <summary>Approves a proposal and removes the held guide only after all motor, drop and native-exit state is complete.</summary>
    public bool TryApproveExit(PlayerModeTransitionProposal proposal, out PlayerFlightGliderExit exit, out string detail)
    {
        // Server approval of an exit back to ground; the proposal must be the exact pending one
        // and start from this key.
        exit = default; detail = "Glider exit requires the exact pending reliable proposal and admitted drop reservation.";
        if (Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep || proposal.Expected != Key || proposal.Requested.Mode != PlayerClientMovement.NativeMode.Ground
            || !_bridge.TryPeekMovementTransitionProposal(out var pending) || pending != proposal) return false;
        // When no exit has been recorded yet, this latches a non-drop exit and settles pending
        // physics first; a drop latched earlier is kept because TryRequestExit only adds to it.
        if (_exit == null && (!TryRequestExit(Key, false, out detail) || !TryCompletePhysicsStep(out detail))) return false;
        // TryCompleteExit returns its cached result for the same sequence, so a retry after a
        // failed bridge approval reuses the recorded exit.
        if (!TryCompleteExit(Key, proposal.Requested.TransitionSequence, out exit, out detail) || !_bridge.TryApproveMovementTransition(proposal, out _, out detail)) return false;
        return true;
    }

    /// <summary>
    /// The flag is set before subscribing, so a throwing subscription still leads Stop's
    /// UnbindDispatch to remove the handlers.
    /// </summary>
    private bool BindDispatch(out string detail)
    {
        detail = "Glider frame dispatch is already bound.";
        if (_dispatchBound) return true;
        try {
            _dispatchBound = true;
            // From here on, global Update, FixedUpdate and LateUpdate drive the motor until Retire
            // unbinds them.
            GlobalEvents.OnUpdate.Subscribe(DispatchUpdate);
            GlobalEvents.OnFixedUpdate.Subscribe(DispatchFixed);
            GlobalEvents.OnLateUpdate.Subscribe(DispatchLate);
            return true;
        } catch (Exception ex) { return Stop($"Glider dispatch binding failed ({ex.GetType().Name}).", out detail); }
    }

    private void UnbindDispatch()
    {
        if (!_dispatchBound) return;
        _dispatchBound = false;
        GlobalEvents.OnUpdate.Unsubscribe(DispatchUpdate);
        GlobalEvents.OnFixedUpdate.Unsubscribe(DispatchFixed);
        GlobalEvents.OnLateUpdate.Unsubscribe(DispatchLate);
    }

    /// <summary>
    /// Frame handlers discard detail; failures show up in StopReason and IsDisposed.
    /// </summary>
    private void DispatchUpdate() => TryUpdateFromBridge(out _);
    private void DispatchFixed() => TryFixedUpdate(out _);
    private void DispatchLate() => TryLateUpdate(out _);

    /// <summary>Uses the exact committed native key; pending/failed states neither read nor replenish authority.</summary>
    public bool TryUpdateFromBridge(out string detail)
    {
        detail = "Glider Update requires its exact committed movement identity.";
        // Refuses when input was already integrated this frame or LateUpdate already ran this
        // frame.
        if (_disposed || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep || _inputFrame == Time.frameCount || _lateFrame == Time.frameCount) return false;
        try {
            // The result is ignored; only its side effects (rider placement, input commit,
            // publication) matter, and _awaitingPhysics below stops input while a step is pending.
            TryCompletePhysicsStep(out detail);
            if (_disposed || _awaitingPhysics || ExitRequired) return false;
            var move = Vector2.zero;
            // With no held publication, input is taken through TryReadCurrentNativeInput. While a
            // publication waits for transport credit, input is only peeked and no sequence is
            // selected for commit.
            bool committed = _publication.Motion.Sequence == 0;
            if (committed ? _bridge.TryReadCurrentNativeInput(out var input) : _bridge.TryPeekCurrentNativeInput(out input)) {
                if (input.Key != Key) return Stop("Glider input belongs to a different mode.", out detail);
                move = input.Input.Movement;
                // A sequence is selected only when newer than the last commit. For example, with
                // last commit 7, input 7 gives 0 and the step coasts without an ACK, while input 9
                // is committed after the next physics step.
                _inputSequence = committed && input.Input.Sequence > _lastCommittedInput ? (uint)input.Input.Sequence : 0;
            } else _inputSequence = 0;
            return TryUpdateInput(move, out detail);
        } catch (Exception ex) { return Stop($"Glider bridge input failed ({ex.GetType().Name}).", out detail); }
    }
    /// <summary>Follows the current body and publishes only one settled, sender-owned physics result.</summary>
    public bool TryCompletePhysicsStep(out string detail)
    {
        // Runs in an ordinary frame after the fixed step; it places the rider on the moved guide,
        // commits the selected input and builds the next publication.
        detail = "Glider post-physics completion requires the ordinary frame phase.";
        if (_disposed || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep) return false;
        try {
            if (!Current()) return Stop("Glider post-physics binding changed.", out detail);
            // With no step pending, the only work left is retrying a held publication.
            if (!_awaitingPhysics) {
                if (_publication.Motion.Sequence != 0) return TrySendPublication(out detail);
                detail = "No glider physics result is pending.";
                return true;
            }
            // A NaN fixed time means no fixed step has run since uplift, so the uplift has not
            // been simulated yet.
            if (double.IsNaN(_fixedTime)) { detail = "Glider entry impulse is waiting for its first physics step."; return false; }
            Vector3 position = _body.position, velocity = _body.velocity; Quaternion rotation = _body.rotation;
            if (!Finite(position) || !Finite(velocity) || !Finite(rotation)) return Stop("Glider physics returned a non-finite pose.", out detail);
            // Places the rider at the guide-relative pose captured at construction, so the rider
            // follows both the guide's movement and its rotation.
            _root.SetPositionAndRotation(position + rotation * _guideOffset, rotation * _guideRotation);
            // The body pose has now passed through physics, which also settles any rotation set by
            // the last LateUpdate.
            _awaitingPhysics = false; _rotationPending = false;
            if (_inputSequence == 0) {
                if (_publication.Motion.Sequence != 0) return TrySendPublication(out detail);
                detail = "Glider coast step completed without an input ACK.";
                return true;
            }
            // The input sequence is committed only after physics has simulated it.
            if (!_bridge.TryCommitSimulatedNativeInput(Key, _inputSequence)) return Stop("Glider physics input could not be committed.", out detail);
            _lastCommittedInput = _inputSequence; _inputSequence = 0;
            // Sequence 0 means "no publication", so a wrap past uint.MaxValue would be ambiguous;
            // the motor stops instead.
            if (_bridge.LastSentStateSequence == uint.MaxValue) return Stop("Glider publication sequence exhausted.", out detail);
            // The state carries the next send sequence, the committed input as ACK, the settled
            // guide pose, and the entry transition sequence.
            var motion = new PlayerMotionState(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, _bridge.LastSentStateSequence + 1,
                _lastCommittedInput, position, rotation, velocity, PlayerMotionFlags.None) { MovementTransitionSequence = Key.TransitionSequence };
            _publication = new PlayerClientMovement.NativeState(Key, motion);
            return TrySendPublication(out detail);
        } catch (Exception ex) { return Stop($"Glider physics completion failed ({ex.GetType().Name}).", out detail); }
    }
    /// <summary>
    /// Sends the held publication; on success the held copy is cleared.
    /// </summary>
    private bool TrySendPublication(out string detail)
    {
        var result = _bridge.SendNativeState(_publication);
        // WindowFull keeps _publication for retry on a later Update. Any other result that is not
        // Queued ends the motor.
        if (result == DatagramSendResult.WindowFull) { detail = "Glider physics publication is waiting for transport credit."; return false; }
        if (result != DatagramSendResult.Queued) return Stop($"Glider physics publication failed ({result}).", out detail);
        // Resetting to default brings Motion.Sequence back to 0, which the other methods read as
        // nothing pending.
        _publication = default; detail = "Exact glider physics input committed and guide state queued."; return true;
    }

    /// <summary>Captures the live native guide/drop aggregate only between fixed steps.</summary>
    public bool TryCapture(out PlayerFlightGliderSnapshot snapshot, out string detail)
    {
        snapshot = default; detail = "Finish glider physics/publication before capturing its active state.";
        if (_disposed || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep || _awaitingPhysics || _inputSequence != 0
            || _publication.Motion.Sequence != 0 || _rotationPending || _lateFrame == Time.frameCount) return false;
        try {
            if (!Current()) return Stop("Glider capture binding changed.", out detail);
            // Records the motor's dynamics, the guide pose and velocities, the rider root pose and
            // the drop and exit flags, the same fields that TryRestore checks.
            snapshot = new PlayerFlightGliderSnapshot(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, Key, _state, _body.position, _body.rotation,
                _body.velocity, _body.angularVelocity, _root.position, _root.rotation, _dropRequired, ExitRequired);
            detail = "Active glider guide, rider, dynamics and pending exit preserved."; return true;
        } catch (Exception ex) { return Stop($"Glider capture failed ({ex.GetType().Name}).", out detail); }
    }

    /// <summary>Adopts one already-held bounded transaction without replaying the native entry.</summary>
    public static bool TryRestore(PlayerBridge bridge, Rigidbody guideBody, HangGliderSettings settings, PlayerFlightGliderSnapshot snapshot, Func<bool> hasExclusiveAuthority,
        out PlayerFlightGlider? motor, out string detail)
    {
        motor = null; detail = "An approved exact-identity active glider capture and prepared bodies are required.";
        // Identity and finiteness are checked before any Unity object is touched; a drop without
        // an exit is refused, as in admission.
        if (bridge == null || snapshot.MigrationId != bridge.Plan.Id || snapshot.Generation != bridge.Plan.Generation
            || snapshot.NetworkId != bridge.NetworkId || !Finite(snapshot.GuidePosition) || !Finite(snapshot.GuideRotation)
            || !Finite(snapshot.RiderPosition) || !Finite(snapshot.RiderRotation) || !Finite(snapshot.Velocity) || !Finite(snapshot.AngularVelocity)
            || (snapshot.DropRequired && !snapshot.ExitRequired)) return false;
        try {
            // The live guide and rider must match the snapshot within a squared distance of 1e-6
            // and 0.01 degrees.
            if (!bridge.TryReadCurrentTarget(out var entity) || !Alive(guideBody) || (guideBody.position - snapshot.GuidePosition).sqrMagnitude > 1e-6f
                || Quaternion.Angle(guideBody.rotation, snapshot.GuideRotation) > .01f || (entity.transform.position - snapshot.RiderPosition).sqrMagnitude > 1e-6f
                || Quaternion.Angle(entity.transform.rotation, snapshot.RiderRotation) > .01f || (guideBody.velocity - snapshot.Velocity).sqrMagnitude > 1e-6f || (guideBody.angularVelocity - snapshot.AngularVelocity).sqrMagnitude > 1e-6f) return false;
            if (!TryAdopt(bridge, snapshot.Key, guideBody, guideBody.transform, settings, snapshot.Dynamics, hasExclusiveAuthority, out motor, out detail)) return false;
            // Flags are restored after adoption, so a pending exit or drop continues on the new
            // motor.
            motor!._dropRequired = snapshot.DropRequired; motor.ExitRequired = snapshot.ExitRequired;
            return true;
        } catch (Exception ex) { detail = $"Glider restore failed ({ex.GetType().Name})."; return false; }
    }

    /// <summary>Adopts an admitted glide and applies its single native entry uplift.</summary>
    public static bool TryEnter(PlayerBridge bridge, PlayerClientMovement.NativeModeKey key, Rigidbody guideBody, HangGliderSettings settings, Func<bool> hasExclusiveAuthority,
        out PlayerFlightGlider? motor, out string detail)
    {
        motor = null; detail = "Glider entry requires finite native uplift and an admitted guide.";
        try {
            if (!Alive(settings) || !Nonnegative(settings.InitialUplift) || !Alive(guideBody)) return false;
            if (!TryAdopt(bridge, key, guideBody, guideBody.transform, settings, default, hasExclusiveAuthority, out motor, out detail)) return false;
            // Same uplift as admission: InitialUplift along the normalized forward-plus-up
            // direction.
            guideBody.AddForce((guideBody.transform.forward + Vector3.up).normalized * settings.InitialUplift, ForceMode.VelocityChange);
            motor!._awaitingPhysics = true;
            detail = "Admitted glider entered with one native uplift; client entry effects remain source-owned."; return true;
        } catch (Exception ex) { motor?.Stop($"Glider entry failed ({ex.GetType().Name}).", out _); detail = $"Glider entry failed ({ex.GetType().Name})."; return false; }
    }

    /// <summary>Latches an exit (and optional drop) for the exact active key.</summary>
    public bool TryRequestExit(PlayerClientMovement.NativeModeKey key, bool drop, out string detail)
    {
        detail = "Glider exit requires its exact active key.";
        if (_disposed || Environment.CurrentManagedThreadId != _thread || key != Key) return false;
        try {
            if (!Current()) return Stop("Glider exit binding changed.", out detail);
            ExitRequired = true; _dropRequired |= drop;
            detail = "Glider exit latched; finish physics and reserve any item drop before approving source effects."; return true;
        } catch (Exception ex) { return Stop($"Glider exit request failed ({ex.GetType().Name}).", out detail); }
    }

    /// <summary>Holds the guide and rider once physics and publication are settled, recording the ordered exit.</summary>
    public bool TryCompleteExit(PlayerClientMovement.NativeModeKey key, uint exitSequence, out PlayerFlightGliderExit exit, out string detail)
    {
        exit = default; detail = "Glider exit requires settled physics/publication and ordered drop admission.";
        // The exit sequence must be later than the entry's; for example, entry 5 accepts exit 6 or
        // higher.
        if (Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep || key != Key || exitSequence <= Key.TransitionSequence) return false;
        // Checked before _disposed, so a repeat call with the same sequence still returns the
        // cached exit after Retire.
        if (_exit is { } completed && completed.ExitSequence == exitSequence) { exit = completed; detail = "Glider exit already completed."; return true; }
        // Requires a latched exit and no pending step, rotation, selected input or held
        // publication.
        if (_disposed || !ExitRequired || _awaitingPhysics || _rotationPending || _inputSequence != 0 || _publication.Motion.Sequence != 0) return false;
        try {
            if (!Current()) return Stop("Glider exit completion binding changed.", out detail);
            // Unity's normalized gives a zero vector for a near-zero velocity, so a stationary
            // glider records a zero exit direction.
            var direction = _body.velocity.normalized;
            _root.SetPositionAndRotation(_body.position + _body.rotation * _guideOffset, _body.rotation * _guideRotation);
            // Both bodies are made kinematic before Retire, so the bodies stay held after the
            // motor unregisters.
            _body.isKinematic = true; _riderBody.isKinematic = true;
            exit = new PlayerFlightGliderExit(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, Key, exitSequence, _root.position, _root.rotation, direction, _dropRequired);
            _exit = exit; Retire();
            detail = "Glider guide held and exit velocity retained; ground motor exclusively owns rider release."; return true;
        } catch (Exception ex) { return Stop($"Glider exit completion failed ({ex.GetType().Name}).", out detail); }
    }

    /// <summary>Binds the client's original glider action once per action instance.</summary>
    public static bool TryBindSourceAction(PlayerBridge bridge, PlayerClientMovement.NativeModeKey key, global::Sons.Gameplay.PlayerHangGliderAction action, out SourceAction? source, out string detail)
    {
        source = null; detail = "Glider effects require the original source action and committed key.";
        if (bridge == null || bridge.IsServer || key.Mode != PlayerClientMovement.NativeMode.HangGlider) return false;
        try {
            // The key must be authorized, the target must be the local player, and the action must
            // be enabled, under that entity, and have a live glider transform.
            if (!SourceKeyAuthorized(bridge, key) || !bridge.TryReadCurrentTarget(out var entity) || !Alive(action) || !action.enabled || !Same(LocalPlayer.Transform, entity.transform)
                || !action.transform.IsChildOf(entity.transform) || !Alive(action._hangGliderTransform)) return false;
            if (SourceActions.TryGetValue(action.Pointer, out var existing)) {
                if (!existing.Matches(bridge, key, action, entity)) return false;
                source = existing; detail = "Existing source action completion retained; effects will not be replayed."; return true;
            }
            source = new SourceAction(bridge, key, action, entity);
            SourceActions.Add(action.Pointer, source);
            // The wrapper unregisters itself when the bridge retires.
            bridge.Retired += source.Retire;
            detail = "Original source glider action retained without replaying entry or resetting controls."; return true;
        } catch (Exception ex) { detail = $"Glider source binding failed ({ex.GetType().Name})."; return false; }
    }

    /// <summary>
    /// Authorizes a key that is committed, or one whose approved entry from the committed ground
    /// mode is still pending, so the client can bind before the commit.
    /// </summary>
    private static bool SourceKeyAuthorized(PlayerBridge bridge, PlayerClientMovement.NativeModeKey key)
    {
        if (bridge.IsCommittedMovementMode(key)) return true;
        return bridge.TryPeekMovementTransitionApproval(out var approval) && approval.Decision == PlayerModeTransitionDecision.Approved
            && approval.Proposal.Expected.Mode == PlayerClientMovement.NativeMode.Ground && approval.Proposal.Requested == key && bridge.IsCommittedMovementMode(approval.Proposal.Expected);
    }

    /// <summary>Idempotently binds an already admitted glide, including dynamics ownership, without replaying entry effects.</summary>
    public static bool TryAdopt(PlayerBridge bridge, PlayerClientMovement.NativeModeKey key, Rigidbody body, Transform guide, HangGliderSettings settings,
        PlayerFlightGliderState state, Func<bool> hasExclusiveAuthority, out PlayerFlightGlider? motor, out string detail)
    {
        motor = null; detail = "An admitted glide, actor-bound driver/guide and exclusive server movement authority are required.";
        // The key must be a glider key with a nonzero transition sequence, a nonzero anchor
        // network id and seat index -1.
        if (!GameBuild.IsRecognized || bridge?.IsServer != true || hasExclusiveAuthority == null || !Finite(state) ||
            key.Mode != PlayerClientMovement.NativeMode.HangGlider || key.TransitionSequence == 0 || key.AnchorNetworkId == 0 || key.SeatIndex != -1) return false;
        try {
            // The guide must be the body's own top-level transform and must not be the rider's
            // object; the mode must be committed and no motor may already exist for the entity.
            if (!bridge.TryReadCurrentTarget(out var entity) || Time.inFixedTimeStep || !Alive(entity) || !Alive(body) || !Alive(guide) || !Alive(settings)
                || Active.ContainsKey(entity.Pointer) || !bridge.IsCommittedMovementMode(key) || !Same(body.transform, guide) || Same(body.gameObject, entity.gameObject) || guide.parent != null
                || !Valid(settings) || Mathf.Abs(state.Pitch) > settings.MinMaxPitch || Mathf.Abs(state.Tilt) > settings.MinMaxTilt) return false;
            var rider = entity.GetComponent<Rigidbody>(); if (!Alive(rider) || !rider.isKinematic) return false;
            var candidate = new PlayerFlightGlider(bridge, key, entity, body, rider, guide, settings, state, hasExclusiveAuthority);
            // Current() here requires the committed mode, unlike admission.
            if (!candidate.Current()) return false; Active.Add(entity.Pointer, candidate); bridge.Retired += candidate.Dispose;
            if (!candidate.BindDispatch(out detail)) return false;
            motor = candidate; detail = "Existing glide dynamics adopted without local-player actions, audio or entry impulse."; return true;
        } catch (Exception ex) { detail = $"Glider adoption failed ({ex.GetType().Name})."; return false; }
    }
    /// <summary>Consumes one bounded bridge input during the ordinary Update phase.</summary>
    private bool TryUpdateInput(Vector2 move, out string detail)
    {
        detail = "Glider input requires the current Update phase.";
        if (_disposed || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep || _inputFrame == Time.frameCount
            || _lateFrame == Time.frameCount || ExitRequired) return false;
        try {
            if (!Current()) return Stop("Glider actor or exclusive writer binding changed.", out detail);
            if (_awaitingPhysics) return false;
            float dt = Time.deltaTime;
            // Axes outside [-1,1], or a non-positive frame time, return false without stopping the
            // motor.
            if (!Delta(dt) || !float.IsFinite(move.x) || !float.IsFinite(move.y) || Mathf.Abs(move.x) > 1 || Mathf.Abs(move.y) > 1) return false;
            // Horizontal input drives both heading and tilt. Heading is not clamped; pitch and
            // tilt are. For example, pitch 10, move.y 1, dt 0.02 and PitchInputRate 100 give 12,
            // which MinMaxPitch 11 clamps to 11.
            var candidate = new PlayerFlightGliderState(
                _state.Heading + move.x * dt * _settings.HeadingInputRate,
                _state.ForwardMomentum,
                Mathf.Clamp(_state.Pitch + move.y * dt * _settings.PitchInputRate, -_settings.MinMaxPitch, _settings.MinMaxPitch),
                Mathf.Clamp(_state.Tilt + move.x * dt * _settings.TiltInputRate, -_settings.MinMaxTilt, _settings.MinMaxTilt));
            if (!Finite(candidate)) return Stop("Glider input produced non-finite state.", out detail);
            // Marking the frame allows LateUpdate to run this frame and blocks a second
            // integration.
            _state = candidate; _inputFrame = Time.frameCount;
            detail = "Authenticated glide input integrated."; return true;
        } catch (Exception ex) { return Stop($"Glider input failed ({ex.GetType().Name}).", out detail); }
    }

    /// <summary>Applies exactly one source force step, deferring rotation until LateUpdate.</summary>
    public bool TryFixedUpdate(out string detail)
    {
        detail = "Glider forces require a new native fixed step."; if (_disposed || Environment.CurrentManagedThreadId != _thread || !Time.inFixedTimeStep) return false;
        try {
            if (!Current()) return Stop("Glider actor or exclusive writer binding changed.", out detail);
            double step = Time.fixedTimeAsDouble; float dt = Time.deltaTime;
            // A repeated timestamp is skipped without error.
            if (!double.IsFinite(step) || !Delta(dt) || step == _fixedTime) return false;
            if (!double.IsNaN(_fixedTime) && step < _fixedTime) return Stop("Glider fixed-step time moved backwards.", out detail);
            // An exit pending with no selected input adds no force, but still marks a step so the
            // rider follows the coasting guide.
            if (ExitRequired && _inputSequence == 0) { _fixedTime = step; _awaitingPhysics = true; detail = "Glider exit is pending; retain coasting physics without accepting more control."; return true; }
            // The selected input must still be peekable for this key at the same or a newer
            // sequence, or the motor stops.
            if (_inputSequence != 0 && (!_bridge.TryPeekCurrentNativeInput(out var peeked) || peeked.Key != Key || peeked.Input.Sequence < _inputSequence)) return Stop("Glider selected input expired before simulation completed.", out detail);
            Vector3 forward = _guide.forward;
            // The curve is sampled at pitch normalized to [-1,1] by MinMaxPitch.
            float factor = _settings.ShapedPitchFactorCurve.Evaluate(_state.Pitch / _settings.MinMaxPitch);
            // A positive factor adds momentum and a negative one adds downward force. For example,
            // dt 0.02, BaseDownPitchForce 50 and factor 0.5 add 0.5 to momentum.
            float momentum = _state.ForwardMomentum + (factor > 0 ? dt * _settings.BaseDownPitchForce * factor : 0f);
            float downForce = dt * _settings.ConstantDownForce + (factor < 0 ? dt * _settings.UpPitchDownForce * -factor : 0f);
            // The ConstantForwardForce term uses flattened forward, which is not normalized and
            // not scaled by dt.
            Vector3 force = forward * momentum + Vector3.down * downForce + new Vector3(forward.x, 0f, forward.z) * _settings.ConstantForwardForce;
            if (!float.IsFinite(factor) || !float.IsFinite(momentum) || !Finite(force)) return Stop("Glider settings produced non-finite forces.", out detail);
            // Acceleration ignores mass. The momentum is kept in the state and builds across steps
            // until LateUpdate fades it.
            _fixedTime = step; _body.AddForce(force, ForceMode.Acceleration); _awaitingPhysics = true;
            _state = new PlayerFlightGliderState(_state.Heading, momentum, _state.Pitch, _state.Tilt);
            // Casts down from the guide up to HeightFromGroundDisconnect against obstacle layers,
            // ignoring triggers; any hit latches an exit with a drop.
            if (Physics.Raycast(_guide.position, Vector3.down, out RaycastHit hit, _settings.HeightFromGroundDisconnect, _settings.ObstacleLayers, QueryTriggerInteraction.Ignore) && Alive(hit.collider)) { ExitRequired = true; _dropRequired = true; }
            detail = ExitRequired ? "Glider ground contact requires the actor's drop/exit transaction." : "Native glide acceleration applied; physics completion is still pending."; return true;
        } catch (Exception ex) { return Stop($"Glider fixed step failed ({ex.GetType().Name}).", out detail); }
    }

    /// <summary>Optional server obstacle bridge; a prepared adapter supplies and authenticates its native contact hook.</summary>
    public bool TryReportObstacle(Collider obstacle, out string detail)
    {
        detail = "A current server obstacle contact is required.";
        if (_disposed || Environment.CurrentManagedThreadId != _thread) return false;
        try {
            if (!Current()) return Stop("Glider obstacle binding changed.", out detail);
            if (!Alive(obstacle) || obstacle.gameObject.scene.handle != _scene || (_settings.ObstacleLayers.value & (1 << obstacle.gameObject.layer)) == 0) return false;
            ExitRequired = true; _dropRequired = true;
            detail = "Glider obstacle latched; actor inventory/drop and presentation effects remain adapter-owned."; return true;
        } catch (Exception ex) { return Stop($"Glider obstacle failed ({ex.GetType().Name}).", out detail); }
    }

    /// <summary>Applies source rotation/damping once after this frame's native fixed steps.</summary>
    public bool TryLateUpdate(out string detail)
    {
        detail = "Glider rotation/damping requires a new LateUpdate." ;
        if (_disposed || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep || _lateFrame == Time.frameCount
            || _inputFrame != Time.frameCount || ExitRequired || _awaitingPhysics) return false;
        try {
            if (!Current()) return Stop("Glider actor or exclusive writer binding changed.", out detail);
            float dt = Time.deltaTime;
            if (!Delta(dt)) return false;
            // Yaw is the body's current yaw plus Heading, so heading acts as a per-frame turn that
            // Fade then shrinks; roll is the negated tilt times TiltRotationScale.
            var rotation = Quaternion.Euler(_state.Pitch, _body.transform.eulerAngles.y + _state.Heading, -_state.Tilt * _settings.TiltRotationScale);
            var velocity = _body.velocity;
            // Velocity uses the same frame-rate scaled fade as Fade, and is snapped to zero below
            // a squared speed of 1e-4.
            velocity -= velocity * Mathf.Min(1f, (1 - _settings.VelocityFade) * (dt * 60f));
            if (velocity.sqrMagnitude < 1e-4f) velocity = Vector3.zero;
            var candidate = new PlayerFlightGliderState(Fade(_state.Heading, _settings.HeadingFade, dt), Fade(_state.ForwardMomentum, _settings.ForwardMomentumFade, dt),
                _state.Pitch, Fade(_state.Tilt, _settings.TiltFade, dt));
            if (!Finite(velocity) || !Finite(candidate) || !Finite(rotation)) return Stop("Glider damping produced non-finite state.", out detail);
            // MoveRotation takes effect in the next physics step, so _rotationPending blocks
            // capture and exit until TryCompletePhysicsStep clears it.
            _lateFrame = Time.frameCount; _body.MoveRotation(rotation); _rotationPending = true; _body.velocity = velocity; _state = candidate;
            detail = "Native glide rotation and frame damping applied."; return true;
        } catch (Exception ex) { return Stop($"Glider late step failed ({ex.GetType().Name}).", out detail); }
    }

    public PlayerFlightGliderState State => _state;
    public bool ExitRequired { get; private set; }
    public bool DropRequired => _dropRequired;
    public bool IsDisposed => _disposed;
    /// <summary>
    /// Holds the reason from the most recent Stop, with a note appended when a body hold could not
    /// be confirmed.
    /// </summary>
    public string? StopReason { get; private set; }
    public PlayerClientMovement.NativeModeKey Key { get; }

    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly PlayerBridge _bridge;
    private readonly BoltEntity _entity;
    private readonly Rigidbody _body, _riderBody;
    private readonly Transform _root, _guide;
    private readonly HangGliderSettings _settings;
    private readonly Func<bool> _hasExclusiveAuthority;
    /// <summary>
    /// Instance IDs and the scene handle captured at construction, which Current compares against
    /// on each call.
    /// </summary>
    private readonly int _entityId, _bodyId, _riderBodyId, _guideId, _scene;
    /// <summary>
    /// The rider pose in the guide's local space at construction, used to place the rider after
    /// each physics step.
    /// </summary>
    private readonly Vector3 _guideOffset;
    private readonly Quaternion _guideRotation;
    private PlayerFlightGliderState _state;
    /// <summary>
    /// NaN until the first fixed step.
    /// </summary>
    private double _fixedTime = double.NaN;
    /// <summary>
    /// -1 until the first integrated input and the first LateUpdate.
    /// </summary>
    private int _inputFrame = -1, _lateFrame = -1;
    /// <summary>
    /// _inputSequence is the input selected for commit (0 for none); _lastCommittedInput is the
    /// last input ACKed after physics.
    /// </summary>
    private uint _inputSequence, _lastCommittedInput;
    private bool _awaitingPhysics, _disposed, _dropRequired, _rotationPending;
    /// <summary>
    /// A publication waiting for transport credit; Motion.Sequence 0 means none is held.
    /// </summary>
    private PlayerClientMovement.NativeState _publication;
    /// <summary>
    /// Recorded exit, returned again for a repeated TryCompleteExit with the same sequence.
    /// </summary>
    private PlayerFlightGliderExit? _exit;

    private PlayerFlightGlider(PlayerBridge bridge, PlayerClientMovement.NativeModeKey key, BoltEntity entity, Rigidbody body, Rigidbody riderBody, Transform guide,
        HangGliderSettings settings, PlayerFlightGliderState state, Func<bool> hasExclusiveAuthority)
    {
        _bridge = bridge; _entity = entity; _root = entity.transform; _body = body; Key = key; _riderBody = riderBody; _riderBodyId = riderBody.GetInstanceID(); _guide = guide; _settings = settings;
        _state = state; _hasExclusiveAuthority = hasExclusiveAuthority;
        _entityId = entity.GetInstanceID(); _bodyId = body.GetInstanceID(); _guideId = guide.GetInstanceID(); _scene = entity.gameObject.scene.handle;
        // For example, a rider one unit below the guide origin with the same rotation gives offset
        // (0,-1,0) and an identity relative rotation.
        _guideOffset = guide.InverseTransformPoint(_root.position); _guideRotation = Quaternion.Inverse(guide.rotation) * _root.rotation;
    }

    /// <summary>Current actor/guide binding plus this process's sole movement transaction.</summary>
    private bool Current(bool requireCommittedMode = true) => !_disposed && Environment.CurrentManagedThreadId == _thread
        && Physics.autoSimulation && PlayerRoles.IsAvailable && _hasExclusiveAuthority() && _bridge.IsServer && _bridge.TryReadCurrentTarget(out var entity)
        && Same(entity, _entity) && (!requireCommittedMode || _bridge.IsCommittedMovementMode(Key)) && _entity.GetInstanceID() == _entityId && PlayerRoles.IsCurrentCarrier(entity) && Alive(_root) && _root.parent == null && UnitScale(_root.lossyScale)
        && Alive(_body) && _body.GetInstanceID() == _bodyId && !_body.useGravity && !_body.isKinematic && Finite(_body.velocity)
        && Finite(_body.angularVelocity) && Alive(_riderBody) && _riderBody.GetInstanceID() == _riderBodyId && _riderBody.isKinematic && Same(_riderBody.gameObject, entity.gameObject)
        && Alive(_guide) && _guide.GetInstanceID() == _guideId && Same(_body.transform, _guide) && _guide.parent == null && UnitScale(_guide.lossyScale)
        && Finite(_body.position) && Finite(_body.rotation) && Finite(_root.position) && Finite(_root.rotation)
        && _guide.gameObject.scene.handle == _scene && _guide.gameObject.activeInHierarchy
        && entity.gameObject.scene.handle == _scene && entity.gameObject.activeInHierarchy
        && entity.gameObject.scene.GetPhysicsScene() == Physics.defaultPhysicsScene && Valid(_settings);

    /// <summary>Idempotently restores the unclaimed native guide hold without replaying mode-exit effects.</summary>
    public void Dispose()
    {
        // A call off the creating thread does nothing.
        if (_disposed || Environment.CurrentManagedThreadId != _thread) return;
        Stop("Glider motor retired; borrowed body held for aggregate cleanup.", out _);
    }

    /// <summary>
    /// Returns false so callers can return it directly. It retires first and then freezes both
    /// bodies if they are still the same instances; off the creating thread it only records the
    /// reason.
    /// </summary>
    private bool Stop(string reason, out string detail)
    {
        detail = StopReason = reason;
        if (Environment.CurrentManagedThreadId != _thread) return false;
        Retire();
        try { if (Alive(_body) && _body.GetInstanceID() == _bodyId) _body.isKinematic = true; }
        catch (Exception) { StopReason += " Body hold could not be confirmed."; detail = StopReason; }
        try { if (Alive(_riderBody) && _riderBody.GetInstanceID() == _riderBodyId) _riderBody.isKinematic = true; }
        catch (Exception) { StopReason += " Rider hold could not be confirmed."; detail = StopReason; }
        return false;
    }

    private void Retire()
    {
        // Sets _disposed, unbinds frame handlers, detaches from Retired, and removes the Active
        // entry only if it is still this motor.
        _disposed = true; UnbindDispatch(); _bridge.Retired -= Dispose;
        if (Active.TryGetValue(_entity.Pointer, out var current) && ReferenceEquals(current, this)) Active.Remove(_entity.Pointer);
    }
    /// <summary>
    /// Server motors keyed by the entity's native pointer; admission and adoption refuse an entity
    /// that already has an entry.
    /// </summary>
    private static readonly Dictionary<IntPtr, PlayerFlightGlider> Active = new Dictionary<IntPtr, PlayerFlightGlider>();
    /// <summary>
    /// The fade is scaled so that rate applies once per 60 Hz frame. For example, rate 0.9 with dt
    /// 1/60 removes 10% (10 becomes 9), and with dt 1/30 it removes 20% (10 becomes 8). A long
    /// frame removes at most all of it. Results below 1e-4 in magnitude snap to 0.
    /// </summary>
    private static float Fade(float value, float rate, float dt) => Mathf.Abs(value -= value * Mathf.Min(1f, (1 - rate) * (dt * 60f))) < 1e-4f ? 0f : value;
    /// <summary>
    /// Limits must be positive, forces and input rates non-negative, fade rates within [0,1], and
    /// the curve present and not collected.
    /// </summary>
    private static bool Valid(HangGliderSettings s) => Alive(s) && s.ShapedPitchFactorCurve != null && !s.ShapedPitchFactorCurve.WasCollected
        && Positive(s.MinMaxPitch) && Positive(s.MinMaxTilt) && Positive(s.HeightFromGroundDisconnect) && Nonnegative(s.BaseDownPitchForce) && Nonnegative(s.ConstantDownForce)
        && Nonnegative(s.UpPitchDownForce) && Nonnegative(s.ConstantForwardForce) && Nonnegative(s.HeadingInputRate) && Nonnegative(s.PitchInputRate) && Nonnegative(s.TiltInputRate)
        && float.IsFinite(s.TiltRotationScale) && Rate(s.VelocityFade) && Rate(s.ForwardMomentumFade) && Rate(s.HeadingFade) && Rate(s.TiltFade);
    private static bool Rate(float value) => float.IsFinite(value) && value >= 0 && value <= 1;
    private static bool Nonnegative(float value) => float.IsFinite(value) && value >= 0;
    private static bool Positive(float value) => float.IsFinite(value) && value > 0;
    private static bool Delta(float value) => float.IsFinite(value) && value > 0;
    private static bool Finite(PlayerFlightGliderState s) => float.IsFinite(s.Heading) && float.IsFinite(s.ForwardMomentum) && float.IsFinite(s.Pitch) && float.IsFinite(s.Tilt);
    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    /// <summary>
    /// Besides finiteness, the squared norm must exceed 1e-4, which rejects near-zero quaternions.
    /// </summary>
    private static bool Finite(Quaternion v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z) && float.IsFinite(v.w) && v.x * v.x + v.y * v.y + v.z * v.z + v.w * v.w > 1e-4f;
    /// <summary>
    /// Squared distance from (1,1,1) must be under 1e-8, which holds only when each component is
    /// within 1e-4 of 1.
    /// </summary>
    private static bool UnitScale(Vector3 v) => Finite(v) && (v - Vector3.one).sqrMagnitude < 1e-8f;
    /// <summary>
    /// Alive means a non-null managed reference, not collected, a nonzero native pointer, and
    /// Unity's own null check passing.
    /// </summary>
    private static bool Alive(UnityEngine.Object v) => (object)v != null && !v.WasCollected && v.Pointer != IntPtr.Zero && v != null;
    /// <summary>
    /// Two objects count as the same only when both are alive and share a native pointer.
    /// </summary>
    private static bool Same(UnityEngine.Object a, UnityEngine.Object b) => Alive(a) && Alive(b) && a.Pointer == b.Pointer;
}
