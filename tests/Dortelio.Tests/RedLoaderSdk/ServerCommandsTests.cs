using Dortelio.Loader;
using Sons.Multiplayer;
using static SonsSdk.Networking.ServerCommands;
using SdkServerCommands = SonsSdk.Networking.ServerCommands;

namespace Dortelio.Tests.RedLoaderSdk;

/// <summary>SonsSdk chat commands ("/name args") run through the Loader's server command driver.</summary>
[Collection(ProcessCollection.Name)]
public sealed class ServerCommandsTests : IDisposable
{
    private readonly SonsSdk.Networking.ISdkServerCommandDriver _driver = ServerCommandFallback.Create();

    public void Dispose()
    {
        // Commands is static, so the names these tests use are removed after each one.
        foreach (string name in new[] { "tests.kick", "tests.odd", "tests.boom" })
            SdkServerCommands.Commands.Remove(name);
    }

    [Fact]
    public void CommandRunsByItsNameInAnyCase()
    {
        string? seen = null;
        _driver.RegisterCommand("Tests.Kick", PlayerRoles.Muted, args =>
        {
            seen = args.Command;
            return EExecutionResult.Success;
        });

        // Lookup ignores case, and the handler sees the whole text with its slash and arguments.
        Assert.Equal(EExecutionResult.Success, _driver.TryExecuteCommand("/TESTS.KICK bob", false, 0));
        Assert.Equal("/TESTS.KICK bob", seen);
    }

    /// <summary>
    /// Invalid cases: empty, a bare slash, a space after the slash, no slash, and an unregistered
    /// name.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/")]
    [InlineData("/ tests.kick")]
    [InlineData("tests.kick")]
    [InlineData("/tests.unknown")]
    public void MalformedOrUnknownCommandsAreInvalid(string text)
    {
        _driver.RegisterCommand("tests.kick", PlayerRoles.Muted, _ => EExecutionResult.Success);
        Assert.Equal(EExecutionResult.InvalidCommand, _driver.TryExecuteCommand(text, false, 0));
    }

    [Fact]
    public void UserWithoutSteamIdHasNoPermission()
    {
        bool ran = false;
        _driver.RegisterCommand("tests.kick", PlayerRoles.Muted, _ => { ran = true; return EExecutionResult.Success; });

        // With the flag true and id 0, the call returns NoPermission before the handler runs.
        Assert.Equal(EExecutionResult.NoPermission, _driver.TryExecuteCommand("/tests.kick", true, 0));
        Assert.False(ran);
    }

    [Fact]
    public void ResultsOutsideTheEnumAndThrowingCommandsFail()
    {
        // 42 is no defined member, so it counts as a failure, the same as a throw.
        _driver.RegisterCommand("tests.odd", PlayerRoles.Muted, _ => (EExecutionResult)42);
        _driver.RegisterCommand("tests.boom", PlayerRoles.Muted, _ => throw new InvalidOperationException("boom"));

        Assert.Equal(EExecutionResult.Failed, _driver.TryExecuteCommand("/tests.odd", false, 0));
        Assert.Equal(EExecutionResult.Failed, _driver.TryExecuteCommand("/tests.boom", false, 0));
    }

    [Fact]
    public void CommandNamesWithWhitespaceAreRefused()
    {
        Assert.Throws<ArgumentException>(() => _driver.RegisterCommand("tests kick", PlayerRoles.Muted, _ => EExecutionResult.Success));
    }

}
