/*
 * Watches one native structure-crafting node from its owning Unity thread and reads both its
 * progress and its server-confirmed completion. Attach chains a handler onto the node's completion
 * delegate and subscribes to the server completion, completion identity and world change events.
 * Dispose undoes all of this and must run on the same thread. A server observation is kept only
 * when its network id, recipe id and crafting system match. Entity and structure references
 * captured for that same observation are then used to read live server state, and any mismatch
 * yields Unavailable rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bolt;
using Endnight.Types;
using Sons.Crafting.Structures;
using UnityEngine;

namespace Dortelio.Sons;

public sealed class ConstructionObservation : IDisposable
{
    private StructureCraftingNode _node;
    private StructureCraftingSystem _system;
    private readonly StructureRecipe _recipe;
    private readonly int _ownerThread;
    private Il2CppSystem.Action _completed;
    /// <summary>
    /// This is the observation the captured arrays below were recorded for. Reads use those arrays
    /// only when the observation being read is this same reference.
    /// </summary>
    private BlueprintCompletionObservation _identitySource;
    private Construction.RuntimeStructureDatabase _completionDatabase;
    private BoltEntity[] _completionEntities = Array.Empty<BoltEntity>();
    private Construction.Structure[] _completionStructures = Array.Empty<Construction.Structure>();

    /// <summary>
    /// Reads the recipe from the node straight away, so node must not be null. Every later call is
    /// checked against ownerThread, and a null networkId means no server completion is ever
    /// accepted.
    /// </summary>
    internal ConstructionObservation(StructureCraftingNode node, StructureCraftingSystem system, int ownerThread, ulong? networkId)
    {
        _node = node;
        _system = system;
        _recipe = node._recipe;
        _ownerThread = ownerThread;
        RecipeId = _recipe._id;
        BlueprintNetworkId = networkId;
    }
    public int RecipeId { get; }
    public ulong? BlueprintNetworkId { get; }
    public bool IsDisposed { get; private set; }
    public int CompletionEventCount { get; private set; }
    public DateTimeOffset? LastCompletionEventAt { get; private set; }
    public BlueprintCompletionObservation LastServerObservation { get; private set; }

    internal void Attach()
    {
        // Keeps the wrapped delegate in a field so that Dispose can remove exactly this instance
        // from the node's chain.
        _completed = (Il2CppSystem.Action)new Action(OnNativeCompletion);
        var previous = _node.OnStructureComplete;
        // Combines with any existing handler instead of replacing it, so other subscribers to the
        // node's completion keep firing.
        _node.OnStructureComplete = previous == null
            ? _completed
            : Il2CppSystem.Delegate.Combine(previous, _completed).Cast<Il2CppSystem.Action>();
        ServerConstruction.CompletionObserved += OnServerCompletion;
        Building.CompletionIdentities += CaptureCompletionIdentities;
        GameRuntime.WorldChanged += OnWorldChanged;
    }

    private void OnNativeCompletion()
    {
        if (IsDisposed || Environment.CurrentManagedThreadId != _ownerThread) return;
        // Stops counting at int.MaxValue instead of wrapping around to a negative number.
        if (CompletionEventCount < int.MaxValue) CompletionEventCount++;
        LastCompletionEventAt = DateTimeOffset.UtcNow;
    }

    private void OnServerCompletion(BlueprintCompletionObservation observation)
    {
        if (IsDisposed
            || Environment.CurrentManagedThreadId != _ownerThread
            || !BlueprintNetworkId.HasValue
            || observation.BlueprintNetworkId != BlueprintNetworkId
            || observation.RecipeId != RecipeId) return;
        try
        {
            // An observation is taken only while the crafting system seen at construction is still
            // the current singleton.
            if (SameSystem())
            {
                // A newer observation drops identities captured for an older one. If the identity
                // event has already fired for this same observation, that capture is kept.
                if (!ReferenceEquals(observation, _identitySource)) ClearCompletionIdentities();
                LastServerObservation = observation;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unity's bool check on _system fails once the native object is destroyed, and the reference
    /// comparison catches a singleton that has been replaced.
    /// </summary>
    private bool SameSystem() =>
        _system && SingletonBehaviour<StructureCraftingSystem>.TryGetInstance(out var current) && current == _system;

    private void OnWorldChanged(WorldEvent world)
    {
        if (IsDisposed || Environment.CurrentManagedThreadId != _ownerThread) return;
        // Leaving the world, a replaced crafting system or a destroyed node each end the
        // observation and unsubscribe every handler.
        try
        { if (!world.IsInWorld || !SameSystem() || !_node) Dispose(); }
        catch { }
    }

    public bool TryReadProgress(out ConstructionProgress progress)
    {
        progress = null;
        if (IsDisposed || Environment.CurrentManagedThreadId != _ownerThread) return false;
        try
        {
            // Fails once the node has left the system's active list or its recipe has changed, so
            // progress is read only from a node that is still being built.
            if (!SameSystem() || !_node || _node._recipe != _recipe
                || _system._activeStructureNodes == null
                || !_system._activeStructureNodes.Contains(_node)
                || _node._craftingIngredientLinks == null) return false;
            var ingredients = new List<ConstructionIngredientProgress>();
            foreach (var link in _node._craftingIngredientLinks)
            {
                // A single null link or ingredient makes the whole read fail rather than return a
                // partial list.
                if (link == null || link.Ingredient == null) return false;
                ingredients.Add(new ConstructionIngredientProgress(link.Ingredient.ItemId, link.TotalCount, link.AppliedCount));
            }
            // The node's IsStructureComplete result is stored as NativeIngredientsComplete.
            progress = new ConstructionProgress(RecipeId, _node._pendingDestroy, _node.IsStructureComplete(), ingredients.ToArray());
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (IsDisposed) return;
        // The read methods return false when called from another thread, but disposal throws, so a
        // wrong-thread Dispose is never silently treated as done.
        if (Environment.CurrentManagedThreadId != _ownerThread)
            throw new InvalidOperationException("Construction observations must be disposed on their Unity owner thread.");
        // Removes the handler only while the node still exists. Delegate.Remove can return null
        // when this was the last handler, and the null-conditional keeps that null.
        if (_node && _completed != null)
        {
            var current = _node.OnStructureComplete;
            _node.OnStructureComplete = current == null ? null : Il2CppSystem.Delegate.Remove(current, _completed)?.Cast<Il2CppSystem.Action>();
        }
        ServerConstruction.CompletionObserved -= OnServerCompletion;
        Building.CompletionIdentities -= CaptureCompletionIdentities;
        GameRuntime.WorldChanged -= OnWorldChanged;
        _completed = null;
        _node = null;
        _system = null;
        ClearCompletionIdentities();
        // IsDisposed is set last, so if anything above throws, the observation stays undisposed
        // and Dispose can be called again.
        IsDisposed = true;
    }

    private void CaptureCompletionIdentities(
        BlueprintCompletionObservation source,
        IReadOnlyList<BoltEntity> entities,
        IReadOnlyList<Construction.Structure> structures)
    {
        // Captures only on a running Bolt server, and only for the matching blueprint and recipe
        // in the same crafting system.
        if (IsDisposed
            || Environment.CurrentManagedThreadId != _ownerThread
            || !BlueprintNetworkId.HasValue
            || source.BlueprintNetworkId != BlueprintNetworkId
            || source.RecipeId != RecipeId
            || !SameSystem()
            || !BoltNetwork.isRunning
            || !BoltNetwork.isServer) return;
        // Clears first, so a capture rejected below leaves no identities from an earlier
        // observation behind.
        ClearCompletionIdentities();
        // The counts must equal the source's lists so that index i here matches index i in
        // CreatedEntities and RegisteredStructures.
        if (entities.Count != source.CreatedEntities.Count || structures.Count != source.RegisteredStructures.Count) return;
        // Copies at most 4096 items, the same cap TryReadAuthoritativeCompletion uses. For
        // example, 10 entities are all copied.
        var e = new BoltEntity[Math.Min(4096, entities.Count)];
        var s = new Construction.Structure[Math.Min(4096, structures.Count)];
        for (var i = 0; i < e.Length; i++) e[i] = entities[i];
        for (var i = 0; i < s.Length; i++) s[i] = structures[i];
        // Remembers the structure database current at capture time. ReadCompletionStructure
        // rejects reads once a different database has become the singleton.
        _completionDatabase = SingletonBehaviour<Construction.RuntimeStructureDatabase>._instance;
        _completionEntities = e;
        _completionStructures = s;
        _identitySource = source;
    }

    private void ClearCompletionIdentities()
    {
        _identitySource = null;
        _completionDatabase = null;
        _completionEntities = Array.Empty<BoltEntity>();
        _completionStructures = Array.Empty<Construction.Structure>();
    }

    /// <summary>
    /// Needs a stored server observation, a running Bolt server, the same crafting system and the
    /// recipe still registered under RecipeId. Otherwise it returns false and leaves readback null.
    /// </summary>
    public bool TryReadAuthoritativeCompletion(out CompletionReadback readback)
    {
        readback = null;
        if (IsDisposed || Environment.CurrentManagedThreadId != _ownerThread) return false;
        try
        {
            var source = LastServerObservation;
            if (source == null || !SameSystem() || !BoltNetwork.isRunning || !BoltNetwork.isServer
                || !_recipe || !_system._recipeDatabase.TryGetRecipeById(RecipeId, out var current)
                || current != _recipe) return false;
            var entities = new CompletionEntityReadback[Math.Min(4096, source.CreatedEntities.Count)];
            // Captured references are passed only when they were recorded for this same
            // observation. Otherwise entity lookup falls back to the network id, and structure
            // reads come back Unavailable.
            for (var i = 0; i < entities.Length; i++)
                entities[i] = ReadCompletionEntity(
                    source.CreatedEntities[i],
                    ReferenceEquals(source, _identitySource) && i < _completionEntities.Length ? _completionEntities[i] : null);
            var structures = new CompletionFreeFormReadback[Math.Min(4096, source.RegisteredStructures.Count)];
            for (var i = 0; i < structures.Length; i++)
                structures[i] = ReadCompletionStructure(
                    source.RegisteredStructures[i],
                    ReferenceEquals(source, _identitySource) && i < _completionStructures.Length ? _completionStructures[i] : null);
            readback = new CompletionReadback(source, entities, structures);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns Unavailable for any mismatch or missing piece, and Failed only when native access
    /// throws.
    /// </summary>
    private CompletionEntityReadback ReadCompletionEntity(
        BlueprintEntityResult source,
        BoltEntity retained)
    {
        try
        {
            if (source.ReadStatus != ConstructionResultReadStatus.Available
                || !source.PrefabId.HasValue
                || !SingletonBehaviour<ScrewStructureManager>._instance
                || SingletonBehaviour<ScrewStructureManager>._instance._database != _system._recipeDatabase)
                return new CompletionEntityReadback(
                    source,
                    ConstructionResultReadStatus.Unavailable);
            // Prefers the entity captured at completion. Otherwise it looks the entity up by a
            // positive network id, and a missing or zero id leaves null, which ends in
            // Unavailable.
            var entity = retained
                ?? (source.NetworkId is > 0 ? BoltNetwork.FindEntity(new NetworkId(source.NetworkId.Value)) : null);
            // The entity must still be attached and registered under its own id, must match the
            // observed id when there is one, and must have the observed prefab.
            if (!entity || !entity.isAttached || entity.networkId.PackedValue == 0
                || (source.NetworkId.HasValue
                    && entity.networkId.PackedValue != source.NetworkId.Value)
                || BoltNetwork.FindEntity(entity.networkId) != entity
                || entity.prefabId.Value != source.PrefabId.Value)
                return new CompletionEntityReadback(
                    source,
                    ConstructionResultReadStatus.Unavailable);
            var screw = entity.GetComponent<ScrewStructure>();
            var electric = entity.GetComponent<ElectricDeviceScrewStructure>();
            // Checks the plain screw component before the electric device one, so an entity with
            // both is read through the plain one.
            IScrewStructure structure = screw != null
                ? screw.TryCast<IScrewStructure>() : electric != null
                    ? electric.TryCast<IScrewStructure>() : null;
            if (structure == null || structure.Recipe != _recipe)
                return new CompletionEntityReadback(
                    source,
                    ConstructionResultReadStatus.Unavailable);
            var saveInterface = structure.TryCast<IScrewStructureSaveID>();
            if (saveInterface == null)
                return new CompletionEntityReadback(
                    source,
                    ConstructionResultReadStatus.Unavailable);
            var saveId = saveInterface.SaveId;
            var structures = SingletonBehaviour<ScrewStructureManager>._instance._structures;
            if (structures == null)
                return new CompletionEntityReadback(
                    source,
                    ConstructionResultReadStatus.Unavailable);
            // When the manager's list lacks the structure, the result is Available with registered
            // false, not Unavailable.
            var registered = structures.Contains(structure);
            return new CompletionEntityReadback(
                source,
                ConstructionResultReadStatus.Available,
                serverOwnsEntity: entity.isOwner,
                saveId: saveId,
                nativeStructureRegistered: registered,
                currentNetworkId: entity.networkId.PackedValue);
        }
        catch
        {
            return new CompletionEntityReadback(
                source,
                ConstructionResultReadStatus.Failed);
        }
    }

    /// <summary>
    /// Unlike entities, free-form structures are read only through the captured reference, so with
    /// nothing captured the result is Unavailable.
    /// </summary>
    private CompletionFreeFormReadback ReadCompletionStructure(
        BlueprintFreeFormResult source,
        Construction.Structure retained)
    {
        try
        {
            // Rejects an InstanceId above int.MaxValue before it is cast to int for the database
            // lookup, and also requires that lookup to return the captured structure.
            if (source.ReadStatus != ConstructionResultReadStatus.Available
                || !retained
                || !Building.NativeFreeFormStructureSupported(retained)
                || !_completionDatabase
                || SingletonBehaviour<Construction.RuntimeStructureDatabase>._instance != _completionDatabase
                || source.InstanceId == 0
                || source.InstanceId > int.MaxValue
                || retained.TypeID != source.TypeId
                || retained.InstanceID != source.InstanceId
                || !Construction.RuntimeStructureDatabase.TryGetStructure(
                    source.TypeId,
                    (int)source.InstanceId,
                    out var current)
                || current != retained)
                return new CompletionFreeFormReadback(
                    source,
                    ConstructionResultReadStatus.Unavailable);
            var root = retained.ElementRoot;
            // More than 4096 children makes the read Unavailable instead of truncating the list.
            if (!root || root.childCount > 4096)
                return new CompletionFreeFormReadback(
                    source,
                    ConstructionResultReadStatus.Unavailable);
            var profiles = new List<ushort>();
            for (var i = 0; i < root.childCount; i++)
            {
                var element = root.GetChild(i).GetComponent<Construction.StructureElement>();
                // Children without a StructureElement are skipped, but an element with no profile
                // makes the whole read Unavailable.
                if (!element)
                    continue;
                if (!element._profile)
                    return new CompletionFreeFormReadback(
                        source,
                        ConstructionResultReadStatus.Unavailable);
                profiles.Add(element._profile._id);
            }
            return new CompletionFreeFormReadback(
                source,
                ConstructionResultReadStatus.Available,
                profiles.ToArray());
        }
        catch
        {
            return new CompletionFreeFormReadback(
                source,
                ConstructionResultReadStatus.Failed);
        }
    }
}
