// Stand-in for Assembly-CSharp (Sons.Inventory.StructureStorage): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class StructureStorage : global::UnityEngine.MonoBehaviour
    {
        public StructureStorage(nint pointer) : base(pointer) { }
        public StructureStorage() : base(global::System.IntPtr.Zero) { }
        public global::BoltEntity _boltEntity;
        public global::Sons.Inventory.ItemInstanceManager _itemInstanceManager;
        public int _StorageSlotIndex_k__BackingField;
        public global::Il2CppSystem.Func<global::Sons.Inventory.ItemInstance, bool> ValidateItemPlacementCallback { get; set; }
        public int StorageSlotIndex { get; set; }
        public global::Il2CppSystem.Action<int> OnStorageContentsChanged { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool ValidateItemPlacement(global::Sons.Inventory.ItemInstance arg0) {  return default!; }
    }
}
