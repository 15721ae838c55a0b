/*
 * Gives a read-only view of one lifecycle hook group. Each property reads the wrapped group when
 * it is accessed, so values reflect the group's state at that moment.
 */
using System;

namespace Dortelio.Loader
{
    [Obsolete("Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.")]
    public sealed class LifecycleExecutionPlanSnapshot
    {
        private readonly LifecycleHookGroup _group;

        internal LifecycleExecutionPlanSnapshot(LifecycleHookGroup group)
        {
            _group = group;
            // The batch view is built once, here, over the same group.
            Batch = new LifecycleExecutionBatchSnapshot(group);
        }

        public int Schema => 1;
        public string HookName => _group.HookName;
        public int BatchSequenceNumber => _group.Sequence;
        public int HookOrder => _group.HookOrder;
        public int DecisionCount => _group.Count;
        public int ExecutionPlannedCount => _group.ReadyCount;
        public int ExecutionIssueCount => _group.FailedCount;
        public int ExecutionGateOpenCount => _group.ActiveCount;
        public int ExecutionGateBlockedCount => _group.BlockedCount;
        /// <summary>
        /// Reads ActiveCount just as ExecutionGateOpenCount does, so the two always match.
        /// </summary>
        public int MethodInvocationCount => _group.ActiveCount;
        public bool Accepted => _group.Accepted;
        /// <summary>
        /// False when ActiveCount is zero or negative.
        /// </summary>
        public bool CanExecuteNow => _group.ActiveCount > 0;
        public bool RuntimeInvocationEnabled => _group.RuntimeInvocationEnabled;
        public string Status => _group.Status;
        public string ReasonCode => _group.ReasonCode;
        public string Detail => _group.Detail;
        public LifecycleExecutionBatchSnapshot Batch { get; }
        public string GeneratedUtc => _group.GeneratedUtc;
        /// <summary>
        /// Matches "CHECK" in any letter case, so "check" also counts; a null Status yields false.
        /// </summary>
        public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
    }
}
