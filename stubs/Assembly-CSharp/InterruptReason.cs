// Stand-in for Assembly-CSharp (InterruptReason): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class InterruptReason : global::Il2CppSystem.Object
{
    public InterruptReason(nint pointer) : base(pointer) { }
    public InterruptReason() : base(global::System.IntPtr.Zero) { }
}
