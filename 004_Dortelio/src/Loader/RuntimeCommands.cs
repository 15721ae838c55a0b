/*
 * Exposes two loader refresh commands, plus a read-only last-command entry, through a menu
 * provider that Initialize registers. The provider's GetCommands returns a fresh snapshot built
 * from shared status fields. TryInvokeCommand checks the id, claims a single in-progress slot,
 * runs the refresh outside the lock and records the outcome. At most one command runs at a time; a
 * request made while one is running fails at once instead of waiting. All shared fields are read
 * and written under SyncRoot.
 */
using System;
using System.Collections.Generic;

namespace Dortelio.Loader;

internal static class RuntimeCommands
{
    private const string ProviderId = "solmerel.loader.runtimeCommands";
    private const string RefreshInventoryCommandId = "refreshInventory";
    private const string RefreshStateCommandId = "refreshState";
    /// <summary>
    /// Guards the in-progress flag and the three last-command fields.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// True while a command's work runs. During that time both command entries show BUSY.
    /// </summary>
    private static bool _commandInProgress;
    private static string _lastCommand = "None";
    private static string _lastStatus = "READY";
    private static string _lastDetail = "No runtime command has been invoked this session.";

    internal static void Initialize()
    {
        MenuRegistry.RegisterOrUpdateBuiltInProvider(new RuntimeCommandsProvider());
    }

    private static IReadOnlyList<CommandSnapshot> SnapshotCommands()
    {
        lock (SyncRoot)
        {
            // Built under the lock, so status, detail and the busy flag all come from one moment.
            // The third entry's id "lastCommand" is not an id that TryInvokeCommand accepts, so
            // invoking it fails as an unknown command.
            return new[]
            {
                new CommandSnapshot(
                    RefreshInventoryCommandId,
                    "Refresh Inventory",
                    "Rescan Dortelio, RedLoader, BepInEx, Vortex, library, and config inventory.",
                    _commandInProgress ? "BUSY" : "READY",
                    !_commandInProgress,
                    false),
                new CommandSnapshot(
                    RefreshStateCommandId,
                    "Refresh Loader State",
                    "Rewrite Dortelio runtime state JSON and publish current SDK services.",
                    _commandInProgress ? "BUSY" : "READY",
                    !_commandInProgress,
                    false),
                new CommandSnapshot(
                    "lastCommand",
                    "Last Command",
                    _lastDetail,
                    _lastStatus,
                    false,
                    false),
            };
        }
    }

    private static bool TryInvokeCommand(string commandId, out CommandResultSnapshot result)
    {
        result = null;
        // Null, empty or whitespace ids fail before any lock is taken.
        if (string.IsNullOrWhiteSpace(commandId))
        {
            result = CommandResultSnapshot.Failure("Command id is required.");
            return false;
        }

        // Ids match without regard to case, so "REFRESHSTATE" runs the state refresh.
        bool refreshInventory = string.Equals(commandId, RefreshInventoryCommandId, StringComparison.OrdinalIgnoreCase);
        if (!refreshInventory && !string.Equals(commandId, RefreshStateCommandId, StringComparison.OrdinalIgnoreCase))
        {
            result = CommandResultSnapshot.Failure("Unknown runtime command: " + commandId + ".");
            return false;
        }

        string commandName = refreshInventory ? "Refresh Inventory" : "Refresh Loader State";
        // The busy test and the claim happen inside one lock, so two callers can't both pass the
        // test.
        lock (SyncRoot)
        {
            if (_commandInProgress)
            {
                // SetLast stored the name when the running command claimed the slot, so this
                // reads, for example, "A runtime command is already running: Refresh Inventory."
                result = CommandResultSnapshot.Failure("A runtime command is already running: " + _lastCommand + ".");
                return false;
            }

            _commandInProgress = true;
            SetLast(commandName, "RUNNING", commandName + " is running.");
        }

        // The work runs outside the lock, so GetCommands reports BUSY in the meantime instead of
        // blocking.
        try
        {
            string detail;
            if (refreshInventory)
            {
                ModInventoryState inventory = LoaderState.RefreshModInventory();
                // A missing inventory or summary reads as zeros: "Inventory refreshed: 0 entries,
                // 0 libs, 0 hosted."
                detail = "Inventory refreshed: " +
                    (inventory?.Summary?.Total ?? 0) + " entries, " +
                    (inventory?.Summary?.Libraries ?? 0) + " libs, " +
                    (inventory?.Summary?.Hosted ?? 0) + " hosted.";
                // Refreshing the inventory also requests a loader state refresh, with its own
                // reason tag.
                RuntimeEntryPoint.RequestLoaderStateRefresh("runtime-command-refresh-inventory", true);
            }
            else
            {
                RuntimeEntryPoint.RequestLoaderStateRefresh("runtime-command-refresh-state", true);
                // The state command only requests a refresh; success here doesn't mean the state
                // was already rewritten.
                detail = "Loader state refresh requested.";
            }

            SetLast(commandName, "READY", detail);
            result = CommandResultSnapshot.Success(detail);
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception message is kept in the recorded detail.
            string detail = (refreshInventory ? "Inventory refresh failed: " : "Loader state refresh failed: ") + ex.Message;
            SetLast(commandName, "FAILED", detail);
            result = CommandResultSnapshot.Failure(detail);
            return false;
        }
        finally
        {
            // Cleared in finally, so a failing refresh never leaves both commands stuck at BUSY.
            lock (SyncRoot)
            {
                _commandInProgress = false;
            }
        }
    }

    private static void SetLast(string command, string status, string detail)
    {
        lock (SyncRoot)
        {
            _lastCommand = string.IsNullOrWhiteSpace(command) ? "Unknown" : command;
            _lastStatus = string.IsNullOrWhiteSpace(status) ? "READY" : status;
            // The command name is appended, so "Loader state refresh requested." becomes "Loader
            // state refresh requested. Last command: Refresh Loader State."
            _lastDetail = (string.IsNullOrWhiteSpace(detail) ? "Command invoked." : detail) + " Last command: " + _lastCommand + ".";
        }
    }

    /// <summary>
    /// Nested so it can reach the private methods. Every member is a fixed value except the two
    /// that forward to RuntimeCommands.
    /// </summary>
    private sealed class RuntimeCommandsProvider : ICommandProvider, IMenuProvider
    {
        public string Id => ProviderId;
        public string DisplayName => "Runtime Commands";
        public string Kind => "command-group";
        public int Priority => 330;
        public string Source => "Dortelio Loader";
        public string Description => "Run safe Dortelio runtime refresh actions.";
        public bool RequiresAuthorization => false;
        public bool Enabled => true;

        public IReadOnlyList<CommandSnapshot> GetCommands() => SnapshotCommands();

        public bool TryInvokeCommand(string commandId, out CommandResultSnapshot result) =>
            RuntimeCommands.TryInvokeCommand(commandId, out result);
    }
}
