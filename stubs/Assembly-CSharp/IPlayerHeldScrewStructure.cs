// Stand-in for Assembly-CSharp (IPlayerHeldScrewStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IPlayerHeldScrewStructure : global::Il2CppSystem.Object
{
    public IPlayerHeldScrewStructure(nint pointer) : base(pointer) { }
    public IPlayerHeldScrewStructure() : base(global::System.IntPtr.Zero) { }
    public global::BoltEntity Player { get; set; }
    public int StructureRecipeID { get; set; }
}
