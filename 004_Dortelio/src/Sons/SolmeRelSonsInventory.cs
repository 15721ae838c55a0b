/*
 * Holds the results of reading one inventory item, and binds a callback to one inventory layout
 * group's primary action. InventoryItemCapture keeps the count, ownership and equipped flags as
 * nullable values, so any one read can fail on its own. InventoryPrimaryActionBinding records the
 * inventory, group, item definition, group pointer, instance id and creating thread when it is
 * built. BeforeInteract then checks each interaction on that group against this record before it
 * runs the callback. TryUnbind hands the stored pointer to Inventory.ReleasePrimaryAction and then
 * drops every native reference.
 */
using System;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Items.Inventory;
using UnityEngine.InputSystem;
using Il2CppInterop.Runtime;
using UnityEngine;
using Dortelio.Loader;

namespace Dortelio.Sons
{
    public sealed class InventoryItemCapture
    {
        internal InventoryItemCapture(int itemId, int? count,
            bool? ownsItem, bool? equipped, string status)
        {
            ItemId = itemId;
            Count = count;
            OwnsItem = ownsItem;
            Equipped = equipped;
            Status = status;
        }

        public int ItemId { get; }
        /// <summary>
        /// True only when all three nullable reads have values; Status is set separately and is not
        /// checked here.
        /// </summary>
        public bool ReadSucceeded => Count.HasValue && OwnsItem.HasValue
            && Equipped.HasValue;
        public int? Count { get; }
        public bool? OwnsItem { get; }
        public bool? Equipped { get; }
        public string Status { get; }
    }

    public sealed class InventoryPrimaryActionBinding : IDisposable
    {
        private PlayerInventory _inventory;
        private InventoryLayoutItemGroup _group;
        private ItemData _definition;
        /// <summary>
        /// Captured once so the release call still has the group's pointer after _group has been
        /// set to null.
        /// </summary>
        private readonly IntPtr _key;
        /// <summary>
        /// Compared on each check to notice when a different object now sits at this reference.
        /// </summary>
        private readonly int _instanceId;
        /// <summary>
        /// BeforeInteract runs the callback, and TryUnbind releases the binding, only on this
        /// thread.
        /// </summary>
        private readonly int _threadId;
        private Action<InventoryLayoutItemGroup> _callback;
        /// <summary>
        /// Limits the warning to the first exception this binding catches.
        /// </summary>
        private bool _failureReported;

        internal InventoryPrimaryActionBinding(
            PlayerInventory inventory,
            InventoryLayoutItemGroup group,
            Action<InventoryLayoutItemGroup> callback,
            int threadId)
        {
            _inventory = inventory;
            _group = group;
            _definition = group._itemData;
            _key = group.Pointer;
            _instanceId = group.GetInstanceID();
            _threadId = threadId;
            _callback = callback;
            ItemId = group._itemId;
        }

        public int ItemId { get; }
        public bool IsDisposed { get; private set; }

        internal static bool Live(UnityEngine.Object value)
        {
            // Requires a non-null reference whose interop object was not collected and which
            // Unity's bool conversion still treats as alive, not destroyed.
            return value is not null && !value.WasCollected && value;
        }

        internal bool MatchesInventory(PlayerInventory inventory)
        {
            // Cheap identity checks first: both inventories alive with the same pointer, the same
            // group instance, a live definition, and a positive ItemId that matches both the
            // group's and the definition's id.
            if (!Live(_inventory)
                || !Live(inventory) || inventory.Pointer != _inventory.Pointer
                || !Live(_group) || _group.GetInstanceID() != _instanceId
                || !Live(_definition)
                || ItemId <= 0 || _group._itemId != ItemId
                || _definition._id != ItemId) {
                return false;
            }
            // Then the group must still belong to this inventory and sit under its transform. Its
            // item data must be the captured definition, and the item database cache must map
            // ItemId to that same definition.
            PlayerInventory owner = _group._inventory;
            ItemData values = _group._itemData;
            Il2CppSystem.Collections.Generic.Dictionary<int, ItemData> cache
                = ItemDatabaseManager._itemsCache;
            return Live(owner)
                && owner.Pointer == _inventory.Pointer
                && _group.transform.IsChildOf(_inventory.transform)
                && Live(values)
                && values.Pointer == _definition.Pointer
                && cache != null && !cache.WasCollected
                && cache.TryGetValue(ItemId, out ItemData cached)
                && Live(cached)
                && cached.Pointer == _definition.Pointer;
        }

        internal bool BeforeInteract(
            InventoryLayoutItemGroup group,
            InputAction.CallbackContext context,
            bool runOriginal)
        {
            try {
                // Only interactions on some other group (or when either group is dead) return
                // true; every path for the bound group returns false.
                if (!Live(_group) || !Live(group)
                    || group.GetInstanceID() != _instanceId) {
                    return true;
                }
                // On another thread, or once the callback has been cleared, the input is
                // suppressed without calling anything.
                if (System.Environment.CurrentManagedThreadId != _threadId
                    || _callback == null) {
                    return false;
                }
                // Clearing the callback makes the failure permanent: every later call stops at the
                // check above.
                if (!Inventory.PrimaryActionInventoryCurrent(this)) {
                    _callback = null;
                    return false;
                }
                // Started and canceled phases, a false runOriginal, or an inactive group still
                // return false but skip the callback.
                if (runOriginal && context.performed
                    && _group.isActiveAndEnabled) {
                    _callback(_group);
                }
            }
            catch (Exception error) {
                // After an exception the binding keeps suppressing input for its group but never
                // calls the callback again.
                _callback = null;
                if (!_failureReported) {
                    _failureReported = true;
                    RuntimeEntryPoint.LogSource?.LogWarning(
                        "Inventory primary action failed for item " + ItemId
                        + "; the binding now suppresses input until released."
                        + "\n" + error);
                }
            }
            return false;
        }

        public bool TryUnbind(out string status)
        {
            status = "";
            // Calling it repeatedly is harmless; a released binding reports success with an empty
            // status.
            if (IsDisposed) {
                return true;
            }
            if (System.Environment.CurrentManagedThreadId != _threadId) {
                status = "Inventory primary-action release requires its "
                    + "creating Unity lifecycle thread.";
                return false;
            }
            // Cleared before the checks below, so even a refused release leaves the callback
            // disabled.
            _callback = null;
            try {
                // Release is refused while the group's own GameObject is still active.
                if (Live(_group) && _group.GetInstanceID() == _instanceId
                    && _group.gameObject.activeSelf) {
                    status = "Deactivate the bound inventory group before "
                        + "releasing its primary action.";
                    return false;
                }
                // IsDisposed becomes true only after the release call returns without throwing.
                Inventory.ReleasePrimaryAction(_key, this);
                _inventory = null;
                _group = null;
                _definition = null;
                IsDisposed = true;
                return true;
            }
            catch (Exception error) {
                status = "Could not release the inventory primary action: "
                    + error.Message;
                return false;
            }
        }

        public void Dispose()
        {
            // Turns a refused release into an InvalidOperationException that carries the same
            // status text.
            if (!TryUnbind(out string status)) {
                throw new InvalidOperationException(status);
            }
        }
    }
}
