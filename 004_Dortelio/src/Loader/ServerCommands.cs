/*
 * Registers slash commands with a minimum player role and runs them from server chat or direct
 * calls. Names match case-insensitively. A chat message that starts with a slash is consumed,
 * checked against the sender's role by Steam id, executed, and answered with a result text sent
 * only to that sender. Failures become result values or are logged once rather than thrown.
 */
using System;
using Bolt;
using RedLoader;
using Sons.Multiplayer;
using SonsSdk.Networking;
using static SonsSdk.Networking.ServerCommands;

namespace Dortelio.Loader;
#nullable enable
internal sealed class ServerCommands : ISdkServerCommandDriver {
  internal static readonly ServerCommands Instance = new();
  /// <summary>
  /// Set to 1 by the first reported failure; later failures of any operation are not logged.
  /// </summary>
  int _reportedFailure;
  ServerCommands() {}
  public void RegisterCommand(
    string command,
    PlayerRoles permission,
    Func<CommandArgs, EExecutionResult> action) {
    ArgumentException.ThrowIfNullOrWhiteSpace(command);
    ArgumentNullException.ThrowIfNull(action);
    if (!Enum.IsDefined(permission))
      throw new ArgumentOutOfRangeException(nameof(permission));
    // Whitespace is rejected because TryExecuteCommand ends the name at the first space.
    foreach (char character in command)
      if (char.IsWhiteSpace(character) || char.IsControl(character))
        throw new ArgumentException(
          "Command names cannot contain whitespace or control characters.", nameof(command));
    // Stored under the lower-cased key, while Name keeps the given casing for logs. Registering
    // again replaces the earlier action and permission.
    string commandName = command.ToLowerInvariant();
    if (Commands.TryGetValue(commandName, out var existingCommand))
      RuntimeEntryPoint.LogSource?.LogWarning(
        "Server command /" + commandName + " was registered again; " +
        existingCommand.Permission + " permission replaced by " + permission + ".");
    Commands[commandName] = new() {
      Action = action,
      Name = command,
      Permission = permission
    };
  }
  public EExecutionResult TryExecuteCommand(string command, bool fromUser, ulong steamId) {
    // A lone slash, or text that does not start with one, is never a command.
    if (string.IsNullOrEmpty(command) || command.Length == 1 || command[0] != '/')
      return EExecutionResult.InvalidCommand;
    try {
      int commandLength = command.IndexOf(' ');
      if (commandLength < 0) commandLength = command.Length;
      // "/ kick" has its space at index 1 and so an empty name. By contrast, "/Kick 42" has its
      // space at 5, giving the name "kick".
      if (commandLength == 1) return EExecutionResult.InvalidCommand;
      string commandName = command.Substring(1, commandLength - 1).ToLowerInvariant();
      if (Commands == null || !Commands.TryGetValue(commandName, out var serverCommand))
        return EExecutionResult.InvalidCommand;
      // Calls not marked as from a user skip the permission check.
      if (fromUser && !serverCommand.CanExecute(steamId))
        return EExecutionResult.NoPermission;
      if (serverCommand.Action == null) return EExecutionResult.Failed;
      RLog.Msg(System.Drawing.Color.GreenYellow, "Executing server command " + serverCommand.Name);
      // The action receives the full text, including the slash and the arguments.
      var result = serverCommand.Action(new(command, steamId));
      // A value outside the enum counts as a failure.
      return Enum.IsDefined(result) ? result : EExecutionResult.Failed;
    } catch (Exception error) {
      ReportFailure("execution", error);
      return EExecutionResult.Failed;
    }
  }
  public bool HandleChatEvent(ChatEvent chatEvent) {
    try {
      string? commandText = chatEvent?.Message;
      // Messages without a leading slash return false so normal chat handling goes on.
      if (string.IsNullOrEmpty(commandText) || commandText![0] != '/')
        return false;
      // Slash messages are consumed even when they cannot run here, so they do not show up as
      // chat.
      if (!BoltNetwork.isRunning || !BoltNetwork.isServer) return true;
      var connection = ((Event)chatEvent!).RaisedBy;
      if (connection == null) return true;
      ulong steamId = MultiplayerUtilities.GetSteamId(connection);
      var result = TryExecuteCommand(commandText, true, steamId);
      // The reply goes only to the connection that raised the event.
      SendChatMessage(chatEvent.Sender, ExecutionResultToText(result), "blue", connection);
    } catch (Exception error) {
      ReportFailure("chat handling", error);
    }
    return true;
  }
  public string ExecutionResultToText(EExecutionResult result) => result switch {
    EExecutionResult.Success => "Command executed successfully",
    EExecutionResult.NoPermission => "You don't have permission to execute this command",
    EExecutionResult.InvalidCommand => "Invalid command",
    EExecutionResult.Failed => "Command failed",
    EExecutionResult.WrongArguments => "Wrong arguments",
    _ => "Unknown result"
  };
  public void SendChatMessage(
    NetworkId sender,
    string message,
    string? color,
    BoltConnection? receiver) {
    if (!BoltNetwork.isRunning || !BoltNetwork.isServer) {
      RLog.Msg("Chat messages can only be sent by the server in a multiplayer game");
      return;
    }
    ChatEvent? chatEvent = null;
    bool transferred = false;
    try {
      // Without a receiver, the message goes to all clients.
      chatEvent = receiver != null ? ChatEvent.Create(receiver) : ChatEvent.Create(GlobalTargets.AllClients);
      if (!string.IsNullOrEmpty(color))
        message = $"<color={color}>{message}</color>";
      chatEvent.Message = message;
      chatEvent.Sender = sender;
      // Set before Send, so the storage is freed only when a failure happens while the event is
      // being built; once Send is reached, it is not freed here.
      transferred = true;
      chatEvent.Send();
    } finally {
      if (chatEvent != null && !transferred) {
        try { ((Event)chatEvent).FreeStorage(); }
        catch (Exception error) { ReportFailure("chat cleanup", error); }
      }
    }
  }
  public bool HasUserPermission(ulong steamId, PlayerRoles minRequiredRole) {
    // A zero Steam id is never granted any role.
    if (steamId == 0) return false;
    try {
      var roles = MultiplayerPlayerRoles.Instance;
      if (roles == null || roles.WasCollected || !roles) return false;
      var role = roles!.GetRoleValue(steamId);
      // Muted players are refused even when their role value would meet the minimum.
      return role != PlayerRoles.Muted && role >= minRequiredRole;
    } catch (Exception error) {
      ReportFailure("permission lookup", error);
      return false;
    }
  }
  void ReportFailure(string operation, Exception error) {
    // Counted per instance; only the first failure is reported.
    if (System.Threading.Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
    try {
      RuntimeEntryPoint.LogSource?.LogWarning(
        "Server command " + operation + " failed (" + error.GetType().FullName + "). Further command failures will not be logged.");
    } catch (Exception) { }
  }
}
