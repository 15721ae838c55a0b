// Stand-in for Assembly-CSharp (Sons.Inventory.InventoryLayoutItem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class InventoryLayoutItem : global::LayoutItem
    {
        public InventoryLayoutItem(nint pointer) : base(pointer) { }
        public InventoryLayoutItem() : base(global::System.IntPtr.Zero) { }
        public bool _isInitialized;
        public bool _isValidCraftingIngredient;
        public bool _interactionBlocked;
        public bool _doNotSnap;
        public bool _setToInventoryLayer;
        public object _uiTriggerDelay;
        public object _colliderActivationRange;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ApplyOriginalMaterials() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnDisable() {  }
    }
}
