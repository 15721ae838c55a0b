/*
 * Records one placement operation against a native structure-crafting system. The receipt holds
 * the system, the recipe, the owner thread and flags set by internal code, and it collects
 * placement nodes as they are added. Each node keeps a reference back to its receipt. TryGetNode
 * uses it to check, on the owner thread, that the native node is still live and active before
 * returning it.
 */
using System;
using System.Collections.Generic;
using Endnight.Types;
using Sons.Crafting.Structures;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Reference to one native placement operation and its nodes.
/// </summary>
public sealed class PlacementReceipt
{
    private readonly List<PlacementNode> _nodes = new();

    internal PlacementReceipt(StructureCraftingSystem system, StructureRecipe recipe, int thread)
    {
        this.System = system;
        Recipe = recipe;
        OwnerThread = thread;
        RecipeId = recipe._id;
        // Nodes is a live read-only view over _nodes, so nodes added later through Add appear in
        // it.
        Nodes = _nodes.AsReadOnly();
        StartedAt = DateTimeOffset.UtcNow;
    }

    internal StructureCraftingSystem System { get; }
    internal StructureRecipe Recipe { get; }
    internal int OwnerThread { get; }
    internal void Add(PlacementNode node) => _nodes.Add(node);

    public int RecipeId { get; }
    public DateTimeOffset StartedAt { get; }
    public bool SubmitReturned { get; internal set; }
    public int NativePlacementCallCount { get; internal set; }
    public bool HasReadFailures { get; internal set; }
    public bool WasTruncated { get; internal set; }
    public IReadOnlyList<PlacementNode> Nodes { get; }
}

public sealed class PlacementNode
{
    private readonly PlacementReceipt _receipt;

    internal PlacementNode(
        PlacementReceipt receipt,
        StructureCraftingNode node,
        PlacementNodeEvidence evidence)
    {
        _receipt = receipt;
        Node = node;
        Evidence = evidence;
    }

    internal StructureCraftingNode Node { get; }
    public PlacementNodeEvidence Evidence { get; internal set; }
    public ConstructionCallOutcome PlacementCallOutcome { get; internal set; }

    public bool TryGetNode(out StructureCraftingNode node)
    {
        node = null;
        if (Environment.CurrentManagedThreadId != _receipt.OwnerThread) return false;
        try
        {
            // The node must belong to the current crafting system, still hold the receipt's
            // recipe, not be pending destruction and still be in the active list.
            if (!_receipt.System || !SingletonBehaviour<StructureCraftingSystem>.TryGetInstance(out var system)
                || system != _receipt.System || !Node || Node._pendingDestroy
                || Node._recipe != _receipt.Recipe || Node._structureCraftingSystem != system
                || system._activeStructureNodes == null || !system._activeStructureNodes.Contains(Node))
                return false;
            // While networking runs, the node's Bolt entity must also be attached and findable
            // under its own id. Without a network this check is skipped.
            if (BoltNetwork.isRunning)
            {
                var entity = Node.entity;
                if (!entity || !entity.isAttached || entity.networkId.PackedValue == 0
                    || BoltNetwork.FindEntity(entity.networkId) != entity)
                    return false;
            }
            node = Node;
            return true;
        }
        catch
        {
            // Any exception from native access is treated as the node not being available.
            return false;
        }
    }
}
