/*
 * An immutable, read-only summary of a staged plugin-invocation pipeline. The constructor replaces
 * null inputs with empty strings, empty arrays or an unavailable activation policy, so the public
 * properties never hold null except the FirstBlocked ones. It then derives every count once, up
 * front. It counts the transitions list on its own. It walks each transition request through a
 * nested chain: resolver plan, load operation, context plan, allocation, registration,
 * assembly-load invocation, type resolution, instance creation and plugin-load invocation. For
 * each stage it counts flagged entries and keeps the first blocked one. The static
 * CreateUnavailable factory and the shared Retired instance build the all-off form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader;

/// <summary>
/// Any reference to this type raises the Obsolete warning with this message. The Retired instance
/// below reuses the same text as its detail, so both say the same thing.
/// </summary>
[Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
public sealed class BepInExPluginInvocationExecutorSnapshot
{
    /// <summary>
    /// This constructor is internal, so only this assembly can build a snapshot. All derived counts
    /// are computed here and never recalculated, so every property is fixed once construction
    /// returns.
    /// </summary>
    internal BepInExPluginInvocationExecutorSnapshot(
        bool available,
        bool executorEnabled,
        bool runtimePluginLoadingEnabled,
        bool assemblyLoadTransitionRequestEnabled,
        bool executionGateOpen,
        bool executionGateBlocked,
        string? stateMachineVersion,
        string? initialState,
        string? finalState,
        bool rollbackRequired,
        string? isolationBoundary,
        BepInExPluginActivationPolicySnapshot? activationPolicy,
        IReadOnlyList<BepInExPluginInvocationExecutorTransitionSnapshot>? transitions,
        IReadOnlyList<BepInExPluginInvocationExecutorTransitionRequestSnapshot>? transitionRequests,
        string? status,
        string? reasonCode,
        string? detail)
    {
        Available = available;
        ExecutorEnabled = executorEnabled;
        RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
        AssemblyLoadTransitionRequestEnabled = assemblyLoadTransitionRequestEnabled;
        ExecutionGateOpen = executionGateOpen;
        ExecutionGateBlocked = executionGateBlocked;
        // Null strings become empty strings, so consumers can compare or print
        // StateMachineVersion, InitialState and FinalState without a null check.
        StateMachineVersion = stateMachineVersion ?? "";
        InitialState = initialState ?? "";
        FinalState = finalState ?? "";
        RollbackRequired = rollbackRequired;
        IsolationBoundary = isolationBoundary ?? "";
        // A missing policy is replaced by an unavailable policy with a fixed reason code, so
        // ActivationPolicy is never null.
        ActivationPolicy = activationPolicy ?? BepInExPluginActivationPolicySnapshot.CreateUnavailable(
            "activation-policy-unavailable",
            "BepInEx plugin activation policy was not available for this executor snapshot.");

        // A null list becomes an empty array, which makes every transition count zero and
        // FirstBlockedTransition null. A non-null list is stored by reference, so the counts below
        // reflect its contents only at construction time.
        Transitions = transitions ?? Array.Empty<BepInExPluginInvocationExecutorTransitionSnapshot>();
        TransitionCount = Transitions.Count;
        // The property pattern also rejects null elements. A null entry adds to TransitionCount
        // but to none of the flag counts. For example, [null, blocked] gives TransitionCount 2 and
        // BlockedTransitionCount 1.
        BlockedTransitionCount = Transitions.Count(transition => transition is { GateBlocked: true });
        OpenTransitionCount = Transitions.Count(transition => transition is { GateOpen: true });
        StartedTransitionCount = Transitions.Count(transition => transition is { ExecutionStarted: true });
        CompletedTransitionCount = Transitions.Count(transition => transition is { ExecutionCompleted: true });
        // A transition counts here only when FailureIsolated and Issue are both true. An isolated
        // transition whose Issue is false is left out.
        FailedIsolatedTransitionCount = Transitions.Count(transition => transition is { FailureIsolated: true, Issue: true });
        // FirstOrDefault returns the earliest blocked transition in list order, or null when none
        // is blocked.
        FirstBlockedTransition = Transitions.FirstOrDefault(transition => transition is { GateBlocked: true });

        // Requests follow the same rules as transitions: null becomes empty, and null elements
        // count toward TransitionRequestCount only.
        TransitionRequests = transitionRequests ?? Array.Empty<BepInExPluginInvocationExecutorTransitionRequestSnapshot>();
        TransitionRequestCount = TransitionRequests.Count;
        AcceptedTransitionRequestCount = TransitionRequests.Count(request => request is { Accepted: true });
        BlockedTransitionRequestCount = TransitionRequests.Count(request => request is { GateBlocked: true });
        OpenTransitionRequestCount = TransitionRequests.Count(request => request is { GateOpen: true });
        StartedTransitionRequestCount = TransitionRequests.Count(request => request is { ExecutionStarted: true });
        CompletedTransitionRequestCount = TransitionRequests.Count(request => request is { ExecutionCompleted: true });
        AssemblyLoadedTransitionRequestCount = TransitionRequests.Count(request => request is { AssemblyLoaded: true });
        FirstBlockedTransitionRequest = TransitionRequests.FirstOrDefault(request => request is { GateBlocked: true });

        // The null-conditional keeps one slot per request, so a null request or missing plan
        // leaves a null slot. The Available: true pattern then excludes those slots, and
        // unavailable plans, from every resolver-plan count, whatever their other flags say.
        var resolverPlans = TransitionRequests.Select(request => request?.AssemblyLoadResolverPlan).ToArray();
        AssemblyLoadResolverPlanCount = resolverPlans.Count(plan => plan is { Available: true });
        AcceptedAssemblyLoadResolverPlanCount = resolverPlans.Count(plan => plan is { Available: true, PlanAccepted: true });
        BlockedAssemblyLoadResolverPlanCount = resolverPlans.Count(plan => plan is { Available: true, GateBlocked: true });
        OpenAssemblyLoadResolverPlanCount = resolverPlans.Count(plan => plan is { Available: true, GateOpen: true });
        StartedAssemblyLoadResolverPlanCount = resolverPlans.Count(plan => plan is { Available: true, AssemblyLoadStarted: true });
        LoadedAssemblyLoadResolverPlanCount = resolverPlans.Count(plan => plan is { Available: true, AssemblyLoaded: true });
        FirstBlockedAssemblyLoadResolverPlan = resolverPlans.FirstOrDefault(plan => plan is { Available: true, GateBlocked: true });

        // Operations are read from every plan slot, including plans that are present but
        // unavailable. An available operation under an unavailable plan still counts here, so an
        // operation count can exceed the matching plan count.
        var operations = resolverPlans.Select(plan => plan?.AssemblyLoadOperation).ToArray();
        AssemblyLoadOperationCount = operations.Count(operation => operation is { Available: true });
        AcceptedAssemblyLoadOperationCount = operations.Count(operation => operation is { Available: true, OperationAccepted: true });
        BlockedAssemblyLoadOperationCount = operations.Count(operation => operation is { Available: true, GateBlocked: true });
        OpenAssemblyLoadOperationCount = operations.Count(operation => operation is { Available: true, GateOpen: true });
        StartedAssemblyLoadOperationCount = operations.Count(operation => operation is { Available: true, OperationStarted: true });
        CompletedAssemblyLoadOperationCount = operations.Count(operation => operation is { Available: true, OperationCompleted: true });
        LoadedAssemblyLoadOperationCount = operations.Count(operation => operation is { Available: true, AssemblyLoaded: true });
        FirstBlockedAssemblyLoadOperation = operations.FirstOrDefault(operation => operation is { Available: true, GateBlocked: true });

        // Context plans come from every operation slot, available or not, as in the previous
        // stage. Only the Available flag of each context plan itself decides whether it is
        // counted.
        var contextPlans = operations.Select(operation => operation?.AssemblyLoadContextPlan).ToArray();
        AssemblyLoadContextPlanCount = contextPlans.Count(plan => plan is { Available: true });
        AcceptedAssemblyLoadContextPlanCount = contextPlans.Count(plan => plan is { Available: true, PlanAccepted: true });
        BlockedAssemblyLoadContextPlanCount = contextPlans.Count(plan => plan is { Available: true, GateBlocked: true });
        OpenAssemblyLoadContextPlanCount = contextPlans.Count(plan => plan is { Available: true, GateOpen: true });
        CreatedAssemblyLoadContextPlanCount = contextPlans.Count(plan => plan is { Available: true, ContextCreated: true });
        FirstBlockedAssemblyLoadContextPlan = contextPlans.FirstOrDefault(plan => plan is { Available: true, GateBlocked: true });

        // Allocations are collected from all context-plan slots without filtering, so nulls and
        // unavailable allocations sit in the array until the Available pattern removes them in
        // each count.
        var allocations = contextPlans.Select(plan => plan?.AssemblyLoadContextAllocation).ToArray();
        AssemblyLoadContextAllocationCount = allocations.Count(allocation => allocation is { Available: true });
        AcceptedAssemblyLoadContextAllocationCount = allocations.Count(allocation => allocation is { Available: true, AllocationAccepted: true });
        BlockedAssemblyLoadContextAllocationCount = allocations.Count(allocation => allocation is { Available: true, GateBlocked: true });
        OpenAssemblyLoadContextAllocationCount = allocations.Count(allocation => allocation is { Available: true, GateOpen: true });
        ConstructorCalledAssemblyLoadContextAllocationCount = allocations.Count(allocation => allocation is { Available: true, ConstructorCalled: true });
        CreatedAssemblyLoadContextAllocationCount = allocations.Count(allocation => allocation is { Available: true, ContextCreated: true });
        FirstBlockedAssemblyLoadContextAllocation = allocations.FirstOrDefault(allocation => allocation is { Available: true, GateBlocked: true });

        // From this stage on the chain filters before descending. OfType drops nulls and Where
        // drops unavailable registrations. Assembly-load invocations are then read only from
        // available registrations, and an invocation under an unavailable registration is never
        // counted, unlike the earlier stages.
        var registrations = allocations
            .Select(allocation => allocation?.AssemblyLoadContextRegistration)
            .OfType<BepInExPluginAssemblyLoadContextRegistrationSnapshot>()
            .Where(registration => registration.Available)
            .ToArray();
        // Because the array already holds only available registrations, its length is the
        // available count and the flag counts below need no Available check.
        AssemblyLoadContextRegistrationCount = registrations.Length;
        AcceptedAssemblyLoadContextRegistrationCount = registrations.Count(registration => registration.RegistrationAccepted);
        BlockedAssemblyLoadContextRegistrationCount = registrations.Count(registration => registration.GateBlocked);
        OpenAssemblyLoadContextRegistrationCount = registrations.Count(registration => registration.GateOpen);
        TrackedAssemblyLoadContextRegistrationCount = registrations.Count(registration => registration.ContextTracked);
        UnloadRegisteredAssemblyLoadContextRegistrationCount = registrations.Count(registration => registration.UnloadRegistered);
        // Earliest blocked registration among the available ones, in request order; null when none
        // is blocked.
        FirstBlockedAssemblyLoadContextRegistration = registrations.FirstOrDefault(registration => registration.GateBlocked);

        // Only available registrations are searched, and only available invocations are kept, so
        // every invocation counted below has an available registration above it.
        var assemblyLoadInvocations = registrations
            .Select(registration => registration.AssemblyLoadInvocation)
            .OfType<BepInExPluginAssemblyLoadInvocationSnapshot>()
            .Where(invocation => invocation.Available)
            .ToArray();
        // The length equals the number of available assembly-load invocations reachable through
        // available registrations.
        AssemblyLoadInvocationCount = assemblyLoadInvocations.Length;
        AcceptedAssemblyLoadInvocationCount = assemblyLoadInvocations.Count(invocation => invocation.InvocationAccepted);
        BlockedAssemblyLoadInvocationCount = assemblyLoadInvocations.Count(invocation => invocation.GateBlocked);
        OpenAssemblyLoadInvocationCount = assemblyLoadInvocations.Count(invocation => invocation.GateOpen);
        StartedAssemblyLoadInvocationCount = assemblyLoadInvocations.Count(invocation => invocation.InvocationStarted);
        CompletedAssemblyLoadInvocationCount = assemblyLoadInvocations.Count(invocation => invocation.InvocationCompleted);
        LoadedAssemblyLoadInvocationCount = assemblyLoadInvocations.Count(invocation => invocation.AssemblyLoaded);
        FirstBlockedAssemblyLoadInvocation = assemblyLoadInvocations.FirstOrDefault(invocation => invocation.GateBlocked);

        // Type resolutions are taken only from available assembly-load invocations, and
        // unavailable or null resolutions are dropped before counting.
        var typeResolutions = assemblyLoadInvocations
            .Select(invocation => invocation.PluginTypeResolution)
            .OfType<BepInExPluginTypeResolutionSnapshot>()
            .Where(resolution => resolution.Available)
            .ToArray();
        // Counts type resolutions that are themselves available and sit under an available
        // invocation. A resolution under a blocked but available invocation is still included.
        PluginTypeResolutionCount = typeResolutions.Length;
        AcceptedPluginTypeResolutionCount = typeResolutions.Count(resolution => resolution.ResolutionAccepted);
        BlockedPluginTypeResolutionCount = typeResolutions.Count(resolution => resolution.GateBlocked);
        OpenPluginTypeResolutionCount = typeResolutions.Count(resolution => resolution.GateOpen);
        StartedPluginTypeResolutionCount = typeResolutions.Count(resolution => resolution.ResolutionStarted);
        CompletedPluginTypeResolutionCount = typeResolutions.Count(resolution => resolution.ResolutionCompleted);
        ResolvedPluginTypeResolutionCount = typeResolutions.Count(resolution => resolution.PluginTypeResolved);
        FirstBlockedPluginTypeResolution = typeResolutions.FirstOrDefault(resolution => resolution.GateBlocked);

        // Instance creations inherit the same filtering, so each counted creation has an available
        // type resolution and an available assembly-load invocation above it.
        var instanceCreations = typeResolutions
            .Select(resolution => resolution.PluginInstanceCreation)
            .OfType<BepInExPluginInstanceCreationSnapshot>()
            .Where(creation => creation.Available)
            .ToArray();
        PluginInstanceCreationCount = instanceCreations.Length;
        AcceptedPluginInstanceCreationCount = instanceCreations.Count(creation => creation.InstanceCreationAccepted);
        BlockedPluginInstanceCreationCount = instanceCreations.Count(creation => creation.GateBlocked);
        OpenPluginInstanceCreationCount = instanceCreations.Count(creation => creation.GateOpen);
        StartedPluginInstanceCreationCount = instanceCreations.Count(creation => creation.InstanceCreationStarted);
        CompletedPluginInstanceCreationCount = instanceCreations.Count(creation => creation.InstanceCreationCompleted);
        CreatedPluginInstanceCreationCount = instanceCreations.Count(creation => creation.PluginInstanceCreated);
        FirstBlockedPluginInstanceCreation = instanceCreations.FirstOrDefault(creation => creation.GateBlocked);

        // Plugin-load invocations are the last nested stage. Each counted entry has an available
        // parent at every stage back to the registration.
        var pluginLoadInvocations = instanceCreations
            .Select(creation => creation.PluginLoadInvocation)
            .OfType<BepInExPluginLoadInvocationSnapshot>()
            .Where(invocation => invocation.Available)
            .ToArray();
        // Example: three available registrations, two with available invocations, one of which
        // yields an available type resolution and creation with an available load invocation. That
        // traces to counts of 3, 2, 1, 1 and 1 down the chain.
        PluginLoadInvocationCount = pluginLoadInvocations.Length;
        AcceptedPluginLoadInvocationCount = pluginLoadInvocations.Count(invocation => invocation.LoadInvocationAccepted);
        BlockedPluginLoadInvocationCount = pluginLoadInvocations.Count(invocation => invocation.GateBlocked);
        OpenPluginLoadInvocationCount = pluginLoadInvocations.Count(invocation => invocation.GateOpen);
        StartedPluginLoadInvocationCount = pluginLoadInvocations.Count(invocation => invocation.LoadInvocationStarted);
        CompletedPluginLoadInvocationCount = pluginLoadInvocations.Count(invocation => invocation.LoadInvocationCompleted);
        InvokedPluginLoadInvocationCount = pluginLoadInvocations.Count(invocation => invocation.PluginLoadInvoked);
        FirstBlockedPluginLoadInvocation = pluginLoadInvocations.FirstOrDefault(invocation => invocation.GateBlocked);

        // Status, reason code and detail are normalised after all counts, and like the other
        // strings they default to empty, never null.
        Status = status ?? "";
        ReasonCode = reasonCode ?? "";
        Detail = detail ?? "";
    }

    /// <summary>
    /// Constant 1 for every instance, independent of the values passed to the constructor.
    /// </summary>
    public int Schema => 1;

    public bool Available { get; }

    public bool ExecutorEnabled { get; }

    public bool RuntimePluginLoadingEnabled { get; }

    public bool AssemblyLoadTransitionRequestEnabled { get; }

    /// <summary>
    /// ExecutionGateOpen and ExecutionGateBlocked are stored independently and not cross-checked.
    /// The unavailable form sets open to false and blocked to true.
    /// </summary>
    public bool ExecutionGateOpen { get; }

    public bool ExecutionGateBlocked { get; }

    public string StateMachineVersion { get; }

    public string InitialState { get; }

    public string FinalState { get; }

    /// <summary>
    /// Stored as given; nothing in this type derives RollbackRequired from the transitions.
    /// </summary>
    public bool RollbackRequired { get; }

    public string IsolationBoundary { get; }

    /// <summary>
    /// Never null, because the constructor substitutes an unavailable policy.
    /// </summary>
    public BepInExPluginActivationPolicySnapshot ActivationPolicy { get; }

    /// <summary>
    /// Never null, but it may contain null elements, which the flag counts skip.
    /// </summary>
    public IReadOnlyList<BepInExPluginInvocationExecutorTransitionSnapshot> Transitions { get; }

    public int TransitionCount { get; }

    public int BlockedTransitionCount { get; }

    public int OpenTransitionCount { get; }

    public int StartedTransitionCount { get; }

    public int CompletedTransitionCount { get; }

    public int FailedIsolatedTransitionCount { get; }

    /// <summary>
    /// Null when no transition has GateBlocked true, including when the list is empty.
    /// </summary>
    public BepInExPluginInvocationExecutorTransitionSnapshot? FirstBlockedTransition { get; }

    public IReadOnlyList<BepInExPluginInvocationExecutorTransitionRequestSnapshot> TransitionRequests
    {
        get;
    }

    public int TransitionRequestCount { get; }

    public int AcceptedTransitionRequestCount { get; }

    public int BlockedTransitionRequestCount { get; }

    public int OpenTransitionRequestCount { get; }

    public int StartedTransitionRequestCount { get; }

    public int CompletedTransitionRequestCount { get; }

    public int AssemblyLoadedTransitionRequestCount { get; }

    public BepInExPluginInvocationExecutorTransitionRequestSnapshot? FirstBlockedTransitionRequest { get; }

    /// <summary>
    /// Counts only resolver plans that exist and are available. Null requests and requests without
    /// a plan add nothing.
    /// </summary>
    public int AssemblyLoadResolverPlanCount { get; }

    public int AcceptedAssemblyLoadResolverPlanCount { get; }

    public int BlockedAssemblyLoadResolverPlanCount { get; }

    public int OpenAssemblyLoadResolverPlanCount { get; }

    public int StartedAssemblyLoadResolverPlanCount { get; }

    public int LoadedAssemblyLoadResolverPlanCount { get; }

    public BepInExPluginAssemblyLoadResolverPlanSnapshot? FirstBlockedAssemblyLoadResolverPlan { get; }

    /// <summary>
    /// Counts available operations even when their resolver plan is unavailable, because this stage
    /// does not filter on the parent.
    /// </summary>
    public int AssemblyLoadOperationCount { get; }

    public int AcceptedAssemblyLoadOperationCount { get; }

    public int BlockedAssemblyLoadOperationCount { get; }

    public int OpenAssemblyLoadOperationCount { get; }

    public int StartedAssemblyLoadOperationCount { get; }

    public int CompletedAssemblyLoadOperationCount { get; }

    public int LoadedAssemblyLoadOperationCount { get; }

    public BepInExPluginAssemblyLoadOperationSnapshot? FirstBlockedAssemblyLoadOperation { get; }

    /// <summary>
    /// Counts available context plans found through any operation slot, not only through available
    /// operations.
    /// </summary>
    public int AssemblyLoadContextPlanCount { get; }

    public int AcceptedAssemblyLoadContextPlanCount { get; }

    public int BlockedAssemblyLoadContextPlanCount { get; }

    public int OpenAssemblyLoadContextPlanCount { get; }

    public int CreatedAssemblyLoadContextPlanCount { get; }

    public BepInExPluginAssemblyLoadContextPlanSnapshot? FirstBlockedAssemblyLoadContextPlan { get; }

    /// <summary>
    /// Counts available allocations found through any context-plan slot, regardless of that plan's
    /// availability.
    /// </summary>
    public int AssemblyLoadContextAllocationCount { get; }

    public int AcceptedAssemblyLoadContextAllocationCount { get; }

    public int BlockedAssemblyLoadContextAllocationCount { get; }

    public int OpenAssemblyLoadContextAllocationCount { get; }

    public int ConstructorCalledAssemblyLoadContextAllocationCount { get; }

    public int CreatedAssemblyLoadContextAllocationCount { get; }

    public BepInExPluginAssemblyLoadContextAllocationSnapshot? FirstBlockedAssemblyLoadContextAllocation
    {
        get;
    }

    /// <summary>
    /// Unlike the counts above, this one counts only registrations, and each counted registration
    /// is available by construction of the filtered array.
    /// </summary>
    public int AssemblyLoadContextRegistrationCount { get; }

    public int AcceptedAssemblyLoadContextRegistrationCount { get; }

    public int BlockedAssemblyLoadContextRegistrationCount { get; }

    public int OpenAssemblyLoadContextRegistrationCount { get; }

    public int TrackedAssemblyLoadContextRegistrationCount { get; }

    public int UnloadRegisteredAssemblyLoadContextRegistrationCount { get; }

    public BepInExPluginAssemblyLoadContextRegistrationSnapshot? FirstBlockedAssemblyLoadContextRegistration
    {
        get;
    }

    /// <summary>
    /// Counts only invocations whose registration was available, because the nested walk filters
    /// before descending.
    /// </summary>
    public int AssemblyLoadInvocationCount { get; }

    public int AcceptedAssemblyLoadInvocationCount { get; }

    public int BlockedAssemblyLoadInvocationCount { get; }

    public int OpenAssemblyLoadInvocationCount { get; }

    public int StartedAssemblyLoadInvocationCount { get; }

    public int CompletedAssemblyLoadInvocationCount { get; }

    public int LoadedAssemblyLoadInvocationCount { get; }

    public BepInExPluginAssemblyLoadInvocationSnapshot? FirstBlockedAssemblyLoadInvocation { get; }

    public int PluginTypeResolutionCount { get; }

    public int AcceptedPluginTypeResolutionCount { get; }

    public int BlockedPluginTypeResolutionCount { get; }

    public int OpenPluginTypeResolutionCount { get; }

    public int StartedPluginTypeResolutionCount { get; }

    public int CompletedPluginTypeResolutionCount { get; }

    public int ResolvedPluginTypeResolutionCount { get; }

    public BepInExPluginTypeResolutionSnapshot? FirstBlockedPluginTypeResolution { get; }

    /// <summary>
    /// Counts only creations reachable through available registrations, invocations and type
    /// resolutions.
    /// </summary>
    public int PluginInstanceCreationCount { get; }

    public int AcceptedPluginInstanceCreationCount { get; }

    public int BlockedPluginInstanceCreationCount { get; }

    public int OpenPluginInstanceCreationCount { get; }

    public int StartedPluginInstanceCreationCount { get; }

    public int CompletedPluginInstanceCreationCount { get; }

    public int CreatedPluginInstanceCreationCount { get; }

    public BepInExPluginInstanceCreationSnapshot? FirstBlockedPluginInstanceCreation { get; }

    /// <summary>
    /// Counts only plugin-load invocations reachable through every available parent from
    /// registration down.
    /// </summary>
    public int PluginLoadInvocationCount { get; }

    public int AcceptedPluginLoadInvocationCount { get; }

    public int BlockedPluginLoadInvocationCount { get; }

    public int OpenPluginLoadInvocationCount { get; }

    public int StartedPluginLoadInvocationCount { get; }

    public int CompletedPluginLoadInvocationCount { get; }

    public int InvokedPluginLoadInvocationCount { get; }

    public BepInExPluginLoadInvocationSnapshot? FirstBlockedPluginLoadInvocation { get; }

    public string Status { get; }

    public string ReasonCode { get; }

    public string Detail { get; }

    /// <summary>
    /// True only when Status equals CHECK, ignoring case, so "check" also qualifies. The INFO
    /// status set by CreateUnavailable and the empty default both give false.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Built once when the type is initialised, through CreateUnavailable. The snapshot is
    /// immutable, so one shared instance can be returned wherever a retired executor is reported.
    /// </summary>
    internal static readonly BepInExPluginInvocationExecutorSnapshot Retired =
        CreateUnavailable(
            "invocation-executor-retired",
            "BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.");

    /// <summary>
    /// Produces the all-off form. All four enable flags are false, the gate is blocked and not
    /// open, and the states and boundary are fixed strings. The empty lists make every count zero
    /// and every FirstBlocked property null. The same reason code and detail go to both the nested
    /// policy and the snapshot, and the INFO status keeps Issue false.
    /// </summary>
    internal static BepInExPluginInvocationExecutorSnapshot CreateUnavailable(string reasonCode, string detail) =>
        new(
            false,
            false,
            false,
            false,
            false,
            true,
            "solmerel.bepinex-stage-executor.v1",
            "unavailable",
            "unavailable",
            false,
            "solmerel.metadata-gate",
            BepInExPluginActivationPolicySnapshot.CreateUnavailable(reasonCode, detail),
            Array.Empty<BepInExPluginInvocationExecutorTransitionSnapshot>(),
            Array.Empty<BepInExPluginInvocationExecutorTransitionRequestSnapshot>(),
            "INFO",
            reasonCode,
            detail);
}
