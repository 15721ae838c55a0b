/*
 * Holds one plugin's assembly-load-context allocation attempt as an immutable record. It has
 * twenty-two flags for enabled stages, gate state and how far construction, tracking and unloading
 * got. It has nine strings naming the strategy, constructor signature, context, operation, plugin
 * and assembly. It also has a nested registration snapshot and a status with reason code and
 * detail. Values enter only through the constructor, which turns null strings into empty ones and
 * a null registration into an unavailable one. CreateUnavailable supplies the inert default, and a
 * plan snapshot holds one of these as its child.
 */
using System;

namespace Dortelio.Loader;

[Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
public sealed class BepInExPluginAssemblyLoadContextAllocationSnapshot
{
    /// <summary>
    /// The flags arrive as positional bools and are stored without any cross-check, so GateOpen and
    /// GateBlocked can both be true if a caller passes that. Because every flag has the same type,
    /// swapping two arguments still compiles and silently moves a value to the wrong property.
    /// </summary>
    internal BepInExPluginAssemblyLoadContextAllocationSnapshot(
        bool available,
        bool allocationRequested,
        bool allocationAccepted,
        bool assemblyLoadContextAllocationEnabled,
        bool assemblyLoadContextPlanEnabled,
        bool assemblyLoadOperationEnabled,
        bool assemblyLoadResolverPlanEnabled,
        bool runtimePluginLoadingEnabled,
        bool executorEnabled,
        bool assemblyLoadTransitionRequestEnabled,
        bool gateOpen,
        bool gateBlocked,
        bool constructorPlanned,
        bool constructorCalled,
        bool contextCreated,
        bool contextTracked,
        bool unloadRegistered,
        bool collectibleContextPlanned,
        bool dedicatedContextPlanned,
        bool defaultContextBlocked,
        bool failureIsolated,
        bool rollbackRequired,
        string allocationStrategy,
        string constructorSignature,
        string contextName,
        string contextIdentity,
        string operationKind,
        string pluginId,
        string assemblyName,
        string assemblyPath,
        string assemblyDirectory,
        BepInExPluginAssemblyLoadContextRegistrationSnapshot assemblyLoadContextRegistration,
        string isolationBoundary,
        string status,
        string reasonCode,
        string detail)
    {
        Available = available;
        AllocationRequested = allocationRequested;
        AllocationAccepted = allocationAccepted;
        AssemblyLoadContextAllocationEnabled = assemblyLoadContextAllocationEnabled;
        AssemblyLoadContextPlanEnabled = assemblyLoadContextPlanEnabled;
        AssemblyLoadOperationEnabled = assemblyLoadOperationEnabled;
        AssemblyLoadResolverPlanEnabled = assemblyLoadResolverPlanEnabled;
        RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
        ExecutorEnabled = executorEnabled;
        AssemblyLoadTransitionRequestEnabled = assemblyLoadTransitionRequestEnabled;
        GateOpen = gateOpen;
        GateBlocked = gateBlocked;
        ConstructorPlanned = constructorPlanned;
        ConstructorCalled = constructorCalled;
        ContextCreated = contextCreated;
        ContextTracked = contextTracked;
        UnloadRegistered = unloadRegistered;
        CollectibleContextPlanned = collectibleContextPlanned;
        DedicatedContextPlanned = dedicatedContextPlanned;
        DefaultContextBlocked = defaultContextBlocked;
        FailureIsolated = failureIsolated;
        RollbackRequired = rollbackRequired;
        // Every string goes through ?? so null becomes the empty string. For example, a null
        // assemblyPath leaves AssemblyPath as "" with Length 0 instead of a null reference.
        AllocationStrategy = allocationStrategy ?? "";
        ConstructorSignature = constructorSignature ?? "";
        ContextName = contextName ?? "";
        ContextIdentity = contextIdentity ?? "";
        OperationKind = operationKind ?? "";
        PluginId = pluginId ?? "";
        AssemblyName = assemblyName ?? "";
        AssemblyPath = assemblyPath ?? "";
        AssemblyDirectory = assemblyDirectory ?? "";
        // A missing registration is replaced by an unavailable one whose reason code ends in
        // -unavailable, unlike the -not-requested code CreateUnavailable nests. The child's
        // ReasonCode therefore tells a null argument apart from the inert default.
        AssemblyLoadContextRegistration = assemblyLoadContextRegistration
            ?? BepInExPluginAssemblyLoadContextRegistrationSnapshot.CreateUnavailable(
                "assembly-load-context-registration-unavailable",
                "No Dortelio assembly-load context registration boundary was available for this allocation attempt.");
        IsolationBoundary = isolationBoundary ?? "";
        Status = status ?? "";
        ReasonCode = reasonCode ?? "";
        Detail = detail ?? "";
    }

    /// <summary>
    /// Schema is computed, not stored, and is 1 for every instance of this type.
    /// </summary>
    public int Schema => 1;
    public bool Available { get; }
    public bool AllocationRequested { get; }
    public bool AllocationAccepted { get; }
    public bool AssemblyLoadContextAllocationEnabled { get; }
    public bool AssemblyLoadContextPlanEnabled { get; }
    public bool AssemblyLoadOperationEnabled { get; }
    public bool AssemblyLoadResolverPlanEnabled { get; }
    public bool RuntimePluginLoadingEnabled { get; }
    public bool ExecutorEnabled { get; }
    public bool AssemblyLoadTransitionRequestEnabled { get; }
    public bool GateOpen { get; }
    public bool GateBlocked { get; }
    public bool ConstructorPlanned { get; }
    public bool ConstructorCalled { get; }
    public bool ContextCreated { get; }
    public bool ContextTracked { get; }
    public bool UnloadRegistered { get; }
    public bool CollectibleContextPlanned { get; }
    public bool DedicatedContextPlanned { get; }
    public bool DefaultContextBlocked { get; }
    public bool FailureIsolated { get; }
    public bool RollbackRequired { get; }
    public string AllocationStrategy { get; }
    public string ConstructorSignature { get; }
    public string ContextName { get; }
    public string ContextIdentity { get; }
    public string OperationKind { get; }
    public string PluginId { get; }
    public string AssemblyName { get; }
    public string AssemblyPath { get; }
    public string AssemblyDirectory { get; }
    public BepInExPluginAssemblyLoadContextRegistrationSnapshot AssemblyLoadContextRegistration { get; }
    public string IsolationBoundary { get; }
    public string Status { get; }
    public string ReasonCode { get; }
    public string Detail { get; }
    /// <summary>
    /// Status is matched against CHECK ignoring case: "CHECK" or "check" gives true, while "INFO",
    /// any other text, or the "" a null status became gives false.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Of the twenty-two flags only the 12th (GateBlocked), 20th (DefaultContextBlocked) and 21st
    /// (FailureIsolated) are true. AllocationStrategy is "none", the other eight strings are empty
    /// and the isolation boundary gets a fixed label. Status is INFO, so Issue is false, and the
    /// caller's reason code and detail pass through. The registration child comes from that type's
    /// own CreateUnavailable, which builds the deeper unavailable children in turn. A new
    /// constructor parameter requires recounting these positional values.
    /// </summary>
    internal static BepInExPluginAssemblyLoadContextAllocationSnapshot CreateUnavailable(string reasonCode, string detail)
        => new(false, false, false, false, false, false, false, false, false, false, false, true, false, false, false, false,
            false, false, false, true, true, false, "none", "", "", "", "", "", "", "", "",
            BepInExPluginAssemblyLoadContextRegistrationSnapshot.CreateUnavailable(
                "assembly-load-context-registration-not-requested",
                "No Dortelio assembly-load context registration boundary was requested."),
            "openacai.metadata-gate", "INFO", reasonCode, detail);
}
