// Stand-in for Assembly-CSharp (OnCollisionStayProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class OnCollisionStayProxy : global::Il2CppSystem.Object
{
    public OnCollisionStayProxy(nint pointer) : base(pointer) { }
    public OnCollisionStayProxy() : base(global::System.IntPtr.Zero) { }
}
