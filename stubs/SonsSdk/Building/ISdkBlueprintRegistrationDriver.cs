// Stand-in for SonsSdk (SonsSdk.Building.ISdkBlueprintRegistrationDriver): the members the SDK and the blueprint fallback call.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Crafting.Structures;
using UnityEngine;

namespace SonsSdk.Building;

public partial interface ISdkBlueprintRegistrationDriver
{
    void Register(ScrewStructureRegistration registration);

    void OnGameActivated();

    void PrepareBuiltStructure(GameObject built, StructureRecipe recipe);

    void ProcessFreeformStructure(Transform freeformStructure);

    List<StructureCraftingNodeIngredient> ProcessStructure(Transform structureRoot, int itemId);

    Il2CppArrayBase<StructureCraftingNodeIngredient> GetIngredients(Transform structureRoot);

    StructureCraftingNode CreateCraftingNode(Transform transformToWrap, int? ingredientItemId = null);

    void InitObjectInteraction(StructureCraftingNode node);

    void SetupRecipeIngredients(StructureRecipe recipe);

    bool AddRecipeToDatabase(StructureRecipe recipe);

    StructureRecipe CreateNewRecipe(int id, string name, StructureCraftingNode? node = null, GameObject? built = null);

    void InitRecipeLocalization(StructureRecipe recipe);

    void CreateBookPage(StructureRecipe topRecipe, StructureRecipe bottomRecipe, Texture2D background);

    void SetupObjectAsCraftingNode(ScrewStructureRegistration registration);
}
