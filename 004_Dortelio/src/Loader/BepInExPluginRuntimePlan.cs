/*
 * Defines immutable snapshot records for staged, validation-only BepInEx plugin work: load plans,
 * load attempts, dependency resolution, plugin Load invocation and plugin instance creation. Each
 * constructor normalizes its input. Null strings become empty, sequence numbers are clamped to
 * zero or above, and a blank plan source becomes "unknown". Missing nested snapshots are replaced
 * by "unavailable" placeholders from static factories. A load-attempt snapshot holds a plan
 * snapshot and derives summary counts from its stage-attempt list once, at construction.
 * Construction is internal, so outside assemblies can read these records but only this assembly
 * creates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader
{
    /// <summary>
    /// Plan-stage evidence for staging validation-only BepInEx plugin load attempts.
    /// This type copies immutable metadata only; it does not retain plugin types, instances, assemblies or runtime handles.
    /// </summary>
    public sealed class BepInExPluginCompatibilityPlanSnapshot
    {
        /// <summary>
        /// Builds one plan record from flags and text already decided by the caller. Nothing here
        /// checks the flags against each other. Accepted, CanLoadNow and the two gate flags are
        /// stored exactly as passed, so any combination can appear, including a gate that is both
        /// open and blocked.
        /// </summary>
        internal BepInExPluginCompatibilityPlanSnapshot(
            string pluginId,
            int sequenceNumber,
            bool accepted,
            bool canLoadNow,
            bool runtimePluginLoadingEnabled,
            bool loadGateOpen,
            bool loadGateBlocked,
            bool loadedByOpenAcai,
            string planSource,
            bool validationOnly,
            string status,
            string reasonCode,
            string detail,
            BepInExPluginInvocationPreflightSnapshot invocationPreflight,
            BepInExPluginCompatibilityCandidateSnapshot candidate,
            string generatedUtc)
        {
            // A null plugin id becomes an empty string, so readers of PluginId never have to
            // handle null.
            PluginId = pluginId ?? "";
            // Negative sequence numbers are clamped to zero and others are kept. For example, -3
            // becomes 0 and 7 stays 7.
            SequenceNumber = Math.Max(0, sequenceNumber);
            Accepted = accepted;
            CanLoadNow = canLoadNow;
            RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
            LoadGateOpen = loadGateOpen;
            LoadGateBlocked = loadGateBlocked;
            LoadedByOpenAcai = loadedByOpenAcai;
            // Null, empty or whitespace-only sources become "unknown"; any other value is trimmed.
            // For example, "  manifest " is stored as "manifest" and "   " as "unknown".
            PlanSource = string.IsNullOrWhiteSpace(planSource) ? "unknown" : planSource.Trim();
            ValidationOnly = validationOnly;
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
            // When no preflight is supplied, an unavailable preflight record is substituted, so
            // InvocationPreflight is never null. The detail text names a plan, which tells this
            // fallback apart from the one in the load-attempt constructor.
            InvocationPreflight = invocationPreflight ?? BepInExPluginInvocationPreflightSnapshot.CreateUnavailable(
                "invocation-preflight-unavailable",
                "BepInEx plugin invocation preflight was not available for this plan.");
            // Unlike the preflight, the candidate gets no fallback and may be null, so readers of
            // Candidate must check for it.
            Candidate = candidate;
            // The timestamp is kept as the caller's string with no parsing or format check; null
            // becomes empty.
            GeneratedUtc = generatedUtc ?? "";
        }

        /// <summary>
        /// Schema is a constant 1 computed on each read, not a stored value; every type in this
        /// file reports 1.
        /// </summary>
        public int Schema => 1;
        public string PluginId { get; }
        public int SequenceNumber { get; }
        public bool Accepted { get; }
        public bool CanLoadNow { get; }
        public bool RuntimePluginLoadingEnabled { get; }
        public bool LoadGateOpen { get; }
        public bool LoadGateBlocked { get; }
        public bool LoadedByOpenAcai { get; }
        public string PlanSource { get; }
        public bool ValidationOnly { get; }
        public string Status { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        public BepInExPluginInvocationPreflightSnapshot InvocationPreflight { get; }
        public BepInExPluginCompatibilityCandidateSnapshot Candidate { get; }
        public string GeneratedUtc { get; }
        /// <summary>
        /// True only when Status equals "CHECK" in an ordinal, case-insensitive comparison. "check"
        /// counts, while "INFO", "CHECKED" or an empty status do not.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Read-only evidence for a staging-only validation-only BepInEx plugin load attempt boundary.
    /// This type copies immutable metadata only; it does not retain plugin types, instances, assemblies or runtime handles.
    /// </summary>
    public sealed class BepInExPluginCompatibilityLoadAttemptSnapshot
    {
        /// <summary>
        /// Builds one load-attempt record. It copies the attempt flags, keeps a reference to the
        /// plan it came from and summarizes the invocation stage attempts. PlanAccepted and
        /// AttemptAccepted are separate inputs and are not derived from Plan, so they can disagree
        /// with Plan.Accepted.
        /// </summary>
        internal BepInExPluginCompatibilityLoadAttemptSnapshot(
            string attemptId,
            string pluginId,
            int sequenceNumber,
            string planSource,
            bool validationOnly,
            bool planAccepted,
            bool attemptAccepted,
            bool runtimePluginLoadingEnabled,
            bool loadGateOpen,
            bool loadGateBlocked,
            bool executionStarted,
            bool pluginInvoked,
            bool failureIsolated,
            string status,
            string reasonCode,
            string detail,
            BepInExPluginInvocationPreflightSnapshot invocationPreflight,
            IReadOnlyList<BepInExPluginInvocationStageAttemptSnapshot> invocationStageAttempts,
            BepInExPluginCompatibilityPlanSnapshot plan,
            BepInExPluginCompatibilityCandidateSnapshot candidate,
            string generatedUtc)
        {
            AttemptId = attemptId ?? "";
            PluginId = pluginId ?? "";
            // Uses the same clamping as the plan snapshot: a negative sequence number is stored as
            // 0.
            SequenceNumber = Math.Max(0, sequenceNumber);
            // Uses the same rule as the plan snapshot: blank becomes "unknown", otherwise the
            // value is trimmed. The attempt's PlanSource is stored independently and is not read
            // from Plan.
            PlanSource = string.IsNullOrWhiteSpace(planSource) ? "unknown" : planSource.Trim();
            ValidationOnly = validationOnly;
            PlanAccepted = planAccepted;
            AttemptAccepted = attemptAccepted;
            RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
            LoadGateOpen = loadGateOpen;
            LoadGateBlocked = loadGateBlocked;
            // ExecutionStarted, PluginInvoked and FailureIsolated are stored as given. For
            // example, PluginInvoked may be true while ExecutionStarted is false if the caller
            // passes that.
            ExecutionStarted = executionStarted;
            PluginInvoked = pluginInvoked;
            FailureIsolated = failureIsolated;
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
            // This fallback detail names an attempt rather than a plan, so output shows at which
            // level the preflight was missing.
            InvocationPreflight = invocationPreflight ?? BepInExPluginInvocationPreflightSnapshot.CreateUnavailable(
                "invocation-preflight-unavailable",
                "BepInEx plugin invocation preflight was not available for this attempt.");
            // A null list becomes an empty array, so the counts below evaluate to 0 instead of
            // throwing, and InvocationStageAttempts is never null.
            InvocationStageAttempts = invocationStageAttempts ?? Array.Empty<BepInExPluginInvocationStageAttemptSnapshot>();
            // All counts are computed once here and stored. They are not recalculated if the list
            // passed in is later changed. The total includes null entries, while each filtered
            // count skips them.
            InvocationStageAttemptCount = InvocationStageAttempts.Count;
            // The filtered counts all skip null entries. For a list [recorded, null,
            // recorded-and-blocked] the total is 3, recorded is 2 and blocked is 1.
            RecordedInvocationStageAttemptCount = InvocationStageAttempts.Count(stage => stage != null && stage.AttemptRecorded);
            BlockedInvocationStageAttemptCount = InvocationStageAttempts.Count(stage => stage != null && stage.GateBlocked);
            // Open and blocked are counted separately rather than as a split of the total. A stage
            // with both flags set adds to both counts, and a stage with neither adds to neither.
            OpenInvocationStageAttemptCount = InvocationStageAttempts.Count(stage => stage != null && stage.GateOpen);
            StartedInvocationStageAttemptCount = InvocationStageAttempts.Count(stage => stage != null && stage.StageExecutionStarted);
            CompletedInvocationStageAttemptCount = InvocationStageAttempts.Count(stage => stage != null && stage.StageCompleted);
            // Takes the first blocked stage in list order, skipping nulls, or null when no stage
            // is blocked. Later blocked stages are reflected only in
            // BlockedInvocationStageAttemptCount.
            FirstBlockedInvocationStageAttempt = InvocationStageAttempts.FirstOrDefault(stage => stage != null && stage.GateBlocked);
            // The plan snapshot is stored by reference without a fallback, so Plan may be null;
            // the same holds for Candidate.
            Plan = plan;
            Candidate = candidate;
            GeneratedUtc = generatedUtc ?? "";
        }

        public int Schema => 1;
        public string AttemptId { get; }
        public string PluginId { get; }
        public int SequenceNumber { get; }
        public string PlanSource { get; }
        public bool ValidationOnly { get; }
        public bool PlanAccepted { get; }
        public bool AttemptAccepted { get; }
        public bool RuntimePluginLoadingEnabled { get; }
        public bool LoadGateOpen { get; }
        public bool LoadGateBlocked { get; }
        public bool ExecutionStarted { get; }
        public bool PluginInvoked { get; }
        public bool FailureIsolated { get; }
        public string Status { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        public BepInExPluginInvocationPreflightSnapshot InvocationPreflight { get; }
        public IReadOnlyList<BepInExPluginInvocationStageAttemptSnapshot> InvocationStageAttempts { get; }
        public int InvocationStageAttemptCount { get; }
        public int RecordedInvocationStageAttemptCount { get; }
        public int BlockedInvocationStageAttemptCount { get; }
        public int OpenInvocationStageAttemptCount { get; }
        public int StartedInvocationStageAttemptCount { get; }
        public int CompletedInvocationStageAttemptCount { get; }
        /// <summary>
        /// Null whenever no stage attempt has GateBlocked set, including when the list is empty.
        /// </summary>
        public BepInExPluginInvocationStageAttemptSnapshot FirstBlockedInvocationStageAttempt { get; }
        /// <summary>
        /// No constructor input feeds this property. The getter always returns the shared Retired
        /// executor snapshot, whatever this attempt recorded.
        /// </summary>
        [Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
        public BepInExPluginInvocationExecutorSnapshot InvocationExecutor => BepInExPluginInvocationExecutorSnapshot.Retired;
        public BepInExPluginCompatibilityPlanSnapshot Plan { get; }
        public BepInExPluginCompatibilityCandidateSnapshot Candidate { get; }
        public string GeneratedUtc { get; }
        /// <summary>
        /// Same rule as the plan snapshot: only a Status of "CHECK", compared case-insensitively,
        /// marks an issue.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Read-only dependency result for a successful staging-only BepInEx plugin assembly load attempt.
    /// This type copies immutable metadata only; it does not retain plugin types, instances, assemblies or runtime handles.
    /// </summary>
    [Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
    public sealed class BepInExPluginAssemblyLoadResolverDependencyPlanSnapshot
    {
        /// <summary>
        /// Records how one required assembly was resolved for a loaded plugin assembly. Resolved is
        /// passed separately from the resolved source, version and path, and nothing checks that
        /// they agree. For example, Resolved can be false while ResolvedPath is non-empty.
        /// </summary>
        internal BepInExPluginAssemblyLoadResolverDependencyPlanSnapshot(
            int sequenceNumber,
            string assemblyName,
            string requiredVersion,
            string requestingDirectory,
            bool resolved,
            string resolvedSource,
            string resolvedVersion,
            string resolvedPath,
            string status,
            string reasonCode,
            string detail)
        {
            // Negative sequence numbers are clamped to 0, as in the other snapshots.
            SequenceNumber = Math.Max(0, sequenceNumber);
            AssemblyName = assemblyName ?? "";
            RequiredVersion = requiredVersion ?? "";
            RequestingDirectory = requestingDirectory ?? "";
            // Resolved is the only input that affects Issue apart from Status, so passing the
            // wrong value here changes whether the dependency is flagged.
            Resolved = resolved;
            ResolvedSource = resolvedSource ?? "";
            ResolvedVersion = resolvedVersion ?? "";
            ResolvedPath = resolvedPath ?? "";
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
        }

        public int Schema => 1;
        public int SequenceNumber { get; }
        public string AssemblyName { get; }
        public string RequiredVersion { get; }
        public string RequestingDirectory { get; }
        public bool Resolved { get; }
        public string ResolvedSource { get; }
        public string ResolvedVersion { get; }
        public string ResolvedPath { get; }
        public string Status { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        /// <summary>
        /// Unlike the other types, this also flags every unresolved dependency whatever its Status.
        /// Resolved=true with Status "INFO" gives false, and Resolved=false with Status "INFO"
        /// gives true.
        /// </summary>
        public bool Issue => !Resolved || string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Read-only metadata-gate evidence for a later successful staging-only BasePlugin.Load invocation boundary.
    /// This type copies immutable metadata only; it does not retain plugin type objects, Load method objects, plugin instances, assemblies or runtime handles.
    /// </summary>
    [Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
    public sealed class BepInExPluginLoadInvocationSnapshot
    {
        /// <summary>
        /// Records the state of a plugin Load invocation at the metadata gate. Each boolean is
        /// copied verbatim, with no cross-checks: started need not imply planned, and GateOpen and
        /// GateBlocked need not be exclusive. Only the strings are normalized.
        /// </summary>
        internal BepInExPluginLoadInvocationSnapshot(
            bool available,
            bool loadInvocationRequested,
            bool loadInvocationAccepted,
            bool pluginLoadInvocationEnabled,
            bool pluginInstanceCreationEnabled,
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
            bool pluginInstanceRequired,
            bool pluginInstanceAvailable,
            bool instanceResultAvailable,
            bool pluginInstanceCreated,
            bool instanceCreationCompleted,
            bool loadInvocationPlanned,
            bool loadInvocationStarted,
            bool loadInvocationCompleted,
            bool loadMethodInvoked,
            bool pluginLoadInvoked,
            bool failureIsolated,
            bool rollbackRequired,
            string loadInvocationStrategy,
            string methodName,
            string pluginTypeName,
            string resolvedTypeName,
            string instanceTypeName,
            string pluginId,
            string assemblyName,
            string assemblyPath,
            string loadedAssemblyName,
            string loadedAssemblyPath,
            string isolationBoundary,
            string status,
            string reasonCode,
            string detail)
        {
            // The enablement flags, gate flags and progress flags that follow are all independent
            // inputs. No derived values are computed from them.
            Available = available;
            LoadInvocationRequested = loadInvocationRequested;
            LoadInvocationAccepted = loadInvocationAccepted;
            PluginLoadInvocationEnabled = pluginLoadInvocationEnabled;
            PluginInstanceCreationEnabled = pluginInstanceCreationEnabled;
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
            PluginInstanceRequired = pluginInstanceRequired;
            PluginInstanceAvailable = pluginInstanceAvailable;
            InstanceResultAvailable = instanceResultAvailable;
            PluginInstanceCreated = pluginInstanceCreated;
            InstanceCreationCompleted = instanceCreationCompleted;
            LoadInvocationPlanned = loadInvocationPlanned;
            LoadInvocationStarted = loadInvocationStarted;
            LoadInvocationCompleted = loadInvocationCompleted;
            LoadMethodInvoked = loadMethodInvoked;
            PluginLoadInvoked = pluginLoadInvoked;
            FailureIsolated = failureIsolated;
            RollbackRequired = rollbackRequired;
            // Null strategy, method and type names become empty strings here. The "none" strategy
            // appears only when the record is built through CreateUnavailable.
            LoadInvocationStrategy = loadInvocationStrategy ?? "";
            MethodName = methodName ?? "";
            PluginTypeName = pluginTypeName ?? "";
            ResolvedTypeName = resolvedTypeName ?? "";
            InstanceTypeName = instanceTypeName ?? "";
            PluginId = pluginId ?? "";
            AssemblyName = assemblyName ?? "";
            AssemblyPath = assemblyPath ?? "";
            LoadedAssemblyName = loadedAssemblyName ?? "";
            LoadedAssemblyPath = loadedAssemblyPath ?? "";
            // IsolationBoundary is free text from the caller; the unavailable factory fills it
            // with "openacai.metadata-gate".
            IsolationBoundary = isolationBoundary ?? "";
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
        }

        public int Schema => 1;
        public bool Available { get; }
        public bool LoadInvocationRequested { get; }
        public bool LoadInvocationAccepted { get; }
        public bool PluginLoadInvocationEnabled { get; }
        public bool PluginInstanceCreationEnabled { get; }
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
        public bool PluginInstanceRequired { get; }
        public bool PluginInstanceAvailable { get; }
        public bool InstanceResultAvailable { get; }
        public bool PluginInstanceCreated { get; }
        public bool InstanceCreationCompleted { get; }
        public bool LoadInvocationPlanned { get; }
        public bool LoadInvocationStarted { get; }
        public bool LoadInvocationCompleted { get; }
        public bool LoadMethodInvoked { get; }
        public bool PluginLoadInvoked { get; }
        public bool FailureIsolated { get; }
        public bool RollbackRequired { get; }
        public string LoadInvocationStrategy { get; }
        public string MethodName { get; }
        public string PluginTypeName { get; }
        public string ResolvedTypeName { get; }
        public string InstanceTypeName { get; }
        public string PluginId { get; }
        public string AssemblyName { get; }
        public string AssemblyPath { get; }
        public string LoadedAssemblyName { get; }
        public string LoadedAssemblyPath { get; }
        public string IsolationBoundary { get; }
        public string Status { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        /// <summary>
        /// Only a Status of "CHECK", compared case-insensitively, marks an issue. Records from
        /// CreateUnavailable use "INFO" and so never report one.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a placeholder for when no Load invocation was requested. Every flag is false
        /// except gateBlocked and failureIsolated, which are true. The strategy is "none", the
        /// boundary is "openacai.metadata-gate", the status is "INFO" and all names and paths are
        /// empty. Only reasonCode and detail come from the caller, and null values become empty
        /// through the constructor.
        /// </summary>
        internal static BepInExPluginLoadInvocationSnapshot CreateUnavailable(
            string reasonCode,
            string detail)
        {
            // Named arguments keep this long call matched to the constructor's parameters. If a
            // parameter is added, removed or renamed there, this call must change too.
            return new BepInExPluginLoadInvocationSnapshot(
                available: false,
                loadInvocationRequested: false,
                loadInvocationAccepted: false,
                pluginLoadInvocationEnabled: false,
                pluginInstanceCreationEnabled: false,
                pluginTypeResolutionEnabled: false,
                assemblyLoadInvocationEnabled: false,
                assemblyLoadContextRegistrationEnabled: false,
                assemblyLoadContextAllocationEnabled: false,
                assemblyLoadContextPlanEnabled: false,
                assemblyLoadOperationEnabled: false,
                assemblyLoadResolverPlanEnabled: false,
                runtimePluginLoadingEnabled: false,
                executorEnabled: false,
                assemblyLoadTransitionRequestEnabled: false,
                gateOpen: false,
                gateBlocked: true,
                pluginInstanceRequired: false,
                pluginInstanceAvailable: false,
                instanceResultAvailable: false,
                pluginInstanceCreated: false,
                instanceCreationCompleted: false,
                loadInvocationPlanned: false,
                loadInvocationStarted: false,
                loadInvocationCompleted: false,
                loadMethodInvoked: false,
                pluginLoadInvoked: false,
                failureIsolated: true,
                rollbackRequired: false,
                loadInvocationStrategy: "none",
                methodName: "",
                pluginTypeName: "",
                resolvedTypeName: "",
                instanceTypeName: "",
                pluginId: "",
                assemblyName: "",
                assemblyPath: "",
                loadedAssemblyName: "",
                loadedAssemblyPath: "",
                isolationBoundary: "openacai.metadata-gate",
                status: "INFO",
                reasonCode: reasonCode,
                detail: detail);
        }
    }

    /// <summary>
    /// Read-only metadata-gate evidence for a later successful staging-only plugin instance creation boundary.
    /// This type copies immutable metadata only; it does not retain plugin type objects, plugin instances, assemblies or runtime handles.
    /// </summary>
    [Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
    public sealed class BepInExPluginInstanceCreationSnapshot
    {
        /// <summary>
        /// Records the state of plugin instance creation at the metadata gate. It follows the same
        /// pattern as the load-invocation record, with type-resolution progress flags in place of
        /// instance flags. It also nests the Load invocation record that follows instance creation.
        /// The boolean and string inputs are copied or null-normalized with no consistency checks.
        /// </summary>
        internal BepInExPluginInstanceCreationSnapshot(
            bool available,
            bool instanceCreationRequested,
            bool instanceCreationAccepted,
            bool pluginInstanceCreationEnabled,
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
            bool typeResultRequired,
            bool typeResultAvailable,
            bool pluginTypeResolved,
            bool resolutionCompleted,
            bool instanceCreationPlanned,
            bool instanceCreationStarted,
            bool instanceCreationCompleted,
            bool pluginInstanceCreated,
            bool instanceResultAvailable,
            bool constructorInvoked,
            bool failureIsolated,
            bool rollbackRequired,
            string instanceCreationStrategy,
            string methodName,
            string pluginTypeName,
            string resolvedTypeName,
            string instanceTypeName,
            string pluginId,
            string assemblyName,
            string assemblyPath,
            string loadedAssemblyName,
            string loadedAssemblyPath,
            BepInExPluginLoadInvocationSnapshot pluginLoadInvocation,
            string isolationBoundary,
            string status,
            string reasonCode,
            string detail)
        {
            // The boolean inputs are stored exactly as passed. For example, ConstructorInvoked can
            // be true while InstanceCreationStarted is false, and GateOpen and GateBlocked may
            // both be set.
            Available = available;
            InstanceCreationRequested = instanceCreationRequested;
            InstanceCreationAccepted = instanceCreationAccepted;
            PluginInstanceCreationEnabled = pluginInstanceCreationEnabled;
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
            TypeResultRequired = typeResultRequired;
            TypeResultAvailable = typeResultAvailable;
            PluginTypeResolved = pluginTypeResolved;
            ResolutionCompleted = resolutionCompleted;
            InstanceCreationPlanned = instanceCreationPlanned;
            InstanceCreationStarted = instanceCreationStarted;
            InstanceCreationCompleted = instanceCreationCompleted;
            PluginInstanceCreated = pluginInstanceCreated;
            InstanceResultAvailable = instanceResultAvailable;
            ConstructorInvoked = constructorInvoked;
            FailureIsolated = failureIsolated;
            RollbackRequired = rollbackRequired;
            // Null text becomes empty; "none" as a strategy appears only through
            // CreateUnavailable.
            InstanceCreationStrategy = instanceCreationStrategy ?? "";
            MethodName = methodName ?? "";
            PluginTypeName = pluginTypeName ?? "";
            ResolvedTypeName = resolvedTypeName ?? "";
            InstanceTypeName = instanceTypeName ?? "";
            PluginId = pluginId ?? "";
            AssemblyName = assemblyName ?? "";
            AssemblyPath = assemblyPath ?? "";
            LoadedAssemblyName = loadedAssemblyName ?? "";
            LoadedAssemblyPath = loadedAssemblyPath ?? "";
            // When no Load invocation record is given, a "plugin-load-invocation-not-requested"
            // placeholder is nested instead. PluginLoadInvocation is therefore never null, and its
            // Issue is false because the placeholder's status is "INFO".
            PluginLoadInvocation = pluginLoadInvocation ?? BepInExPluginLoadInvocationSnapshot.CreateUnavailable(
                "plugin-load-invocation-not-requested",
                "No Dortelio BasePlugin.Load invocation boundary was requested for this plugin instance creation.");
            IsolationBoundary = isolationBoundary ?? "";
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
        }

        public int Schema => 1;
        public bool Available { get; }
        public bool InstanceCreationRequested { get; }
        public bool InstanceCreationAccepted { get; }
        public bool PluginInstanceCreationEnabled { get; }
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
        public bool TypeResultRequired { get; }
        public bool TypeResultAvailable { get; }
        public bool PluginTypeResolved { get; }
        public bool ResolutionCompleted { get; }
        public bool InstanceCreationPlanned { get; }
        public bool InstanceCreationStarted { get; }
        public bool InstanceCreationCompleted { get; }
        public bool PluginInstanceCreated { get; }
        public bool InstanceResultAvailable { get; }
        public bool ConstructorInvoked { get; }
        public bool FailureIsolated { get; }
        public bool RollbackRequired { get; }
        public string InstanceCreationStrategy { get; }
        public string MethodName { get; }
        public string PluginTypeName { get; }
        public string ResolvedTypeName { get; }
        public string InstanceTypeName { get; }
        public string PluginId { get; }
        public string AssemblyName { get; }
        public string AssemblyPath { get; }
        public string LoadedAssemblyName { get; }
        public string LoadedAssemblyPath { get; }
        /// <summary>
        /// Always non-null because of the constructor's fallback. Its own Issue flag is separate
        /// from this record's Issue and is not combined with it.
        /// </summary>
        public BepInExPluginLoadInvocationSnapshot PluginLoadInvocation { get; }
        public string IsolationBoundary { get; }
        public string Status { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        /// <summary>
        /// Only this record's Status is checked. A "CHECK" status inside PluginLoadInvocation does
        /// not make this property true.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a placeholder for when instance creation was not requested. It mirrors the
        /// load-invocation factory: all flags are false except gateBlocked and failureIsolated, the
        /// strategy is "none", the status is "INFO" and the boundary is "openacai.metadata-gate".
        /// Only the reason code and detail vary with the caller.
        /// </summary>
        internal static BepInExPluginInstanceCreationSnapshot CreateUnavailable(
            string reasonCode,
            string detail)
        {
            // The nested load-invocation placeholder is passed explicitly with the same reason and
            // detail as the constructor's null fallback, so passing null there would give the same
            // result.
            return new BepInExPluginInstanceCreationSnapshot(
                available: false,
                instanceCreationRequested: false,
                instanceCreationAccepted: false,
                pluginInstanceCreationEnabled: false,
                pluginTypeResolutionEnabled: false,
                assemblyLoadInvocationEnabled: false,
                assemblyLoadContextRegistrationEnabled: false,
                assemblyLoadContextAllocationEnabled: false,
                assemblyLoadContextPlanEnabled: false,
                assemblyLoadOperationEnabled: false,
                assemblyLoadResolverPlanEnabled: false,
                runtimePluginLoadingEnabled: false,
                executorEnabled: false,
                assemblyLoadTransitionRequestEnabled: false,
                gateOpen: false,
                gateBlocked: true,
                typeResultRequired: false,
                typeResultAvailable: false,
                pluginTypeResolved: false,
                resolutionCompleted: false,
                instanceCreationPlanned: false,
                instanceCreationStarted: false,
                instanceCreationCompleted: false,
                pluginInstanceCreated: false,
                instanceResultAvailable: false,
                constructorInvoked: false,
                failureIsolated: true,
                rollbackRequired: false,
                instanceCreationStrategy: "none",
                methodName: "",
                pluginTypeName: "",
                resolvedTypeName: "",
                instanceTypeName: "",
                pluginId: "",
                assemblyName: "",
                assemblyPath: "",
                loadedAssemblyName: "",
                loadedAssemblyPath: "",
                pluginLoadInvocation: BepInExPluginLoadInvocationSnapshot.CreateUnavailable(
                    "plugin-load-invocation-not-requested",
                    "No Dortelio BasePlugin.Load invocation boundary was requested for this plugin instance creation."),
                isolationBoundary: "openacai.metadata-gate",
                status: "INFO",
                reasonCode: reasonCode,
                detail: detail);
        }
    }
}
