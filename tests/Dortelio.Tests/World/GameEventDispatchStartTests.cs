using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.World;

/// <summary>
/// On the start's dedicated server, with the fixture mod's veto handlers and chat command on the Sons hooks
/// (installed on the game thread with Harmony support reading safe), a joined client's heals and chat lines
/// are dispatched on the game thread as native events of their classes: the vetoed ones are refused, the others
/// pass, the /command reaches the mod's command and its answer is queued to the client's chat, and the process
/// runs on to its quit.
/// </summary>
public class GameEventDispatchStartTests
{
    [Fact]
    public void AClientsHealsAndChatLinesAreVetoedOrPassedAndItsCommandIsAnswered()
    {
        using var run = new GameRun(interop: true, server: true).WithFixtures().Start();

        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Equal("""
            heal with item 1: passed
            PlayerHealed dispatched, game ran True
            heal with item 2: refused
            PlayerHealed dispatched, game ran False
            chat "hello from the client" from 76561190000000001: passed
            ChatEvent dispatched, game ran True
            chat "please refuse this" from 76561190000000001: refused
            ChatEvent dispatched, game ran False
            chat "/fixture.echo ping" from 76561190000000001: passed
            command fixture.echo from 76561190000000001: Succeeded, answer in chat Queued
            ChatEvent dispatched, game ran False

            """.ReplaceLineEndings("\n"), File.ReadAllText(Path.Combine(run.ModFolder, "events.log")));
    }
}
