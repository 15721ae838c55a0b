// Stand-in for SonsSdk (SonsSdk.Networking.ServerCommands): only the members Dortelio calls.
using Sons.Multiplayer;

namespace SonsSdk.Networking;

/// <summary>Chat commands ("/name args") run on the server, each gated by a player role; the server command driver runs them.</summary>
public static partial class ServerCommands
{
    /// <summary>The commands by lower-case name.</summary>
    public static readonly Dictionary<string, Command> Commands = new(StringComparer.Ordinal);

    private static ISdkServerCommandDriver Driver =>
        SdkEvents.LifecycleDriver?.ServerCommands ?? RedLoader.FallbackDrivers.Create<ISdkServerCommandDriver>("ServerCommandFallback");

    public static void RegisterCommand(string command, PlayerRoles permission, Func<CommandArgs, EExecutionResult> action) =>
        Driver.RegisterCommand(command, permission, action);

    public static EExecutionResult TryExecuteCommand(string command) => Driver.TryExecuteCommand(command, false, 0);

    public enum EExecutionResult
    {
        Success,
        NoPermission,
        InvalidCommand,
        Failed,
        WrongArguments,
    }

    /// <summary>The text of a command and the steam id of who sent it.</summary>
    public partial class CommandArgs(string command, ulong steamId)
    {
        public string Command { get; } = command;

        public ulong SteamId { get; } = steamId;

        /// <summary>The words after the command name.</summary>
        public string[] Arguments => Command.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
    }

    public partial class Command
    {
        public string Name { get; set; } = string.Empty;

        public PlayerRoles Permission { get; set; }

        public Func<CommandArgs, EExecutionResult>? Action { get; set; }

        /// <summary>True when the player's role reaches the command's permission.</summary>
        public bool CanExecute(ulong steamId) => Driver.HasUserPermission(steamId, Permission);
    }
}
