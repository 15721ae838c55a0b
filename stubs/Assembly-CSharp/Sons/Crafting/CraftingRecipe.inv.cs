// Stand-in for Assembly-CSharp (Sons.Crafting.CraftingRecipe): the recipe members the inventory enforcement reads.
#nullable disable
namespace Sons.Crafting
{
    public partial class CraftingRecipe
    {
        public bool HasCraftAnimation { get; set; }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingRecipe.ResultingItem> GenerateResultingItems() => new();
    }
}
