// Stand-in for Assembly-CSharp (Sons.Inventory.WorldItemManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class WorldItemManager : global::UnityEngine.MonoBehaviour
    {
        public WorldItemManager(nint pointer) : base(pointer) { }
        public WorldItemManager() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UnregisterItemInternal(global::Sons.Inventory.WorldItemSaver arg0, bool arg1) {  }
        public global::Sons.Inventory.WorldItemManager.WorldItemSaveData _saveData;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.WorldItemSaver> _worldItems;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::Sons.Inventory.WorldItemManager arg0) { arg0 = default!; return default!; }
        public partial class WorldItemSaveData : global::Il2CppSystem.Object
        {
            public WorldItemSaveData(nint pointer) : base(pointer) { }
            public WorldItemSaveData() : base(global::System.IntPtr.Zero) { }
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.WorldItemState> WorldItemStates { get; set; }
        }
    }
}
