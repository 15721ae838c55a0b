// Stand-in for SonsSdk (SonsSdk.Building.ISdkBlueprintFallbackDriver): the members its Dortelio implementers provide.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Crafting.Structures;
using UnityEngine;

namespace SonsSdk.Building;

public partial interface ISdkBlueprintFallbackDriver
{
    void TryRegister(ScrewStructureRegistration reg);

    void OnGameActivated();

    Task Init();

    void OnSceneInit(ESonsScene scene);

    Task LoadGltfObjectsFromDirectory(string? directory = null);

    void InitializePrefabs();

    void DiscardPrefabCandidate(UnityEngine.Object candidate);

    void ReportPrefabCleanupFailure(Exception exception);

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

    void InitRecipe(StructureRecipe recipe);

    void CreateBookPage(StructureRecipe topRecipe, StructureRecipe bottomRecipe, Texture2D background);

    void SetupObjectAsCraftingNode(ScrewStructureRegistration reg);
}
