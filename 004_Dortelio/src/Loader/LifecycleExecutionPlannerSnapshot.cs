/*
 * Presents the native mod runtime's lifecycle state in the shape of the retired execution planner,
 * using three read-only wrappers: a planner snapshot over a LifecycleView, one batch per hook
 * group and one decision per hook row. The planner constructor walks view.Groups to build batches,
 * and each batch builds decisions from its group's rows. The constructor also builds a flat
 * decision list through view.Map, so every row ends up wrapped twice by distinct objects. Most
 * counters forward one of five view or group tallies (Count, ReadyCount, FailedCount, ActiveCount,
 * BlockedCount). Planning-specific fields are fixed at zero, empty or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader {
    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleExecutionPlannerSnapshot {
        /// <summary>
        /// The view is the only state kept, and scalar properties re-read it on every access
        /// instead of caching values.
        /// </summary>
        private readonly LifecycleView _view;
        /// <summary>
        /// Both lists are materialized once here and wrapped with Array.AsReadOnly, so callers
        /// cannot add or replace entries. A decision in ExecutionDecisions and the matching
        /// decision inside a batch are different objects over the same row, so match them by
        /// sequence number rather than by reference.
        /// </summary>
        internal LifecycleExecutionPlannerSnapshot(LifecycleView view) { _view = view; ExecutionBatches = Array.AsReadOnly(view.Groups.Select(group => new LifecycleExecutionBatchSnapshot(group)).ToArray()); ExecutionDecisions = view.Map(row => new LifecycleExecutionDecisionSnapshot(row)); }
        /// <summary>
        /// Fixed at 1 for every instance, whatever the view holds.
        /// </summary>
        public int Schema { get { return 1; } }
        /// <summary>
        /// Returns the same constant identifier string on every access; it is not read from the
        /// view.
        /// </summary>
        public string ServiceKey { get { return "openacai.loader.nativeLifecycleInvocationExecutor"; } }
        public string GeneratedUtc { get { return _view.GeneratedUtc; } }
        public bool Ready { get { return _view.Ready; } }
        public string Status { get { return _view.Status; } }
        public string Detail { get { return _view.Detail; } }
        /// <summary>
        /// Always false: no planning is performed, even when RuntimeInvocationEnabled from the view
        /// is true.
        /// </summary>
        public bool ExecutionPlanningEnabled { get { return false; } }
        public bool RuntimeInvocationEnabled { get { return _view.RuntimeInvocationEnabled; } }
        /// <summary>
        /// Counts the runtime's mods rather than hook rows, so it need not equal the row-based
        /// counts below.
        /// </summary>
        public int CandidateCount { get { return _view.Runtime.Mods.Count; } }
        /// <summary>
        /// The dispatch, intent, invocation, binding, token and journal totals all report the same
        /// row Count, so a view of 5 rows shows 5 targets, 5 intents, 5 bindings and 5 journal
        /// entries.
        /// </summary>
        public int DispatchTargetCount { get { return _view.Count; } }
        public int DispatchIntentCount { get { return _view.Count; } }
        public int QueuedDispatchIntentCount { get { return _view.ActiveCount; } }
        public int InvocationRequestCount { get { return _view.Count; } }
        public int BindingCount { get { return _view.Count; } }
        /// <summary>
        /// Ready and issue splits map onto the view's ReadyCount and FailedCount. For example,
        /// Count 5, ReadyCount 4 and FailedCount 1 give BindingReadyCount 4 and BindingIssueCount
        /// 1, and the same pair repeats for the journal, schedule and execution figures.
        /// </summary>
        public int BindingReadyCount { get { return _view.ReadyCount; } }
        public int BindingIssueCount { get { return _view.FailedCount; } }
        public int BindingTokenIssuedCount { get { return _view.Count; } }
        public int TokenResolutionCount { get { return _view.Count; } }
        /// <summary>
        /// Equals the full Count rather than ReadyCount, so every row reads as resolved even while
        /// TokenIssueCount reports failures for some of them.
        /// </summary>
        public int TokenResolvedCount { get { return _view.Count; } }
        public int TokenIssueCount { get { return _view.FailedCount; } }
        public int JournalEntryCount { get { return _view.Count; } }
        public int JournaledEntryCount { get { return _view.ReadyCount; } }
        public int JournalIssueCount { get { return _view.FailedCount; } }
        /// <summary>
        /// Replay and schedule plan request, accept and reject tallies are constant zero, as is
        /// LibraryExcludedCount.
        /// </summary>
        public int ReplayPlanRequestCount { get { return 0; } }
        public int AcceptedReplayPlanCount { get { return 0; } }
        public int RejectedReplayPlanCount { get { return 0; } }
        /// <summary>
        /// Unlike the other schedule figures, this reads the length of the materialized batch list,
        /// which is the number of groups captured at construction.
        /// </summary>
        public int ScheduleBatchCount { get { return ExecutionBatches.Count; } }
        public int ScheduleEntryCount { get { return _view.Count; } }
        public int ScheduledEntryCount { get { return _view.ReadyCount; } }
        public int ScheduleIssueCount { get { return _view.FailedCount; } }
        public int SchedulePlanRequestCount { get { return 0; } }
        public int AcceptedSchedulePlanCount { get { return 0; } }
        public int RejectedSchedulePlanCount { get { return 0; } }
        public int LibraryExcludedCount { get { return 0; } }
        public IReadOnlyList<LifecycleExecutionBatchSnapshot> ExecutionBatches { get; }
        public int ExecutionBatchCount { get { return ExecutionBatches.Count; } }
        public IReadOnlyList<LifecycleExecutionDecisionSnapshot> ExecutionDecisions { get; }
        /// <summary>
        /// Reads the view's Count rather than ExecutionDecisions.Count.
        /// </summary>
        public int ExecutionDecisionCount { get { return _view.Count; } }
        public int ExecutionPlannedCount { get { return _view.ReadyCount; } }
        public int ExecutionIssueCount { get { return _view.FailedCount; } }
        /// <summary>
        /// Eligible, gate-open and invoked counts all equal ActiveCount. The blocked count comes
        /// from the view's own BlockedCount and is not computed here as Count minus ActiveCount.
        /// </summary>
        public int ExecutionEligibleCount { get { return _view.ActiveCount; } }
        public int ExecutionGateOpenCount { get { return _view.ActiveCount; } }
        public int ExecutionGateBlockedCount { get { return _view.BlockedCount; } }
        public int MethodInvocationCount { get { return _view.ActiveCount; } }
        /// <summary>
        /// Always an empty array, so ExecutionPlanCount and the plan tallies below stay 0 to match.
        /// </summary>
        public IReadOnlyList<LifecycleExecutionPlanSnapshot> ExecutionPlans { get { return Array.Empty<LifecycleExecutionPlanSnapshot>(); } }
        public int ExecutionPlanCount { get { return 0; } }
        public int ExecutionPlanRequestCount { get { return 0; } }
        public int AcceptedExecutionPlanCount { get { return 0; } }
        public int RejectedExecutionPlanCount { get { return 0; } }
        /// <summary>
        /// The last-execution fields always return empty strings, never null.
        /// </summary>
        public string LastExecutionHookName { get { return ""; } }
        public string LastExecutionStatus { get { return ""; } }
        public string LastExecutionDetail { get { return ""; } }
        public string LastExecutionReason { get { return ""; } }
    }

    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleExecutionBatchSnapshot {
        private readonly LifecycleHookGroup _group;
        /// <summary>
        /// Decisions are built once from group.Rows, but DecisionCount reads _group.Count rather
        /// than Decisions.Count.
        /// </summary>
        internal LifecycleExecutionBatchSnapshot(LifecycleHookGroup group) { _group = group; Decisions = Array.AsReadOnly(group.Rows.Select(row => new LifecycleExecutionDecisionSnapshot(row)).ToArray()); }
        public int Schema { get { return 1; } }
        public int BatchSequenceNumber { get { return _group.Sequence; } }
        public string HookName { get { return _group.HookName; } }
        public int HookOrder { get { return _group.HookOrder; } }
        public IReadOnlyList<LifecycleExecutionDecisionSnapshot> Decisions { get; }
        public int DecisionCount { get { return _group.Count; } }
        public int ExecutionPlannedCount { get { return _group.ReadyCount; } }
        public int ExecutionIssueCount { get { return _group.FailedCount; } }
        public int ExecutionEligibleCount { get { return _group.ActiveCount; } }
        public bool RuntimeInvocationEnabled { get { return _group.RuntimeInvocationEnabled; } }
        /// <summary>
        /// Gate-open and invoked counts repeat ActiveCount, while the blocked count comes
        /// separately from the group's BlockedCount.
        /// </summary>
        public int ExecutionGateOpenCount { get { return _group.ActiveCount; } }
        public int ExecutionGateBlockedCount { get { return _group.BlockedCount; } }
        public int MethodInvocationCount { get { return _group.ActiveCount; } }
        public string Status { get { return _group.Status; } }
        /// <summary>
        /// IssueCode exposes the group's ReasonCode under a different name.
        /// </summary>
        public string IssueCode { get { return _group.ReasonCode; } }
        public string Detail { get { return _group.Detail; } }
        public string GeneratedUtc { get { return _group.GeneratedUtc; } }
        /// <summary>
        /// Compares to "CHECK" ignoring case, so "check" gives true and "OK" gives false. A null
        /// Status gives false instead of throwing.
        /// </summary>
        public bool Issue { get { return string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase); } }
    }

    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleExecutionDecisionSnapshot {
        private readonly LifecycleHookRow _row;
        /// <summary>
        /// Keeps a reference to the row without copying fields, and every property reads _row on
        /// access.
        /// </summary>
        internal LifecycleExecutionDecisionSnapshot(LifecycleHookRow row) { _row = row; }
        public int Schema { get { return 1; } }
        /// <summary>
        /// The execution, schedule and journal sequence numbers all return the row's Sequence, so a
        /// row with Sequence 7 reports 7 for all three. BatchSequenceNumber and HookSequenceNumber
        /// come from separate row fields.
        /// </summary>
        public int ExecutionSequenceNumber { get { return _row.Sequence; } }
        public int BatchSequenceNumber { get { return _row.BatchSequence; } }
        public int HookSequenceNumber { get { return _row.HookSequence; } }
        public int HookOrder { get { return _row.HookOrder; } }
        public int ScheduleSequenceNumber { get { return _row.Sequence; } }
        public int JournalSequenceNumber { get { return _row.Sequence; } }
        public string ModId { get { return _row.ModId; } }
        public string DisplayName { get { return _row.DisplayName; } }
        public string HookName { get { return _row.HookName; } }
        /// <summary>
        /// Invocation and entry-point metadata is not taken from the row, so these return empty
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
        /// Journaled, Scheduled and ExecutionPlanned all mirror the row's Ready flag.
        /// </summary>
        public bool Journaled { get { return _row.Ready; } }
        public bool Scheduled { get { return _row.Ready; } }
        public bool ExecutionPlanned { get { return _row.Ready; } }
        public bool ExecutionEligible { get { return _row.Active; } }
        public bool RuntimeInvocationEnabled { get { return _row.RuntimeInvocationEnabled; } }
        /// <summary>
        /// Gate open and gate blocked are exact complements of Active, so exactly one is true for
        /// any row. For example, Active false gives ExecutionGateOpen false, ExecutionGateBlocked
        /// true and MethodInvoked false.
        /// </summary>
        public bool ExecutionGateOpen { get { return _row.Active; } }
        public bool ExecutionGateBlocked { get { return !_row.Active; } }
        public bool MethodInvoked { get { return _row.Active; } }
        public string Status { get { return _row.Status; } }
        public string IssueCode { get { return _row.IssueCode; } }
        public string Detail { get { return _row.Detail; } }
        public string GeneratedUtc { get { return _row.GeneratedUtc; } }
        /// <summary>
        /// Uses the same case-insensitive "CHECK" test as the batch, so a null Status yields false.
        /// </summary>
        public bool Issue { get { return string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase); } }
    }
}
