// Stand-in for Assembly-CSharp (FreeFormStructureEditedTransform): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureEditedTransform : global::Il2CppSystem.Object
{
    public FreeFormStructureEditedTransform(nint pointer) : base(pointer) { }
    public FreeFormStructureEditedTransform() : base(global::System.IntPtr.Zero) { }
}
