// Stand-in for Assembly-CSharp (FreeFormFreeLinkChange): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormFreeLinkChange : global::Il2CppSystem.Object
{
    public FreeFormFreeLinkChange(nint pointer) : base(pointer) { }
    public FreeFormFreeLinkChange() : base(global::System.IntPtr.Zero) { }
}
