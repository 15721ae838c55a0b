// Stand-in for Assembly-CSharp (FreeFormStructureEditedLinks): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureEditedLinks : global::Il2CppSystem.Object
{
    public FreeFormStructureEditedLinks(nint pointer) : base(pointer) { }
    public FreeFormStructureEditedLinks() : base(global::System.IntPtr.Zero) { }
}
