/*
 * Gates and validates the steps that hand a networked golf cart and its occupants between peers:
 * server-side driver binding, driver input preparation, cart save capture, passenger exits on the
 * server and local client exits, and typed value capture. Each public entry point runs only if
 * Enter agrees, checks its context, and clears the thread-static _busy flag in its finally block.
 * The internal Try methods do not call Enter, so they pass only while nested inside such an
 * operation on the same thread. Failed Require checks are reported through each catch block as a
 * detail string, and a false return means nothing was committed by that call.
 */
using System;
using Sons.Gameplay;
using Sons.Inventory;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    private const int CartSaveReceiptLimit = 16384;
    private const int MaximumArrayLength = 1024;

    /// <summary>
    /// Bitwise union of seven blocker flags held as one constant value.
    /// </summary>
    private const VehiclePreservationBlockers CommonBlockers =
        VehiclePreservationBlockers.WriterQuiescence |
        VehiclePreservationBlockers.NetworkTransformHistory |
        VehiclePreservationBlockers.SaveRegistryHandoff |
        VehiclePreservationBlockers.InboundReferences |
        VehiclePreservationBlockers.OccupantLifecycle |
        VehiclePreservationBlockers.LocalControllerLifecycle |
        VehiclePreservationBlockers.NativePhysicsHistory;

    /// <summary>
    /// Per-thread busy marker, cleared in the finally of every public entry point; the internal
    /// preparation and validation methods require it to be true.
    /// </summary>
    [ThreadStatic] private static bool _busy;
    /// <summary>
    /// Per-thread reentry marker; several checks below require it to be false, so a true value
    /// fails preparation, validation, capture and the post-disconnect checks.
    /// </summary>
    [ThreadStatic] private static bool _reentered;
    private const int CartSnapshotLimit = 131072;

    /// <summary>
    /// Server side: turns the peeked ground-to-driver proposal on a bridge into a registered,
    /// started CartDriverAuthority for the exact cart it names. The proposal's anchor network id
    /// selects the cart endpoint, the cart must be free of authorities, held writers and occupants,
    /// and only then is the authority created, input prepared, registered, started and committed.
    /// </summary>
    public static bool TryAcquireReceivedServerCartDriverAuthority(
        PlayerBridge bridge,
        out CartDriverAuthority? authority,
        out string detail)
    {
        authority = null;
        // This text is what the caller sees if Enter refuses and the method returns before the try
        // block.
        detail = "The selected vehicle thread and an exact received driver request are required.";
        if (!Enter()) return false;
        try
        {
            RequireContext();
            var proposal = ReadReceivedDriverEntry(bridge);
            var endpoint = RequireCartEndpoint(proposal.Requested.AnchorNetworkId);
            var binding = new Binding(endpoint);
            // The cart must be owned locally, not frozen and enabled, the call must not run inside
            // a fixed physics step, and no driver authority, held writer or occupant record may
            // already exist for it.
            Require(binding.Cart != null && endpoint.isOwner && !endpoint.isFrozen &&
                    binding.Cart.enabled && !UnityEngine.Time.inFixedTimeStep &&
                    !CartDriverAuthorityHooks.IsAcquired(binding.Cart) &&
                    !CartWriterHooks.IsHeld(binding.Cart) &&
                    OccupantsFor(binding.Cart) == null,
                "Received entry requires the exact active server cart after its migration gates release.");
            CartWriterHooks.RequireInitialized(binding.Cart);
            RequireSettledServerCart(binding);
            Require(bridge.TryReadCurrentTarget(out var driver), "The authenticated driver attachment is unavailable.");
            var expectedDriver = new CartDriverAuthority(binding, driver, bridge.Peer!);
            expectedDriver.PrepareReceivedInput(bridge);
            CartDriverAuthorityHooks.Add(expectedDriver);
            // The out value is set before Start and CommitPreparedInput, so a throw from either
            // reaches the catch with a non-null authority that gets quarantined; failures before
            // this line leave it null and nothing is quarantined.
            authority = expectedDriver;
            expectedDriver.Start();
            expectedDriver.CommitPreparedInput();
            detail = "Received driver proposal approved against its exact settled world seat; native input and acknowledgements bound.";
            return true;
        }
        catch (Exception exception)
        {
            authority?.Quarantine(exception.Message);
            detail = Failure("Received driver acquisition rejected or unconfirmed", exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Re-prepares received input on an existing prepared authority from inside an enclosing
    /// operation; no Enter call here, so _busy remains owned by the caller's finally.
    /// </summary>
    internal static bool TryPrepareServerCartDriverInput(
        CartDriverAuthority authority,
        PlayerBridge bridge,
        out string detail)
    {
        try
        {
            Require(_busy && OnSelectedThread() && !_reentered && !UnityEngine.Time.inFixedTimeStep && authority != null,
                "Driver input preparation requires the enclosing vehicle operation.");
            authority.RequirePrepared();
            authority.PrepareReceivedInput(bridge);
            detail = "Exact received driver request retained for synchronous prepared motor activation.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Prepared driver input rejected", exception);
            return false;
        }
    }

    /// <summary>
    /// Read-only check from within an enclosing operation that the authority is still prepared and
    /// its prepared input still holds.
    /// </summary>
    internal static bool TryValidatePreparedServerCartDriverAuthority(
        CartDriverAuthority authority,
        out string detail)
    {
        try
        {
            Require(_busy && OnSelectedThread() && !_reentered &&
                    authority != null && !UnityEngine.Time.inFixedTimeStep,
                "Prepared driver validation requires the enclosing vehicle operation.");
            authority.RequirePrepared();
            authority.RequirePreparedInput();
            detail = "Prepared driver motor and received input route still name the exact retained seat.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Prepared driver validation rejected", exception);
            return false;
        }
    }

    /// <summary>
    /// Prepares driver input when the cart itself is being replaced: the driver keeps the same mode
    /// and seat, but the anchor moves to the new cart entity and the transition sequence advances
    /// by exactly one.
    /// </summary>
    internal static bool TryPrepareMigratedServerCartDriverInput(
        CartDriverAuthority authority,
        PlayerBridge bridge,
        BoltMigrationPlan cartPlan,
        PlayerClientMovement.NativeModeKey expected,
        PlayerClientMovement.NativeModeKey replacement,
        out string detail)
    {
        try
        {
            Require(_busy && OnSelectedThread() && !_reentered && !UnityEngine.Time.inFixedTimeStep && authority != null,
                "Migrated driver preparation requires the enclosing vehicle operation.");
            authority.RequirePrepared();
            // Example: an expected key of GolfCartDriver, seat 0, sequence 7 on anchor A only
            // matches a replacement of GolfCartDriver, seat 0, sequence 8 on an anchor other than
            // A; the uint.MaxValue check stops the +1 from wrapping to 0.
            Require(cartPlan.IsValid && cartPlan.OldNetworkId == expected.AnchorNetworkId &&
                    expected.Mode == PlayerClientMovement.NativeMode.GolfCartDriver && expected.SeatIndex == 0 &&
                    expected.TransitionSequence < uint.MaxValue &&
                    replacement.Mode == expected.Mode && replacement.SeatIndex == expected.SeatIndex &&
                    replacement.TransitionSequence == expected.TransitionSequence + 1U &&
                    replacement.AnchorNetworkId != expected.AnchorNetworkId &&
                    bridge.IsCommittedMovementMode(expected) && bridge.CartMigrationBoundaryDrained,
                "A drained existing driver key and exact cart replacement plan are required.");
            authority.RequireInputBridge(bridge, replacement);
            // A second preparation on the same authority fails here; every check runs before the
            // four field writes, so a rejected call leaves the authority's migration fields
            // untouched.
            Require(authority._preparedBridge == null, "Prepared driver input cannot change its transaction.");
            authority._preparedBridge = bridge;
            authority._migrationExpected = expected;
            authority._migrationReplacement = replacement;
            authority._migrationInput = true;
            detail = "Existing migrated driver route prepared; cart session must authorize the same-mode key change.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Migrated driver preparation rejected", exception);
            return false;
        }
    }

    /// <summary>
    /// Peeks the bridge's pending movement proposal and accepts only a ground-to-driver request for
    /// seat 0 with a nonzero anchor, matching this bridge's plan id, generation and network id,
    /// whose expected key is the bridge's committed mode.
    /// </summary>
    private static PlayerModeTransitionProposal ReadReceivedDriverEntry(PlayerBridge bridge)
    {
        Require(BoltNetwork.isServer && bridge != null && bridge.IsServer &&
                bridge.IsGameplayActive && bridge.Peer?.ServerSession != null && bridge.Peer.IsCurrent,
            "Only the current authenticated server player bridge may bind driver input.");
        Require(bridge.TryPeekMovementTransitionProposal(out var proposal) &&
                proposal.Expected.Mode == PlayerClientMovement.NativeMode.Ground &&
                proposal.Requested.Mode == PlayerClientMovement.NativeMode.GolfCartDriver &&
                proposal.Requested.SeatIndex == 0 && proposal.Requested.AnchorNetworkId != 0UL &&
                proposal.MigrationId == bridge.Plan.Id && proposal.Generation == bridge.Plan.Generation &&
                proposal.NetworkId == bridge.NetworkId &&
                bridge.IsCommittedMovementMode(proposal.Expected),
            "Wait for the exact ordered ground-to-driver request on this bridge.");
        return proposal;
    }

    /// <summary>
    /// Records a CartSaveParticipant for a cart's saver under a migration id; the saver must be
    /// live, be the cart's own saver by native pointer identity, and have exactly the
    /// WorldItemSaver type.
    /// </summary>
    public static bool TryCaptureCartSaveParticipant(
        BoltEntity original,
        Guid migrationId,
        out CartSaveParticipant participant,
        out string detail)
    {
        participant = null!;
        detail = "Cart save capture requires the selected game thread without reentry.";
        if (!Enter()) return false;
        try
        {
            RequireContext();
            // Guid.Empty is rejected so every participant carries a real migration identity.
            Require(migrationId != Guid.Empty, "A nonempty migration identity is required.");
            var binding = new Binding(original);
            Require(binding.Cart != null && Live(binding.Saver) &&
                    binding.Cart._saver?.Pointer == binding.Saver.Pointer,
                "The exact physical cart saver is required.");
            RequireExactSaveType<WorldItemSaver>(binding.Saver);
            participant = new CartSaveParticipant(binding, migrationId);
            detail = "Peer-local save references captured; reserve only after cart writers are held.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Cart save capture rejected", exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Server side: applies a received passenger exit through the passenger authority retained for
    /// this bridge.
    /// </summary>
    public static bool TryApplyReceivedServerCartPassengerExit(
        PlayerBridge bridge,
        out string detail)
    {
        detail = "An active migrated passenger and its exact received exit are required.";
        if (!Enter()) return false;
        CartPlayerPassengerAuthority? authority = null;
        try
        {
            RequireContext();
            authority = CartPlayerPassengerAuthority.Find(bridge);
            // The default detail message is reused as the failure text when no authority is found.
            Require(authority != null, detail);
            authority.ApplyReceivedExit();
            detail = "Native passenger slot disconnect applied once; waiting for its retained proxy continuation.";
            return true;
        }
        catch (Exception exception)
        {
            // Quarantine happens only once the exit was marked requested; a failure before that
            // point leaves the authority as it was.
            if (authority != null && authority._exitRequested) authority.Quarantine();
            detail = Failure("Passenger exit rejected or unconfirmed", exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Polled completion of a passenger exit started by TryApplyReceivedServerCartPassengerExit; on
    /// success it retires the passenger policy and returns the ground key the exit proposal
    /// requested.
    /// </summary>
    public static bool TryCompleteReceivedServerCartPassengerExit(
        PlayerBridge bridge,
        out PlayerClientMovement.NativeModeKey ground,
        out string detail)
    {
        ground = default;
        detail = "Wait for the exact native passenger continuation to finish.";
        if (!Enter()) return false;
        CartPlayerPassengerAuthority? authority = null;
        try
        {
            RequireContext();
            // Returning false here and below keeps the wait message and does not quarantine, so
            // the caller can poll again outside the physics step.
            if (UnityEngine.Time.inFixedTimeStep) return false;
            authority = CartPlayerPassengerAuthority.Find(bridge);
            Require(authority != null, "No retained server passenger exit exists for this bridge.");
            authority.RequireExiting();
            if (!authority._exitDispatchCompleted || !authority._exitComplete) return false;
            // The seat must be empty before approval, so retirement never runs while the native
            // slot still reports an occupant.
            authority.RequireEmptySeat();
            authority.ApproveAndRetire();
            ground = authority._exitProposal.Value.Requested;
            detail = "Native passenger exit settled; exact ground proposal approved and passenger policy retired.";
            return true;
        }
        catch (Exception exception)
        {
            if (authority != null && authority._exitRequested) authority.Quarantine();
            detail = Failure("Passenger exit completion unconfirmed", exception);
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// True on the selected thread while a passenger exit dispatch is active for this cart.
    /// </summary>
    internal static bool IsApplyingReceivedPassengerExit(GolfCartController cart) =>
        OnSelectedThread() && CartPlayerPassengerAuthority.DispatchFor(cart) != null;

    /// <summary>
    /// Passenger wrapper; differs from the driver wrapper only in the action type and driver:
    /// false.
    /// </summary>
    public static bool TryApplyApprovedClientCartPassengerExit(
        PlayerBridge bridge,
        PlayerModeTransitionProposal proposal,
        PlayerGolfCartPassengerAction action,
        GolfCartController cart,
        bool skipReequip,
        out string detail) =>
        TryApplyApprovedClientCartExit(
            bridge, proposal, action, cart, driver: false, skipReequip, out detail);

    /// <summary>
    /// Driver wrapper over the shared client exit path with driver: true.
    /// </summary>
    public static bool TryApplyApprovedClientCartDriverExit(
        PlayerBridge bridge,
        PlayerModeTransitionProposal proposal,
        PlayerGolfCartDriverAction action,
        GolfCartController cart,
        bool skipReequip,
        out string detail) =>
        TryApplyApprovedClientCartExit(
            bridge, proposal, action, cart, driver: true, skipReequip, out detail);

    /// <summary>
    /// Client side: runs the native disconnect for the local player's driver or passenger seat
    /// after the server approved a move back to ground, then proves the disconnect finished, left
    /// the player rig unchanged and kept the approval intact.
    /// </summary>
    private static bool TryApplyApprovedClientCartExit(
        PlayerBridge bridge,
        PlayerModeTransitionProposal proposal,
        PlayerGolfCartAction playerAction,
        GolfCartController cart,
        bool driver,
        bool skipReequip,
        out string detail)
    {
        detail = "The exact received server approval and retained local cart action are required.";
        if (!Enter()) return false;
        CartPlayerProxyAuthority? proxy = null;
        var nativeStarted = false;
        try
        {
            RequireContext();
            // Hooks are armed before validation; the check right after requires that no client
            // exit is already installed.
            CartPassengerExitHooks.Arm();
            PlayerModeTransitionApproval current = default;
            BoltEntity? driverEntity = null;
            // Driver exits use seat 0 and passengers seats 1 to 3; the requested key must be
            // ground at the next sequence, e.g. expected sequence 4 requires Ground(5), and the
            // bridge target must be the local player entity.
            Require(CartPassengerExitHooks.Client == null && !UnityEngine.Time.inFixedTimeStep &&
                    bridge != null && !bridge.IsServer && bridge.IsGameplayActive &&
                    bridge.Peer.IsCurrent && bridge.TryPeekMovementTransitionApproval(out current) &&
                    current.Proposal == proposal &&
                    current.Decision == PlayerModeTransitionDecision.Approved &&
                    proposal.MigrationId == bridge.Plan.Id && proposal.Generation == bridge.Plan.Generation &&
                    proposal.NetworkId == bridge.NetworkId &&
                    proposal.Expected.Mode == (driver ? PlayerClientMovement.NativeMode.GolfCartDriver : PlayerClientMovement.NativeMode.GolfCartPassenger) &&
                    (driver ? proposal.Expected.SeatIndex == 0 : (proposal.Expected.SeatIndex is >= 1 and <= 3)) &&
                    proposal.Expected.TransitionSequence < uint.MaxValue &&
                    proposal.Requested == PlayerClientMovement.NativeModeKey.Ground(proposal.Expected.TransitionSequence + 1U) &&
                    bridge.IsCommittedMovementMode(proposal.Expected) &&
                    bridge.TryReadCurrentTarget(out driverEntity) &&
                    SameEntity(driverEntity, TheForest.Utils.LocalPlayer.Entity),
                detail);
            // The cart must be a live, attached replica that this peer does not own, whose packed
            // network id equals the expected anchor, with no held writers or occupant record.
            Require(Live(cart) && Live(cart.entity) && cart.entity.isAttached &&
                    !cart.entity.isOwner &&
                    cart.entity.networkId.PackedValue == proposal.Expected.AnchorNetworkId &&
                    !CartWriterHooks.IsHeld(cart) && OccupantsFor(cart) == null &&
                    !IsOccupiedPlayerWriterHeld(playerAction) &&
                    Live(playerAction) && Live(TheForest.Utils.LocalPlayer.PlayerBase) &&
                    playerAction.transform.IsChildOf(TheForest.Utils.LocalPlayer.PlayerBase.transform),
                "The retained client action or replacement cart is unavailable or held.");
            if (driver) RequireExactSaveType<PlayerGolfCartDriverAction>(playerAction);
            else RequireExactSaveType<PlayerGolfCartPassengerAction>(playerAction);
            var connectedState = playerAction._state;
            var seat = proposal.Expected.SeatIndex;
            // Confirms the action is still connected to this cart and seat by native pointer, that
            // the cart still lists it as the local driver or seat action, and that its inputs and
            // zoom map action remain installed.
            Require(connectedState != null && !connectedState.WasCollected && connectedState.IsConnected &&
                    connectedState.ConnectedGolfCartController?.Pointer == cart.Pointer &&
                    connectedState.ConnectedSlotIndex == seat && cart._isLocalConnectedSlots[seat] &&
                    (driver
                        ? cart._localPlayerDriverAction?.Pointer == playerAction.Pointer
                        : cart._localConnectedActions[seat]?.Pointer == playerAction.Pointer) &&
                    playerAction._hasSetupInputs &&
                    (driver
                        ? playerAction.TryCast<PlayerGolfCartDriverAction>()._zoomMapAction != null
                        : playerAction.TryCast<PlayerGolfCartPassengerAction>()._zoomMapAction != null),
                "The original connected cart state and native controls must still be installed.");
            proxy = CartPlayerProxyAuthority.Find(cart);
            if (driver)
            {
                // Only the driver path requires a proxy; on the passenger path a proxy found for
                // the cart is kept just so the catch can quarantine it.
                Require(proxy != null,
                    "The exact migrated driver replica authority is required for source exit.");
                proxy.RequireLocalDriverExit(playerAction, bridge.NetworkId);
            }
            // Rig and camera references are captured before disconnecting so the check after
            // native exit can compare pointer identities.
            var original = TheForest.Utils.LocalPlayer.Transform;
            var originalCamera = TheForest.Utils.LocalPlayer.MainCamTr;
            var originalFp = TheForest.Utils.LocalPlayer.FpCharacter;
            var originalRigidbody = TheForest.Utils.LocalPlayer.Rigidbody;
            var originalAnimator = TheForest.Utils.LocalPlayer.Animator;
            var originalAnimControl = TheForest.Utils.LocalPlayer.AnimControl;
            var originalRotator = TheForest.Utils.LocalPlayer.MainRotator;
            var originalCamRotator = TheForest.Utils.LocalPlayer.CamRotator;
            Require(Live(original) && Live(originalCamera) && Live(originalFp) && Live(originalRigidbody) &&
                    Live(originalAnimator) && Live(originalAnimControl) && Live(originalRotator) &&
                    Live(originalCamRotator), "The original local cart rig is incomplete.");
            var localExit = new LocalPassengerExit(playerAction, cart, seat, skipReequip);
            CartPassengerExitHooks.Client = localExit;
            // The hook object is installed only for the duration of the native disconnect and
            // removed in finally even if it throws.
            try
            {
                // Set before the native call, so any later failure quarantines the proxy: once
                // disconnect may have begun, the local cart state cannot be assumed unchanged.
                nativeStarted = true;
                if (driver) cart.DisconnectLocalDriver(false, skipReequip);
                else cart.DisconnectPassenger(seat, false, skipReequip);
            }
            finally { CartPassengerExitHooks.Client = null; }
            // After disconnect the hook must report no failure and the exact completion value for
            // this path, and the action must hold a new, disconnected state object with controls
            // and the cart's seat bookkeeping and driver IK fields cleared.
            Require(localExit.Failure == null &&
                    localExit.Completed == (driver ? 31 : 15) &&
                    !_reentered && Live(playerAction) && playerAction._state != null &&
                    !playerAction._state.WasCollected &&
                    playerAction._state.Pointer != connectedState.Pointer &&
                    !playerAction._state.IsConnected &&
                    !playerAction._hasSetupInputs &&
                    (driver
                        ? playerAction.TryCast<PlayerGolfCartDriverAction>()._zoomMapAction == null
                        : playerAction.TryCast<PlayerGolfCartPassengerAction>()._zoomMapAction == null) &&
                    !cart._isLocalConnectedSlots[seat] &&
                    (driver
                        ? cart._localPlayerDriverAction == null &&
                          cart._driverConnectIkCoroutine == null &&
                          cart._pendingDriverIkTargetsController == null
                        : cart._localConnectedActions[seat] == null &&
                          cart._localConnectedActors[seat] == null),
                localExit.Failure ?? "Original cart disconnect, controls, player hook or driver IK did not complete.");
            // The native exit must not have swapped the local player entity, transform, camera,
            // character, rigidbody, animator or rotators.
            Require(SameEntity(TheForest.Utils.LocalPlayer.Entity, driverEntity) &&
                    TheForest.Utils.LocalPlayer.Transform?.Pointer == original.Pointer &&
                    TheForest.Utils.LocalPlayer.MainCamTr?.Pointer == originalCamera.Pointer &&
                    TheForest.Utils.LocalPlayer.FpCharacter?.Pointer == originalFp.Pointer &&
                    TheForest.Utils.LocalPlayer.Rigidbody?.Pointer == originalRigidbody.Pointer &&
                    TheForest.Utils.LocalPlayer.Animator?.Pointer == originalAnimator.Pointer &&
                    TheForest.Utils.LocalPlayer.AnimControl?.Pointer == originalAnimControl.Pointer &&
                    TheForest.Utils.LocalPlayer.MainRotator?.Pointer == originalRotator.Pointer &&
                    TheForest.Utils.LocalPlayer.CamRotator?.Pointer == originalCamRotator.Pointer,
                "Native cart exit changed the retained player rig or camera identity.");
            // The approval is peeked again and must equal the one validated before, and the
            // committed mode must still be the expected key.
            Require(bridge.TryPeekMovementTransitionApproval(out var confirmed) &&
                    confirmed == current && bridge.IsCommittedMovementMode(proposal.Expected),
                "The authenticated exit approval changed during native application.");
            // proxy is non-null here on the driver path because the earlier driver branch required
            // it.
            if (driver) proxy.CompleteLocalDriverExit(playerAction);
            detail = "Original cart exit completed on the same rig and camera; commit this bridge approval before resuming ground.";
            return true;
        }
        catch (Exception exception)
        {
            if (nativeStarted) proxy?.Quarantine();
            detail = Failure("Approved local cart exit unconfirmed; do not replay", exception);
            return false;
        }
        finally { _busy = false; }
    }

    internal static void QualifyCartPassengerExitHooks() => CartPassengerExitHooks.Qualify();

    internal static bool IsOccupiedPlayerWriterHeld(UnityEngine.Component component) =>
        CartOccupantWriterHooks.IsPlayerWriterHeld(component);

    internal static bool TryBlockOccupiedPlayerEffect(UnityEngine.Component component, string method) =>
        CartOccupantWriterHooks.TryBlockPlayerEffect(component, method);

    /// <summary>
    /// Captures typed values for a vehicle entity twice and keeps the second result only if the
    /// binding still matches, no reentry occurred and both captures are equal, so values that
    /// changed mid-capture are rejected.
    /// </summary>
    public static bool TryCapture(
        BoltEntity entity,
        out VehicleValues values,
        out InPlaceRestorePoint restorePoint,
        out string detail)
    {
        values = null!;
        restorePoint = null!;
        detail = "Vehicle capture requires the selected game thread and recognized game build.";
        if (!Enter()) return false;
        try
        {
            RequireContext();
            var binding = new Binding(entity);
            var first = Capture(binding);
            var second = Capture(binding);
            Require(binding.Matches() && !_reentered && Same(first, second),
                "Vehicle values or bindings changed during capture.");
            values = second;
            restorePoint = new InPlaceRestorePoint(binding, values);
            // Success still reports the blockers recorded in the captured values.
            detail = "Known typed vehicle values captured. Full migration is unsupported: " + values.Blockers + ".";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Vehicle capture rejected", exception);
            return false;
        }
        finally { _busy = false; }
    }
}
