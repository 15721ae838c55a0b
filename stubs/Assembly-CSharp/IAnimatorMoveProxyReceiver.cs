// Stand-in for Assembly-CSharp (IAnimatorMoveProxyReceiver): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IAnimatorMoveProxyReceiver : global::Il2CppSystem.Object
{
    public IAnimatorMoveProxyReceiver(nint pointer) : base(pointer) { }
    public IAnimatorMoveProxyReceiver() : base(global::System.IntPtr.Zero) { }
}
