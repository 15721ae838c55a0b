/*
 * Holds the objects that storage policy handlers see: StorageSlotSnapshot is an immutable view of
 * one container slot, stamped with the time it was built; ServerStorageState pairs the add-hook
 * and remove-hook statuses with their detail text; StorageRequest describes one pending add or
 * remove. A StorageRequest remembers the thread that constructed it. Until Close is called, only
 * that thread can read the target through ServerStorage or mark the request rejected. After Close,
 * reads answer RequestClosed and Reject answers false, so a handler that keeps the object cannot
 * act on it later.
 */
using System;

namespace Dortelio.Sons;

/// <summary>
/// Describes one slot in a storage container.
/// </summary>
public sealed class StorageSlotSnapshot
{
    /// <summary>
    /// Every value is stored as passed. The nullable item fields stay null when the caller has no
    /// value for them, and the itemCount, maximumCount and uniqueInstanceCount parameters land in
    /// the Native-prefixed properties.
    /// </summary>
    internal StorageSlotSnapshot(
        ulong targetNetworkId,
        int prefabId,
        bool isServerOwned,
        StorageKind kind,
        bool isBusy,
        int requestedSlotIndex,
        int nativeSlotIndex,
        int slotCount,
        int replicatedSlotCount,
        int? itemId,
        bool? hasItemEntry,
        int? itemCount,
        int? maximumCount,
        int? uniqueInstanceCount)
    {
        TargetNetworkId = targetNetworkId;
        PrefabId = prefabId;
        IsServerOwned = isServerOwned;
        Kind = kind;
        IsBusy = isBusy;
        RequestedSlotIndex = requestedSlotIndex;
        NativeSlotIndex = nativeSlotIndex;
        SlotCount = slotCount;
        ReplicatedSlotCount = replicatedSlotCount;
        ItemId = itemId;
        HasItemEntry = hasItemEntry;
        NativeItemCount = itemCount;
        NativeMaximumCount = maximumCount;
        NativeUniqueInstanceCount = uniqueInstanceCount;
        // CapturedAt is taken here, so it marks when this snapshot object was built, which can
        // differ from the ReceivedAt of the request that asked for it.
        CapturedAt = DateTimeOffset.UtcNow;
    }

    public ulong TargetNetworkId { get; }
    public int PrefabId { get; }
    public bool IsServerOwned { get; }
    public StorageKind Kind { get; }
    public bool IsBusy { get; }
    public int RequestedSlotIndex { get; }
    public int NativeSlotIndex { get; }
    public int SlotCount { get; }
    public int ReplicatedSlotCount { get; }
    public int? ItemId { get; }
    public bool? HasItemEntry { get; }
    public int? NativeItemCount { get; }
    public int? NativeMaximumCount { get; }
    public int? NativeUniqueInstanceCount { get; }
    public DateTimeOffset CapturedAt { get; }
}

/// <summary>
/// Installation state of the storage add and remove hooks.
/// </summary>
public sealed class ServerStorageState
{
    internal ServerStorageState(
        StorageHookStatus addStatus,
        string addDetail,
        StorageHookStatus removeStatus,
        string removeDetail)
    {
        AddStatus = addStatus;
        AddDetail = addDetail;
        RemoveStatus = removeStatus;
        RemoveDetail = removeDetail;
    }

    public StorageHookStatus AddStatus { get; }
    public string AddDetail { get; }
    public StorageHookStatus RemoveStatus { get; }
    public string RemoveDetail { get; }
}

/// <summary>
/// Identifies one candidate storage change before native state is mutated.
/// </summary>
public sealed class StorageRequest
{
    /// <summary>
    /// Written only by Reject through Volatile.Write and read through Volatile.Read in IsRejected;
    /// once set it is never cleared.
    /// </summary>
    private bool _rejected;
    // Bolt callbacks run on the Unity thread. A handler that retains this object and calls from another
    // thread gets a negative result rather than locking or mutating game state from the wrong owner.
    private readonly int _dispatchThreadId = System.Environment.CurrentManagedThreadId;
    /// <summary>
    /// Starts true and is turned off only by Close; both inspection methods and Reject check it
    /// after the thread test.
    /// </summary>
    private bool _acceptingDecisions = true;

    internal StorageRequest(
        StorageOperation operation,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ulong requestedTargetNetworkId,
        int requestedItemId,
        int? requestedInstanceItemId,
        int requestedCount,
        int requestedStorageSlotIndex,
        ServerSession sourceSession)
    {
        Operation = operation;
        SourceConnectionId = sourceConnectionId;
        SourceSession = sourceSession;
        RegisteredSteamId = registeredSteamId;
        RequestedTargetNetworkId = requestedTargetNetworkId;
        RequestedItemId = requestedItemId;
        RequestedInstanceItemId = requestedInstanceItemId;
        RequestedCount = requestedCount;
        RequestedStorageSlotIndex = requestedStorageSlotIndex;
        // Timestamped at construction, before any handler has seen the request.
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    public StorageOperation Operation { get; }
    public uint? SourceConnectionId { get; }
    public ServerSession SourceSession { get; }
    public ulong? RegisteredSteamId { get; }
    public ulong RequestedTargetNetworkId { get; }
    public int RequestedItemId { get; }
    public int? RequestedInstanceItemId { get; }
    public int RequestedCount { get; }
    public int RequestedStorageSlotIndex { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => System.Threading.Volatile.Read(ref _rejected);

    /// <summary>
    /// The thread is checked first, so a call from another thread reports WrongThread even after
    /// the request is closed. On the dispatch thread, an open request delegates to ServerStorage
    /// and a closed one returns RequestClosed with snapshot left null.
    /// </summary>
    public StorageReadStatus InspectTargetSlot(out StorageSlotSnapshot snapshot)
    {
        snapshot = null;
        if (System.Environment.CurrentManagedThreadId != _dispatchThreadId)
        {
            return StorageReadStatus.WrongThread;
        }

        return _acceptingDecisions
            ? ServerStorage.InspectTargetSlot(this, out snapshot)
            : StorageReadStatus.RequestClosed;
    }

    /// <summary>
    /// Reads the contents of the target storage, bounded by the requested slot and per-slot item limits.
    /// </summary>
    public StorageReadStatus InspectTargetContents(
        out StorageContentsSnapshot snapshot,
        int maximumSlots = 16,
        int maximumItemsPerSlot = 64)
    {
        // The snapshot is cleared before any check, so every non-success path returns it as null.
        // The two limits go to ServerStorage unchanged, with 16 slots and 64 items per slot when
        // the caller omits them.
        snapshot = null;
        if (System.Environment.CurrentManagedThreadId != _dispatchThreadId)
        {
            return StorageReadStatus.WrongThread;
        }

        return _acceptingDecisions
            ? ServerStorage.InspectTargetContents(this, maximumSlots, maximumItemsPerSlot, out snapshot)
            : StorageReadStatus.RequestClosed;
    }

    /// <summary>
    /// Marks this request to be rejected. Only allowed on the dispatch thread while handlers run.
    /// </summary>
    public bool Reject()
    {
        // Both conditions return false without writing, so a late or cross-thread call leaves
        // IsRejected as it was; repeated calls on the open dispatch thread each return true.
        if (System.Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
        {
            return false;
        }

        System.Threading.Volatile.Write(ref _rejected, true);
        return true;
    }

    internal void Close()
    {
        // Nothing in the class sets the flag back to true, so a closed request stays closed.
        _acceptingDecisions = false;
    }
}
