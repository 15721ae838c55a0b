// Stand-in for Assembly-CSharp (Construction.Multiplayer.FreeFormSystemNetworkProxyClient): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction.Multiplayer
{
    public partial class FreeFormSystemNetworkProxyClient : global::UnityEngine.MonoBehaviour
    {
        public FreeFormSystemNetworkProxyClient(nint pointer) : base(pointer) { }
        public FreeFormSystemNetworkProxyClient() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void RequestAllStructuresData() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdate() {  }
        public static global::LocallyAnticipatedStructures LocallyAnticipatedStructures { get; set; }
    }
}
