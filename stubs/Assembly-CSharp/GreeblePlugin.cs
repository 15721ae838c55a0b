// Stand-in for Assembly-CSharp (GreeblePlugin): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class GreeblePlugin : global::Il2CppSystem.Object
{
    public GreeblePlugin(nint pointer) : base(pointer) { }
    public GreeblePlugin() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Destroy(global::UnityEngine.GameObject arg0) {  }
}
