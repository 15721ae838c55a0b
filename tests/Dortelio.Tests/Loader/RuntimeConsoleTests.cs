using Dortelio.Diagnostics;
using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class RuntimeConsoleTests
{
    [Fact]
    public void QueuedHostCommandIsTakenOffTheHubAndAnswered()
    {
        _ = LoaderGame.Root;
        RuntimeConsole.Initialize();
        try
        {
            // Only Ready, Commands and LastId are used from this read.
            ConsoleSnapshot published = ConsoleHub.Read(long.MaxValue, 1);
            Assert.True(published.Ready);
            Assert.Contains(published.Commands, command => command.Name == "mods");
            Assert.Contains(published.Commands, command => command.Name == "requirements" && command.AcceptsArguments);

            // Remembers the last id, so only host lines written after this submit are matched.
            long after = ConsoleHub.Read(long.MaxValue, 1).LastId;
            Assert.True(ConsoleHub.TrySubmit("mods", false, out _));
            // Update takes the queued submission off the hub and answers it, leaving nothing to
            // take.
            RuntimeConsole.Update();
            Assert.False(ConsoleHub.TryTake(out _));
            Assert.Equal("No mods have been discovered yet.", WaitForHostLine(after).Message);
        }
        finally
        {
            // Initialize's state is process-wide, so it is always shut down.
            RuntimeConsole.Shutdown();
        }
    }

    [Fact]
    public void UnknownCommandAndBadArgumentsAreRefused()
    {
        _ = LoaderGame.Root;
        long after = ConsoleHub.Read(long.MaxValue, 1).LastId;
        // Execute runs a submission directly, without going through the hub's queue.
        RuntimeConsole.Execute(new ConsoleSubmission("teleport", false));
        ConsoleEntry unknown = WaitForHostLine(after);
        Assert.Equal(("Warning", "Unknown command: teleport"), (unknown.Level, unknown.Message));

        // The next wait starts after this answer so it is not matched again.
        after = unknown.Id;
        // requirements takes arguments, but only in the generate form, so anything else gets the
        // usage line.
        RuntimeConsole.Execute(new ConsoleSubmission("requirements", false, "delete"));
        Assert.Equal("Usage: requirements generate [--name <text>]", WaitForHostLine(after).Message);
    }

    [Fact]
    public void PerfOffTheGameThreadWaitsForTheHost()
    {
        _ = LoaderGame.Root;
        long after = ConsoleHub.Read(long.MaxValue, 1).LastId;
        // No game thread runs here, so perf answers at once instead of waiting for a measurement.
        RuntimeConsole.Execute(new ConsoleSubmission("perf", false, "--seconds 5"));
        Assert.Equal("The game thread is not running yet.", WaitForHostLine(after).Message);
    }

    [Fact]
    public void ProviderConsoleCommandsArePublishedAndRunWithTheirArguments()
    {
        var echo = new EchoCommands();
        // Registered before Initialize, so the published list already holds its console commands.
        Assert.True(MenuRegistry.TryRegisterProvider(echo));
        RuntimeConsole.Initialize();
        try
        {
            // Published names are the console prefix and command id, as "echo" and "say" give
            // "echo.say".
            ConsoleCommandInfo listed = Assert.Single(ConsoleHub.Read(long.MaxValue, 1).Commands, command => command.Name == "echo.say");
            Assert.True(listed.AcceptsArguments);

            long after = ConsoleHub.Read(long.MaxValue, 1).LastId;
            RuntimeConsole.Execute(new ConsoleSubmission("echo.say", false, "hello there", ConsoleOrigin.DesktopConsole));
            Assert.Equal(("hello there", CommandOrigin.DesktopConsole), (echo.Last, echo.Origin));
            Assert.Equal("said hello there", WaitForHostLine(after).Message);

            // The bare prefix takes the first word as the command id and passes the rest, "again",
            // as arguments.
            RuntimeConsole.Execute(new ConsoleSubmission("echo", false, "say again"));
            Assert.Equal("again", echo.Last);

            after = ConsoleHub.Read(long.MaxValue, 1).LastId;
            RuntimeConsole.Execute(new ConsoleSubmission("echo.wipe", false));
            // Both reads match the same first host line after the id, and the console itself
            // refuses wipe.
            Assert.Equal(("Warning", "This command requires explicit confirmation."), (WaitForHostLine(after).Level, WaitForHostLine(after).Message));
        }
        finally
        {
            RuntimeConsole.Shutdown();
            // Unregistered after Shutdown so the provider's commands do not outlive this test.
            MenuRegistry.TryUnregisterProvider(echo.Id);
        }
    }

    [Fact]
    public void GameRoutesAnswerThroughTheHub()
    {
        _ = LoaderGame.Root;
        long after = ConsoleHub.Read(long.MaxValue, 1).LastId;
        RuntimeConsole.Execute(new ConsoleSubmission("version", false));
        ConsoleEntry version = WaitForHostLine(after);
        Assert.StartsWith("Dortelio ", version.Message);
        Assert.Contains(" · game ", version.Message);

        after = version.Id;
        RuntimeConsole.Execute(new ConsoleSubmission("players", false));
        Assert.Equal("Player sessions are not being tracked yet.", WaitForHostLine(after).Message);
    }

    /// <summary>
    /// Polls for up to 5000 ms and fails the test on timeout. It returns only the first entry from
    /// the "Host" source after the given id.
    /// </summary>
    private static ConsoleEntry WaitForHostLine(long after)
    {
        ConsoleEntry? found = null;
        Assert.True(SpinWait.SpinUntil(() =>
        {
            found = ConsoleHub.Read(after).Entries.FirstOrDefault(entry => entry.Source == "Host");
            return found is not null;
        }, 5000));
        return found!;
    }

    private sealed class EchoCommands : IConsoleCommandProvider
    {
        internal string? Last { get; private set; }
        internal CommandOrigin Origin { get; private set; }

        public string Id => "tests.echo";
        public string DisplayName => "Echo";
        public string Kind => MenuProviderKinds.CommandGroup;
        public int Priority => 500;
        public string Source => "Tests";
        public string Description => "Console commands a mod registers.";
        public bool RequiresAuthorization => false;
        public bool Enabled => true;
        public string ConsolePrefix => "echo";

        public IReadOnlyList<CommandSnapshot> GetCommands() =>
        [
            new CommandSnapshot("say", "Say", "Repeats its arguments.", "READY", true, false),
            new CommandSnapshot("wipe", "Wipe", "Needs confirmation.", "READY", true, true),
        ];

        /// <summary>
        /// The overload without an invocation passes null, which the other records as no arguments
        /// from OtherMod.
        /// </summary>
        public bool TryInvokeCommand(string commandId, out CommandResultSnapshot result) => TryInvokeCommand(commandId, null!, out result);

        public bool TryInvokeCommand(string commandId, CommandInvocation invocation, out CommandResultSnapshot result)
        {
            Last = invocation?.Arguments;
            Origin = invocation?.Origin ?? CommandOrigin.OtherMod;
            result = CommandResultSnapshot.Success("said " + Last);
            return true;
        }
    }
}
