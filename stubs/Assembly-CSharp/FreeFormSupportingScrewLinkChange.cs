// Stand-in for Assembly-CSharp (FreeFormSupportingScrewLinkChange): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormSupportingScrewLinkChange : global::Il2CppSystem.Object
{
    public FreeFormSupportingScrewLinkChange(nint pointer) : base(pointer) { }
    public FreeFormSupportingScrewLinkChange() : base(global::System.IntPtr.Zero) { }
}
