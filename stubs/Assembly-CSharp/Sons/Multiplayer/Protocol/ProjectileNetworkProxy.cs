// Stand-in for Assembly-CSharp (Sons.Multiplayer.Protocol.ProjectileNetworkProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer.Protocol
{
    public partial class ProjectileNetworkProxy : global::UnityEngine.MonoBehaviour
    {
        public ProjectileNetworkProxy(nint pointer) : base(pointer) { }
        public ProjectileNetworkProxy() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetItemInstance(global::Sons.Inventory.ItemInstance arg0) {  }
    }
}
