// Stand-in for Assembly-CSharp (ScrewStructureManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ScrewStructureManager : global::UnityEngine.MonoBehaviour
{
    public ScrewStructureManager(nint pointer) : base(pointer) { }
    public ScrewStructureManager() : base(global::System.IntPtr.Zero) { }
    public global::Sons.Crafting.Structures.StructureRecipeDatabase _database;
    public global::Il2CppSystem.Collections.Generic.List<global::IScrewStructure> _structures;
}
