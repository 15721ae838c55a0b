// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstance): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstance : global::Il2CppSystem.Object
    {
        public ItemInstance(nint pointer) : base(pointer) { }
        public ItemInstance() : base(global::System.IntPtr.Zero) { }
        public int _itemID;
        public global::UnityEngine.GameObject _ItemObject_k__BackingField;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetModule<TM0>(out TM0 arg0) { arg0 = default!; return default!; }
        public global::Sons.Items.Core.ItemData _data;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.ItemInstanceModule> _modules;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _itemRenderable;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetItemObject(object arg0, bool arg1) {  }
        public global::UnityEngine.GameObject ItemObject { get; set; }
        public global::Sons.Items.Core.ItemData Data { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Inventory.ItemInstanceBoltDataToken GetBoltDataToken() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.ItemInstanceModule.SaveData> GetModuleSaveData() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RefreshItemObject(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.BloodRevealItemInstanceModule arg0) { arg0 = default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetModule(out global::Sons.Inventory.RangedWeaponItemInstanceModule arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.DismemberedLimbItemInstanceModule arg0) { arg0 = default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.GPSLocatorItemInstanceModule arg0) { arg0 = default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.PerishableItemInstanceModule arg0) { arg0 = default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.RangedWeaponItemInstanceModule arg0) { arg0 = default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.StructureElementItemInstanceModule arg0) { arg0 = default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.VisualVariantItemInstanceModule arg0) { arg0 = default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.VolumeContainerItemInstanceModule arg0) { arg0 = default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.ItemPlatingItemInstanceModule arg0) { arg0 = default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GetOrAddModule(out global::Sons.Inventory.ArrowUpgradeItemInstanceModule arg0) { arg0 = default!; }
        public partial class ItemInstanceAndCount : global::Il2CppSystem.Object
        {
            public ItemInstanceAndCount(nint pointer) : base(pointer) { }
            public ItemInstanceAndCount() : base(global::System.IntPtr.Zero) { }
        }
        public enum ItemInstanceModuleType
        {
            BloodReveal,
            DismemberedLimb,
            GPSLocator,
            Perishable,
            RangedWeapon,
            StructureElement,
            VisualVariant,
            VolumeContainer,
            ItemPlating,
            ArrowUpgrade,
        }
    }
}
