// Stand-in for Assembly-CSharp (Sons.Crafting.Structures.StructureCraftingNode): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting.Structures
{
    public partial class StructureCraftingNode : global::UnityEngine.MonoBehaviour
    {
        public StructureCraftingNode(nint pointer) : base(pointer) { }
        public StructureCraftingNode() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Crafting.Structures.StructureRecipe _recipe;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.Structures.StructureCraftingNode.CraftingIngredientLink> _craftingIngredientLinks;
        public bool _pendingDestroy;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsStructureComplete() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.BoxCollider> GetColliders() {  return _colliders; }
        public bool _isActive;
        public bool _hasRuntimeIngredients;
        public global::BoltEntity entity;
        public global::StructureCraftingSystem _structureCraftingSystem;
        public global::Sons.Crafting.Structures.StructureRecipe Recipe { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ShowGhost() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ShowGhost(bool arg0) {  }
        public global::Il2CppSystem.Action OnStructureComplete { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StructureCompleted() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StructureCompleted(bool arg0) {  }
        public partial class CraftingIngredientLink : global::Il2CppSystem.Object
        {
            public CraftingIngredientLink(nint pointer) : base(pointer) { }
            public CraftingIngredientLink() : base(global::System.IntPtr.Zero) { }
            public global::StructureCraftingRecipeIngredient Ingredient { get; set; }
            public int AppliedCount { get; set; }
            public int TotalCount { get; set; }
            public int RemainingCount { get; set; }
            public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.Structures.StructureCraftingNodeIngredient> Ingredients { get; set; }
        }
    }
}
