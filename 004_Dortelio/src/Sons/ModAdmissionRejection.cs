/*
 * Enums for mod admission. ModAdmissionKind starts at 1, so a zero byte matches no message kind,
 * while the byte-backed rejection and stream enums reserve 0 for None.
 */
namespace Dortelio.Sons;

internal enum ModAdmissionKind : byte
{
    Data = 1,
    Ack,
    Accepted,
    Rejected
}

public enum ModAdmissionReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    PeerUnavailable,
    Failed
}

internal enum ModAdmissionRejection : byte
{
    None,
    IncompatibleRequirements,
    InvalidMessage,
    Unavailable,
    Expired,
    LocalModsChanged
}

/// <summary>
/// Pending is 0 and therefore the default admission state.
/// </summary>
public enum ModAdmissionState
{
    Pending,
    Admitted,
    Rejected
}

internal enum ModAdmissionStream : byte
{
    None,
    Requirements,
    Report
}
