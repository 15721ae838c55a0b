// Stand-in for Assembly-CSharp (Sons.Inventory.RangedWeaponItemInstanceModule): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class RangedWeaponItemInstanceModule : global::Sons.Inventory.ItemInstanceModule
    {
        public RangedWeaponItemInstanceModule(nint pointer) : base(pointer) { }
        public RangedWeaponItemInstanceModule() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Weapon.RangedWeapon _rangedWeapon;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _ammo;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Items.Core.WeaponMod> _weaponMods;
        public int _ammoType;
        public int _ammoCount;
        public global::Sons.Items.Core.ArrowUpgradeItemData.Type _ammoUpgradeType;
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _weaponModsComponent;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetActiveModItemIds(out global::Il2CppSystem.Collections.Generic.List<int> arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsWeaponModCompatible(object arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AddWeaponMod(global::Sons.Items.Core.WeaponMod arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RemoveAllMods() {  }
        public object _remainingSecondsUntilDecay;
        public object _PauseDecay_k__BackingField;
        public float _CurrentVolume_k__BackingField;
        public bool _isFresh;
        public global::UnityEngine.Color32 _bloodReveal;
        public object _data;
    }
}
