// Stand-in for Assembly-CSharp (OnCollisionExitProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class OnCollisionExitProxy : global::Il2CppSystem.Object
{
    public OnCollisionExitProxy(nint pointer) : base(pointer) { }
    public OnCollisionExitProxy() : base(global::System.IntPtr.Zero) { }
}
