/*
 * Holds an immutable summary of one storage container's contents: its network id, prefab id,
 * ownership, kind, busy flag, declared and replicated slot counts, and the per-slot snapshots. The
 * constructor makes one pass over the slots to count unreadable slots and to note whether any slot
 * cut its item list short. The computed properties combine these with the slot count, and
 * IsComplete is true only when no slots are missing, no item list was truncated and every slot
 * read succeeded.
 */
using System;
using System.Collections.Generic;

namespace Dortelio.Sons
{
    public sealed class StorageContentsSnapshot
    {
        internal StorageContentsSnapshot(ulong targetNetworkId, int prefabId,
            bool isServerOwned, StorageKind kind, bool isBusy, int slotCount,
            int replicatedSlotCount, StorageSlotContentsSnapshot[] slots)
        {
            TargetNetworkId = targetNetworkId;
            PrefabId = prefabId;
            IsServerOwned = isServerOwned;
            Kind = kind;
            IsBusy = isBusy;
            SlotCount = slotCount;
            ReplicatedSlotCount = replicatedSlotCount;
            // Array.AsReadOnly wraps the given array without copying, and a null array throws
            // here. The same array is then scanned below.
            Slots = Array.AsReadOnly(slots);
            var unreadable = 0;
            var truncated = false;
            foreach (var slot in slots)
            {
                // Any status other than Success counts as unreadable.
                if (slot.Status != StorageReadStatus.Success)
                    unreadable++;
                if (slot.IsTruncated)
                    truncated = true;
            }
            UnreadableSlotCount = unreadable;
            ItemEntriesTruncated = truncated;
            // Captured once at construction in UTC.
            CapturedAt = DateTimeOffset.UtcNow;
        }

        public ulong TargetNetworkId { get; }
        public int PrefabId { get; }
        public bool IsServerOwned { get; }
        public StorageKind Kind { get; }
        public bool IsBusy { get; }
        public int SlotCount { get; }
        public int ReplicatedSlotCount { get; }
        public IReadOnlyList<StorageSlotContentsSnapshot> Slots { get; }
        public int UnreadableSlotCount { get; }
        /// <summary>
        /// True when fewer slot snapshots were supplied than the declared count. For example,
        /// SlotCount 12 with 8 snapshots gives true.
        /// </summary>
        public bool SlotsTruncated => Slots.Count < SlotCount;
        public bool ItemEntriesTruncated { get; }
        public bool IsTruncated => SlotsTruncated || ItemEntriesTruncated;
        /// <summary>
        /// For example, 12 of 12 slots with none truncated but one unreadable gives false.
        /// </summary>
        public bool IsComplete => !IsTruncated && UnreadableSlotCount == 0;
        public DateTimeOffset CapturedAt { get; }
    }

}
