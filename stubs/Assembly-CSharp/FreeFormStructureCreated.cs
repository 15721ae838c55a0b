// Stand-in for Assembly-CSharp (FreeFormStructureCreated): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureCreated : global::Il2CppSystem.Object
{
    public FreeFormStructureCreated(nint pointer) : base(pointer) { }
    public FreeFormStructureCreated() : base(global::System.IntPtr.Zero) { }
}
