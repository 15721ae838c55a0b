using System;
using Dortelio.Diagnostics;

namespace Dortelio.Loader;

/// <summary>
/// Answers host commands. A request from a TCP client gets one JSON reply on its channel; a local
/// request gets the human text in the console, and a JSON reply on standard output when it asked
/// for JSON. The command table is in HostCommands.Table.cs.
/// </summary>
internal static partial class HostCommands
{
    internal static void Respond(ConsoleSubmission request, bool ok, string human, object? data = null, string? errorCode = null)
    {
        if (request is null) return;
        string command = request.Command ?? "";
        if (request.ReplyChannel > 0 || request.Json)
        {
            object? fields = ok
                ? new { message = human, data }
                : new { code = errorCode ?? "failed", error = human, data };
            HostOutput.Reply(request.RequestId, request.ReplyChannel, command, ok, fields);
        }
        if (request.ReplyChannel <= 0)
            ConsoleHub.Append(ok ? "Info" : "Warning", "Host", string.IsNullOrEmpty(human) ? command + (ok ? " done." : " failed.") : human);
    }
}
