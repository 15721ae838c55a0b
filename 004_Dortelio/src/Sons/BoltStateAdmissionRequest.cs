/*
 * Two per-packet views of a Bolt state claim. A request records the packet's position, size and
 * buffer pointer, plus the native pointers of the incoming proxy, its entity, and that entity's
 * controller and source. An observation records only claim facts. Session lookup on a request
 * succeeds only while MatchesContext finds the packet, the receive guard and the incoming target
 * unchanged on the creating thread. Both types resolve the sender's ServerSession at most once and
 * return it only while it is current. Close clears the held references, so later calls return
 * false.
 */
namespace Dortelio.Sons;

using System;
using Bolt;
using Il2CppInterop.Runtime;
using UdpKit;

/// <summary>
/// Opaque, one-shot mediation request for a Bolt state packet.
///
/// The object is usable only on the thread that created it, while the packet,
/// source connection and target entity are unchanged.
/// </summary>
public sealed class BoltStateAdmissionRequest
{
    /// <summary>
    /// Only the source, packet and channel are mutable, because Close nulls them. The readonly
    /// fields are construction-time snapshots that later checks compare against.
    /// </summary>
    private BoltConnection _source;
    private UdpPacket _packet;
    private readonly int _thread;
    private readonly int _position;
    private readonly int _size;
    private readonly IntPtr _data;
    private EntityChannel _channel;
    private readonly Bolt.NetworkId _id;
    private readonly IntPtr _proxy;
    private readonly IntPtr _entity;
    private readonly IntPtr _controller;
    private readonly IntPtr _entitySource;
    /// <summary>
    /// Separates "not yet looked up" from "looked up and got null", so a null result is not
    /// resolved again on each call.
    /// </summary>
    private bool _sessionResolved;
    private ServerSession _session;

    internal BoltStateAdmissionRequest(
        BoltConnection source,
        UdpPacket packet,
        EntityChannel channel,
        Bolt.NetworkId id,
        EntityProxy proxy,
        BoltEntitySnapshot existing)
    {
        // Recorded so IsOpen refuses use from any other thread.
        _thread = Environment.CurrentManagedThreadId;
        _source = source;
        _packet = packet;
        // Position, size and buffer pointer are kept so MatchesContext can tell if the packet was
        // read further, resized or given another buffer.
        _position = packet.Position;
        _size = packet.Size;
        _data = packet.Data?.Pointer ?? IntPtr.Zero;
        SourceConnectionId = source.ConnectionId;
        _channel = channel;
        _id = id;

        // A missing proxy, or any missing link in the proxy, entity, controller or source chain,
        // is stored as IntPtr.Zero. A later lookup that also finds nothing then still compares
        // equal.
        _proxy = proxy?.Pointer ?? IntPtr.Zero;
        IntPtr? entity = proxy?.Entity?.Pointer;
        _entity = entity.HasValue ? entity.GetValueOrDefault() : IntPtr.Zero;
        IntPtr? controller = proxy?.Entity?.Controller?.Pointer;
        _controller = controller.HasValue ? controller.GetValueOrDefault() : IntPtr.Zero;
        IntPtr? entitySource = proxy?.Entity?.Source?.Pointer;
        _entitySource = entitySource.HasValue ? entitySource.GetValueOrDefault() : IntPtr.Zero;
        ClaimedNetworkId = id.PackedValue;
        ExistingIncomingEntity = existing;
    }

    public uint SourceConnectionId { get; }

    /// <summary>
    /// The sender's claimed Bolt NetworkId. Establishment uses
    /// ExistingIncomingEntity and SourceConnectionId as the authority.
    /// </summary>
    public ulong ClaimedNetworkId { get; }

    /// <summary>
    /// The sender's ONLY current incoming snapshot for ClaimedNetworkId. Null is an
    /// unknown incoming claim, not an empty/discoverable identity.
    /// </summary>
    public BoltEntitySnapshot ExistingIncomingEntity { get; }
    /// <summary>
    /// True when the sender had no incoming snapshot for the claimed id at construction.
    /// </summary>
    public bool IsUnknownIncomingClaim => ExistingIncomingEntity == null;

    public bool IsRejected { get; private set; }

    /// <summary>
    /// Rejects only while the request is open on its own thread and the receive
    /// guard allows aborting the packet from this source.
    /// </summary>
    public bool RejectAndDisconnect()
    {
        // This checks only that Close has not run, that the thread is the creating one, and that
        // the guard permits aborting. It does not call MatchesContext.
        if (!IsOpen || !BoltReceiveGuard.CanAbort(_packet, _source))
        {
            return false;
        }

        // Only the flag is set; this method makes no connection call.
        IsRejected = true;
        return true;
    }

    public bool TryGetSourceSession(out ServerSession session)
    {
        session = null;
        try
        {
            // The whole context, including the target and any session already resolved, must still
            // match before a session is returned.
            if (!MatchesContext())
            {
                return false;
            }

            if (!_sessionResolved)
            {
                _session = ServerSessions.ResolveSource(_source);
                _sessionResolved = true;
            }
            if (_session == null || !_session.IsCurrent)
            {
                return false;
            }

            session = _session;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool IsOpen => _packet != null && _source != null
        && Environment.CurrentManagedThreadId == _thread;

    internal bool MatchesContext()
    {
        // Each condition fails the request: the packet collected or pooled, moved or resized, a
        // different buffer, a guard that no longer regards it as current, or a changed target.
        if (!IsOpen || _packet.WasCollected || _packet.IsPooled
            || _packet.Position != _position || _packet.Size != _size
            || (_packet.Data?.Pointer ?? IntPtr.Zero) != _data
            || !BoltReceiveGuard.IsCurrent(_packet, _source)
            || !MatchesTarget())
        {
            return false;
        }
        // Passes while no session has been resolved, or when resolution gave null. A resolved
        // session must still be current and be the same object ResolveSource returns now.
        return _session == null
            || (_session.IsCurrent && _session == ServerSessions.ResolveSource(_source));
    }

    private bool MatchesTarget()
    {
        EntityProxy proxy = null;
        // A null dictionary leaves proxy null, which matches only if no proxy was captured.
        _channel._incommingDict?.TryGetValue(_id, out proxy);
        var entity = proxy?.Entity;
        if ((proxy?.Pointer ?? IntPtr.Zero) != _proxy
            || (entity?.Pointer ?? IntPtr.Zero) != _entity)
        {
            return false;
        }
        var existing = ExistingIncomingEntity;
        // An unknown claim stays valid only while no entity exists under that id.
        if (existing == null)
        {
            return entity == null;
        }
        // Every snapshot field, plus the controller and source pointer identities, must be
        // unchanged. For example, a new controller with the same connection id still fails.
        return entity != null && !entity.WasCollected
            && entity.NetworkId.PackedValue == existing.NetworkId
            && entity.PrefabId.Value == existing.PrefabId
            && entity.IsOwner == existing.IsOwner
            && entity.HasControl == existing.HasControl
            && entity.IsAttached == existing.IsAttached
            && entity.Source?.ConnectionId == existing.SourceConnectionId
            && entity.Controller?.ConnectionId == existing.ControllerConnectionId
            && (entity.Controller?.Pointer ?? IntPtr.Zero) == _controller
            && (entity.Source?.Pointer ?? IntPtr.Zero) == _entitySource;
    }

    /// <summary>
    /// After this, IsOpen is false, so RejectAndDisconnect, MatchesContext and TryGetSourceSession
    /// all return false.
    /// </summary>
    internal void Close()
    {
        _source = null;
        _packet = null;
        _channel = null;
    }
}

/// <summary>
/// Non-actionable facts about a state claim. Mediation uses
/// BoltStateAdmissionRequest.
/// </summary>
public sealed class BoltStateAdmissionObservation
{
    private BoltConnection _source;
    private bool _sessionResolved;
    private ServerSession _session;
    private readonly int _thread = Environment.CurrentManagedThreadId;

    internal BoltStateAdmissionObservation(
        BoltConnection source,
        BoltStateClaimStatus status,
        ulong? claimedNetworkId,
        BoltEntitySnapshot existingIncomingEntity,
        BoltEntitySnapshot localEntityForClaim,
        bool guardActive)
    {
        _source = source;
        SourceConnectionId = source.ConnectionId;
        Status = status;
        ClaimedNetworkId = claimedNetworkId;
        ExistingIncomingEntity = existingIncomingEntity;
        LocalEntityForClaim = localEntityForClaim;
        GuardActive = guardActive;
    }

    public uint SourceConnectionId { get; }
    public BoltStateClaimStatus Status { get; }
    public ulong? ClaimedNetworkId { get; }
    public BoltEntitySnapshot ExistingIncomingEntity { get; }
    public BoltEntitySnapshot LocalEntityForClaim { get; }
    public bool GuardActive { get; }

    public bool TryGetSourceSession(out ServerSession session)
    {
        session = null;
        try
        {
            var source = _source;
            // There is no packet to check here, so validity rests on the thread, the connection
            // not being collected, and its id matching the recorded one.
            if (source == null || Environment.CurrentManagedThreadId != _thread
                || source.WasCollected || source.ConnectionId != SourceConnectionId)
            {
                return false;
            }
            if (!_sessionResolved)
            {
                _session = ServerSessions.ResolveSource(source);
                _sessionResolved = true;
            }
            if (_session == null || !_session.IsCurrent)
            {
                return false;
            }
            session = _session;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal void Close()
    {
        // Makes every later TryGetSourceSession call return false.
        _source = null;
    }
}
