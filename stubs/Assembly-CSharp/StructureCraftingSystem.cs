// Stand-in for Assembly-CSharp (StructureCraftingSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StructureCraftingSystem : global::UnityEngine.MonoBehaviour
{
    public StructureCraftingSystem(nint pointer) : base(pointer) { }
    public StructureCraftingSystem() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.Structures.StructureCraftingNode> _activeStructureNodes;
    public global::Sons.Crafting.Structures.StructureRecipeDatabase _recipeDatabase;
    public bool InBuildMode { get; set; }
    public global::Sons.Crafting.Structures.StructureCraftingNode ActiveStructureNode { get; set; }
    public bool InstantBuild { get; set; }
    public bool _ghostsAreActive;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ActivateAllGhosts(bool arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetActiveStructureNode() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PlaceStructureNode() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetActiveStructureNode(global::Sons.Crafting.Structures.StructureCraftingNode arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PlaceStructureNode(global::Sons.Crafting.Structures.StructureRecipe arg0, global::UnityEngine.Vector3 arg1, global::UnityEngine.Quaternion arg2, bool arg3, global::Sons.TerrainDetail.WorldLocatorId arg4, bool arg5, bool arg6, global::BoltEntity arg7) {  }
}
