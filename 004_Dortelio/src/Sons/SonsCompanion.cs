using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dortelio.Sons {
    /// <summary>
    /// A native numeric order candidate.
    /// </summary>
    public sealed class CompanionJobOption {
        /// <summary>
        /// Only code in this assembly can create options; every property is set once here and is
        /// read-only afterwards.
        /// </summary>
        internal CompanionJobOption(
            int index,
            string name,
            bool restartsAfterRest) {
            Index = index;
            Name = name;
            RestartsAfterRest = restartsAfterRest;
        }

        /// <summary>The native job's numeric value.</summary>
        public int Index { get; }

        /// <summary>The native companion job name.</summary>
        public string Name { get; }

        /// <summary>The native job's restart behavior after expiry or rest.</summary>
        public bool RestartsAfterRest { get; }
    }

    /// <summary>
    /// One bounded admission decision. It is not a guarantee that native dispatch will succeed.
    /// </summary>
    public sealed class CompanionJobReceipt {
        /// <summary>
        /// Every property is get-only, so a status change means a new receipt with a later
        /// UpdatedAt while Id and QueuedAt stay the same.
        /// </summary>
        internal CompanionJobReceipt(
            Guid id,
            int orderIndex,
            string orderName,
            CompanionDropMode dropMode,
            CompanionJobStatus status,
            string detail,
            DateTimeOffset queuedAt,
            DateTimeOffset updatedAt) {
            Id = id;
            OrderIndex = orderIndex;
            OrderName = orderName;
            DropMode = dropMode;
            Status = status;
            Detail = detail;
            QueuedAt = queuedAt;
            UpdatedAt = updatedAt;
        }

        /// <summary>The queue-local receipt identity.</summary>
        public Guid Id { get; }

        /// <summary>The native job index that was validated and queued.</summary>
        public int OrderIndex { get; }

        /// <summary>The native job name at validation time.</summary>
        public string OrderName { get; }

        /// <summary>The drop mode used for this bounded job only.</summary>
        public CompanionDropMode DropMode { get; }

        /// <summary>The current local admission state.</summary>
        public CompanionJobStatus Status { get; }

        /// <summary>The qualification rejection or execution failure detail.</summary>
        public string Detail { get; }

        /// <summary>When this receipt entered the local queue.</summary>
        public DateTimeOffset QueuedAt { get; }

        /// <summary>When this receipt last changed state.</summary>
        public DateTimeOffset UpdatedAt { get; }
    }

    /// <summary>
    /// One bounded native observation made immediately before serialized dispatch.
    /// </summary>
    public sealed class CompanionQueuePreconditions {
        /// <summary>
        /// ObservedAt is stamped here, not passed in, so build this right after reading native
        /// state or the timestamp will overstate freshness.
        /// </summary>
        internal CompanionQueuePreconditions(
            ulong networkId,
            bool nativeIdle,
            int pendingJobs,
            CompanionJobReceipt activeJob,
            CompanionJobReceipt nextJob,
            bool? nextOrderMatches,
            bool? nextJobExpired) {
            NetworkId = networkId;
            NativeIdle = nativeIdle;
            PendingJobs = pendingJobs;
            ActiveJob = activeJob;
            NextJob = nextJob;
            // For both nullable flags, null means not observed and is distinct from false, so
            // callers must not treat null as false.
            NextOrderMatches = nextOrderMatches;
            NextJobExpired = nextJobExpired;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        /// <summary>Current host-side Bolt network id bound to the companion.</summary>
        public ulong NetworkId { get; }

        /// <summary>Whether the queue had no pending native or local work.</summary>
        public bool NativeIdle { get; }

        /// <summary>The read-only count of work awaiting execution.</summary>
        public int PendingJobs { get; }

        /// <summary>The execution-claimed local receipt; values cannot identify native job objects.</summary>
        public CompanionJobReceipt ActiveJob { get; }

        /// <summary>The local receipt execution would claim next.</summary>
        public CompanionJobReceipt NextJob { get; }

        /// <summary>
        /// Whether the native in-flight order still matches <see cref="NextJob"/>.
        /// Null means the observation was unavailable.
        /// </summary>
        public bool? NextOrderMatches { get; }

        /// <summary>Whether <see cref="NextJob"/> has reached its native expiry.</summary>
        public bool? NextJobExpired { get; }

        /// <summary>When these native observations were read.</summary>
        public DateTimeOffset ObservedAt { get; }
    }

    /// <summary>
    /// A minimal thread-safe native position observation.
    /// </summary>
    public sealed class CompanionTargetSnapshot {
        /// <summary>
        /// Vector3 is a struct, so the snapshot keeps a copy of the position and no reference to a
        /// Unity object.
        /// </summary>
        internal CompanionTargetSnapshot(
            CompanionDetailStatus status,
            Vector3? position) {
            Status = status;
            Position = position;
        }

        /// <summary>Why a position is present or unavailable.</summary>
        public CompanionDetailStatus Status { get; }

        /// <summary>The observed native position, if any.</summary>
        public Vector3? Position { get; }
    }

    /// <summary>
    /// Thread-safe native drop-mode observations. These fields never claim observed carrier state.
    /// </summary>
    public sealed class CompanionDropTargetSnapshot {
        /// <summary>
        /// Each nullable value is null when it could not be read; Status says why, and Target may
        /// be null as well.
        /// </summary>
        internal CompanionDropTargetSnapshot(
            CompanionDetailStatus status,
            bool? enabled,
            bool? targetIsHolder,
            float? nativeStopMoveDistance,
            CompanionTargetSnapshot target) {
            Status = status;
            Enabled = enabled;
            TargetIsHolder = targetIsHolder;
            NativeStopMoveDistance = nativeStopMoveDistance;
            Target = target;
        }

        /// <summary>Why the native drop-target component could not be read.</summary>
        public CompanionDetailStatus Status { get; }

        /// <summary>Whether the native drop handler is enabled.</summary>
        public bool? Enabled { get; }

        /// <summary>
        /// When true, the native drop-mode target field named the holder at read time.
        /// </summary>
        public bool? TargetIsHolder { get; }

        /// <summary>The native DropTarget stop distance; not observed carrier proximity.</summary>
        public float? NativeStopMoveDistance { get; }

        /// <summary>
        /// The native drop target position observation.
        /// </summary>
        public CompanionTargetSnapshot Target { get; }
    }

    /// <summary>
    /// Thread-safe native order observations. Object references never leave the Unity thread.
    /// </summary>
    public sealed class CompanionRunningOrderSnapshot {
        internal CompanionRunningOrderSnapshot(
            CompanionOrderKind kind,
            string name,
            bool nameTruncated,
            bool enabled,
            float nativeStartTime,
            bool receivedCompletionCallback,
            int nativeDropLocationType,
            string nativeGetItemType,
            bool getItemTypeTruncated,
            float? nativeGetExpireTimeMinutes,
            bool? getRestartsAfterExpire,
            bool? getChecksCompleteOnDrop) {
            Kind = kind;
            Name = name;
            NameTruncated = nameTruncated;
            Enabled = enabled;
            NativeStartTime = nativeStartTime;
            ReceivedCompletionCallback = receivedCompletionCallback;
            NativeDropLocationType = nativeDropLocationType;
            NativeGetItemType = nativeGetItemType;
            GetItemTypeTruncated = getItemTypeTruncated;
            NativeGetExpireTimeMinutes = nativeGetExpireTimeMinutes;
            GetRestartsAfterExpire = getRestartsAfterExpire;
            GetChecksCompleteOnDrop = getChecksCompleteOnDrop;
        }

        /// <summary>The kind of the running order; ambiguous native types are unknown.</summary>
        public CompanionOrderKind Kind { get; }

        /// <summary>Bounded native job/order text.</summary>
        public string Name { get; }

        /// <summary>Whether the raw native text exceeded the stated local bound.</summary>
        public bool NameTruncated { get; }

        /// <summary>Native enabled flag when a job object is available.</summary>
        public bool Enabled { get; }

        /// <summary>
        /// Native start time of the order.
        /// </summary>
        public float NativeStartTime { get; }

        /// <summary>Whether native code reached the completion callback.</summary>
        public bool ReceivedCompletionCallback { get; }

        /// <summary>
        /// Raw native drop-location enum.
        /// </summary>
        public int NativeDropLocationType { get; }

        /// <summary>The mapped drop mode when the native enum is understood.</summary>
        public CompanionDropMode? DropMode {
            // Only native values 0 to 4 map, by number, onto CompanionDropMode, so the enum must
            // keep those numeric values. Any other raw value gives null rather than an undeclared
            // enum value; for example 5 or -1 give null, and 3 gives (CompanionDropMode)3.
            get {
                int value = NativeDropLocationType;
                if (value is < 0 or > 4) {
                    return null;
                }
                return (CompanionDropMode)NativeDropLocationType;
            }
        }

        /// <summary>
        /// Configured native <c>Job.getItemType</c>.
        /// </summary>
        public string NativeGetItemType { get; }

        /// <summary>Whether the native getItemType exceeded the stated local bound.</summary>
        public bool GetItemTypeTruncated { get; }

        /// <summary>
        /// Configured native job timeout in minutes.
        /// </summary>
        public float? NativeGetExpireTimeMinutes { get; }

        /// <summary>Native restart behavior when a job expires.</summary>
        public bool? GetRestartsAfterExpire { get; }

        /// <summary>
        /// Whether the job checks the native destination when item-drop completes.
        /// </summary>
        public bool? GetChecksCompleteOnDrop { get; }
    }

    /// <summary>
    /// A bounded transient native-state observation. It is not registration or a durable snapshot.
    /// </summary>
    public sealed class CompanionCurrentOrderSnapshot {
        /// <summary>
        /// As with the queue preconditions, ObservedAt is the construction time in UTC, so
        /// construct right after the native reads.
        /// </summary>
        internal CompanionCurrentOrderSnapshot(
            ulong networkId,
            CompanionRunningOrderSnapshot activeOrder,
            bool waitingForOrders,
            CompanionTargetSnapshot followTarget,
            CompanionDropTargetSnapshot dropTarget) {
            NetworkId = networkId;
            ActiveOrder = activeOrder;
            WaitingForOrders = waitingForOrders;
            FollowTarget = followTarget;
            DropTarget = dropTarget;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        /// <summary>Bolt network id observed by the preceding native identity gate.</summary>
        public ulong NetworkId { get; }

        /// <summary>The running order snapshot.</summary>
        public CompanionRunningOrderSnapshot ActiveOrder { get; }

        /// <summary>
        /// Whether the companion is waiting for orders.
        /// </summary>
        public bool WaitingForOrders { get; }

        /// <summary>The host-local FollowPlayer target, if it still exists.</summary>
        public CompanionTargetSnapshot FollowTarget { get; }

        /// <summary>The native drop-mode target, if it still exists.</summary>
        public CompanionDropTargetSnapshot DropTarget { get; }

        /// <summary>When these native observations were read.</summary>
        public DateTimeOffset ObservedAt { get; }
    }

    /// <summary>
    /// Per-companion, in-memory queue.
    /// </summary>
    public sealed class CompanionJobQueue {
        /// <summary>
        /// One queue per companion network id; the id is fixed for the queue's lifetime.
        /// </summary>
        internal CompanionJobQueue(ulong networkId) {
            NetworkId = networkId;
        }

        /// <summary>Host-side Bolt network id of the companion this queue belongs to.</summary>
        public ulong NetworkId { get; }

        /// <summary>Whether the queue has been closed.</summary>
        public bool IsClosed { get; internal set; }

        /// <summary>
        /// Only code in this assembly can set this; it may be null while the queue is open.
        /// </summary>
        internal IReadOnlyList<CompanionJobReceipt> ClosedReceipts { get; set; }
    }
}
