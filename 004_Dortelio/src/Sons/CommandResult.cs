/*
 * Value that command callbacks return. The constructor rejects undefined status values, so callers
 * only ever see a defined CommandStatus.
 */
using System;

namespace Dortelio.Sons;

public sealed class CommandResult
{
    public CommandResult(CommandStatus status, string reply = null)
        : this(status, reply, false)
    {
    }

    public CommandResult(CommandStatus status, string reply, bool trackReply)
    {
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        Status = status;
        Reply = reply;
        TrackReply = trackReply;
    }

    public CommandStatus Status { get; }
    public string Reply { get; }
    /// <summary>
    /// A tracked reply is never shown as host chat; on GameChat it is reported as
    /// UnsupportedTracking.
    /// </summary>
    public bool TrackReply { get; }
}
