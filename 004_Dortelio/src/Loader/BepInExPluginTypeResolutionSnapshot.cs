/*
 * Records one plugin's type-resolution step as an immutable value. It holds whether resolution was
 * requested, accepted, planned, started and completed, whether the plugin type was resolved and a
 * type result exists, and whether the loaded-assembly result it depends on was required and
 * present. It also holds the switches of this and every earlier stage, with the plugin type,
 * resolved type and assembly names and paths. It is held by an invocation snapshot and holds the
 * instance-creation snapshot that follows. The constructor fills each property once and replaces
 * null strings and a null child; CreateUnavailable returns the inert default.
 */
using System;
using System.Reflection;

namespace Dortelio.Loader;

[Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
public sealed class BepInExPluginTypeResolutionSnapshot
{
    /// <summary>
    /// The twenty-seven bools are stored without cross-checks. AssemblyLoaded, LoadResultAvailable
    /// and InvocationCompleted repeat flags of the invocation snapshot but are passed in here,
    /// because this type keeps no reference to an invocation.
    /// </summary>
    internal BepInExPluginTypeResolutionSnapshot(
        bool available,
        bool resolutionRequested,
        bool resolutionAccepted,
        bool pluginTypeResolutionEnabled,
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
        bool assemblyResultRequired,
        bool assemblyResultAvailable,
        bool assemblyLoaded,
        bool loadResultAvailable,
        bool invocationCompleted,
        bool resolutionPlanned,
        bool resolutionStarted,
        bool resolutionCompleted,
        bool pluginTypeResolved,
        bool typeResultAvailable,
        bool failureIsolated,
        bool rollbackRequired,
        string resolutionStrategy,
        string methodName,
        string pluginTypeName,
        string resolvedTypeName,
        string pluginId,
        string assemblyName,
        string assemblyPath,
        string loadedAssemblyName,
        string loadedAssemblyPath,
        BepInExPluginInstanceCreationSnapshot pluginInstanceCreation,
        string isolationBoundary,
        string status,
        string reasonCode,
        string detail)
    {
        Available = available;
        ResolutionRequested = resolutionRequested;
        ResolutionAccepted = resolutionAccepted;
        PluginTypeResolutionEnabled = pluginTypeResolutionEnabled;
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
        AssemblyResultRequired = assemblyResultRequired;
        AssemblyResultAvailable = assemblyResultAvailable;
        AssemblyLoaded = assemblyLoaded;
        LoadResultAvailable = loadResultAvailable;
        InvocationCompleted = invocationCompleted;
        ResolutionPlanned = resolutionPlanned;
        ResolutionStarted = resolutionStarted;
        ResolutionCompleted = resolutionCompleted;
        PluginTypeResolved = pluginTypeResolved;
        TypeResultAvailable = typeResultAvailable;
        FailureIsolated = failureIsolated;
        RollbackRequired = rollbackRequired;
        // Every string falls back to "" when null. PluginTypeName and ResolvedTypeName are
        // separate values, so one can be set while the other stays empty.
        ResolutionStrategy = resolutionStrategy ?? "";
        MethodName = methodName ?? "";
        PluginTypeName = pluginTypeName ?? "";
        ResolvedTypeName = resolvedTypeName ?? "";
        PluginId = pluginId ?? "";
        AssemblyName = assemblyName ?? "";
        AssemblyPath = assemblyPath ?? "";
        LoadedAssemblyName = loadedAssemblyName ?? "";
        LoadedAssemblyPath = loadedAssemblyPath ?? "";
        // A null instance-creation argument is replaced by the same not-requested child that
        // CreateUnavailable builds, with the same reason code and detail. PluginInstanceCreation
        // is never null, but its ReasonCode does not reveal which case occurred.
        PluginInstanceCreation = pluginInstanceCreation
            ?? BepInExPluginInstanceCreationSnapshot.CreateUnavailable(
                "plugin-instance-creation-not-requested",
                "No Dortelio plugin instance creation boundary was requested for this plugin type resolution.");
        IsolationBoundary = isolationBoundary ?? "";
        Status = status ?? "";
        ReasonCode = reasonCode ?? "";
        Detail = detail ?? "";
    }

    /// <summary>
    /// Schema is a constant 1, the same for all instances.
    /// </summary>
    public int Schema => 1;
    public bool Available { get; }
    public bool ResolutionRequested { get; }
    public bool ResolutionAccepted { get; }
    public bool PluginTypeResolutionEnabled { get; }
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
    public bool AssemblyResultRequired { get; }
    public bool AssemblyResultAvailable { get; }
    public bool AssemblyLoaded { get; }
    public bool LoadResultAvailable { get; }
    public bool InvocationCompleted { get; }
    public bool ResolutionPlanned { get; }
    public bool ResolutionStarted { get; }
    public bool ResolutionCompleted { get; }
    public bool PluginTypeResolved { get; }
    public bool TypeResultAvailable { get; }
    public bool FailureIsolated { get; }
    public bool RollbackRequired { get; }
    public string ResolutionStrategy { get; }
    public string MethodName { get; }
    public string PluginTypeName { get; }
    public string ResolvedTypeName { get; }
    public string PluginId { get; }
    public string AssemblyName { get; }
    public string AssemblyPath { get; }
    public string LoadedAssemblyName { get; }
    public string LoadedAssemblyPath { get; }
    public BepInExPluginInstanceCreationSnapshot PluginInstanceCreation { get; }
    public string IsolationBoundary { get; }
    public string Status { get; }
    public string ReasonCode { get; }
    public string Detail { get; }
    /// <summary>
    /// Case-insensitive match on CHECK: "check" gives true, while the INFO status of
    /// CreateUnavailable or an empty status gives false.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Of the twenty-seven flags only the 15th (GateBlocked) and 26th (FailureIsolated) are true.
    /// ResolutionStrategy is "none", the remaining eight strings are empty and Status is INFO;
    /// reasonCode and detail pass through. The instance-creation child comes from
    /// BepInExPluginInstanceCreationSnapshot.CreateUnavailable with the not-requested code. When
    /// parameters change, the positional count must match again or values land in the wrong
    /// properties.
    /// </summary>
    internal static BepInExPluginTypeResolutionSnapshot CreateUnavailable(string reasonCode, string detail)
        => new(false, false, false, false, false, false, false, false, false, false, false, false, false, false, true, false,
            false, false, false, false, false, false, false, false, false, true, false, "none", "", "", "", "", "", "",
            "", "", BepInExPluginInstanceCreationSnapshot.CreateUnavailable(
                "plugin-instance-creation-not-requested",
                "No Dortelio plugin instance creation boundary was requested for this plugin type resolution."),
            "openacai.metadata-gate", "INFO", reasonCode, detail);
}
