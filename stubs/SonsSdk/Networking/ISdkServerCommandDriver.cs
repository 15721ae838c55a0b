// Stand-in for SonsSdk (SonsSdk.Networking.ISdkServerCommandDriver): the members its Dortelio implementers provide.
using Sons.Multiplayer;
using static SonsSdk.Networking.ServerCommands;

namespace SonsSdk.Networking;

public partial interface ISdkServerCommandDriver
{
    void RegisterCommand(string command, PlayerRoles permission, Func<CommandArgs, EExecutionResult> action);

    EExecutionResult TryExecuteCommand(string command, bool fromUser, ulong steamId);

    bool HandleChatEvent(ChatEvent chatEvent);

    string ExecutionResultToText(EExecutionResult result);

    void SendChatMessage(Bolt.NetworkId sender, string message, string? color, BoltConnection? receiver);

    bool HasUserPermission(ulong steamId, PlayerRoles minRequiredRole);
}
