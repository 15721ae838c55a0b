// Stand-in for Assembly-CSharp (BoltPlayerSetup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltPlayerSetup : global::UnityEngine.MonoBehaviour
{
    public BoltPlayerSetup(nint pointer) : base(pointer) { }
    public BoltPlayerSetup() : base(global::System.IntPtr.Zero) { }
    public global::BoltEntity entity;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RemoteAttached() {  }
    public global::PlayerStats _playerStats;
    public global::Sons.Wearable.Armour.PlayerArmourSystem _armourSystem;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AddHeldItem(global::Sons.Inventory.ItemInstance arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void TryAddRightHandItemPerishableState(global::Sons.Inventory.ItemInstance arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RemoveHeldItem(int arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnClothingEquipped(int arg0, object arg1) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnClothingUnequipped(int arg0, object arg1) {  }
    public global::Sons.Weapon.DamageController _damageController;
    public global::BoltEntity _entity;
    public global::TheForest.Items.Inventory.PlayerInventory _inventory;
    public global::Sons.Player.InventoryProps _inventoryProps;
    public global::Sons.Wearable.Clothing.PlayerClothingSystem _clothingSystem;
    public global::Sons.Wearable.Race.PlayerRaceSystem _raceSystem;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsInvoking() {  return default!; }
    public bool isTrigger;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.Object GetTargetAnimator() {  return default!; }
    public global::UnityEngine.Object _playerAnimator;
    public int _itemId;
    public global::Sons.Inventory.StructureStorage _storage;
    public bool isKinematic;
    public int Length { get; set; }
    public global::BoltPlayerSetup this[int index] { get => default!; set { } }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Detached() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateState() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Attached() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SendPlayerHit(global::IImpactSender arg0, global::IImpactData arg1) {  }
    public partial class _WaitForInv_d__28 : global::Il2CppSystem.Object
    {
        public _WaitForInv_d__28(nint pointer) : base(pointer) { }
        public _WaitForInv_d__28() : base(global::System.IntPtr.Zero) { }
    }
}
