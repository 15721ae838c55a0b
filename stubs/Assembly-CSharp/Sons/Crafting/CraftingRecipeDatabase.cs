// Stand-in for Assembly-CSharp (Sons.Crafting.CraftingRecipeDatabase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting
{
    public partial class CraftingRecipeDatabase : global::Il2CppSystem.Object
    {
        public CraftingRecipeDatabase(nint pointer) : base(pointer) { }
        public CraftingRecipeDatabase() : base(global::System.IntPtr.Zero) { }
        public object _recipes;
    }
}
