// Stand-in for SonsSdk (SonsSdk.Building.CustomBlueprintManager): only the members Dortelio calls.
using Sons.Crafting.Structures;
using UnityEngine;

namespace SonsSdk.Building;

/// <summary>
/// Mods' custom blueprints by recipe id. Loading and registration go through the blueprint
/// fallback driver of the host.
/// </summary>
public static partial class CustomBlueprintManager
{
    /// <summary>Recipe ids of custom blueprints start here, above the game's own.</summary>
    public const int RecipeIdBase = 1000;

    public static readonly Dictionary<int, ScrewStructureRegistration> LoadedObjects = new();

    /// <summary>The recipes made for the loaded blueprints, by recipe id.</summary>
    public static readonly Dictionary<int, StructureRecipe> ProcessedObjects = new();

    /// <summary>When a blueprint's crafting node was made.</summary>
    public static readonly RedLoader.MelonEvent<StructureCraftingNode> OnCraftingNodeCreated = new();

    /// <summary>On a dedicated server, materials are not processed.</summary>
    public static bool ServerMode => RedLoader.Utils.LoaderEnvironment.IsDedicatedServer;

    private static ISdkBlueprintFallbackDriver Driver => RedLoader.FallbackDrivers.Create<ISdkBlueprintFallbackDriver>("BlueprintFallback");

    public static Task Init() => Driver.Init();

    public static void OnSceneInit(ESonsScene scene) => Driver.OnSceneInit(scene);

    public static Task LoadGltfObjectsFromDirectory(string? directory = null) => Driver.LoadGltfObjectsFromDirectory(directory);

    public static void OnGameActivated() => Driver.OnGameActivated();

    public static void TryRegister(ScrewStructureRegistration registration) => Driver.TryRegister(registration);

    public static void SetupObjectAsCraftingNode(ScrewStructureRegistration registration) => Driver.SetupObjectAsCraftingNode(registration);

    public static bool AddRecipeToDatabase(StructureRecipe recipe) => Driver.AddRecipeToDatabase(recipe);

    public static void InitRecipeLocalization(StructureRecipe recipe) => Driver.InitRecipeLocalization(recipe);

    public static void InitObjectInteraction(StructureCraftingNode node) => Driver.InitObjectInteraction(node);

    public static StructureCraftingNode CreateCraftingNode(Transform transformToWrap, int? ingredientItemId = null) =>
        Driver.CreateCraftingNode(transformToWrap, ingredientItemId);

    /// <summary>
    /// The recipe id for a blueprint name: RecipeIdBase plus a stable hash of the name below
    /// 100000; null for an empty name.
    /// </summary>
    public static int? GetRecipeIdFromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        uint hash = 2166136261;
        foreach (char character in name)
        {
            hash ^= character;
            hash *= 16777619;
        }
        return RecipeIdBase + (int)(hash % 100000);
    }
}
