// Stand-in for Assembly-CSharp (FreeFormSupportedByScrewLinkChange): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormSupportedByScrewLinkChange : global::Il2CppSystem.Object
{
    public FreeFormSupportedByScrewLinkChange(nint pointer) : base(pointer) { }
    public FreeFormSupportedByScrewLinkChange() : base(global::System.IntPtr.Zero) { }
}
