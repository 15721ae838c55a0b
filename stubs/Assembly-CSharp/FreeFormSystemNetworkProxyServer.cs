// Stand-in for Assembly-CSharp (FreeFormSystemNetworkProxyServer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormSystemNetworkProxyServer : global::Il2CppSystem.Object
{
    public FreeFormSystemNetworkProxyServer(nint pointer) : base(pointer) { }
    public FreeFormSystemNetworkProxyServer() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::FreeFormRequestAllData evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::StructureCraftingNodeCreate evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::DismantleScrewStructure evnt) {  }
}
