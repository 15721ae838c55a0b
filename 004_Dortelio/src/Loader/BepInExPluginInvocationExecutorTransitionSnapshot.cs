/*
 * Defines two immutable snapshots for the invocation executor: one for a single state transition
 * of a stage, and one for a request to make such a transition, which also carries the
 * assembly-load resolver plan tied to it. The constructors normalize input in the same way as the
 * assembly-load snapshots. Null strings become empty, a negative sequence number becomes zero, and
 * a null resolver plan is replaced by its unavailable placeholder. Both types expose a constant
 * Schema of 1 and an Issue flag that is true only for a case-insensitive "CHECK" status.
 */
using System;

namespace Dortelio.Loader
{
    /// <summary>
    /// Record of one transition: its sequence position, stage name and kind, the from and to
    /// states, the action taken, gate and execution flags, and the outcome fields.
    /// </summary>
    [Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
    public sealed class BepInExPluginInvocationExecutorTransitionSnapshot
    {
        /// <summary>
        /// Internal constructor whose parameters map one to one onto the get-only properties, in
        /// the same order. No flag here is computed from another, so GateOpen and GateBlocked are
        /// stored as passed even if both are true.
        /// </summary>
        internal BepInExPluginInvocationExecutorTransitionSnapshot(
            int sequenceNumber,
            string stageName,
            string stageKind,
            string fromState,
            string toState,
            string action,
            bool gateOpen,
            bool gateBlocked,
            bool executionStarted,
            bool executionCompleted,
            bool failureIsolated,
            bool rollbackRequired,
            string isolationBoundary,
            string status,
            string reasonCode,
            string detail)
        {
            // A negative number is clamped, so -3 and 0 are both stored as 0 and cannot be told
            // apart afterwards.
            SequenceNumber = Math.Max(0, sequenceNumber);
            StageName = stageName ?? "";
            StageKind = stageKind ?? "";
            FromState = fromState ?? "";
            ToState = toState ?? "";
            Action = action ?? "";
            GateOpen = gateOpen;
            GateBlocked = gateBlocked;
            ExecutionStarted = executionStarted;
            ExecutionCompleted = executionCompleted;
            FailureIsolated = failureIsolated;
            RollbackRequired = rollbackRequired;
            IsolationBoundary = isolationBoundary ?? "";
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
        }

        public int Schema => 1;

        public int SequenceNumber { get; }

        public string StageName { get; }

        public string StageKind { get; }

        public string FromState { get; }

        public string ToState { get; }

        public string Action { get; }

        public bool GateOpen { get; }

        public bool GateBlocked { get; }

        public bool ExecutionStarted { get; }

        public bool ExecutionCompleted { get; }

        public bool FailureIsolated { get; }

        public bool RollbackRequired { get; }

        public string IsolationBoundary { get; }

        public string Status { get; }

        public string ReasonCode { get; }

        public string Detail { get; }

        /// <summary>
        /// Matches "CHECK" ignoring case. Any other status, including an empty one, gives false.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Request to move a stage. It records who asked (RequestSource), which stage kind was
    /// requested and which was found, and whether the request was accepted, along with enablement
    /// switches, gate and execution flags, and the resolver plan for the assembly involved.
    /// </summary>
    [Obsolete("BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.")]
    public sealed class BepInExPluginInvocationExecutorTransitionRequestSnapshot
    {
        /// <summary>
        /// StageMatched, StageAvailable and Accepted are taken as passed and are not worked out
        /// from RequestedStageKind and StageKind, so the caller decides whether they agree.
        /// </summary>
        internal BepInExPluginInvocationExecutorTransitionRequestSnapshot(
            string requestId,
            int sequenceNumber,
            string stageName,
            string stageKind,
            string requestedStageKind,
            string requestSource,
            string action,
            bool requested,
            bool accepted,
            bool stageMatched,
            bool stageAvailable,
            bool assemblyLoadTransitionRequestEnabled,
            bool executorEnabled,
            bool runtimePluginLoadingEnabled,
            bool gateOpen,
            bool gateBlocked,
            bool executionStarted,
            bool executionCompleted,
            bool assemblyLoaded,
            BepInExPluginAssemblyLoadResolverPlanSnapshot assemblyLoadResolverPlan,
            bool failureIsolated,
            bool rollbackRequired,
            string isolationBoundary,
            string status,
            string reasonCode,
            string detail)
        {
            RequestId = requestId ?? "";
            // Clamped like the transition's sequence number, so a negative value is stored as 0.
            SequenceNumber = Math.Max(0, sequenceNumber);
            StageName = stageName ?? "";
            StageKind = stageKind ?? "";
            RequestedStageKind = requestedStageKind ?? "";
            RequestSource = requestSource ?? "";
            Action = action ?? "";
            Requested = requested;
            Accepted = accepted;
            StageMatched = stageMatched;
            StageAvailable = stageAvailable;
            AssemblyLoadTransitionRequestEnabled = assemblyLoadTransitionRequestEnabled;
            ExecutorEnabled = executorEnabled;
            RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
            GateOpen = gateOpen;
            GateBlocked = gateBlocked;
            ExecutionStarted = executionStarted;
            ExecutionCompleted = executionCompleted;
            AssemblyLoaded = assemblyLoaded;
            // A null plan becomes the resolver placeholder with reason
            // "assembly-load-resolver-plan-unavailable". That placeholder nests an unavailable
            // operation, so both the plan and its AssemblyLoadOperation are non-null.
            AssemblyLoadResolverPlan = assemblyLoadResolverPlan ?? BepInExPluginAssemblyLoadResolverPlanSnapshot.CreateUnavailable(
                "assembly-load-resolver-plan-unavailable",
                "No Dortelio assembly-load resolver plan was available for this transition request.");
            FailureIsolated = failureIsolated;
            RollbackRequired = rollbackRequired;
            IsolationBoundary = isolationBoundary ?? "";
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
        }

        /// <summary>
        /// Fixed shape version, 1 for every instance.
        /// </summary>
        public int Schema => 1;

        public string RequestId { get; }

        public int SequenceNumber { get; }

        public string StageName { get; }

        public string StageKind { get; }

        public string RequestedStageKind { get; }

        public string RequestSource { get; }

        public string Action { get; }

        public bool Requested { get; }

        public bool Accepted { get; }

        public bool StageMatched { get; }

        public bool StageAvailable { get; }

        public bool AssemblyLoadTransitionRequestEnabled { get; }

        public bool ExecutorEnabled { get; }

        public bool RuntimePluginLoadingEnabled { get; }

        public bool GateOpen { get; }

        public bool GateBlocked { get; }

        public bool ExecutionStarted { get; }

        public bool ExecutionCompleted { get; }

        public bool AssemblyLoaded { get; }

        public BepInExPluginAssemblyLoadResolverPlanSnapshot AssemblyLoadResolverPlan { get; }

        public bool FailureIsolated { get; }

        public bool RollbackRequired { get; }

        public string IsolationBoundary { get; }

        public string Status { get; }

        public string ReasonCode { get; }

        public string Detail { get; }

        /// <summary>
        /// Case-insensitive "CHECK" test, so Issue depends only on Status and ignores the Accepted
        /// and gate flags.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }
}
