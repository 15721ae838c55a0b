// Stand-in for Assembly-CSharp (Sons.Inventory.InventoryEdibleItem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class InventoryEdibleItem : global::UnityEngine.MonoBehaviour
    {
        public InventoryEdibleItem(nint pointer) : base(pointer) { }
        public InventoryEdibleItem() : base(global::System.IntPtr.Zero) { }
        public int _numberOfUses;
        public bool _isReusable;
        public global::UnityEngine.GameObject _objectToHideDuringConsumeAnimation;
        public bool _shouldAnimate;
        public global::Il2CppSystem.Object _volumeModule;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void TryPerformAction(global::Sons.Inventory.ItemInstance arg0, bool arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnConsumeComplete() {  }
    }
}
