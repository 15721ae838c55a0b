using System;
using System.Threading;
using Sons.Multiplayer;
using Steamworks;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// The latest locally observed outcomes of the construction request hooks.
/// </summary>
public sealed class ServerConstructionState
{
    /// <summary>
    /// Every status shares one enum type and every detail is a string, so swapping two
    /// status/detail pairs at a call site still compiles. Keep the arguments in the same order as
    /// the property pairs.
    /// </summary>
    internal ServerConstructionState(
        ConstructionHookStatus blueprintPlacementStatus,
        string blueprintPlacementDetail,
        ConstructionHookStatus structureRelocationStatus,
        string structureRelocationDetail,
        ConstructionHookStatus ingredientAdditionStatus,
        string ingredientAdditionDetail,
        ConstructionHookStatus completionRequestStatus,
        string completionRequestDetail,
        ConstructionHookStatus completionObservationStatus,
        string completionObservationDetail)
    {
        BlueprintPlacementStatus = blueprintPlacementStatus;
        BlueprintPlacementDetail = blueprintPlacementDetail;
        StructureRelocationStatus = structureRelocationStatus;
        StructureRelocationDetail = structureRelocationDetail;
        IngredientAdditionStatus = ingredientAdditionStatus;
        IngredientAdditionDetail = ingredientAdditionDetail;
        CompletionRequestStatus = completionRequestStatus;
        CompletionRequestDetail = completionRequestDetail;
        CompletionObservationStatus = completionObservationStatus;
        CompletionObservationDetail = completionObservationDetail;
    }

    /// <summary>Gets the latest local preflight/local-method outcome.</summary>
    public ConstructionHookStatus BlueprintPlacementStatus { get; }

    /// <summary>Gets the latest preflight or local-method diagnostic.</summary>
    public string BlueprintPlacementDetail { get; }
    /// <summary>Gets the latest local structure-relocation preflight or method outcome.</summary>
    public ConstructionHookStatus StructureRelocationStatus { get; }

    /// <summary>Gets the latest structure-relocation preflight or local-method diagnostic.</summary>
    public string StructureRelocationDetail { get; }
    /// <summary>Gets the latest local ingredient-addition preflight or method outcome.</summary>
    public ConstructionHookStatus IngredientAdditionStatus { get; }

    /// <summary>Gets the latest ingredient-addition preflight or local-method diagnostic.</summary>
    public string IngredientAdditionDetail { get; }
    /// <summary>Gets the latest local completion preflight or method outcome.</summary>
    public ConstructionHookStatus CompletionRequestStatus { get; }

    /// <summary>Gets the latest completion preflight or local-method diagnostic.</summary>
    public string CompletionRequestDetail { get; }
    /// <summary>Gets the latest pair-observation outcome.</summary>
    public ConstructionHookStatus CompletionObservationStatus { get; }

    /// <summary>Gets the latest pair-observation setup or capture diagnostic.</summary>
    public string CompletionObservationDetail { get; }
}

/// <summary>
/// The shared server-dispatch verdict seam for subscribed construction requests.
/// </summary>
public abstract class ConstructionRequest
{
    private readonly int _dispatchThreadId;
    private bool _acceptingDecisions;
    private bool _rejected;

    internal ConstructionRequest(
        Bolt.Event source)
    {
        // The constructing thread becomes the only thread whose Reject calls count. If a handler
        // passes the request to another thread and rejects it there, Reject returns false.
        _dispatchThreadId = Environment.CurrentManagedThreadId;
        // Decisions stay open from construction until Close runs, and nothing reopens them.
        _acceptingDecisions = true;
        var connection = source.RaisedBy;
        CSteamID steamId = default;
        // This is null when Bolt reports no raising connection, and the session lookup below is
        // still called with that null.
        SourceConnectionId = connection?.ConnectionId;
        // A registry answer of Steam ID 0 is treated like an unregistered client, so
        // RegisteredSteamId stays null rather than becoming 0.
        if (connection is not null
            && GameServerManager.GetRegisteredClient(connection, ref steamId)
            && steamId.m_SteamID != 0)
        {
            RegisteredSteamId = steamId.m_SteamID;
        }

        SourceSession = ServerSessions.ResolveSource(connection);
        // All three receipt markers are taken as this object is built inside dispatch, so they
        // describe that moment and not any earlier one.
        ReceivedAt = DateTimeOffset.UtcNow;
        ReceivedUnityFrame = Time.frameCount;
        ReceivedBoltFrame = BoltNetwork.frame;
    }

    /// <summary>Gets the originating connection identity, when known.</summary>
    public uint? SourceConnectionId { get; }

    /// <summary>Gets the registered Steam identity for the source connection, when known.</summary>
    public ulong? RegisteredSteamId { get; }

    /// <summary>Gets the resolved local session snapshot, when known.</summary>
    public ServerSession SourceSession { get; }

    /// <summary>Gets the receipt instant of the request.</summary>
    public DateTimeOffset ReceivedAt { get; }

    /// <summary>Gets the Unity frame captured while dispatch was running.</summary>
    public int ReceivedUnityFrame { get; }

    /// <summary>Gets the Bolt frame captured while dispatch was running.</summary>
    public int ReceivedBoltFrame { get; }

    /// <summary>Gets whether any handler has rejected the request.</summary>
    public bool IsRejected => Volatile.Read(ref _rejected);

    /// <summary>
    /// The thread test runs first, so only the dispatch thread ever reads the plain
    /// _acceptingDecisions field.
    /// </summary>
    internal bool IsDispatchOpen
    => Environment.CurrentManagedThreadId == _dispatchThreadId && _acceptingDecisions;

    /// <summary>Rejects the original Bolt event only while its dispatch is open.</summary>
    public bool Reject()
    {
        // Late or cross-thread rejections return false instead of throwing, so they are silently
        // ignored unless the caller checks the result.
        if (!IsDispatchOpen)
        {
            return false;
        }

        // This pairs with the Volatile read in IsRejected, so other threads polling the flag see
        // the write. A rejection is sticky because nothing ever clears the flag.
        Volatile.Write(ref _rejected, true);
        return true;
    }

    /// <summary>
    /// This is virtual so derived requests can close extra state. An override still has to stop
    /// accepting decisions, or Reject would keep working after dispatch.
    /// </summary>
    internal virtual void Close()
    => _acceptingDecisions = false;
}

/// <summary>
/// The server-handler verdict for one blueprint-placement request before Bolt replication.
/// </summary>
public sealed class BlueprintPlacementRequest : ConstructionRequest
{
    internal BlueprintPlacementRequest(
        StructureCraftingNodeCreate source)
        : base(source)
    {
        RequestedPrefabId = source.PrefabId.Value;
        var position = source.Position;
        // The components are copied into System.Numerics values so the request exposes no Unity
        // types.
        RequestedPosition = new(position.x, position.y, position.z);
        var rotation = source.Rotation;
        RequestedRotation = new(rotation.x, rotation.y, rotation.z, rotation.w);
        // Guid.Parse throws FormatException when the Bolt text is not a GUID, so building the
        // request fails instead of producing an identifier.
        RequestedTreeId = Guid.Parse(source.TreeId.ToString());
        RequestedPlaceBuilt = source.PlaceBuilt;
        RequestedParentNetworkId = source.GetParentNetworkIdValue().PackedValue;
    }

    /// <summary>Gets the prefab identifier requested by Bolt.</summary>
    public int RequestedPrefabId { get; }

    /// <summary>Gets the requested position.</summary>
    public System.Numerics.Vector3 RequestedPosition { get; }

    /// <summary>Gets the requested rotation.</summary>
    public System.Numerics.Quaternion RequestedRotation { get; }

    /// <summary>Gets the Bolt-parsed recipe-family identifier.</summary>
    public Guid RequestedTreeId { get; }

    /// <summary>Gets whether Bolt requested a completed placement.</summary>
    public bool RequestedPlaceBuilt { get; }

    /// <summary>Gets the packed Bolt parent identity.</summary>
    public ulong RequestedParentNetworkId { get; }
    }

/// <summary>
/// The server-handler verdict for one screw-disassembly request before Bolt replication.
/// </summary>
public sealed class StructureRelocationRequest
    : ConstructionRequest
{
    internal StructureRelocationRequest(
        DismantleScrewStructure source)
        : base(source)
    {
        RequestedTargetNetworkId
            = source.GetTargetStructureNetworkIdValue().PackedValue;
    }

    /// <summary>Gets the packed Bolt identity of the asserted structure target.</summary>
    public ulong RequestedTargetNetworkId { get; }
}

/// <summary>
/// The server-handler verdict for one crafting-ingredient request before Bolt replication.
/// </summary>
public sealed class BlueprintIngredientRequest
    : ConstructionRequest
{
    internal BlueprintIngredientRequest(
        StructureCraftingNodeAddIngredient source)
        : base(source)
    {
        RequestedTargetNetworkId
            = source.GetTargetNetworkIdValue().PackedValue;
        RequestedItemId = source.IngredientId;
        RequestedAmount = source.Amount;
        // The routing flags are kept as the raw int and are not decoded here.
        RoutingTargets = source.Targets;
        var targetEntity = source.TargetEntity;
        // This is tested with == rather than a null-conditional, so any equality overload on the
        // entity type decides whether an entity is present.
        RoutedEntityNetworkId = targetEntity == null
            ? null
            : targetEntity.NetworkId.PackedValue;
        var targetConnection = source.TargetConnection;
        RoutedConnectionId = targetConnection?.ConnectionId;
    }

    /// <summary>Gets the packed Bolt identity of the asserted blueprint target.</summary>
    public ulong RequestedTargetNetworkId { get; }

    /// <summary>Gets the catalogue identifier of the requested ingredient.</summary>
    public int RequestedItemId { get; }

    /// <summary>Gets the requested addition quantity.</summary>
    public int RequestedAmount { get; }

    /// <summary>Gets the unchanged Bolt routing flags.</summary>
    public int RoutingTargets { get; }

    /// <summary>Gets the packed unchanged direct Bolt entity, if present.</summary>
    public ulong? RoutedEntityNetworkId { get; }

    /// <summary>Gets the unchanged direct Bolt connection, if present.</summary>
    public uint? RoutedConnectionId { get; }
}

/// <summary>
/// The server-handler verdict for one blueprint-completion request before Bolt replication.
/// </summary>
public sealed class BlueprintCompletionRequest
    : ConstructionRequest
{
    internal BlueprintCompletionRequest(
        StructureCraftingNodeComplete source)
        : base(source)
    {
        RequestedTargetNetworkId = source.GetTargetNetworkIdValue().PackedValue;
        RoutingTargets = source.Targets;
        var targetEntity = source.TargetEntity;
        // This uses == for the same reason as in the ingredient request, so an overloaded equality
        // on the entity type decides absence.
        RoutedEntityNetworkId = targetEntity == null
            ? null
            : targetEntity.NetworkId.PackedValue;
        var targetConnection = source.TargetConnection;
        RoutedConnectionId = targetConnection?.ConnectionId;
        }

    /// <summary>Gets the packed Bolt identity of the asserted blueprint target.</summary>
    public ulong RequestedTargetNetworkId { get; }

    /// <summary>Gets the unchanged Bolt routing flags.</summary>
    public int RoutingTargets { get; }

    /// <summary>Gets the packed unchanged direct Bolt entity, if present.</summary>
    public ulong? RoutedEntityNetworkId { get; }

    /// <summary>Gets the unchanged direct Bolt connection, if present.</summary>
    public uint? RoutedConnectionId { get; }
}

/// <summary>
/// The plausible producer of one authenticated blueprint-completion request.
/// </summary>
public sealed class BlueprintCompletionSource
{
    internal BlueprintCompletionSource(
        ConstructionRequest request,
        CompletionSourceKind kind,
        ulong targetNetworkId,
        int? itemId = null,
        int? amount = null)
    {
        Kind = kind;
        RequestedTargetNetworkId = targetNetworkId;
        RequestedItemId = itemId;
        RequestedAmount = amount;
        // The identity values are read from the request once, here. Item and amount stay null for
        // stages that do not carry a direct ingredient.
        SourceSession = request.SourceSession;
        SourceConnectionId = request.SourceConnectionId;
        RegisteredSteamId = request.RegisteredSteamId;
    }

    /// <summary>Gets the pipeline stage that raised the authenticated request.</summary>
    public CompletionSourceKind Kind { get; }

    /// <summary>Gets the packed target identity asserted by the request.</summary>
    public ulong RequestedTargetNetworkId { get; }

    /// <summary>Gets the direct-ingredient identifier, if any.</summary>
    public int? RequestedItemId { get; }

    /// <summary>Gets the direct-ingredient request quantity, if any.</summary>
    public int? RequestedAmount { get; }

    /// <summary>Gets the resolved local session snapshot, when known.</summary>
    public ServerSession SourceSession { get; }

    /// <summary>Gets the source connection identity, when known.</summary>
    public uint? SourceConnectionId { get; }

    /// <summary>Gets the registered source Steam identity, when known.</summary>
    public ulong? RegisteredSteamId { get; }
}

/// <summary>
/// A local observation of the outcome of one captured blueprint completion.
/// </summary>
public sealed class BlueprintCompletionObservation
{
    internal BlueprintCompletionObservation(
        ulong? blueprintNetworkId,
        int? recipeId,
        bool wasRelocated,
        ConstructionCallOutcome outcome,
        BlueprintCompletionSource source,
        BlueprintEntityResult[] entities,
        BlueprintFreeFormResult[] structures,
        bool hasReadFailures)
    {
        BlueprintNetworkId = blueprintNetworkId;
        RecipeId = recipeId;
        WasRelocated = wasRelocated;
        Outcome = outcome;
        Source = source;
        // Array.AsReadOnly wraps the caller's array without copying it, so later writes to that
        // array show through. A null array throws ArgumentNullException.
        CreatedEntities = Array.AsReadOnly(entities);
        RegisteredStructures = Array.AsReadOnly(structures);
        HasReadFailures = hasReadFailures;
        // The stamp is taken when this object is built, after the entity and structure results
        // were already gathered.
        ObservedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Gets the local blueprint identity observed after the call.</summary>
    public ulong? BlueprintNetworkId { get; }

    /// <summary>Gets the local recipe identity observed after the call.</summary>
    public int? RecipeId { get; }

    /// <summary>Gets whether the blueprint was relocated.</summary>
    public bool WasRelocated { get; }

    /// <summary>Gets the outcome of the completion call.</summary>
    public ConstructionCallOutcome Outcome { get; }

    /// <summary>Gets the matched request origin and outer authentication evidence.</summary>
    public BlueprintCompletionSource Source { get; }

    /// <summary>Gets the captured created-entity slots.</summary>
    public System.Collections.Generic.IReadOnlyList<BlueprintEntityResult> CreatedEntities { get; }

    /// <summary>Gets the captured registered free-form structures.</summary>
    public System.Collections.Generic.IReadOnlyList<BlueprintFreeFormResult> RegisteredStructures { get; }

    /// <summary>Gets whether any guarded local read failed.</summary>
    public bool HasReadFailures { get; }

    /// <summary>Gets when the complete local observation was collected.</summary>
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// One observed created-entity slot from a blueprint completion result.
/// </summary>
public sealed class BlueprintEntityResult
{
    internal BlueprintEntityResult(
        ConstructionResultReadStatus status,
        int? prefabId = null,
        bool? isAttached = null,
        ulong? networkId = null)
    {
        // Only the status is required. Every other value stays null unless the caller passes it.
        ReadStatus = status;
        PrefabId = prefabId;
        IsAttached = isAttached;
        NetworkId = networkId;
    }

    /// <summary>Gets whether the guarded entity read and required member reads succeeded.</summary>
    public ConstructionResultReadStatus ReadStatus { get; }

    /// <summary>Gets the observed prefab identifier after successful observation.</summary>
    public int? PrefabId { get; }

    /// <summary>Gets the observed attachment state after successful observation.</summary>
    public bool? IsAttached { get; }

    /// <summary>Gets the observed Bolt identity.</summary>
    public ulong? NetworkId { get; }
    }

/// <summary>
/// One observed registered free-form structure from a blueprint completion result.
/// </summary>
public sealed class BlueprintFreeFormResult
{
    internal BlueprintFreeFormResult(
        int typeId,
        uint instanceId,
        ConstructionCallOutcome registrationOutcome,
        ConstructionCallOutcome deploymentOutcome,
        ConstructionResultReadStatus status)
    {
        TypeId = typeId;
        InstanceId = instanceId;
        RegistrationOutcome = registrationOutcome;
        DeploymentOutcome = deploymentOutcome;
        ReadStatus = status;
    }

    /// <summary>Gets the registered structure type identifier.</summary>
    public int TypeId { get; }

    /// <summary>Gets the registered structure instance identifier.</summary>
    public uint InstanceId { get; }

    /// <summary>Gets the outcome of the registration call.</summary>
    public ConstructionCallOutcome RegistrationOutcome { get; }

    /// <summary>Gets the outcome of the deployment call.</summary>
    public ConstructionCallOutcome DeploymentOutcome { get; }

    /// <summary>Gets whether guarded observation succeeded.</summary>
    public ConstructionResultReadStatus ReadStatus { get; }
    }
