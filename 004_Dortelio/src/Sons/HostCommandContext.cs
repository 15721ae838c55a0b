/*
 * Input for listen-host command callbacks. ExecuteHost stamps ReceivedAt with the UTC time at
 * execution, because no request time exists.
 */
using System;

namespace Dortelio.Sons;

public sealed class HostCommandContext
{
    internal HostCommandContext(string name, string arguments, HostPlayer player, DateTimeOffset receivedAt)
    {
        Name = name;
        Arguments = arguments;
        Player = player;
        ReceivedAt = receivedAt;
    }

    public string Name { get; }
    public string Arguments { get; }
    public HostPlayer Player { get; }
    public DateTimeOffset ReceivedAt { get; }
}
