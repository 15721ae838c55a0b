// Stand-in for Assembly-CSharp (FreeFormStructureInsertedElement): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureInsertedElement : global::Il2CppSystem.Object
{
    public FreeFormStructureInsertedElement(nint pointer) : base(pointer) { }
    public FreeFormStructureInsertedElement() : base(global::System.IntPtr.Zero) { }
}
