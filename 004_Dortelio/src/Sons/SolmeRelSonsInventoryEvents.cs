/*
 * Subscribes once to four native game events and turns each payload into an immutable
 * InventoryActivity for the Observed event. Initialize registers each kind on its own, so one
 * failed registration does not block the others. Only kinds that registered successfully are added
 * to the RegisteredKinds bitmask. A native callback checks that bitmask and the subscriber, copies
 * the payload, and forwards it through Modding.Dispatch. A single shared flag keeps every
 * registration or observation failure after the first one out of the log.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Sons.Events;
using Sons.Inventory;
using Sons.Items.Core;
using Il2CppInterop.Runtime;
using Dortelio.Loader;

namespace Dortelio.Sons
{
    public static class InventoryEvents
    {
        /// <summary>
        /// Keeps a managed reference to every wrapped callback handed to EventRegistry, including
        /// the one from a registration that threw.
        /// </summary>
        private static readonly List<EventRegistry.SubscriberCallback> NativeCallbacks = new();
        // Zero means "not yet attempted"; one means attempted.
        private static int _initializationAttempted;
        /// <summary>
        /// Bitmask of the kinds that registered successfully; this relies on each kind value being
        /// a distinct bit.
        /// </summary>
        private static int _registeredKinds;
        /// <summary>
        /// Zero until the first failure is logged, then one.
        /// </summary>
        private static int _reportedFailure;

        public static InventoryActivityKind RegisteredKinds
        {
            get { return (InventoryActivityKind)Volatile.Read(ref _registeredKinds); }
        }

        public static event Action<InventoryActivity> Observed;

        internal static void Initialize()
        {
            // Only the first call registers; a later call does not retry kinds that failed.
            if (Interlocked.Exchange(ref _initializationAttempted, 1) != 0) {
                return;
            }
            // The event key is fetched inside Register's try, so a failing GameEvent lookup is
            // logged rather than thrown.
            Register(InventoryActivityKind.PickedUp, delegate { return GameEvent.ItemPickedUp; });
            Register(InventoryActivityKind.Crafted, delegate { return GameEvent.ItemCrafted; });
            Register(InventoryActivityKind.Consumed, delegate { return GameEvent.ItemConsumed; });
            Register(InventoryActivityKind.ArmorEquipped, delegate { return GameEvent.ArmorEquipped; });
        }

        private static void Register(InventoryActivityKind kind, Func<Il2CppSystem.Object> eventType)
        {
            try {
                var callback = (EventRegistry.SubscriberCallback)new Action<Il2CppSystem.Object>(
                    delegate(Il2CppSystem.Object value) { OnNativeEvent(kind, value); });
                NativeCallbacks.Add(callback);
                EventRegistry.Register(eventType(), callback);
                // The bit is set only after EventRegistry.Register returns, so a failed kind stays
                // out of RegisteredKinds.
                Interlocked.Or(ref _registeredKinds, (int)kind);
            }
            catch (Exception error) {
                ReportFailure(kind, "registration", error);
            }
        }

        private static void OnNativeEvent(InventoryActivityKind kind, Il2CppSystem.Object value)
        {
            // A local copy keeps the handler that was checked, even if someone unsubscribes before
            // dispatch.
            Action<InventoryActivity> handler = Observed;
            if (handler == null || (RegisteredKinds & kind) == 0) {
                return;
            }
            try {
                InventoryActivity observation = CopyObservation(kind, value);
                if (observation != null) {
                    Modding.Dispatch("SolmeRelSonsInventoryEvents.Observed", handler, observation);
                }
            }
            catch (Exception error) {
                ReportFailure(kind, "observation", error);
            }
        }

        private static InventoryActivity CopyObservation(
            InventoryActivityKind kind,
            Il2CppSystem.Object value)
        {
            // ArmorEquipped accepts any payload, including null, and yields an activity with a
            // null ItemId and ReportedCount.
            if (kind != InventoryActivityKind.ArmorEquipped
                && (value == null || value.WasCollected)) {
                return null;
            }
            int? itemId = null;
            int? reportedCount = null;
            switch (kind) {
                case InventoryActivityKind.PickedUp: {
                    // TryCast yields null for a payload of another type, so a mismatched pickup is
                    // dropped.
                    ItemInstance.ItemInstanceAndCount tuple
                        = value?.TryCast<ItemInstance.ItemInstanceAndCount>();
                    ItemInstance instance = tuple?.ItemInstance;
                    if (instance == null || instance.WasCollected) {
                        return null;
                    }
                    itemId = instance._itemID;
                    reportedCount = tuple.Count;
                    break;
                }
                case InventoryActivityKind.Crafted:
                    if (value == null || value.WasCollected) {
                        return null;
                    }
                    // The Crafted payload is the boxed item id itself; ReportedCount stays null.
                    itemId = value.Unbox<int>();
                    break;
                case InventoryActivityKind.Consumed: {
                    ItemInstance instance = value?.TryCast<ItemInstance>();
                    if (instance == null || instance.WasCollected) {
                        return null;
                    }
                    itemId = instance._itemID;
                    break;
                }
            }
            // For a pickup of three of item 42, this yields ItemId 42 and ReportedCount 3, stamped
            // with the UTC time of the copy.
            return new InventoryActivity(kind, itemId, reportedCount,
                DateTimeOffset.UtcNow);
        }

        private static void ReportFailure(InventoryActivityKind kind, string operation, Exception error)
        {
            // The first failure of any kind or operation wins; the log gives only the exception
            // type, not its message.
            if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) {
                return;
            }
            try {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Inventory event " + operation + " failed for " + kind
                    + " (" + error.GetType().FullName
                    + "). Further inventory event failures will not be logged.");
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Immutable record of one native inventory event, built only inside this assembly.
    /// </summary>
    public sealed class InventoryActivity
    {
        internal InventoryActivity(InventoryActivityKind kind,
            int? itemId, int? reportedCount, DateTimeOffset observedAt)
        {
            Kind = kind;
            ItemId = itemId;
            ReportedCount = reportedCount;
            ObservedAt = observedAt;
        }

        public InventoryActivityKind Kind { get; }
        public int? ItemId { get; }
        public int? ReportedCount { get; }
        public DateTimeOffset ObservedAt { get; }
    }
}
