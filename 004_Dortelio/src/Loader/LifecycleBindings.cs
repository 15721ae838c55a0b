/*
 * Exposes the native mod runtime's current state through a set of static, read-only lifecycle
 * facades. Every facade property goes through LifecycleView.Current, which builds one view per
 * ModRuntime.State snapshot. Building a view flattens each mod's hooks into rows ordered by hook,
 * groups those rows per hook name, and wraps the result in the per-facade snapshot objects. Token
 * lookups go through Find and hook-name lookups through Group; both return a placeholder row or an
 * empty group instead of null when nothing matches. The facades' planning switches are fixed to
 * false, while readiness, counts and the invocation flag come from the runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader;

[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
public static class LifecycleBindings
{
    public const string ServiceKey = "openacai.loader.nativeLifecycleInvocationAdapter";
    public const int MaxBindingCount = 512;
    public const int MaxHookNameLength = 64;

    /// <summary>
    /// Each access reads LifecycleView.Current again, so two reads can come from different views if
    /// ModRuntime.State is replaced between them; keep one snapshot in a local when several values
    /// must agree.
    /// </summary>
    public static LifecycleBindingsSnapshot State => LifecycleView.Current.Bindings;

    public static bool Ready => State.Ready;

    /// <summary>
    /// Fixed to false and not tied to the runtime, unlike RuntimeInvocationEnabled below.
    /// </summary>
    public static bool BindingEnabled => false;

    public static bool RuntimeInvocationEnabled => State.RuntimeInvocationEnabled;

    public static IReadOnlyList<LifecycleBindingSnapshot> Bindings => State.Bindings;

    public static IReadOnlyList<LifecycleBindingSnapshot> GetBindings() => Bindings;

    public static IReadOnlyList<string> GetBindingTokens() => State.BindingTokens;

    /// <summary>
    /// Does no separate rebuild: it returns State, which is rebuilt only when ModRuntime.State is a
    /// different object from the one the cached view was made from.
    /// </summary>
    public static LifecycleBindingsSnapshot Refresh() => State;
}

[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
public static class LifecycleTokenResolver
{
    public const string ServiceKey = "openacai.loader.nativeLifecycleInvocationTokenResolver";
    public const int MaxResolutionCount = 512;
    public const int MaxLookupResultCount = 128;

    public static LifecycleTokenResolverSnapshot State => LifecycleView.Current.Tokens;

    public static bool Ready => State.Ready;

    public static bool ResolvingEnabled => false;

    public static bool RuntimeInvocationEnabled => State.RuntimeInvocationEnabled;

    public static IReadOnlyList<LifecycleTokenResolutionSnapshot> TokenResolutions =>
        State.TokenResolutions;

    public static IReadOnlyList<LifecycleTokenLookupSnapshot> LookupResults => State.LookupResults;

    public static IReadOnlyList<LifecycleTokenResolutionSnapshot> GetTokenResolutions() =>
        TokenResolutions;

    public static IReadOnlyList<LifecycleTokenLookupSnapshot> GetLookupResults() =>
        LookupResults;

    /// <summary>
    /// Always yields a snapshot; an unmatched or null token gives one built on the placeholder row
    /// rather than null.
    /// </summary>
    public static LifecycleTokenLookupSnapshot LookupBindingToken(string bindingToken) =>
        new LifecycleTokenLookupSnapshot(LifecycleView.Current.Find(bindingToken));

    public static bool TryResolveBindingToken(
        string bindingToken,
        out LifecycleTokenResolutionSnapshot resolution)
    {
        // Unlike LookupBindingToken and ResolveBindingToken, this sets resolution to null and
        // returns false when the token matches no bound hook.
        var row = LifecycleView.Current.Find(bindingToken);
        resolution = row.Known ? new LifecycleTokenResolutionSnapshot(row) : null;
        return row.Known;
    }

    public static LifecycleTokenResolutionSnapshot ResolveBindingToken(string bindingToken) =>
        new LifecycleTokenResolutionSnapshot(LifecycleView.Current.Find(bindingToken));

    public static LifecycleTokenResolverSnapshot Refresh() => State;
}

[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
public static class LifecycleJournal
{
    public const string ServiceKey = "openacai.loader.nativeLifecycleInvocationJournal";
    public const int MaxJournalEntryCount = 512;
    public const int MaxReplayPlanCount = 128;

    public static LifecycleJournalSnapshot State => LifecycleView.Current.Journal;

    public static bool Ready => State.Ready;

    public static bool JournalingEnabled => false;

    public static bool RuntimeInvocationEnabled => State.RuntimeInvocationEnabled;

    public static IReadOnlyList<LifecycleJournalEntrySnapshot> JournalEntries =>
        State.JournalEntries;

    public static IReadOnlyList<LifecycleReplayPlanSnapshot> ReplayPlans => State.ReplayPlans;

    public static IReadOnlyList<LifecycleJournalEntrySnapshot> GetJournalEntries() => JournalEntries;

    public static IReadOnlyList<LifecycleReplayPlanSnapshot> GetReplayPlans() => ReplayPlans;

    /// <summary>
    /// Looks up the row by token, as the resolver does; an unmatched token still yields a plan,
    /// built on the placeholder row.
    /// </summary>
    public static LifecycleReplayPlanSnapshot PlanReplay(string bindingToken) =>
        new LifecycleReplayPlanSnapshot(LifecycleView.Current.Find(bindingToken));

    public static LifecycleJournalSnapshot Refresh() => State;
}

[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
public static class LifecycleSchedulePlanner
{
    public const string ServiceKey = "openacai.loader.nativeLifecycleInvocationScheduler";
    public const int MaxScheduleEntryCount = 512;
    public const int MaxScheduleBatchCount = 128;
    public const int MaxSchedulePlanCount = 128;

    public static LifecycleSchedulePlannerSnapshot State => LifecycleView.Current.Scheduler;

    public static bool Ready => State.Ready;

    public static bool SchedulingEnabled => false;

    public static bool RuntimeInvocationEnabled => State.RuntimeInvocationEnabled;

    public static IReadOnlyList<LifecycleScheduleBatchSnapshot> ScheduleBatches =>
        State.ScheduleBatches;

    public static IReadOnlyList<LifecycleScheduleEntrySnapshot> ScheduleEntries =>
        State.ScheduleEntries;

    public static IReadOnlyList<LifecycleSchedulePlanSnapshot> SchedulePlans => State.SchedulePlans;

    public static IReadOnlyList<LifecycleScheduleBatchSnapshot> GetScheduleBatches() => ScheduleBatches;

    public static IReadOnlyList<LifecycleScheduleEntrySnapshot> GetScheduleEntries() => ScheduleEntries;

    public static IReadOnlyList<LifecycleSchedulePlanSnapshot> GetSchedulePlans() => SchedulePlans;

    /// <summary>
    /// Goes through Group, so the name is trimmed and, if it parses as a native hook, compared in
    /// its lower-case enum form; an unmatched name yields a plan over an empty group.
    /// </summary>
    public static LifecycleSchedulePlanSnapshot PlanSchedule(string hookName) =>
        new LifecycleSchedulePlanSnapshot(LifecycleView.Current.Group(hookName));

    public static LifecycleSchedulePlannerSnapshot Refresh() => State;
}

[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
public static class LifecycleExecutionPlanner
{
    public const string ServiceKey = "openacai.loader.nativeLifecycleInvocationExecutor";
    public const int MaxExecutionDecisionCount = 512;
    public const int MaxExecutionBatchCount = 128;
    public const int MaxExecutionPlanCount = 128;

    public static LifecycleExecutionPlannerSnapshot State => LifecycleView.Current.Executor;

    public static bool Ready => State.Ready;

    public static bool ExecutionPlanningEnabled => false;

    public static bool RuntimeInvocationEnabled => State.RuntimeInvocationEnabled;

    public static IReadOnlyList<LifecycleExecutionBatchSnapshot> ExecutionBatches =>
        State.ExecutionBatches;

    public static IReadOnlyList<LifecycleExecutionDecisionSnapshot> ExecutionDecisions =>
        State.ExecutionDecisions;

    public static IReadOnlyList<LifecycleExecutionPlanSnapshot> ExecutionPlans =>
        State.ExecutionPlans;

    public static IReadOnlyList<LifecycleExecutionBatchSnapshot> GetExecutionBatches() =>
        ExecutionBatches;

    public static IReadOnlyList<LifecycleExecutionDecisionSnapshot> GetExecutionDecisions() =>
        ExecutionDecisions;

    public static IReadOnlyList<LifecycleExecutionPlanSnapshot> GetExecutionPlans() =>
        ExecutionPlans;

    /// <summary>
    /// Same lookup as PlanSchedule, wrapped in an execution plan.
    /// </summary>
    public static LifecycleExecutionPlanSnapshot PlanExecution(string hookName) =>
        new LifecycleExecutionPlanSnapshot(LifecycleView.Current.Group(hookName));

    public static LifecycleExecutionPlannerSnapshot Refresh() => State;
}

/// <summary>
/// Immutable projection of one ModRuntimeSnapshot into ordered hook rows and per-hook groups,
/// shared by every facade snapshot built from it.
/// </summary>
[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
internal sealed class LifecycleView
{
    /// <summary>
    /// Holds the last view built; Current replaces it as a whole and never changes it in place.
    /// </summary>
    private static LifecycleView _current;
    private LifecycleView(ModRuntimeSnapshot runtime)
    {
        Runtime = runtime;
        // Stamped once per view in round-trip format and shared by all its rows, groups and
        // snapshots, so it marks when the view was built, not when it was read.
        GeneratedUtc = DateTimeOffset.UtcNow.ToString("O");
        // Invocation counts as enabled only while the runtime allows execution and has not
        // stopped.
        RuntimeInvocationEnabled = runtime.ExecutionEnabled && !runtime.Stopped;
        // OrderBy is stable, so hooks with equal order keep mod order, and names that do not parse
        // get order -1 and sort ahead of every known hook.
        var pairs = runtime.Mods.SelectMany(mod => mod.Hooks.Select(hook => (Mod: mod, Hook: hook)))
            .OrderBy(pair => HookOrderOf(pair.Hook.Name)).ToArray();
        var rows = new List<LifecycleHookRow>(pairs.Length);
        var groups = new List<LifecycleHookGroup>();
        // GroupBy keeps the order in which keys first appear, so groups also come out in hook
        // order. Example: if hook X, bound by mods A and B, sorts before hook Y, bound by A, the
        // rows are A:X (sequence 1, batch 1, hook 1), B:X (2, 1, 2) and A:Y (3, 2, 1).
        foreach (var group in pairs.GroupBy(pair => pair.Hook.Name))
        {
            var groupRows = group.Select((pair, index) => new LifecycleHookRow(this, pair.Mod, pair.Hook,
                rows.Count + index + 1, groups.Count + 1, index + 1)).ToArray();
            // The group sequence is read before groups.Add, so it equals the batch number given to
            // the group's rows.
            rows.AddRange(groupRows); groups.Add(new(this, group.Key, groupRows, groups.Count + 1));
        }
        Rows = rows; Groups = groups; Count = rows.Count;
        FailedCount = rows.Count(row => row.Failed); ActiveCount = rows.Count(row => row.Active);
        // Readiness follows load completion only; failures show up in Status, not in Ready.
        Ready = runtime.LoadCompleted;
        // PENDING takes precedence over CHECK, so a run with failures still reports PENDING until
        // loading completes.
        Status = !runtime.LoadCompleted ? "PENDING" : runtime.FailedCount > 0 ? "CHECK" : "READY";
        Detail = "Derived from ModRuntime.State: " + Count + " bound hook(s) across " +
            runtime.Mods.Count + " native mod(s), " + runtime.FailedCount + " failed.";
        // These snapshots come last because Registry reads Rows through Map in its constructor;
        // they must stay after Rows and the counts are set.
        Registry = new(this); Dispatcher = new(this); Invocation = new(this); Bindings = new(this);
        Tokens = new(this); Journal = new(this); Scheduler = new(this); Executor = new(this);
    }

    /// <summary>
    /// Rebuilds the view whenever ModRuntime.State returns a different object, compared by
    /// reference, not content. Two threads may each build a view at once; each returns its own, and
    /// the later write is the one cached.
    /// </summary>
    internal static LifecycleView Current
    {
        get
        {
            var runtime = ModRuntime.State; var view = System.Threading.Volatile.Read(ref _current);
            if (view is null || !ReferenceEquals(view.Runtime, runtime))
                System.Threading.Volatile.Write(ref _current, view = new(runtime)); return view;
        }
    }

    internal ModRuntimeSnapshot Runtime { get; }
    internal string GeneratedUtc { get; }
    internal bool RuntimeInvocationEnabled { get; }
    internal IReadOnlyList<LifecycleHookRow> Rows { get; }
    internal IReadOnlyList<LifecycleHookGroup> Groups { get; }
    internal int Count { get; }
    internal int FailedCount { get; }
    internal int ActiveCount { get; }
    /// <summary>
    /// Example: 5 rows with 1 failed and 3 active give ReadyCount 4 and BlockedCount 2; a failed
    /// row that is also inactive counts in both.
    /// </summary>
    internal int ReadyCount => Count - FailedCount;
    internal int BlockedCount => Count - ActiveCount;
    internal bool Ready { get; }
    internal string Status { get; }
    internal string Detail { get; }
    internal LifecycleRegistrySnapshot Registry { get; }
    internal LifecycleDispatchPlannerSnapshot Dispatcher { get; }
    internal LifecycleInvocationPlannerSnapshot Invocation { get; }
    internal LifecycleBindingsSnapshot Bindings { get; }
    internal LifecycleTokenResolverSnapshot Tokens { get; }
    internal LifecycleJournalSnapshot Journal { get; }
    internal LifecycleSchedulePlannerSnapshot Scheduler { get; }
    internal LifecycleExecutionPlannerSnapshot Executor { get; }

    /// <summary>
    /// Materializes the projection into an array once, so create does not run again on each
    /// enumeration.
    /// </summary>
    internal IReadOnlyList<T> Map<T>(Func<LifecycleHookRow, T> create) =>
        Array.AsReadOnly(Rows.Select(create).ToArray());

    /// <summary>
    /// Tokens compare case-insensitively, and the first row in sequence order wins if two rows
    /// share a token. No match, including a null token, gives a placeholder row with Known false.
    /// </summary>
    internal LifecycleHookRow Find(string bindingToken) =>
        Rows.FirstOrDefault(row => string.Equals(row.Token, bindingToken, StringComparison.OrdinalIgnoreCase))
        ?? LifecycleHookRow.Unknown(this, bindingToken);

    internal LifecycleHookGroup Group(string hookName)
    {
        // A name that parses as a native hook is normalized to its lower-case enum name; anything
        // else is only trimmed, with null treated as empty.
        var name = ModRuntime.TryParseHook((hookName ?? "").Trim(), out var hook)
            ? hook.ToString().ToLowerInvariant()
            : (hookName ?? "").Trim();
        // Names are compared ordinally and case-sensitively against the hook names as the runtime
        // reported them. A miss returns a new empty group with sequence 0, whose reason code tells
        // an unparsable name apart from a valid hook that no mod bound.
        return Groups.FirstOrDefault(group => group.HookName == name) ??
            new(this, name, Array.Empty<LifecycleHookRow>(), 0);
    }

    /// <summary>
    /// Uses the enum's numeric value as the sort key, and -1 for names that do not parse.
    /// </summary>
    internal static int HookOrderOf(string hookName) =>
        ModRuntime.TryParseHook(hookName, out var hook) ? (int)hook : -1;
}

/// <summary>
/// One bound hook of one mod, or a placeholder standing in for an unmatched token.
/// </summary>
[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
internal sealed class LifecycleHookRow
{
    internal LifecycleHookRow(LifecycleView view, ModRuntimeEntry mod, ModRuntimeHook hook,
        int sequence, int batchSequence, int hookSequence)
    {
        View = view; Known = true; ModId = mod.ModId ?? ""; DisplayName = mod.Name ?? "";
        HookName = hook.Name; HookOrder = LifecycleView.HookOrderOf(hook.Name);
        // The token is the mod id and hook name joined by a colon, so mod id m and hook name h
        // give m:h.
        MethodName = hook.MethodName ?? ""; Token = ModId + ":" + HookName;
        Sequence = sequence; BatchSequence = batchSequence; HookSequence = hookSequence;
        // Failure outranks activity: a failed mod reads CHECK even when active. An inactive mod
        // that has not failed reads INFO while Ready stays true.
        Active = mod.Active; Failed = mod.Failed; Status = Failed ? "CHECK" : Active ? "READY" : "INFO";
        IssueCode = Failed ? "mod-failed" : ""; Detail = mod.Detail ?? "";
    }

    /// <summary>
    /// Placeholder constructor: Known, Active and Failed stay false and all sequences stay 0, so
    /// Ready is false and the row counts as blocked.
    /// </summary>
    private LifecycleHookRow(LifecycleView view, string token)
    {
        View = view; ModId = DisplayName = HookName = MethodName = ""; Token = token ?? "";
        HookOrder = -1; Status = "CHECK"; IssueCode = "unknown-token";
        Detail = "No bound native lifecycle hook matches this token.";
    }

    internal static LifecycleHookRow Unknown(LifecycleView view, string token) =>
        new(view, token);

    internal LifecycleView View { get; }
    internal bool Known { get; }
    internal string ModId { get; }
    internal string DisplayName { get; }
    internal string HookName { get; }
    internal int HookOrder { get; }
    internal string MethodName { get; }
    internal string Token { get; }
    internal int Sequence { get; }
    internal int BatchSequence { get; }
    internal int HookSequence { get; }
    internal bool Active { get; }
    internal bool Failed { get; }
    internal bool Ready => Known && !Failed;
    internal string Status { get; }
    internal string IssueCode { get; }
    internal string Detail { get; }
    internal string GeneratedUtc => View.GeneratedUtc;
    internal bool RuntimeInvocationEnabled => View.RuntimeInvocationEnabled;
}

[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
internal sealed class LifecycleHookGroup
{
    /// <summary>
    /// Counts, status and texts are fixed at construction from the given rows.
    /// </summary>
    internal LifecycleHookGroup(LifecycleView view, string hookName,
        IReadOnlyList<LifecycleHookRow> rows, int sequence)
    {
        View = view; HookName = hookName ?? ""; HookOrder = LifecycleView.HookOrderOf(HookName);
        Rows = rows; Sequence = sequence; Count = rows.Count;
        FailedCount = rows.Count(row => row.Failed); ActiveCount = rows.Count(row => row.Active);
        // An empty group is always CHECK. Otherwise any failure gives CHECK, all rows active gives
        // READY, and a mix without failures gives INFO. Example: 3 rows with 1 failed and 2 active
        // give CHECK, mod-failed and the detail 3 bound hook(s), 2 active, 1 failed.
        Status = Count == 0 || FailedCount > 0 ? "CHECK" : ActiveCount == Count ? "READY" : "INFO";
        ReasonCode = Count > 0 ? FailedCount > 0 ? "mod-failed" : "" :
            HookOrder < 0 ? "unsupported-hook" : "no-bound-hooks";
        Detail = Count > 0 ? Count + " bound hook(s), " + ActiveCount + " active, " + FailedCount + " failed." :
            HookOrder < 0 ? "Unsupported native lifecycle hook." : "No native mod has bound this lifecycle hook.";
    }

    internal LifecycleView View { get; }
    internal string HookName { get; }
    internal int HookOrder { get; }
    internal IReadOnlyList<LifecycleHookRow> Rows { get; }
    internal int Sequence { get; }
    internal int Count { get; }
    internal int FailedCount { get; }
    internal int ActiveCount { get; }
    internal int ReadyCount => Count - FailedCount;
    internal int BlockedCount => Count - ActiveCount;
    /// <summary>
    /// True only for groups with rows, so the empty groups that Group builds for misses are never
    /// accepted.
    /// </summary>
    internal bool Accepted => Count > 0;
    internal string Status { get; }
    internal string ReasonCode { get; }
    internal string Detail { get; }
    internal string GeneratedUtc => View.GeneratedUtc;
    internal bool RuntimeInvocationEnabled => View.RuntimeInvocationEnabled;
}

/// <summary>
/// Maps the view onto registry-style counts; several planning counts reuse the same runtime or view
/// totals, and fields with no runtime source are constants.
/// </summary>
[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
public sealed class LifecycleRegistrySnapshot
{
    private readonly LifecycleView _view;
    internal LifecycleRegistrySnapshot(LifecycleView view)
    {
        _view = view;
        // Built once per view, with one registration per row in sequence order.
        PlannedRegistrations = view.Map(row => new LifecycleRegistrationSnapshot(row));
    }

    public int Schema => 1;
    public string ServiceKey => "openacai.loader.nativeLifecycleRegistry";
    public string GeneratedUtc => _view.GeneratedUtc;
    public bool Ready => _view.Ready;
    public string Status => _view.Status;
    public string Detail => _view.Detail;
    public bool PlanningEnabled => false;
    public bool RuntimeInvocationEnabled => _view.RuntimeInvocationEnabled;
    /// <summary>
    /// Mod-level counts here come from the runtime; the hook-level counts below come from the
    /// view's rows.
    /// </summary>
    public int CandidateCount => _view.Runtime.Mods.Count;
    public int HostableCandidateCount => _view.Runtime.LoadedCount;
    public int ExecutionPlanReadyCount => _view.Runtime.LoadedCount;
    public int ExecutionPlanIssueCount => _view.Runtime.FailedCount;
    public int LifecycleHookDeclarationCount => _view.Count;
    public int LibraryExcludedCount => 0;
    public int AcceptedPlanCount => _view.Runtime.LoadedCount;
    public int RejectedPlanCount => _view.Runtime.FailedCount;
    public IReadOnlyList<LifecycleRegistrationSnapshot> PlannedRegistrations { get; }
    public int RegistrationCount => _view.Count;
    public int PlannedHookCount => _view.ReadyCount;
    public int DeferredHookCount => _view.BlockedCount;
    public int RegistrationIssueCount => _view.FailedCount;
    public int InvocationGateOpenCount => _view.ActiveCount;
    public int InvocationGateBlockedCount => _view.BlockedCount;
    public int DryRunEvaluationCount => _view.Count;
    public int DryRunReadyCount => _view.ReadyCount;
    public int DryRunBlockedCount => _view.BlockedCount;
    public int DryRunIssueCount => _view.FailedCount;
    public int HookMethodReadyCount => _view.ReadyCount;
    public int HookMethodIssueCount => _view.FailedCount;
}

/// <summary>
/// Per-row projection: the method-detail flags mirror Known, the ready and planned flags mirror
/// Ready, and the gate flags mirror Active.
/// </summary>
[Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
public sealed class LifecycleRegistrationSnapshot
{
    private readonly LifecycleHookRow _row;
    internal LifecycleRegistrationSnapshot(LifecycleHookRow row) => _row = row;

    public int Schema => 1;
    public string ModId => _row.ModId;
    public string DisplayName => _row.DisplayName;
    public string HookName => _row.HookName;
    public string InvocationKind => "";
    public string EntrypointTypeName => "";
    public string EntrypointMethodName => "";
    public string HookMethodName => _row.MethodName;
    public bool HookMethodDeclared => _row.Known;
    public string HookMethodSource => "";
    public bool HookMethodFound => _row.Known;
    public bool HookMethodStatic => _row.Known;
    public bool HookMethodPublic => _row.Known;
    public int HookMethodParameterCount => 0;
    public bool HookMethodReady => _row.Ready;
    public string HookMethodStatus => _row.Status;
    public string HookMethodIssueCode => _row.IssueCode;
    public string HookMethodDetail => _row.Detail;
    /// <summary>
    /// Summing these 0-or-1 counts over PlannedRegistrations gives the matching registry totals;
    /// for example, HookMethodIssueCount sums to RegistrationIssueCount.
    /// </summary>
    public int HookMethodReadyCount => _row.Ready ? 1 : 0;
    public int HookMethodIssueCount => _row.Failed ? 1 : 0;
    public bool Planned => _row.Ready;
    public bool RuntimeInvocationEnabled => _row.RuntimeInvocationEnabled;
    public bool InvocationGateOpen => _row.Active;
    public bool InvocationGateBlocked => !_row.Active;
    public bool DryRunEvaluated => _row.Known;
    public bool DryRunReady => _row.Ready;
    public string DryRunStatus => _row.Status;
    public string DryRunIssueCode => _row.IssueCode;
    public string DryRunDetail => _row.Detail;
    public int DryRunEvaluationCount => _row.Known ? 1 : 0;
    public int DryRunReadyCount => _row.Ready ? 1 : 0;
    public int DryRunBlockedCount => !_row.Active ? 1 : 0;
    public int DryRunIssueCount => _row.Failed ? 1 : 0;
    public string Status => _row.Status;
    public string IssueCode => _row.IssueCode;
    public string Detail => _row.Detail;
    public string GeneratedUtc => _row.GeneratedUtc;
    /// <summary>
    /// Case-insensitive check on Status; for rows taken from the view, this is true exactly for
    /// failed mods.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
}
