/*
 * Immutable value records for received and executed Bolt commands, both of which embed the same
 * command snapshot.
 */
namespace Dortelio.Sons;

public sealed record BoltCommandSnapshot(
    int TypeId,
    ushort Sequence,
    int ServerFrame);

public sealed record BoltCommandReceived(
    BoltCommandReadKind Kind,
    uint? ConnectionId,
    BoltCommandSnapshot Command);

/// <summary>
/// Either connection id here may be null.
/// </summary>
public sealed record BoltCommandExecuted(
    BoltCommandSnapshot Command,
    bool ResetState,
    bool IsFirstExecutionBeforeCall,
    ulong EntityNetworkId,
    uint? CurrentControllerConnectionId,
    uint? CurrentSourceConnectionId);
