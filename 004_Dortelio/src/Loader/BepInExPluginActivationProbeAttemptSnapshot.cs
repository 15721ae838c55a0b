/*
 * Builds an immutable record of one plugin activation probe attempt: the candidate assembly and
 * plugin type, how far each stage (context, assembly load, type resolution, instance creation,
 * load invocation, unload) got, and the final status with a reason. The internal constructor takes
 * every value by position, turns null strings into empty ones and negative counts into zero.
 * Success and Issue are computed from Status on each read. The two CreateRejected factories build
 * the record for a refused attempt: the short one fills in blank candidate data and forwards to
 * the long one, which fixes every progress flag.
 */
using System;

namespace Dortelio.Loader
{
    /// <summary>
    /// Every value is set once in the constructor and exposed through get-only properties, so a
    /// snapshot cannot change after it is built; only code in the same assembly can create one.
    /// </summary>
    public sealed class BepInExPluginActivationProbeAttemptSnapshot
    {
        /// <summary>
        /// Arguments are matched purely by position, and many adjacent parameters share the type
        /// bool or string, so a caller that swaps two of them still compiles but records the wrong
        /// stage; keep the parameter order, the assignments and both factories in step when adding
        /// a field.
        /// </summary>
        internal BepInExPluginActivationProbeAttemptSnapshot(
            string attemptId,
            string generatedUtc,
            string activationKind,
            string pluginId,
            string assemblyName,
            string assemblyPath,
            string assemblyDirectory,
            string pluginTypeName,
            string candidateSource,
            bool validationProbe,
            bool compatibilityReady,
            bool assemblyExists,
            int assemblyReferenceCount,
            int resolvedAssemblyReferenceCount,
            int unresolvedAssemblyReferenceCount,
            bool activationAllowed,
            string contextName,
            bool collectibleContext,
            bool contextCreated,
            bool resolverAttached,
            bool assemblyLoadStarted,
            bool assemblyLoadCompleted,
            bool assemblyLoaded,
            string loadedAssemblyName,
            string loadedAssemblyPath,
            bool typeResolutionStarted,
            bool typeResolutionCompleted,
            bool pluginTypeResolved,
            string resolvedTypeName,
            string resolvedBaseTypeName,
            bool assignableToBasePlugin,
            bool pluginInstanceCreationBlocked,
            bool pluginLoadInvocationBlocked,
            bool pluginInstanceCreationRequested,
            bool pluginInstanceCreationStarted,
            bool pluginInstanceCreationCompleted,
            bool constructorInvoked,
            bool pluginInstanceCreated,
            string pluginInstanceTypeName,
            string pluginInstanceBaseTypeName,
            bool pluginInstanceAssignableToBasePlugin,
            bool pluginLoadInvocationRequested,
            bool pluginLoadInvocationStarted,
            bool pluginLoadInvocationCompleted,
            bool pluginLoadInvocationFailureIsolated,
            bool pluginLoadInvocationRollbackRequired,
            string pluginLoadInvocationExceptionType,
            string pluginLoadInvocationExceptionMessage,
            bool loadMethodInvoked,
            bool pluginLoadInvoked,
            bool weakReferenceCreated,
            bool unloadRequested,
            bool contextAliveAfterUnload,
            string isolationBoundary,
            string status,
            string reasonCode,
            string detail)
        {
            // Each string property uses the same null-to-empty rule, so consumers can call string
            // methods on any of them without a null check, but a value passed as null and one
            // passed as "" can no longer be told apart.
            AttemptId = attemptId ?? "";
            GeneratedUtc = generatedUtc ?? "";
            ActivationKind = activationKind ?? "";
            PluginId = pluginId ?? "";
            AssemblyName = assemblyName ?? "";
            AssemblyPath = assemblyPath ?? "";
            AssemblyDirectory = assemblyDirectory ?? "";
            PluginTypeName = pluginTypeName ?? "";
            CandidateSource = candidateSource ?? "";
            ValidationProbe = validationProbe;
            CompatibilityReady = compatibilityReady;
            AssemblyExists = assemblyExists;
            // Math.Max clamps each count at zero: -2 is stored as 0 and 5 stays 5. The three
            // counts are clamped separately, so a total and its resolved and unresolved parts are
            // kept as given apart from that.
            AssemblyReferenceCount = Math.Max(0, assemblyReferenceCount);
            ResolvedAssemblyReferenceCount = Math.Max(0, resolvedAssemblyReferenceCount);
            UnresolvedAssemblyReferenceCount = Math.Max(0, unresolvedAssemblyReferenceCount);
            ActivationAllowed = activationAllowed;
            ContextName = contextName ?? "";
            CollectibleContext = collectibleContext;
            ContextCreated = contextCreated;
            ResolverAttached = resolverAttached;
            AssemblyLoadStarted = assemblyLoadStarted;
            AssemblyLoadCompleted = assemblyLoadCompleted;
            AssemblyLoaded = assemblyLoaded;
            LoadedAssemblyName = loadedAssemblyName ?? "";
            LoadedAssemblyPath = loadedAssemblyPath ?? "";
            TypeResolutionStarted = typeResolutionStarted;
            TypeResolutionCompleted = typeResolutionCompleted;
            PluginTypeResolved = pluginTypeResolved;
            ResolvedTypeName = resolvedTypeName ?? "";
            ResolvedBaseTypeName = resolvedBaseTypeName ?? "";
            AssignableToBasePlugin = assignableToBasePlugin;
            // The two Blocked flags are stored next to the Requested, Started and Completed flags,
            // so a reader can see that a stage was asked for but held back.
            PluginInstanceCreationBlocked = pluginInstanceCreationBlocked;
            PluginLoadInvocationBlocked = pluginLoadInvocationBlocked;
            PluginInstanceCreationRequested = pluginInstanceCreationRequested;
            PluginInstanceCreationStarted = pluginInstanceCreationStarted;
            PluginInstanceCreationCompleted = pluginInstanceCreationCompleted;
            ConstructorInvoked = constructorInvoked;
            PluginInstanceCreated = pluginInstanceCreated;
            PluginInstanceTypeName = pluginInstanceTypeName ?? "";
            PluginInstanceBaseTypeName = pluginInstanceBaseTypeName ?? "";
            PluginInstanceAssignableToBasePlugin = pluginInstanceAssignableToBasePlugin;
            PluginLoadInvocationRequested = pluginLoadInvocationRequested;
            PluginLoadInvocationStarted = pluginLoadInvocationStarted;
            PluginLoadInvocationCompleted = pluginLoadInvocationCompleted;
            PluginLoadInvocationFailureIsolated = pluginLoadInvocationFailureIsolated;
            PluginLoadInvocationRollbackRequired = pluginLoadInvocationRollbackRequired;
            PluginLoadInvocationExceptionType = pluginLoadInvocationExceptionType ?? "";
            PluginLoadInvocationExceptionMessage = pluginLoadInvocationExceptionMessage ?? "";
            LoadMethodInvoked = loadMethodInvoked;
            PluginLoadInvoked = pluginLoadInvoked;
            WeakReferenceCreated = weakReferenceCreated;
            UnloadRequested = unloadRequested;
            ContextAliveAfterUnload = contextAliveAfterUnload;
            IsolationBoundary = isolationBoundary ?? "";
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
        }

        /// <summary>
        /// The schema number is a constant expression rather than a stored value, so every snapshot
        /// reports 1 no matter how it was built.
        /// </summary>
        public int Schema => 1;
        /// <summary>
        /// GeneratedUtc is kept as a string and never parsed here, so its format is whatever the
        /// caller supplied, or "" for null.
        /// </summary>
        public string AttemptId { get; }
        public string GeneratedUtc { get; }
        public string ActivationKind { get; }
        public string PluginId { get; }
        public string AssemblyName { get; }
        public string AssemblyPath { get; }
        public string AssemblyDirectory { get; }
        public string PluginTypeName { get; }
        public string CandidateSource { get; }
        public bool ValidationProbe { get; }
        public bool CompatibilityReady { get; }
        public bool AssemblyExists { get; }
        public int AssemblyReferenceCount { get; }
        public int ResolvedAssemblyReferenceCount { get; }
        public int UnresolvedAssemblyReferenceCount { get; }
        public bool ActivationAllowed { get; }
        public string ContextName { get; }
        public bool CollectibleContext { get; }
        public bool ContextCreated { get; }
        public bool ResolverAttached { get; }
        public bool AssemblyLoadStarted { get; }
        public bool AssemblyLoadCompleted { get; }
        public bool AssemblyLoaded { get; }
        public string LoadedAssemblyName { get; }
        public string LoadedAssemblyPath { get; }
        public bool TypeResolutionStarted { get; }
        public bool TypeResolutionCompleted { get; }
        public bool PluginTypeResolved { get; }
        public string ResolvedTypeName { get; }
        public string ResolvedBaseTypeName { get; }
        public bool AssignableToBasePlugin { get; }
        public bool PluginInstanceCreationBlocked { get; }
        public bool PluginLoadInvocationBlocked { get; }
        public bool PluginInstanceCreationRequested { get; }
        public bool PluginInstanceCreationStarted { get; }
        public bool PluginInstanceCreationCompleted { get; }
        public bool ConstructorInvoked { get; }
        public bool PluginInstanceCreated { get; }
        public string PluginInstanceTypeName { get; }
        public string PluginInstanceBaseTypeName { get; }
        public bool PluginInstanceAssignableToBasePlugin { get; }
        public bool PluginLoadInvocationRequested { get; }
        public bool PluginLoadInvocationStarted { get; }
        public bool PluginLoadInvocationCompleted { get; }
        public bool PluginLoadInvocationFailureIsolated { get; }
        public bool PluginLoadInvocationRollbackRequired { get; }
        public string PluginLoadInvocationExceptionType { get; }
        public string PluginLoadInvocationExceptionMessage { get; }
        public bool LoadMethodInvoked { get; }
        public bool PluginLoadInvoked { get; }
        public bool WeakReferenceCreated { get; }
        public bool UnloadRequested { get; }
        public bool ContextAliveAfterUnload { get; }
        public string IsolationBoundary { get; }
        public string Status { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        /// <summary>
        /// The comparison ignores case, so "READY" and "ready" both count as success. Because
        /// Status is never null, an absent status is simply "" and gives false.
        /// </summary>
        public bool Success => string.Equals(Status, "READY", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Issue is true only for "CHECK" in any casing. Success and Issue can never both be true,
        /// and any other status, including "", leaves both false.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Use this overload when an attempt is refused before a candidate plugin is known. It
        /// forwards the request flags, reason and detail, and leaves the candidate fields blank.
        /// </summary>
        internal static BepInExPluginActivationProbeAttemptSnapshot CreateRejected(
            string attemptId,
            string generatedUtc,
            string activationKind,
            bool resolvePluginType,
            bool pluginInstanceCreationRequested,
            bool pluginLoadInvocationRequested,
            string reasonCode,
            string detail)
        {
            // In forwarding order: six empty strings for plugin id through candidate source, false
            // for validation probe, compatibility ready and assembly exists, zero for the three
            // reference counts, then an empty context name.
            return CreateRejected(
                attemptId,
                generatedUtc,
                activationKind,
                resolvePluginType,
                pluginInstanceCreationRequested,
                pluginLoadInvocationRequested,
                "",
                "",
                "",
                "",
                "",
                "",
                false,
                false,
                false,
                0,
                0,
                0,
                "",
                reasonCode,
                detail);
        }

        /// <summary>
        /// Records a refused attempt that keeps whatever candidate data is known, while fixing the
        /// outcome. Activation is not allowed, every Started, Completed, Created, Invoked and
        /// Loaded flag is false, both Blocked flags are true, and the status is "CHECK". As a
        /// result, Issue is true and Success is false for every snapshot built here.
        /// </summary>
        internal static BepInExPluginActivationProbeAttemptSnapshot CreateRejected(
            string attemptId,
            string generatedUtc,
            string activationKind,
            bool resolvePluginType,
            bool pluginInstanceCreationRequested,
            bool pluginLoadInvocationRequested,
            string pluginId,
            string assemblyName,
            string assemblyPath,
            string assemblyDirectory,
            string pluginTypeName,
            string candidateSource,
            bool validationProbe,
            bool compatibilityReady,
            bool assemblyExists,
            int assemblyReferenceCount,
            int resolvedAssemblyReferenceCount,
            int unresolvedAssemblyReferenceCount,
            string contextName,
            string reasonCode,
            string detail)
        {
            // The Requested flags echo what the caller asked for, while the matching progress
            // flags stay false, so the record shows a request that was not carried out. The
            // failure is marked as isolated and no rollback is marked as needed. The context is
            // marked collectible even though ContextCreated is false. The isolation boundary is
            // the fixed validation-probe-only label.
            return new BepInExPluginActivationProbeAttemptSnapshot(
                attemptId,
                generatedUtc,
                activationKind,
                pluginId,
                assemblyName,
                assemblyPath,
                assemblyDirectory,
                pluginTypeName,
                candidateSource,
                validationProbe,
                compatibilityReady,
                assemblyExists,
                assemblyReferenceCount,
                resolvedAssemblyReferenceCount,
                unresolvedAssemblyReferenceCount,
                false,
                contextName,
                true,
                false,
                false,
                false,
                false,
                false,
                "",
                "",
                false,
                false,
                false,
                "",
                "",
                false,
                true,
                true,
                pluginInstanceCreationRequested,
                false,
                false,
                false,
                false,
                "",
                "",
                false,
                pluginLoadInvocationRequested,
                false,
                false,
                true,
                false,
                "",
                "",
                false,
                false,
                false,
                false,
                false,
                "solmerel.validation-probe-only",
                "CHECK",
                reasonCode,
                detail);
        }
    }
}
