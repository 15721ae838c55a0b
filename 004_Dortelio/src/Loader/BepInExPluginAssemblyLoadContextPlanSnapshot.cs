/*
 * Stores one plugin's assembly-load-context plan as an immutable record at the top of a chain of
 * nested snapshots. The plan holds an allocation snapshot, which holds a registration snapshot,
 * then invocation, type resolution and instance creation in turn. The constructor is the only way
 * values get in: it copies eighteen flags and keeps the eight strings and the child non-null.
 * CreateUnavailable gives the inert default chain and Issue reports a CHECK status.
 */
using System;

namespace Dortelio.Loader;

[Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
public sealed class BepInExPluginAssemblyLoadContextPlanSnapshot
{
    /// <summary>
    /// Flags such as ContextCreated and ContextAllocationPlanned are stored exactly as passed, with
    /// no check that one implies the other. Since all eighteen are bools, an argument placed in the
    /// wrong slot compiles unnoticed.
    /// </summary>
    internal BepInExPluginAssemblyLoadContextPlanSnapshot(
        bool available,
        bool planRequested,
        bool planAccepted,
        bool assemblyLoadContextPlanEnabled,
        bool assemblyLoadOperationEnabled,
        bool assemblyLoadResolverPlanEnabled,
        bool runtimePluginLoadingEnabled,
        bool executorEnabled,
        bool assemblyLoadTransitionRequestEnabled,
        bool gateOpen,
        bool gateBlocked,
        bool contextAllocationPlanned,
        bool contextCreated,
        bool collectibleContextPlanned,
        bool dedicatedContextPlanned,
        bool defaultContextBlocked,
        bool failureIsolated,
        bool rollbackRequired,
        string allocationStrategy,
        string contextName,
        string contextIdentity,
        string operationKind,
        string pluginId,
        string assemblyName,
        string assemblyPath,
        string assemblyDirectory,
        BepInExPluginAssemblyLoadContextAllocationSnapshot assemblyLoadContextAllocation,
        string isolationBoundary,
        string status,
        string reasonCode,
        string detail)
    {
        Available = available;
        PlanRequested = planRequested;
        PlanAccepted = planAccepted;
        AssemblyLoadContextPlanEnabled = assemblyLoadContextPlanEnabled;
        AssemblyLoadOperationEnabled = assemblyLoadOperationEnabled;
        AssemblyLoadResolverPlanEnabled = assemblyLoadResolverPlanEnabled;
        RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
        ExecutorEnabled = executorEnabled;
        AssemblyLoadTransitionRequestEnabled = assemblyLoadTransitionRequestEnabled;
        GateOpen = gateOpen;
        GateBlocked = gateBlocked;
        ContextAllocationPlanned = contextAllocationPlanned;
        ContextCreated = contextCreated;
        CollectibleContextPlanned = collectibleContextPlanned;
        DedicatedContextPlanned = dedicatedContextPlanned;
        DefaultContextBlocked = defaultContextBlocked;
        FailureIsolated = failureIsolated;
        RollbackRequired = rollbackRequired;
        // A null for any string becomes "". For instance, a plan built with a null contextIdentity
        // reports ContextIdentity as "".
        AllocationStrategy = allocationStrategy ?? "";
        ContextName = contextName ?? "";
        ContextIdentity = contextIdentity ?? "";
        OperationKind = operationKind ?? "";
        PluginId = pluginId ?? "";
        AssemblyName = assemblyName ?? "";
        AssemblyPath = assemblyPath ?? "";
        AssemblyDirectory = assemblyDirectory ?? "";
        // When no allocation is given, a new unavailable allocation with reason
        // assembly-load-context-allocation-unavailable takes its place, so
        // AssemblyLoadContextAllocation is never null. Creating it also creates its own
        // unavailable registration child.
        AssemblyLoadContextAllocation = assemblyLoadContextAllocation
            ?? BepInExPluginAssemblyLoadContextAllocationSnapshot.CreateUnavailable(
                "assembly-load-context-allocation-unavailable",
                "No Dortelio assembly-load context allocation attempt was available for this plan.");
        IsolationBoundary = isolationBoundary ?? "";
        Status = status ?? "";
        ReasonCode = reasonCode ?? "";
        Detail = detail ?? "";
    }

    /// <summary>
    /// Schema is a constant 1 shared by every plan snapshot.
    /// </summary>
    public int Schema => 1;
    public bool Available { get; }
    public bool PlanRequested { get; }
    public bool PlanAccepted { get; }
    public bool AssemblyLoadContextPlanEnabled { get; }
    public bool AssemblyLoadOperationEnabled { get; }
    public bool AssemblyLoadResolverPlanEnabled { get; }
    public bool RuntimePluginLoadingEnabled { get; }
    public bool ExecutorEnabled { get; }
    public bool AssemblyLoadTransitionRequestEnabled { get; }
    public bool GateOpen { get; }
    public bool GateBlocked { get; }
    public bool ContextAllocationPlanned { get; }
    public bool ContextCreated { get; }
    public bool CollectibleContextPlanned { get; }
    public bool DedicatedContextPlanned { get; }
    public bool DefaultContextBlocked { get; }
    public bool FailureIsolated { get; }
    public bool RollbackRequired { get; }
    public string AllocationStrategy { get; }
    public string ContextName { get; }
    public string ContextIdentity { get; }
    public string OperationKind { get; }
    public string PluginId { get; }
    public string AssemblyName { get; }
    public string AssemblyPath { get; }
    public string AssemblyDirectory { get; }
    public BepInExPluginAssemblyLoadContextAllocationSnapshot AssemblyLoadContextAllocation { get; }
    public string IsolationBoundary { get; }
    public string Status { get; }
    public string ReasonCode { get; }
    public string Detail { get; }
    /// <summary>
    /// True only for a Status of CHECK in any letter case. The INFO status set by CreateUnavailable
    /// and an empty status both give false.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The eighteen flags are all false except the 11th (GateBlocked), 16th (DefaultContextBlocked)
    /// and 17th (FailureIsolated). AllocationStrategy is "none", the remaining seven strings are
    /// empty and Status is INFO. The nested allocation carries reason
    /// assembly-load-context-allocation-not-requested, distinct from the constructor's -unavailable
    /// fallback.
    /// </summary>
    internal static BepInExPluginAssemblyLoadContextPlanSnapshot CreateUnavailable(string reasonCode, string detail)
        => new(false, false, false, false, false, false, false, false, false, false, true, false, false, false, false, true,
            true, false, "none", "", "", "", "", "", "", "",
            BepInExPluginAssemblyLoadContextAllocationSnapshot.CreateUnavailable(
                "assembly-load-context-allocation-not-requested",
                "No Dortelio assembly-load context allocation attempt was requested."),
            "openacai.metadata-gate", "INFO", reasonCode, detail);
}
