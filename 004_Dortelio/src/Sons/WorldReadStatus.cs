/*
 * World read outcomes. Success is 0 and the default, and the failure reasons follow in order up to
 * Truncated at 13.
 */
using Dortelio.Sons.Combat;
using Vector3 = UnityEngine.Vector3;

namespace Dortelio.Sons;

public enum WorldReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    NotServer,
    SessionUnavailable,
    EntityUnavailable,
    Failed,
    PlayerStateUnavailable,
    BlueprintUnavailable,
    BindingChanged,
    VehicleUnavailable,
    VehicleStateUnavailable,
    InvalidQuery,
    Truncated
}
