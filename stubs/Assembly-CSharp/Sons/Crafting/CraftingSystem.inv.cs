// Stand-in for Assembly-CSharp (Sons.Crafting.CraftingSystem): the crafting members the inventory enforcement reads.
#nullable disable
namespace Sons.Crafting
{
    public partial class CraftingSystem
    {
        public float _timeUntilNextAllowedCraft;
        public global::UnityEngine.Events.UnityEvent<int> OnReuseIngredientEvent;
        public void RemoveIngredient(int itemId, int count) { }
        public bool HasSatisfiedRecipeWithCurrentIngredients(out global::Sons.Crafting.CraftingRecipe recipe) { recipe = null; return false; }
    }
}
