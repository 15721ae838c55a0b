/*
 * Shows the native mod runtime's lifecycle rows in the shape of the retired invocation journal.
 * LifecycleJournalSnapshot wraps a LifecycleView and builds its entry list once through view.Map,
 * creating one LifecycleJournalEntrySnapshot per row. Its counters forward the view's Count,
 * ReadyCount, FailedCount, ActiveCount and BlockedCount, while lookup and replay-plan figures are
 * fixed at zero or empty. Entry and replay-plan snapshots read a LifecycleHookRow field by field
 * on each access, and a replay plan can hand back a fresh journal entry over its own row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader {
    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleJournalSnapshot {
        /// <summary>
        /// All scalar properties read this view live; only JournalEntries is captured at
        /// construction.
        /// </summary>
        private readonly LifecycleView _view;
        /// <summary>
        /// Entries are built once here. JournalEntryCount below reads _view.Count rather than
        /// JournalEntries.Count.
        /// </summary>
        internal LifecycleJournalSnapshot(LifecycleView view) { _view = view; JournalEntries = view.Map(row => new LifecycleJournalEntrySnapshot(row)); }
        public int Schema { get { return 1; } }
        /// <summary>
        /// Returns a constant identifier string, not a value from the view.
        /// </summary>
        public string ServiceKey { get { return "openacai.loader.nativeLifecycleInvocationJournal"; } }
        public string GeneratedUtc { get { return _view.GeneratedUtc; } }
        public bool Ready { get { return _view.Ready; } }
        public string Status { get { return _view.Status; } }
        public string Detail { get { return _view.Detail; } }
        /// <summary>
        /// Always false, regardless of RuntimeInvocationEnabled.
        /// </summary>
        public bool JournalingEnabled { get { return false; } }
        public bool RuntimeInvocationEnabled { get { return _view.RuntimeInvocationEnabled; } }
        /// <summary>
        /// Counts runtime mods rather than hook rows, so it can differ from the row totals that
        /// follow.
        /// </summary>
        public int CandidateCount { get { return _view.Runtime.Mods.Count; } }
        public int DispatchTargetCount { get { return _view.Count; } }
        public int DispatchIntentCount { get { return _view.Count; } }
        public int QueuedDispatchIntentCount { get { return _view.ActiveCount; } }
        public int InvocationRequestCount { get { return _view.Count; } }
        public int BindingCount { get { return _view.Count; } }
        public int BindingReadyCount { get { return _view.ReadyCount; } }
        public int BindingIssueCount { get { return _view.FailedCount; } }
        /// <summary>
        /// Token issued and resolved totals equal the full row Count, and only TokenIssueCount
        /// reflects failures. With Count 5 and FailedCount 2, this reports 5 resolved tokens and 2
        /// token issues at the same time.
        /// </summary>
        public int BindingTokenIssuedCount { get { return _view.Count; } }
        public int TokenResolutionCount { get { return _view.Count; } }
        public int TokenResolvedCount { get { return _view.Count; } }
        public int TokenIssueCount { get { return _view.FailedCount; } }
        /// <summary>
        /// Lookup tallies and LibraryExcludedCount are constant 0.
        /// </summary>
        public int LookupRequestCount { get { return 0; } }
        public int AcceptedLookupCount { get { return 0; } }
        public int RejectedLookupCount { get { return 0; } }
        public int LibraryExcludedCount { get { return 0; } }
        public IReadOnlyList<LifecycleJournalEntrySnapshot> JournalEntries { get; }
        public int JournalEntryCount { get { return _view.Count; } }
        public int JournaledEntryCount { get { return _view.ReadyCount; } }
        public int JournalIssueCount { get { return _view.FailedCount; } }
        /// <summary>
        /// Replay eligibility and open gates both come from ActiveCount, while the blocked figure
        /// comes from the view's separate BlockedCount.
        /// </summary>
        public int ReplayEligibleCount { get { return _view.ActiveCount; } }
        public int ReplayGateOpenCount { get { return _view.ActiveCount; } }
        public int ReplayGateBlockedCount { get { return _view.BlockedCount; } }
        /// <summary>
        /// Always empty, so ReplayPlanCount and its request, accept and reject tallies are constant
        /// 0, and the last-replay strings are empty.
        /// </summary>
        public IReadOnlyList<LifecycleReplayPlanSnapshot> ReplayPlans { get { return Array.Empty<LifecycleReplayPlanSnapshot>(); } }
        public int ReplayPlanCount { get { return 0; } }
        public int ReplayPlanRequestCount { get { return 0; } }
        public int AcceptedReplayPlanCount { get { return 0; } }
        public int RejectedReplayPlanCount { get { return 0; } }
        public string LastReplayToken { get { return ""; } }
        public string LastReplayStatus { get { return ""; } }
        public string LastReplayDetail { get { return ""; } }
        public string LastReplayReason { get { return ""; } }
    }

    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleJournalEntrySnapshot {
        private readonly LifecycleHookRow _row;
        /// <summary>
        /// Holds the row by reference, and each property reads it on access.
        /// </summary>
        internal LifecycleJournalEntrySnapshot(LifecycleHookRow row) { _row = row; }
        public int Schema { get { return 1; } }
        public int SequenceNumber { get { return _row.Sequence; } }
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
        /// BindingTokenIssued and TokenResolved follow the row's Known flag, whereas their
        /// view-level counterparts count every row.
        /// </summary>
        public bool BindingTokenIssued { get { return _row.Known; } }
        public bool TokenResolved { get { return _row.Known; } }
        /// <summary>
        /// BindingReady and Journaled both follow the row's Ready flag.
        /// </summary>
        public bool BindingReady { get { return _row.Ready; } }
        public bool Journaled { get { return _row.Ready; } }
        public bool ReplayEligible { get { return _row.Active; } }
        public bool RuntimeInvocationEnabled { get { return _row.RuntimeInvocationEnabled; } }
        /// <summary>
        /// ReplayGateBlocked is the negation of Active, so exactly one gate flag is true for each
        /// entry.
        /// </summary>
        public bool ReplayGateOpen { get { return _row.Active; } }
        public bool ReplayGateBlocked { get { return !_row.Active; } }
        public string Status { get { return _row.Status; } }
        public string IssueCode { get { return _row.IssueCode; } }
        public string Detail { get { return _row.Detail; } }
        public string GeneratedUtc { get { return _row.GeneratedUtc; } }
        /// <summary>
        /// Status is compared to "CHECK" ignoring case, and a null Status gives false.
        /// </summary>
        public bool Issue { get { return string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase); } }
    }

    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleReplayPlanSnapshot {
        private readonly LifecycleHookRow _row;
        /// <summary>
        /// Wraps one row directly without copying its fields.
        /// </summary>
        internal LifecycleReplayPlanSnapshot(LifecycleHookRow row) { _row = row; }
        public int Schema { get { return 1; } }
        public string BindingToken { get { return _row.Token; } }
        public int SequenceNumber { get { return _row.Sequence; } }
        /// <summary>
        /// Accepted follows the row's Known flag, but CanReplayNow is constant false, even for an
        /// accepted and active row.
        /// </summary>
        public bool Accepted { get { return _row.Known; } }
        public bool CanReplayNow { get { return false; } }
        public bool Journaled { get { return _row.Ready; } }
        public string ModId { get { return _row.ModId; } }
        public string DisplayName { get { return _row.DisplayName; } }
        public string HookName { get { return _row.HookName; } }
        public string InvocationKind { get { return ""; } }
        public string EntrypointTypeName { get { return ""; } }
        public string EntrypointMethodName { get { return ""; } }
        public string HookMethodName { get { return _row.MethodName; } }
        public string HookMethodSource { get { return ""; } }
        public int HookMethodParameterCount { get { return 0; } }
        public bool RuntimeInvocationEnabled { get { return _row.RuntimeInvocationEnabled; } }
        public bool ReplayEligible { get { return _row.Active; } }
        public bool ReplayGateOpen { get { return _row.Active; } }
        public bool ReplayGateBlocked { get { return !_row.Active; } }
        public string Status { get { return _row.Status; } }
        /// <summary>
        /// ReasonCode is the row's IssueCode under a different name.
        /// </summary>
        public string ReasonCode { get { return _row.IssueCode; } }
        public string Detail { get { return _row.Detail; } }
        /// <summary>
        /// On each read, returns a new journal entry over the same row when Known is true and null
        /// otherwise. Two reads therefore give distinct objects, and callers must check for null.
        /// </summary>
        public LifecycleJournalEntrySnapshot Entry { get { return _row.Known ? new LifecycleJournalEntrySnapshot(_row) : null; } }
        public string GeneratedUtc { get { return _row.GeneratedUtc; } }
        /// <summary>
        /// Uses the same case-insensitive "CHECK" test as the entry snapshot.
        /// </summary>
        public bool Issue { get { return string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase); } }
    }
}
