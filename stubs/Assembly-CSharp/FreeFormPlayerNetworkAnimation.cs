// Stand-in for Assembly-CSharp (FreeFormPlayerNetworkAnimation): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormPlayerNetworkAnimation : global::Il2CppSystem.Object
{
    public FreeFormPlayerNetworkAnimation(nint pointer) : base(pointer) { }
    public FreeFormPlayerNetworkAnimation() : base(global::System.IntPtr.Zero) { }
}
