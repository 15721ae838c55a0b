
/*
 * Immutable result objects that report what happened when equipment in a slot was stowed or an
 * item was dropped. They can only be built from inside the assembly, and their properties are
 * get-only. Each object records whether each native step was attempted, what that step returned,
 * and the state captured before and after, plus a free-text detail. Nullable fields leave room for
 * values that could not be read.
 */
namespace Dortelio.Sons {
    public sealed class EquipmentStowResult {
        /// <summary>
        /// Before and After are two separate slot captures, so a caller can compare them to see
        /// whether the stow changed the slot.
        /// </summary>
        internal EquipmentStowResult(ItemEquipmentSlot slot, bool attempted, InventoryEquipmentSlotCapture before, InventoryEquipmentSlotCapture after, bool? empty, string detail) { Slot=slot; InvocationAttempted=attempted; Before=before; After=after; ObservedEmpty=empty; Detail=detail; }
        public ItemEquipmentSlot Slot { get; } public bool InvocationAttempted { get; } public InventoryEquipmentSlotCapture Before { get; } public InventoryEquipmentSlotCapture After { get; } public bool? ObservedEmpty { get; } public string Detail { get; }
    }
    public sealed class InventoryEquipmentSlotCapture {
        internal InventoryEquipmentSlotCapture(ItemEquipmentSlot slot, bool? currentItemFound, int? currentItemId, bool? nextItemFound, int? nextItemId, bool? isLocked, string status) { Slot=slot; CurrentItemFound=currentItemFound; CurrentItemId=currentItemId; NextItemFound=nextItemFound; NextItemId=nextItemId; NativeSlotLockResult=isLocked; Status=status; }
        /// <summary>
        /// A full read needs three things: the current item read to succeed, the next item read to
        /// succeed, and a lock result that is present. If any one of them fails, the whole capture
        /// counts as failed.
        /// </summary>
        public ItemEquipmentSlot Slot { get; } public bool ReadSucceeded => CurrentReadSucceeded && NextReadSucceeded && NativeSlotLockResult.HasValue;
        /// <summary>
        /// A read succeeds when we know whether an item was found, and also have its id if one was
        /// found. For example, found=false with id=null succeeds, but found=true with id=null
        /// fails.
        /// </summary>
        public bool CurrentReadSucceeded => CurrentItemFound.HasValue && (!CurrentItemFound.Value || CurrentItemId.HasValue);
        public bool NextReadSucceeded => NextItemFound.HasValue && (!NextItemFound.Value || NextItemId.HasValue);
        public bool? CurrentItemFound { get; } public int? CurrentItemId { get; } public bool? NextItemFound { get; } public int? NextItemId { get; } public bool? NativeSlotLockResult { get; } public string Status { get; }
    }
    public sealed class ItemDropResult {
        internal ItemDropResult(int itemId, bool debitAttempted, bool? nativeDebit, bool debitObserved, bool spawnAttempted, bool spawnReturned, int? before, int? after, bool pickupObserved, string detail) { ItemId=itemId; DebitAttempted=debitAttempted; NativeDebitAccepted=nativeDebit; DebitObserved=debitObserved; SpawnAttempted=spawnAttempted; SpawnReturned=spawnReturned; BeforeCount=before; AfterCount=after; PickupObserved=pickupObserved; Detail=detail; }
        public int ItemId { get; } public bool DebitAttempted { get; } public bool? NativeDebitAccepted { get; } public bool DebitObserved { get; } public bool SpawnAttempted { get; } public bool SpawnReturned { get; } public int? BeforeCount { get; } public int? AfterCount { get; } public bool PickupObserved { get; } public string Detail { get; }
        /// <summary>
        /// This returns a copy that keeps every field except Detail, which is replaced, so the
        /// original result is left unchanged.
        /// </summary>
        internal ItemDropResult WithDetail(string detail) => new ItemDropResult(ItemId, DebitAttempted, NativeDebitAccepted, DebitObserved, SpawnAttempted, SpawnReturned, BeforeCount, AfterCount, PickupObserved, detail);
    }
}
