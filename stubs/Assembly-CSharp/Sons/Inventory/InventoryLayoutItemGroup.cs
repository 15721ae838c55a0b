// Stand-in for Assembly-CSharp (Sons.Inventory.InventoryLayoutItemGroup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class InventoryLayoutItemGroup : global::LayoutItemGroup<global::Sons.Inventory.InventoryLayoutItem>
    {
        public InventoryLayoutItemGroup(nint pointer) : base(pointer) { }
        public InventoryLayoutItemGroup() : base(global::System.IntPtr.Zero) { }
        public global::TheForest.Items.Inventory.PlayerInventory _inventory;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Items.Core.ItemData GetItemData() { return _itemData; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnAddItemToMat(object arg0) {  }
        public bool _isInfiniteGroupCount;
        public bool _alwaysShowIfOwned;
        public bool _startDisabled;
        public object _onInteractAudioEvent;
        public global::UnityEngine.AnimationClip _animationClip;
        public float _animationSpeedMultiplier;
        public float _delayTime;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RefreshItems() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnInteractWithItem() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnInteractWithItem(global::UnityEngine.InputSystem.InputAction.CallbackContext arg0) {  }
    }
}
