// Stand-in for Assembly-CSharp (ScrewStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ScrewStructure : global::UnityEngine.MonoBehaviour
{
    public ScrewStructure(nint pointer) : base(pointer) { }
    public ScrewStructure() : base(global::System.IntPtr.Zero) { }
    public global::Sons.Crafting.Structures.StructureRecipe _recipe;
}
