// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstanceManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstanceManager : global::UnityEngine.MonoBehaviour
    {
        public ItemInstanceManager(nint pointer) : base(pointer) { }
        public ItemInstanceManager() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.Dictionary<int, global::Sons.Inventory.ItemInstanceManager.Items> _itemsMap;
        public global::Il2CppSystem.Action<int, int> ItemsRemovedEvent { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryAddItems(int arg0, int arg1, bool arg2) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryAddItem(global::Sons.Inventory.ItemInstance arg0, bool arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int RemoveItems(int arg0, int arg1, bool arg2) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryRemoveItem(global::Sons.Inventory.ItemInstance arg0) {  return default!; }
        public global::Il2CppSystem.Action<int, int> ItemsAddedEvent { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetItemCount(int arg0) {  return default!; }
        public partial class ItemInstanceManagerSaveData : global::Il2CppSystem.Object
        {
            public ItemInstanceManagerSaveData(nint pointer) : base(pointer) { }
            public ItemInstanceManagerSaveData() : base(global::System.IntPtr.Zero) { }
        }
        public partial class Items : global::Il2CppSystem.Object
        {
            public Items(nint pointer) : base(pointer) { }
            public Items() : base(global::System.IntPtr.Zero) { }
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.ItemInstance> UniqueInstances { get; set; }
            public int Count { get; set; }
            public int MaxCount { get; set; }
        }
    }
}
