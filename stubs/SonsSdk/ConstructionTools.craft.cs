// Stand-in for SonsSdk (SonsSdk.ConstructionTools): a structure recipe by id, read from the game's structure crafting system.
using Sons.Crafting.Structures;

namespace SonsSdk;

public static partial class ConstructionTools
{
    /// <summary>The structure recipe with this id, or null when the crafting system or the recipe is missing.</summary>
    public static StructureRecipe? GetRecipe(int recipeId)
    {
        if (!Endnight.Types.SingletonBehaviour<StructureCraftingSystem>.TryGetInstance(out var system) || !system ||
            system._recipeDatabase == null) return null;
        return system._recipeDatabase.TryGetRecipeById(recipeId, out var recipe) ? recipe : null;
    }
}
