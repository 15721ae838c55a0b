// Stand-in for Assembly-CSharp (PlayerStructurePlaceAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerStructurePlaceAction : global::UnityEngine.MonoBehaviour
{
    public PlayerStructurePlaceAction(nint pointer) : base(pointer) { }
    public PlayerStructurePlaceAction() : base(global::System.IntPtr.Zero) { }
    public bool InPlacementMode { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void EnterPlacementMode(global::Sons.Crafting.Structures.StructureRecipe arg0, bool arg1, bool arg2, global::UnityEngine.Vector3 arg3) {  }
    public global::PlayerStructurePlaceAction.IPlaceOperation _activePlaceOperation;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCancelPlacement() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnPlaceStructureNode() {  }
    public global::TheForest.Items.Inventory.PlayerInventory _inventory;
    public global::StructureCraftingSystem _structureCraftingSystem;
    public partial class IPlaceOperation : global::Il2CppSystem.Object
    {
        public IPlaceOperation(nint pointer) : base(pointer) { }
        public IPlaceOperation() : base(global::System.IntPtr.Zero) { }
    }
    public partial class MultiplePlaceOperation : global::PlayerStructurePlaceAction.IPlaceOperation
    {
        public MultiplePlaceOperation(nint pointer) : base(pointer) { }
        public MultiplePlaceOperation() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool CanLockPoint() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LockPoint(global::UnityEngine.InputSystem.InputAction.CallbackContext arg0) {  }
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Vector3> _points;
    }
    public partial class SinglePlaceOperation : global::PlayerStructurePlaceAction.IPlaceOperation
    {
        public SinglePlaceOperation(nint pointer) : base(pointer) { }
        public SinglePlaceOperation() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void CheckIfPlacementSpaceIsValid(global::Sons.Crafting.Structures.StructureCraftingNode arg0, float arg1) {  }
        public global::Sons.Crafting.Structures.StructureRecipe _dynamicOverrideRecipe;
        public global::Sons.Crafting.Structures.StructureRecipe _screwOverrideRecipe;
        public global::Sons.Crafting.Structures.StructureRecipe _freeformOverrideRecipe;
        public global::Sons.Crafting.Structures.StructureRecipe _recipe;
        public float _placementBoundsThreshold;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetOverlapsLayerMask() {  return default!; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.Collider> _overlapCastResults;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool Method_Private_Boolean_Collider_Boolean_IReadOnlyList_1_Int32_0(object arg0, bool arg1, global::Il2CppSystem.Collections.Generic.IReadOnlyList<int> arg2) {  return default!; }
    }
}
