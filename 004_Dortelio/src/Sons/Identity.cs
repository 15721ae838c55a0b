/*
 * Status of a server-side identity read, and which of two sources supplied the identity.
 */
namespace Dortelio.Sons;

public enum IdentityReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    NotServer,
    SessionUnavailable,
    IdentityUnavailable,
    Failed
}

public enum IdentitySource
{
    DedicatedRegistration,
    TransportEndpoint
}
