// Stand-in for Assembly-CSharp (ScrewStructureManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ScrewStructureManager : global::Il2CppSystem.Object
{
    public ScrewStructureManager(nint pointer) : base(pointer) { }
    public ScrewStructureManager() : base(global::System.IntPtr.Zero) { }
}
