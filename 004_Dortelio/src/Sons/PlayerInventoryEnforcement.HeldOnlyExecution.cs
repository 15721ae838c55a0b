/*
 * Executes one held-only item command against the local player's native held-item controller,
 * proves its effects completed, then settles it, alongside variant-message fragment sizing,
 * reassembly records and an equipment intent wrapper. TryExecute checks the source with Lifetime,
 * commits the command, and makes exactly one native call. TryCaptureReceipt counts the removals,
 * drops and routines recorded since dispatch and builds a receipt once. TryAcknowledgeSettlement
 * then promotes the after-snapshot to the settled baseline that the next command's before-state
 * must match. Any thrown failure goes through Fault, and after that Lifetime refuses all further
 * work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Bolt;
using Endnight.Utilities;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using PathologicalGames;
using Sons.Ai.Vail;
using Sons.Areas;
using Sons.Gameplay.GameSetup;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Multiplayer;
using Sons.Physics;
using Sons.Save;
using RedLoader;
using SonsSdk;
using TheForest.Items.Inventory;
using TheForest.Items.Special;
using TheForest.UI;
using TheForest.Utils;
using Color = UnityEngine.Color;
using GameObject = UnityEngine.GameObject;
using Object = UnityEngine.Object;
using Transform = UnityEngine.Transform;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : IDisposable
{
    /// <summary>The fixed header ends with the 32-byte phase digest at bytes 88..120.</summary>
    private const int VariantHeader = 120;
    /// <summary>A fragment fills one datagram: the header plus at most 136 body bytes.</summary>
    private const int VariantBody = Datagrams.MaxPayloadBytes - VariantHeader;
    // The magic only has to differ from the other datagram magics. The bounds cap a source-bound
    // and a server-bound variant message. The server accepts 64 KiB; the source's bound is what
    // the pump delivers before the 8-second pre-commit timeout: 8 fragments of VariantBody (136)
    // bytes a frame, and at most 8 in flight a peer, page 64 KiB in 482 fragments (61 frames or
    // round trips, inside 8 seconds from 8 frames a second), where 1 MiB needs 7,711 (964).
    private const uint CraftVariantMagic = 0x5643504D; // "MPCV"
    /// <summary>
    /// Both caps are 64 KiB. At 136 body bytes per fragment, a 64 KiB message spans (65536+135)/136
    /// = 482 fragments.
    /// </summary>
    private const int VariantMaximumBytes = 64 * 1024, VariantRequestMaximumBytes = 64 * 1024;
    /// <summary>
    /// Every field defaults to null or zero, so a message can carry just the parts its phase uses:
    /// a recipe choice, a plan, or a digest.
    /// </summary>
    private sealed record VariantMessage(int RecipeIndex = 0, string RecipeFingerprint = null,
        CraftIngredient[] Selections = null,
        CraftVariantPlan Plan = null, string Digest = null);

    /// <summary>
    /// Holds per-request progress for one variant exchange. The boolean flags mark its successive
    /// stages.
    /// </summary>
    private sealed class CraftVariantExchange(ulong request)
    {
        internal readonly ulong Request = request;
        internal CraftVariantPlan Plan;
        internal string Digest;
        internal bool Prepared, Committed, Completed, Settled;
        /// <summary>
        /// Set from the high-resolution stopwatch when the exchange is created, so elapsed time can
        /// be measured against timeouts in stopwatch ticks.
        /// </summary>
        internal long Started = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Reassembly buffer for one fragmented message, keyed by request and phase, sized to the
    /// declared length and tagged with its expected digest.
    /// </summary>
    private sealed class VariantAssembly(ulong request, byte phase, int length, byte[] digest)
    {
        internal readonly ulong Request = request;
        internal readonly byte Phase = phase;
        internal readonly byte[] Bytes = new byte[length], Digest = digest;
        /// <summary>
        /// Ceiling division gives one flag per fragment. A 1000-byte message needs (1000+135)/136 =
        /// 8 flags, and a zero-length message gets none.
        /// </summary>
        internal readonly bool[] Received = new bool[(length + VariantBody - 1) / VariantBody];
        /// <summary>
        /// Counts distinct fragments received so far, so completeness can be tested without
        /// scanning Received.
        /// </summary>
        internal int Count;
        internal bool Dispatched;
    }

    public sealed partial class EquipmentIntent
    {
        internal readonly PlayerInventoryEnforcement Owner;
        public ItemInstance Item { get; }
        internal readonly PlayerInventoryFrame RequestFrame;
        internal readonly ulong ReceiptFloor;
        public int ItemId => RequestFrame.ItemId;
        public ulong InstanceKey => RequestFrame.Key;
        public ulong Request => RequestFrame.Transaction;
        /// <summary>
        /// The equipment slot travels in the frame's BeforeQuantity field and is cast back here. It
        /// is only meaningful for equipment request frames.
        /// </summary>
        public EquipmentSlot Slot => (EquipmentSlot)RequestFrame.BeforeQuantity;
        /// <summary>
        /// A request is a stow when the frame kind is StowRequest. Otherwise it is read as an
        /// equip.
        /// </summary>
        public bool IsStow => RequestFrame.Kind == PlayerInventoryMessage.StowRequest;
        public PlayerInventoryReceipt? Receipt { get; internal set; }
        public string Detail { get; internal set; } = "Exact equipment request awaits server acceptance.";
        /// <summary>
        /// Mutable lifecycle state. Receipt and Detail are filled in as the server responds.
        /// </summary>
        internal EquipmentIntentState StateValue;

        /// <summary>
        /// Captures the request frame by value together with the receipt floor that later receipts
        /// are compared against. The intent's identifiers are all derived from this frame.
        /// </summary>
        internal EquipmentIntent(
            PlayerInventoryEnforcement owner, ItemInstance item, in PlayerInventoryFrame request, ulong receiptFloor)
        {
            Owner = owner;
            Item = item;
            RequestFrame = request;
            ReceiptFloor = receiptFloor;
        }
    }

    public sealed partial class HeldOnlySource : IDisposable
    {
        /// <summary>
        /// Per-hand reservation for a forced drop: the route request, the item, its recorded
        /// identity, the related equipment intent, and whether the previous hand has been cleared.
        /// </summary>
        private sealed class ForcedHand
        {
            internal PlayerHeldOnlyRoute.ForcedHandRequest Request;
            internal ItemInstance Item;
            internal PlayerHeldOnlyAuthority.RepresentativeIdentity Identity;
            internal EquipmentIntent Equip;
            internal bool PreviousCleared;
        }

        /// <summary>
        /// Dispatches a command at most once. A repeat of the in-flight command or of the last
        /// settled command is answered without touching native code. A new command must pass every
        /// precondition before any state changes. Once Command is set, any exception faults the
        /// source permanently and returns false.
        /// </summary>
        public bool TryExecute(PlayerHeldOnlyAuthority.NativeCommand command, ItemInstance liftDonor, out string detail)
        {
            detail = "Held-only execution requires an idle exact source and a new authenticated server command.";
            // Lifetime(true) requires a bound, live, gameplay-active client source. The command
            // must also target the same baseline plan and have a valid shape.
            if (!Lifetime(true) || command == null || command.Before.Plan != Baseline.Plan || !command.ShapeValid())
            {
                return false;
            }

            if (Command != null)
            {
                // Idempotent retry: the same in-flight fingerprint counts as success only while
                // the source has not faulted. A different command is refused until this one
                // settles.
                return Command.Fingerprint == command.Fingerprint && FailureReason == null;
            }

            if (_lastCommand?.Fingerprint == command.Fingerprint)
            {
                return true;
            }

            // Transactions must strictly increase, and the before-state must equal the last
            // settled snapshot. Operator precedence groups the queue test as (cannot queue or
            // custody pending) and not compound-ready, so a prepared compound request may proceed
            // while the inventory is busy.
            if (command.Transaction <= _lastTransaction || command.Before.Fingerprint != _settled.Fingerprint
                                                        || (!InventoryOwner.CanQueue
                                                            || InventoryOwner.HasPendingCustody)
                                                        && !CompoundRequestReady
                                                        || PlayerLifecycle.IsInventoryIngressFenced(
                                                            Inventory,
                                                            out _) || _heldCall != null
                                                        || HasObservedHeldOnlyWork(Inventory))
            {
                return false;
            }

            try
            {
                // A fresh retained snapshot must reproduce the command's before fingerprint. This
                // confirms the live inventory has not drifted since settlement.
                if (!PlayerHeldOnlyAuthority.Snapshot.TryCaptureRetained(
                        Bridge,
                        Inventory,
                        Controller,
                        out PlayerHeldOnlyAuthority.Snapshot retained,
                        out detail)
                    || retained.Fingerprint != command.Before.Fingerprint)
                {
                    return false;
                }

                // Forced drops only run after their previous-hand reservations are prepared and
                // each reserved identity still matches.
                if (PlayerHeldOnlyAuthority.IsForcedDrop(command.Kind)
                    && (!_compoundPrepared || _forcedHands == null || !ForcedHandIdentitiesCurrent()))
                {
                    detail = "Forced native entry requires its concrete previous-hand reservations before dispatch.";
                    return false;
                }

                if (command.Kind == PlayerHeldOnlyAuthority.MutationKind.Lift)
                {
                    // Lift needs a live donor that matches the after-state's instance entry, an
                    // equipment array with at least two slots, and a right hand that is both empty
                    // and not about to be filled.
                    if (liftDonor == null || liftDonor.WasCollected
                                          || !PlayerInventoryBaseline.MatchesInstance(
                                              command.After.InstanceEntry(),
                                              liftDonor)
                                          || Inventory._equipmentSlots == null
                                          || Inventory._equipmentSlots.Length < 2
                                          || Inventory._equipmentSlots[(int)EquipmentSlot.RightHand] != null
                                          || !Inventory.IsSlotNextEmpty(EquipmentSlot.RightHand))
                    {
                        detail = "Lift needs the reserved donor and completed right-hand stow receipt.";
                        return false;
                    }

                    LiftIdentity = new PlayerHeldOnlyAuthority.RepresentativeIdentity(liftDonor);
                }
                else if (liftDonor != null)
                {
                    // Only Lift may carry a donor. A donor passed with any other kind is refused
                    // before anything is committed.
                    return false;
                }

                // From here on the command is committed. The transaction number is consumed even
                // if dispatch later fails, so the same transaction can never be re-executed.
                Command = command;
                LiftItem = liftDonor;
                _lastTransaction = command.Transaction;
                // Failure to yield the input hold throws, and the catch below turns that into a
                // permanent fault rather than a silent refusal.
                if (!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(Bridge, out detail))
                {
                    throw new InvalidOperationException(
                        "Accepted held-item action could not yield the source body hold: " + detail);
                }

                if (PlayerHeldOnlyAuthority.IsForcedDrop(command.Kind))
                {
                    // Records the forced-callback epoch at dispatch. Settlement compares against
                    // it to tell whether any later forced callback arrived.
                    _dispatchedForcedCallbackEpoch = _forcedCallbackEpoch;
                }

                // Remembers the controller's added and removed event delegates. While a command is
                // pending, Lifetime fails if either pointer changes.
                Added = Controller._ItemAddedEvent_k__BackingField?.Pointer ?? IntPtr.Zero;
                Removed = Controller._ItemRemovedEvent_k__BackingField?.Pointer ?? IntPtr.Zero;
                // Clears evidence left from the previous command so that the receipt counts only
                // effects from this dispatch.
                Routines.Clear();
                Drops.Clear();
                RemovalCount = DropStarts = MidActionPhases = 0;
                Strength = 0;
                StrengthSeen = EntryDone = false;
                _receipt = null;
                // Marks the inventory owner busy and records that this source took the flag, so
                // only this source releases it.
                InventoryOwner._busy = _inventoryBusyHeld = true;
                // Opens the native entry permit. The check after the switch requires it to be
                // cleared and EntryDone set by the time the native call returns.
                EntryPermit = true;
                switch (command.Kind)
                {
                    // The native call runs inside the case guard. A true result makes the guard
                    // fail, no other case matches Lift, and execution continues normally; false
                    // throws.
                    case PlayerHeldOnlyAuthority.MutationKind.Lift
                        when !Controller.Lift(command.After.State.ItemId, liftDonor):
                        throw new InvalidOperationException(
                            "Native lift declined after dispatch; retain donor custody.");
                    case PlayerHeldOnlyAuthority.MutationKind.PutDown
                        when !Controller.PutDown(
                            false,
                            command.Drop,
                            false,
                            null,
                            -1,
                            -1):
                        throw new InvalidOperationException("Native put-down declined after dispatch.");
                    case PlayerHeldOnlyAuthority.MutationKind.Remove:
                        Controller.RemoveHeldItem(false, command.Drop);
                        break;
                    case PlayerHeldOnlyAuthority.MutationKind.DropAll:
                        Controller.DropAll();
                        break;
                    case PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop:
                        Controller.IKnockDownReceiver_OnKnockDownStarted();
                        break;
                    case PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop:
                        Controller.IEnterSwimmingReceiver_OnEnterSwimming();
                        break;
                    // Two separate native setters run here, so the permit is reopened between them
                    // and each call has its own permit to consume.
                    case PlayerHeldOnlyAuthority.MutationKind.Settings:
                        Controller.SetInfiniteItemsHackSetting(command.After.State.InfiniteHack);
                        EntryPermit = true;
                        Controller.SetPlaceFullLoadHackSetting(command.After.State.PlaceFullLoadHack);
                        break;
                }

                // Any permit left unconsumed, entry not reached, or failure recorded during the
                // native call is treated as uncertain custody.
                if (EntryPermit || !EntryDone || FailureReason != null)
                {
                    throw new InvalidOperationException(
                        FailureReason ?? "Native entry permit was not consumed and returned.");
                }

                detail = "Native action executed once; delayed effects and aggregate settlement remain retained.";
                return true;
            }
            catch (Exception exception)
            {
                // Fault keeps the first recorded reason, so detail may report an earlier failure
                // rather than this exception.
                Fault(exception.Message);
                detail = FailureReason;
                return false;
            }
            finally
            {
                // The permit is always closed on exit, whether the call succeeded, returned early
                // or threw.
                EntryPermit = false;
            }
        }

        /// <summary>
        /// Returns false while effects are still pending, so callers can poll again. Throws inside
        /// the try mark evidence that contradicts the command and fault the source. The receipt
        /// object is built once and reused.
        /// </summary>
        public bool TryCaptureReceipt(out PlayerHeldOnlyAuthority.NativeReceipt receipt, out string detail)
        {
            receipt = null;
            detail = FailureReason ?? "Exact native held-only effects have not all completed.";
            if (!Lifetime(true) || _heldCall != null)
            {
                return false;
            }

            // After settlement Command is null, and the retained receipt of the last command is
            // returned again without re-running anything.
            if (Command == null)
            {
                if (_lastCommand == null || _receipt == null)
                {
                    return false;
                }

                receipt = _receipt;
                detail = "Previously completed native receipt retained; no action replayed.";
                return true;
            }

            if (!EntryDone)
            {
                return false;
            }

            try
            {
                foreach (HeldRoutine routine in Routines)
                {
                    if (!routine.Done)
                    {
                        return false;
                    }
                }

                // Expected removals: DropAll and forced drops remove every held item, PutDown and
                // Remove remove one, and other kinds remove none. For example, DropAll holding 3
                // expects 3.
                int removalsExpected = Command.Kind is PlayerHeldOnlyAuthority.MutationKind.DropAll
                                       || PlayerHeldOnlyAuthority.IsForcedDrop(Command.Kind)
                    ? Command.Before.State.Count
                    : Command.Kind is PlayerHeldOnlyAuthority.MutationKind.PutDown
                                         or PlayerHeldOnlyAuthority.MutationKind.Remove
                        ? 1
                        : 0;
                // The recorded drops and drop starts must each equal the command's DropCount
                // exactly. A shortfall means effects are still pending.
                if (RemovalCount != removalsExpected || Drops.Count != Command.DropCount
                                                     || DropStarts != Command.DropCount)
                {
                    return false;
                }

                int representativeRemovalCount =
                    Command.Before.State.Count - Command.After.State.Count;
                // Routines expected: one per drop, plus one per representative removed when
                // removals are expected, plus one when a lift ends holding one. A PutDown going
                // from 2 to 1 with DropCount 1 expects 1+1+0 = 2.
                int expectedRoutines =
                    Command.DropCount
                    + (removalsExpected == 0 ? 0 : representativeRemovalCount)
                    + (Command.Kind == PlayerHeldOnlyAuthority.MutationKind.Lift
                       && Command.After.State.Count == 1
                        ? 1
                        : 0);
                // A lift must also have observed a strength value. A lift that ends at count 1
                // must have seen exactly three mid-action phases.
                if (Routines.Count != expectedRoutines
                    || Command.Kind == PlayerHeldOnlyAuthority.MutationKind.Lift
                    && (!StrengthSeen || Command.After.State.Count == 1 && MidActionPhases != 3))
                {
                    return false;
                }

                // Missing forced callbacks cannot resolve by waiting, so this throws and faults
                // instead of returning false.
                if (PlayerHeldOnlyAuthority.IsForcedDrop(Command.Kind) && !ForcedCallbacksComplete)
                {
                    throw new InvalidOperationException(
                        "Forced drop did not execute its exact native previous-hand callbacks.");
                }

                // Each outgoing drop must still refer to its original instance at capture time.
                foreach (PlayerHeldOnlyAuthority.NativeDropEffect drop in Drops)
                {
                    if (drop == null || !drop.Current())
                    {
                        throw new InvalidOperationException("Outgoing drop instance changed before settlement.");
                    }
                }

                if (!PlayerHeldOnlyAuthority.Snapshot.TryCaptureRetained(
                        Bridge,
                        Inventory,
                        Controller,
                        out PlayerHeldOnlyAuthority.Snapshot after,
                        out detail))
                {
                    return false;
                }

                // A completed action whose after-state differs from the server reservation is a
                // permanent fault, not a retry.
                if (after.Fingerprint != Command.After.Fingerprint)
                {
                    throw new InvalidOperationException("Native held-only after-state differs from server reservation.");
                }

                // Takes the smaller of the held count and the active renderers on the held item,
                // or 0 when nothing is held.
                int renderers = Math.Min(
                    Controller._heldCount,
                    Controller.GetHeldItem()?.GetActiveRenderersCount() ?? 0);
                if (renderers < 0)
                {
                    throw new InvalidOperationException("Invalid native held renderer count.");
                }

                // ??= keeps the first receipt, so later captures and replays return the same
                // object.
                _receipt ??= new PlayerHeldOnlyAuthority.NativeReceipt(
                    Command,
                    after,
                    Strength,
                    renderers,
                    Drops.ToArray());
                receipt = _receipt;
                detail = "Native entry, callbacks and retained delayed effects completed; no destination/stat acceptance claimed.";
                return true;
            }
            catch (Exception exception)
            {
                Fault(exception.Message);
                detail = FailureReason;
                return false;
            }
        }

        /// <summary>
        /// Accepts settlement only for the receipt's own transaction and command fingerprint. A
        /// repeat for the last settled command succeeds again without changing state.
        /// </summary>
        public bool TryAcknowledgeSettlement(ulong transaction, string commandFingerprint, out string detail)
        {
            detail = "Exact aggregate settlement and unchanged source completion are required.";
            if (!TryCaptureReceipt(out PlayerHeldOnlyAuthority.NativeReceipt receipt, out detail)
                || receipt.Command.Transaction != transaction
                || receipt.Command.Fingerprint != commandFingerprint)
            {
                return false;
            }

            if (Command == null)
            {
                return _lastCommand?.Fingerprint == commandFingerprint;
            }

            // Compound equipment work linked to this command must also have settled before the
            // held-only reservation is released.
            if (!CompoundEquipmentSettled)
            {
                return false;
            }

            // Clears the unowned-callback flag only if no forced callback arrived after dispatch.
            // Otherwise that callback stays flagged.
            if (PlayerHeldOnlyAuthority.IsForcedDrop(Command.Kind)
                && _dispatchedForcedCallbackEpoch == _forcedCallbackEpoch)
            {
                _unownedForcedCallback = false;
            }

            // The after snapshot becomes the baseline that the next command's before fingerprint
            // must match in TryExecute.
            _settled = receipt.After;
            _lastCommand = Command;
            Command = null;
            LiftItem = null;
            LiftIdentity = null;
            // Releases the busy flag taken at dispatch and clears the compound equipment state.
            // _receipt is kept for replay through TryCaptureReceipt.
            ReleaseInventoryBusy();
            ClearCompoundEquipment();
            detail = "Exact source held-only reservation settled; its native guard remains installed.";
            return true;
        }

        /// <summary>
        /// Checks on every call that this source still describes the live local player. Thread,
        /// load state, object liveness and identity against LocalPlayer, drop forces, the
        /// controller catalog and, when bound, the bridge target must all be unchanged.
        /// </summary>
        internal bool Lifetime(bool bound = true, bool requireGameplay = true)
        {
            // Compares native pointers rather than managed wrappers, so a recreated player,
            // inventory, controller or camera counts as a different object.
            if (Thread != Environment.CurrentManagedThreadId || IsDisposed || FailureReason != null
                                                              || Load != SaveLifecycle.State.BeforeLoadCount
                                                              || !Live(Root) || !Live(Inventory) || !Live(Controller)
                                                              || !Live(Character) || !Live(Vitals)
                                                              || !Live(Camera)
                                                              || LocalPlayer.GameObject?.Pointer
                                                              != Root.Pointer
                                                              || LocalPlayer.Inventory?.Pointer
                                                              != Inventory.Pointer
                                                              || LocalPlayer.FpCharacter?.Pointer
                                                              != Character.Pointer
                                                              || LocalPlayer.Vitals?.Pointer
                                                              != Vitals.Pointer
                                                              || LocalPlayer.MainCam?.transform?.Pointer
                                                              != Camera.Pointer
                                                              || Inventory.HeldOnlyItemController?.Pointer
                                                              != Controller.Pointer
                                                              || Controller._player?.Pointer
                                                              != Inventory.Pointer
                                                              || Controller._logDropForce
                                                              != Baseline.DropProfile.Force
                                                              || Controller._logDropUpForce
                                                              != Baseline.DropProfile.UpForce
                                                              || !Controller.transform.IsChildOf(Root.transform))
            {
                return false;
            }

            // The held-only catalog array and each entry's pointer, item id, held array and
            // capacity must match what was recorded at creation.
            var current = Controller._heldOnlyItems;
            if (current == null || current.WasCollected || current.Pointer != _catalog
                                || current.Length != _entries.Length)
            {
                return false;
            }

            for (int i = 0; i < _entries.Length; i++)
            {
                HeldOnlyItemController.ControllerItemData entry = current[i];
                if (entry == null || entry.WasCollected || entry.Pointer != _entries[i]
                    || entry._itemId != _definitions[i].ItemId || entry._held == null || entry._held.WasCollected
                    || entry._held.Pointer != _renderers[i] || entry._held.Length != _definitions[i].HeldCapacity)
                {
                    return false;
                }
            }

            // Bound checks require a client bridge, a current peer, and a target the local side
            // does not own that equals the local player's entity, plus a live and current
            // inventory owner.
            if (bound && (Bridge == null || Bridge.IsServer || requireGameplay && !Bridge.IsGameplayActive
                                          || !Bridge.Peer.IsCurrent
                                          || !Bridge.TryReadCurrentTarget(out BoltEntity target)
                                          || target.isOwner || LocalPlayer.Entity?.Pointer != target.Pointer
                                          || InventoryOwner == null || InventoryOwner.IsDisposed
                                          || InventoryOwner.IsFaulted || !InventoryOwner.Current()))
            {
                return false;
            }

            // Event delegate pointers are only compared while a command is pending. They are the
            // ones recorded at dispatch.
            return Command == null
                   || Added == (Controller._ItemAddedEvent_k__BackingField?.Pointer ?? IntPtr.Zero)
                   && Removed == (Controller._ItemRemovedEvent_k__BackingField?.Pointer ?? IntPtr.Zero);
        }

        /// <summary>
        /// Only the first reason is kept. Once set, Lifetime returns false, so the source stays
        /// faulted for its remaining lifetime.
        /// </summary>
        internal void Fault(string reason)
        {
            FailureReason ??= "Held-only custody uncertain; no replay/refund: " + reason;
        }

        private void ReleaseInventoryBusy()
        {
            // Clears the owner's busy flag only when this source set it, leaving a flag set by
            // other code untouched.
            if (_inventoryBusyHeld)
            {
                InventoryOwner._busy = false;
                _inventoryBusyHeld = false;
            }
        }

        // Exact route handoff before any bridge binding or native dispatch. This is not rollback of an
        // executed item. After binding or native dispatch this deliberately refuses and normal
        // fail-closed custody remains.
        public bool TryCancelBeforeRetirement(PlayerLifecycle lifecycle, out string detail)
        {
            detail = "Cancellation requires the unchanged paused original source, before any bridge binding or native dispatch.";
            // Lifetime(false) skips the bridge checks because no bridge may be bound yet.
            // _lastTransaction of 0 proves that no command was ever dispatched.
            if (!Lifetime(false) || Bridge != null || Command != null || _lastTransaction != 0
                || _heldCall != null || lifecycle == null
                || LocalPlayer.Entity?.Pointer != lifecycle.OriginalEntity?.Pointer
                || LocalPlayer.Entity?.isOwner != true
                || !Baseline.TryValidateSource(lifecycle, Inventory, out detail))
            {
                return false;
            }

            // Removes this controller's guard and clears the shared source and intent only when
            // they still point at this instance.
            HeldSourceGuards.Remove(Controller.Pointer);
            if (_heldOnlySource == this)
            {
                _heldOnlySource = null;
                _heldIntent = null;
            }

            IsDisposed = true;
            detail = "Unchanged pre-retirement held-only guard cancelled; no item, action or effect was replayed.";
            return true;
        }

        public void Dispose()
        {
            // Retiring from another thread throws instead of returning silently.
            if (Environment.CurrentManagedThreadId != Thread)
            {
                throw new InvalidOperationException("Retire held-only source on its game thread.");
            }

            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            // Retiring with a command in flight faults the source instead of discarding the
            // command.
            if (Command != null)
            {
                Fault("Source retired before aggregate settlement.");
            }

            // Unsubscribes from the bridge's Retired event, since Dispose is registered there as a
            // handler.
            if (Bridge != null)
            {
                Bridge.Retired -= Dispose;
            }

            // A pending command keeps the inventory busy after retirement, so its uncertain
            // custody is not released.
            if (Command == null)
            {
                ReleaseInventoryBusy();
            }
        }

        /// <summary>
        /// Rejects null and interop wrappers that were collected. It also applies Unity's
        /// overloaded null test and implicit bool, which treat destroyed objects as false.
        /// </summary>
        internal static bool Live(Object value)
        {
            return value != null && !value.WasCollected && value;
        }
    }
}
