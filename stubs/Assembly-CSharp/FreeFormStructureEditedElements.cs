// Stand-in for Assembly-CSharp (FreeFormStructureEditedElements): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureEditedElements : global::Il2CppSystem.Object
{
    public FreeFormStructureEditedElements(nint pointer) : base(pointer) { }
    public FreeFormStructureEditedElements() : base(global::System.IntPtr.Zero) { }
}
