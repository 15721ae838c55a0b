/*
 * Records one plugin's assembly-load-context registration step as an immutable value. It holds
 * whether registration was requested and accepted and the enabled switches of this and each
 * earlier stage. It also holds flags for the constructor result, context creation, tracking,
 * unload, weak reference and ownership, with strategy, tracking collection, context and assembly
 * strings and a status. It sits between an allocation snapshot, which holds it, and the invocation
 * snapshot it holds. The constructor is the single entry point and leaves no string or child null,
 * and CreateUnavailable builds the inert default.
 */
using System;

namespace Dortelio.Loader;

[Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
public sealed class BepInExPluginAssemblyLoadContextRegistrationSnapshot
{
    /// <summary>
    /// The twenty-four bools are stored as given. AssemblyLoadContextAllocationEnabled and the
    /// other earlier-stage switches are passed in again rather than read from a parent allocation
    /// snapshot, so the caller keeps the two copies in step.
    /// </summary>
    internal BepInExPluginAssemblyLoadContextRegistrationSnapshot(
        bool available,
        bool registrationRequested,
        bool registrationAccepted,
        bool assemblyLoadContextRegistrationEnabled,
        bool assemblyLoadContextAllocationEnabled,
        bool assemblyLoadContextPlanEnabled,
        bool assemblyLoadOperationEnabled,
        bool assemblyLoadResolverPlanEnabled,
        bool runtimePluginLoadingEnabled,
        bool executorEnabled,
        bool assemblyLoadTransitionRequestEnabled,
        bool gateOpen,
        bool gateBlocked,
        bool constructorResultRequired,
        bool constructorResultAvailable,
        bool constructorCalled,
        bool contextCreated,
        bool contextTracked,
        bool unloadRegistered,
        bool weakReferencePlanned,
        bool weakReferenceCreated,
        bool ownershipRegistered,
        bool failureIsolated,
        bool rollbackRequired,
        string registrationStrategy,
        string trackingCollection,
        string contextName,
        string contextIdentity,
        string operationKind,
        string pluginId,
        string assemblyName,
        string assemblyPath,
        string assemblyDirectory,
        BepInExPluginAssemblyLoadInvocationSnapshot assemblyLoadInvocation,
        string isolationBoundary,
        string status,
        string reasonCode,
        string detail)
    {
        Available = available;
        RegistrationRequested = registrationRequested;
        RegistrationAccepted = registrationAccepted;
        AssemblyLoadContextRegistrationEnabled = assemblyLoadContextRegistrationEnabled;
        AssemblyLoadContextAllocationEnabled = assemblyLoadContextAllocationEnabled;
        AssemblyLoadContextPlanEnabled = assemblyLoadContextPlanEnabled;
        AssemblyLoadOperationEnabled = assemblyLoadOperationEnabled;
        AssemblyLoadResolverPlanEnabled = assemblyLoadResolverPlanEnabled;
        RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
        ExecutorEnabled = executorEnabled;
        AssemblyLoadTransitionRequestEnabled = assemblyLoadTransitionRequestEnabled;
        // GateOpen and GateBlocked are independent fields, not one negated from the other; the
        // unavailable form sets only GateBlocked.
        GateOpen = gateOpen;
        GateBlocked = gateBlocked;
        ConstructorResultRequired = constructorResultRequired;
        ConstructorResultAvailable = constructorResultAvailable;
        ConstructorCalled = constructorCalled;
        ContextCreated = contextCreated;
        ContextTracked = contextTracked;
        UnloadRegistered = unloadRegistered;
        WeakReferencePlanned = weakReferencePlanned;
        WeakReferenceCreated = weakReferenceCreated;
        OwnershipRegistered = ownershipRegistered;
        FailureIsolated = failureIsolated;
        RollbackRequired = rollbackRequired;
        // Like every string here, RegistrationStrategy and TrackingCollection fall back to "" when
        // null, so a caller may omit them without later null checks.
        RegistrationStrategy = registrationStrategy ?? "";
        TrackingCollection = trackingCollection ?? "";
        ContextName = contextName ?? "";
        ContextIdentity = contextIdentity ?? "";
        OperationKind = operationKind ?? "";
        PluginId = pluginId ?? "";
        AssemblyName = assemblyName ?? "";
        AssemblyPath = assemblyPath ?? "";
        AssemblyDirectory = assemblyDirectory ?? "";
        // A null invocation is replaced by an unavailable invocation snapshot with reason
        // assembly-load-invocation-unavailable. CreateUnavailable nests one with
        // assembly-load-invocation-not-requested instead, so the child's ReasonCode shows which
        // path produced it.
        AssemblyLoadInvocation = assemblyLoadInvocation
            ?? BepInExPluginAssemblyLoadInvocationSnapshot.CreateUnavailable(
                "assembly-load-invocation-unavailable",
                "No Dortelio assembly-load invocation boundary was available for this context registration.");
        IsolationBoundary = isolationBoundary ?? "";
        Status = status ?? "";
        ReasonCode = reasonCode ?? "";
        Detail = detail ?? "";
    }

    /// <summary>
    /// Fixed at 1 for every registration snapshot; it is not a constructor input.
    /// </summary>
    public int Schema => 1;
    public bool Available { get; }
    public bool RegistrationRequested { get; }
    public bool RegistrationAccepted { get; }
    public bool AssemblyLoadContextRegistrationEnabled { get; }
    public bool AssemblyLoadContextAllocationEnabled { get; }
    public bool AssemblyLoadContextPlanEnabled { get; }
    public bool AssemblyLoadOperationEnabled { get; }
    public bool AssemblyLoadResolverPlanEnabled { get; }
    public bool RuntimePluginLoadingEnabled { get; }
    public bool ExecutorEnabled { get; }
    public bool AssemblyLoadTransitionRequestEnabled { get; }
    public bool GateOpen { get; }
    public bool GateBlocked { get; }
    public bool ConstructorResultRequired { get; }
    public bool ConstructorResultAvailable { get; }
    public bool ConstructorCalled { get; }
    public bool ContextCreated { get; }
    public bool ContextTracked { get; }
    public bool UnloadRegistered { get; }
    public bool WeakReferencePlanned { get; }
    public bool WeakReferenceCreated { get; }
    public bool OwnershipRegistered { get; }
    public bool FailureIsolated { get; }
    public bool RollbackRequired { get; }
    public string RegistrationStrategy { get; }
    public string TrackingCollection { get; }
    public string ContextName { get; }
    public string ContextIdentity { get; }
    public string OperationKind { get; }
    public string PluginId { get; }
    public string AssemblyName { get; }
    public string AssemblyPath { get; }
    public string AssemblyDirectory { get; }
    public BepInExPluginAssemblyLoadInvocationSnapshot AssemblyLoadInvocation { get; }
    public string IsolationBoundary { get; }
    public string Status { get; }
    public string ReasonCode { get; }
    public string Detail { get; }
    /// <summary>
    /// Case-insensitive comparison with CHECK: "Check" yields true, while "INFO" or "" yields
    /// false.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only two of the twenty-four flags are true: the 13th, GateBlocked, and the 23rd,
    /// FailureIsolated. Unlike the allocation and plan factories, this type has no
    /// DefaultContextBlocked flag. RegistrationStrategy is "none", the other eight strings are
    /// empty and Status is INFO, so Issue is false; reasonCode and detail come from the caller. The
    /// positional list must be recounted whenever a parameter is added or moved.
    /// </summary>
    internal static BepInExPluginAssemblyLoadContextRegistrationSnapshot CreateUnavailable(string reasonCode, string detail)
        => new(false, false, false, false, false, false, false, false, false, false, false, false, true, false, false, false,
            false, false, false, false, false, false, true, false, "none", "", "", "", "", "", "", "", "",
            BepInExPluginAssemblyLoadInvocationSnapshot.CreateUnavailable(
                "assembly-load-invocation-not-requested",
                "No Dortelio assembly-load invocation boundary was requested."),
            "openacai.metadata-gate", "INFO", reasonCode, detail);
}
