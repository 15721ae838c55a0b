/*
 * Defines command origins, where Peer shares RemoteConsole's value, and the queued submission
 * record with optional reply-routing fields.
 */
namespace Dortelio.Diagnostics;

using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

public enum ConsoleOrigin { Other, DesktopConsole, Host, GameLog, Bootstrap, NativeStderr, ServerConsole, RemoteConsole, Peer = RemoteConsole }

public sealed record ConsoleSubmission(string Command, bool Confirmed, string Arguments = "", ConsoleOrigin Origin = ConsoleOrigin.Other) {
    public string? RequestId { get; init; }
    public bool Json { get; init; }
    public int ReplyChannel { get; init; }
}
