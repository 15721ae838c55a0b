// Stand-in for Assembly-CSharp (FreeFormStructureCreationValidated): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureCreationValidated : global::Il2CppSystem.Object
{
    public FreeFormStructureCreationValidated(nint pointer) : base(pointer) { }
    public FreeFormStructureCreationValidated() : base(global::System.IntPtr.Zero) { }
}
