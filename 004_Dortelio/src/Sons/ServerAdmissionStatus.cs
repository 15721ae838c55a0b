/*
 * Result of setting server admission, including AlreadySet and ApplyUncertain outcomes.
 */
namespace Dortelio.Sons;

public enum ServerAdmissionStatus
{
    Success,
    AlreadySet,
    Unavailable,
    WrongThread,
    NotServer,
    TransportUnavailable,
    Failed,
    ApplyUncertain
}
