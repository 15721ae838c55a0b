// Stand-in for Assembly-CSharp (HeldScrewStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HeldScrewStructure : global::Il2CppSystem.Object
{
    public HeldScrewStructure(nint pointer) : base(pointer) { }
    public HeldScrewStructure() : base(global::System.IntPtr.Zero) { }
}
