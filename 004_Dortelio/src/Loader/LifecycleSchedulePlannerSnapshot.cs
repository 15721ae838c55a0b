/*
 * Reports the native mod runtime's lifecycle state in the shape of the retired schedule planner.
 * LifecycleSchedulePlannerSnapshot turns each LifecycleHookGroup of a LifecycleView into a
 * LifecycleScheduleBatchSnapshot, which wraps that group's rows as LifecycleScheduleEntrySnapshot
 * objects. It also maps all rows into a separate flat entry list, and both lists are fixed at
 * construction. LifecycleSchedulePlanSnapshot pairs a group with its own batch, although the
 * planner's SchedulePlans list is always empty. Counters forward view or group tallies, and
 * scheduling-only figures are zero, empty or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader {
    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleSchedulePlannerSnapshot {
        /// <summary>
        /// Scalar properties re-read this view on every access; only the two lists are captured.
        /// </summary>
        private readonly LifecycleView _view;
        /// <summary>
        /// Batches and flat entries are built once and wrapped read-only. A flat entry and the
        /// matching entry inside a batch are distinct wrapper objects over the same row, so match
        /// them by ScheduleSequenceNumber rather than by reference.
        /// </summary>
        internal LifecycleSchedulePlannerSnapshot(LifecycleView view) { _view = view; ScheduleBatches = Array.AsReadOnly(view.Groups.Select(group => new LifecycleScheduleBatchSnapshot(group)).ToArray()); ScheduleEntries = view.Map(row => new LifecycleScheduleEntrySnapshot(row)); }
        public int Schema { get { return 1; } }
        /// <summary>
        /// Returns a constant identifier string on every access.
        /// </summary>
        public string ServiceKey { get { return "openacai.loader.nativeLifecycleInvocationScheduler"; } }
        public string GeneratedUtc { get { return _view.GeneratedUtc; } }
        public bool Ready { get { return _view.Ready; } }
        public string Status { get { return _view.Status; } }
        public string Detail { get { return _view.Detail; } }
        /// <summary>
        /// Always false, even when the view reports RuntimeInvocationEnabled as true.
        /// </summary>
        public bool SchedulingEnabled { get { return false; } }
        public bool RuntimeInvocationEnabled { get { return _view.RuntimeInvocationEnabled; } }
        /// <summary>
        /// Counts runtime mods rather than hook rows.
        /// </summary>
        public int CandidateCount { get { return _view.Runtime.Mods.Count; } }
        /// <summary>
        /// The dispatch, intent, invocation, binding, token and journal totals all equal the view's
        /// Count, so 6 rows give 6 for each, including resolved tokens.
        /// </summary>
        public int DispatchTargetCount { get { return _view.Count; } }
        public int DispatchIntentCount { get { return _view.Count; } }
        public int QueuedDispatchIntentCount { get { return _view.ActiveCount; } }
        public int InvocationRequestCount { get { return _view.Count; } }
        public int BindingCount { get { return _view.Count; } }
        /// <summary>
        /// Ready and issue pairs map to ReadyCount and FailedCount. For example, ReadyCount 4 and
        /// FailedCount 2 give 4 ready bindings and 2 binding issues, and the same pair appears for
        /// journal and schedule.
        /// </summary>
        public int BindingReadyCount { get { return _view.ReadyCount; } }
        public int BindingIssueCount { get { return _view.FailedCount; } }
        public int BindingTokenIssuedCount { get { return _view.Count; } }
        public int TokenResolutionCount { get { return _view.Count; } }
        public int TokenResolvedCount { get { return _view.Count; } }
        public int TokenIssueCount { get { return _view.FailedCount; } }
        public int JournalEntryCount { get { return _view.Count; } }
        public int JournaledEntryCount { get { return _view.ReadyCount; } }
        public int JournalIssueCount { get { return _view.FailedCount; } }
        /// <summary>
        /// Replay-plan tallies and LibraryExcludedCount are constant 0.
        /// </summary>
        public int ReplayPlanRequestCount { get { return 0; } }
        public int AcceptedReplayPlanCount { get { return 0; } }
        public int RejectedReplayPlanCount { get { return 0; } }
        public int LibraryExcludedCount { get { return 0; } }
        public IReadOnlyList<LifecycleScheduleBatchSnapshot> ScheduleBatches { get; }
        /// <summary>
        /// Uses the length of the materialized ScheduleBatches list, which is the group count at
        /// construction, while ScheduleEntryCount reads _view.Count live.
        /// </summary>
        public int ScheduleBatchCount { get { return ScheduleBatches.Count; } }
        public IReadOnlyList<LifecycleScheduleEntrySnapshot> ScheduleEntries { get; }
        public int ScheduleEntryCount { get { return _view.Count; } }
        public int ScheduledEntryCount { get { return _view.ReadyCount; } }
        public int ScheduleIssueCount { get { return _view.FailedCount; } }
        /// <summary>
        /// Eligible and gate-open counts both come from ActiveCount. The blocked count comes
        /// separately from the view's BlockedCount, not from Count minus ActiveCount.
        /// </summary>
        public int ScheduleEligibleCount { get { return _view.ActiveCount; } }
        public int ScheduleGateOpenCount { get { return _view.ActiveCount; } }
        public int ScheduleGateBlockedCount { get { return _view.BlockedCount; } }
        /// <summary>
        /// Always empty, so the plan count and the request, accept and reject tallies stay 0, and
        /// the last-schedule strings are empty.
        /// </summary>
        public IReadOnlyList<LifecycleSchedulePlanSnapshot> SchedulePlans { get { return Array.Empty<LifecycleSchedulePlanSnapshot>(); } }
        public int SchedulePlanCount { get { return 0; } }
        public int SchedulePlanRequestCount { get { return 0; } }
        public int AcceptedSchedulePlanCount { get { return 0; } }
        public int RejectedSchedulePlanCount { get { return 0; } }
        public string LastScheduleHookName { get { return ""; } }
        public string LastScheduleStatus { get { return ""; } }
        public string LastScheduleDetail { get { return ""; } }
        public string LastScheduleReason { get { return ""; } }
    }

    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleScheduleBatchSnapshot {
        private readonly LifecycleHookGroup _group;
        /// <summary>
        /// Entries are built once from group.Rows. EntryCount reads _group.Count rather than
        /// Entries.Count.
        /// </summary>
        internal LifecycleScheduleBatchSnapshot(LifecycleHookGroup group) { _group = group; Entries = Array.AsReadOnly(group.Rows.Select(row => new LifecycleScheduleEntrySnapshot(row)).ToArray()); }
        public int Schema { get { return 1; } }
        public int BatchSequenceNumber { get { return _group.Sequence; } }
        public string HookName { get { return _group.HookName; } }
        public int HookOrder { get { return _group.HookOrder; } }
        public IReadOnlyList<LifecycleScheduleEntrySnapshot> Entries { get; }
        public int EntryCount { get { return _group.Count; } }
        public int ScheduledEntryCount { get { return _group.ReadyCount; } }
        public int ScheduleIssueCount { get { return _group.FailedCount; } }
        /// <summary>
        /// Eligible and gate-open counts both equal the group's ActiveCount, and the blocked count
        /// is the group's BlockedCount.
        /// </summary>
        public int ScheduleEligibleCount { get { return _group.ActiveCount; } }
        public bool RuntimeInvocationEnabled { get { return _group.RuntimeInvocationEnabled; } }
        public int ScheduleGateOpenCount { get { return _group.ActiveCount; } }
        public int ScheduleGateBlockedCount { get { return _group.BlockedCount; } }
        public string Status { get { return _group.Status; } }
        /// <summary>
        /// IssueCode exposes the group's ReasonCode under a different name.
        /// </summary>
        public string IssueCode { get { return _group.ReasonCode; } }
        public string Detail { get { return _group.Detail; } }
        public string GeneratedUtc { get { return _group.GeneratedUtc; } }
        /// <summary>
        /// Status is compared to "CHECK" ignoring case, and a null Status gives false.
        /// </summary>
        public bool Issue { get { return string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase); } }
    }

    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleScheduleEntrySnapshot {
        private readonly LifecycleHookRow _row;
        /// <summary>
        /// Holds the row by reference without copying its fields.
        /// </summary>
        internal LifecycleScheduleEntrySnapshot(LifecycleHookRow row) { _row = row; }
        public int Schema { get { return 1; } }
        /// <summary>
        /// The schedule and journal sequence numbers both return the row's Sequence, so Sequence 4
        /// reports 4 for both. The batch and hook sequence numbers come from separate row fields.
        /// </summary>
        public int ScheduleSequenceNumber { get { return _row.Sequence; } }
        public int BatchSequenceNumber { get { return _row.BatchSequence; } }
        public int HookSequenceNumber { get { return _row.HookSequence; } }
        public int HookOrder { get { return _row.HookOrder; } }
        public int JournalSequenceNumber { get { return _row.Sequence; } }
        public string ModId { get { return _row.ModId; } }
        public string DisplayName { get { return _row.DisplayName; } }
        public string HookName { get { return _row.HookName; } }
        /// <summary>
        /// Invocation and entry-point metadata is not taken from the row, so these are empty
        /// strings and a parameter count of 0.
        /// </summary>
        public string InvocationKind { get { return ""; } }
        public string EntrypointTypeName { get { return ""; } }
        public string EntrypointMethodName { get { return ""; } }
        public string HookMethodName { get { return _row.MethodName; } }
        public string HookMethodSource { get { return ""; } }
        public int HookMethodParameterCount { get { return 0; } }
        public string BindingToken { get { return _row.Token; } }
        /// <summary>
        /// Journaled and Scheduled both mirror the row's Ready flag.
        /// </summary>
        public bool Journaled { get { return _row.Ready; } }
        public bool Scheduled { get { return _row.Ready; } }
        public bool ScheduleEligible { get { return _row.Active; } }
        public bool RuntimeInvocationEnabled { get { return _row.RuntimeInvocationEnabled; } }
        /// <summary>
        /// ScheduleGateBlocked is the negation of Active, so the two gate flags never agree.
        /// </summary>
        public bool ScheduleGateOpen { get { return _row.Active; } }
        public bool ScheduleGateBlocked { get { return !_row.Active; } }
        public string Status { get { return _row.Status; } }
        public string IssueCode { get { return _row.IssueCode; } }
        public string Detail { get { return _row.Detail; } }
        public string GeneratedUtc { get { return _row.GeneratedUtc; } }
        /// <summary>
        /// Uses the same case-insensitive "CHECK" test as the batch.
        /// </summary>
        public bool Issue { get { return string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase); } }
    }

    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleSchedulePlanSnapshot {
        private readonly LifecycleHookGroup _group;
        /// <summary>
        /// Builds its Batch once over the same group, so the batch's counts match this plan's,
        /// because both read that one group. The batch's Entries list is fixed at this point.
        /// </summary>
        internal LifecycleSchedulePlanSnapshot(LifecycleHookGroup group) { _group = group; Batch = new LifecycleScheduleBatchSnapshot(group); }
        public int Schema { get { return 1; } }
        public string HookName { get { return _group.HookName; } }
        public int BatchSequenceNumber { get { return _group.Sequence; } }
        public int HookOrder { get { return _group.HookOrder; } }
        public int EntryCount { get { return _group.Count; } }
        public int ScheduledEntryCount { get { return _group.ReadyCount; } }
        public int ScheduleIssueCount { get { return _group.FailedCount; } }
        public int ScheduleGateOpenCount { get { return _group.ActiveCount; } }
        public int ScheduleGateBlockedCount { get { return _group.BlockedCount; } }
        /// <summary>
        /// Accepted comes straight from the group's Accepted flag.
        /// </summary>
        public bool Accepted { get { return _group.Accepted; } }
        /// <summary>
        /// True only when at least one row is active: ActiveCount 0 gives false and ActiveCount 2
        /// gives true. The result does not depend on Accepted or RuntimeInvocationEnabled.
        /// </summary>
        public bool CanScheduleNow { get { return _group.ActiveCount > 0; } }
        public bool RuntimeInvocationEnabled { get { return _group.RuntimeInvocationEnabled; } }
        public string Status { get { return _group.Status; } }
        /// <summary>
        /// ReasonCode is the group's ReasonCode, which the batch exposes as IssueCode.
        /// </summary>
        public string ReasonCode { get { return _group.ReasonCode; } }
        public string Detail { get { return _group.Detail; } }
        public LifecycleScheduleBatchSnapshot Batch { get; }
        public string GeneratedUtc { get { return _group.GeneratedUtc; } }
        /// <summary>
        /// Uses the same case-insensitive "CHECK" test, so a null Status yields false.
        /// </summary>
        public bool Issue { get { return string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase); } }
    }
}
