// Stand-in for Assembly-CSharp (IMaeAnimator): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IMaeAnimator : global::Il2CppSystem.Object
{
    public IMaeAnimator(nint pointer) : base(pointer) { }
    public IMaeAnimator() : base(global::System.IntPtr.Zero) { }
}
