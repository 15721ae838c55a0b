/*
 * Result of a server time request; Applied is 0 and the default, and NoChange, the last member, is
 * 14.
 */
namespace Dortelio.Sons;

public enum ServerTimeStatus
{
    Applied,
    Unavailable,
    WrongThread,
    NotServer,
    InvalidTime,
    ClockUnavailable,
    ReplicationUnavailable,
    Locked,
    Busy,
    Rejected,
    Failed,
    ApplyUncertain,
    Ready,
    InvalidAdjustment,
    NoChange
}
