// Stand-in for Assembly-CSharp (TheForest.Items.Inventory.PlayerInventory): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Items.Inventory
{
    public partial class PlayerInventory : global::UnityEngine.MonoBehaviour
    {
        public PlayerInventory(nint pointer) : base(pointer) { }
        /// <summary>
        /// The parameterless constructor passes a zero pointer, so no game object backs this
        /// instance. In Il2CppInterop-generated classes, this constructor allocates a new native
        /// object.
        /// </summary>
        public PlayerInventory() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Player.InventoryProps _InventoryProps_k__BackingField;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _equipmentSlots;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _equipmentSlotsNext;
        public global::Sons.Inventory.ItemInstance RightHandItem { get; set; }
        public bool _blockRangedAttack_k__BackingField;
        public global::TheForest.Items.Inventory.PlayerInventory.PlayerViews _currentView;
        public object _currentEquipState;
        public object _equipSequenceRight;
        public bool _IsThrowing_k__BackingField;
        public bool _IsInQuickSelect_k__BackingField;
        /// <summary>
        /// Each method in this stub does nothing and returns false, null or zero, with out
        /// arguments set to default. The Il2CppInterop class forwards these calls to the game's
        /// native code, and its fields are native-backed properties rather than plain managed
        /// fields.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetEquipped(int arg0, out global::Sons.Inventory.ItemInstance arg1) { arg1 = default!; return default!; }
        public global::Sons.Inventory.ItemInstanceManager _itemInstanceManager;
        public global::UnityEngine.Events.UnityEvent<global::Sons.Inventory.ItemInstance, int> OnItemRemovedEvent { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool AddItem(int arg0, int arg1, bool arg2, bool arg3, global::Sons.Inventory.ItemInstance arg4) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool Owns(int arg0, object arg1) {  return default!; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _equipmentSlotsPrevious;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool Owns(object arg0) {  return default!; }
        public global::Sons.Inventory.ItemInstance LeftHandItem { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object Close(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public object SetCurrentView(object arg0) {  return default!; }
        public bool _suppressLeftHandFirstLookAts;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsSlotNextEmpty(object arg0) {  return default!; }
        public global::TheForest.Items.Special.HeldOnlyItemController HeldOnlyItemController { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void MemorizeEquippedSlot(global::Sons.Items.Core.EquipmentSlot arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UnequipItemAtSlot(global::Sons.Items.Core.EquipmentSlot arg0, bool arg1, bool arg2, bool arg3, bool arg4, bool arg5, bool arg6) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StashRightHandItem(bool arg0, bool arg1, bool arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EquipPreviousLeftHandItem(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EquipPreviousRightHandItem(bool arg0) {  }
        public bool _suppressRightHandFirstLookAts;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryEquip(global::Sons.Inventory.ItemInstance arg0, bool arg1, bool arg2, global::Il2CppSystem.Nullable<global::Sons.Items.Core.EquipmentSlot> arg3, bool arg4, bool arg5) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::TheForest.Items.Inventory.PlayerInventory.PlayerInventorySaveData Sons_Save_ISaveGameSerializer_TheForest_Items_Inventory_PlayerInventory_PlayerInventorySaveData__OnSerialize() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetItemInSlot(global::Sons.Items.Core.EquipmentSlot arg0, out global::Sons.Inventory.ItemInstance arg1) { arg1 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetItemInNextSlot(global::Sons.Items.Core.EquipmentSlot arg0, out global::Sons.Inventory.ItemInstance arg1) { arg1 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool? IsSlotLocked(global::Sons.Items.Core.EquipmentSlot arg0) {  return default!; }
        public global::Sons.Cutscenes.InventoryCutscene _inventoryCutscene;
        public global::Sons.Player.InventoryProps InventoryProps { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int AmountOf(int arg0, bool arg1, bool arg2) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Player.InventoryProps.PropDefinition GetPropDefinitionForItem(int arg0, global::Il2CppSystem.Nullable<global::Sons.Items.Core.EquipmentSlot> arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool RemoveItem(int arg0, int arg1, bool arg2, bool arg3, bool arg4, global::Sons.Inventory.ItemInstance arg5, bool arg6) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void DropItemInternal(int arg0, global::Sons.Inventory.ItemInstance arg1, bool arg2, ref global::UnityEngine.GameObject arg3, int arg4) {  }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> _equipmentSlotsIds;
        public bool IsWeaponBurning { get; set; }
        public global::Il2CppSystem.Collections.Generic.Dictionary<int, global::Sons.Inventory.ItemInstance> _projectileItemInstances;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool HasRoomFor(int arg0, int arg1) {  return default!; }
        public global::IHeldOnlyItemController _HeldOnlyItemController_k__BackingField;
        public global::Sons.Inventory.InventoryCameraController CameraController { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryEquip(int arg0, bool arg1, bool arg2, bool arg3) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool HasInSlotOrNextSlot(global::Sons.Items.Core.EquipmentSlot arg0, int arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool HasInSlot(global::Sons.Items.Core.EquipmentSlot arg0, int arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsRightHandEmpty() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Items.Core.EquipmentSlot MemorizeEquippedSlot() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Items.Core.EquipmentSlot UnequipItemAtSlot(bool arg0, bool arg1, bool arg2, bool arg3, bool arg4, bool arg5) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool StashRightHandItem(bool arg0, bool arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool StashHeldItems(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool EquipPreviousLeftHandItem() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool EquipPreviousRightHandItem() {  return default!; }
        public global::Il2CppSystem.Action OnStashHeldItems { get; set; }
        public global::Il2CppSystem.Action<bool> OnRightHandItemLit { get; set; }
        public partial class _EquipSequence_d__190 : global::Il2CppSystem.Object
        {
            public _EquipSequence_d__190(nint pointer) : base(pointer) { }
            public _EquipSequence_d__190() : base(global::System.IntPtr.Zero) { }
            public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __4__this;
            public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase itemInstance;
            public global::Sons.Items.Core.EquipmentSlot slot;
            public bool memorizePrevious;
            public bool forceFirstLook;
            public bool skipCreateItemObject;
            public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase propDefinition;
            public int __1__state;
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool MoveNext() {  return default!; }
        }
        public partial class HandEquipState : global::Il2CppSystem.Object
        {
            public HandEquipState(nint pointer) : base(pointer) { }
            public HandEquipState() : base(global::System.IntPtr.Zero) { }
            public static object EquippingComplete { get; set; }
            public static object EquipStateComplete { get; set; }
            public static object Equipped { get; set; }
            public static object EquippedObject { get; set; }
            public static object Unequipped { get; set; }
            public static object Idle { get; set; }
        }
        public partial class PlayerInventorySaveData : global::Il2CppSystem.Object
        {
            public PlayerInventorySaveData(nint pointer) : base(pointer) { }
            public PlayerInventorySaveData() : base(global::System.IntPtr.Zero) { }
        }
        public enum PlayerViews
        {
            World,
            Equipment,
            Inventory,
            RightHand,
            DOUBLE_HAND,
            ItemConsumption,
            PlayerBackpack,
            WORLD,
            INVENTORY,
            Building,
        }
    }
}
