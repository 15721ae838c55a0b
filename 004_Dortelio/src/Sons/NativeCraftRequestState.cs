/*
 * Native craft request state, with the same five members and order as NativeWorldIntentState.
 */
namespace Dortelio.Sons;

public enum NativeCraftRequestState
{
    Pending,
    Reserved,
    Applied,
    Rejected,
    Unconfirmed
}
