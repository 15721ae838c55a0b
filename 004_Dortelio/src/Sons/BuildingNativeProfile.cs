/*
 * Holds values that describe native building inputs and outcomes. A profile pairs a structure
 * recipe and its placement mode with a node prefab, a built prefab and an optional free-form
 * graph. A placement-point receipt records whether a native call ran and how counts and state
 * compared before and after it. A free-form graph holds a deployment ghost and a bounded list of
 * structures. Every value is set in a constructor and exposed through get-only properties, so
 * nothing reassigns it after construction.
 */
using Construction;
using Sons.Crafting.Structures;
using System;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// One immutable value holding a recipe, its place mode and its prefab pair.
/// </summary>
public sealed class BuildingNativeProfile
{
    /// <summary>
    /// Passes a null free-form graph to the full constructor, so profiles built this way have a
    /// null FreeFormGraph.
    /// </summary>
    public BuildingNativeProfile(StructureRecipe recipe, StructureRecipe.PlaceModeType mode, GameObject nodePrefab, GameObject builtPrefab)
        : this(recipe, mode, nodePrefab, builtPrefab, null)
    {
    }

    public BuildingNativeProfile(
        StructureRecipe recipe,
        StructureRecipe.PlaceModeType mode,
        GameObject nodePrefab,
        GameObject builtPrefab,
        BuildingFreeFormGraph freeFormGraph)
    {
        Recipe = recipe;
        Mode = mode;
        NodePrefab = nodePrefab;
        BuiltPrefab = builtPrefab;
        FreeFormGraph = freeFormGraph;
    }

    public StructureRecipe Recipe { get; }
    public StructureRecipe.PlaceModeType Mode { get; }
    public GameObject NodePrefab { get; }
    public GameObject BuiltPrefab { get; }
    public BuildingFreeFormGraph FreeFormGraph { get; }
}

/// <summary>
/// The nullable counts and flags let a receipt tell a value that was never measured (null) apart
/// from false or zero. Because the constructor is internal, only this assembly creates receipts.
/// </summary>
public sealed class PlacementPointReceipt
{
    internal PlacementPointReceipt(
        int recipeId,
        bool attempted,
        bool returned,
        int? before,
        int? after,
        bool? operationUnchanged,
        bool? recipeUnchanged,
        bool? systemUnchanged,
        bool? worldUnchanged)
    {
        RecipeId = recipeId;
        NativeCallAttempted = attempted;
        NativeCallReturned = returned;
        BeforeNativePointCount = before;
        AfterNativePointCount = after;
        OperationUnchanged = operationUnchanged;
        RecipeUnchanged = recipeUnchanged;
        SystemUnchanged = systemUnchanged;
        WorldUnchanged = worldUnchanged;
    }

    public int RecipeId { get; }
    public bool NativeCallAttempted { get; }
    public bool NativeCallReturned { get; }
    public int? BeforeNativePointCount { get; }
    public int? AfterNativePointCount { get; }
    public bool? OperationUnchanged { get; }
    public bool? RecipeUnchanged { get; }
    public bool? SystemUnchanged { get; }
    public bool? WorldUnchanged { get; }
    /// <summary>
    /// Null whenever either native point count is missing.
    /// </summary>
    public bool? PointCountChanged
    {
        get
        {
            // For example, a before count of 3 and an after count of 5 gives true, and 3 and 3
            // gives false.
            if (!BeforeNativePointCount.HasValue || !AfterNativePointCount.HasValue) return null;
            return BeforeNativePointCount.Value != AfterNativePointCount.Value;
        }
    }
}

public sealed class BuildingFreeFormGraph
{
    /// <summary>
    /// Accepts between 1 and 4096 structures. A null array throws ArgumentNullException, and an
    /// empty or larger one throws ArgumentOutOfRangeException. Deployment is not checked and may be
    /// null.
    /// </summary>
    public BuildingFreeFormGraph(Construction.FreeFormGhostPrefab deployment, params Construction.Structure[] structures)
    {
        if (structures == null) throw new ArgumentNullException(nameof(structures));
        if (structures.Length == 0 || structures.Length > 4096)
            throw new ArgumentOutOfRangeException(nameof(structures));
        Deployment = deployment;
        // Clones the array before wrapping it, so later writes to the caller's array do not show
        // through Structures, though the structure objects themselves are shared.
        Structures = Array.AsReadOnly(structures.Clone() as Construction.Structure[]);
    }

    public Construction.FreeFormGhostPrefab Deployment { get; }
    public System.Collections.Generic.IReadOnlyList<Construction.Structure> Structures { get; }
}
