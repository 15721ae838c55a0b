/*
 * Result of requesting a save on a dedicated server; AlreadyQueued is distinct from Queued.
 */
namespace Dortelio.Sons;

public enum ServerSaveRequestStatus
{
    Queued,
    AlreadyQueued,
    Unavailable,
    WrongThread,
    NotDedicatedServer,
    SaveManagerUnavailable,
    AutosaveUnavailable,
    NotReady,
    Failed,
    RequestUncertain
}
