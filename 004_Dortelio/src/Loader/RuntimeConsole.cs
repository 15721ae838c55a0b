using System;
using System.Collections.Generic;
using System.Linq;
using Dortelio.Diagnostics;

namespace Dortelio.Loader;

/// <summary>
/// The game-thread end of the console: it publishes the mods and the command catalog to ConsoleHub,
/// takes the queued submissions off the hub and runs them. Host commands (HostCommands) come first;
/// any other name goes to a menu provider's console commands, written "prefix.command" or
/// "prefix command", where the prefix is the provider's ConsolePrefix.
/// </summary>
internal static class RuntimeConsole
{
    /// <summary>Commands run per frame; the rest wait in the hub's queue.</summary>
    private const int CommandsPerFrame = 8;

    /// <summary>The catalog is read again at most once a second.</summary>
    private const long PublishIntervalMs = 1000;

    private static bool _initialized;
    private static long _nextPublish;
    private static string _published = "";

    internal static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        Publish(force: true);
    }

    internal static void Update()
    {
        if (!_initialized) return;
        if (Environment.TickCount64 >= _nextPublish) Publish(force: false);
        for (int count = 0; count < CommandsPerFrame && ConsoleHub.TryTake(out ConsoleSubmission submission); count++)
            Execute(submission);
    }

    internal static void Shutdown()
    {
        if (!_initialized) return;
        _initialized = false;
        _published = "";
        ConsoleHub.StopCommands("Stopped", "The game is shutting down.");
    }

    /// <summary>Runs one submission; every outcome answers the one who asked.</summary>
    internal static void Execute(ConsoleSubmission submission)
    {
        if (submission is null) return;
        try
        {
            if (Host.Enabled && HostCommands.TryRun(submission)) return;
            if (!TryResolveProviderCommand(submission, out string providerId, out string commandId, out string arguments))
            {
                HostCommands.Respond(submission, false, "Unknown command: " + submission.Command, null, "unknown-command");
                return;
            }
            var invocation = new CommandInvocation(OriginOf(submission.Origin), arguments, submission.Confirmed);
            bool ok = MenuRegistry.TryInvokeProviderCommand(providerId, commandId, invocation, out CommandResultSnapshot? result);
            HostCommands.Respond(submission, ok, result?.Detail ?? "", result is null ? null : new { status = result.Status }, ok ? null : "failed");
        }
        catch (Exception ex)
        {
            HostCommands.Respond(submission, false, submission.Command + " failed: " + ex.Message, null, null);
        }
    }

    private static bool TryResolveProviderCommand(ConsoleSubmission submission, out string providerId, out string commandId, out string arguments)
    {
        string name = submission.Command ?? "";
        arguments = submission.Arguments ?? "";
        int dot = name.IndexOf('.');
        string prefix = dot < 0 ? name : name[..dot];
        commandId = dot < 0 ? "" : name[(dot + 1)..];
        if (commandId.Length == 0)
        {
            // "prefix command args": the first argument names the command.
            int space = arguments.IndexOfAny([' ', '\t']);
            commandId = space < 0 ? arguments : arguments[..space];
            arguments = space < 0 ? "" : arguments[(space + 1)..].TrimStart();
        }
        foreach (var (id, consolePrefix) in ConsoleProviders())
        {
            if (!string.Equals(consolePrefix, prefix, StringComparison.OrdinalIgnoreCase)) continue;
            providerId = id;
            return commandId.Length > 0;
        }
        providerId = "";
        return false;
    }

    private static IEnumerable<(string Id, string Prefix)> ConsoleProviders()
    {
        foreach (var provider in MenuRegistry.Snapshot())
        {
            if (!provider.HasCommands) continue;
            string? prefix = MenuRegistry.GetConsolePrefix(provider.Id);
            if (prefix is not null) yield return (provider.Id, prefix);
        }
    }

    private static CommandOrigin OriginOf(ConsoleOrigin origin) => origin switch
    {
        ConsoleOrigin.DesktopConsole => CommandOrigin.DesktopConsole,
        ConsoleOrigin.ServerConsole or ConsoleOrigin.RemoteConsole => CommandOrigin.ServerConsole,
        _ => CommandOrigin.OtherMod,
    };

    /// <summary>Publishes the mods and the catalog when either has changed since the last time.</summary>
    private static void Publish(bool force)
    {
        _nextPublish = Environment.TickCount64 + PublishIntervalMs;
        string[] mods = ModLines();
        var commands = new List<ConsoleCommandInfo>();
        if (Host.Enabled) commands.AddRange(HostCommands.Catalog);
        foreach (var (id, prefix) in ConsoleProviders())
        {
            if (!MenuRegistry.TryGetProviderCommands(id, out CommandProviderSnapshot? snapshot) || snapshot is null) continue;
            foreach (CommandSnapshot command in snapshot.Commands)
                commands.Add(new ConsoleCommandInfo(prefix + "." + command.Id, command.DisplayName + ": " + command.Description,
                    command.Enabled, command.RequiresConfirmation, MenuRegistry.AcceptsArguments(id)));
        }
        string summary = mods.Length == 1 ? "Dortelio Loader: 1 mod." : "Dortelio Loader: " + mods.Length + " mods.";
        string published = summary + "\n" + string.Join("\n", mods) + "\n" + string.Join("\n", commands);
        if (!force && published == _published) return;
        _published = published;
        ConsoleHub.SetRuntime(summary, mods, commands);
    }

    /// <summary>One line a mod: name, version, loader and status; a recorded load result gives the status and its error.</summary>
    private static string[] ModLines()
    {
        ModInventoryEntry[] entries = LoaderState.CurrentInventory?.Entries ?? Array.Empty<ModInventoryEntry>();
        IReadOnlyList<HostModLoad> loads = HostMods.LoadResults;
        return entries
            .Where(entry => entry is not null)
            .Select(entry =>
            {
                HostModLoad? load = HostMods.LatestLoad(loads, entry.Id, entry.LoaderType, entry.AssemblyPath);
                string? issue = load?.Error ?? entry.Issue;
                return entry.DisplayName + (string.IsNullOrEmpty(entry.Version) ? "" : " " + entry.Version)
                    + " · " + entry.LoaderType + " · " + (load?.Status ?? entry.Status) + (string.IsNullOrEmpty(issue) ? "" : " · " + issue);
            })
            .ToArray();
    }
}
