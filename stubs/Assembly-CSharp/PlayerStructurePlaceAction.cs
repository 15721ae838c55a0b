// Stand-in for Assembly-CSharp (PlayerStructurePlaceAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerStructurePlaceAction : global::UnityEngine.MonoBehaviour
{
    public PlayerStructurePlaceAction(nint pointer) : base(pointer) { }
    public PlayerStructurePlaceAction() : base(global::System.IntPtr.Zero) { }
    public bool InPlacementMode { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EnterPlacementMode(global::Sons.Crafting.Structures.StructureRecipe arg0, bool arg1, bool arg2, global::UnityEngine.Vector3 arg3) {  }
    public global::Il2CppSystem.Object _activePlaceOperation;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCancelPlacement() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnPlaceStructureNode() {  }
    public object _inventory;
    public global::StructureCraftingSystem _structureCraftingSystem;
}
