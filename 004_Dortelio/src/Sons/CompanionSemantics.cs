/*
 * Holds one incoming companion order request so handlers on the thread that created it can either
 * demand a valid native verdict, reject only proven-invalid ones, or just query the validator.
 * Rejection is sticky, and Close ends all further decisions by clearing the flag that CanDecide
 * checks and dropping the validator. The remaining types are immutable records: a before/after
 * observation of a companion, snapshots of its state and active order, and an order reference
 * compared by native pointers.
 */
using System;
using System.Threading;
using Bolt;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Gameplay;

namespace Dortelio.Sons;

public sealed class CompanionRequest
{
    /// <summary>
    /// Captured when the request is constructed; CanDecide compares against it, so calls from any
    /// other thread get DecisionClosed or false and change nothing.
    /// </summary>
    private readonly int _dispatchThread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Cleared by Close together with _acceptingDecisions, and every invocation is guarded by
    /// CanDecide, so the null-forgiving calls only run before Close.
    /// </summary>
    private Func<CompanionValidationStatus>? _validate;
    private bool _rejected;
    /// <summary>
    /// These two flags record which policy a handler asked for; PassesRequiredValidation later
    /// replays the stricter one, and ValidationRequired is true if either was set.
    /// </summary>
    private bool _requireValid;
    private bool _requireNotInvalid;
    private bool _acceptingDecisions = true;

    internal CompanionRequest(
        uint sourceConnectionId,
        ServerSession session,
        ulong targetId,
        ulong playerId,
        int eventType,
        int orderType,
        int subtype1,
        int subtype2,
        int targets,
        Func<CompanionValidationStatus> validate)
    {
        SourceConnectionId = sourceConnectionId;
        SourceSession = session;
        RequestedTargetNetworkId = targetId;
        RequestedPlayerNetworkId = playerId;
        RequestedEventType = eventType;
        RequestedOrderType = orderType;
        RequestedSubType1 = subtype1;
        RequestedSubType2 = subtype2;
        RoutingTargets = targets;
        ReceivedAt = DateTimeOffset.UtcNow;
        _validate = validate;
    }

    public uint SourceConnectionId { get; }
    public ServerSession SourceSession { get; }
    public ulong RequestedTargetNetworkId { get; }
    public ulong RequestedPlayerNetworkId { get; }
    public int RequestedEventType { get; }
    public int RequestedOrderType { get; }
    public int RequestedSubType1 { get; }
    public int RequestedSubType2 { get; }
    public int RoutingTargets { get; }
    public DateTimeOffset ReceivedAt { get; }
    /// <summary>
    /// Volatile read pairs with the volatile write in Reject so readers on other threads see the
    /// flag once it is set.
    /// </summary>
    public bool IsRejected => Volatile.Read(ref _rejected);
    internal bool ValidationRequired => _requireValid || _requireNotInvalid;

    /// <summary>
    /// Exactly these six statuses count as invalid; Valid, DecisionClosed and any other status do
    /// not, so a closed request is never treated as proven invalid here.
    /// </summary>
    public static bool IsInvalidVerdict(CompanionValidationStatus status)
    {
        return status is CompanionValidationStatus.PlayerMismatch
            or CompanionValidationStatus.TargetNotServerOwned
            or CompanionValidationStatus.InvalidRouting
            or CompanionValidationStatus.InvalidEvent
            or CompanionValidationStatus.InvalidOrder
            or CompanionValidationStatus.InvalidSubtype;
    }

    /// <summary>
    /// Requires an independently proven exact valid native request.
    /// Any other native verdict rejects this candidate.
    /// </summary>
    public CompanionValidationStatus RequireValidNativeRequest()
    {
        if (!CanDecide())
        {
            return CompanionValidationStatus.DecisionClosed;
        }

        _requireValid = true;
        // The validator is run afresh on every call rather than cached; any non-Valid status,
        // including a not-dispatched one, rejects the request.
        var status = _validate!();
        if (status != CompanionValidationStatus.Valid)
        {
            Reject();
        }

        return status;
    }

    /// <summary>
    /// Rejects only a proven invalid native-bound target/order pairing.
    /// Not-dispatched and bounded inapplicable verdicts do not authorize rejection.
    /// </summary>
    public CompanionValidationStatus RejectInvalidNativeRequest()
    {
        if (!CanDecide())
        {
            return CompanionValidationStatus.DecisionClosed;
        }

        _requireNotInvalid = true;
        var status = _validate!();
        // Only the six invalid verdicts reject; inconclusive statuses leave the request standing.
        if (IsInvalidVerdict(status))
        {
            Reject();
        }

        return status;
    }

    /// <summary>
    /// Runs the validator without recording a requirement and without rejecting.
    /// </summary>
    public CompanionValidationStatus CheckNativeRequest()
    {
        return CanDecide()
            ? _validate!()
            : CompanionValidationStatus.DecisionClosed;
    }

    /// <summary>
    /// Replays the recorded policy: the strict path if RequireValidNativeRequest was ever called,
    /// otherwise the lenient path, which also sets _requireNotInvalid. After Close the strict path
    /// sees DecisionClosed and returns false, while the lenient path sees DecisionClosed, which is
    /// not invalid, and returns true.
    /// </summary>
    internal bool PassesRequiredValidation()
    {
        if (_requireValid)
        {
            return RequireValidNativeRequest() == CompanionValidationStatus.Valid;
        }

        return !IsInvalidVerdict(RejectInvalidNativeRequest());
    }

    /// <summary>
    /// Rejection cannot be undone. Returns false without changing anything when called off the
    /// dispatch thread or after Close.
    /// </summary>
    public bool Reject()
    {
        if (!CanDecide())
        {
            return false;
        }

        Volatile.Write(ref _rejected, true);
        return true;
    }

    private bool CanDecide()
    {
        return Environment.CurrentManagedThreadId == _dispatchThread && _acceptingDecisions;
    }

    /// <summary>
    /// After this, every decision method returns DecisionClosed or false, and dropping the delegate
    /// releases whatever it captured.
    /// </summary>
    internal void Close()
    {
        _acceptingDecisions = false;
        _validate = null;
    }
}

/// <summary>
/// Pairs the companion state seen before an event with the state read afterwards; After is nullable
/// and AfterStatus is stored alongside it.
/// </summary>
public sealed class CompanionObservation
{
    internal CompanionObservation(
        CompanionObservationKind kind,
        CompanionSnapshot before,
        CompanionSnapshot? after,
        CompanionReadStatus afterStatus,
        bool? restartAfterRest)
    {
        Kind = kind;
        Before = before;
        After = after;
        AfterStatus = afterStatus;
        RestartAfterRest = restartAfterRest;
    }

    public CompanionObservationKind Kind { get; }
    public CompanionSnapshot Before { get; }
    public CompanionSnapshot? After { get; }
    public CompanionReadStatus AfterStatus { get; }
    public bool? RestartAfterRest { get; }
}

public sealed class CompanionSnapshot
{
    internal CompanionSnapshot(
        ulong networkId,
        CompanionOrderSnapshot? activeOrder,
        int injuredState,
        bool hasNativeActor,
        bool hasInteractingPlayer,
        bool hasFollowTarget,
        bool hasActiveOverride,
        bool hasOrderOverride,
        bool orderOverrideIsActive)
    {
        NetworkId = networkId;
        ActiveOrder = activeOrder;
        InjuredState = injuredState;
        HasNativeActor = hasNativeActor;
        HasInteractingPlayer = hasInteractingPlayer;
        HasFollowTarget = hasFollowTarget;
        HasActiveOverride = hasActiveOverride;
        HasOrderOverride = hasOrderOverride;
        OrderOverrideIsActive = orderOverrideIsActive;
        // Timestamped at construction, so ObservedAt is when this snapshot object was built.
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public ulong NetworkId { get; }
    public CompanionOrderSnapshot? ActiveOrder { get; }
    public int InjuredState { get; }
    public bool HasNativeActor { get; }
    public bool HasInteractingPlayer { get; }
    public bool HasFollowTarget { get; }
    public bool HasActiveOverride { get; }
    public bool HasOrderOverride { get; }
    public bool OrderOverrideIsActive { get; }
    public DateTimeOffset ObservedAt { get; }
}

public sealed class CompanionOrderSnapshot
{
    internal CompanionOrderSnapshot(
        CompanionOrderReference reference,
        CompanionOrderKind kind,
        string name,
        float nativeStartTime,
        bool receivedCompletionCallback,
        int dropLocationType)
    {
        Reference = reference;
        Kind = kind;
        Name = name;
        NativeStartTime = nativeStartTime;
        ReceivedCompletionCallback = receivedCompletionCallback;
        DropLocationType = dropLocationType;
    }

    public CompanionOrderReference Reference { get; }
    public CompanionOrderKind Kind { get; }
    public string Name { get; }
    public float NativeStartTime { get; }
    public bool ReceivedCompletionCallback { get; }
    public int DropLocationType { get; }
}

/// <summary>
/// Keeps the managed wrappers for an entity, its attachment, the companion and its running order,
/// plus the native pointers read from them once at construction.
/// </summary>
public sealed class CompanionOrderReference
{
    private readonly BoltEntity _entity;
    private readonly Entity _attachment;
    private readonly Robby _companion;
    private readonly Robby.RunningRobbyOrder _order;
    private readonly IntPtr _entityPointer;
    private readonly IntPtr _attachmentPointer;
    private readonly IntPtr _companionPointer;
    private readonly IntPtr _orderPointer;

    internal CompanionOrderReference(
        BoltEntity entity,
        Entity attachment,
        Robby companion,
        Robby.RunningRobbyOrder order)
    {
        _entity = entity;
        _attachment = attachment;
        _companion = companion;
        _order = order;
        // Pointers are read here so equality rests on native addresses, and two references built
        // from different wrapper objects compare equal when they point at the same native objects.
        _entityPointer = ((Il2CppObjectBase)entity).Pointer;
        _attachmentPointer = ((Il2CppObjectBase)attachment).Pointer;
        _companionPointer = ((Il2CppObjectBase)companion).Pointer;
        _orderPointer = ((Il2CppObjectBase)order).Pointer;
    }

    public bool RefersToSameOrder(CompanionOrderReference? other)
    {
        // All four pointers must match; a null argument yields false.
        var result = other is not null
            && _entityPointer == other._entityPointer
            && _attachmentPointer == other._attachmentPointer
            && _companionPointer == other._companionPointer
            && _orderPointer == other._orderPointer;
        // Keeps this reference's wrappers and the other reference reachable until the comparison
        // has finished.
        GC.KeepAlive(_entity);
        GC.KeepAlive(_attachment);
        GC.KeepAlive(_companion);
        GC.KeepAlive(_order);
        GC.KeepAlive(other);
        return result;
    }
}
