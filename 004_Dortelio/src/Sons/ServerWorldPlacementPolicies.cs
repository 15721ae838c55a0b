namespace Dortelio.Sons;

using System.Numerics;
using Bolt;
using Steamworks;
using UnityEngine;
using Dortelio.Loader;

/// <summary>Common connection and pose information for a placement-policy request.</summary>
public abstract class WorldPlacementRequest
{
    /// <summary>
    /// Captured at construction. Only this thread can later reject.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private bool _rejected;
    private bool _acceptingDecisions = true;

    internal WorldPlacementRequest(Bolt.Event source, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
    {
        var connection = source.RaisedBy;
        Steamworks.CSteamID steamId = default;
        SourceConnectionId = connection?.ConnectionId;
        // A failed lookup or a zero Steam ID leaves RegisteredSteamId null.
        if (connection is not null && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref steamId) && steamId.m_SteamID != 0) RegisteredSteamId = steamId.m_SteamID;
        SourceSession = ServerSessions.ResolveSource(connection);
        // Unity values are copied into new System.Numerics structs, so handlers hold values
        // detached from the event.
        RequestedPosition = new System.Numerics.Vector3(position.x, position.y, position.z);
        RequestedRotation = new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w);
        ReceivedAt = DateTimeOffset.UtcNow;
        // Both frame counters are sampled when the request is built.
        ReceivedUnityFrame = Time.frameCount;
        ReceivedBoltFrame = BoltNetwork.frame;
    }

    /// <summary>May be absent in replayed or local calls to the server callback.</summary>
    public uint? SourceConnectionId { get; }
    /// <summary>The session snapshot for the originating connection. May be null during a race or replay.</summary>
    public ServerSession? SourceSession { get; }
    /// <summary>The Steam identity of the registered client, when that server-authority record exists.</summary>
    public ulong? RegisteredSteamId { get; }
    /// <summary>The client-supplied position.</summary>
    public System.Numerics.Vector3 RequestedPosition { get; }
    /// <summary>The client-supplied orientation.</summary>
    public System.Numerics.Quaternion RequestedRotation { get; }
    public DateTimeOffset ReceivedAt { get; }
    public int ReceivedUnityFrame { get; }
    public int ReceivedBoltFrame { get; }
    /// <summary>Whether any handler rejected this request.</summary>
    public bool IsRejected => Volatile.Read(ref _rejected);
    /// <summary>Rejects the request. Only the server-callback thread may reject before the decision closes.</summary>
    public bool Reject()
    {
        // Calls from another thread, or after Close, return false and change nothing.
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions) return false;
        Volatile.Write(ref _rejected, true);
        return true;
    }
    internal void Close() => _acceptingDecisions = false;
}

public sealed class DryingFoodPlacementRequest : WorldPlacementRequest
{
    internal DryingFoodPlacementRequest(PlaceDryingFood source) : base(source, source.Position, source.Rotation)
    {
        var prefabId = source.PrefabId;
        // This read is unguarded, so if it throws, the dispatcher rejects the request. The parent
        // ID and decay state below stay null when their reads throw.
        RequestedPrefabId = prefabId.Value;
        var prefabDescription = CaptureDescription(prefabId);
        RequestedPrefabIdTypeName = prefabDescription.Name;
        RequestedPrefabIdTypeNameReadSucceeded = prefabDescription.NameSucceeded;
        RequestedPrefabIdText = prefabDescription.Text;
        RequestedPrefabIdTextReadSucceeded = prefabDescription.TextSucceeded;
        try { RequestedParentNetworkId = source.GetParentNetworkIdValue().PackedValue; }
        catch (Exception) { }
        try { RequestedDecayState = source.DecayState; }
        catch (Exception) { }
    }
    /// <summary>
    /// Each read is guarded separately, so a throwing ToString still keeps the type name.
    /// </summary>
    private static (string? Name, bool NameSucceeded, string? Text, bool TextSucceeded) CaptureDescription(object value)
    {
        string? name = null;
        var nameSucceeded = false;
        string? text = null;
        var textSucceeded = false;
        try
        {
            var type = value.GetType();
            name = type.FullName ?? type.Name;
            nameSucceeded = true;
        }
        catch (Exception) { }
        try
        {
            text = value.ToString();
            textSucceeded = true;
        }
        catch (Exception) { }
        return (name, nameSucceeded, text, textSucceeded);
    }

    /// <summary>Sons' unresolved Bolt prefab ID, preserved exactly for the handler.</summary>
    public int RequestedPrefabId { get; }
    public string? RequestedPrefabIdTypeName { get; }
    public bool RequestedPrefabIdTypeNameReadSucceeded { get; }
    public string? RequestedPrefabIdText { get; }
    public bool RequestedPrefabIdTextReadSucceeded { get; }
    /// <summary>The Bolt network ID of a parent container, when it could be read.</summary>
    public ulong? RequestedParentNetworkId { get; }
    /// <summary>Sons' decay-state value, when it could be read.</summary>
    public int? RequestedDecayState { get; }
}

public sealed class ActorDropRequest : WorldPlacementRequest
{
    internal ActorDropRequest(DropVailActorEvent source) : base(source, source.Position, source.Rotation)
    {
        // All four reads are unguarded, so any failure rejects the whole drop request.
        RequestedTypeId = source.TypeId;
        RequestedVariationId = source.VariationId;
        RequestedState = source.State;
        RequestedAreaMask = source.AreaMask;
    }

    /// <summary>Sons' Vail actor type ID, preserved exactly for the handler.</summary>
    public int RequestedTypeId { get; }
    /// <summary>The actor's requested variation ID.</summary>
    public int RequestedVariationId { get; }
    /// <summary>Sons' actor-state value.</summary>
    public int RequestedState { get; }
    /// <summary>The requested actor area mask bits.</summary>
    public int RequestedAreaMask { get; }
}
