/*
 * Declares the status, outcome and kind enums used across the Sons integration: hook installation,
 * reads and sends, Bolt networking and migration phases, companion orders, construction, crafting,
 * enrollment, environment and golf carts. Most are plain int enums numbered by position. A few set
 * a byte base type or explicit values, which changes their storage size or their default. Several
 * enums share member names such as WrongThread, NotServer and Unavailable, but they are distinct
 * types and need an explicit cast to convert.
 */
using System;
using RedLoader;

namespace Dortelio.Sons;

/// <summary>
/// Success is the zero value, so a default-initialized status reads as Success, while Truncated and
/// Incomplete are separate non-success results.
/// </summary>
public enum ActiveNpcReadStatus
{
    Success,
    Truncated,
    Incomplete,
    InvalidQuery,
    Unavailable,
    WrongThread,
    NotServer,
    BindingChanged,
    Failed
}

/// <summary>
/// Most hook status enums here share these five members in this order, so their numbers match:
/// admin request, blob, Bolt state, companion, construction, construction sync, dismember hit and
/// free-form. They remain separate types, however.
/// </summary>
public enum ActorItemHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum ActorItemOperation
{
    Give,
    Request
}

public enum AdminRequestHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum AudioPlaybackReadStatus
{
    Success,
    Partial,
    NotReady,
    WrongThread,
    Busy,
    NotRetained,
    ReleaseSubmitted,
    CleanupPending,
    StaleHandle,
    Failed
}

/// <summary>
/// Values are explicit, with Unknown at -1. Because Playing is 0, a default-initialized value reads
/// as Playing, not Unknown. Starting and Stopping are numbered after Stopped.
/// </summary>
public enum AudioPlaybackState
{
    Unknown = -1,
    Playing = 0,
    Sustaining = 1,
    Stopped = 2,
    Starting = 3,
    Stopping = 4
}

/// <summary>
/// Ok is zero, and the rest follow by position up to AuthTicketNetworkIdentityFailure at 10, so
/// reordering members changes every later number.
/// </summary>
public enum AuthSessionResponse
{
    Ok,
    UserNotConnectedToSteam,
    NoLicenseOrExpired,
    VacBanned,
    LoggedInElsewhere,
    VacCheckTimedOut,
    AuthTicketCanceled,
    AuthTicketInvalidAlreadyUsed,
    AuthTicketInvalid,
    PublisherIssuedBan,
    AuthTicketNetworkIdentityFailure
}

/// <summary>
/// The byte base type makes this one byte wide in fields and arrays; None is zero and the default.
/// </summary>
public enum BallisticImpactSound : byte
{
    None,
    HardSurface,
    Flesh,
    Wood
}

/// <summary>
/// Unavailable, not Success, is zero here, so a default-initialized value reads as Unavailable,
/// unlike most read-status enums in this file.
/// </summary>
public enum BallisticReadStatus
{
    Unavailable,
    Success,
    WrongThread,
    NotServer,
    WorldUnavailable,
    InvalidRequest,
    LimitReached,
    Busy,
    SettingsUnavailable,
    ItemUnavailable,
    PrefabUnavailable,
    InvalidProfile,
    ContextChanged,
    Failed
}

public enum BlobHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum BlueprintRelocationState
{
    AuthoritativeIdle,
    RegisteredRecipe,
    Inconsistent
}

public enum BoltCommandReadKind
{
    Input,
    Result
}

public enum BoltCorrectionApplyResult
{
    None,
    Applied,
    Unchanged,
    Rejected,
    Unconfirmed
}

public enum BoltCorrectionStatus
{
    Ready,
    Pending,
    PeerApplied,
    PeerUnchanged,
    PeerRejected,
    Uncertain,
    TimedOut,
    Retired
}

/// <summary>
/// Unlike the five-member hook statuses, this enum has no Installing member, so Installed is 2 and
/// Failed is 3 rather than 3 and 4. A numeric cast between the two shapes therefore lands on
/// different names.
/// </summary>
public enum BoltEntityHookStatus
{
    NotAttempted,
    Disabled,
    Installed,
    Failed
}

public enum BoltEntityOutcome
{
    ReturnedUnchanged,
    ReturnedChanged,
    ReturnedSnapshotUnavailable,
    Skipped,
    Faulted
}

public enum BoltEventHookStatus
{
    NotAttempted,
    Disabled,
    Installed,
    Failed
}

public enum BoltEventOrigin
{
    ServerLocal,
    RemoteConnection
}

public enum BoltFieldReadStatus
{
    Success,
    UnknownField,
    UnsupportedType,
    TooLarge,
    Failed,
    CallbackClosed,
    WrongThread,
    UnknownEventType,
    ContextChanged
}

public enum BoltMigrationAdmission
{
    Pending,
    Ready,
    Rejected
}

/// <summary>
/// Rejected is the zero value, so a default reads as Rejected;
/// IBoltMigrationReferenceRepair.TryRepair returns this type.
/// </summary>
public enum BoltMigrationMutationResult
{
    Rejected,
    Unchanged,
    Applied,
    Unconfirmed
}

/// <summary>
/// Numbering starts at 1, so zero, the default of any field of this type, names no member.
/// </summary>
public enum BoltMigrationReceiptKind
{
    Ready = 1,
    Retired = 2,
    Recreated = 3,
    Repaired = 4,
    Aborted = 5
}

public enum BoltMigrationReferenceKind
{
    Entity,
    NetworkId
}

/// <summary>
/// Admission, factory, plan participant, replica lifecycle and player adapter calls all take this
/// role, so one implementation can branch on Source, Destination or Observer.
/// </summary>
public enum BoltMigrationRole
{
    Source,
    Destination,
    Observer
}

public enum BoltMigrationSendResult
{
    Rejected,
    Queued,
    Unconfirmed
}

/// <summary>
/// Values follow declaration order, from Preparing at 0 to InitializingReplacement at 8.
/// </summary>
public enum BoltMigrationStatus
{
    Preparing,
    Prepared,
    Retired,
    Recreated,
    ReferencesRepaired,
    Completed,
    Aborted,
    Unconfirmed,
    InitializingReplacement
}

public enum BoltPropertyDecision
{
    Accept,
    Rollback,
    ServerValue
}

/// <summary>
/// Unsupported is zero, so a default value names no scalar type; only Boolean, Int32 and Single are
/// named.
/// </summary>
public enum BoltScalarKind
{
    Unsupported,
    Boolean,
    Int32,
    Single
}

public enum BoltStateClaimStatus
{
    NoUpdate,
    KnownIncoming,
    UnknownIncoming,
    ClaimsLocallyOwnedEntity,
    Unparsed
}

public enum BoltStateHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum BuildingActionStatus
{
    Rejected,
    Unavailable,
    Registered,
    Ready,
    PlacementStarted,
    Submitted,
    PlacementCancelled,
    Removed,
    Failed,
    ImportStarted
}

public enum BuildingPlanKind
{
    BlueprintItem,
    CustomBlueprint,
    BlueprintFile
}

/// <summary>
/// Empty is the zero value, so a default-initialized seat reads as Empty.
/// </summary>
public enum CartSeatKind
{
    Empty,
    DriverGhost,
    Player,
    VailActor
}

public enum ChatRequestOrigin
{
    GameChat,
    ClientCommand
}

/// <summary>
/// As in ClientCommandSendResult and DatagramSendResult, Queued is the zero value here, so a
/// default-initialized result reads as Queued.
/// </summary>
public enum ChatSendResult
{
    Queued,
    Unavailable,
    WrongThread,
    NotServer,
    SessionUnavailable,
    InvalidMessage,
    Failed,
    DeliveryUncertain,
    UnsupportedTracking
}

/// <summary>
/// The first five members match CommandStatus in name and value. NotFound (5) and RejectedByPolicy
/// (6) have no counterpart there, so a cast from these values into CommandStatus gives numbers with
/// no name.
/// </summary>
public enum ClientCommandOutcome
{
    Succeeded,
    InvalidArguments,
    Denied,
    Unavailable,
    Failed,
    NotFound,
    RejectedByPolicy
}

public enum ClientCommandProgress
{
    Sending,
    Queued,
    SendUncertain,
    ServerReported,
    TimedOut,
    ServerUnavailable,
    Unavailable
}

public enum ClientCommandSendResult
{
    Queued,
    Unavailable,
    WrongThread,
    InvalidCommand,
    NotClient,
    ServerUnavailable,
    Unsupported,
    PendingLimitReached,
    SequenceExhausted,
    Failed,
    SendUncertain
}

public enum CloudState
{
    Idle,
    GrowingClouds,
    ReducingClouds,
    Raining
}

/// <summary>
/// There are 24 members numbered 0 to 23, from Success to InvalidDamageNode; Miss, at 1, is a
/// separate result from Success.
/// </summary>
public enum CollisionReadStatus
{
    Success,
    Miss,
    Unavailable,
    WrongThread,
    NotServer,
    WorldUnavailable,
    InvalidQuery,
    LimitReached,
    Busy,
    StaleHit,
    HitChanged,
    EntityUnavailable,
    PlayerMismatch,
    BindingChanged,
    Failed,
    SurfaceUnavailable,
    InvalidMaterial,
    BufferFull,
    UnsupportedProfile,
    ReceiverUnavailable,
    ReceiverUnsupported,
    ReceiverAmbiguous,
    ReceiverChanged,
    InvalidDamageNode
}

public enum CollisionTriggers
{
    Ignore,
    Collide
}

public enum CommandReplyChannel
{
    NegotiatedNotice,
    GameChat,
    InlineOnly
}

public enum CommandStatus
{
    Succeeded,
    InvalidArguments,
    Denied,
    Unavailable,
    Failed
}

/// <summary>
/// Unavailable is zero and is separate from Absent, so a default-initialized value does not report
/// the detail as absent.
/// </summary>
public enum CompanionDetailStatus
{
    Unavailable,
    Absent,
    Available
}

public enum CompanionDropMode
{
    DropHere,
    GiveToMe,
    FollowMe,
    FillHolder,
    FillLogSled
}

public enum CompanionHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum CompanionJobStatus
{
    Queued,
    Submitted,
    Resting,
    NativeEnded,
    Refused,
    Cancelled,
    ContextLost,
    Uncertain,
    Expired,
    Rejected
}

public enum CompanionObservationKind
{
    OrderSelectionReturned,
    OrderRunReturned,
    FollowOrderReturned,
    CompletionReturned,
    RefusalReturned
}

public enum CompanionOrderKind
{
    Other,
    Get,
    Build,
    Stay,
    ClearArea,
    MaintainBase
}

public enum CompanionReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    NotServer,
    TargetUnavailable,
    ContextChanged,
    Failed
}

public enum CompanionValidationStatus
{
    Valid,
    SessionUnavailable,
    PlayerUnavailable,
    PlayerMismatch,
    TargetUnavailable,
    TargetNotServerOwned,
    InvalidRouting,
    InvalidEvent,
    InvalidOrder,
    InvalidSubtype,
    OrderDataUnavailable,
    ContextChanged,
    Failed,
    DecisionClosed
}

public enum CompletionSourceKind
{
    IngredientAddition,
    CompletionCommand
}

public enum ConnectionReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    NotServer,
    SessionUnavailable,
    TransportUnavailable,
    Failed
}

public enum ConstructionCallOutcome
{
    Unavailable,
    Returned,
    Skipped,
    Faulted
}

public enum ConstructionHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum ConstructionResultReadStatus
{
    Available,
    Unavailable,
    Failed
}

public enum ConstructionSnapshotRequestStatus
{
    Requested,
    Unavailable,
    WrongThread,
    NotClient,
    Busy,
    Failed,
    RequestUncertain
}

public enum ConstructionSyncHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum ControlResult
{
    Success,
    Unavailable,
    WrongThread,
    AlreadyStarting,
    InvalidPayload,
    PeerUnavailable,
    IncompatibleConfiguration,
    SendLimitReached,
    Failed
}

public enum ControlState
{
    Disabled,
    Selected,
    Active,
    Failed
}

public enum CoroutineOutcome
{
    Completed,
    Interrupted,
    Faulted
}

public enum CraftState
{
    Reserved,
    RemovingIngredients,
    DeliveringResults,
    Applied,
    Unconfirmed
}

/// <summary>
/// This enum is internal, unlike the public crafting enums around it, so it stays inside this
/// assembly.
/// </summary>
internal enum CraftVariantDisposition
{
    Consume,
    ReturnReusable,
    Result,
    Ingredient
}

public enum CraftingExecutionOutcome
{
    Refused,
    Pending,
    Completed,
    Unconfirmed
}

public enum CraftingPlanKind
{
    CraftResult,
    Recipe,
    IngredientCheck
}

public enum CraftingTransferKind
{
    StageIngredient,
    ReturnIngredient,
    CollectResult
}

public enum DatagramSendResult
{
    Queued,
    Unavailable,
    WrongThread,
    InvalidPayload,
    PeerUnavailable,
    NotEnrolled,
    WindowFull,
    Failed
}

public enum DisconnectResult
{
    Requested,
    Unavailable,
    WrongThread,
    NotServer,
    SessionUnavailable,
    AlreadyAttempted,
    Failed,
    InvalidMessageKey
}

public enum DismemberHitHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

/// <summary>
/// Fourteen internal routes, numbered from Events at 0 to Notices at 13.
/// </summary>
internal enum DispatchRoute
{
    Events,
    Chat,
    LootSpawns,
    WorldLocators,
    ConstructionIngredients,
    ConstructionCompletion,
    Vehicles,
    FreeFormAuthority,
    PlayerSpawns,
    PlayerHits,
    PlayerRevives,
    Inventory,
    Sleep,
    Notices
}

/// <summary>
/// Forward is the zero value, so a default-initialized verdict is Forward.
/// </summary>
internal enum DispatchVerdict
{
    Forward,
    Reject,
    Retain
}

public enum EnrollmentEndReason
{
    None,
    TransportUnavailable,
    Expired,
    IncompatibleCapabilities,
    InvalidMessage,
    RemoteRejected,
    SendFailed,
    HostAnsweredLate
}

/// <summary>
/// This enum is byte-sized with explicit values 1 to 4, so zero names no message kind. A byte of 0
/// or above 4 still casts to this type without error but matches no member.
/// </summary>
internal enum EnrollmentMessageKind : byte
{
    Challenge = 1,
    Response = 2,
    Accepted = 3,
    Rejected = 4
}

public enum EnrollmentReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    PeerUnavailable,
    Failed
}

/// <summary>
/// This enum is byte-sized, and None is zero, so a default-initialized byte reads as no rejection.
/// </summary>
internal enum EnrollmentRejection : byte
{
    None,
    IncompatibleCapabilities,
    InvalidMessage,
    Expired
}

public enum EnrollmentState
{
    Pending,
    Enrolled,
    Retired,
    HostNotParticipating
}

public enum EntityControlOutcome
{
    Rejected,
    NoChange,
    Revoked,
    Unconfirmed,
    Assigned
}

public enum EnvironmentReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    ClockUnavailable,
    WeatherUnavailable,
    Failed,
    SeasonUnavailable,
    TemperatureUnavailable
}

public enum EquipmentIntentState
{
    Pending,
    Accepted,
    Settled,
    Refused,
    Unconfirmed
}

public enum EquipmentIntentSubmission
{
    Native,
    Deferred,
    Submitted,
    Refused,
    Unconfirmed
}

public enum FieldInspectionStatus
{
    Inspected,
    InvalidSignature,
    UnsupportedSignature,
    SignatureLimitExceeded,
    MemberMissing,
    Ambiguous,
    InspectionFailed
}

public enum FreeFormCoordinateFrame
{
    World,
    TargetStructure,
    PickupParent
}

public enum FreeFormFeedbackStatus
{
    NotRequested,
    Pending,
    Unavailable,
    Queued,
    SendUncertain,
    Failed
}

public enum FreeFormHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

/// <summary>
/// Support1 through Support4 take the values 2 to 5 in sequence after Target and Editing.
/// </summary>
public enum FreeFormSelectionKind
{
    Target,
    Editing,
    Support1,
    Support2,
    Support3,
    Support4
}

public enum FreeFormStructureLinkReadStatus
{
    Empty,
    Observed,
    Unavailable
}

/// <summary>
/// Values are explicit and skip numbers (0, 1, 2, 4, 16, 32). Without a [Flags] attribute, ToString
/// on a combination such as 5 prints the number rather than joined names.
/// </summary>
public enum GameRole
{
    Unknown = 0,
    Guest = 1,
    Banned = 2,
    Trusted = 4,
    Admin = 16,
    Owner = 32
}

public enum GolfCartConnectionObservation
{
    Unknown,
    ConnectionObserved,
    NoConnectionObserved
}

public enum GolfCartKind
{
    Cart,
    Ghost
}

public enum GolfCartSlotReferenceStatus
{
    Unavailable,
    NoReference,
    Unresolved,
    Resolved
}
