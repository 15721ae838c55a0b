using System.Reflection;
using Bolt;
using Dortelio.Loader;
using Dortelio.Sons;
using HarmonyLib;

namespace NativeModFixture;

/// <summary>
/// The fixture mod's part on game events, in the start's process only: there the Loader's start ran the Sons
/// hook installers with its own Harmony support, which keeps them off (the chat hook reads Disabled). On Enable
/// (on the game thread) it runs the session, chat and player-revive installers again with Harmony support
/// reading safe, as the tests do, their one-shot marks cleared first. A veto handler
/// refuses a heal with item 2 and a chat line that says "refuse"; the chat command fixture.echo answers in
/// game chat. Each request the handlers see, each command completed and whether the game's dispatch of each
/// event still ran (seen after it) go to events.log beside the assembly.
/// </summary>
internal static class Events
{
    internal static void Start()
    {
        if (ServerChat.State.Status != ServerChatHookStatus.Disabled) return;
        ConstructorInfo snapshot = typeof(HarmonySupportSnapshot).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single();
        object safe = snapshot.Invoke([null, "", "", "", "", null, Array.CreateInstance(snapshot.GetParameters()[6].ParameterType.GetGenericArguments()[0], 0),
            true, true, true, true, false, false, false, "fixture", Array.Empty<string>()]);
        foreach (Type hooks in new[] { typeof(ServerSessions), typeof(ServerChat), typeof(ServerPlayerRevives) })
        {
            hooks.GetField("_installationAttempted", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, 0);
            hooks.GetMethod("InstallHarmonyPatches", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [safe, (Action<string>)(warning => Write(warning + "\n"))]);
        }
        ServerPlayerRevives.Receiving += request => Write($"heal with item {request.RequestedHealingItemId}: {Decide(request.RequestedHealingItemId == 2 && request.Reject())}\n");
        ServerChat.Receiving += request => Write($"chat \"{request.Message}\" from {request.RegisteredSteamId}: {Decide(request.Message.Contains("refuse") && request.Reject())}\n");
        Commands.Register("fixture.echo", _ => true, context => new CommandResult(CommandStatus.Succeeded, "echo " + context.Arguments), CommandReplyChannel.GameChat);
        Commands.Completed += completion => Write($"command {completion.Name} from {completion.Identity?.GameSteamId}: {completion.Status}, answer in chat {completion.ChatReplyStatus}\n");
        new Harmony("fixture.events").Patch(AccessTools.Method(typeof(EventDispatcher), nameof(EventDispatcher.Dispatch), [typeof(Event)]),
            postfix: new HarmonyMethod(typeof(Events), nameof(Dispatched)));
    }

    private static string Decide(bool refused) => refused ? "refused" : "passed";

    private static void Dispatched(Event __0, bool __runOriginal) => Write($"{__0.GetType().Name} dispatched, game ran {__runOriginal}\n");

    private static void Write(string text) =>
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(Events).Assembly.Location)!, "events.log"), text);
}
