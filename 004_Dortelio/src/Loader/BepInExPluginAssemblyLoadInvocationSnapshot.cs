/*
 * Holds one plugin's assembly-load invocation as an immutable record. It holds whether the
 * invocation was requested, accepted, planned, started and completed, and whether a registered
 * context was required and present. It also holds whether an assembly was loaded and a result
 * exists, with the requested and the loaded assembly name and path side by side. It is held by a
 * registration snapshot and in turn holds a type-resolution snapshot. All state comes through the
 * constructor, which replaces null strings and a null child; CreateUnavailable gives the inert
 * default and Issue flags a CHECK status.
 */
using System;

namespace Dortelio.Loader;

[Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
public sealed class BepInExPluginAssemblyLoadInvocationSnapshot
{
    /// <summary>
    /// Twenty-four positional bools precede eleven strings, and none are checked against each
    /// other. For example, InvocationCompleted can be true with AssemblyLoaded false, and an
    /// argument in the wrong slot still compiles.
    /// </summary>
    internal BepInExPluginAssemblyLoadInvocationSnapshot(
        bool available,
        bool invocationRequested,
        bool invocationAccepted,
        bool assemblyLoadInvocationEnabled,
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
        bool registeredContextRequired,
        bool registeredContextAvailable,
        bool contextTracked,
        bool invocationPlanned,
        bool invocationStarted,
        bool invocationCompleted,
        bool assemblyLoaded,
        bool loadResultAvailable,
        bool failureIsolated,
        bool rollbackRequired,
        string invocationStrategy,
        string methodName,
        string contextName,
        string contextIdentity,
        string operationKind,
        string pluginId,
        string assemblyName,
        string assemblyPath,
        string assemblyDirectory,
        string loadedAssemblyName,
        string loadedAssemblyPath,
        BepInExPluginTypeResolutionSnapshot pluginTypeResolution,
        string isolationBoundary,
        string status,
        string reasonCode,
        string detail)
    {
        Available = available;
        InvocationRequested = invocationRequested;
        InvocationAccepted = invocationAccepted;
        AssemblyLoadInvocationEnabled = assemblyLoadInvocationEnabled;
        AssemblyLoadContextRegistrationEnabled = assemblyLoadContextRegistrationEnabled;
        AssemblyLoadContextAllocationEnabled = assemblyLoadContextAllocationEnabled;
        AssemblyLoadContextPlanEnabled = assemblyLoadContextPlanEnabled;
        AssemblyLoadOperationEnabled = assemblyLoadOperationEnabled;
        AssemblyLoadResolverPlanEnabled = assemblyLoadResolverPlanEnabled;
        RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
        ExecutorEnabled = executorEnabled;
        AssemblyLoadTransitionRequestEnabled = assemblyLoadTransitionRequestEnabled;
        GateOpen = gateOpen;
        GateBlocked = gateBlocked;
        RegisteredContextRequired = registeredContextRequired;
        RegisteredContextAvailable = registeredContextAvailable;
        ContextTracked = contextTracked;
        InvocationPlanned = invocationPlanned;
        InvocationStarted = invocationStarted;
        InvocationCompleted = invocationCompleted;
        AssemblyLoaded = assemblyLoaded;
        LoadResultAvailable = loadResultAvailable;
        FailureIsolated = failureIsolated;
        RollbackRequired = rollbackRequired;
        InvocationStrategy = invocationStrategy ?? "";
        MethodName = methodName ?? "";
        ContextName = contextName ?? "";
        ContextIdentity = contextIdentity ?? "";
        OperationKind = operationKind ?? "";
        PluginId = pluginId ?? "";
        AssemblyName = assemblyName ?? "";
        AssemblyPath = assemblyPath ?? "";
        AssemblyDirectory = assemblyDirectory ?? "";
        // LoadedAssemblyName and LoadedAssemblyPath are stored separately from AssemblyName and
        // AssemblyPath and also default to "". When nothing was loaded, empty loaded values sit
        // next to the requested ones.
        LoadedAssemblyName = loadedAssemblyName ?? "";
        LoadedAssemblyPath = loadedAssemblyPath ?? "";
        // Unlike the other snapshots, the null fallback uses the same
        // plugin-type-resolution-not-requested code and detail as CreateUnavailable. The child's
        // ReasonCode alone therefore cannot show whether the argument was null or the default was
        // built.
        PluginTypeResolution = pluginTypeResolution
            ?? BepInExPluginTypeResolutionSnapshot.CreateUnavailable(
                "plugin-type-resolution-not-requested",
                "No Dortelio plugin type resolution boundary was requested for this assembly-load invocation.");
        IsolationBoundary = isolationBoundary ?? "";
        Status = status ?? "";
        ReasonCode = reasonCode ?? "";
        Detail = detail ?? "";
    }

    /// <summary>
    /// Constant 1 for every invocation snapshot.
    /// </summary>
    public int Schema => 1;
    public bool Available { get; }
    public bool InvocationRequested { get; }
    public bool InvocationAccepted { get; }
    public bool AssemblyLoadInvocationEnabled { get; }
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
    public bool RegisteredContextRequired { get; }
    public bool RegisteredContextAvailable { get; }
    public bool ContextTracked { get; }
    public bool InvocationPlanned { get; }
    public bool InvocationStarted { get; }
    public bool InvocationCompleted { get; }
    public bool AssemblyLoaded { get; }
    public bool LoadResultAvailable { get; }
    public bool FailureIsolated { get; }
    public bool RollbackRequired { get; }
    public string InvocationStrategy { get; }
    public string MethodName { get; }
    public string ContextName { get; }
    public string ContextIdentity { get; }
    public string OperationKind { get; }
    public string PluginId { get; }
    public string AssemblyName { get; }
    public string AssemblyPath { get; }
    public string AssemblyDirectory { get; }
    public string LoadedAssemblyName { get; }
    public string LoadedAssemblyPath { get; }
    public BepInExPluginTypeResolutionSnapshot PluginTypeResolution { get; }
    public string IsolationBoundary { get; }
    public string Status { get; }
    public string ReasonCode { get; }
    public string Detail { get; }
    /// <summary>
    /// True only when Status equals CHECK ignoring case; "INFO" and the "" a null status becomes
    /// both give false.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All twenty-four flags are false except the 14th (GateBlocked) and 23rd (FailureIsolated).
    /// InvocationStrategy is "none", and the ten other strings, including MethodName and both
    /// loaded-assembly values, are empty. Status is INFO and the caller's reason code and detail
    /// are kept. The type-resolution child comes from its own CreateUnavailable, so one call here
    /// also builds the deeper unavailable levels. Recount these values whenever the parameter list
    /// changes.
    /// </summary>
    internal static BepInExPluginAssemblyLoadInvocationSnapshot CreateUnavailable(string reasonCode, string detail)
        => new(false, false, false, false, false, false, false, false, false, false, false, false, false, true, false, false,
            false, false, false, false, false, false, true, false, "none", "", "", "", "", "", "", "", "", "", "",
            BepInExPluginTypeResolutionSnapshot.CreateUnavailable(
                "plugin-type-resolution-not-requested",
                "No Dortelio plugin type resolution boundary was requested for this assembly-load invocation."),
            "openacai.metadata-gate", "INFO", reasonCode, detail);
}
