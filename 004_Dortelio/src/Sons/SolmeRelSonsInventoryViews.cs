/*
 * Captures a player view once: the raw enum value as an int, whether it is the Inventory view, and
 * the UTC capture time.
 */
using System;

namespace Dortelio.Sons
{
    public readonly struct InventoryViewSnapshot
    {
        internal InventoryViewSnapshot(TheForest.Items.Inventory.PlayerInventory.PlayerViews view)
        {
            NativeView = (int)view;
            IsInventoryOpen = view == TheForest.Items.Inventory.PlayerInventory.PlayerViews.Inventory;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public int NativeView { get; }
        public bool IsInventoryOpen { get; }
        public DateTimeOffset ObservedAt { get; }
    }
}
