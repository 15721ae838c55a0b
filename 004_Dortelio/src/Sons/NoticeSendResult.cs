/*
 * Notice send results and delivery tracking. NoticeSendResult reports the send call itself and
 * NoticeDeliveryStatus a delivery's progress. The internal NoticeDisplayOutcome values match by
 * name ClientHudInvoked, ClientExpired, ClientQueueEvicted and ClientDisplayFailed.
 */
namespace Dortelio.Sons;

public enum NoticeDeliveryStatus
{
    Sending,
    Queued,
    SendUncertain,
    ClientAccepted,
    ClientHudInvoked,
    ClientExpired,
    ClientQueueEvicted,
    ClientDisplayFailed,
    TimedOut,
    PeerUnavailable,
    Unavailable
}

internal enum NoticeDisplayOutcome
{
    HudInvoked,
    Expired,
    QueueEvicted,
    Failed
}

public enum NoticeSendResult
{
    Queued,
    Unavailable,
    WrongThread,
    NotServer,
    PeerUnavailable,
    InvalidMessage,
    Failed,
    ReceiptsUnsupported,
    PendingLimitReached,
    SendUncertain
}
