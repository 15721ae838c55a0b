// Stand-in for Assembly-CSharp (CoopServerCallbacks): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopServerCallbacks : global::Il2CppSystem.Object
{
    public CoopServerCallbacks(nint pointer) : base(pointer) { }
    public CoopServerCallbacks() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool ValidateEvent(global::UnityEngine.Vector3 arg0, global::BoltConnection arg1, int arg2) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool ValidateStructureHitEvent(global::BoltEntity arg0, global::BoltConnection arg1, float arg2, out object arg3) { arg3 = default!; return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::AdminCommand arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::ChatEvent arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::DismemberHitEvent arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Bolt.StructureHitEvent arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::DropItem arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::VailHitEvent arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Steamworks.SpawnCutTree arg0) {  }
}
