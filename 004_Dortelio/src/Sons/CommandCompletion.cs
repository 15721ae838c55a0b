/*
 * Carries the result of one session chat command to Completed subscribers. Dispatch builds it only
 * after the reply has been attempted, so the command status and the outcome of the reply channel
 * that was used arrive together.
 */
using System;

namespace Dortelio.Sons;

public sealed class CommandCompletion
{
    internal CommandCompletion(
        string name,
        ServerSession session,
        ServerIdentitySnapshot identity,
        IdentityReadStatus? identityReadStatus,
        CommandStatus status,
        NoticeSendResult? replyStatus,
        DateTimeOffset receivedAt,
        NoticeDelivery replyDelivery,
        ChatSendResult? chatReplyStatus)
    {
        Name = name;
        Session = session;
        // Identity and IdentityReadStatus are null when Execute stopped before the first identity
        // read, for example on an InlineOnly mismatch or invalid input.
        Identity = identity;
        IdentityReadStatus = identityReadStatus;
        Status = status;
        // ReplyStatus is set only for notice replies and ChatReplyStatus only for GameChat
        // replies. Both stay null when the reply is null or the channel is InlineOnly.
        ReplyStatus = replyStatus;
        ReplyDelivery = replyDelivery;
        ChatReplyStatus = chatReplyStatus;
        ReceivedAt = receivedAt;
    }

    public string Name { get; }
    public ServerSession Session { get; }
    public ServerIdentitySnapshot Identity { get; }
    public IdentityReadStatus? IdentityReadStatus { get; }
    public CommandStatus Status { get; }
    public NoticeSendResult? ReplyStatus { get; }
    public NoticeDelivery ReplyDelivery { get; }
    public ChatSendResult? ChatReplyStatus { get; }
    public DateTimeOffset ReceivedAt { get; }
}
