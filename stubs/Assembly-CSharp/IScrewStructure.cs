// Stand-in for Assembly-CSharp (IScrewStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IScrewStructure : global::Il2CppSystem.Object
{
    public IScrewStructure(nint pointer) : base(pointer) { }
    public IScrewStructure() : base(global::System.IntPtr.Zero) { }
    public global::Sons.Crafting.Structures.StructureRecipe Recipe { get; set; }
}
