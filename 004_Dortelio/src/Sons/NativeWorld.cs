/*
 * Result of a native range request and state of a native world intent. NativeRangeStatus puts
 * Unavailable first, so its default value is Unavailable rather than Accepted.
 */
namespace Dortelio.Sons;

public enum NativeRangeStatus
{
    Unavailable,
    Accepted,
    Rejected,
    WrongThread,
    NotServer,
    InvalidArgument,
    SessionUnavailable,
    TransportUnavailable,
    IdentityUnavailable,
    PlayerUnavailable,
    NativePlayerMismatch,
    TargetUnavailable,
    NonFinitePosition,
    BindingChanged,
    Failed
}

public enum NativeWorldIntentState
{
    Pending,
    Reserved,
    Applied,
    Rejected,
    Unconfirmed
}
