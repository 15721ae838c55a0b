/*
 * Defines two immutable snapshots of a plugin assembly load: one for the load operation and one
 * for the resolver plan that wraps that operation along with one plan per referenced assembly.
 * Each constructor normalizes its input. Null strings become empty, negative sizes and counts
 * become zero, and a null nested snapshot is replaced by an unavailable placeholder, so readers
 * get no nulls or negatives from these properties. The resolver plan derives its reference counts
 * from its dependency list, while the operation snapshot stores its counts as passed. The
 * CreateUnavailable factories build a placeholder chain from resolver plan to operation to context
 * plan, each blocked, isolated and at status INFO.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader
{
    /// <summary>
    /// Immutable record of one assembly-load operation: enablement switches, gate state, lifecycle
    /// flags, target assembly identity and file facts, reference counts, the context allocation
    /// plan and the outcome fields. Every property is get-only and is set once in the constructor.
    /// </summary>
    [Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
    public sealed class BepInExPluginAssemblyLoadOperationSnapshot
    {
        /// <summary>
        /// Internal, so only this assembly can build instances, either here or through
        /// CreateUnavailable. Parameters are positional and mostly bool, in the same order as the
        /// properties, so a value passed one slot off lands on a neighbouring flag without any
        /// error.
        /// </summary>
        internal BepInExPluginAssemblyLoadOperationSnapshot(
            bool available,
            bool operationRequested,
            bool operationAccepted,
            bool assemblyLoadOperationEnabled,
            bool assemblyLoadResolverPlanEnabled,
            bool runtimePluginLoadingEnabled,
            bool executorEnabled,
            bool assemblyLoadTransitionRequestEnabled,
            bool gateOpen,
            bool gateBlocked,
            bool contextCreated,
            bool operationStarted,
            bool operationCompleted,
            bool assemblyLoaded,
            bool assemblyAlreadyLoaded,
            bool failureIsolated,
            bool rollbackRequired,
            string operationKind,
            string methodName,
            string contextName,
            string contextIdentity,
            string pluginId,
            string assemblyName,
            string assemblyPath,
            string assemblyDirectory,
            bool assemblyExists,
            long assemblyFileSize,
            int assemblyReferenceCount,
            int resolvedAssemblyReferenceCount,
            int unresolvedAssemblyReferenceCount,
            BepInExPluginAssemblyLoadContextPlanSnapshot assemblyLoadContextPlan,
            string rollbackStrategy,
            string isolationBoundary,
            string status,
            string reasonCode,
            string detail)
        {
            Available = available;
            OperationRequested = operationRequested;
            OperationAccepted = operationAccepted;
            AssemblyLoadOperationEnabled = assemblyLoadOperationEnabled;
            AssemblyLoadResolverPlanEnabled = assemblyLoadResolverPlanEnabled;
            RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
            ExecutorEnabled = executorEnabled;
            AssemblyLoadTransitionRequestEnabled = assemblyLoadTransitionRequestEnabled;
            GateOpen = gateOpen;
            GateBlocked = gateBlocked;
            ContextCreated = contextCreated;
            OperationStarted = operationStarted;
            OperationCompleted = operationCompleted;
            AssemblyLoaded = assemblyLoaded;
            AssemblyAlreadyLoaded = assemblyAlreadyLoaded;
            FailureIsolated = failureIsolated;
            RollbackRequired = rollbackRequired;
            // Null becomes empty so callers can compare and print without null checks, which means
            // an empty value can stand for either null or an empty string that was passed in.
            OperationKind = operationKind ?? "";
            MethodName = methodName ?? "";
            ContextName = contextName ?? "";
            ContextIdentity = contextIdentity ?? "";
            PluginId = pluginId ?? "";
            AssemblyName = assemblyName ?? "";
            AssemblyPath = assemblyPath ?? "";
            AssemblyDirectory = assemblyDirectory ?? "";
            AssemblyExists = assemblyExists;
            // Negative input is clamped: a size of -1 is stored as 0, while 4096 stays 4096.
            AssemblyFileSize = Math.Max(0L, assemblyFileSize);
            // The three counts are clamped one by one and are not reconciled with each other, so
            // resolved plus unresolved need not equal the total here, unlike the resolver plan,
            // which derives them.
            AssemblyReferenceCount = Math.Max(0, assemblyReferenceCount);
            ResolvedAssemblyReferenceCount = Math.Max(0, resolvedAssemblyReferenceCount);
            UnresolvedAssemblyReferenceCount = Math.Max(0, unresolvedAssemblyReferenceCount);
            // A null plan is replaced with reason "assembly-load-context-plan-unavailable", which
            // differs from the "not-requested" reason that CreateUnavailable uses, so a reader can
            // tell a missing plan from one that was never asked for.
            AssemblyLoadContextPlan = assemblyLoadContextPlan ?? BepInExPluginAssemblyLoadContextPlanSnapshot.CreateUnavailable(
                "assembly-load-context-plan-unavailable",
                "No Dortelio assembly-load context allocation plan was available for this operation.");
            RollbackStrategy = rollbackStrategy ?? "";
            IsolationBoundary = isolationBoundary ?? "";
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
        }

        /// <summary>
        /// A fixed shape version that is the same for every instance and is not a constructor
        /// input.
        /// </summary>
        public int Schema => 1;

        public bool Available { get; }

        public bool OperationRequested { get; }

        public bool OperationAccepted { get; }

        public bool AssemblyLoadOperationEnabled { get; }

        public bool AssemblyLoadResolverPlanEnabled { get; }

        public bool RuntimePluginLoadingEnabled { get; }

        public bool ExecutorEnabled { get; }

        public bool AssemblyLoadTransitionRequestEnabled { get; }

        public bool GateOpen { get; }

        public bool GateBlocked { get; }

        public bool ContextCreated { get; }

        public bool OperationStarted { get; }

        public bool OperationCompleted { get; }

        public bool AssemblyLoaded { get; }

        public bool AssemblyAlreadyLoaded { get; }

        public bool FailureIsolated { get; }

        public bool RollbackRequired { get; }

        public string OperationKind { get; }

        public string MethodName { get; }

        public string ContextName { get; }

        public string ContextIdentity { get; }

        public string PluginId { get; }

        public string AssemblyName { get; }

        public string AssemblyPath { get; }

        public string AssemblyDirectory { get; }

        public bool AssemblyExists { get; }

        public long AssemblyFileSize { get; }

        public int AssemblyReferenceCount { get; }

        public int ResolvedAssemblyReferenceCount { get; }

        public int UnresolvedAssemblyReferenceCount { get; }

        public BepInExPluginAssemblyLoadContextPlanSnapshot AssemblyLoadContextPlan { get; }

        public string RollbackStrategy { get; }

        public string IsolationBoundary { get; }

        public string Status { get; }

        public string ReasonCode { get; }

        public string Detail { get; }

        /// <summary>
        /// True only when Status equals "CHECK" ignoring case, so "check" also counts. The "INFO"
        /// status set by CreateUnavailable gives false, and so does an empty Status.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the placeholder for an operation that does not exist. Every flag is false except
        /// GateBlocked and FailureIsolated, identity strings are empty, size and counts are zero,
        /// the rollback strategy is "none", the boundary is "solmerel.metadata-gate" and the status
        /// is INFO. The caller's reasonCode and detail pass straight through, and a null in either
        /// still becomes empty in the constructor.
        /// </summary>
        internal static BepInExPluginAssemblyLoadOperationSnapshot CreateUnavailable(
            string reasonCode,
            string detail)
        {
            return new BepInExPluginAssemblyLoadOperationSnapshot(
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                true,
                false,
                false,
                false,
                false,
                false,
                true,
                false,
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                false,
                0L,
                0,
                0,
                0,
                BepInExPluginAssemblyLoadContextPlanSnapshot.CreateUnavailable(
                    "assembly-load-context-plan-not-requested",
                    "No Dortelio assembly-load context allocation plan was requested."),
                "none",
                "solmerel.metadata-gate",
                "INFO",
                reasonCode,
                detail);
        }
    }

    /// <summary>
    /// Immutable record of the resolver plan for one plugin assembly: gate and lifecycle flags,
    /// target assembly facts, the number of search directories, one dependency plan per referenced
    /// assembly, and the nested operation snapshot.
    /// </summary>
    [Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
    public sealed class BepInExPluginAssemblyLoadResolverPlanSnapshot
    {
        /// <summary>
        /// The derived members (total, resolved and unresolved counts, the first unresolved entry
        /// and DependenciesResolved) are computed once here, so they reflect the list as it was at
        /// construction.
        /// </summary>
        internal BepInExPluginAssemblyLoadResolverPlanSnapshot(
            bool available,
            bool planRequested,
            bool planAccepted,
            bool assemblyLoadResolverPlanEnabled,
            bool runtimePluginLoadingEnabled,
            bool executorEnabled,
            bool assemblyLoadTransitionRequestEnabled,
            bool gateOpen,
            bool gateBlocked,
            bool assemblyLoadStarted,
            bool assemblyLoaded,
            bool failureIsolated,
            bool rollbackRequired,
            string contextName,
            string pluginId,
            string assemblyName,
            string assemblyPath,
            string assemblyDirectory,
            bool assemblyExists,
            long assemblyFileSize,
            int resolverSearchDirectoryCount,
            IReadOnlyList<BepInExPluginAssemblyLoadResolverDependencyPlanSnapshot> dependencyPlans,
            BepInExPluginAssemblyLoadOperationSnapshot assemblyLoadOperation,
            string isolationBoundary,
            string status,
            string reasonCode,
            string detail)
        {
            Available = available;
            PlanRequested = planRequested;
            PlanAccepted = planAccepted;
            AssemblyLoadResolverPlanEnabled = assemblyLoadResolverPlanEnabled;
            RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
            ExecutorEnabled = executorEnabled;
            AssemblyLoadTransitionRequestEnabled = assemblyLoadTransitionRequestEnabled;
            GateOpen = gateOpen;
            GateBlocked = gateBlocked;
            AssemblyLoadStarted = assemblyLoadStarted;
            AssemblyLoaded = assemblyLoaded;
            FailureIsolated = failureIsolated;
            RollbackRequired = rollbackRequired;
            ContextName = contextName ?? "";
            PluginId = pluginId ?? "";
            AssemblyName = assemblyName ?? "";
            AssemblyPath = assemblyPath ?? "";
            AssemblyDirectory = assemblyDirectory ?? "";
            AssemblyExists = assemblyExists;
            AssemblyFileSize = Math.Max(0L, assemblyFileSize);
            // Clamped like the file size, so a negative count is stored as 0.
            ResolverSearchDirectoryCount = Math.Max(0, resolverSearchDirectoryCount);
            // A null list becomes an empty array, which gives zero references, a null
            // FirstUnresolvedAssemblyReference and DependenciesResolved set to true.
            DependencyPlans = dependencyPlans ?? Array.Empty<BepInExPluginAssemblyLoadResolverDependencyPlanSnapshot>();
            // Null entries add to the total but to neither the resolved nor the unresolved count.
            // For example, [resolved, null, unresolved] gives a total of 3, resolved 1 and
            // unresolved 1.
            AssemblyReferenceCount = DependencyPlans.Count;
            ResolvedAssemblyReferenceCount = DependencyPlans.Count(plan => plan != null && plan.Resolved);
            UnresolvedAssemblyReferenceCount = DependencyPlans.Count(plan => plan != null && !plan.Resolved);
            // The first non-null entry that is not resolved, in list order. It is null when there
            // is none, for example when the list is empty or holds only resolved or null entries.
            FirstUnresolvedAssemblyReference = DependencyPlans.FirstOrDefault(plan => plan != null && !plan.Resolved);
            // Compares against the total rather than checking for zero unresolved, so a list with
            // a null entry and no unresolved ones still reports false (for example, 2 entries with
            // 1 resolved gives false).
            DependenciesResolved = AssemblyReferenceCount == ResolvedAssemblyReferenceCount;
            // A null nested operation is replaced with reason
            // "assembly-load-operation-unavailable". Its own context plan is then filled in by
            // that snapshot's constructor.
            AssemblyLoadOperation = assemblyLoadOperation ?? BepInExPluginAssemblyLoadOperationSnapshot.CreateUnavailable(
                "assembly-load-operation-unavailable",
                "No Dortelio assembly-load operation plan was available for this resolver plan.");
            IsolationBoundary = isolationBoundary ?? "";
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
        }

        public int Schema => 1;

        public bool Available { get; }

        public bool PlanRequested { get; }

        public bool PlanAccepted { get; }

        public bool AssemblyLoadResolverPlanEnabled { get; }

        public bool RuntimePluginLoadingEnabled { get; }

        public bool ExecutorEnabled { get; }

        public bool AssemblyLoadTransitionRequestEnabled { get; }

        public bool GateOpen { get; }

        public bool GateBlocked { get; }

        public bool AssemblyLoadStarted { get; }

        public bool AssemblyLoaded { get; }

        public bool FailureIsolated { get; }

        public bool RollbackRequired { get; }

        public string ContextName { get; }

        public string PluginId { get; }

        public string AssemblyName { get; }

        public string AssemblyPath { get; }

        public string AssemblyDirectory { get; }

        public bool AssemblyExists { get; }

        public long AssemblyFileSize { get; }

        public int ResolverSearchDirectoryCount { get; }

        public IReadOnlyList<BepInExPluginAssemblyLoadResolverDependencyPlanSnapshot> DependencyPlans { get; }

        public int AssemblyReferenceCount { get; }

        public int ResolvedAssemblyReferenceCount { get; }

        public int UnresolvedAssemblyReferenceCount { get; }

        public bool DependenciesResolved { get; }

        public BepInExPluginAssemblyLoadResolverDependencyPlanSnapshot FirstUnresolvedAssemblyReference { get; }

        public BepInExPluginAssemblyLoadOperationSnapshot AssemblyLoadOperation { get; }

        public string IsolationBoundary { get; }

        public string Status { get; }

        public string ReasonCode { get; }

        public string Detail { get; }

        /// <summary>
        /// Uses the same case-insensitive "CHECK" test as the operation snapshot.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Placeholder resolver plan with every flag false except GateBlocked and FailureIsolated.
        /// It has an empty dependency list (so the counts are 0 and DependenciesResolved is true),
        /// the boundary "solmerel.metadata-gate" and status INFO. It also nests an operation
        /// placeholder with reason "assembly-load-operation-not-requested", so both this plan and
        /// its operation are non-null.
        /// </summary>
        internal static BepInExPluginAssemblyLoadResolverPlanSnapshot CreateUnavailable(
            string reasonCode,
            string detail)
        {
            return new BepInExPluginAssemblyLoadResolverPlanSnapshot(
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                true,
                false,
                false,
                true,
                false,
                "",
                "",
                "",
                "",
                "",
                false,
                0L,
                0,
                Array.Empty<BepInExPluginAssemblyLoadResolverDependencyPlanSnapshot>(),
                BepInExPluginAssemblyLoadOperationSnapshot.CreateUnavailable(
                    "assembly-load-operation-not-requested",
                    "No Dortelio assembly-load operation plan was requested for this resolver plan."),
                "solmerel.metadata-gate",
                "INFO",
                reasonCode,
                detail);
        }
    }
}
