/*
 * Read-only input for a session command's authorize and execute callbacks, built only after the
 * sender's first identity read succeeds.
 */
using System;

namespace Dortelio.Sons;

public sealed class CommandContext
{
    internal CommandContext(string name, string arguments, ServerIdentitySnapshot identity, DateTimeOffset receivedAt, ChatRequestOrigin origin)
    {
        Name = name;
        Arguments = arguments;
        Identity = identity;
        ReceivedAt = receivedAt;
        Origin = origin;
    }

    public string Name { get; }
    public ChatRequestOrigin Origin { get; }
    public string Arguments { get; }
    /// <summary>
    /// Derived from the snapshot, so it is the session that identity was read for.
    /// </summary>
    public ServerSession Session => Identity.Session;
    public ServerIdentitySnapshot Identity { get; }
    public DateTimeOffset ReceivedAt { get; }
}
