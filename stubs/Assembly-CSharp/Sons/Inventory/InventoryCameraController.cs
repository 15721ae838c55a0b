// Stand-in for Assembly-CSharp (Sons.Inventory.InventoryCameraController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class InventoryCameraController : global::UnityEngine.MonoBehaviour
    {
        public InventoryCameraController(nint pointer) : base(pointer) { }
        public InventoryCameraController() : base(global::System.IntPtr.Zero) { }
        public bool _followingPlayerCamera;
        public global::UnityEngine.Camera Camera { get; set; }
    }
}
