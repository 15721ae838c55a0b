/*
 * Immutable snapshot types for the values read from one observation: storage slot contents, NPC
 * state, health and damage nodes, player animation and pose, sphere sweeps, free-form structure
 * links, terrain surfaces and golf cart occupants. Each class takes every value through its
 * constructor and exposes it through get-only properties; apart from the public record struct, the
 * constructors are internal. Several types keep a native count next to the elements actually
 * captured and compare the two to report truncation or completeness. Arrays are exposed through
 * Array.AsReadOnly wrappers, and several types stamp DateTimeOffset.UtcNow when they are
 * constructed.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace Dortelio.Sons;

/// <summary>
/// One storage slot's read result: the slot index, the slot index on the native side, the read
/// status, the native entry count and whatever items were captured. IsTruncated and IsComplete are
/// computed from these stored values on every access.
/// </summary>
public sealed class StorageSlotContentsSnapshot
{
    internal StorageSlotContentsSnapshot(int slotIndex, int? nativeSlotIndex,
        StorageReadStatus status, int? itemEntryCount, StorageItemCountSnapshot[] items)
    {
        SlotIndex = slotIndex;
        NativeSlotIndex = nativeSlotIndex;
        Status = status;
        // The itemEntryCount parameter is stored as NativeItemEntryCount. It stays null when no
        // native count was supplied, and then a Success status can never be truncated by count.
        NativeItemEntryCount = itemEntryCount;
        // Array.AsReadOnly wraps the caller's array rather than copying it, so later writes to
        // that array would show through Items.
        Items = Array.AsReadOnly(items);
    }
    public int SlotIndex { get; }
    public int? NativeSlotIndex { get; }
    public StorageReadStatus Status { get; }
    public int? NativeItemEntryCount { get; }
    /// <summary>
    /// Example: Status Success, NativeItemEntryCount 10 and 7 Items gives IsTruncated true and
    /// IsComplete false. The same 7 Items with a count of 7 or null gives IsComplete true.
    /// </summary>
    public IReadOnlyList<StorageItemCountSnapshot> Items { get; }
    // Native scan truncation is distinct from an observation returned after
    // a reader failure. Entries returned before a list-reader or item object
    // validation failure remain available for diagnostics.
    public bool IsTruncated =>
        Status == StorageReadStatus.ScanLimitExceeded ||
        (Status == StorageReadStatus.Success && NativeItemEntryCount.HasValue &&
         Items.Count < NativeItemEntryCount.Value);
    /// <summary>
    /// ScanLimitExceeded is already excluded by the Success check. Any reader-failure status
    /// keeps its partial Items, but makes this false while IsTruncated stays false.
    /// </summary>
    public bool IsComplete => Status == StorageReadStatus.Success && !IsTruncated;
}

/// <summary>
/// Counts for one item id within a slot. The values are stored as given, with no check that the
/// count stays within the maximum.
/// </summary>
public sealed class StorageItemCountSnapshot
{
    internal StorageItemCountSnapshot(int itemId, int count, int maximumCount,
        int? uniqueInstanceCount)
    {
        ItemId = itemId;
        NativeItemCount = count;
        NativeMaximumCount = maximumCount;
        NativeUniqueInstanceCount = uniqueInstanceCount;
    }
    public int ItemId { get; }
    public int NativeItemCount { get; }
    public int NativeMaximumCount { get; }
    public int? NativeUniqueInstanceCount { get; }
}

/// <summary>
/// One NPC's identity, liveness, state id and name, plus separate action and target observations,
/// each with its own status. The completeness flags combine truncation of names with observations
/// that were not read.
/// </summary>
public sealed class NpcStateSnapshot
{
    internal NpcStateSnapshot(ulong networkId, int actorInstanceId, int actorTypeId,
        int worldSimulationId, bool isServerOwned, bool isActiveAndEnabled, bool isDead,
        int stateId, string stateName, bool stateNameTruncated, NpcObservationStatus actionStatus,
        NpcActionObservation? action, NpcObservationStatus targetStatus, NpcTargetObservation? target)
    {
        NetworkId = networkId; ActorInstanceId = actorInstanceId; ActorTypeId = actorTypeId;
        WorldSimulationId = worldSimulationId; IsServerOwned = isServerOwned;
        IsActiveAndEnabled = isActiveAndEnabled; IsDead = isDead;
        StateId = stateId; StateName = stateName; StateNameTruncated = stateNameTruncated;
        ActionStatus = actionStatus; Action = action;
        TargetStatus = targetStatus; Target = target;
        // The timestamp is taken when the snapshot object is built, not when the underlying values
        // were read.
        CapturedAtUtc = DateTimeOffset.UtcNow;
    }
    public ulong NetworkId { get; }
    public int ActorInstanceId { get; }
    public int ActorTypeId { get; }
    public int WorldSimulationId { get; }
    public bool IsServerOwned { get; }
    public bool IsActiveAndEnabled { get; }
    public bool IsDead { get; }
    public int StateId { get; }
    public string StateName { get; }
    public bool StateNameTruncated { get; }
    public NpcObservationStatus ActionStatus { get; }
    public NpcActionObservation? Action { get; }
    public NpcObservationStatus TargetStatus { get; }
    public NpcTargetObservation? Target { get; }
    public DateTimeOffset CapturedAtUtc { get; }
    /// <summary>
    /// A null Action counts as not truncated, because the null-conditional comparison with true
    /// yields false.
    /// </summary>
    public bool IsTruncated => StateNameTruncated || Action?.NameTruncated == true;
    /// <summary>
    /// An observation status equal to its enum default counts as unavailable. An action that has a
    /// sequence id but no answer for TargetsObservedActor also counts, as does a target that
    /// reports itself incomplete. Example: both statuses set and an Action with SequenceInstanceId
    /// 5 and TargetsObservedActor null gives true. A null Target with a non-default TargetStatus
    /// adds nothing here.
    /// </summary>
    public bool HasUnavailableObservations =>
        ActionStatus == default ||
        TargetStatus == default ||
        (Action?.SequenceInstanceId is not null && Action.TargetsObservedActor is null) ||
        (Target is { IsComplete: false });
    // Sequence identity itself is not a completeness claim: ActionQueue can
    // still return before reading CurrentInstance.
    public bool IsComplete => !HasUnavailableObservations && !IsTruncated;
}

/// <summary>
/// Details of the NPC's current action. Each nullable field can be null independently of the
/// others. Only the SequenceInstanceId and TargetsObservedActor pair, together with NameTruncated,
/// feeds NpcStateSnapshot's completeness flags.
/// </summary>
public sealed class NpcActionObservation
{
    internal NpcActionObservation(int? assetInstanceId, string? assetName, bool nameTruncated,
        int? sequenceInstanceId, int? currentStepIndex, bool? inUse, bool? ended,
        bool? interrupted, bool? failed, bool? targetsObservedActor)
    {
        AssetInstanceId = assetInstanceId; AssetName = assetName; NameTruncated = nameTruncated;
        SequenceInstanceId = sequenceInstanceId; CurrentStepIndex = currentStepIndex;
        InUse = inUse; Ended = ended; Interrupted = interrupted; Failed = failed;
        TargetsObservedActor = targetsObservedActor;
    }
    public int? AssetInstanceId { get; }
    public string? AssetName { get; }
    public bool NameTruncated { get; }
    public int? SequenceInstanceId { get; }
    public int? CurrentStepIndex { get; }
    public bool? InUse { get; }
    public bool? Ended { get; }
    public bool? Interrupted { get; }
    public bool? Failed { get; }
    public bool? TargetsObservedActor { get; }
}

/// <summary>
/// Target data for an NPC. IsComplete is passed in by the caller rather than derived from which
/// nullable positions are present, so a target can report complete while a position is null.
/// </summary>
public sealed class NpcTargetObservation
{
    internal NpcTargetObservation(bool active, bool hasStoredPosition, Vector3? storedPosition,
        int? transformInstanceId, Vector3? transformPosition, bool isComplete)
    {
        Active = active; HasStoredPosition = hasStoredPosition; StoredPosition = storedPosition;
        TransformInstanceId = transformInstanceId; TransformPosition = transformPosition;
        IsComplete = isComplete;
    }
    public bool Active { get; }
    public bool HasStoredPosition { get; }
    public Vector3? StoredPosition { get; }
    public int? TransformInstanceId { get; }
    public Vector3? TransformPosition { get; }
    public bool IsComplete { get; }
}

/// <summary>
/// Health reading for one NPC at a caller-supplied frame. Health and MaxHealth are stored as given,
/// with no clamping and no check that Health is at most MaxHealth.
/// </summary>
public sealed class NpcHealthSnapshot
{
    internal NpcHealthSnapshot(ulong networkId, int actorInstanceId, int actorTypeId,
        bool isServerOwned, float health, float maxHealth, bool isDead, int frame)
    {
        NetworkId = networkId;
        ActorInstanceId = actorInstanceId;
        ActorTypeId = actorTypeId;
        IsServerOwned = isServerOwned;
        Health = health;
        MaxHealth = maxHealth;
        IsDead = isDead;
        Frame = frame;
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public ulong NetworkId { get; }
    public int ActorInstanceId { get; }
    public int ActorTypeId { get; }
    public bool IsServerOwned { get; }
    public float Health { get; }
    public float MaxHealth { get; }
    public bool IsDead { get; }
    public int Frame { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// One damage node of an NPC, tagged with the owner's identity, the node id and the frame it was
/// read on.
/// </summary>
public sealed class NpcDamageNodeSnapshot
{
    /// <summary>
    /// Every node property below reads from this stored value. The class keeps no other copy of
    /// those fields.
    /// </summary>
    private readonly ServerWorld.DamageNodeFields fields;
    internal NpcDamageNodeSnapshot(ulong networkId, int actorInstanceId, int actorTypeId,
        bool isServerOwned, int nodeId, ServerWorld.DamageNodeFields fields, int frame)
    {
        NetworkId = networkId;
        ActorInstanceId = actorInstanceId;
        ActorTypeId = actorTypeId;
        IsServerOwned = isServerOwned;
        NodeId = nodeId;
        this.fields = fields;
        Frame = frame;
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public ulong NetworkId { get; }
    public int ActorInstanceId { get; }
    public int ActorTypeId { get; }
    public bool IsServerOwned { get; }
    public int NodeId { get; }
    public int Frame { get; }
    public DateTimeOffset ObservedAt { get; }
    /// <summary>
    /// These properties only forward to fields and add no conversion or logic of their own.
    /// </summary>
    public int NodeInstanceId => fields.NodeInstanceId;
    public float ProjectileMultiplier => fields.ProjectileMultiplier;
    public MeleeNodeSettings MeleeSettings => fields.MeleeSettings;
    public float AbsorptionRemaining => fields.AbsorptionRemaining;
    public bool UseBreak => fields.UseBreak;
    public float BreakAmount => fields.BreakAmount;
    public float AppliedNodeDamage => fields.AppliedNodeDamage;
    public bool TakeDamageAfterBreak => fields.TakeDamageAfterBreak;
    public bool UpdateRemainingDamage => fields.UpdateRemainingDamage;
    public bool IsBroken => fields.IsBroken;
    public bool IsEnabled => fields.IsEnabled;
    public bool ActiveInHierarchy => fields.ActiveInHierarchy;
    public bool IsDodging => fields.IsDodging;
    public bool IsParrying => fields.IsParrying;
    public bool IsArmour => fields.IsArmour;
    public bool CanBlock => fields.CanBlock;
    public bool IsBlocking => fields.IsBlocking;
    public bool VerifyBlockDirection => fields.VerifyBlockDirection;
    public bool UsesTeamDamage => fields.UsesTeamDamage;
    public float TeamDamageMultiplier => fields.TeamDamageMultiplier;
    public bool HasParent => fields.HasParent;
    public bool HasChild => fields.HasChild;
    public bool HasValidationOverride => fields.HasValidationOverride;
    public bool HasBreakCallback => fields.HasBreakCallback;
    public bool HasBlockCallback => fields.HasBlockCallback;
    public bool HasDismemberCallback => fields.HasDismemberCallback;
    public bool HasTeamStimuliType => fields.HasTeamStimuliType;
    public int LastImpactId => fields.LastImpactId;
    public float LastImpactTime => fields.LastImpactTime;
    public bool IsBaseDamageNode => fields.IsBaseDamageNode;
}

/// <summary>
/// Player animation parameters and equipment ids for one player binding, world context and frame.
/// Properties prefixed Raw hold the values exactly as read, with no scaling or conversion.
/// </summary>
public sealed class PlayerAnimationSnapshot
{
    internal PlayerAnimationSnapshot(PlayerHandle binding, WorldRecordContext world,
        int frame, float spineBlendX, bool clampSpine, float tiredFloat,
        float coldFloat, float treeHeightBlend, int expression,
        float rightHandHeldItemIdFloat, bool rightHandActive, bool rightHandItemIsLit,
        bool leftHandItemIsInactive, bool hasBackpack, int rightHandVisualVariantNum,
        int rightHandItemPlatingState, bool isGoldArmorPlated, int clothingEntryCount,
        int[] clothingIds, int armourEntryCount, int[] armourIds)
    {
        Binding = binding; World = world; Frame = frame;
        RawSpineBlendX = spineBlendX; ClampSpine = clampSpine;
        RawTiredFloat = tiredFloat; RawColdFloat = coldFloat;
        RawTreeHeightBlend = treeHeightBlend; RawExpression = expression;
        RawRightHandHeldItemIdFloat = rightHandHeldItemIdFloat;
        RightHandActive = rightHandActive; RightHandItemIsLit = rightHandItemIsLit;
        LeftHandItemIsInactive = leftHandItemIsInactive; HasBackpack = hasBackpack;
        RawRightHandVisualVariantNum = rightHandVisualVariantNum;
        RawRightHandItemPlatingState = rightHandItemPlatingState;
        IsGoldArmorPlated = isGoldArmorPlated;
        ClothingEntryCount = clothingEntryCount;
        // ClothingEntryCount is passed separately from the ids, so the ids list can be shorter
        // than the native count.
        PlayerClothingIds = Array.AsReadOnly(clothingIds);
        ArmourEntryCount = armourEntryCount;
        PlayerArmourIds = Array.AsReadOnly(armourIds);
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public PlayerHandle Binding { get; }
    public WorldRecordContext World { get; }
    public int Frame { get; }
    public float RawSpineBlendX { get; }
    public bool ClampSpine { get; }
    public float RawTiredFloat { get; }
    public float RawColdFloat { get; }
    public float RawTreeHeightBlend { get; }
    public int RawExpression { get; }
    public float RawRightHandHeldItemIdFloat { get; }
    public bool RightHandActive { get; }
    public bool RightHandItemIsLit { get; }
    public bool LeftHandItemIsInactive { get; }
    public bool HasBackpack { get; }
    public int RawRightHandVisualVariantNum { get; }
    public int RawRightHandItemPlatingState { get; }
    public bool IsGoldArmorPlated { get; }
    public int ClothingEntryCount { get; }
    public IReadOnlyList<int> PlayerClothingIds { get; }
    public int ArmourEntryCount { get; }
    public IReadOnlyList<int> PlayerArmourIds { get; }
    /// <summary>
    /// Example: ClothingEntryCount 12 with 8 ids gives ClothingTruncated true and therefore
    /// Truncated true. A list longer than its count is not flagged.
    /// </summary>
    public bool ClothingTruncated => PlayerClothingIds.Count < ClothingEntryCount;
    public bool ArmourTruncated => PlayerArmourIds.Count < ArmourEntryCount;
    public bool Truncated => ClothingTruncated || ArmourTruncated;
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// Player position and rotation for one binding and world. It records the Unity frame next to the
/// Bolt frame values and the raw receive and remote frames, so they can be compared.
/// </summary>
public sealed class PlayerPoseSnapshot
{
    internal PlayerPoseSnapshot(PlayerHandle binding, WorldRecordContext world,
        int unityFrame, Vector3 position, Quaternion rotation, int boltFrame,
        int boltServerFrame, int rawEntityLastFrameReceived, int? rawConnectionRemoteFrame,
        bool isFrozen, int rawUpdateRate, bool isLocallyOwned)
    {
        Binding = binding; World = world; UnityFrame = unityFrame;
        Position = position; Rotation = rotation;
        BoltFrame = boltFrame; BoltServerFrame = boltServerFrame;
        RawEntityLastFrameReceived = rawEntityLastFrameReceived;
        RawConnectionRemoteFrame = rawConnectionRemoteFrame;
        IsFrozen = isFrozen; RawUpdateRate = rawUpdateRate;
        IsLocallyOwned = isLocallyOwned;
        // ObservedAt records construction time, separate from the frame numbers passed in.
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public PlayerHandle Binding { get; }
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }
    public WorldRecordContext World { get; }
    public int UnityFrame { get; }
    public int BoltFrame { get; }
    public int BoltServerFrame { get; }
    public int RawEntityLastFrameReceived { get; }
    public int? RawConnectionRemoteFrame { get; }
    public bool IsFrozen { get; }
    public int RawUpdateRate { get; }
    public bool IsLocallyOwned { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// Result of one sphere cast from Origin to End with the given radius, layer mask and trigger
/// setting, together with the hits collected.
/// </summary>
public sealed class SphereSweep
{
    internal SphereSweep(WorldRecordContext world, int frame, Vector3 origin, Vector3 end,
        float radius, int layerMask, CollisionTriggers triggers, CollisionHit[] hits,
        bool mayBeTruncated)
    {
        // Only the world id and generation are kept from the context, so the sweep carries no
        // reference to the context object.
        WorldId = world.WorldId;
        WorldGeneration = world.Generation;
        Frame = frame;
        Origin = origin;
        End = end;
        Radius = radius;
        LayerMask = layerMask;
        Triggers = triggers;
        // The hits array is wrapped without copying, and its length is the number of hits that
        // were handed over.
        Hits = Array.AsReadOnly(hits);
        MayBeTruncated = mayBeTruncated;
    }

    public Guid WorldId { get; }
    public long WorldGeneration { get; }
    public int Frame { get; }
    public Vector3 Origin { get; }
    public Vector3 End { get; }
    public float Radius { get; }
    public int LayerMask { get; }
    public CollisionTriggers Triggers { get; }
    public IReadOnlyList<CollisionHit> Hits { get; }
    // Unity preallocates the caller buffer. A fully occupied buffer may still
    // hold exactly as many real hits as it has room for, so consumers must treat
    // this as inconclusive rather than assuming the query overflowed.
    public bool MayBeTruncated { get; }
}

/// <summary>
/// Positional record struct, so it has a public constructor and value equality. The nullable type
/// and instance ids are stored independently of Status.
/// </summary>
public readonly record struct FreeFormStructureLinkSnapshot(
    int SlotIndex,
    FreeFormStructureLinkReadStatus Status,
    int? StructureTypeId,
    uint? StructureInstanceId);

/// <summary>
/// Direction values for a structure, next to the native count. A null Count marks the directions as
/// not read.
/// </summary>
public sealed class FreeFormStructureDirectionsSnapshot
{
    internal FreeFormStructureDirectionsSnapshot(int? count, int[] values)
    {
        Count = count;
        Values = Array.AsReadOnly(values);
    }

    public int? Count { get; }
    public IReadOnlyList<int> Values { get; }
    public bool IsAvailable => Count is not null;
    /// <summary>
    /// Example: Count 6 with 4 values gives Truncated true. A null Count gives IsAvailable false
    /// and Truncated false.
    /// </summary>
    public bool Truncated => Count is { } count && count > Values.Count;
}

/// <summary>
/// Links and support directions of one selected free-form structure. The partial-coverage flag
/// merges the availability and truncation of all three collections.
/// </summary>
public sealed class FreeFormStructureLinksSnapshot
{
    internal FreeFormStructureLinksSnapshot(FreeFormSelectionKind selection,
        int structureTypeId, uint structureInstanceId, bool usedPrediction,
        ulong playerNetworkId, int? linkSlotCount,
        FreeFormStructureLinkSnapshot[] links, bool hasUnavailableLinks,
        FreeFormStructureDirectionsSnapshot supportingDirections,
        FreeFormStructureDirectionsSnapshot supportedByDirections)
    {
        Selection = selection;
        StructureTypeId = structureTypeId;
        StructureInstanceId = structureInstanceId;
        UsedPrediction = usedPrediction;
        PlayerNetworkId = playerNetworkId;
        // LinkSlotCount null means the links were not read, which LinksAvailable and
        // LinksTruncated both check.
        LinkSlotCount = linkSlotCount;
        Links = Array.AsReadOnly(links);
        HasUnavailableLinks = hasUnavailableLinks;
        SupportingDirections = supportingDirections;
        SupportedByDirections = supportedByDirections;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public FreeFormSelectionKind Selection { get; }
    public int StructureTypeId { get; }
    public uint StructureInstanceId { get; }
    public bool UsedPrediction { get; }
    public ulong PlayerNetworkId { get; }
    public int? LinkSlotCount { get; }
    public IReadOnlyList<FreeFormStructureLinkSnapshot> Links { get; }
    public bool LinksAvailable => LinkSlotCount is not null;
    public bool LinksTruncated => LinkSlotCount is { } count && count > Links.Count;
    public bool HasUnavailableLinks { get; }
    public FreeFormStructureDirectionsSnapshot SupportingDirections { get; }
    public FreeFormStructureDirectionsSnapshot SupportedByDirections { get; }
    /// <summary>
    /// True if any of the seven conditions holds. Example: links complete, SupportingDirections
    /// Count 3 with 3 values, but SupportedByDirections Count null gives true.
    /// </summary>
    public bool HasPartialDirectCoverage =>
        !LinksAvailable || LinksTruncated || HasUnavailableLinks ||
        !SupportingDirections.IsAvailable || SupportingDirections.Truncated ||
        !SupportedByDirections.IsAvailable || SupportedByDirections.Truncated;
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// One terrain sample point with its surface normal and slope angle, tied to a world id, generation
/// and frame.
/// </summary>
public sealed class TerrainSurface
{
    internal TerrainSurface(WorldRecordContext world, int frame, Vector3 position, int terrainInstanceId,
        Vector3 normal, float slopeDegrees)
    {
        WorldId = world.WorldId;
        WorldGeneration = world.Generation;
        Frame = frame;
        Position = position;
        TerrainInstanceId = terrainInstanceId;
        Normal = normal;
        SlopeDegrees = slopeDegrees;
    }

    public Guid WorldId { get; }
    public long WorldGeneration { get; }
    public int Frame { get; }
    public Vector3 Position { get; }
    public int TerrainInstanceId { get; }
    public Vector3 Normal { get; }
    public float SlopeDegrees { get; }
}

/// <summary>
/// A set of terrain samples taken in one frame for one world. SampledCount is passed in separately
/// from the samples array.
/// </summary>
public sealed class TerrainSurfaceBatch
{
    internal TerrainSurfaceBatch(WorldRecordContext world, int frame,
        TerrainSurfaceSample[] samples, int sampledCount)
    {
        WorldId = world.WorldId;
        WorldGeneration = world.Generation;
        Frame = frame;
        Samples = Array.AsReadOnly(samples);
        SampledCount = sampledCount;
    }

    public Guid WorldId { get; }
    public long WorldGeneration { get; }
    public int Frame { get; }
    public IReadOnlyList<TerrainSurfaceSample> Samples { get; }
    /// <summary>
    /// Example: 64 samples with SampledCount 64 gives complete coverage. SampledCount 100 with 64
    /// samples does not, and neither does a SampledCount lower than the sample count.
    /// </summary>
    public int SampledCount { get; }
    // Distinguishes an inherently capped batch from an accepted complete batch.
    public bool HasCompleteCoverage => SampledCount == Samples.Count;
}

/// <summary>
/// One requested position and its read status. Surface may be null, and then Normal and
/// SlopeDegrees are null as well, whatever Status is.
/// </summary>
public sealed class TerrainSurfaceSample
{
    internal TerrainSurfaceSample(Vector3 position, TerrainSurface? surface,
        CollisionReadStatus status)
    {
        Position = position;
        Surface = surface;
        Status = status;
    }

    public Vector3 Position { get; }
    public CollisionReadStatus Status { get; }
    public TerrainSurface? Surface { get; }
    public Vector3? Normal => Surface?.Normal;
    public float? SlopeDegrees => Surface?.SlopeDegrees;
}

/// <summary>
/// One seat of a golf cart, seen through two nullable local flags and a replicated reference
/// status. Connection is fixed in the constructor. Either flag being true, or a Resolved reference,
/// gives ConnectionObserved whatever the other values are.
/// </summary>
public sealed class GolfCartOccupantSlotSnapshot
{
    internal GolfCartOccupantSlotSnapshot(int slotIndex, bool? localConnected,
        bool? hasLocalActor, ulong? connectedSlotNetworkId,
        GolfCartSlotReferenceStatus referenceStatus)
    {
        SlotIndex = slotIndex;
        LocalConnected = localConnected;
        HasLocalActor = hasLocalActor;
        ConnectedSlotNetworkId = connectedSlotNetworkId;
        ReferenceStatus = referenceStatus;
        // Null for either flag counts as "not true" here, so the first test only passes when
        // neither local source reports a connection and the reference is unresolved. The stricter
        // inner test decides between two outcomes. NoConnectionObserved needs both flags to be
        // definitely false and the status to be NoReference. Any null or other status gives
        // Unknown instead. Example: localConnected null, hasLocalActor false and NoReference gives
        // Unknown, while false, false and NoReference gives NoConnectionObserved.
        Connection = !localConnected.GetValueOrDefault() &&
            !hasLocalActor.GetValueOrDefault() &&
            referenceStatus != GolfCartSlotReferenceStatus.Resolved
            ? localConnected == false && hasLocalActor == false &&
                referenceStatus == GolfCartSlotReferenceStatus.NoReference
                ? GolfCartConnectionObservation.NoConnectionObserved
                : GolfCartConnectionObservation.Unknown
            : GolfCartConnectionObservation.ConnectionObserved;
    }

    public int SlotIndex { get; }
    public bool? LocalConnected { get; }
    public bool? HasLocalActor { get; }
    public ulong? ConnectedSlotNetworkId { get; }
    public GolfCartSlotReferenceStatus ReferenceStatus { get; }
    public GolfCartConnectionObservation Connection { get; }
}

/// <summary>
/// Occupant slots of one cart entity. The slot counts reported by the replicated side and by the
/// two local sources are combined into a single expected slot count.
/// </summary>
public sealed class GolfCartOccupantsSnapshot
{
    internal GolfCartOccupantsSnapshot(EntitySnapshot entity, int replicatedSlotCount,
        int? localConnectionSlotCount, int? localActorSlotCount,
        GolfCartOccupantSlotSnapshot[] slots)
    {
        Entity = entity;
        ReplicatedSlotCount = replicatedSlotCount;
        LocalConnectionSlotCount = localConnectionSlotCount;
        LocalActorSlotCount = localActorSlotCount;
        // Null local counts are treated as zero. Example: replicated 4, local connection 6 and
        // local actor null gives SlotCount 6.
        SlotCount = Math.Max(replicatedSlotCount,
            Math.Max(localConnectionSlotCount ?? 0, localActorSlotCount ?? 0));
        Slots = Array.AsReadOnly(slots);
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public EntitySnapshot Entity { get; }
    public int ReplicatedSlotCount { get; }
    public int? LocalConnectionSlotCount { get; }
    public int? LocalActorSlotCount { get; }
    // Local-only slots beyond the current replica array must stay visible.
    public int SlotCount { get; }
    public IReadOnlyList<GolfCartOccupantSlotSnapshot> Slots { get; }
    /// <summary>
    /// Example: 4 slot snapshots against a SlotCount of 6 gives IsTruncated true.
    /// </summary>
    public bool IsTruncated => Slots.Count < SlotCount;
    public DateTimeOffset ObservedAt { get; }
}
