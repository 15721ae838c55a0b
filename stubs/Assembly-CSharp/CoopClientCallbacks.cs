// Stand-in for Assembly-CSharp (CoopClientCallbacks): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopClientCallbacks : global::Il2CppSystem.Object
{
    public CoopClientCallbacks(nint pointer) : base(pointer) { }
    public CoopClientCallbacks() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Sons.Multiplayer.Client.updateMecanimRemoteState evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::StructureCraftingNodeAddIngredient evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::StructureCraftingNodeComplete evnt) {  }
}
