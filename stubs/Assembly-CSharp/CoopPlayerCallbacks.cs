// Stand-in for Assembly-CSharp (CoopPlayerCallbacks): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopPlayerCallbacks : global::Il2CppSystem.Object
{
    public CoopPlayerCallbacks(nint pointer) : base(pointer) { }
    public CoopPlayerCallbacks() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::PlayerAddItem evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::DestroyPickUp evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Bolt.DisablePickup evnt) {  }
}
