/*
 * Results of NPC searches and NPC state reads. Besides Success, a state read reports Incomplete
 * and Truncated ahead of its failures for limits, bindings, health and damage nodes.
 */
namespace Dortelio.Sons;

public enum NpcSearchReadStatus
{
    Success,
    Closed,
    WrongThread,
    NotServer,
    Unavailable,
    LimitExceeded,
    BudgetExceeded,
    Failed
}

public enum NpcStateReadStatus
{
    Success,
    Incomplete,
    Truncated,
    InvalidQuery,
    Unavailable,
    WrongThread,
    NotServer,
    EntityUnavailable,
    NpcUnavailable,
    AmbiguousActor,
    LookupLimitExceeded,
    BindingChanged,
    Failed,
    HealthUnavailable,
    DamageNodeUnavailable
}
