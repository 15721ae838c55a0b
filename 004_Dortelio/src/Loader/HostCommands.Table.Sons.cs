using System.Collections.Generic;

namespace Dortelio.Loader;

/// <summary>The host commands whose handlers need Dortelio.Sons.</summary>
internal static partial class HostCommands
{
    /// <summary>
    /// Runs inside CreateTable after the three core entries, so these five follow perf in table and
    /// catalog order.
    /// </summary>
    static partial void AddSonsCommands(List<Command> table)
    {
        table.Add(new("players", "List the connected players.", false, HostPlayers.Run));
        table.Add(new("save", "Save the world and wait until the game has written it.", false, HostSave.RunSave));
        // Only stop takes arguments; the other four pass false, so the catalog lists no arguments
        // for them.
        table.Add(new("stop", "stop [--no-save]: save, then quit the server.", true, HostSave.RunStop));
        table.Add(new("status", "Show the server's status.", false, HostStatus.RunStatus));
        table.Add(new("version", "Show the loader, game and runtime versions.", false, HostStatus.RunVersion));
    }
}
