// Stand-in for Assembly-CSharp (Sons.Inventory.ItemInstanceModuleUpdater): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class ItemInstanceModuleUpdater : global::UnityEngine.MonoBehaviour
    {
        public ItemInstanceModuleUpdater(nint pointer) : base(pointer) { }
        public ItemInstanceModuleUpdater() : base(global::System.IntPtr.Zero) { }
        public static bool HasInstance { get; set; }
    }
}
