// Stand-in for Assembly-CSharp (FreeFormSystemNetworkProxyBase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormSystemNetworkProxyBase : global::UnityEngine.MonoBehaviour
{
    public FreeFormSystemNetworkProxyBase(nint pointer) : base(pointer) { }
    public FreeFormSystemNetworkProxyBase() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetPlayerNetworkAnimation(global::BoltEntity arg0, out global::Sons.Weapon.Projectile.FreeFormPlayerNetworkAnimation arg1) { arg1 = default!; return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsDestroyedOrOutdatedStructure(int arg0, int arg1, ref int arg2) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::FreeFormPlaceElement evnt) {  }
}
