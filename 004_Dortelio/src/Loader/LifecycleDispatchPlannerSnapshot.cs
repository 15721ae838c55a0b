/*
 * Presents the native mod runtime's lifecycle state under older dispatch, invocation, binding and
 * token-resolver shapes, without computing anything new. Each top-level snapshot takes a
 * LifecycleView, builds its per-row lists once in the constructor through view.Map, and answers
 * each count by reading the view's Count, ReadyCount, FailedCount, ActiveCount or BlockedCount on
 * every get. Per-row snapshots forward the fields of one LifecycleHookRow, and the plan classes
 * forward one LifecycleHookGroup. Planning, lookup, entrypoint and last-request members return
 * fixed values, so they carry no runtime information.
 */
using System;
using System.Collections.Generic;

namespace Dortelio.Loader
{
    /// <summary>
    /// Marked obsolete, so references from non-obsolete code raise a compiler warning that points
    /// callers to ModRuntime.State; every class in this file carries the same attribute.
    /// </summary>
    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleDispatchPlannerSnapshot
    {
        /// <summary>
        /// Sole state of the snapshot; every non-constant member except the two lists reads through
        /// it, so those values follow whatever the view reports at the moment of the call.
        /// </summary>
        private readonly LifecycleView _view;

        /// <summary>
        /// The two lists are built here once, one wrapper per row that view.Map yields, while
        /// DispatchTargetCount and DispatchIntentCount report _view.Count on each read rather than
        /// the list lengths.
        /// </summary>
        internal LifecycleDispatchPlannerSnapshot(LifecycleView view)
        {
            _view = view;
            DispatchTargets = view.Map(row => new LifecycleDispatchTargetSnapshot(row));
            DispatchIntentions = view.Map(row => new LifecycleDispatchIntentSnapshot(row));
        }

        /// <summary>
        /// Every snapshot type here reports schema 1 as a constant; it is not taken from the view.
        /// </summary>
        public int Schema => 1;
        /// <summary>
        /// Fixed identifier string for this snapshot kind; it does not come from the view.
        /// </summary>
        public string ServiceKey => "solmerel.loader.nativeLifecycleDispatcher";
        public string GeneratedUtc => _view.GeneratedUtc;
        public bool Ready => _view.Ready;
        public string Status => _view.Status;
        public string Detail => _view.Detail;
        /// <summary>
        /// Constant false: no planning is performed, which is why the plan request counters further
        /// down return zero.
        /// </summary>
        public bool PlanningEnabled => false;
        public bool RuntimeDispatchEnabled => _view.RuntimeInvocationEnabled;
        /// <summary>
        /// Counts the runtime's Mods collection, a different source from the row-based counts that
        /// follow, so it need not equal RegistrationCount.
        /// </summary>
        public int CandidateCount => _view.Runtime.Mods.Count;
        /// <summary>
        /// Several names share one view count. Example: a view with Count 5, ReadyCount 3 and
        /// FailedCount 1 reports RegistrationCount 5, PlannedHookCount, HookMethodReadyCount and
        /// DryRunReadyCount 3, and RegistrationIssueCount, HookMethodIssueCount and
        /// DryRunIssueCount 1.
        /// </summary>
        public int RegistrationCount => _view.Count;
        public int PlannedHookCount => _view.ReadyCount;
        public int RegistrationIssueCount => _view.FailedCount;
        public int HookMethodReadyCount => _view.ReadyCount;
        public int HookMethodIssueCount => _view.FailedCount;
        public int DryRunReadyCount => _view.ReadyCount;
        public int DryRunIssueCount => _view.FailedCount;
        /// <summary>
        /// Returns 0; this view applies no library filtering.
        /// </summary>
        public int LibraryExcludedCount => 0;
        public IReadOnlyList<LifecycleDispatchTargetSnapshot> DispatchTargets { get; }
        public int DispatchTargetCount => _view.Count;
        public int DispatchMetadataReadyCount => _view.ReadyCount;
        public int DispatchIssueCount => _view.FailedCount;
        /// <summary>
        /// Open and blocked gate totals come from ActiveCount and BlockedCount; per row, a gate is
        /// blocked exactly when it is not open.
        /// </summary>
        public int DispatchGateOpenCount => _view.ActiveCount;
        public int DispatchGateBlockedCount => _view.BlockedCount;
        public IReadOnlyList<LifecycleDispatchIntentSnapshot> DispatchIntentions { get; }
        public int DispatchIntentCount => _view.Count;
        public int DispatchIntentMetadataReadyCount => _view.ReadyCount;
        /// <summary>
        /// Queued intents and open intent gates both return ActiveCount, so the two properties
        /// report the same number.
        /// </summary>
        public int QueuedDispatchIntentCount => _view.ActiveCount;
        public int DispatchIntentIssueCount => _view.FailedCount;
        public int DispatchIntentGateOpenCount => _view.ActiveCount;
        public int DispatchIntentGateBlockedCount => _view.BlockedCount;
        /// <summary>
        /// These plan counters and the LastDispatch strings below are constants, returning zero and
        /// empty strings whatever the view holds.
        /// </summary>
        public int DispatchPlanRequestCount => 0;
        public int AcceptedDispatchPlanCount => 0;
        public int RejectedDispatchPlanCount => 0;
        public string LastDispatchHookName => "";
        public string LastDispatchStatus => "";
        public string LastDispatchDetail => "";
        public string LastDispatchReason => "";
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleDispatchTargetSnapshot
    {
        /// <summary>
        /// Wraps one row; each value is read from it on every access.
        /// </summary>
        private readonly LifecycleHookRow _row;

        internal LifecycleDispatchTargetSnapshot(LifecycleHookRow row) => _row = row;

        public int Schema => 1;
        public string ModId => _row.ModId;
        public string DisplayName => _row.DisplayName;
        public string HookName => _row.HookName;
        /// <summary>
        /// Invocation kind, entrypoint names, method source and parameter count return empty or
        /// zero, so HookMethodName is the only method information this type carries.
        /// </summary>
        public string InvocationKind => "";
        public string EntrypointTypeName => "";
        public string EntrypointMethodName => "";
        public string HookMethodName => _row.MethodName;
        public string HookMethodSource => "";
        public int HookMethodParameterCount => 0;
        public bool MetadataReady => _row.Ready;
        public bool RuntimeDispatchEnabled => _row.RuntimeInvocationEnabled;
        public bool DispatchGateOpen => _row.Active;
        /// <summary>
        /// Computed as the negation of Active, so for any row exactly one of DispatchGateOpen and
        /// DispatchGateBlocked is true.
        /// </summary>
        public bool DispatchGateBlocked => !_row.Active;
        public string Status => _row.Status;
        public string IssueCode => _row.IssueCode;
        public string Detail => _row.Detail;
        /// <summary>
        /// True when Status equals CHECK ignoring case, so check or Check also match; a null Status
        /// gives false, because the static string.Equals returns false when only one side is null.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleDispatchIntentSnapshot
    {
        private readonly LifecycleHookRow _row;

        internal LifecycleDispatchIntentSnapshot(LifecycleHookRow row) => _row = row;

        public int Schema => 1;
        public string ModId => _row.ModId;
        public string DisplayName => _row.DisplayName;
        public string HookName => _row.HookName;
        public string InvocationKind => "";
        public string EntrypointTypeName => "";
        public string EntrypointMethodName => "";
        public string HookMethodName => _row.MethodName;
        public string HookMethodSource => "";
        public int HookMethodParameterCount => 0;
        public bool MetadataReady => _row.Ready;
        /// <summary>
        /// Queued and DispatchGateOpen both read Active, so an intent is queued exactly when its
        /// gate is open.
        /// </summary>
        public bool Queued => _row.Active;
        public bool RuntimeDispatchEnabled => _row.RuntimeInvocationEnabled;
        public bool DispatchGateOpen => _row.Active;
        public bool DispatchGateBlocked => !_row.Active;
        public string Status => _row.Status;
        public string IssueCode => _row.IssueCode;
        public string Detail => _row.Detail;
        /// <summary>
        /// Unlike the target snapshot, the intent also exposes the row's GeneratedUtc.
        /// </summary>
        public string GeneratedUtc => _row.GeneratedUtc;
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleDispatchPlan
    {
        /// <summary>
        /// One hook group backs the plan, so its counts cover that group's rows rather than the
        /// whole view.
        /// </summary>
        private readonly LifecycleHookGroup _group;

        internal LifecycleDispatchPlan(LifecycleHookGroup group) => _group = group;

        public string HookName => _group.HookName;
        public int TargetCount => _group.Count;
        public int MetadataReadyTargetCount => _group.ReadyCount;
        public int IssueTargetCount => _group.FailedCount;
        public int DispatchGateOpenCount => _group.ActiveCount;
        public int DispatchGateBlockedCount => _group.BlockedCount;
        /// <summary>
        /// Forwarded from the group as stored; it is independent of CanDispatchNow.
        /// </summary>
        public bool Accepted => _group.Accepted;
        /// <summary>
        /// Computed rather than forwarded: true when at least one row in the group has an open
        /// gate. Example: ActiveCount 0 with BlockedCount 4 gives false, while ActiveCount 1 gives
        /// true whatever Accepted or RuntimeDispatchEnabled say.
        /// </summary>
        public bool CanDispatchNow => _group.ActiveCount > 0;
        public bool RuntimeDispatchEnabled => _group.RuntimeInvocationEnabled;
        public string Status => _group.Status;
        public string ReasonCode => _group.ReasonCode;
        public string Detail => _group.Detail;
        public string GeneratedUtc => _group.GeneratedUtc;
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleInvocationPlannerSnapshot
    {
        private readonly LifecycleView _view;

        /// <summary>
        /// Builds only the request list; the dispatch target and intent counts come straight from
        /// the view without lists of their own.
        /// </summary>
        internal LifecycleInvocationPlannerSnapshot(LifecycleView view)
        {
            _view = view;
            InvocationRequests = view.Map(row => new LifecycleInvocationRequestSnapshot(row));
        }

        public int Schema => 1;
        public string ServiceKey => "solmerel.loader.nativeLifecycleInvocationBridge";
        public string GeneratedUtc => _view.GeneratedUtc;
        public bool Ready => _view.Ready;
        public string Status => _view.Status;
        public string Detail => _view.Detail;
        /// <summary>
        /// Constant false, while RuntimeInvocationEnabled below still follows the view.
        /// </summary>
        public bool PlanningEnabled => false;
        public bool RuntimeInvocationEnabled => _view.RuntimeInvocationEnabled;
        public int CandidateCount => _view.Runtime.Mods.Count;
        public int DispatchTargetCount => _view.Count;
        public int DispatchIntentCount => _view.Count;
        public int QueuedDispatchIntentCount => _view.ActiveCount;
        public int DispatchIntentIssueCount => _view.FailedCount;
        public int LibraryExcludedCount => 0;
        public IReadOnlyList<LifecycleInvocationRequestSnapshot> InvocationRequests { get; }
        public int InvocationRequestCount => _view.Count;
        /// <summary>
        /// Adapter readiness is the view's ReadyCount, matching each request's AdapterReady, which
        /// reads the row's Ready flag.
        /// </summary>
        public int AdapterReadyCount => _view.ReadyCount;
        public int InvocationIssueCount => _view.FailedCount;
        public int InvocationGateOpenCount => _view.ActiveCount;
        public int InvocationGateBlockedCount => _view.BlockedCount;
        public int InvocationPlanRequestCount => 0;
        public int AcceptedInvocationPlanCount => 0;
        public int RejectedInvocationPlanCount => 0;
        public string LastInvocationHookName => "";
        public string LastInvocationStatus => "";
        public string LastInvocationDetail => "";
        public string LastInvocationReason => "";
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleInvocationRequestSnapshot
    {
        private readonly LifecycleHookRow _row;

        internal LifecycleInvocationRequestSnapshot(LifecycleHookRow row) => _row = row;

        public int Schema => 1;
        public string ModId => _row.ModId;
        public string DisplayName => _row.DisplayName;
        public string HookName => _row.HookName;
        public string InvocationKind => "";
        public string EntrypointTypeName => "";
        public string EntrypointMethodName => "";
        public string HookMethodName => _row.MethodName;
        public string HookMethodSource => "";
        public int HookMethodParameterCount => 0;
        /// <summary>
        /// The row's Ready flag under invocation naming.
        /// </summary>
        public bool AdapterReady => _row.Ready;
        public bool RuntimeInvocationEnabled => _row.RuntimeInvocationEnabled;
        public bool InvocationGateOpen => _row.Active;
        /// <summary>
        /// Negation of Active, so open and blocked never agree for a row.
        /// </summary>
        public bool InvocationGateBlocked => !_row.Active;
        public string Status => _row.Status;
        public string IssueCode => _row.IssueCode;
        public string Detail => _row.Detail;
        public string GeneratedUtc => _row.GeneratedUtc;
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleInvocationPlan
    {
        private readonly LifecycleHookGroup _group;

        internal LifecycleInvocationPlan(LifecycleHookGroup group) => _group = group;

        public string HookName => _group.HookName;
        public int RequestCount => _group.Count;
        public int AdapterReadyCount => _group.ReadyCount;
        public int IssueCount => _group.FailedCount;
        public int InvocationGateOpenCount => _group.ActiveCount;
        public int InvocationGateBlockedCount => _group.BlockedCount;
        public bool Accepted => _group.Accepted;
        /// <summary>
        /// Same rule as CanDispatchNow: true once the group's ActiveCount exceeds zero.
        /// </summary>
        public bool CanInvokeNow => _group.ActiveCount > 0;
        public bool RuntimeInvocationEnabled => _group.RuntimeInvocationEnabled;
        public string Status => _group.Status;
        public string ReasonCode => _group.ReasonCode;
        public string Detail => _group.Detail;
        public string GeneratedUtc => _group.GeneratedUtc;
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleBindingsSnapshot
    {
        private readonly LifecycleView _view;

        /// <summary>
        /// Builds the binding wrappers and a separate list of each row's Token string, both mapped
        /// from the same view.
        /// </summary>
        internal LifecycleBindingsSnapshot(LifecycleView view)
        {
            _view = view;
            Bindings = view.Map(row => new LifecycleBindingSnapshot(row));
            BindingTokens = view.Map(row => row.Token);
        }

        public int Schema => 1;
        public string ServiceKey => "solmerel.loader.nativeLifecycleInvocationAdapter";
        public string GeneratedUtc => _view.GeneratedUtc;
        public bool Ready => _view.Ready;
        public string Status => _view.Status;
        public string Detail => _view.Detail;
        /// <summary>
        /// Constant false; no binding step runs here, and tokens are taken from the rows as they
        /// are.
        /// </summary>
        public bool BindingEnabled => false;
        public bool RuntimeInvocationEnabled => _view.RuntimeInvocationEnabled;
        public int CandidateCount => _view.Runtime.Mods.Count;
        public int DispatchTargetCount => _view.Count;
        public int DispatchIntentCount => _view.Count;
        public int QueuedDispatchIntentCount => _view.ActiveCount;
        public int InvocationRequestCount => _view.Count;
        public int AdapterReadyCount => _view.ReadyCount;
        public int InvocationIssueCount => _view.FailedCount;
        public int BridgeInvocationGateOpenCount => _view.ActiveCount;
        public int BridgeInvocationGateBlockedCount => _view.BlockedCount;
        public int BridgePlanRequestCount => 0;
        public int BridgeAcceptedPlanCount => 0;
        public int BridgeRejectedPlanCount => 0;
        public int LibraryExcludedCount => 0;
        public IReadOnlyList<LifecycleBindingSnapshot> Bindings { get; }
        public int BindingCount => _view.Count;
        public int BindingReadyCount => _view.ReadyCount;
        public int BindingIssueCount => _view.FailedCount;
        /// <summary>
        /// Equals the view's total Count; it is not filtered by each row's Known flag, which the
        /// per-binding BindingTokenIssued reads.
        /// </summary>
        public int BindingTokenIssuedCount => _view.Count;
        /// <summary>
        /// Eligible and open gate counts both read ActiveCount, so they report the same number.
        /// </summary>
        public int InvocationEligibleCount => _view.ActiveCount;
        public int InvocationGateOpenCount => _view.ActiveCount;
        public int InvocationGateBlockedCount => _view.BlockedCount;
        public IReadOnlyList<string> BindingTokens { get; }
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleBindingSnapshot
    {
        private readonly LifecycleHookRow _row;

        internal LifecycleBindingSnapshot(LifecycleHookRow row) => _row = row;

        public int Schema => 1;
        public string ModId => _row.ModId;
        public string DisplayName => _row.DisplayName;
        public string HookName => _row.HookName;
        public string InvocationKind => "";
        public string EntrypointTypeName => "";
        public string EntrypointMethodName => "";
        public string HookMethodName => _row.MethodName;
        public string HookMethodSource => "";
        public int HookMethodParameterCount => 0;
        /// <summary>
        /// The token and whether it counts as issued come from different fields: BindingToken
        /// returns the row's Token, while BindingTokenIssued reads Known.
        /// </summary>
        public string BindingToken => _row.Token;
        public bool BindingTokenIssued => _row.Known;
        public bool BindingReady => _row.Ready;
        /// <summary>
        /// Eligibility and the open gate share the Active flag.
        /// </summary>
        public bool InvocationEligible => _row.Active;
        public bool RuntimeInvocationEnabled => _row.RuntimeInvocationEnabled;
        public bool InvocationGateOpen => _row.Active;
        public bool InvocationGateBlocked => !_row.Active;
        public string Status => _row.Status;
        public string IssueCode => _row.IssueCode;
        public string Detail => _row.Detail;
        public string GeneratedUtc => _row.GeneratedUtc;
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleTokenResolverSnapshot
    {
        private readonly LifecycleView _view;

        /// <summary>
        /// Builds resolution wrappers and token strings from the view; no lookup snapshots are
        /// created here, so LookupResults stays empty.
        /// </summary>
        internal LifecycleTokenResolverSnapshot(LifecycleView view)
        {
            _view = view;
            TokenResolutions = view.Map(row => new LifecycleTokenResolutionSnapshot(row));
            ResolvedBindingTokens = view.Map(row => row.Token);
        }

        public int Schema => 1;
        public string ServiceKey => "solmerel.loader.nativeLifecycleInvocationTokenResolver";
        public string GeneratedUtc => _view.GeneratedUtc;
        public bool Ready => _view.Ready;
        public string Status => _view.Status;
        public string Detail => _view.Detail;
        public bool ResolvingEnabled => false;
        public bool RuntimeInvocationEnabled => _view.RuntimeInvocationEnabled;
        public int CandidateCount => _view.Runtime.Mods.Count;
        public int DispatchTargetCount => _view.Count;
        public int DispatchIntentCount => _view.Count;
        public int QueuedDispatchIntentCount => _view.ActiveCount;
        public int InvocationRequestCount => _view.Count;
        public int BindingCount => _view.Count;
        public int BindingReadyCount => _view.ReadyCount;
        public int BindingIssueCount => _view.FailedCount;
        public int BindingTokenIssuedCount => _view.Count;
        public int AdapterInvocationEligibleCount => _view.ActiveCount;
        public int AdapterInvocationGateOpenCount => _view.ActiveCount;
        public int AdapterInvocationGateBlockedCount => _view.BlockedCount;
        public int LibraryExcludedCount => 0;
        public IReadOnlyList<LifecycleTokenResolutionSnapshot> TokenResolutions { get; }
        public int TokenResolutionCount => _view.Count;
        /// <summary>
        /// Resolved count is the full row count, like TokenResolutionCount, not a tally of rows
        /// with Known set.
        /// </summary>
        public int TokenResolvedCount => _view.Count;
        public int TokenIssueCount => _view.FailedCount;
        public int InvocationEligibleCount => _view.ActiveCount;
        public int InvocationGateOpenCount => _view.ActiveCount;
        public int InvocationGateBlockedCount => _view.BlockedCount;
        /// <summary>
        /// Returns the empty array from Array.Empty, so callers get an empty list rather than null,
        /// in line with LookupResultCount of 0.
        /// </summary>
        public IReadOnlyList<LifecycleTokenLookupSnapshot> LookupResults => Array.Empty<LifecycleTokenLookupSnapshot>();
        public int LookupResultCount => 0;
        public int LookupRequestCount => 0;
        public int AcceptedLookupCount => 0;
        public int RejectedLookupCount => 0;
        public string LastLookupToken => "";
        public string LastLookupStatus => "";
        public string LastLookupDetail => "";
        public string LastLookupReason => "";
        public IReadOnlyList<string> ResolvedBindingTokens { get; }
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleTokenLookupSnapshot
    {
        private readonly LifecycleHookRow _row;

        /// <summary>
        /// Built from a single row; Success and TokenResolved both read Known, so they are equal
        /// for every instance.
        /// </summary>
        internal LifecycleTokenLookupSnapshot(LifecycleHookRow row) => _row = row;

        public int Schema => 1;
        public string BindingToken => _row.Token;
        public bool Success => _row.Known;
        public bool TokenResolved => _row.Known;
        public string ModId => _row.ModId;
        public string DisplayName => _row.DisplayName;
        public string HookName => _row.HookName;
        public string InvocationKind => "";
        public string EntrypointTypeName => "";
        public string EntrypointMethodName => "";
        public string HookMethodName => _row.MethodName;
        public string HookMethodSource => "";
        public int HookMethodParameterCount => 0;
        public bool RuntimeInvocationEnabled => _row.RuntimeInvocationEnabled;
        public bool InvocationEligible => _row.Active;
        public bool InvocationGateOpen => _row.Active;
        public bool InvocationGateBlocked => !_row.Active;
        public string Status => _row.Status;
        /// <summary>
        /// Exposes the row's IssueCode under the name ReasonCode.
        /// </summary>
        public string ReasonCode => _row.IssueCode;
        public string Detail => _row.Detail;
        /// <summary>
        /// Creates a new resolution wrapper over the same row on each get while Known is true, so
        /// two reads return distinct objects; when Known is false the result is null.
        /// </summary>
        public LifecycleTokenResolutionSnapshot? Resolution => _row.Known ? new LifecycleTokenResolutionSnapshot(_row) : null;
        public string GeneratedUtc => _row.GeneratedUtc;
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }

    [ObsoleteAttribute("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleTokenResolutionSnapshot
    {
        private readonly LifecycleHookRow _row;

        /// <summary>
        /// Wraps one row, the same way the lookup's Resolution property builds it.
        /// </summary>
        internal LifecycleTokenResolutionSnapshot(LifecycleHookRow row) => _row = row;

        public int Schema => 1;
        public string ModId => _row.ModId;
        public string DisplayName => _row.DisplayName;
        public string HookName => _row.HookName;
        public string InvocationKind => "";
        public string EntrypointTypeName => "";
        public string EntrypointMethodName => "";
        public string HookMethodName => _row.MethodName;
        public string HookMethodSource => "";
        public int HookMethodParameterCount => 0;
        public string BindingToken => _row.Token;
        /// <summary>
        /// Issued and resolved both read Known, so they are always equal for one row.
        /// </summary>
        public bool BindingTokenIssued => _row.Known;
        public bool TokenResolved => _row.Known;
        public bool BindingReady => _row.Ready;
        public bool InvocationEligible => _row.Active;
        public bool RuntimeInvocationEnabled => _row.RuntimeInvocationEnabled;
        public bool InvocationGateOpen => _row.Active;
        public bool InvocationGateBlocked => !_row.Active;
        public string Status => _row.Status;
        public string IssueCode => _row.IssueCode;
        public string Detail => _row.Detail;
        public string GeneratedUtc => _row.GeneratedUtc;
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }
}
