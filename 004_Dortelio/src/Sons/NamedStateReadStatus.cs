/*
 * Named-state read result, and whether a dispatch came remotely or server-locally.
 */
namespace Dortelio.Sons;

public enum NamedStateReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    NotServer,
    InvalidRegistry
}

public enum NamedStateOrigin
{
    RemoteDispatch,
    ServerLocalDispatch
}
