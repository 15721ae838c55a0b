using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RedLoader;
using SonsSdk;
using SonsSdk.Building;
using Sons.Crafting.Structures;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Dortelio.Loader;

/// <summary>
/// Turns registered blueprints into structure recipes with crafting nodes. A registration made
/// before the game is activated waits until OnGameActivated. The prefabs made here live under one
/// hidden, inactive root that survives scene loads.
/// </summary>
internal sealed class BlueprintRegistration : ISdkBlueprintRegistrationDriver
{
    internal static readonly BlueprintRegistration Instance = new();

    private static GameObject? _prefabRoot;
    private readonly Dictionary<int, StructureRecipe> _recipes = new();
    private bool _gameActivated;

    private BlueprintRegistration() { }

    /// <summary>Creates the hidden prefab root once; a destroyed root is made again.</summary>
    internal static void InitializePrefabs()
    {
        if (_prefabRoot)
            return;
        _prefabRoot = new GameObject("SdkBlueprintPrefabs");
        _prefabRoot.SetActive(false);
        _prefabRoot.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(_prefabRoot);
    }

    /// <summary>Destroys an object made for a blueprint that did not register; a failure is reported, not thrown.</summary>
    internal static void DiscardPrefabCandidate(Object candidate)
    {
        if (!candidate)
            return;
        try { Object.Destroy(candidate); }
        catch (Exception exception) { ReportPrefabCleanupFailure(exception); }
    }

    internal static void ReportPrefabCleanupFailure(Exception exception)
    {
        // Reporting runs while another error may be in flight, so it must never throw.
        try { RLog.Warning("Failed to clean up a blueprint prefab: " + exception); }
        catch { }
    }

    public void Register(ScrewStructureRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // One blueprint per recipe id; a second one is refused rather than replacing the first.
        if (!CustomBlueprintManager.LoadedObjects.TryAdd(registration.recipeId, registration))
            throw new InvalidOperationException("A blueprint with recipe id " + registration.recipeId + " is already registered.");
        if (_gameActivated)
            SetupObjectAsCraftingNode(registration);
    }

    public void OnGameActivated()
    {
        _gameActivated = true;
        InitializePrefabs();
        foreach (var registration in CustomBlueprintManager.LoadedObjects.Values.ToArray())
        {
            if (!CustomBlueprintManager.ProcessedObjects.ContainsKey(registration.recipeId))
                SetupObjectAsCraftingNode(registration);
        }
    }

    public void SetupObjectAsCraftingNode(ScrewStructureRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        InitializePrefabs();
        var recipe = CreateNewRecipe(registration.recipeId, registration.recipeName, null, registration.prefab);
        PrepareBuiltStructure(registration.prefab, recipe);
        var node = CreateCraftingNode(registration.prefab.transform);
        node._recipe = recipe;
        recipe._structureNodePrefab = node.gameObject;
        SetupRecipeIngredients(recipe);
        InitRecipeLocalization(recipe);
        AddRecipeToDatabase(recipe);
        CustomBlueprintManager.ProcessedObjects[registration.recipeId] = recipe;
        CustomBlueprintManager.OnCraftingNodeCreated.Invoke(node);
    }

    public void PrepareBuiltStructure(GameObject built, StructureRecipe recipe)
    {
        // The built prefab stays a template: inactive under the hidden root.
        built.SetActive(false);
        built.transform.SetParent(_prefabRoot!.transform, false);
        recipe._builtPrefab = built;
    }

    public void ProcessFreeformStructure(Transform freeformStructure)
    {
        // A freeform structure is placed piece by piece, so each renderer becomes an ingredient
        // of the item the structure already names.
        foreach (var ingredient in GetIngredients(freeformStructure))
            ingredient.gameObject.SetActive(true);
    }

    public List<StructureCraftingNodeIngredient> ProcessStructure(Transform structureRoot, int itemId)
    {
        // Every renderer without an ingredient becomes one ingredient of the given item.
        var ingredients = new List<StructureCraftingNodeIngredient>();
        foreach (var renderer in structureRoot.GetComponentsInChildren<Renderer>(true))
        {
            var ingredient = renderer.GetComponent<StructureCraftingNodeIngredient>()
                ?? renderer.gameObject.AddComponent<StructureCraftingNodeIngredient>();
            ingredient.ItemId = itemId;
            ingredients.Add(ingredient);
        }
        return ingredients;
    }

    public Il2CppArrayBase<StructureCraftingNodeIngredient> GetIngredients(Transform structureRoot) =>
        structureRoot.GetComponentsInChildren<StructureCraftingNodeIngredient>(true);

    public StructureCraftingNode CreateCraftingNode(Transform transformToWrap, int? ingredientItemId = null)
    {
        InitializePrefabs();
        // The node is a copy of the structure, so the ghost shows the finished shape.
        var copy = Object.Instantiate(transformToWrap.gameObject, _prefabRoot!.transform);
        copy.name = transformToWrap.name + "Node";
        if (ingredientItemId.HasValue)
            ProcessStructure(copy.transform, ingredientItemId.Value);
        var node = copy.AddComponent<StructureCraftingNode>();
        InitObjectInteraction(node);
        return node;
    }

    public void InitObjectInteraction(StructureCraftingNode node) => node._isActive = true;

    public void SetupRecipeIngredients(StructureRecipe recipe)
    {
        // The recipe needs, per item, as many as its node prefab has ingredients of that item.
        if (!recipe._structureNodePrefab)
            return;
        var ingredients = new Il2CppSystem.Collections.Generic.List<StructureCraftingRecipeIngredient>();
        foreach (var group in GetIngredients(recipe._structureNodePrefab.transform).GroupBy(ingredient => ingredient.ItemId))
            ingredients.Add(new StructureCraftingRecipeIngredient { ItemId = group.Key, Count = group.Count() });
        recipe._ingredients = ingredients;
    }

    public bool AddRecipeToDatabase(StructureRecipe recipe) => _recipes.TryAdd(recipe._id, recipe);

    public StructureRecipe CreateNewRecipe(int id, string name, StructureCraftingNode? node = null, GameObject? built = null)
    {
        InitializePrefabs();
        var holder = new GameObject(name);
        holder.transform.SetParent(_prefabRoot!.transform, false);
        var recipe = holder.AddComponent<StructureRecipe>();
        recipe._id = id;
        recipe.Id = id;
        recipe._displayName = name;
        recipe._boltPrefabId = id;
        if (built)
            recipe._builtPrefab = built!;
        if (node)
            recipe._structureNodePrefab = node!.gameObject;
        return recipe;
    }

    public void InitRecipeLocalization(StructureRecipe recipe)
    {
        // Without a localization entry the recipe shows its own name.
        if (string.IsNullOrEmpty(recipe._displayName))
            recipe._displayName = recipe.name;
    }

    public void CreateBookPage(StructureRecipe topRecipe, StructureRecipe bottomRecipe, Texture2D background)
    {
        // A book page pairs two custom recipes over one background.
        _bookPages.Add((topRecipe, bottomRecipe, background));
    }

    private readonly List<(StructureRecipe Top, StructureRecipe Bottom, Texture2D Background)> _bookPages = new();
}
