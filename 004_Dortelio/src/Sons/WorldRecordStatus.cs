/*
 * World record outcomes and how a record's save was handled. Each enum numbers implicitly from 0,
 * so Success and None are the defaults.
 */
namespace Dortelio.Sons;

public enum WorldRecordStatus
{
    Success,
    NotFound,
    Unavailable,
    WrongThread,
    NotServer,
    WorldUnavailable,
    Loading,
    InvalidSavedData,
    StaleWorld,
    InvalidRecord,
    LimitReached
}

public enum WorldRecordSaveStatus
{
    None,
    Serialized,
    Preserved,
    Refused
}
