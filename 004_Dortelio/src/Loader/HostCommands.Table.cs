using System;
using System.Collections.Generic;
using System.Linq;
using Dortelio.Diagnostics;

namespace Dortelio.Loader;

/// <summary>
/// The host command table: each command name routes to its handler, which answers through Respond.
/// The commands whose handlers need Dortelio.Sons are added in HostCommands.Table.Sons.cs.
/// </summary>
internal static partial class HostCommands
{
    private sealed record Command(string Name, string Description, bool AcceptsArguments, Action<ConsoleSubmission> Run);

    private static readonly Lazy<Command[]> Table = new(CreateTable);

    /// <summary>The catalog entries published to the console, in table order.</summary>
    internal static IEnumerable<ConsoleCommandInfo> Catalog =>
        Table.Value.Select(command => new ConsoleCommandInfo(command.Name, command.Description, true, false, command.AcceptsArguments));

    /// <summary>
    /// Runs the request when its command is in the table. False leaves the request to the other
    /// command sources.
    /// </summary>
    internal static bool TryRun(ConsoleSubmission request)
    {
        if (request is null) return false;
        Command? command = Table.Value.FirstOrDefault(entry => string.Equals(entry.Name, request.Command, StringComparison.OrdinalIgnoreCase));
        if (command is null) return false;
        try
        {
            command.Run(request);
        }
        catch (Exception ex)
        {
            Respond(request, false, command.Name + " failed: " + ex.Message, null, null);
        }
        return true;
    }

    private static Command[] CreateTable()
    {
        var table = new List<Command>
        {
            new("mods", "List the discovered mods with their load results.", true, HostMods.RunMods),
            new("requirements", "requirements generate [--name <text>]: write the server's mod requirements file.", true, HostMods.RunRequirements),
            new("perf", "perf [--seconds <n>]: time each mod's Harmony patches and events.", true, HostPerf.RunPerf),
        };
        AddSonsCommands(table);
        return table.ToArray();
    }

    /// <summary>players, save, stop, status and version (HostCommands.Table.Sons.cs).</summary>
    static partial void AddSonsCommands(List<Command> table);
}
