// Stand-in for Assembly-CSharp (IKnockDownReceiver): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IKnockDownReceiver : global::Il2CppSystem.Object
{
    public IKnockDownReceiver(nint pointer) : base(pointer) { }
    public IKnockDownReceiver() : base(global::System.IntPtr.Zero) { }
}
