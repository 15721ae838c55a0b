// Stand-in for Assembly-CSharp (HeldScrewStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HeldScrewStructure : global::UnityEngine.MonoBehaviour
{
    public HeldScrewStructure(nint pointer) : base(pointer) { }
    public HeldScrewStructure() : base(global::System.IntPtr.Zero) { }
    public global::HeldScrewStructureProxy Proxy { get; set; }
    public global::Sons.Crafting.Structures.StructureRecipe HeldStructureRecipe { get; set; }
}
