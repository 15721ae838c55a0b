// Stand-in for SonsSdk (SonsSdk.Building.CustomBlueprintManager): the recipe localization the blueprint book pages call.
using Sons.Crafting.Structures;

namespace SonsSdk.Building;

public static partial class CustomBlueprintManager
{
    public static void InitRecipeLocalization(StructureRecipe recipe) => Driver.InitRecipeLocalization(recipe);
}
