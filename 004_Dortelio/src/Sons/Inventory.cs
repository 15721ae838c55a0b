/*
 * Wraps the local player's native PlayerInventory in a static API. It offers read probes (counts,
 * ownership, equipped state, view and equipment slots), guarded mutations (add, remove, equip,
 * stow, drop and spawn), layout and model replacements backed by Harmony prefixes, and a plan and
 * readiness service shown in a menu. Almost every entry point goes through TryGetCurrentInventory,
 * which only succeeds on the thread recorded by Initialize, so Initialize must run on the Unity
 * lifecycle thread first. The stow, drop, item-id and spawn mutations share the _executingMutation
 * gate. They capture an InventoryMutationContext before a native call, recheck it afterwards, and
 * report unconfirmed effects instead of retrying. Layout, model and primary-action handles are
 * tracked in pointer-keyed dictionaries whose release helpers remove an entry only for its current
 * owner.
 */
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using PathologicalGames;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Player;
using Sons.StatSystem;
using Sons.Weapon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using TheForest.Items.Inventory;
using TheForest.Items.Utils;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Dortelio.Sons;

/// <summary>
/// Inventory-aware read and action surface over the local player's native inventory.
/// </summary>
public static class Inventory
{
    /// <summary>
    /// Dortelio SDK service key for inventory readiness snapshots.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.inventory";

    /// <summary>
    /// Pairs each public slot with the native slot it is read through; the Eyes entry reads the
    /// native EyesWorn slot. Array order fixes the order of TryCaptureEquipmentSlots results, and a
    /// public slot not listed here is refused by the stow path.
    /// </summary>
    internal static readonly (ItemEquipmentSlot PublicSlot, global::Sons.Items.Core.EquipmentSlot NativeSlot)[]
        CapturedEquipmentSlots =
        {
            (ItemEquipmentSlot.RightHand, global::Sons.Items.Core.EquipmentSlot.RightHand),
            (ItemEquipmentSlot.LeftHand, global::Sons.Items.Core.EquipmentSlot.LeftHand),
            (ItemEquipmentSlot.Chest, global::Sons.Items.Core.EquipmentSlot.Chest),
            (ItemEquipmentSlot.Feet, global::Sons.Items.Core.EquipmentSlot.Feet),
            (ItemEquipmentSlot.FullBody, global::Sons.Items.Core.EquipmentSlot.FullBody),
            (ItemEquipmentSlot.Eyes, global::Sons.Items.Core.EquipmentSlot.EyesWorn)
        };

    /// <summary>
    /// Surfaced through RuntimeMutationEnabled into every plan and snapshot; the execution methods
    /// below do not read it themselves.
    /// </summary>
    private static readonly bool RuntimeInventoryMutationEnabledValue = true;
    /// <summary>
    /// Guards _state and the plan counters and last-action fields; the remaining static state
    /// relies on the owner-thread checks instead of this lock.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Holds the same strings ActionKindName produces for the seven supported kinds, wrapped
    /// read-only so callers of SupportedActionKinds cannot alter it.
    /// </summary>
    private static readonly IReadOnlyList<string> SupportedActionKindNames = Array.AsReadOnly(new[]
    {
        "add-item",
        "remove-item",
        "equip-item",
        "spawn-item",
        "craft-result",
        "register-item",
        "replace-inventory-model"
    });

    /// <summary>
    /// Stays the unknown snapshot until Initialize or Refresh publishes; Publish replaces it as a
    /// whole under SyncRoot.
    /// </summary>
    private static InventorySnapshot _state = InventorySnapshot.CreateUnknown();
    /// <summary>
    /// Makes Initialize idempotent so events are not subscribed twice.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Zero until Initialize runs; every thread check treats zero as uninitialized, so all reads
    /// and mutations refuse before initialization.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Environment.TickCount64 value of the last owner-thread Refresh, used by CreateContent to
    /// reuse a snapshot for 2000 ms.
    /// </summary>
    private static long _refreshedAt;
    /// <summary>
    /// Counts every PlanAction call; accepted plus rejected always equals this, because RecordPlan
    /// increments exactly one of them per call.
    /// </summary>
    private static int _planRequestCount;
    private static int _acceptedPlanCount;
    private static int _rejectedPlanCount;
    /// <summary>
    /// The four last-action fields hold these defaults until the first plan is recorded and are
    /// read together by GetActionMetrics.
    /// </summary>
    private static string _lastActionKind = "none";
    private static string _lastActionStatus = "INFO";
    private static string _lastActionDetail = "No inventory action has been planned.";
    private static string _lastActionReason = "none";
    /// <summary>
    /// Reentrancy gate set just before each mutation's try block and cleared in its finally, so a
    /// native call that reenters a wrapper is refused rather than nested.
    /// </summary>
    private static bool _executingMutation;
    /// <summary>
    /// Keyed by ItemRenderable pointer, so a single renderable can belong to at most one live model
    /// replacement at a time.
    /// </summary>
    private static readonly Dictionary<nint, InventoryModelReplacement> InventoryModelOwners = [];
    /// <summary>
    /// Set once an install is tried, so a failed Harmony patch is not attempted again; the cached
    /// failure text is returned instead.
    /// </summary>
    private static bool _layoutHookAttempted;
    /// <summary>
    /// True only after Patch returned without throwing; EnsureLayoutHook returns this value.
    /// </summary>
    private static bool _layoutHookInstalled;
    /// <summary>
    /// Limits the material-restore warning in BeforeLayoutItemDisable to the first failure, so a
    /// repeating OnDisable does not flood the log.
    /// </summary>
    private static bool _layoutRestoreWarned;
    /// <summary>
    /// One SDK layout per (inventory pointer, item ID) pair; TryCreateLayout refuses a second
    /// layout for the same pair.
    /// </summary>
    private static readonly Dictionary<(nint Inventory, int ItemId), InventoryLayout> LayoutOwners = [];
    /// <summary>
    /// Lets the OnDisable prefix find the owning layout from a layout item pointer with one lookup.
    /// </summary>
    private static readonly Dictionary<nint, InventoryLayout> LayoutItemOwners = [];
    /// <summary>
    /// Empty until an install attempt fails; it then becomes the status for every later call.
    /// </summary>
    private static string _layoutHookFailure = "";
    private static bool _primaryActionHookAttempted;
    private static bool _primaryActionHookInstalled;
    /// <summary>
    /// Keyed by layout group pointer; the interaction prefix consults it for every group, and an
    /// unbound group falls through to native behavior.
    /// </summary>
    private static readonly Dictionary<nint, InventoryPrimaryActionBinding> PrimaryActionBindings = [];
    private static string _primaryActionHookFailure = "";

    /// <summary>
    /// Maximum entries permitted per capture, including duplicates.
    /// </summary>
    public const int MaxCaptureItems = 256;

    /// <summary>
    /// Stows the item in an occupied right hand, left hand, chest, feet, full body or eyes slot using the
    /// native unequip routine.
    /// </summary>
    public static bool TryStowEquipmentSlot(ItemEquipmentSlot slot, out EquipmentStowResult result) =>
        TryStowEquipmentSlot(slot, null, out result);

    /// <summary>Stows one occupied slot only when its represented item ID matches the supplied value.</summary>
    public static bool TryStowEquipmentSlot(ItemEquipmentSlot slot, int expectedItemId, out EquipmentStowResult result) =>
        TryStowEquipmentSlot(slot, (int?)expectedItemId, out result);

    /// <summary>
    /// Both public overloads land here; a null expected ID accepts whatever occupies the slot. The
    /// order is: validate the ID and slot, resolve the inventory, refuse reentry, capture the slot,
    /// vet the definition, revalidate the instance pointer and idleness, unequip once, then recheck
    /// the context and capture again. The second result argument records whether unequip was
    /// invoked, so a false return can still mean a stow happened.
    /// </summary>
    private static bool TryStowEquipmentSlot(ItemEquipmentSlot slot, int? expectedItemId,
        out EquipmentStowResult result)
    {
        // Placeholder only; every return path below assigns its own result.
        result = new EquipmentStowResult(slot, false, null, null, null, "Not attempted.");
        // The relational pattern does not match null, so only a supplied value is checked: null
        // passes, while 0 or -4 is refused before any inventory access.
        if (expectedItemId is <= 0)
        {
            result = new EquipmentStowResult(slot, false, null, null, null,
                "A positive expected item ID is required.");
            return false;
        }

        // Linear search of the six-entry table; nativeSlot keeps its default value unless
        // knownSlot becomes true.
        global::Sons.Items.Core.EquipmentSlot nativeSlot = default;
        var knownSlot = false;
        foreach (var (publicSlot, candidateNativeSlot) in CapturedEquipmentSlots)
        {
            if (publicSlot != slot)
            {
                continue;
            }

            nativeSlot = candidateNativeSlot;
            knownSlot = true;
            break;
        }

        if (!knownSlot)
        {
            result = new EquipmentStowResult(slot, false, null, null, null,
                "A known equipment slot is required.");
            return false;
        }

        // Thread, player and inventory checks come before the reentry check, so an off-thread call
        // reports the thread problem even while a mutation is running.
        if (!TryGetCurrentInventory(out PlayerInventory? inventory, out var detail))
        {
            result = new EquipmentStowResult(slot, false, null, null, null, detail);
            return false;
        }

        // Refuses instead of waiting; nothing is queued for later.
        if (_executingMutation)
        {
            result = new EquipmentStowResult(slot, false, null, null, null,
                "An SDK inventory action is already executing; no action was queued.");
            return false;
        }

        InventoryEquipmentSlotCapture? before = null;
        InventoryEquipmentSlotCapture? after = null;
        var action = false;
        // Set before the try so the finally clears it on every exit, including the early returns
        // inside the block.
        _executingMutation = true;
        try
        {
            // The pre-stow capture is also returned to the caller for diagnostics on every later
            // failure.
            before = CaptureEquipmentSlot(inventory!, slot, nativeSlot);
            // The capture must have read successfully and show an item present, nothing queued in
            // the next slot (a definite false, not an unknown), and a slot lock that did not read
            // true. The equipment must also be idle.
            if (!before.ReadSucceeded || before.CurrentItemFound != true
                                      || before.NextItemFound != false || before.NativeSlotLockResult == true
                                      || !EquipmentStowIdle(inventory!))
            {
                result = new EquipmentStowResult(slot, false, before, null, null,
                    "Stow requires a readable occupied slot and idle equipment. " + before.Status);
                return false;
            }

            // This ID feeds both the expected-ID comparison and the definition lookup in
            // TryGetMutationContext.
            var itemId = before.CurrentItemId!.Value;
            if (expectedItemId.HasValue && itemId != expectedItemId.Value)
            {
                result = new EquipmentStowResult(slot, false, before, null, null,
                    "The slot's current item does not match the expected item ID; no stow was invoked.");
                return false;
            }

            // Beyond the definition lookup, this checks in-world state, a recognized build,
            // specialized authority and, when networked, local entity ownership.
            if (!TryGetMutationContext(inventory!, itemId, out var context, out var data, out detail))
            {
                result = new EquipmentStowResult(slot, false, before, null, null, detail);
                return false;
            }

            // Definitions flagged this way are refused even though the slot is otherwise eligible,
            // leaving them to a drop path.
            if (data!._canNotBeStored || data._alwaysDropOnUnequip)
            {
                result = new EquipmentStowResult(slot, false, before, null, null,
                    "This item requires a drop workflow, not stow.");
                return false;
            }

            // Fetches the live instance so its pointer can be compared once more just before the
            // native call.
            if (!inventory!.TryGetItemInSlot(nativeSlot, out ItemInstance? current)
                || current is null || current.WasCollected || current.Pointer == IntPtr.Zero
                || current._itemID != itemId)
            {
                result = new EquipmentStowResult(slot, false, before, null, null,
                    "The slot's current item changed before stow.");
                return false;
            }

            // Final gate right before unequip: the context is unchanged, no specialized authority
            // holds the inventory, equipment is idle, the next slot is still empty, and the slot
            // still holds the same instance pointer read above.
            if (!MutationContextCurrent(inventory!, context, out detail) || PlayerInventoryEnforcement.IsEquipmentAuthorityHeld(inventory!)
                || !EquipmentStowIdle(inventory!)
                || inventory!.TryGetItemInNextSlot(nativeSlot, out _)
                || !inventory.TryGetItemInSlot(nativeSlot, out ItemInstance? revalidated)
                || revalidated is null || revalidated.WasCollected
                || revalidated.Pointer != current.Pointer)
            {
                result = new EquipmentStowResult(slot, false, before, null, null,
                    "Equipment or inventory changed before stow. " + detail);
                return false;
            }

            // Set before the native call so the catch block reports an unconfirmed stow rather
            // than claiming nothing ran.
            action = true;
            inventory!.UnequipItemAtSlot(nativeSlot, false, true, false, false, false, false);
            // When the context changed, the result marks the stow as invoked but carries no after
            // capture and returns false.
            if (!MutationContextCurrent(inventory!, context, out detail))
            {
                result = new EquipmentStowResult(slot, true, before, null, null,
                    "Stow returned, but the local inventory changed. Do not automatically retry. " + detail);
                return false;
            }

            // The after capture is taken only once the context still matches, then the context is
            // checked again to make sure the capture itself saw the same inventory.
            after = CaptureEquipmentSlot(inventory!, slot, nativeSlot);
            if (!MutationContextCurrent(inventory!, context, out detail))
            {
                // Dropped so the result never carries a readback taken across an inventory change.
                after = null;
                result = new EquipmentStowResult(slot, true, before, null, null,
                    "Inventory changed during stow readback. Do not automatically retry. " + detail);
                return false;
            }

            // Tri-state outcome: null when either read failed, true only when both current and
            // next reads found nothing. For example, an empty current slot with a failed next-slot
            // read gives null, which returns false with the unconfirmed message.
            bool? immediatelyEmpty = !after.CurrentReadSucceeded || !after.NextReadSucceeded
                ? null
                : after.CurrentItemFound == false && after.NextItemFound == false;
            result = new EquipmentStowResult(
                slot,
                true,
                before,
                after,
                immediatelyEmpty,
                (immediatelyEmpty.GetValueOrDefault()
                    ? "Slot observed empty; animation and replication may still be pending. "
                    : "Stow returned without a confirmed empty slot; do not automatically retry. ")
                + after.Status);
            // Null and false both return false, so true means an empty slot was actually observed.
            return immediatelyEmpty.GetValueOrDefault();
        }
        catch (Exception error)
        {
            // The message depends on whether unequip had been reached; before/after captures taken
            // so far are kept.
            result = new EquipmentStowResult(slot, action, before, after, null,
                (action
                    ? "Stow is unconfirmed; do not automatically retry. "
                    : "No stow was invoked. ")
                + error.Message);
            return false;
        }
        finally
        {
            _executingMutation = false;
        }
    }

    /// <summary>
    /// The equipment counts as idle when the inventory view is open and the hands are unequipped.
    /// It also requires no right-hand equip sequence, live props with no left-hand blend coroutine,
    /// no throw or quick-select in progress, and no held-only item. The bare props operand uses
    /// Unity's implicit bool to reject a destroyed object. Stow and StoredDrop both rely on this
    /// test.
    /// </summary>
    private static bool EquipmentStowIdle(PlayerInventory inventory)
    {
        var view = inventory._currentView;
        var equipState = inventory._currentEquipState;
        var props = inventory._InventoryProps_k__BackingField;
        var heldItems = inventory.HeldOnlyItemController;
        return view == PlayerInventory.PlayerViews.Inventory
               && equipState == PlayerInventory.HandEquipState.Unequipped
               && inventory._equipSequenceRight is null
               && props is not null && !props.WasCollected && props
               && props._leftHandWideBlendCoroutine is null
               && !inventory._IsThrowing_k__BackingField
               && !inventory._IsInQuickSelect_k__BackingField
               && (heldItems is null || !heldItems.HasItem);
    }

    /// <summary>
    /// Captures equipment slot state for the current local player. A false return means the call
    /// could not be made safely. Individual failed reads are represented in their entries and never become false.
    /// </summary>
    public static bool TryCaptureEquipmentSlots(out IReadOnlyList<InventoryEquipmentSlotCapture> entries, out string status)
    {
        // Left empty on every false return so callers never see partial results.
        entries = Array.Empty<InventoryEquipmentSlotCapture>();
        if (!TryGetCurrentInventory(out PlayerInventory? originalInventory, out status))
        {
            return false;
        }

        try
        {
            // One entry per table row, in table order.
            var results = new InventoryEquipmentSlotCapture[CapturedEquipmentSlots.Length];
            var anyReadFailed = false;
            for (var index = 0; index < results.Length; index++)
            {
                // Checked before each slot read; the negated != uses Unity's overloaded equality
                // to catch a destroyed object the wrapper still references.
                if (originalInventory!.WasCollected || !(originalInventory != null))
                {
                    status = "The local player's inventory became unavailable during equipment capture. No results were returned.";
                    return false;
                }

                var mapping = CapturedEquipmentSlots[index];
                // CaptureEquipmentSlot turns individual read failures into status text, so a
                // single failed slot does not abort the loop.
                var slotCapture = CaptureEquipmentSlot(originalInventory!, mapping.PublicSlot, mapping.NativeSlot);
                results[index] = slotCapture;
                anyReadFailed |= !slotCapture.ReadSucceeded;
            }

            // Reacquiring the inventory after the loop makes sure all six reads came from the same
            // live inventory.
            if (!TryGetCurrentInventory(out PlayerInventory? inventoryAfterCapture, out status))
            {
                return false;
            }

            if (inventoryAfterCapture!.Pointer != originalInventory!.Pointer)
            {
                status = "The local player's inventory changed during equipment capture. No results were returned.";
                return false;
            }

            entries = Array.AsReadOnly(results);
            // An empty status with true means every slot read succeeded.
            status = anyReadFailed ? "Some equipment reads failed. Inspect each entry's Status." : "";
            return true;
        }
        catch (Exception error)
        {
            status = "Could not capture the local player's equipment: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads the current slot, the next slot and the lock separately; each failure becomes text in
    /// the capture instead of an exception.
    /// </summary>
    private static InventoryEquipmentSlotCapture CaptureEquipmentSlot(PlayerInventory inventory,
        ItemEquipmentSlot slot, global::Sons.Items.Core.EquipmentSlot nativeSlot)
    {
        ReadEquipmentSlotItem(inventory, nativeSlot, false, out var currentFound, out var currentId, out var currentStatus);
        ReadEquipmentSlotItem(inventory, nativeSlot, true, out var nextFound, out var nextId, out var nextStatus);

        bool? lockResult = null;
        var lockStatus = "";
        try
        {
            lockResult = inventory.IsSlotLocked(nativeSlot);
        }
        catch (Exception error)
        {
            lockStatus = "Could not read the slot lock: " + error.Message;
        }

        // Non-empty parts are space-joined and trimmed. For example, "" + " " + "X" + " " + ""
        // becomes " X ", which trims to "X".
        var status = currentStatus.Length == 0
                     && nextStatus.Length == 0
                     && lockStatus.Length == 0
            ? ""
            : (currentStatus + " " + nextStatus + " " + lockStatus).Trim();
        return new InventoryEquipmentSlotCapture(
            slot,
            currentFound,
            currentId,
            nextFound,
            nextId,
            lockResult,
            status);
    }

    /// <summary>
    /// itemFound is null only when the query threw. A found item with an unusable instance or a
    /// nonpositive ID keeps itemFound true but leaves itemId null and sets status.
    /// </summary>
    private static void ReadEquipmentSlotItem(PlayerInventory inventory,
        global::Sons.Items.Core.EquipmentSlot slot, bool nextSlot,
        out bool? itemFound, out int? itemId, out string status)
    {
        itemFound = null;
        itemId = null;
        status = "";
        var readName = nextSlot ? "Next-slot" : "Current-slot";
        try
        {
            // The same item variable receives the output of whichever query runs.
            var found = nextSlot
                ? inventory.TryGetItemInNextSlot(slot, out var item)
                : inventory.TryGetItemInSlot(slot, out item);
            itemFound = found;
            if (!found)
            {
                return;
            }

            if (item is null || item.WasCollected || item.Pointer == IntPtr.Zero)
            {
                status = readName + " query reported an item, but its instance is unavailable.";
            }
            else
            {
                var id = item._itemID;
                // For example, a found item with ID 0 reports "...nonpositive ID: 0." and itemId
                // stays null.
                if (id <= 0)
                {
                    status = readName + " query reported an item with a nonpositive ID: " + id + ".";
                }
                else
                {
                    itemId = id;
                }
            }
        }
        catch (Exception error)
        {
            status = readName + " item read failed: " + error.Message;
        }
    }

    /// <summary>
    /// Drops one known stored inventory item using Sons' native item-instance drop path. The item must be uniquely
    /// stored, not held or equipped. Client-originated drops are refused.
    /// </summary>
    public static bool TryDropStoredItem(ItemInstance item, out GameObject? droppedObject, out ItemDropResult result) =>
        TryDropItem(item, 0, false, out droppedObject, out result);

    /// <summary>Drops one unique count-only item through its single native representative.</summary>
    public static bool TryDropCountedItem(int itemId, out GameObject? droppedObject, out ItemDropResult result) =>
        TryDropItem(null, itemId, true, out droppedObject, out result);

    /// <summary>
    /// Shared by both public drop entry points. The counted path passes a null item plus an ID, and
    /// the stored path derives the ID from the instance. The StoredDrop constructor vets the
    /// request, TryEnter makes it the single active drop, and Apply runs the debit and spawn
    /// phases. The finally block always disposes it and clears the gate.
    /// </summary>
    private static bool TryDropItem(ItemInstance? item, int itemId, bool counted,
        out GameObject? droppedObject, out ItemDropResult result)
    {
        droppedObject = null;
        // Placeholder replaced on every path; WithDetail keeps the remaining fields.
        result = new ItemDropResult(0, false, null, false, false, false, null, null, false, "Not attempted.");
        if (!TryGetCurrentInventory(out PlayerInventory? inventory, out var detail))
        {
            result = result.WithDetail(detail);
            return false;
        }

        // Drops additionally need PlayerInventoryEnforcement.LocalDropReady, which the other
        // mutations do not check.
        if (_executingMutation || !PlayerInventoryEnforcement.LocalDropReady)
        {
            result = result.WithDetail("Drop requires idle SDK actions and qualified native inventory hooks.");
            return false;
        }

        // Stays null if the constructor throws, so the catch reports that no native action ran.
        StoredDrop? operation = null;
        _executingMutation = true;
        try
        {
            // A stored drop needs a live instance; counted drops build their own representative
            // inside StoredDrop.
            if (!counted && (item is null || item.WasCollected || item.Pointer == IntPtr.Zero))
            {
                result = result.WithDetail("A live exact stored item is required.");
                return false;
            }

            if (!counted)
            {
                itemId = item!._itemID;
            }

            // Looks the definition up in the native item cache, not the SDK catalog.
            if (!TryGetExecutionItem(itemId, out var itemData, out detail))
            {
                result = result.WithDetail(detail);
                return false;
            }

            // Throws InvalidOperationException on any precondition failure, which lands in the
            // catch below.
            operation = new StoredDrop(inventory!, item, itemData!, counted);
            // Fails if another drop is active or custody changed since construction; no native
            // call has happened yet.
            if (!operation.TryEnter())
            {
                result = operation.Result("Stored item custody changed before dispatch; no action was invoked.");
                return false;
            }

            // Returns true only when both the debit and a matching live pickup were observed.
            var accepted = operation.Apply(out droppedObject);
            result = operation.Result(accepted
                ? "Exact debit and live pickup observed. Save persistence and remote delivery are not confirmed."
                : "Drop is unconfirmed; do not automatically retry or refund.");
            return accepted;
        }
        catch (Exception error)
        {
            // Once an operation exists, its Result carries the phase flags reached so far;
            // otherwise only the error text is reported.
            result = operation?.Result(
                         "Drop failed; inspect attempted phases before taking further action. " + error.Message)
                     ?? result.WithDetail("No native action was invoked. " + error.Message);
            return false;
        }
        finally
        {
            // Dispose clears the active registration so later hook calls no longer find this drop.
            operation?.Dispose();
            _executingMutation = false;
        }
    }

    /// <summary>
    /// Phase-tracked drop of one item. The constructor snapshots custody and item modules. Apply
    /// calls the native remove and then the native drop-spawn, and after each it compares custody
    /// against the snapshot with an expected delta of 0 or -1. The Permit methods each grant one
    /// step only once, in a fixed order: removal at depth 1, then instance and remainder at depth
    /// 2, then spawn at depth 1. The Observe methods record whether the native step ran and
    /// succeeded. Apply relies on these flags.
    /// </summary>
    internal sealed class StoredDrop : IDisposable
    {
        /// <summary>
        /// A single static slot, so only one drop can be active across all instances; volatile so
        /// readers see the latest value.
        /// </summary>
        private static volatile StoredDrop? _current;
        private readonly PlayerInventory _inventory;
        private readonly ItemInstanceManager _manager;
        private readonly ItemInstance _item;
        private readonly ItemData _data;
        private readonly InventoryMutationContext _context;
        /// <summary>
        /// Custody captured at construction; every CustodyMatches call compares against it.
        /// </summary>
        private readonly EquipmentTransfer.Custody _before;
        /// <summary>
        /// Snapshot of the item's module state; Current requires it to still hold.
        /// </summary>
        private readonly InventoryStorage.WorldItemSnapshot _modules;
        private readonly GameObject _root;
        private readonly Transform _prefab;
        private readonly int _itemId;
        private readonly bool _counted;
        /// <summary>
        /// Step flags: each Entered flag is set by its Permit method, and each Observed flag by the
        /// matching Observe method.
        /// </summary>
        private bool _active, _removeEntered, _instanceEntered, _instanceObserved, _remainderEntered, _remainderObserved;
        private bool _debitObserved, _spawnEntered;
        private bool _debitAttempted, _spawnAttempted, _spawnReturned, _pickupObserved;
        /// <summary>
        /// Null until RemoveItem returns, then holds its raw return value.
        /// </summary>
        private bool? _nativeDebit;
        /// <summary>
        /// Stored count after the latest phase; cleared before spawning so a debit-phase count is
        /// not reported as post-spawn.
        /// </summary>
        private int? _afterCount;

        internal static StoredDrop? Active => _current;

        internal StoredDrop(
            PlayerInventory inventory, ItemInstance? item, ItemData data, bool counted)
        {
            // Needs no drop already active, drop hooks ready, a valid mutation context, the
            // definition passed in being the same native object as the cached one, and an offline
            // game or the host.
            if (_current is not null || !PlayerInventoryEnforcement.LocalDropReady
                || !TryGetMutationContext(inventory, data._id, out _context, out var definition, out _)
                || !Same(data, definition!) || (BoltNetwork.isRunning && !BoltNetwork.isServer))
            {
                throw new InvalidOperationException("A local offline player or host with unreserved inventory is required.");
            }

            _inventory = inventory;
            _manager = inventory._itemInstanceManager;
            _item = item!;
            _itemId = data._id;
            _data = data;
            _counted = counted;
            // Captured so Current can detect a replaced local player object.
            _root = LocalPlayer.GameObject!;
            _prefab = data.PickupPrefab;
            // Counted drops check only the definition, because their representative is created
            // later. Stored drops also check that the instance still matches it.
            if (!Live(_manager) || !Live(_root!) || !Live(_prefab!)
                || (counted ? !DefinitionCurrent() : !ProfileCurrent()) || !EquipmentStowIdle(inventory)
                || !PickupServiceReady())
            {
                throw new InvalidOperationException(
                    "A supported storable item, ordinary pickup prefab and idle world inventory are required.");
            }

            // The prefab's PickUp must carry the same ID; counted drops further require the plain
            // single-amount pickup form.
            PickUp? pickup = _prefab!.GetComponent<PickUp>();
            if (!Live(pickup!) || pickup._itemId != _itemId || counted && !CountedPickupSupported(pickup))
            {
                throw new InvalidOperationException("The definition has no matching ordinary pickup.");
            }

            // Any nonzero next-slot entry means an equip transition is still underway, so the drop
            // is refused.
            _before = EquipmentTransfer.Custody.Capture(inventory);
            foreach (var pending in _before.Next)
            {
                if (pending != 0)
                {
                    throw new InvalidOperationException("An equipment transition is still pending.");
                }
            }

            if (counted)
            {
                if (!_before.IsCountedStorage(_itemId) || _before.HasHeldItem(_itemId))
                {
                    throw new InvalidOperationException("The item must have positive count-only storage and no held instance.");
                }
                // Creates a fresh representative for the count-only item; it must be detached from
                // custody, have no world object and carry no modules.
                _item = new ItemInstance(_itemId);
                if (!Alive(_item!) || !_before.IsDetached(_item!.Pointer) || Live(_item.ItemObject)
                    || !Alive(_item._modules) || _item._modules.Count != 0)
                {
                    throw new InvalidOperationException("The count-only representative is not detached and module-free.");
                }
            }
            else if (!_before.IsUniqueStorage(_itemId) || _before.Occurrences(item!.Pointer) != 1
                     || _before.Objects.ContainsKey(_itemId) || Live(item!.ItemObject))
            {
                throw new InvalidOperationException("The exact instance must be uniquely stored, not held or count-only.");
            }

            _modules = new InventoryStorage.WorldItemSnapshot(_item);
        }

        /// <summary>
        /// Reads the volatile field once so the check and the return see the same operation.
        /// </summary>
        internal static StoredDrop? ForInventory(PlayerInventory inventory)
        {
            var operation = _current;
            return operation is not null && Same(inventory, operation._inventory) ? operation : null;
        }

        /// <summary>
        /// Matches the manager captured at construction or, on the owner thread, whatever manager
        /// the inventory holds now.
        /// </summary>
        internal static StoredDrop? ForManager(ItemInstanceManager manager)
        {
            var operation = _current;
            if (operation is null)
            {
                return null;
            }
            if (Same(manager, operation!._manager))
            {
                return operation;
            }
            return Thread.CurrentThread.ManagedThreadId == _ownerThreadId && Live(operation!._inventory)
                   && Same(manager, operation!._inventory._itemInstanceManager)
                ? operation : null;
        }

        /// <summary>
        /// A delta of 0 means custody still equals the construction snapshot.
        /// </summary>
        internal bool TryEnter()
        {
            if (_current is not null || !Current() || !CustodyMatches(0))
            {
                return false;
            }
            _active = true;
            _current = this;
            return true;
        }

        /// <summary>
        /// The debit phase requires RemoveItem to return true, ObserveRemoval to have confirmed the
        /// hooked call, and custody to be down by exactly one. The spawn phase requires
        /// ObserveSpawn to have confirmed the call, custody to still be at -1 and a live output.
        /// Every step also reruns Current, so any drift stops the drop between phases.
        /// </summary>
        internal bool Apply(out GameObject? output)
        {
            output = null;
            if (!_active || !Current() || !CustodyMatches(0))
            {
                return false;
            }

            _debitAttempted = true;
            // The remove is scoped to this exact instance and an amount of 1, which PermitRemoval
            // requires.
            _nativeDebit = _inventory.RemoveItem(_itemId, 1, false, false, true, _item, false);
            if (!Current())
            {
                return false;
            }
            var observed = EquipmentTransfer.Custody.Capture(_inventory);
            _afterCount = observed.StoredCount(_itemId);
            if (!_nativeDebit.GetValueOrDefault() || !_debitObserved
                || !CustodyMatches(observed, -1))
            {
                return false;
            }

            _spawnAttempted = true;
            _afterCount = null;
            // output is filled by reference; when the native call leaves it unset, the Live check
            // below rejects the drop.
            PlayerInventory.DropItemInternal(_itemId, _item, false, ref output, 1);
            if (!Current())
            {
                return false;
            }
            observed = EquipmentTransfer.Custody.Capture(_inventory);
            _afterCount = observed.StoredCount(_itemId);
            if (!_spawnReturned || !CustodyMatches(observed, -1) || !Live(output!))
            {
                return false;
            }
            var pickup = output!.GetComponent<PickUp>();
            // The pickup must carry this ID, an amount of 1, and a reference to the same instance.
            // For counted drops, the representative's world object must also be this output.
            _pickupObserved = Live(pickup!) && pickup._itemId == _itemId && pickup._amountToAdd == 1
                              && Same(pickup._ItemInstance_k__BackingField!, _item)
                              && (!_counted || Same(_item.ItemObject!, output) && CountedPickupSupported(pickup));
            return _pickupObserved;
        }

        /// <summary>
        /// All conditions are evaluated left to right; the final assignment both sets
        /// _removeEntered and yields true, and it is reached only when everything before it held.
        /// After that, !_removeEntered makes every later call false.
        /// </summary>
        internal bool PermitRemoval(int id, int amount, bool overflow, bool equipPrevious,
            bool quickSelect, ItemInstance? item, bool instantDestroy, int depth) =>
            _active && _debitAttempted && !_removeEntered && depth == 1 && id == _itemId && amount == 1
            && !overflow && !equipPrevious && quickSelect && !instantDestroy && Same(item, _item)
            && Current() && CustodyMatches(0) && (_removeEntered = true);

        /// <summary>
        /// Allowed only after removal entered and only at nesting depth 2; like PermitRemoval it
        /// grants once.
        /// </summary>
        internal bool PermitInstance(ItemInstance item, int depth) =>
            _active && _removeEntered && !_instanceEntered && depth == 2 && Same(item, _item)
            && Current() && CustodyMatches(0) && (_instanceEntered = true);

        /// <summary>
        /// Expects custody already down by one once the instance step has run.
        /// </summary>
        internal void ObserveInstance(bool ranOriginal, bool result, Exception? error) =>
            _instanceObserved = ranOriginal && result && error is null && Current() && CustodyMatches(-1);

        /// <summary>
        /// Expects a zero-amount remainder call with callbacks not suppressed, after the instance
        /// step was observed.
        /// </summary>
        internal bool PermitRemainder(int id, int amount, bool suppressCallback, int depth) =>
            _active && _instanceObserved && !_remainderEntered && depth == 2 && id == _itemId
            && amount == 0 && !suppressCallback && Current() && CustodyMatches(-1) && (_remainderEntered = true);

        /// <summary>
        /// Success means the original ran, returned 0 and threw nothing while custody stayed at -1.
        /// </summary>
        internal void ObserveRemainder(bool ranOriginal, int result, Exception? error) =>
            _remainderObserved = ranOriginal && result == 0 && error is null && Current() && CustodyMatches(-1);

        /// <summary>
        /// The overall removal counts only when both nested steps were observed as well, so Apply's
        /// debit check covers all three.
        /// </summary>
        internal void ObserveRemoval(bool ranOriginal, bool result, Exception? error) =>
            _debitObserved = ranOriginal && result && error is null && _instanceObserved && _remainderObserved
                             && Current() && CustodyMatches(-1);

        /// <summary>
        /// Allowed only after the debit was confirmed, for this exact instance, a single non-fake
        /// count, and a still-supported pickup for counted drops.
        /// </summary>
        internal bool PermitSpawn(int id, ItemInstance? item, bool fakeDrop, int count, int depth) =>
            _active && _spawnAttempted && _debitObserved && !_spawnEntered && depth == 1 && id == _itemId
            && Same(item, _item) && !fakeDrop && count == 1 && Current() && CustodyMatches(-1)
            && (!_counted || CountedPickupSupported(_prefab!.GetComponent<PickUp>())) && (_spawnEntered = true);

        /// <summary>
        /// Requires the spawn to have been permitted first, so a spawn that bypassed PermitSpawn
        /// never counts.
        /// </summary>
        internal void ObserveSpawn(bool ranOriginal, Exception? error) =>
            _spawnReturned = ranOriginal && error is null && _spawnEntered;

        /// <summary>
        /// Full identity and liveness recheck used before and after each step. It checks the owner
        /// thread, this being the active drop once entered, the mutation context and offline or
        /// host status. It also requires no specialized hold on the inventory or manager, the same
        /// player object and manager, and a live player that is neither downed, dying nor
        /// respawning. The item profile, equipment idleness and module snapshot must all still
        /// hold.
        /// </summary>
        private bool Current()
        {
            return Thread.CurrentThread.ManagedThreadId == _ownerThreadId && (!_active || (object)_current == this)
                   && MutationContextCurrent(_inventory, _context, out _)
                   && (!BoltNetwork.isRunning || BoltNetwork.isServer)
                   && !PlayerInventoryEnforcement.IsSpecializedInventoryHeld(_inventory)
                   && !InventoryStorage.IsManagerHeld(_manager)
                   && Same(_root, LocalPlayer.GameObject!) && Same(_manager, _inventory._itemInstanceManager)
                   && Live(LocalPlayer.Stats!) && Same(LocalPlayer.Stats._inventory!, _inventory)
                   && !LocalPlayer.Stats._playerIsDowned
                   && LocalPlayer.Stats._dyingState == PlayerStats.DyingState.NotDying
                   && !LocalPlayer.Stats._respawning && ProfileCurrent()
                   && EquipmentStowIdle(_inventory) && _modules.Current();
        }

        /// <summary>
        /// A counted representative must have no world object until the spawn has been entered.
        /// </summary>
        private bool ProfileCurrent() =>
            Alive(_item) && Live(_data) && Same(_item._data!, _data) && _item._itemID == _itemId
            && (!_counted || _spawnEntered || _item.ItemObject is null) && DefinitionCurrent();

        /// <summary>
        /// The definition's unique-instance flag must be the opposite of _counted, so stored drops
        /// take unique definitions and counted drops take non-unique ones. It also needs storable,
        /// spawnable, a positive max amount, the type bit test, the same pickup prefab and
        /// game-mode validity. Counted drops further exclude the listed special item kinds.
        /// </summary>
        private bool DefinitionCurrent()
        {
            return Live(_data) && _data._id == _itemId && _data._eachInstanceIsUnique != _counted
                && !_data._canNotBeStored && !_data._alwaysDropOnUnequip && _data._maxAmount > 0
                && ((int)_data._type & 16) != 0 && _data._canBeSpawned
                && Same(_prefab, _data.PickupPrefab)
                && (!_counted || !_data._hasVisualVariant && !_data._isDismemberedLimb
                    && !_data._isPerishable && !_data._isVolumeContainer
                    && !_data._hasBloodReveal && !_data._isStructureElement && !_data._isGPSLocator
                    && !_data._canBePlated && !_data._isUpgradeableArrow)
                && ItemUtils.IsValidForCurrentGameMode(_data);
        }

        private bool CustodyMatches(int delta) =>
            CustodyMatches(EquipmentTransfer.Custody.Capture(_inventory), delta);

        /// <summary>
        /// Stored drops compare the exact instance via Matches. Counted drops require the
        /// representative to stay detached and the stored count to change by delta, which is 0
        /// before the debit and -1 after it.
        /// </summary>
        private bool CustodyMatches(EquipmentTransfer.Custody after, int delta)
        {
            return !_counted
                ? _before.Matches(after, _item, delta, -1, -1)
                : after.IsDetached(_item.Pointer) && _before.CountedMatches(after, _itemId, delta);
        }

        /// <summary>
        /// Compares the native class pointer so only the exact PickUp class passes, not a subclass.
        /// It also requires a non-infinite pickup whose amount range is exactly 1 to 1, with no
        /// weapon, mods or renderable components in its children.
        /// </summary>
        private bool CountedPickupSupported(PickUp? pickup)
        {
            if (!Live(pickup!) || pickup._itemId != _itemId || pickup._infinite
                || IL2CPP.il2cpp_object_get_class(pickup.Pointer)
                != Il2CppClassPointerStore<PickUp>.NativeClassPtr)
            {
                return false;
            }
            var amount = pickup._amount;
            return Alive(amount!) && amount._min == 1 && amount._max == 1
                   && !Live(pickup.GetComponentInChildren<RangedWeapon>(true))
                   && !Live(pickup.GetComponentInChildren<WeaponMods>(true))
                   && !Live(pickup.GetComponentInChildren<ItemRenderable>(true));
        }

        /// <summary>
        /// Spawning goes through the "PickUps" pool, so the drop is refused while that pool is
        /// missing or dead.
        /// </summary>
        private static bool PickupServiceReady()
        {
            var pools = PoolManager.Pools;
            return pools is not null && !pools.WasCollected
                   && pools.TryGetValue("PickUps", out var pool) && Live(pool!);
        }

        /// <summary>
        /// The before count always comes from the construction snapshot; the after count is
        /// whatever the last finished phase recorded.
        /// </summary>
        internal ItemDropResult Result(string detail) =>
            new(_itemId,
                _debitAttempted,
                _nativeDebit,
                _debitObserved,
                _spawnAttempted,
                _spawnReturned,
                _before.StoredCount(_itemId),
                _afterCount,
                _pickupObserved,
                detail);

        /// <summary>
        /// Clears the static slot only if this drop still owns it.
        /// </summary>
        public void Dispose()
        {
            if ((object)_current == this)
            {
                _current = null;
            }

            _active = false;
        }

        /// <summary>
        /// Non-null, not collected by the interop layer, and a nonzero native pointer.
        /// </summary>
        private static bool Alive(Il2CppObjectBase value) =>
            value is not null && !value.WasCollected && (nuint)value.Pointer > 0;

        /// <summary>
        /// Adds Unity's destroyed-object check on top of Alive.
        /// </summary>
        private static bool Live(UnityEngine.Object value) => Alive(value) && value;

        /// <summary>
        /// Identity by native pointer, so two wrappers of the same native object count as the same.
        /// </summary>
        private static bool Same(Il2CppObjectBase left, Il2CppObjectBase right) =>
            Alive(left) && Alive(right) && left.Pointer == right.Pointer;
    }

    /// <summary>
    /// Replaces the existing inventory layout models of an item ID with a prefab.
    /// Retain the returned handle to restore the original models.
    /// </summary>
    public static bool TryReplaceInventoryModel(
        GameObject prefab,
        int itemId,
        out InventoryModelReplacement? replacement,
        out string status)
    {
        replacement = null;
        // The ID overload also refuses a nonpositive item ID before touching the inventory.
        if (!TryGetCurrentInventory(itemId, out PlayerInventory? inventory, out status))
        {
            return false;
        }

        InventoryModelReplacement? candidate = null;
        try
        {
            // Throws on an unusable prefab, so the catch produces the status text.
            InventoryModelReplacement.ValidatePrefab(prefab);
            // The replacement renders on the Inventory layer; a missing layer aborts before
            // anything is changed.
            var inventoryLayer = LayerMask.NameToLayer("Inventory");
            if (inventoryLayer < 0)
            {
                throw new InvalidOperationException("The Inventory layer is unavailable.");
            }

            var slots = new List<InventoryModelReplacement.ModelSlot>();
            // Deduplicates renderables so one reached through several layout items gets a single
            // slot.
            var seen = new HashSet<nint>();
            // The true argument includes inactive children, so hidden layout groups are replaced
            // too.
            foreach (var group in inventory!.GetComponentsInChildren<InventoryLayoutItemGroup>(true))
            {
                if (!InventoryModelReplacement.Live(group!) || group._itemId != itemId)
                {
                    continue;
                }

                var entries = group._layoutItems;
                if (entries is null || entries.WasCollected)
                {
                    throw new InvalidOperationException("The inventory layout item list is unavailable.");
                }

                // Manual enumerator over the native list; any dead or detached entry aborts the
                // whole replacement.
                var enumerator = entries.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var item = enumerator.Current;
                    if (!InventoryModelReplacement.Live(item!)
                        || !item.transform.IsChildOf(group.transform))
                    {
                        throw new InvalidOperationException("An inventory layout item is unavailable or detached.");
                    }

                    // For example, a layout item with zero or two renderables aborts the call
                    // rather than replacing one of them.
                    var renderables = item.GetComponentsInChildren<ItemRenderable>(true);
                    if (renderables.Length != 1 || !InventoryModelReplacement.Live(renderables[0]))
                    {
                        throw new InvalidOperationException(
                            "Each layout item must have exactly one native ItemRenderable.");
                    }

                    var renderable = renderables[0];
                    if (!seen.Add(renderable.Pointer))
                    {
                        continue;
                    }

                    // Replacing an already replaced model is refused; that earlier handle has to
                    // be restored first.
                    if (InventoryModelOwners.ContainsKey(renderable.Pointer))
                    {
                        throw new InvalidOperationException(
                            "This layout model already has a replacement. Restore its handle first.");
                    }

                    slots.Add(new InventoryModelReplacement.ModelSlot(
                        inventory, group, item, renderable));
                }
            }

            // For example, an item ID with no live layout groups fails here with nothing changed.
            if (slots.Count == 0)
            {
                throw new InvalidOperationException(
                    "No existing inventory layout models were found for this item ID.");
            }

            candidate = new InventoryModelReplacement(itemId, slots, Thread.CurrentThread.ManagedThreadId);
            // Ownership is registered before Apply so that, if Apply throws, the catch can ask
            // this same candidate to restore and release its slots.
            foreach (var slot in slots)
            {
                InventoryModelOwners.Add(slot.Key, candidate);
            }

            candidate.Apply(prefab!, inventoryLayer);
            replacement = candidate;
            status = "";
            return true;
        }
        catch (Exception error)
        {
            status = "Could not replace the inventory model: " + error.Message;
            // On an incomplete rollback, the handle is still returned alongside false so the
            // caller can retry restoring.
            if (candidate is not null && !candidate.TryRestore(out var rollbackFailure))
            {
                replacement = candidate;
                status += " Rollback is incomplete; retain the returned handle and retry restoration. "
                          + rollbackFailure;
            }
            return false;
        }
    }

    /// <summary>
    /// Removes the key only when it still maps to this owner, so an old handle cannot evict a newer
    /// replacement.
    /// </summary>
    internal static void ReleaseInventoryModelOwner(
        nint key,
        InventoryModelReplacement owner)
    {
        if (InventoryModelOwners.TryGetValue(key, out var current)
            && ReferenceEquals(current, owner))
        {
            InventoryModelOwners.Remove(key);
        }
    }

    /// <summary>
    /// Creates an inventory layout row for a published, non-unique item definition beside an existing anchor group.
    /// Release the returned handle when it is no longer needed.
    /// </summary>
    public static bool TryCreateLayout(
        ItemData definition,
        InventoryLayoutItemGroup anchor,
        out InventoryLayout? layout,
        out string status)
    {
        layout = null;
        if (!TryGetCurrentInventory(out PlayerInventory? inventory, out status))
        {
            return false;
        }

        try
        {
            // Counted layouts take only published, non-unique definitions.
            if (!InventoryLayout.Published(definition) || definition._eachInstanceIsUnique)
            {
                status = "An exact published, non-unique item definition is required for a counted layout.";
                return false;
            }

            // Null means the anchor passed every check; otherwise the returned text is the status.
            var anchorProblem = AnchorProblem(anchor, inventory!);
            if (anchorProblem is not null)
            {
                status = anchorProblem;
                return false;
            }

            // The manager, Inventory layer and loaded scene are all needed to build the row.
            var manager = inventory!._itemInstanceManager;
            var layer = LayerMask.NameToLayer("Inventory");
            var scene = inventory.gameObject.scene;
            if (!InventoryLayout.Live(manager) || layer < 0 || !scene.IsValid() || !scene.isLoaded)
            {
                status = "The inventory scene, instance manager or rendering layer is unavailable.";
                return false;
            }
            // Same key shape as LayoutOwners: one layout per inventory pointer and item ID.
            var ownerKey = (inventory.Pointer, definition._id);
            if (LayoutOwners.ContainsKey(ownerKey))
            {
                status = "An SDK layout already owns this inventory/item pair. Release it first.";
                return false;
            }
            // The OnDisable prefix must be in place before any SDK layout item can be disabled.
            if (!EnsureLayoutHook(out status))
            {
                return false;
            }
            layout = new InventoryLayout(
                inventory,
                manager,
                definition,
                anchor!.transform.parent!,
                _ownerThreadId);
            // Registered before Create. If Create throws, the entry stays registered and the
            // handle remains in the out parameter, so the caller still holds it for release.
            LayoutOwners.Add(ownerKey, layout);
            layout.Create(anchor!, layer);
            // Returns false but keeps the handle, as the status tells the caller to release it.
            if (!LayoutInventoryCurrent(layout))
            {
                status = "The inventory or layout ownership changed during creation. Release the returned handle.";
                return false;
            }

            status = "";
            return true;
        }
        catch (Exception error)
        {
            status = "Could not create the inventory layout: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks in order and reports the first problem: a live anchor, under this inventory, with a
    /// live parent, and at least one live visual row in its first entry.
    /// </summary>
    private static string? AnchorProblem(
        InventoryLayoutItemGroup? anchor,
        PlayerInventory inventory)
    {
        if (!InventoryLayout.Live(anchor!))
        {
            return "The anchor group is not live.";
        }
        if (!anchor!.transform.IsChildOf(inventory.transform))
        {
            return "The anchor group is not part of the current inventory.";
        }
        if (!InventoryLayout.Live(anchor.transform.parent!))
        {
            return "The anchor group has no live parent.";
        }
        var entries = anchor._layoutItems;
        return entries is not null && !entries.WasCollected
               && entries.Count > 0 && InventoryLayout.Live(entries[0]!)
            ? null
            : "The anchor group has no live visual row.";
    }

    /// <summary>
    /// When Harmony is not ready, the attempt flag stays unset so a later call can try again. Once
    /// attempted, every call returns the cached install result and failure text.
    /// </summary>
    private static bool EnsureLayoutHook(out string status)
    {
        if (!_layoutHookAttempted)
        {
            if (HarmonySupport.CreateState()?.SafeForHarmonyPatches != true)
            {
                status = "Harmony support is not ready for inventory layouts.";
                return false;
            }
            _layoutHookAttempted = true;
            try
            {
                // Resolves the parameterless OnDisable declared on InventoryLayoutItem itself; a
                // missing method throws into the catch.
                var target = AccessTools.DeclaredMethod(
                                 typeof(InventoryLayoutItem), "OnDisable", Type.EmptyTypes)
                             ?? throw new MissingMethodException(
                                 typeof(InventoryLayoutItem).FullName, "OnDisable");
                // Installed as a first-priority prefix, so SDK materials are restored before the
                // native disable logic runs.
                new Harmony("com.solmerel.sotf.endnightloader.sons-inventory-layouts")
                    .Patch(target,
                        prefix: new HarmonyMethod(typeof(Inventory).GetMethod(
                            nameof(BeforeLayoutItemDisable),
                            BindingFlags.Static | BindingFlags.NonPublic)!)
                        { priority = Priority.First });
                _layoutHookInstalled = true;
            }
            catch (Exception error)
            {
                _layoutHookFailure =
                    "Could not install inventory layout material cleanup: " + error.Message;
                RuntimeEntryPoint.LogSource?.LogWarning(
                    _layoutHookFailure + "\n" + error);
            }
        }

        status = _layoutHookFailure;
        return _layoutHookInstalled;
    }

    /// <summary>
    /// A void prefix never skips the original. It restores original materials only when the
    /// original will run, the item is registered to an SDK layout that still owns it, and the item
    /// is initialized. The first failure is logged, later ones are silent.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void BeforeLayoutItemDisable(
        InventoryLayoutItem __instance,
        bool __runOriginal)
    {
        try
        {
            if (__runOriginal
                && __instance is not null
                && LayoutItemOwners.TryGetValue(__instance.Pointer, out var owner)
                && owner.OwnsItem(__instance)
                && __instance._isInitialized)
            {
                __instance.ApplyOriginalMaterials();
            }
        }
        catch (Exception error)
        {
            if (_layoutRestoreWarned)
            {
                return;
            }
            _layoutRestoreWarned = true;
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Inventory layout materials could not be restored: " + error.Message);
        }
    }

    /// <summary>
    /// True only when the inventory can be acquired on the owner thread and the layout still
    /// matches it.
    /// </summary>
    internal static bool LayoutInventoryCurrent(InventoryLayout layout)
    {
        return TryGetCurrentInventory(out PlayerInventory? inventory, out _)
               && layout.MatchesInventory(inventory!);
    }

    /// <summary>
    /// Dictionary.Add throws when the item pointer is already registered.
    /// </summary>
    internal static void RegisterLayoutItem(InventoryLayout layout)
    {
        LayoutItemOwners.Add(layout.Item!.Pointer, layout);
    }

    internal static bool LayoutHasPrimaryAction(nint group)
    {
        return PrimaryActionBindings.ContainsKey(group);
    }

    /// <summary>
    /// Each map is checked on its own and cleared only where it still points to this layout.
    /// </summary>
    internal static void ReleaseLayout(InventoryLayout layout)
    {
        if (LayoutOwners.TryGetValue(layout.Key, out var current)
            && ReferenceEquals(current, layout))
        {
            LayoutOwners.Remove(layout.Key);
        }
        if (LayoutItemOwners.TryGetValue(layout.ItemKey, out current)
            && ReferenceEquals(current, layout))
        {
            LayoutItemOwners.Remove(layout.ItemKey);
        }
    }

    /// <summary>
    /// Binds a callback to the primary interaction of a live, inactive inventory layout group of the current
    /// inventory. Release the returned handle to remove the binding.
    /// </summary>
    public static bool TryBindPrimaryAction(
        InventoryLayoutItemGroup? group,
        Action<InventoryLayoutItemGroup> callback,
        out InventoryPrimaryActionBinding? binding,
        out string status)
    {
        binding = null;
        if (!TryGetCurrentInventory(out PlayerInventory? inventory, out status))
        {
            return false;
        }
        // The inventory is checked first, so a missing inventory is reported before a null
        // callback.
        if (callback is null)
        {
            status = "An inventory primary-action callback is required.";
            return false;
        }

        try
        {
            // The group must be live and its own active flag off.
            if (!InventoryPrimaryActionBinding.Live(group!)
                || group!.gameObject.activeSelf)
            {
                status = "A live, explicitly inactive inventory group is required.";
                return false;
            }

            // Built before any checks but registered only at the end, so an early return leaves no
            // binding behind.
            var candidate = new InventoryPrimaryActionBinding(
                inventory!,
                group!,
                callback,
                _ownerThreadId);
            if (!candidate.MatchesInventory(inventory!))
            {
                status = "The group must belong to the current inventory and its exact published item definition.";
                return false;
            }
            // One binding per group pointer.
            if (PrimaryActionBindings.ContainsKey(group!.Pointer))
            {
                status = "This inventory group already has a primary-action binding. Release its handle first.";
                return false;
            }
            if (!EnsurePrimaryActionHook(out status))
            {
                return false;
            }
            // Revalidate after installing the hook. The group must still be inactive.
            if (!TryGetCurrentInventory(out PlayerInventory? currentInventory, out status))
            {
                return false;
            }
            // The inventory and activity are reread because installing the hook can take time and
            // state may have moved.
            if (!candidate.MatchesInventory(currentInventory!) || group!.gameObject.activeSelf)
            {
                status = "The inventory group changed before its primary action could be bound.";
                return false;
            }

            PrimaryActionBindings.Add(group.Pointer, candidate);
            binding = candidate;
            status = "";
            return true;
        }
        catch (Exception error)
        {
            status = "Could not bind the inventory primary action: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Same install pattern as EnsureLayoutHook: no attempt while Harmony is not ready, then a
    /// single attempt whose result is cached.
    /// </summary>
    private static bool EnsurePrimaryActionHook(out string status)
    {
        if (!_primaryActionHookAttempted)
        {
            if (HarmonySupport.CreateState()?.SafeForHarmonyPatches != true)
            {
                status = "Harmony support is not ready for inventory primary actions.";
                return false;
            }

            _primaryActionHookAttempted = true;
            try
            {
                // Targets the overload that takes an InputAction.CallbackContext.
                var target = AccessTools.DeclaredMethod(
                                 typeof(InventoryLayoutItemGroup),
                                 "OnInteractWithItem",
                                 new[] { typeof(InputAction.CallbackContext) })
                             ?? throw new MissingMethodException(
                                 typeof(InventoryLayoutItemGroup).FullName,
                                 "OnInteractWithItem");
                new Harmony("com.solmerel.sotf.endnightloader.sons-inventory-primary-actions")
                    .Patch(target,
                        prefix: new HarmonyMethod(typeof(Inventory).GetMethod(
                            nameof(BeforePrimaryAction),
                            BindingFlags.Static | BindingFlags.NonPublic)!)
                        { priority = Priority.First });
                _primaryActionHookInstalled = true;
            }
            catch (Exception error)
            {
                _primaryActionHookFailure =
                    "Could not install the inventory primary-action hook: " + error.Message;
                RuntimeEntryPoint.LogSource?.LogWarning(
                    _primaryActionHookFailure + "\n" + error);
            }
        }

        status = _primaryActionHookFailure;
        return _primaryActionHookInstalled;
    }

    /// <summary>
    /// A bool prefix, so returning false makes Harmony skip the native interaction. Unbound groups
    /// return true and keep native behavior. Bound groups let BeforeInteract decide.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool BeforePrimaryAction(
        InventoryLayoutItemGroup __instance,
        InputAction.CallbackContext __0,
        bool __runOriginal)
    {
        return __instance is null
               || !PrimaryActionBindings.TryGetValue(
                   __instance.Pointer,
                   out var binding)
               || binding.BeforeInteract(__instance, __0, __runOriginal);
    }

    /// <summary>
    /// True only while the binding still matches the inventory acquired on the owner thread.
    /// </summary>
    internal static bool PrimaryActionInventoryCurrent(
        InventoryPrimaryActionBinding binding)
    {
        return TryGetCurrentInventory(
                   out PlayerInventory? inventory,
                   out _)
               && binding.MatchesInventory(inventory!);
    }

    /// <summary>
    /// Owner-checked removal, so a stale binding cannot remove a newer one for the same group.
    /// </summary>
    internal static void ReleasePrimaryAction(
        nint key,
        InventoryPrimaryActionBinding binding)
    {
        if (PrimaryActionBindings.TryGetValue(key, out var current)
            && ReferenceEquals(current, binding))
        {
            PrimaryActionBindings.Remove(key);
        }
    }

    /// <summary>
    /// Reads the local player's native inventory view state. Returns false when the main-thread local-player
    /// inventory is unavailable or the view changes during the read.
    /// </summary>
    public static bool TryReadView(out InventoryViewSnapshot snapshot, out string status)
    {
        snapshot = default;
        if (!TryGetCurrentInventory(out PlayerInventory? inventory, out status))
        {
            return false;
        }

        try
        {
            // Reads the view once, then reacquires the inventory and compares both its pointer and
            // its view. For example, a view that changes between the two reads returns false with
            // no snapshot.
            var rawView = inventory!._currentView;
            if (!TryGetCurrentInventory(out PlayerInventory? inventoryAfterRead, out status))
            {
                return false;
            }
            // The negated != again uses Unity equality to catch a destroyed inventory.
            if (inventory!.WasCollected || !(inventory != null)
                || inventoryAfterRead!.Pointer != inventory.Pointer
                || inventoryAfterRead._currentView != rawView)
            {
                status = "The local inventory view changed during capture. No snapshot was returned.";
                return false;
            }
            snapshot = new InventoryViewSnapshot(rawView);
            return true;
        }
        catch (Exception error)
        {
            status = "Could not read the local inventory view: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Counts a known Sons item id in the current local inventory. Defaults match PlayerInventory.AmountOf defaults.
    /// </summary>
    public static bool TryGetItemCount(
        int itemId,
        out int count,
        out string status,
        bool includeEquipped = true,
        bool checkNextSlot = false)
    {
        count = 0;
        if (!TryGetCurrentInventory(itemId, out PlayerInventory? inventory, out status))
        {
            return false;
        }

        try
        {
            // Passes the caller's flags straight to the native AmountOf.
            count = inventory!.AmountOf(itemId, includeEquipped, checkNextSlot);
            return true;
        }
        catch (Exception error)
        {
            status = "Could not read the inventory item count: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Reports whether the current local inventory owns a known Sons item id.
    /// </summary>
    public static bool TryHasItem(int itemId, out bool ownsItem, out string status)
    {
        ownsItem = false;
        if (!TryGetCurrentInventory(itemId, out PlayerInventory? inventory, out status))
        {
            return false;
        }

        try
        {
            ownsItem = inventory!.Owns(itemId);
            return true;
        }
        catch (Exception error)
        {
            status = "Could not read inventory ownership: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Reports whether the game considers a known Sons item equipped on the local player.
    /// </summary>
    public static bool TryIsItemEquipped(int itemId, out bool equipped, out string status)
    {
        equipped = false;
        if (!TryGetCurrentInventory(itemId, out PlayerInventory? inventory, out status))
        {
            return false;
        }

        try
        {
            // Only the boolean result is used; the equipped instance is discarded.
            equipped = inventory!.TryGetEquipped(itemId, out _);
            return true;
        }
        catch (Exception error)
        {
            status = "Could not read equipped item state: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Captures ownership, count, and equipped-state metadata for known item ids when the local inventory is available.
    /// A false return means the capture could not be made safely. A returned entry may still contain a
    /// per-item read failure described in its Status property.
    /// Negative and zero values are invalid; a positive id that is absent from inventory is valid coverage.
    /// </summary>
    public static bool TryCaptureItems(
        IReadOnlyList<int> itemIds,
        out IReadOnlyList<InventoryItemCapture> entries,
        out string status,
        bool includeEquipped = true,
        bool checkNextSlot = false)
    {
        entries = Array.Empty<InventoryItemCapture>();
        status = "";
        // A null list is refused before the inventory is touched.
        if (itemIds is null)
        {
            status = "An item ID list is required.";
            return false;
        }

        int[] requestedIds;
        // Copies the IDs into an array first so a throwing or changing list cannot affect the
        // native reads. The limit counts duplicates: 300 entries are refused with nothing read.
        try
        {
            var requestedCount = itemIds.Count;
            if (requestedCount > MaxCaptureItems)
            {
                status = "Inventory captures accept at most " + MaxCaptureItems.ToString()
                         + " entries, including duplicates. No items were read.";
                return false;
            }
            requestedIds = new int[requestedCount];
            for (var index = 0; index < requestedIds.Length; index++)
            {
                requestedIds[index] = itemIds[index];
            }
        }
        catch (Exception error)
        {
            status = "Could not read the requested item IDs: " + error.Message;
            return false;
        }

        if (!TryGetCurrentInventory(out PlayerInventory? originalInventory, out status))
        {
            return false;
        }

        try
        {
            var results = new InventoryItemCapture[requestedIds.Length];
            // Caches by ID. For example, [5, 5, 7] makes two native captures and returns three
            // entries, with both 5 entries sharing one capture.
            var cache = new Dictionary<int, InventoryItemCapture>(requestedIds.Length);
            var anyReadFailed = false;
            for (var index = 0; index < requestedIds.Length; index++)
            {
                // Checked before every entry, as in the equipment capture.
                if (originalInventory!.WasCollected || !(originalInventory != null))
                {
                    status = "The local player's inventory became unavailable during capture. No results were returned.";
                    return false;
                }

                var id = requestedIds[index];
                if (!cache.TryGetValue(id, out var itemCapture))
                {
                    itemCapture = CaptureItem(originalInventory!, id, includeEquipped, checkNextSlot);
                    cache.Add(id, itemCapture);
                }

                results[index] = itemCapture;
                anyReadFailed |= !itemCapture.ReadSucceeded;
            }

            if (!TryGetCurrentInventory(out PlayerInventory? inventoryAfterCapture, out status))
            {
                return false;
            }

            // Results are discarded if the inventory pointer differs after the loop.
            if (inventoryAfterCapture!.Pointer != originalInventory!.Pointer)
            {
                status = "The local player's inventory changed during capture. No results were returned.";
                return false;
            }

            entries = Array.AsReadOnly(results);
            status = anyReadFailed ? "Some item reads failed. Inspect each entry's Status." : "";
            return true;
        }
        catch (Exception error)
        {
            status = "Could not capture the local player's inventory: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Invalid IDs and failed reads give entries with null fields and status text rather than
    /// failing the whole capture.
    /// </summary>
    private static InventoryItemCapture CaptureItem(
        PlayerInventory inventory,
        int itemId,
        bool includeEquipped,
        bool checkNextSlot)
    {
        if (itemId <= 0)
        {
            return new InventoryItemCapture(
                itemId,
                null,
                null,
                null,
                "A positive Sons item ID is required.");
        }

        try
        {
            // The three native reads run back to back; if any throws, none of their values is
            // reported.
            var count = inventory.AmountOf(itemId, includeEquipped, checkNextSlot);
            var owned = inventory.Owns(itemId);
            var equipped = inventory.TryGetEquipped(itemId, out _);
            return new InventoryItemCapture(itemId, count, owned, equipped, "");
        }
        catch (Exception error)
        {
            return new InventoryItemCapture(
                itemId,
                null,
                null,
                null,
                "Could not capture inventory item state: " + error.Message);
        }
    }

    /// <summary>
    /// Refuses nonpositive IDs, then falls through to the shared acquisition.
    /// </summary>
    private static bool TryGetCurrentInventory(
        int itemId,
        out PlayerInventory? inventory,
        out string status)
    {
        inventory = null;
        status = "";
        if (itemId <= 0)
        {
            status = "A positive Sons item ID is required.";
            return false;
        }
        return TryGetCurrentInventory(out inventory, out status);
    }

    /// <summary>
    /// The single acquisition path: it requires the owner thread, a live LocalPlayer instance and a
    /// live LocalPlayer.Inventory, using both interop collection checks and Unity equality.
    /// </summary>
    private static bool TryGetCurrentInventory(out PlayerInventory? inventory, out string status)
    {
        inventory = null;
        status = "";
        if (_ownerThreadId == 0 || Thread.CurrentThread.ManagedThreadId != _ownerThreadId)
        {
            status = "Inventory reads require the initialized Unity lifecycle thread.";
            return false;
        }

        try
        {
            var player = LocalPlayer._instance;
            if (player is null || player.WasCollected || !(player != null))
            {
                status = "A live local player is required to read inventory.";
                return false;
            }

            var currentInventory = LocalPlayer.Inventory;
            if (currentInventory is null || currentInventory.WasCollected || !(currentInventory != null))
            {
                status = "The local player's inventory is not available.";
                return false;
            }

            inventory = currentInventory;
            return true;
        }
        catch (Exception error)
        {
            status = "Could not access the local player's inventory: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Validates and records an inventory action plan without mutating runtime inventory.
    /// Successful planning is not proof of execution; the execution APIs repeat their own checks.
    /// </summary>
    public static InventoryActionPlan PlanAction(
        InventoryActionKind kind,
        int itemId,
        int quantity = 1)
    {
        // Read once under the lock, so all checks see a single snapshot.
        var snapshot = State;
        var actionKind = ActionKindName(kind);
        // Negative quantities clamp to 0. For example, RemoveItem with -3 becomes 0 and is
        // rejected, while EquipItem with -3 becomes 0 and is still accepted because it needs no
        // quantity.
        var itemCount = Math.Max(0, quantity);
        var accepted = false;
        var ready = false;
        var status = "CHECK";
        var reasonCode = "invalid";
        var detail = "Inventory action plan is invalid.";
        ItemSnapshot? item = null;

        // The first failing check wins and sets the detail and reason.
        if (!IsSupportedActionKind(kind))
        {
            detail = "Unsupported Dortelio inventory action kind.";
            reasonCode = "unsupported-action";
        }
        else if (itemId <= 0)
        {
            detail = "A positive Sons item id is required.";
            reasonCode = "invalid-item-id";
        }
        else if (kind != InventoryActionKind.RegisterItem && !ItemCatalog.TryFindItem(itemId, out item))
        {
            detail = "Sons item id " + itemId + " was not found in the Dortelio item catalog.";
            reasonCode = "unknown-item";
        }
        else if (kind == InventoryActionKind.RegisterItem && ItemCatalog.TryFindItem(itemId, out item))
        {
            detail = "Sons item id " + itemId + " is already registered in the item database.";
            reasonCode = "item-already-registered";
        }
        else if (RequiresPositiveQuantity(kind) && itemCount <= 0)
        {
            detail = "Inventory action '" + actionKind + "' requires a positive quantity.";
            reasonCode = "invalid-quantity";
        }
        else if (kind == InventoryActionKind.SpawnItem && item is not null && !item.CanBeSpawned)
        {
            detail = "Item " + itemId + " is not marked spawnable by Sons metadata.";
            reasonCode = "item-not-spawnable";
        }
        else
        {
            // Deferred plans still count as accepted; only the rejection branches above add to the
            // rejected count.
            accepted = true;
            if (!snapshot.Ready || !snapshot.IsInWorld)
            {
                status = "DEFERRED";
                // A snapshot outside the world reports not-in-world; one in the world but not
                // ready reports inventory-not-ready.
                reasonCode = snapshot.IsInWorld ? "inventory-not-ready" : "not-in-world";
                detail = "Dortelio accepted the action plan, but inventory mutation is deferred until an in-world inventory is available.";
            }
            else if (!CanExecuteItemIdAction(kind))
            {
                status = "DEFERRED";
                reasonCode = "additional-execution-input-required";
                detail = "This action needs its dedicated execution API and recipe, definition, prefab or world placement inputs; an item-id plan alone cannot execute it.";
            }
            else
            {
                ready = true;
                status = "READY";
                reasonCode = "ready";
                detail = "An explicit native action API is available. Execution rechecks the live inventory; this plan does not authorize or perform a mutation.";
            }
        }

        // The timestamp uses the round-trip "O" format in UTC.
        var plan = new InventoryActionPlan(
            kind,
            actionKind,
            itemId,
            itemCount,
            item?.DisplayName ?? "",
            item?.Type ?? "",
            accepted,
            ready,
            RuntimeMutationEnabled,
            status,
            reasonCode,
            detail,
            DateTimeOffset.UtcNow.ToString("O"));

        // Every call is recorded, whatever its outcome.
        RecordPlan(plan);
        return plan;
    }

    /// <summary>
    /// The most recently published inventory readiness snapshot.
    /// </summary>
    public static InventorySnapshot State
    {
        get
        {
            // Locked so callers never read a snapshot halfway through Publish.
            lock (SyncRoot)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// True when the most recently published snapshot reports a ready local inventory.
    /// </summary>
    public static bool Ready => State.Ready;

    /// <summary>
    /// True when Dortelio can validate and record inventory action plans safely.
    /// </summary>
    public static bool ActionPlanningEnabled => true;

    /// <summary>
    /// True when explicit runtime action wrappers in this SDK version are enabled.
    /// </summary>
    public static bool RuntimeMutationEnabled => RuntimeInventoryMutationEnabledValue;

    /// <summary>
    /// Inventory action kinds Dortelio recognizes and can plan safely.
    /// </summary>
    public static IReadOnlyList<string> SupportedActionKinds => SupportedActionKindNames;

    /// <summary>
    /// Plan adding a Sons item id. This does not mutate inventory.
    /// </summary>
    public static InventoryActionPlan PlanAddItem(int itemId, int quantity = 1)
    {
        return PlanAction(InventoryActionKind.AddItem, itemId, quantity);
    }

    /// <summary>
    /// Plan removing a Sons item id. This does not mutate inventory.
    /// </summary>
    public static InventoryActionPlan PlanRemoveItem(int itemId, int quantity = 1)
    {
        return PlanAction(InventoryActionKind.RemoveItem, itemId, quantity);
    }

    /// <summary>
    /// Plan equipping a Sons item id. This does not equip the item.
    /// </summary>
    public static InventoryActionPlan PlanEquipItem(int itemId)
    {
        // Equip, register and model-replacement plans fix the quantity at 1.
        return PlanAction(InventoryActionKind.EquipItem, itemId, 1);
    }

    /// <summary>
    /// Plan spawning a Sons item id. This does not spawn a prefab.
    /// </summary>
    public static InventoryActionPlan PlanSpawnItem(int itemId, int quantity = 1)
    {
        return PlanAction(InventoryActionKind.SpawnItem, itemId, quantity);
    }

    /// <summary>
    /// Plan adding a Sons item id as a crafting result. This does not craft anything.
    /// </summary>
    public static InventoryActionPlan PlanCraftResult(int itemId, int quantity = 1)
    {
        return PlanAction(InventoryActionKind.CraftResult, itemId, quantity);
    }

    /// <summary>
    /// Plan registering a new Sons item id. This does not mutate the item database.
    /// </summary>
    public static InventoryActionPlan PlanRegisterItem(int itemId)
    {
        return PlanAction(InventoryActionKind.RegisterItem, itemId, 1);
    }

    /// <summary>
    /// Plan replacing a Sons item prefab/model reference. This does not mutate prefabs or models.
    /// </summary>
    public static InventoryActionPlan PlanReplaceInventoryModel(int itemId)
    {
        return PlanAction(InventoryActionKind.ReplaceInventoryModel, itemId, 1);
    }

    /// <summary>
    /// Refreshes this service's published inventory-readiness snapshot without mutation.
    /// </summary>
    public static InventorySnapshot Refresh()
    {
        // Off the owner thread, this returns a CHECK snapshot built from the last published
        // values. It neither publishes it nor updates _refreshedAt.
        if (_ownerThreadId == 0 || Thread.CurrentThread.ManagedThreadId != _ownerThreadId)
        {
            var last = State;
            return CreateSnapshotWithActionGate(
                ServiceKey,
                DateTimeOffset.UtcNow.ToString("O"),
                false,
                "CHECK",
                "Inventory refresh requires the initialized Unity lifecycle thread.",
                last.SceneName,
                last.SceneKind,
                last.IsInWorld,
                last.LocalPlayerTypeAvailable,
                false,
                false,
                "",
                false,
                false,
                last.LayoutItemGroupTypeAvailable,
                last.InventoryLayoutItemTypeAvailable,
                last.ItemCatalogReady,
                last.ItemCatalogPublishedCount);
        }

        // A full probe is published and timestamped only on the owner thread.
        var snapshot = CreateSnapshot();
        Publish(snapshot);
        _refreshedAt = Environment.TickCount64;
        return snapshot;
    }

    internal static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        // The calling thread becomes the only thread allowed to read or mutate, so this must run
        // on the Unity lifecycle thread.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        _initialized = true;
        // Both handlers call Refresh, which publishes only when the event is raised on the owner
        // thread.
        GameRuntime.SceneChanged += _ => Refresh();
        GameRuntime.WorldChanged += _ => Refresh();
        // Republishes the unknown snapshot so the service key is set before the first refresh.
        Publish(InventorySnapshot.CreateUnknown());
        // A failed provider registration only logs a warning; initialization still counts as done.
        if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Dortelio SDK inventory provider could not be registered.");
        }
    }

    internal static void GetActionMetrics(
        out int planRequestCount,
        out int acceptedPlanCount,
        out int rejectedPlanCount,
        out string lastActionKind,
        out string lastActionStatus,
        out string lastActionDetail,
        out string lastActionReason)
    {
        // Copied under the lock so the seven values come from the same moment; null strings become
        // empty.
        lock (SyncRoot)
        {
            planRequestCount = _planRequestCount;
            acceptedPlanCount = _acceptedPlanCount;
            rejectedPlanCount = _rejectedPlanCount;
            lastActionKind = _lastActionKind ?? "";
            lastActionStatus = _lastActionStatus ?? "";
            lastActionDetail = _lastActionDetail ?? "";
            lastActionReason = _lastActionReason ?? "";
        }
    }

    private static void Publish(InventorySnapshot snapshot)
    {
        // A null snapshot becomes the unknown one, and the service registry is updated under the
        // same lock.
        lock (SyncRoot)
        {
            _state = snapshot ?? InventorySnapshot.CreateUnknown();
            Modding.SetService(ServiceKey, _state);
        }
    }

    private static void RecordPlan(InventoryActionPlan? plan)
    {
        // A null plan counts as rejected and records placeholder last-action values.
        lock (SyncRoot)
        {
            _planRequestCount++;
            if (plan is { Accepted: true })
            {
                _acceptedPlanCount++;
            }
            else
            {
                _rejectedPlanCount++;
            }
            _lastActionKind = plan?.ActionKindName ?? "unknown";
            _lastActionStatus = plan?.Status ?? "CHECK";
            _lastActionDetail = plan?.Detail ?? "Inventory action plan was null.";
            _lastActionReason = plan?.ReasonCode ?? "null-plan";
        }
    }

    private static bool IsSupportedActionKind(InventoryActionKind kind)
    {
        return kind is InventoryActionKind.AddItem
            or InventoryActionKind.RemoveItem
            or InventoryActionKind.EquipItem
            or InventoryActionKind.SpawnItem
            or InventoryActionKind.CraftResult
            or InventoryActionKind.RegisterItem
            or InventoryActionKind.ReplaceInventoryModel;
    }

    /// <summary>
    /// Equip, register and model replacement are absent, so their quantity is never validated.
    /// </summary>
    private static bool RequiresPositiveQuantity(InventoryActionKind kind)
    {
        return kind is InventoryActionKind.AddItem
            or InventoryActionKind.RemoveItem
            or InventoryActionKind.SpawnItem
            or InventoryActionKind.CraftResult;
    }

    /// <summary>
    /// Unrecognized enum values map to "unknown", which also appears as the plan's kind name.
    /// </summary>
    private static string ActionKindName(InventoryActionKind kind)
    {
        return kind switch
        {
            InventoryActionKind.AddItem => "add-item",
            InventoryActionKind.RemoveItem => "remove-item",
            InventoryActionKind.EquipItem => "equip-item",
            InventoryActionKind.SpawnItem => "spawn-item",
            InventoryActionKind.CraftResult => "craft-result",
            InventoryActionKind.RegisterItem => "register-item",
            InventoryActionKind.ReplaceInventoryModel => "replace-inventory-model",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Readiness needs a live local player and inventory; being in the world is reported but does
    /// not decide readiness. The layout type flags are reported as always available and the
    /// crafting flag as never.
    /// </summary>
    private static InventorySnapshot CreateSnapshot()
    {
        try
        {
            var gameState = GameRuntime.State;
            var catalog = ItemCatalog.Catalog;
            var playerTypeAvailable = InventoryLayout.Live(LocalPlayer._instance);
            var isInWorld = LocalPlayer.IsInWorld;
            var inventory = LocalPlayer.Inventory;
            var inventoryAvailable = InventoryLayout.Live(inventory);
            var propsAvailable = inventoryAvailable
                                    && InventoryLayout.Live(inventory!._InventoryProps_k__BackingField);
            var isReady = playerTypeAvailable && inventoryAvailable;
            var detail = isReady
                ? "LocalPlayer inventory is available for read-only Dortelio inventory-aware features."
                : playerTypeAvailable
                    ? "LocalPlayer is available, but inventory has not been observed yet."
                    : "Waiting for a live LocalPlayer inventory.";

            return CreateSnapshotWithActionGate(
                ServiceKey,
                DateTimeOffset.UtcNow.ToString("O"),
                isReady,
                isReady ? "READY" : "PENDING",
                detail,
                gameState.SceneName,
                gameState.SceneKind,
                isInWorld,
                true,
                playerTypeAvailable,
                inventoryAvailable,
                inventory == null ? "" : inventory.GetType().FullName,
                propsAvailable,
                false,
                true,
                true,
                catalog.Ready,
                catalog.PublishedItemCount);
        }
        catch (Exception error)
        {
            // Any exception while probing becomes a CHECK snapshot with every availability flag
            // off.
            return CreateSnapshotWithActionGate(
                ServiceKey,
                DateTimeOffset.UtcNow.ToString("O"),
                false,
                "CHECK",
                "Sons inventory readiness probe failed: " + error.GetType().Name + ": " + error.Message,
                GameRuntime.State.SceneName,
                GameRuntime.State.SceneKind,
                GameRuntime.State.IsInWorld,
                false,
                false,
                false,
                "",
                false,
                false,
                false,
                false,
                ItemCatalog.Catalog.Ready,
                ItemCatalog.Catalog.PublishedItemCount);
        }
    }

    /// <summary>
    /// Combines the given readiness fields with the current plan metrics and the action gate
    /// constants into one snapshot.
    /// </summary>
    private static InventorySnapshot CreateSnapshotWithActionGate(string serviceKey, string generatedUtc, bool ready, string status, string detail,
                                                                  string sceneName, string sceneKind, bool isInWorld,
                                                                  bool localPlayerTypeAvailable, bool localPlayerAvailable,
                                                                  bool inventoryAvailable, string inventoryTypeName,
                                                                  bool inventoryPropsAvailable, bool craftingSystemAvailable,
                                                                  bool layoutItemGroupTypeAvailable,
                                                                  bool inventoryLayoutItemTypeAvailable,
                                                                  bool itemCatalogReady, int itemCatalogPublishedCount)
    {
        GetActionMetrics(out var planRequestCount, out var acceptedPlanCount, out var rejectedPlanCount,
            out var lastActionKind, out var lastActionStatus, out var lastActionDetail, out var lastActionReason);
        return new InventorySnapshot(serviceKey, generatedUtc, ready, status, detail, sceneName, sceneKind,
            isInWorld, localPlayerTypeAvailable, localPlayerAvailable, inventoryAvailable, inventoryTypeName,
            inventoryPropsAvailable, craftingSystemAvailable, layoutItemGroupTypeAvailable,
            inventoryLayoutItemTypeAvailable,
            itemCatalogReady, itemCatalogPublishedCount, ActionPlanningEnabled, RuntimeMutationEnabled,
            SupportedActionKinds, planRequestCount, acceptedPlanCount, rejectedPlanCount,
            lastActionKind, lastActionStatus, lastActionDetail, lastActionReason);
    }

    internal static MenuContentSnapshot CreateContent()
    {
        // Reuses the published state for 2000 ms. For example, with a refresh at 10,000 ms a call
        // at 11,500 reuses it and one at 12,100 refreshes. An off-thread refresh does not reset
        // the timer.
        var snapshot = Environment.TickCount64 - _refreshedAt < 2000 ? State : Refresh();
        return new MenuContentSnapshot(
            "Sons Inventory",
            "Read-only Dortelio inventory readiness state for Sons Of The Forest.",
            new[]
            {
                CreateGateSection(snapshot),
                CreateMetadataSection(snapshot),
                CreateActionSection(snapshot)
            });
    }

    /// <summary>
    /// The scene row falls back to "Unknown" for a blank scene name.
    /// </summary>
    private static MenuSectionSnapshot CreateGateSection(InventorySnapshot snapshot)
    {
        return new MenuSectionSnapshot(
            "Inventory Gate",
            new[]
            {
                Row("Service", snapshot.ServiceKey, snapshot.Status, "Dortelio read-only inventory readiness snapshot."),
                Row("Scene", string.IsNullOrWhiteSpace(snapshot.SceneName) ? "Unknown" : snapshot.SceneName, "INFO", "Current Sons scene observed by Dortelio."),
                Row("World", snapshot.IsInWorld ? "In world" : "Not in world", snapshot.IsInWorld ? "READY" : "PENDING", "Inventory helpers should wait for in-world state."),
                Row("LocalPlayer", snapshot.LocalPlayerAvailable ? "Available" : "Unavailable", snapshot.LocalPlayerAvailable ? "READY" : "PENDING", "LocalPlayer instance readiness."),
                Row("Inventory", snapshot.InventoryAvailable ? "Available" : "Unavailable", snapshot.InventoryAvailable ? "READY" : "PENDING", snapshot.Detail),
                Row("Mode", "Read-only", "READY", "This service does not add, remove, spawn, register, or mutate items.")
            });
    }

    private static MenuSectionSnapshot CreateMetadataSection(InventorySnapshot snapshot)
    {
        return new MenuSectionSnapshot(
            "Inventory Metadata",
            new[]
            {
                Row("Inventory Type", string.IsNullOrWhiteSpace(snapshot.InventoryTypeName) ? "Unknown" : snapshot.InventoryTypeName, snapshot.InventoryAvailable ? "INFO" : "PENDING", "Observed runtime inventory object type."),
                Row("Inventory Props", snapshot.InventoryPropsAvailable ? "Available" : "Unavailable", snapshot.InventoryPropsAvailable ? "INFO" : "PENDING", "Inventory prop metadata surface."),
                Row("Layout Groups", snapshot.LayoutItemGroupTypeAvailable ? "Type available" : "Type unavailable", snapshot.LayoutItemGroupTypeAvailable ? "INFO" : "CHECK", "Sons inventory layout item-group type availability."),
                Row("Layout Item Type", snapshot.InventoryLayoutItemTypeAvailable ? "Type available" : "Type unavailable", snapshot.InventoryLayoutItemTypeAvailable ? "INFO" : "CHECK", "Sons inventory layout item type availability."),
                Row("Item Catalog", snapshot.ItemCatalogReady ? snapshot.ItemCatalogPublishedCount.ToString() : "Unavailable", snapshot.ItemCatalogReady ? "READY" : "CHECK", "Backed by Dortelio SDK item metadata.")
            });
    }

    /// <summary>
    /// The Supported row shows the count of kinds, with Take(6) listing only the first six names in
    /// its detail.
    /// </summary>
    private static MenuSectionSnapshot CreateActionSection(InventorySnapshot snapshot)
    {
        return new MenuSectionSnapshot(
            "Inventory Actions",
            new[]
            {
                Row("Action Planning", snapshot.ActionPlanningEnabled ? "Enabled" : "Disabled", snapshot.ActionPlanningEnabled ? "READY" : "CHECK", "Dortelio validates inventory/item action intent before any runtime mutation path is used."),
                Row("Runtime Mutation", snapshot.RuntimeMutationEnabled ? "Enabled" : "Disabled", snapshot.RuntimeMutationEnabled ? "READY" : "INFO", "Explicit native actions are available. Plans do not execute; each call rechecks its required world, thread and inventory context."),
                Row("Supported", snapshot.SupportedActionKinds.Count.ToString(), "INFO", string.Join(", ", snapshot.SupportedActionKinds.Take(6))),
                Row("Plans", snapshot.PlanRequestCount + " total", "INFO", snapshot.AcceptedPlanCount + " accepted, " + snapshot.RejectedPlanCount + " rejected."),
                Row("Last Action", string.IsNullOrWhiteSpace(snapshot.LastActionKind) ? "none" : snapshot.LastActionKind, snapshot.LastActionStatus, snapshot.LastActionDetail),
                Row("Last Reason", string.IsNullOrWhiteSpace(snapshot.LastActionReason) ? "none" : snapshot.LastActionReason, "INFO", "Reason code from the most recent Dortelio inventory action plan.")
            });
    }

    private static MenuRowSnapshot Row(string label, string value, string status, string detail)
    {
        return new MenuRowSnapshot(label, value, status, detail);
    }

    /// <summary>
    /// The item-id execution path accepts only these three kinds.
    /// </summary>
    private static bool CanExecuteItemIdAction(InventoryActionKind kind)
    {
        return kind is InventoryActionKind.AddItem
            or InventoryActionKind.RemoveItem
            or InventoryActionKind.EquipItem;
    }

    /// <summary>
    /// Adds a known Sons item id to the local inventory through the native PlayerInventory.AddItem method.
    /// This may show native inventory/pickup UI and can cause native gameplay side effects. Native equip behavior
    /// for weapons can also occur. In a networked session the local player entity must be attached and owned.
    /// Unknown item ids are refused.
    /// </summary>
    public static bool TryAddItem(int itemId, int quantity, out InventoryExecutionResult result,
        bool preventAutoEquip = true) =>
        ExecuteInventoryAction(InventoryActionKind.AddItem, itemId, quantity, preventAutoEquip, out result);

    /// <summary>
    /// Removes a known Sons item id from the local inventory through native PlayerInventory.RemoveItem.
    /// Native drop-on-unequip logic may run for equipped weapons and drop item instances. Inventory state may update
    /// immediately; remote/client safety is not verified. Unknown item ids are refused.
    /// </summary>
    public static bool TryRemoveItem(int itemId, int quantity, out InventoryExecutionResult result) =>
        ExecuteInventoryAction(InventoryActionKind.RemoveItem, itemId, quantity, true, out result);

    /// <summary>
    /// Equips a known inventory item id through native PlayerInventory.TryEquip.
    /// One wrapper call makes one native equip request; native pickup/UI, animation, holder, networking, and
    /// persistence effects may still occur. Failed calls are never retried automatically. Unknown item ids are refused.
    /// </summary>
    public static bool TryEquipItem(int itemId, out InventoryExecutionResult result) =>
        ExecuteInventoryAction(InventoryActionKind.EquipItem, itemId, 1, true, out result);

    /// <summary>
    /// Runs add, remove or equip. Both ID and quantity are checked before the gate, the context is
    /// captured and counts read, the context is rechecked, then one native call is made. After that
    /// the context is rechecked again and the count and equipped state are read back. Returns the
    /// native boolean, but only when the context still matched afterwards.
    /// </summary>
    private static bool ExecuteInventoryAction(InventoryActionKind kind, int itemId, int quantity,
        bool preventAutoEquip, out InventoryExecutionResult result)
    {
        result = new InventoryExecutionResult(kind, itemId, quantity,
            false, null, null, null, null, "Not attempted.");
        // For example, quantity 0 or a spawn kind is refused before the inventory is touched.
        if (quantity <= 0 || !CanExecuteItemIdAction(kind))
        {
            result = result.WithDetail("A supported action and positive quantity are required.");
            return false;
        }

        if (!TryGetCurrentInventory(itemId, out PlayerInventory? inventory, out var detail))
        {
            result = result.WithDetail(detail);
            return false;
        }

        // Refused without queueing, as in the other mutations.
        if (_executingMutation)
        {
            result = result.WithDetail("An SDK inventory action is already executing; no action was queued.");
            return false;
        }

        int? beforeCount = null;
        int? afterCount = null;
        bool? nativeResult = null;
        bool? equippedAfter = null;
        var actionWasInvoked = false;
        // Set before the try so the finally always clears it.
        _executingMutation = true;
        try
        {
            if (!TryGetMutationContext(inventory!, itemId, out var context, out _, out detail))
            {
                result = result.WithDetail(detail);
                return false;
            }

            // Counts equipped items but not the next slot. For example, holding 2 and removing 3
            // is refused, and equip needs Owns to be true.
            beforeCount = inventory!.AmountOf(itemId, true, false);
            if (kind == InventoryActionKind.RemoveItem && beforeCount.Value < quantity
                || kind == InventoryActionKind.EquipItem && !inventory.Owns(itemId))
            {
                result = new InventoryExecutionResult(kind, itemId, quantity, false, null, beforeCount,
                    beforeCount, null,
                    "The local inventory does not contain the requested item quantity.");
                return false;
            }

            // Context is rechecked after the reads so they cannot hide a world change.
            if (!MutationContextCurrent(inventory!, context, out detail))
            {
                result = result.WithDetail("Local inventory changed before execution. " + detail);
                return false;
            }

            // Marked before the switch so an exception inside the native call is reported as
            // unconfirmed.
            actionWasInvoked = true;
            // Only AddItem receives preventAutoEquip; the default arm is the equip call.
            nativeResult = kind switch
            {
                InventoryActionKind.AddItem => inventory.AddItem(itemId, quantity, preventAutoEquip,
                    false, null),
                InventoryActionKind.RemoveItem => inventory.RemoveItem(itemId, quantity, false,
                    true, true, null, false),
                _ => inventory.TryEquip(itemId, false, true, false)
            };
            // A changed context reports the native result but no after count or equipped state.
            if (!MutationContextCurrent(inventory!, context, out detail))
            {
                result = new InventoryExecutionResult(kind, itemId, quantity, actionWasInvoked, nativeResult,
                    beforeCount, null, null,
                    "Native call returned, but the local inventory changed. Do not automatically retry.");
                return false;
            }
            afterCount = inventory.AmountOf(itemId, true, false);
            equippedAfter = inventory.TryGetEquipped(itemId, out _);
            // A true return counts as accepted, and a false one warns of possible partial effects;
            // neither retries.
            var message = nativeResult.GetValueOrDefault()
                ? "Native action accepted; observations do not establish complete asynchronous effects or remote replication."
                : "Native action returned false. Partial effects are possible; do not automatically retry.";
            result = new InventoryExecutionResult(kind, itemId, quantity, actionWasInvoked, nativeResult,
                beforeCount, afterCount, equippedAfter, message);
            return nativeResult.GetValueOrDefault();
        }
        catch (Exception error)
        {
            // Keeps whatever counts and results were reached before the exception.
            result = new InventoryExecutionResult(kind, itemId, quantity, actionWasInvoked, nativeResult,
                beforeCount, afterCount, equippedAfter,
                (actionWasInvoked
                    ? "Native action is unconfirmed; do not automatically retry. "
                    : "No action was invoked. ")
                + error.Message);
            return false;
        }
        finally
        {
            _executingMutation = false;
        }
    }

    /// <summary>
    /// Requires the world, a recognized build and a cached definition, checked together. It then
    /// rejects an inventory held by the specialized authority and, in a networked session, a local
    /// entity that is missing, detached or not owned. Finally it records the load counter, the
    /// network state and the entity.
    /// </summary>
    private static bool TryGetMutationContext(PlayerInventory inventory, int itemId,
        out InventoryMutationContext context, out ItemData? data, out string detail)
    {
        context = default;
        data = null;
        detail = "";
        if (!LocalPlayer.IsInWorld || !GameBuild.IsRecognized
            || !TryGetExecutionItem(itemId, out data, out detail))
        {
            detail = "An in-world local player, recognized game and live item definition are required. " + detail;
            return false;
        }

        if (PlayerInventoryEnforcement.IsEquipmentAuthorityHeld(inventory))
        {
            detail = "The specialized player authority route holds this inventory; use its authorized transaction APIs.";
            return false;
        }

        // The save-load counter at capture time; any load in between changes it and fails
        // MutationContextCurrent.
        var load = SaveLifecycle.State.BeforeLoadCount;
        var networked = BoltNetwork.isRunning;
        // The entity is captured only when networked; offline contexts carry null.
        var player = networked ? LocalPlayer.Entity : null;
        if (networked && (player is null || player.WasCollected || !player
                          || !player.isAttached || !player.isOwner))
        {
            detail = "Inventory actions require native local-player ownership, not a remote or migrated player.";
            return false;
        }
        context = new InventoryMutationContext(load, networked, player);
        return true;
    }

    /// <summary>
    /// Fails when the inventory pointer, load counter or network state differs from the capture.
    /// When networked it also requires the captured entity to still be attached and owned, and to
    /// still be LocalPlayer.Entity.
    /// </summary>
    private static bool MutationContextCurrent(PlayerInventory inventory,
        in InventoryMutationContext context, out string detail)
    {
        if (!TryGetCurrentInventory(out PlayerInventory? current, out detail))
        {
            return false;
        }
        if (current!.Pointer != inventory.Pointer || SaveLifecycle.State.BeforeLoadCount != context.Load
            || BoltNetwork.isRunning != context.Networked)
        {
            detail = "Local inventory or world identity changed.";
            return false;
        }
        if (context.Networked)
        {
            var player = context.Player;
            var localEntity = LocalPlayer.Entity;
            if (player is null || player.WasCollected || !player || !player.isAttached || !player.isOwner
                || localEntity is null || localEntity.WasCollected || !localEntity
                || localEntity.Pointer != player.Pointer)
            {
                detail = "Local-player ownership changed.";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Spawns a live pickup through the game's native item factory at a world position and rotation.
    /// A false return does not prove that no spawn will occur; never automatically retry
    /// an unconfirmed call. Remote delivery and pickup-quantity semantics remain native-owned.
    /// </summary>
    public static bool TrySpawnItem(int itemId, int quantity, Vector3 position, Quaternion rotation,
        out GameObject? spawnedObject, out InventoryExecutionResult result, bool shouldDespawn = true)
    {
        spawnedObject = null;
        result = new InventoryExecutionResult(InventoryActionKind.SpawnItem, itemId, quantity,
            false, null, null, null, null, "Not attempted.");
        // Checks the thread directly because spawning needs no inventory.
        if (_ownerThreadId == 0 || Thread.CurrentThread.ManagedThreadId != _ownerThreadId)
        {
            result = result.WithDetail("Spawning requires the initialized Unity lifecycle thread.");
            return false;
        }
        // A busy gate, a nonpositive quantity or a bad pose is refused before any world access.
        if (_executingMutation || quantity <= 0 || !FiniteSpawnPose(position, rotation))
        {
            result = result.WithDetail(
                "An idle SDK action, positive quantity and finite normalized world pose are required.");
            return false;
        }

        var invoked = false;
        _executingMutation = true;
        try
        {
            // Networked sessions must be the host; offline sessions must be in the world.
            if (!GameBuild.IsRecognized || !GameRuntime.IsGameScene
                || (BoltNetwork.isRunning && !BoltNetwork.isServer)
                || (!BoltNetwork.isRunning && !LocalPlayer.IsInWorld))
            {
                result = result.WithDetail(
                    "Native pickup spawning requires a recognized offline world or running host; "
                    + "remote clients are not authorized by this API.");
                return false;
            }
            // The same "PickUps" pool the drop path checks.
            var pools = PoolManager.Pools;
            if (pools is null || pools.WasCollected || !pools.TryGetValue("PickUps", out var pickups)
                || pickups is null || pickups.WasCollected || !(pickups != null))
            {
                result = result.WithDetail(
                    "The world's native pickup service is not ready; no spawn was invoked.");
                return false;
            }
            if (!TryGetExecutionItem(itemId, out ItemData? itemData, out var detail))
            {
                result = result.WithDetail(detail);
                return false;
            }
            // A definition needs spawnable status, a pickup prefab and validity for the current
            // game mode.
            if (itemData is null || !itemData._canBeSpawned || !(itemData.PickupPrefab != null) ||
                !ItemUtils.IsValidForCurrentGameMode(itemData))
            {
                result = result.WithDetail(
                    "This definition has no valid spawnable pickup in the current game mode.");
                return false;
            }

            // Empty native nullable vectors for the magnitude and direction arguments.
            Il2CppSystem.Nullable<Vector3> magnitude = new();
            Il2CppSystem.Nullable<Vector3> direction = new();
            // Set before the factory call so an exception is reported as an unconfirmed spawn.
            invoked = true;
            spawnedObject = ItemUtils.SpawnItemPickup(itemData, position, rotation, Vector3.zero, false, true,
                shouldDespawn, false, null, null, quantity, magnitude, direction, true, false);
            // Success means a live object was returned; the pickup's contents are not inspected.
            var accepted = spawnedObject is not null && !spawnedObject.WasCollected && spawnedObject != null;
            result = new InventoryExecutionResult(InventoryActionKind.SpawnItem, itemId, quantity,
                true, accepted, null, null, null,
                accepted
                    ? "Native factory returned a live pickup. Remote delivery and pickup "
                      + "quantity semantics remain native-owned."
                    : "Native factory returned no live pickup. Do not automatically retry an unconfirmed spawn.");
            return accepted;
        }
        catch (Exception error)
        {
            result = new InventoryExecutionResult(InventoryActionKind.SpawnItem, itemId, quantity,
                invoked, null, null, null, null,
                (invoked ? "Spawn is unconfirmed; do not automatically retry. " : "No spawn was invoked. ")
                + error.Message);
            return false;
        }
        finally
        {
            _executingMutation = false;
        }
    }

    /// <summary>
    /// Looks the ID up in the native items cache and requires a live definition whose own ID equals
    /// the key; nonpositive IDs fail without a lookup.
    /// </summary>
    private static bool TryGetExecutionItem(int itemId, out ItemData? data, out string detail)
    {
        data = null;
        detail = "The item definition is not present in the initialized native database.";
        var cache = ItemDatabaseManager._itemsCache;
        if (itemId <= 0 || cache is null || cache.WasCollected
            || !cache.TryGetValue(itemId, out data) || data is null || data.WasCollected
            || !(data != null) || data._id != itemId)
        {
            return false;
        }
        detail = "";
        return true;
    }

    /// <summary>
    /// Every component must be finite, and the rotation's squared length must be within 0.001 of 1.
    /// For example, (0,0,0,1) gives 1 and passes, (0,0,0,2) gives 4 and fails, and a drifted 1.0005
    /// passes.
    /// </summary>
    private static bool FiniteSpawnPose(Vector3 position, Quaternion rotation)
    {
        return float.IsFinite(position.x) && float.IsFinite(position.y) && float.IsFinite(position.z)
               && float.IsFinite(rotation.x) && float.IsFinite(rotation.y)
               && float.IsFinite(rotation.z) && float.IsFinite(rotation.w)
               && Math.Abs(Quaternion.Dot(rotation, rotation) - 1f) < 0.001f;
    }
}
