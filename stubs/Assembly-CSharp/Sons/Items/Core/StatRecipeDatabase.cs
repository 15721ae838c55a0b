// Stand-in for Assembly-CSharp (the stat recipe database the vitals and item database hold): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class StatRecipeDatabase : global::UnityEngine.ScriptableObject
    {
        public StatRecipeDatabase(nint pointer) : base(pointer) { }
        public StatRecipeDatabase() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Items.Core.StatRecipe> _statRecipes;

        public global::Sons.Items.Core.StatRecipe FindRecipeById(int id)
        {
            if (_statRecipes == null) return null;
            foreach (var recipe in _statRecipes)
                if (recipe != null && recipe.Id == id) return recipe;
            return null;
        }
    }
}
