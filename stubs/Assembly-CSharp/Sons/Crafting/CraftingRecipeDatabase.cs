// Stand-in for Assembly-CSharp (Sons.Crafting.CraftingRecipeDatabase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting
{
    public partial class CraftingRecipeDatabase : global::UnityEngine.MonoBehaviour
    {
        public CraftingRecipeDatabase(nint pointer) : base(pointer) { }
        public CraftingRecipeDatabase() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingRecipe> _recipes;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetRecipeById(int arg0, out global::Sons.Crafting.Structures.StructureRecipe arg1) { arg1 = default!; return default!; }
    }
}
