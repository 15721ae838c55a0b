// Stand-in for Assembly-CSharp (FreeFormStructureCascadeRepositionSupported): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureCascadeRepositionSupported : global::Il2CppSystem.Object
{
    public FreeFormStructureCascadeRepositionSupported(nint pointer) : base(pointer) { }
    public FreeFormStructureCascadeRepositionSupported() : base(global::System.IntPtr.Zero) { }
}
