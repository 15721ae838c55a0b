/*
 * Installs Harmony prefixes on the server callbacks for add-item and remove-item storage events,
 * so subscribers to Receiving can inspect or reject each request before the game handles it.
 * InstallHarmonyPatches runs at most once and records the installing thread as the game thread. It
 * publishes per-operation hook status through an immutable state object that is also registered as
 * a service. Each prefix resolves the sender's connection and Steam ID, builds a StorageRequest,
 * runs handlers in order until one rejects, and then closes the request. InspectTargetSlot and
 * InspectTargetContents copy scalar facts about the targeted storage entity, then re-check the
 * target; if any native binding changed during the read, they return a status instead of data.
 */
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using Dortelio.Loader;
using Sons.Crafting.Structures;
using Sons.Inventory;
using Sons.Multiplayer;
using SonsSdk;
using Steamworks;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>Server-side request context and Harmony policy for storage structures.</summary>
public static class ServerStorage
{
    /// <summary>
    /// Key under which PublishState registers every new ServerStorageState through
    /// Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverStorage";

    /// <summary>Maximum storage slots copied by a diagnostic contents snapshot.</summary>
    public const int MaximumContentsSlots = 64;

    /// <summary>Maximum replicated item groups copied from one native storage slot.</summary>
    public const int MaximumContentsItemsPerSlot = 256;

    /// <summary>Maximum native item-map entries examined by one diagnostic snapshot.</summary>
    public const int MaximumContentsMapEntries = 4096;

    /// <summary>
    /// Zero until the first InstallHarmonyPatches call. Interlocked.Exchange sets it to 1, so later
    /// calls return at once, even when the first call disabled the hooks or one of them failed.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Managed thread id of the thread that installed the hooks; BeforeRequest rejects any request
    /// whose callback runs on a different thread. It stays 0 when installation is skipped, but in
    /// that case no prefix is patched.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// One-shot flag so that ReportDispatchFailure logs only the first dispatch failure.
    /// </summary>
    private static int _reportedDispatchFailure;

    /// <summary>
    /// Replaced as a whole by PublishState rather than mutated, so a reader of State always sees an
    /// add and remove status pair that belonged together.
    /// </summary>
    private static ServerStorageState _state = new ServerStorageState(
        StorageHookStatus.NotAttempted,
        "The add hook has not been installed.",
        StorageHookStatus.NotAttempted,
        "The remove hook has not been installed.");

    /// <summary>Raised on the game thread for each storage request received by the server.</summary>
    public static event Action<StorageRequest>? Receiving;

    /// <summary>Latest hook installation status.</summary>
    public static ServerStorageState State => Volatile.Read(ref _state);

    /// <summary>
    /// The owner thread id is stored before either hook is patched, so a prefix that fires as soon
    /// as its patch lands already compares against the right thread. The add hook is installed
    /// before the remove hook, and a failure of one does not stop the other, because InstallHook
    /// catches its own exceptions.
    /// </summary>
    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string> addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            return;

        // When support is null or SafeForHarmonyPatches is false, both operations are marked
        // Disabled with the same detail and a warning is added; no patch is attempted.
        if (support == null || !support.SafeForHarmonyPatches)
        {
            string detail = support?.Detail
                ?? "Harmony support information is unavailable.";
            PublishState(StorageOperation.Add, StorageHookStatus.Disabled, detail);
            PublishState(StorageOperation.Remove, StorageHookStatus.Disabled, detail);
            addStartupWarning?.Invoke(
                "Server storage policy hooks were not installed: " + detail);
            return;
        }

        // The thread that calls this method is taken to be the game thread for every later
        // callback.
        _ownerThreadId = Environment.CurrentManagedThreadId;

        InstallHook(
            StorageOperation.Add,
            typeof(ItemStorageAddItemEvent),
            nameof(BeforeAdd),
            addStartupWarning);
        InstallHook(
            StorageOperation.Remove,
            typeof(ItemStorageRemoveItemEvent),
            nameof(BeforeRemove),
            addStartupWarning);
    }

    /// <summary>
    /// Moves one operation from Installing to either Installed or Failed. The exception text goes
    /// only to the warning callback; the published Failed detail does not include it.
    /// </summary>
    private static void InstallHook(
        StorageOperation operation,
        Type eventType,
        string prefixName,
        Action<string> addStartupWarning)
    {
        PublishState(
            operation,
            StorageHookStatus.Installing,
            "Registering the storage hook.");
        try
        {
            // Looks up the OnEvent overload whose single parameter is this event type. A null
            // result is turned into MissingMethodException, so it follows the same Failed path as
            // any other registration error.
            MethodInfo onEvent = AccessTools.Method(
                typeof(CoopServerCallbacks),
                nameof(CoopServerCallbacks.OnEvent),
                new[] { eventType });
            if (onEvent == null)
            {
                throw new MissingMethodException(
                    typeof(CoopServerCallbacks).FullName,
                    "OnEvent(" + eventType.Name + ")");
            }

            // Priority.First together with the before list asks Harmony to run this prefix ahead
            // of other prefixes on OnEvent. That way, a rejection here is seen by later prefixes
            // through __runOriginal.
            var prefix = new HarmonyMethod(
                typeof(ServerStorage),
                prefixName)
            {
                priority = Priority.First,
                before = new[] { "sonssdk_harmony" },
            };
            // Both hooks are registered under the same Harmony id, created anew for each call.
            var harmony = new Harmony(
                "com.solmerel.sotf.endnightloader.sons-server-storage");
            harmony.Patch(onEvent, prefix: prefix);
        }
        catch (Exception exception)
        {
            PublishState(
                operation,
                StorageHookStatus.Failed,
                "Storage hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke(
                "Server storage " + operation + " policy hook failed: " + exception);
            return;
        }

        PublishState(
            operation,
            StorageHookStatus.Installed,
            "Storage hook registration succeeded. This is not evidence of a received or blocked request.");
    }

    /// <summary>
    /// Harmony supplies the event argument as __0, and __runOriginal is false when an earlier
    /// prefix already skipped OnEvent. In that case the handlers are not run and false keeps the
    /// skip. Returning false from here drops the event.
    /// </summary>
    private static bool BeforeAdd(
        ItemStorageAddItemEvent __0,
        bool __runOriginal)
        => __runOriginal && BeforeRequest(__0);

    private static bool BeforeRemove(
        ItemStorageRemoveItemEvent __0,
        bool __runOriginal)
        => __runOriginal && BeforeRequest(__0);

    /// <summary>
    /// Returns true to let the game process the event and false to drop it. The checks run in this
    /// order: with no subscribers the event is allowed without a thread check; on the wrong thread
    /// it is rejected; on a non-server it is allowed; otherwise the handlers decide.
    /// </summary>
    private static bool BeforeRequest(Bolt.Event source)
    {
        // The delegate is copied to a local, so an unsubscribe between the null check and the
        // invocation cannot leave it null.
        var handlers = Receiving;
        if (handlers == null)
            return true;
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure(
                "The storage callback ran outside the loader's game thread.");
            return false;
        }

        StorageRequest? request = null;
        // Filled through ref by GetRegisteredClient; used only when no session resolves.
        CSteamID registeredClient = default;
        try
        {
            // This check sits inside the try, so an exception from it leads to rejection rather
            // than escaping into the game callback.
            if (!BoltNetwork.isServer)
                return true;

            BoltConnection? connection = source.RaisedBy;
            // When RaisedBy is null, connectionId stays null and ResolveSource receives null.
            uint? connectionId = connection is not null
                ? connection.ConnectionId
                : null;
            ServerSession? session = ServerSessions.ResolveSource(connection);
            ulong? registeredSteamId = session?.RegisteredSteamId;
            // The session's Steam ID takes precedence. Only when no session resolves is the
            // registered client consulted, and a zero ID is ignored. For example, with no session
            // and a registered ID of 0, registeredSteamId remains null.
            if (session is null
                && connection is not null
                && GameServerManager.GetRegisteredClient(connection, ref registeredClient)
                && registeredClient.m_SteamID != 0)
            {
                registeredSteamId = registeredClient.m_SteamID;
            }

            request = ReadRequest(source, connectionId, registeredSteamId, session);
            // Handlers run in subscription order, and the first rejection stops the loop. With
            // three handlers where the second calls Reject, the third never runs and the event is
            // dropped.
            foreach (Action<StorageRequest> handler in handlers.GetInvocationList())
            {
                handler(request);
                if (request.IsRejected)
                    return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            // A throwing handler or a failed read marks the request rejected, so its own state
            // matches the dropped event; handlers after the one that threw do not run.
            request?.Reject();
            ReportDispatchFailure(
                "Reading storage context or running a policy handler failed (" +
                exception.GetType().FullName + ").");
            return false;
        }
        finally
        {
            // Runs on every exit from the try: allow, reject and exception alike. request is still
            // null if ReadRequest did not complete.
            request?.Close();
        }
    }

    /// <summary>
    /// Anything that is not an add event is cast to a remove event. The two prefixes pass only
    /// those types. Any other type would raise InvalidCastException, which BeforeRequest catches as
    /// a rejection.
    /// </summary>
    private static StorageRequest ReadRequest(
        Bolt.Event source,
        uint? connectionId,
        ulong? registeredSteamId,
        ServerSession? sourceSession)
    {
        if (source is ItemStorageAddItemEvent add)
        {
            return new StorageRequest(
                StorageOperation.Add,
                connectionId,
                registeredSteamId,
                add.GetTargetNetworkIdValue().PackedValue,
                add.ItemId,
                ReadInstanceItemId(add.ItemInstance),
                add.Count,
                add.StorageSlotIndex,
                sourceSession);
        }

        ItemStorageRemoveItemEvent remove = (ItemStorageRemoveItemEvent)source;
        return new StorageRequest(
            StorageOperation.Remove,
            connectionId,
            registeredSteamId,
            remove.GetTargetNetworkIdValue().PackedValue,
            remove.ItemId,
            ReadInstanceItemId(remove.ItemInstance),
            remove.Count,
            remove.StorageSlotIndex,
            sourceSession);
    }

    /// <summary>
    /// Yields null when the token is null, is not an ItemInstanceBoltDataToken (TryCast returns
    /// null on a type mismatch), or carries no item instance.
    /// </summary>
    private static int? ReadInstanceItemId(IProtocolToken? token)
        => ((Il2CppObjectBase?)token)?.TryCast<ItemInstanceBoltDataToken>()
            ?.ItemInstance?._itemID;

    /// <summary>
    /// One moment's view of a resolved storage target. SlotVersion is the slot list's _version at
    /// resolve time, and later reads compare it to detect a list mutation.
    /// </summary>
    private sealed record StorageInspectionTarget(
        BoltEntity Entity,
        Component Component,
        Il2CppSystem.Collections.Generic.List<StructureStorage> Slots,
        IScrewStructureWithStorageState State,
        NetworkArray_Objects<StoredItemsData> ReplicatedSlots,
        int SlotCount,
        int SlotVersion,
        int ReplicatedSlotCount,
        StorageKind Kind,
        bool IsBusy);

    /// <summary>
    /// Reads exact native storage-slot and item-map bindings from the observed
    /// target. The route is evidence-only and creates a new snapshot for each
    /// request; callers must not retain native objects in persisted state.
    /// </summary>
    internal static StorageReadStatus InspectTargetSlot(
        StorageRequest request,
        out StorageSlotSnapshot? snapshot)
    {
        // Cleared first, so every non-success return leaves the out value null.
        snapshot = null;
        try
        {
            ulong packedTargetId = request.RequestedTargetNetworkId;
            StorageReadStatus status = ResolveStorageTarget(
                packedTargetId,
                out StorageInspectionTarget? first);
            if (status != StorageReadStatus.Success || first == null)
                return status;

            BoltEntity entity = first.Entity;
            Component component = first.Component;
            Il2CppSystem.Collections.Generic.List<StructureStorage> slots = first.Slots;
            int actualSlots = first.SlotCount;
            int replicatedSlots = first.ReplicatedSlotCount;
            int requestedSlot = request.RequestedStorageSlotIndex;
            // The index must fit both the native slot list and the replicated array. With 4 native
            // slots and 3 replicated slots, index 3 gives SlotOutOfRange.
            if (requestedSlot < 0 || requestedSlot >= actualSlots
                || requestedSlot >= replicatedSlots)
            {
                return StorageReadStatus.SlotOutOfRange;
            }

            StructureStorage slotObject = slots[requestedSlot];
            if (!IsLiveStorageObject(slotObject))
                return StorageReadStatus.SlotUnavailable;
            if (!MatchesStorageEntity(slotObject._boltEntity, entity))
                return StorageReadStatus.StorageOwnerMismatch;

            // Read the instance manager before the item map and retain native
            // references only for this call. The snapshot contains copied
            // scalar values and cannot extend ownership of native objects.
            int? requestedInstanceItemId = request.RequestedInstanceItemId;
            // All four stay null when the request carries no instance item id. instanceIsKnown set
            // to false means the map lacks that id, and the counts then stay null.
            bool? instanceIsKnown = null;
            int? stackItemCount = null;
            int? maximumStackItems = null;
            int? uniqueInstanceCount = null;
            if (requestedInstanceItemId.HasValue)
            {
                ItemInstanceManager manager = slotObject._itemInstanceManager;
                if (!IsLiveStorageObject(manager))
                    return StorageReadStatus.ItemStateUnavailable;
                Il2CppSystem.Collections.Generic.Dictionary<int, ItemInstanceManager.Items>? items =
                    manager._itemsMap;
                if (items == null || items.WasCollected)
                    return StorageReadStatus.ItemStateUnavailable;

                // The map is keyed by the requested item id; a miss is reported in the snapshot
                // rather than as an error.
                instanceIsKnown = items.TryGetValue(
                    requestedInstanceItemId.Value,
                    out ItemInstanceManager.Items stackItems);
                if (instanceIsKnown == true)
                {
                    if (stackItems == null || stackItems.WasCollected)
                        return StorageReadStatus.ItemStateUnavailable;
                    stackItemCount = stackItems.Count;
                    maximumStackItems = stackItems.MaxCount;

                    Il2CppSystem.Collections.Generic.List<ItemInstance>? uniqueInstances =
                        stackItems.UniqueInstances;
                    // A null UniqueInstances list leaves uniqueInstanceCount null, which keeps "no
                    // list" apart from an empty list with a count of 0.
                    if (uniqueInstances != null)
                    {
                        if (uniqueInstances.WasCollected)
                            return StorageReadStatus.ItemStateUnavailable;
                        int rawCount = uniqueInstances.Count;
                        if (rawCount < 0)
                            return StorageReadStatus.ItemStateUnavailable;
                        uniqueInstanceCount = rawCount;
                    }
                }
            }

            // Built before re-validation but assigned to the out parameter only after the target
            // passes the second lookup.
            var captured = new StorageSlotSnapshot(
                packedTargetId,
                entity.prefabId.Value,
                entity.isOwner,
                first.Kind,
                first.IsBusy,
                requestedSlot,
                slotObject._StorageSlotIndex_k__BackingField,
                actualSlots,
                replicatedSlots,
                requestedInstanceItemId,
                instanceIsKnown,
                stackItemCount,
                maximumStackItems,
                uniqueInstanceCount);

            // A second entity lookup rejects a replaced or detached target and
            // a slot that no longer belongs to it before the snapshot is returned.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
                return StorageReadStatus.NotServer;
            BoltEntity? current = BoltNetwork.FindEntity(new NetworkId(packedTargetId));
            if (!MatchesStorageEntity(current, entity)
                || !IsLiveStorageObject(component)
                || !IsLiveStorageObject(slotObject)
                || !MatchesStorageEntity(slotObject._boltEntity, current))
            {
                return StorageReadStatus.TargetUnavailable;
            }

            snapshot = captured;
            return StorageReadStatus.Success;
        }
        catch (Exception)
        {
            // Any exception, including one from native access, maps to Failed and leaves snapshot
            // null.
            return StorageReadStatus.Failed;
        }
    }

    /// <summary>
    /// Three conditions must all hold: the managed wrapper exists, its native object has not been
    /// collected, and Unity's implicit bool conversion reports the object as not destroyed.
    /// </summary>
    private static bool IsLiveStorageObject(UnityEngine.Object? value)
        => value is not null && !value.WasCollected && value;

    /// <summary>
    /// Two entities match only when both are live and attached, share the same native pointer, and
    /// carry the same packed network id.
    /// </summary>
    private static bool MatchesStorageEntity(
        BoltEntity? candidate,
        BoltEntity expected)
        => IsLiveStorageObject(candidate)
            && IsLiveStorageObject(expected)
            && candidate!.isAttached
            && expected.isAttached
            && candidate.Pointer == expected.Pointer
            && candidate.networkId.PackedValue == expected.networkId.PackedValue;

    /// <summary>
    /// Builds a new state that changes one operation's half and copies the other half from the
    /// current state.
    /// </summary>
    private static void PublishState(
        StorageOperation operation,
        StorageHookStatus status,
        string detail)
    {
        ServerStorageState current = State;
        ServerStorageState next = operation == StorageOperation.Add
            ? new ServerStorageState(
                status,
                detail,
                current.RemoveStatus,
                current.RemoveDetail)
            : new ServerStorageState(
                current.AddStatus,
                current.AddDetail,
                status,
                detail);
        Volatile.Write(ref _state, next);
        // Mirrors every new state into the Modding service registry under ServiceKey.
        Modding.SetService(ServiceKey, next);
    }

    /// <summary>
    /// The flag is set before logging, so even a logging failure uses up the single report.
    /// </summary>
    private static void ReportDispatchFailure(string detail)
    {
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
            return;
        try
        {
            // If LogSource is null, nothing is logged, but the flag remains set.
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server storage policy rejected a request: " + detail +
                " Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
            // Reporting must not change the policy result already committed.
        }
    }

    /// <summary>
    /// Reads exact storage-container bindings from the observed target. The
    /// route is evidence-only and does not follow item manager or unique-item
    /// references after this method returns.
    /// </summary>
    internal static StorageReadStatus InspectTargetContents(
        StorageRequest request,
        int maximumSlots,
        int maximumItemsPerSlot,
        out StorageContentsSnapshot? snapshot)
    {
        snapshot = null;
        // Limits must lie within 1 to MaximumContentsSlots and 1 to MaximumContentsItemsPerSlot.
        // For example, maximumSlots of 0 or 65 returns InvalidLimit before any native access.
        if (maximumSlots < 1 || maximumSlots > MaximumContentsSlots
            || maximumItemsPerSlot < 1 || maximumItemsPerSlot > MaximumContentsItemsPerSlot)
        {
            return StorageReadStatus.InvalidLimit;
        }

        try
        {
            ulong packedTargetId = request.RequestedTargetNetworkId;
            StorageReadStatus status = ResolveStorageTarget(
                packedTargetId,
                out StorageInspectionTarget? first);
            if (status != StorageReadStatus.Success || first == null)
                return status;

            // Read once up front so the second resolution can be compared against them.
            int prefabId = first.Entity.prefabId.Value;
            bool authoritative = first.Entity.isOwner;
            // Sized to the smaller of SlotCount and maximumSlots. With 10 slots and a limit of 4,
            // slots 0 to 3 are captured and the snapshot still reports 10. A failure in one slot
            // is recorded in that slot's status and does not fail the whole call.
            StorageSlotContentsSnapshot[] slots = new StorageSlotContentsSnapshot[
                Math.Min(first.SlotCount, maximumSlots)];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = CaptureStorageSlotContents(first, i, maximumItemsPerSlot);

            // A full second resolution must match the first in identity, counts, version, kind,
            // busy flag, prefab and ownership; any difference discards every captured slot with
            // BindingChanged.
            status = ResolveStorageTarget(packedTargetId, out StorageInspectionTarget? second);
            if (status != StorageReadStatus.Success || second == null)
                return status;
            if (!MatchesStorageEntity(second.Entity, first.Entity)
                || !SameStorageReference(second.Component, first.Component)
                || !SameStorageReference(second.Slots, first.Slots)
                || !SameStorageReference(second.State, first.State)
                || !SameStorageReference(second.ReplicatedSlots, first.ReplicatedSlots)
                || second.SlotCount != first.SlotCount
                || second.SlotVersion != first.SlotVersion
                || second.ReplicatedSlotCount != first.ReplicatedSlotCount
                || second.Kind != first.Kind
                || second.IsBusy != first.IsBusy
                || second.Entity.prefabId.Value != prefabId
                || second.Entity.isOwner != authoritative)
            {
                return StorageReadStatus.BindingChanged;
            }

            snapshot = new StorageContentsSnapshot(
                packedTargetId,
                prefabId,
                authoritative,
                first.Kind,
                first.IsBusy,
                first.SlotCount,
                first.ReplicatedSlotCount,
                slots);
            return StorageReadStatus.Success;
        }
        catch (Exception)
        {
            return StorageReadStatus.Failed;
        }
    }

    /// <summary>Copies at most maximumItems key/count pairs from one native slot and proves the map is unchanged on the same thread.</summary>
    private static StorageSlotContentsSnapshot CaptureStorageSlotContents(
        StorageInspectionTarget target,
        int slotIndex,
        int maximumItems)
    {
        // Declared outside the try, so that Unavailable can report whatever was learned before a
        // failure.
        int? nativeSlotIndex = null;
        int? itemEntryCount = null;
        try
        {
            // An index beyond the replicated array gets SlotOutOfRange even when the native list
            // has that slot.
            if (slotIndex >= target.ReplicatedSlotCount)
                return Unavailable(StorageReadStatus.SlotOutOfRange);
            StructureStorage slot = target.Slots[slotIndex];
            if (!IsLiveStorageObject(slot))
                return Unavailable(StorageReadStatus.SlotUnavailable);
            nativeSlotIndex = slot._StorageSlotIndex_k__BackingField;
            if (!MatchesStorageEntity(slot._boltEntity, target.Entity))
                return Unavailable(StorageReadStatus.StorageOwnerMismatch);

            ItemInstanceManager manager = slot._itemInstanceManager;
            if (!IsLiveStorageObject(manager))
                return Unavailable(StorageReadStatus.ItemStateUnavailable);
            Il2CppSystem.Collections.Generic.Dictionary<int, ItemInstanceManager.Items>? map =
                manager._itemsMap;
            if (map == null || map.WasCollected)
                return Unavailable(StorageReadStatus.ItemStateUnavailable);
            // Count may not be negative or exceed the internal _count. The scan limit is tested
            // against _count, not Count. For example, Count 3 with _count 5000 gives
            // ScanLimitExceeded, while an empty map skips the limit.
            int actualEntries = map.Count;
            int actualSlots = map._count;
            int actualVersion = map._version;
            if (actualEntries < 0 || actualSlots < actualEntries)
                return Unavailable(StorageReadStatus.ItemStateUnavailable);
            itemEntryCount = actualEntries;
            if (actualEntries != 0 && actualSlots > MaximumContentsMapEntries)
                return Unavailable(StorageReadStatus.ScanLimitExceeded);

            // Three parallel arrays are sized to the smaller of the entry count and maximumItems.
            // With 300 entries and a limit of 256, 256 entries are copied and the entry count
            // still reports 300.
            StorageItemCountSnapshot[] items = actualEntries == 0
                ? Array.Empty<StorageItemCountSnapshot>()
                : new StorageItemCountSnapshot[Math.Min(actualEntries, maximumItems)];
            ItemInstanceManager.Items[] retained = items.Length == 0
                ? Array.Empty<ItemInstanceManager.Items>()
                : new ItemInstanceManager.Items[items.Length];
            // Stores each stack's UniqueInstances native pointer, or zero when that stack had no
            // list, for the identity check after enumeration.
            IntPtr[] uniquePointers = items.Length == 0
                ? Array.Empty<IntPtr>()
                : new IntPtr[items.Length];

            if (items.Length > 0)
            {
                Il2CppSystem.Collections.Generic.Dictionary<int, ItemInstanceManager.Items>.Enumerator enumerator =
                    map.GetEnumerator();
                if (enumerator == null || enumerator.WasCollected)
                    return Unavailable(StorageReadStatus.ItemStateUnavailable);
                try
                {
                    for (int i = 0; i < items.Length; i++)
                    {
                        // Running out of entries before the arrays are filled means the map shrank
                        // during the read.
                        if (!enumerator.MoveNext())
                            return Unavailable(StorageReadStatus.BindingChanged);
                        Il2CppSystem.Collections.Generic.KeyValuePair<int, ItemInstanceManager.Items> pair
                            = enumerator.Current;
                        if (pair == null || pair.WasCollected)
                            return Unavailable(StorageReadStatus.ItemStateUnavailable);
                        ItemInstanceManager.Items stack = pair.Value;
                        if (stack == null || stack.WasCollected)
                            return Unavailable(StorageReadStatus.ItemStateUnavailable);
                        Il2CppSystem.Collections.Generic.List<ItemInstance>? instances =
                            stack.UniqueInstances;
                        int? uniqueCount = null;
                        if (instances != null)
                        {
                            if (instances.WasCollected)
                                return Unavailable(StorageReadStatus.ItemStateUnavailable);
                            uniqueCount = instances.Count;
                            if (uniqueCount.Value < 0)
                                return Unavailable(StorageReadStatus.ItemStateUnavailable);
                            uniquePointers[i] = instances.Pointer;
                        }
                        retained[i] = stack;
                        items[i] = new StorageItemCountSnapshot(
                            pair.Key,
                            stack.Count,
                            stack.MaxCount,
                            uniqueCount);
                    }
                }
                finally
                {
                    // Disposes the enumerator on every path out of the loop, early returns
                    // included.
                    enumerator.Dispose();
                }
            }

            // After copying, the slot, manager and map must be the same native objects as before,
            // and the slot list version, map counts and map version must equal the values read
            // before enumeration. Otherwise the slot reports BindingChanged.
            if (IsLiveStorageObject(slot)
                && IsLiveStorageObject(manager)
                && MatchesStorageEntity(slot._boltEntity, target.Entity)
                && slot._StorageSlotIndex_k__BackingField == nativeSlotIndex
                && SameStorageReference(slot._itemInstanceManager, manager)
                && SameStorageReference(manager._itemsMap, map)
                && SameStorageReference(target.Slots[slotIndex], slot)
                && target.Slots._version == target.SlotVersion
                && map.Count == actualEntries
                && map._count == actualSlots
                && map._version == actualVersion)
            {
                // Each retained stack is re-checked for its count, maximum, and unique-list
                // pointer and count. A unique list that appeared or disappeared counts as a
                // change.
                for (int i = 0; i < retained.Length; i++)
                {
                    ItemInstanceManager.Items stack = retained[i];
                    StorageItemCountSnapshot captured = items[i];
                    if (stack.WasCollected || stack.Count != captured.NativeItemCount
                        || stack.MaxCount != captured.NativeMaximumCount)
                    {
                        return Unavailable(StorageReadStatus.BindingChanged);
                    }
                    Il2CppSystem.Collections.Generic.List<ItemInstance>? instances =
                        stack.UniqueInstances;
                    if (instances == null)
                    {
                        // The stack had a unique list when copied but no longer has one.
                        if (uniquePointers[i] != IntPtr.Zero)
                            return Unavailable(StorageReadStatus.BindingChanged);
                        continue;
                    }
                    if (instances.WasCollected || instances.Pointer != uniquePointers[i]
                        || instances.Count != captured.NativeUniqueInstanceCount)
                    {
                        return Unavailable(StorageReadStatus.BindingChanged);
                    }
                }
                // Carries the full entry count, while at most maximumItems entries were copied.
                return new StorageSlotContentsSnapshot(
                    slotIndex,
                    nativeSlotIndex,
                    StorageReadStatus.Success,
                    actualEntries,
                    items);
            }

            return Unavailable(StorageReadStatus.BindingChanged);
        }
        catch (Exception)
        {
            // An exception affects only this slot's status; InspectTargetContents goes on to the
            // remaining slots.
            return Unavailable(StorageReadStatus.Failed);
        }

        // Reports slotIndex together with whatever nativeSlotIndex and itemEntryCount had been
        // read when the failure occurred, and no items.
        StorageSlotContentsSnapshot Unavailable(StorageReadStatus status)
            => new(
                slotIndex,
                nativeSlotIndex,
                status,
                itemEntryCount,
                Array.Empty<StorageItemCountSnapshot>());
    }

    /// <summary>
    /// Each check maps to its own status. The entity must be live, attached and carry the requested
    /// packed id. Its first storage component found in its children must be stationary or mobile
    /// and bound to that same entity. The entity's Bolt state must be the storage-state interface.
    /// </summary>
    private static StorageReadStatus ResolveStorageTarget(
        ulong networkId,
        [NotNullWhen(true)] out StorageInspectionTarget? target)
    {
        target = null;
        if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            return StorageReadStatus.NotServer;

        // Id 0 skips the lookup; IsLiveStorageObject then rejects the null with TargetUnavailable.
        BoltEntity entity = networkId == 0
            ? null!
            : BoltNetwork.FindEntity(new NetworkId(networkId));
        if (!IsLiveStorageObject(entity) || !entity.isAttached
            || entity.networkId.PackedValue != networkId)
        {
            return StorageReadStatus.TargetUnavailable;
        }

        IScrewStructureWithStorageBase storage = entity
            .GetComponentInChildren<IScrewStructureWithStorageBase>();
        if (storage == null || storage.WasCollected)
            return StorageReadStatus.StorageUnavailable;
        Component component;
        BoltEntity storageEntity;
        Il2CppSystem.Collections.Generic.List<StructureStorage> slots;
        bool isBusy;
        StorageKind kind;
        // The stationary type is tried before the mobile type; any other implementation returns
        // UnsupportedStorage.
        if (storage.TryCast<ScrewStructureWithStorage>() is { } stationary)
        {
            if (!IsLiveStorageObject(stationary))
                return StorageReadStatus.StorageUnavailable;
            component = stationary;
            storageEntity = stationary.entity;
            slots = stationary._storageSlots;
            isBusy = stationary._isBusy;
            kind = StorageKind.Stationary;
        }
        else if (storage.TryCast<ScrewStructureWithStorageMobile>() is { } mobile)
        {
            if (!IsLiveStorageObject(mobile))
                return StorageReadStatus.StorageUnavailable;
            component = mobile;
            storageEntity = mobile.entity;
            slots = mobile._storageSlots;
            isBusy = mobile._isBusy;
            kind = StorageKind.Mobile;
        }
        else
        {
            return StorageReadStatus.UnsupportedStorage;
        }
        if (!MatchesStorageEntity(storageEntity, entity))
            return StorageReadStatus.StorageOwnerMismatch;
        // StateIs is checked before GetState, so GetState is only reached for an entity whose
        // state is the storage interface.
        if (slots == null || slots.WasCollected || !entity.StateIs<IScrewStructureWithStorageState>())
            return StorageReadStatus.StorageStateUnavailable;

        IScrewStructureWithStorageState state = entity.GetState<IScrewStructureWithStorageState>();
        if (state == null || state.WasCollected)
            return StorageReadStatus.StorageStateUnavailable;
        NetworkArray_Objects<StoredItemsData>? replicatedSlots = state.StorageSlots;
        if (replicatedSlots == null || replicatedSlots.WasCollected)
            return StorageReadStatus.StorageStateUnavailable;

        // Counts are taken together with slots._version, so later reads can detect a slot list
        // that changed.
        int actualSlots = slots.Count;
        int replicatedCount = replicatedSlots.Length;
        if (actualSlots < 0 || replicatedCount < 0)
            return StorageReadStatus.StorageStateUnavailable;
        target = new StorageInspectionTarget(
            entity,
            component,
            slots,
            state,
            replicatedSlots,
            actualSlots,
            slots._version,
            replicatedCount,
            kind,
            isBusy);
        return StorageReadStatus.Success;
    }

    /// <summary>
    /// Two nulls or a collected object compare as different. For example, if manager._itemsMap has
    /// become null, the comparison fails and the slot reports BindingChanged.
    /// </summary>
    private static bool SameStorageReference(Il2CppObjectBase? left, Il2CppObjectBase? right)
        => left is not null && right is not null && !left.WasCollected && !right.WasCollected
            && left.Pointer == right.Pointer;
}
