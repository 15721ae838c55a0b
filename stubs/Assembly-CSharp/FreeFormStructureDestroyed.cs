// Stand-in for Assembly-CSharp (FreeFormStructureDestroyed): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureDestroyed : global::Il2CppSystem.Object
{
    public FreeFormStructureDestroyed(nint pointer) : base(pointer) { }
    public FreeFormStructureDestroyed() : base(global::System.IntPtr.Zero) { }
}
