/*
 * Loads custom screw-structure blueprints from glTF files and routes the SDK's blueprint driver
 * calls to the loader's own code. Init subscribes CustomBlueprintManager's scene hook and starts
 * the directory scan. Each accepted file is imported, wrapped in a ScrewStructureRegistration and
 * handed to CustomBlueprintManager.TryRegister. Most other members forward unchanged to
 * BlueprintRegistration.Instance or to static BlueprintRegistration helpers. InitRecipe is the
 * exception: it assembles a recipe itself by adding it to the database and registering its prefabs
 * with EntityManager.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RedLoader;
using RedLoader.Unity.IL2CPP;
using RedLoader.Utils;
using SonsSdk;
using SonsSdk.Building;
using SonsSdk.Networking;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.UI;
using UnityGLTF;
using Object = UnityEngine.Object;

namespace Dortelio.Loader;

internal sealed class BlueprintFallback : ISdkBlueprintFallbackDriver
{
    /// <summary>
    /// One shared instance; Create returns this same object each time.
    /// </summary>
    private static readonly BlueprintFallback Driver = new();

    internal static ISdkBlueprintFallbackDriver Create() => Driver;

    public void TryRegister(ScrewStructureRegistration reg) => BlueprintRegistration.Instance.Register(reg);

    public void OnGameActivated() => BlueprintRegistration.Instance.OnGameActivated();

    public Task Init()
    {
        // The subscription is made synchronously before the load starts, so the scene hook is in
        // place while the returned task is still importing.
        SdkEvents.OnSonsSceneInitialized.Subscribe(CustomBlueprintManager.OnSceneInit);
        return CustomBlueprintManager.LoadGltfObjectsFromDirectory();
    }

    public void OnSceneInit(ESonsScene scene)
    {
        // Only the Game scene activates the blueprints; every other scene is ignored.
        if (scene != ESonsScene.Game) return;
        CustomBlueprintManager.OnGameActivated();
    }

    public async Task LoadGltfObjectsFromDirectory(string? directory = null)
    {
        // A null, empty or whitespace argument falls back to the loader's configured blueprint
        // directory.
        if (string.IsNullOrWhiteSpace(directory))
            directory = LoaderEnvironment.BlueprintDirectory;

        // Directory.GetFiles lists only the top level, and each import is awaited before the next
        // begins, so files load one at a time in listing order.
        foreach (var file in Directory.GetFiles(directory))
        {
            // Only .gltf and .glb files count, compared without regard to case, so Chair.GLB is
            // accepted too.
            if (!(file.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase) ||
                  file.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)))
                continue;

            string fileName = Path.GetFileNameWithoutExtension(file);
            // Example: Chair.glb gives fileName Chair and the recipe name ChairRecipe. The id
            // comes from CustomBlueprintManager, and a file without one is skipped below.
            var recipeId = CustomBlueprintManager.GetRecipeIdFromName(fileName);

            // A name such as My Chair.glb is logged as an error here, and the loop moves on to the
            // next file.
            if (fileName.Contains(" "))
            {
                RLog.Error($"Name of blueprint cannot contain spaces ({file})");
                continue;
            }

            if (!recipeId.HasValue)
            {
                RLog.Error($"Couldn't setup recipe id from name");
                continue;
            }

            var loader = new GLTFSceneImporter(file, new ImportOptions());
            ScrewStructureRegistration registration = null!;

            try
            {
                // Materials are processed only when not running in server mode.
                loader.ProcessMaterials = !CustomBlueprintManager.ServerMode;
                await loader.LoadSceneAsync();

                // The imported root passes through HideAndDontSave before it becomes the
                // registration's prefab.
                registration = new ScrewStructureRegistration(
                    loader.CreatedObject.HideAndDontSave(), recipeId.Value, fileName + "Recipe");
                CustomBlueprintManager.TryRegister(registration);
            }
            catch
            {
                // The created object is discarded only when it was not stored: no registration
                // exists yet, or LoadedObjects has no entry for its id, or the entry is a
                // different registration. A prefab that was already stored is kept.
                if (registration == null ||
                    !CustomBlueprintManager.LoadedObjects.TryGetValue(registration.recipeId, out var stored) ||
                    stored != registration)
                    DiscardPrefabCandidate(loader.CreatedObject);
                // The error propagates after cleanup and ends the scan, so later files in the
                // directory are not loaded.
                throw;
            }
            finally
            {
                // Disposal runs on success and failure alike. A dispose error is reported rather
                // than thrown, so it cannot replace the import exception.
                try { loader.Dispose(); }
                catch (Exception ex) { ReportPrefabCleanupFailure(ex); }
            }

            RLog.Msg(System.Drawing.Color.PaleGreen, $"Loaded {file}");
        }
    }

    public void InitializePrefabs() => BlueprintRegistration.InitializePrefabs();

    public void DiscardPrefabCandidate(Object candidate)
        => BlueprintRegistration.DiscardPrefabCandidate(candidate);

    public void ReportPrefabCleanupFailure(Exception exception)
        => BlueprintRegistration.ReportPrefabCleanupFailure(exception);

    public void PrepareBuiltStructure(GameObject built, global::Sons.Crafting.Structures.StructureRecipe recipe)
        => BlueprintRegistration.Instance.PrepareBuiltStructure(built, recipe);

    public void ProcessFreeformStructure(Transform freeformStructure)
        => BlueprintRegistration.Instance.ProcessFreeformStructure(freeformStructure);

    public List<global::Sons.Crafting.Structures.StructureCraftingNodeIngredient> ProcessStructure(Transform structureRoot, int itemId)
        => BlueprintRegistration.Instance.ProcessStructure(structureRoot, itemId);

    public Il2CppArrayBase<global::Sons.Crafting.Structures.StructureCraftingNodeIngredient> GetIngredients(Transform structureRoot)
        => BlueprintRegistration.Instance.GetIngredients(structureRoot);

    public global::Sons.Crafting.Structures.StructureCraftingNode CreateCraftingNode(Transform transformToWrap, int? ingredientItemId = null)
        => BlueprintRegistration.Instance.CreateCraftingNode(transformToWrap, ingredientItemId);

    public void InitObjectInteraction(global::Sons.Crafting.Structures.StructureCraftingNode node)
        => BlueprintRegistration.Instance.InitObjectInteraction(node);

    public void SetupRecipeIngredients(global::Sons.Crafting.Structures.StructureRecipe recipe)
        => BlueprintRegistration.Instance.SetupRecipeIngredients(recipe);

    public bool AddRecipeToDatabase(global::Sons.Crafting.Structures.StructureRecipe recipe)
        => BlueprintRegistration.Instance.AddRecipeToDatabase(recipe);

    public global::Sons.Crafting.Structures.StructureRecipe CreateNewRecipe(
        int id, string name, global::Sons.Crafting.Structures.StructureCraftingNode? node = null, GameObject? built = null)
    => BlueprintRegistration.Instance.CreateNewRecipe(id, name, node, built);

    public void InitRecipeLocalization(global::Sons.Crafting.Structures.StructureRecipe recipe)
        => BlueprintRegistration.Instance.InitRecipeLocalization(recipe);

    public void InitRecipe(global::Sons.Crafting.Structures.StructureRecipe recipe)
    {
        // The recipe is added to the database and its built prefab registered with EntityManager
        // before the crafting node is handled.
        CustomBlueprintManager.AddRecipeToDatabase(recipe);
        EntityManager.RegisterPrefab(recipe._builtPrefab);

        // With an existing node prefab, that prefab is registered too and its
        // StructureCraftingNode gets interaction set up; otherwise a node is built below.
        if (recipe._structureNodePrefab)
        {
            EntityManager.RegisterPrefab(recipe._structureNodePrefab);
            CustomBlueprintManager.InitObjectInteraction(recipe._structureNodePrefab.GetComponent<global::Sons.Crafting.Structures.StructureCraftingNode>());
        }
        else
        {
            // Instantiate once so we can examine it and create a crafting node
            var builtInstance = recipe._builtPrefab.Instantiate(false);
            var node = CustomBlueprintManager.CreateCraftingNode(builtInstance.transform);
            // The node made from the instantiated copy becomes the recipe's node prefab, so a
            // later call for this recipe takes the first branch.
            recipe._structureNodePrefab = node.gameObject;
        }
    }

    public void CreateBookPage(global::Sons.Crafting.Structures.StructureRecipe topRecipe,
        global::Sons.Crafting.Structures.StructureRecipe bottomRecipe, Texture2D background)
        => BlueprintRegistration.Instance.CreateBookPage(topRecipe, bottomRecipe, background);

    public void SetupObjectAsCraftingNode(ScrewStructureRegistration reg)
        => BlueprintRegistration.Instance.SetupObjectAsCraftingNode(reg);
}
