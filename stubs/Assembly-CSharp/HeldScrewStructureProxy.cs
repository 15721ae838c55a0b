// Stand-in for Assembly-CSharp (HeldScrewStructureProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HeldScrewStructureProxy : global::Il2CppSystem.Object
{
    public HeldScrewStructureProxy(nint pointer) : base(pointer) { }
    public HeldScrewStructureProxy() : base(global::System.IntPtr.Zero) { }
}
