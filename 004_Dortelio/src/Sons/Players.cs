using System.Numerics;
namespace Dortelio.Sons;

/// <summary>
/// Holds a player's raw life, view and tied-up codes next to typed views, so unknown native values
/// stay visible.
/// </summary>
public sealed class PlayerLifeSnapshot
{
    internal PlayerLifeSnapshot(
        PlayerHandle binding,
        EntitySnapshot entity,
        int rawDyingState,
        int rawCurrentView,
        int rawTiedUpState)
    {
        Binding = binding;
        Entity = entity;
        RawDyingState = rawDyingState;
        RawCurrentView = rawCurrentView;
        RawTiedUpState = rawTiedUpState;
        // ObservedAt is managed UTC wall-clock time at construction, not game time or a frame
        // number.
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public PlayerHandle Binding { get; }
    public EntitySnapshot Entity { get; }
    public int RawDyingState { get; }
    /// <summary>
    /// Only raw codes 0, 1 and 2 map to a state. Any other code, e.g. 3 or -1, gives null while
    /// RawDyingState keeps it.
    /// </summary>
    public PlayerLifeState? LifeState => RawDyingState switch
    {
        0 => PlayerLifeState.Alive,
        1 => PlayerLifeState.Dying,
        2 => PlayerLifeState.Dead,
        _ => (PlayerLifeState?)null
    };
    public int RawCurrentView { get; }
    /// <summary>
    /// Evaluated by ServerWorld.KnownPlayerView on every read, not cached in the snapshot.
    /// </summary>
    public PlayerView? KnownView => ServerWorld.KnownPlayerView(RawCurrentView);
    public int RawTiedUpState { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>A bounded outcome of one native ServerGameHandler::PlayerInRange call.</summary>
public sealed class NativeRangeResult
{
    /// <summary>
    /// Status and ExpectedSteamId always have values, while the session and network IDs are null
    /// when not known.
    /// </summary>
    internal NativeRangeResult(
        NativeRangeStatus status,
        ServerSession? session,
        ulong expectedSteamId,
        ulong? playerNetworkId,
        ulong? targetNetworkId)
    {
        Status = status;
        Session = session;
        ExpectedSteamId = expectedSteamId;
        PlayerNetworkId = playerNetworkId;
        TargetNetworkId = targetNetworkId;
        ObservedAt = DateTimeOffset.UtcNow;
    }
    /// <summary>Outcome of the range check.</summary>
    public NativeRangeStatus Status { get; }
    /// <summary>Requesting session, when known.</summary>
    public ServerSession? Session { get; }
    /// <summary>Expected Steam identity of the player.</summary>
    public ulong ExpectedSteamId { get; }
    /// <summary>Network ID of the server player, when known.</summary>
    public ulong? PlayerNetworkId { get; }
    /// <summary>Target network ID, when known.</summary>
    public ulong? TargetNetworkId { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>A bounded snapshot of one native BlueprintTrigger's movable proxy.</summary>
public sealed class BlueprintPoseSnapshot
{
    internal BlueprintPoseSnapshot(
        Vector3 position,
        Quaternion rotation,
        ulong parentNetworkId)
    {
        Position = position;
        Rotation = rotation;
        // Zero is the no-parent value here, unlike the nullable parent ID of
        // FreeFormGeometrySnapshot.
        ParentNetworkId = parentNetworkId;
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }
    /// <summary>Network ID of the parent, or zero when there is none.</summary>
    public ulong ParentNetworkId { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// A native FreeFormPlacementController pose copied without shared Vector3 or lifetime-backed native references.
/// </summary>
public sealed class FreeFormGeometrySnapshot
{
    internal FreeFormGeometrySnapshot(
        Vector3 position,
        Vector3 axis,
        Vector3 lookAtPosition,
        FreeFormCoordinateFrame inputFrame,
        int? structureTypeId,
        uint? structureInstanceId,
        ulong? parentNetworkId,
        ulong playerNetworkId)
    {
        // Position, Axis and LookAtPosition are all expressed in InputFrame, so they must be
        // converted together.
        Position = position;
        Axis = axis;
        LookAtPosition = lookAtPosition;
        InputFrame = inputFrame;
        // The nullable structure and parent IDs keep "not allocated" or "not assigned" apart from
        // a real value of zero.
        StructureTypeId = structureTypeId;
        StructureInstanceId = structureInstanceId;
        ParentNetworkId = parentNetworkId;
        PlayerNetworkId = playerNetworkId;
        ObservedAt = DateTimeOffset.UtcNow;
    }
    /// <summary>Native input target in <see cref="InputFrame"/>.</summary>
    public Vector3 Position { get; }
    /// <summary>Native placement axis in the same frame.</summary>
    public Vector3 Axis { get; }
    /// <summary>Native look-at input in <see cref="InputFrame"/>.</summary>
    public Vector3 LookAtPosition { get; }
    /// <summary>Coordinate frame of the copied input values.</summary>
    public FreeFormCoordinateFrame InputFrame { get; }
    /// <summary>Bolt structure type ID, absent while no target object is allocated.</summary>
    public int? StructureTypeId { get; }
    /// <summary>Native structure instance ID, absent while no target object is allocated.</summary>
    public uint? StructureInstanceId { get; }
    /// <summary>Native placement parent network ID, absent until a parent is assigned.</summary>
    public ulong? ParentNetworkId { get; }
    /// <summary>Unchanged owning actor-source identifier.</summary>
    public ulong PlayerNetworkId { get; }
    /// <summary>Managed wall-clock observation time for this retained snapshot.</summary>
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// Result of ServerGameHandler::FreeFormPlacementInput.
/// </summary>
public sealed class FreeFormStructureSnapshot
{
    internal FreeFormStructureSnapshot(
        FreeFormSelectionKind selection,
        int structureTypeId,
        uint structureInstanceId,
        Vector3 position,
        bool usedPrediction,
        ulong playerNetworkId)
    {
        Selection = selection;
        // Unlike the geometry snapshot, these structure IDs are not nullable, so a result always
        // carries them.
        StructureTypeId = structureTypeId;
        StructureInstanceId = structureInstanceId;
        Position = position;
        UsedPrediction = usedPrediction;
        PlayerNetworkId = playerNetworkId;
        ObservedAt = DateTimeOffset.UtcNow;
    }
    /// <summary>Whether native input changed selection or confirmed a placement.</summary>
    public FreeFormSelectionKind Selection { get; }
    /// <summary>Bolt structure type ID of the current target object.</summary>
    public int StructureTypeId { get; }
    /// <summary>Native runtime structure instance ID.</summary>
    public uint StructureInstanceId { get; }
    /// <summary>Copied current structure/object position.</summary>
    public Vector3 Position { get; }
    /// <summary>Native prediction flag.</summary>
    public bool UsedPrediction { get; }
    /// <summary>Unchanged owning actor-source identifier.</summary>
    public ulong PlayerNetworkId { get; }
    /// <summary>Managed wall-clock observation time for this copied result.</summary>
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>A bounded inspectable preview of at most one structure's enabled native root-child elements.</summary>
public sealed class FreeFormTargetElementSnapshot
{
    internal FreeFormTargetElementSnapshot(
        int structureTypeId,
        uint structureInstanceId,
        int elementIndex,
        int rootChildCount,
        Vector3 position,
        Quaternion rotation,
        Matrix4x4 localToWorldMatrix,
        bool usedPrediction,
        ulong playerNetworkId)
    {
        StructureTypeId = structureTypeId;
        StructureInstanceId = structureInstanceId;
        // ElementIndex and RootChildCount are stored as given, and nothing here checks the index
        // against the count.
        ElementIndex = elementIndex;
        RootChildCount = rootChildCount;
        Position = position;
        Rotation = rotation;
        // Rotation and matrix are value copies, independent of the native transform after
        // construction.
        LocalToWorldMatrix = localToWorldMatrix;
        UsedPrediction = usedPrediction;
        PlayerNetworkId = playerNetworkId;
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public int StructureTypeId { get; }
    public uint StructureInstanceId { get; }
    public int ElementIndex { get; }
    public int RootChildCount { get; }
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }
    public Matrix4x4 LocalToWorldMatrix { get; }
    public bool UsedPrediction { get; }
    public ulong PlayerNetworkId { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>A bounded copy of a native blueprint's declared, native-saved disabled, and currently decremented counts.</summary>
public sealed class BlueprintProgressSnapshot
{
    internal BlueprintProgressSnapshot(
        ulong networkId,
        int recipeId,
        bool isActive,
        bool isPendingDestroy,
        bool hasRuntimeIngredients,
        BlueprintIngredientSnapshot[] ingredients)
    {
        NetworkId = networkId;
        RecipeId = recipeId;
        IsActive = isActive;
        IsPendingDestroy = isPendingDestroy;
        HasRuntimeIngredients = hasRuntimeIngredients;
        // Array.AsReadOnly wraps the caller's array without copying, so any later change to that
        // array shows through Ingredients.
        Ingredients = Array.AsReadOnly(ingredients);
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public ulong NetworkId { get; }
    public int RecipeId { get; }
    public bool IsActive { get; }
    public bool IsPendingDestroy { get; }
    /// <summary>False if the native node ingredient values were not live; their captured values are zero.</summary>
    public bool HasRuntimeIngredients { get; }
    public IReadOnlyList<BlueprintIngredientSnapshot> Ingredients { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// Describes one ingredient line of a BlueprintProgressSnapshot. All its counts are zero when the
/// parent's HasRuntimeIngredients is false.
/// </summary>
public sealed class BlueprintIngredientSnapshot
{
    internal BlueprintIngredientSnapshot(
        int itemId,
        int declaredCount,
        int disabledCount,
        int appliedCount,
        int totalCount,
        int remainingCount)
    {
        // Counts are stored as passed, and TotalCount and RemainingCount are not derived here from
        // the others.
        ItemId = itemId;
        DeclaredCount = declaredCount;
        DisabledCount = disabledCount;
        AppliedCount = appliedCount;
        TotalCount = totalCount;
        RemainingCount = remainingCount;
    }
    public int ItemId { get; }
    public int DeclaredCount { get; }
    public int DisabledCount { get; }
    public int AppliedCount { get; }
    public int TotalCount { get; }
    public int RemainingCount { get; }
}

/// <summary>A bounded concrete copy of native recipe and node ItemData references and scalar counts.</summary>
public sealed class BlueprintRequirementsSnapshot
{
    internal BlueprintRequirementsSnapshot(
        ulong networkId,
        int recipeId,
        bool isActive,
        bool isPendingDestroy,
        bool hasRuntimeIngredients,
        int recipeIngredientCount,
        int capturedRecipeIngredientCount,
        int nodeIngredientLinkCount,
        int capturedNodeIngredientLinkCount,
        BlueprintItemRequirementSnapshot[] items)
    {
        NetworkId = networkId;
        RecipeId = recipeId;
        IsActive = isActive;
        IsPendingDestroy = isPendingDestroy;
        HasRuntimeIngredients = hasRuntimeIngredients;
        RecipeIngredientCount = recipeIngredientCount;
        CapturedRecipeIngredientCount = capturedRecipeIngredientCount;
        NodeIngredientLinkCount = nodeIngredientLinkCount;
        CapturedNodeIngredientLinkCount = capturedNodeIngredientLinkCount;
        // This wraps the caller's array without copying, as in BlueprintProgressSnapshot.
        Items = Array.AsReadOnly(items);
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public ulong NetworkId { get; }
    public int RecipeId { get; }
    public bool IsActive { get; }
    public bool IsPendingDestroy { get; }
    /// <summary>False when the runtime ingredient values could not be read.</summary>
    public bool HasRuntimeIngredients { get; }
    /// <summary>Native recipe ingredient count.</summary>
    public int RecipeIngredientCount { get; }
    /// <summary>Number of recipe ingredients that were captured.</summary>
    public int CapturedRecipeIngredientCount { get; }
    /// <summary>Declared runtime node-ingredient links.</summary>
    public int NodeIngredientLinkCount { get; }
    /// <summary>Number of node-ingredient links that were captured.</summary>
    public int CapturedNodeIngredientLinkCount { get; }
    /// <summary>
    /// A list is truncated only when fewer entries were captured than declared, e.g. 12 recipe
    /// ingredients with 8 captured. A captured count equal to or above the declared one reads as
    /// not truncated.
    /// </summary>
    public bool RecipeIngredientsTruncated
        => CapturedRecipeIngredientCount < RecipeIngredientCount;
    public bool NodeIngredientsTruncated
        => CapturedNodeIngredientLinkCount < NodeIngredientLinkCount;
    public bool IsTruncated
        => RecipeIngredientsTruncated || NodeIngredientsTruncated;
    public IReadOnlyList<BlueprintItemRequirementSnapshot> Items { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// Aggregates one item across its recipe entries and node links.
/// </summary>
public sealed class BlueprintItemRequirementSnapshot
{
    internal BlueprintItemRequirementSnapshot(
        int itemId,
        int recipeEntryCount,
        long recipeDeclaredCount,
        long recipeDisabledCount,
        int nodeLinkCount,
        long nodeDeclaredCount,
        long nodeDisabledCount,
        long nodeAppliedCount,
        long nodeTotalCount,
        long nodeRemainingCount,
        bool hasNegativeCounts)
    {
        ItemId = itemId;
        RecipeEntryCount = recipeEntryCount;
        RecipeDeclaredCount = recipeDeclaredCount;
        RecipeDisabledCount = recipeDisabledCount;
        NodeLinkCount = nodeLinkCount;
        NodeDeclaredCount = nodeDeclaredCount;
        NodeDisabledCount = nodeDisabledCount;
        NodeAppliedCount = nodeAppliedCount;
        NodeTotalCount = nodeTotalCount;
        NodeRemainingCount = nodeRemainingCount;
        // HasNegativeCounts is passed in, not recomputed from the totals above.
        HasNegativeCounts = hasNegativeCounts;
    }
    /// <summary>Item ID of this requirement.</summary>
    public int ItemId { get; }
    public int RecipeEntryCount { get; }
    public long RecipeDeclaredCount { get; }
    public long RecipeDisabledCount { get; }
    /// <summary>Declared runtime node links for this item.</summary>
    public int NodeLinkCount { get; }
    public long NodeDeclaredCount { get; }
    public long NodeDisabledCount { get; }
    public long NodeAppliedCount { get; }
    public long NodeTotalCount { get; }
    public long NodeRemainingCount { get; }
    /// <summary>True if any per-item total is negative.</summary>
    public bool HasNegativeCounts { get; }
}

/// <summary>A copied native BlueprintPlacementController relocation phase and server-player native reference proof.</summary>
public sealed class BlueprintRelocationSnapshot
{
    internal BlueprintRelocationSnapshot(
        BlueprintRelocationState state,
        ulong playerNetworkId,
        ulong proxyNetworkId,
        int requestedRecipeId,
        int proxyRecipeId,
        int? heldRecipeId,
        bool? heldRecipeMatchesRequested)
    {
        // HeldRecipeMatchesRequested is stored as given and is null when no result is known.
        // HasHeldRecipe depends only on HeldRecipeId.
        State = state;
        PlayerNetworkId = playerNetworkId;
        ProxyNetworkId = proxyNetworkId;
        RequestedRecipeId = requestedRecipeId;
        ProxyRecipeId = proxyRecipeId;
        HeldRecipeId = heldRecipeId;
        HeldRecipeMatchesRequested = heldRecipeMatchesRequested;
    }
    /// <summary>Native controller phase.</summary>
    public BlueprintRelocationState State { get; }
    /// <summary>Unchanged owning actor-source identifier.</summary>
    public ulong PlayerNetworkId { get; }
    /// <summary>Network identity of the movable proxy.</summary>
    public ulong ProxyNetworkId { get; }
    /// <summary>Requested blueprint recipe.</summary>
    public int RequestedRecipeId { get; }
    /// <summary>Recipe ID in the copied movable proxy.</summary>
    public int ProxyRecipeId { get; }
    /// <summary>Whether a held recipe ID was captured.</summary>
    public bool HasHeldRecipe => HeldRecipeId.HasValue;
    /// <summary>Recipe ID in the server player's native-held blueprint item, when present.</summary>
    public int? HeldRecipeId { get; }
    /// <summary>Whether the held recipe matches the requested one, when known.</summary>
    public bool? HeldRecipeMatchesRequested { get; }
}

/// <summary>A snapshot of one native golf cart and its connected slot network IDs.</summary>
public sealed class GolfCartSnapshot
{
    internal GolfCartSnapshot(
        EntitySnapshot entity,
        GolfCartKind kind,
        ulong[] slotIds)
    {
        Entity = entity;
        Kind = kind;
        // This wraps slotIds without copying, so the caller must not reuse that array.
        ConnectedSlotNetworkIds = Array.AsReadOnly(slotIds);
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public EntitySnapshot Entity { get; }
    public GolfCartKind Kind { get; }
    /// <summary>Network IDs of the connected slots.</summary>
    public IReadOnlyList<ulong> ConnectedSlotNetworkIds { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>A conservative snapshot of one native golf cart's runtime movement state.</summary>
public sealed class GolfCartDynamicsSnapshot
{
    internal GolfCartDynamicsSnapshot(
        EntitySnapshot entity,
        GolfCartKind kind,
        Vector3 velocity,
        float steeringWheelRotation,
        float power,
        float frontLeftWheelRpm,
        float frontRightWheelRpm,
        float backLeftWheelRpm,
        float backRightWheelRpm)
    {
        Entity = entity;
        Kind = kind;
        // Velocity, steering, power and wheel rpm are copies taken at construction and do not
        // follow the live cart.
        Velocity = velocity;
        SteeringWheelRotation = steeringWheelRotation;
        Power = power;
        FrontLeftWheelRpm = frontLeftWheelRpm;
        FrontRightWheelRpm = frontRightWheelRpm;
        BackLeftWheelRpm = backLeftWheelRpm;
        BackRightWheelRpm = backRightWheelRpm;
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public EntitySnapshot Entity { get; }
    public GolfCartKind Kind { get; }
    /// <summary>Copied velocity.</summary>
    public Vector3 Velocity { get; }
    /// <summary>Current steering wheel rotation.</summary>
    public float SteeringWheelRotation { get; }
    public float Power { get; }
    /// <summary>Copied wheel rpm values.</summary>
    public float FrontLeftWheelRpm { get; }
    public float FrontRightWheelRpm { get; }
    public float BackLeftWheelRpm { get; }
    public float BackRightWheelRpm { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>A conservative snapshot of one native log sled and its translation controller.</summary>
public sealed class LogSledSnapshot
{
    internal LogSledSnapshot(
        EntitySnapshot entity,
        ulong translationControllerNetworkId)
    {
        Entity = entity;
        // This is the Bolt network ID of the sled's TranslationController, kept separately from
        // Entity.
        TranslationControllerNetworkId = translationControllerNetworkId;
        ObservedAt = DateTimeOffset.UtcNow;
    }
    public EntitySnapshot Entity { get; }
    /// <summary>Bolt network ID of the sled's TranslationController.</summary>
    public ulong TranslationControllerNetworkId { get; }
    public DateTimeOffset ObservedAt { get; }
}
