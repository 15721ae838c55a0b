using System.Text;
using System.Text.Json;
using Dortelio.Sons;

namespace Dortelio.Tests.Notices;

/// <summary>
/// The notice channel rides in game chat: a client's hello opens it under a random token, and every
/// later frame (notices, commands, command results) carries that token. Frames are read back here the
/// way the channel reads them (the prefix stripped, the JSON body deserialised into the frame record).
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class ServerNoticesTests
{
    private static readonly byte[] Token = Enumerable.Range(1, 32).Select(b => (byte)b).ToArray();
    private static readonly byte[] OtherToken = Enumerable.Range(2, 32).Select(b => (byte)b).ToArray();

    private static (NoticeProtocol.Frame Frame, byte[] Token) Read(string line)
    {
        Assert.StartsWith(NoticeProtocol.Prefix, line, StringComparison.Ordinal);
        var frame = JsonSerializer.Deserialize<NoticeProtocol.Frame>(line.AsSpan(NoticeProtocol.Prefix.Length))!;
        return (frame, Convert.FromBase64String(frame.Token));
    }

    [Fact]
    public void HelloThenCommandFramesCarryTheWelcomedTokenAndNoOtherTokenMatches()
    {
        var (hello, helloToken) = Read(NoticeProtocol.EncodeHello(Token, "dortelio", null!, null, null));
        var (command, commandToken) = Read(NoticeProtocol.Encode("command", Token, "/kick bob",
            commandVersion: 1, commandSequence: 3, commandReplyVersion: 1));

        // The server takes a hello only at version 2 with a 32-byte token, offering every feature.
        Assert.Equal(("hello", 2, 32), (hello.Kind, hello.Version, helloToken.Length));
        Assert.Equal((1, 1, 1, 1), (hello.ReceiptVersion, hello.CommandVersion, hello.CommandReplyVersion, hello.MessengerVersion));
        Assert.Equal(("command", "/kick bob", 3L), (command.Kind, command.Message, command.CommandSequence));
        Assert.True(NoticeProtocol.Matches(helloToken, commandToken));
        // A frame under any other token, or with none, never matches the welcomed one.
        Assert.False(NoticeProtocol.Matches(helloToken, OtherToken));
        Assert.False(NoticeProtocol.Matches(helloToken, Token[..16]));
        Assert.False(NoticeProtocol.Matches(helloToken, null!));
        // Claims that are not valid handshake values are never sent.
        Assert.Throws<ArgumentException>(() => NoticeProtocol.EncodeHello(Token, "Dortelio", null!, null, null));
        Assert.Throws<ArgumentException>(() => NoticeProtocol.EncodeHello(Token, "dortelio", "1.0", -1, null));
    }

    [Fact]
    public void ACommandLineIsFoundByItsNameInAnyCaseAndMalformedLinesAreRefused()
    {
        using var registration = Commands.Register("tests.notice-kick",
            _ => true, _ => new CommandResult(CommandStatus.Succeeded, "done"));

        Assert.True(NoticeProtocol.IsCommandValid("/Tests.Notice-Kick\tbob"));
        Assert.Equal("Tests.Notice-Kick", Commands.ReadName("/Tests.Notice-Kick\tbob"));
        Assert.Same(registration, Commands.FindRegistration("/TESTS.NOTICE-KICK bob"));
        Assert.Null(Commands.FindRegistration("/tests.notice-kic bob"));

        Assert.False(NoticeProtocol.IsCommandValid("tests.notice-kick"));        // no slash
        Assert.False(NoticeProtocol.IsCommandValid("/ bob"));                    // empty name
        Assert.False(NoticeProtocol.IsCommandValid("/kick<b> bob"));             // not a name character
        Assert.False(NoticeProtocol.IsCommandValid("/kick bob\nrest"));          // control character
        Assert.False(NoticeProtocol.IsCommandValid("/kick \uD800"));             // lone surrogate
        Assert.False(NoticeProtocol.IsCommandValid("/kick " + new string('é', 126))); // 257 UTF-8 bytes
        Assert.False(NoticeProtocol.IsCommandValid("/" + new string('a', 65)));  // name over 64

        // Once disposed, the name is no longer found.
        registration.Dispose();
        Assert.Null(Commands.FindRegistration("/tests.notice-kick"));
    }

    [Fact]
    public void AnOversizedCommandReplyIsCutOnAWholeCharacterToFitTheFrame()
    {
        string reply = new string('é', 300); // 600 UTF-8 bytes, over the 512-byte reply budget
        string line = NoticeProtocol.Encode("command-result", Token, reply, outcome: "Succeeded",
            commandVersion: 1, commandSequence: 9, commandReplyVersion: 1);
        var (frame, _) = Read(line);

        Assert.True(Encoding.UTF8.GetByteCount(line) <= 1024);
        Assert.True(frame.ReplyTruncated);
        Assert.True(frame.Message.Length is > 0 and <= 256);
        Assert.Equal(new string('é', frame.Message.Length), frame.Message);

        // A short reply passes whole and unmarked; an empty one is sent as no reply.
        var (whole, _) = Read(NoticeProtocol.Encode("command-result", Token, "ok", outcome: "Succeeded"));
        Assert.Equal(("ok", false), (whole.Message, whole.ReplyTruncated));
        Assert.Null(Read(NoticeProtocol.Encode("command-result", Token, "", outcome: "NotFound")).Frame.Message);
    }

    [Fact]
    public void NoticeTextThatCouldMarkUpOrBreakTheChatLineIsRefused()
    {
        Assert.True(NoticeProtocol.IsMessageValid("Server restarts in 5 minutes."));
        Assert.False(NoticeProtocol.IsMessageValid("<color=red>hi</color>"));
        Assert.False(NoticeProtocol.IsMessageValid("line\nbreak"));
        Assert.False(NoticeProtocol.IsMessageValid("para\u2029graph"));
        Assert.False(NoticeProtocol.IsMessageValid("   "));
        Assert.False(NoticeProtocol.IsMessageValid(new string('é', 129))); // 258 UTF-8 bytes
        Assert.False(NoticeProtocol.IsMessageValid("\uD800"));
        // Only command results are trimmed; any other frame over 1024 bytes is refused outright.
        Assert.Throws<ArgumentException>(() => NoticeProtocol.Encode("notice", Token, new string('€', 400)));
    }
}
