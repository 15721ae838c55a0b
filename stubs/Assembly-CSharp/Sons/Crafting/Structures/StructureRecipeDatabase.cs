// Stand-in for Assembly-CSharp (the structure crafting system's recipe database): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting.Structures
{
    public partial class StructureRecipeDatabase : global::UnityEngine.ScriptableObject
    {
        public StructureRecipeDatabase(nint pointer) : base(pointer) { }
        public StructureRecipeDatabase() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.Structures.StructureRecipe> _recipes;

        public bool TryGetRecipeById(int id, out global::Sons.Crafting.Structures.StructureRecipe recipe)
        {
            recipe = null;
            if (_recipes == null) return false;
            foreach (var candidate in _recipes)
                if (candidate != null && candidate.Id == id) { recipe = candidate; return true; }
            return false;
        }
    }
}
