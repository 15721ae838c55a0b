/*
 * Runs a single-property correction exchange over a ControlPeer. The server side queues a scalar
 * value under a revision number and resends it as a datagram until a receipt arrives or the
 * timeout passes, then records the peer's apply result. The client side decodes corrections for
 * its binding, applies only newer revisions to a captured target and answers with a receipt. Each
 * side is bound to the thread that built it and uses _busy to refuse calls made while a send or
 * apply is in progress. BoltCorrectionPeers requires enrolment with the correction capability bit
 * both offered and required, plus the matching Bolt role, before creation and during each step.
 */
using System;
using System.Numerics;

namespace Dortelio.Sons;

/// <summary>
/// Server half of the exchange. Create it with TryCreate, call TryQueue for each new revision, call
/// Update every tick to drive sends and the timeout, and pass incoming datagrams to TryReceive.
/// </summary>
public sealed class BoltCorrectionServer :
    IDisposable
{
    /// <summary>
    /// Resends of one revision are at least RetryIntervalMs apart. A revision becomes TimedOut
    /// TimeoutMs after it was queued, and at most MaximumSends sends that return Queued happen per
    /// revision.
    /// </summary>
    private const int RetryIntervalMs = 500;
    private const int TimeoutMs = 8000;
    private const int MaximumSends = 8;

    private readonly ControlPeer _peer;
    private BoltCorrectionTarget? _target;
    private BoltCorrection _latest;
    /// <summary>
    /// _started is the tick when the current revision was queued. _observed is the latest tick
    /// seen, and is used to notice TickCount64 moving backwards.
    /// </summary>
    private long _started;
    private long _observed;
    private long _lastSend;
    private int _sends;
    /// <summary>
    /// _attempted separates "never sent" from a real _lastSend of zero, so the first send is not
    /// throttled.
    /// </summary>
    private bool _attempted;
    private bool _busy;
    /// <summary>
    /// Captured on the constructing thread. Every public method compares against it.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;

    private BoltCorrectionServer(
        ControlPeer peer,
        BoltCorrectionBinding binding,
        BoltCorrectionTarget target)
    {
        _peer = peer;
        Binding = binding;
        _target = target;
    }

    public BoltCorrectionBinding Binding { get; }
    public BoltCorrectionStatus Status { get; private set; }
    public ulong Revision => _latest.Revision;
    public BoltCorrectionApplyResult PeerResult { get; private set; }
    public bool IsRetired => Status == BoltCorrectionStatus.Retired;

    public static bool TryCreate(
        ControlPeer peer,
        ulong entityNetworkId,
        ulong generation,
        int stateTypeId,
        int propertyIndex,
        BoltScalarKind kind,
        out BoltCorrectionServer? server)
    {
        server = null;
        try
        {
            // A fresh Guid goes into each binding, so a receipt that echoes another adapter's
            // binding fails the equality check in TryReceive.
            if (!BoltCorrectionPeers.IsNegotiated(peer, client: false)) return false;
            var binding = new BoltCorrectionBinding(
                Guid.NewGuid(), generation, entityNetworkId, stateTypeId,
                propertyIndex, kind);
            if (!binding.IsValid ||
                !BoltCorrectionTarget.TryCapture(peer, binding, false,
                    out BoltCorrectionTarget? target))
            {
                return false;
            }
            server = new BoltCorrectionServer(peer, binding, target);
            return true;
        }
        catch (Exception) { return false; }
    }

    public bool TryQueue(ulong revision, BoltScalar value)
    {
        // Once the peer reports Rejected or Unconfirmed, no further revision is accepted.
        if (!OnThread || _busy || IsRetired ||
            PeerResult is BoltCorrectionApplyResult.Rejected
                or BoltCorrectionApplyResult.Unconfirmed) return false;
        var next = new BoltCorrection(Binding, revision, value);
        if (!next.IsValid || revision < _latest.Revision) return false;
        // Queuing the current revision again succeeds only if the bits match and the status is
        // still healthy. It does not restart sending or reset the clock.
        if (revision == _latest.Revision)
        {
            return value.SameBits(_latest.Value) && Status is
                BoltCorrectionStatus.Pending or BoltCorrectionStatus.PeerApplied
                or BoltCorrectionStatus.PeerUnchanged;
        }
        if (!_peer.IsCurrent) { Retire(); return false; }
        long now = Environment.TickCount64;
        // A negative or backwards tick count would break the elapsed-time checks in Update, so the
        // server retires instead.
        if (now < 0 || now < _observed) { Retire(); return false; }
        _latest = next;
        _started = _observed = now;
        _sends = 0;
        // Clearing PeerResult lets TryReceive take the first receipt for the new revision.
        PeerResult = BoltCorrectionApplyResult.None;
        Status = BoltCorrectionStatus.Pending;
        return true;
    }

    public bool Update()
    {
        if (!OnThread || _busy || IsRetired) return false;
        if (!_peer.IsCurrent) { Retire(); return false; }
        if (Status != BoltCorrectionStatus.Pending) return true;
        long now = Environment.TickCount64;
        if (now < _observed) { Retire(); return false; }
        _observed = now;
        // Example: a revision queued at tick 10000 times out at the first Update at or after tick
        // 18000, since 18000 - 10000 >= 8000.
        if (now - _started >= TimeoutMs)
        {
            Status = BoltCorrectionStatus.TimedOut;
            return false;
        }
        // && binds tighter than ||. Sending waits either after eight queued sends or within 500 ms
        // of the last attempt. Example: last send at 20000 and now 20300 gives 300 < 500, so it
        // waits.
        if (_sends >= MaximumSends || (_attempted) &&
            now - _lastSend < RetryIntervalMs) return true;

        // Set before Send so that TryQueue, Update and TryReceive reject any call made while the
        // send runs.
        _busy = true;
        try
        {
            if (!Current()) { Retire(); return false; }
            Span<byte> packet = stackalloc byte[BoltCorrectionProtocol.MessageLength];
            if (!BoltCorrectionProtocol.TryWriteCorrection(
                    in _latest, packet, out int length)) { Retire(); return false; }
            _lastSend = now;
            _attempted = true;
            var result = Datagrams.Send(_peer, packet[..length]);
            // Dispose is not gated by _busy, so a call made during Send can retire the server.
            // Checking here stops the send result from overwriting Retired.
            if (IsRetired) return false;
            if (result is DatagramSendResult.Queued)
            {
                _sends++;
                return true;
            }
            // WindowFull does not count toward MaximumSends. Because _lastSend was updated, the
            // next try comes after RetryIntervalMs.
            if (result is DatagramSendResult.WindowFull) return true;
            if (result is DatagramSendResult.Failed)
            {
                Status = BoltCorrectionStatus.Uncertain;
                return false;
            }
            Retire();
            return false;
        }
        catch (Exception)
        {
            if (!IsRetired) Status = BoltCorrectionStatus.Uncertain;
            return false;
        }
        finally { _busy = false; }
    }

    public bool TryReceive(Datagram? message)
    {
        // A receipt counts only if it comes from the same peer object and echoes this binding, the
        // current revision and the same value bits. Anything else returns false without changing
        // state.
        if (!OnThread || _busy || IsRetired || message is null ||
            !ReferenceEquals(message.Peer, _peer) ||
            !BoltCorrectionProtocol.TryReadReceipt(
                message.Payload.Span, out BoltCorrection correction,
                out BoltCorrectionApplyResult result) ||
            correction.Binding != Binding ||
            correction.Revision != _latest.Revision ||
            !correction.Value.SameBits(_latest.Value)) return false;
        if (!Current()) { Retire(); return false; }
        // The first receipt fixes PeerResult. A duplicate with the same result is accepted
        // quietly, while a conflicting one marks the status Uncertain.
        if (PeerResult != BoltCorrectionApplyResult.None)
        {
            if (PeerResult != result) Status = BoltCorrectionStatus.Uncertain;
            return true;
        }
        PeerResult = result;
        // Unconfirmed and any unlisted result map to Uncertain.
        Status = result switch
        {
            BoltCorrectionApplyResult.Applied => BoltCorrectionStatus.PeerApplied,
            BoltCorrectionApplyResult.Unchanged => BoltCorrectionStatus.PeerUnchanged,
            BoltCorrectionApplyResult.Rejected => BoltCorrectionStatus.PeerRejected,
            _ => BoltCorrectionStatus.Uncertain,
        };
        return true;
    }

    public void Dispose()
    {
        // Unlike the other members, which return false off-thread, Dispose throws.
        if (!OnThread)
        {
            throw new InvalidOperationException(
                "Correction adapters are game-thread bound.");
        }
        Retire();
    }

    private bool OnThread => Environment.CurrentManagedThreadId == _thread;
    /// <summary>
    /// Rechecks negotiation and the captured target. Any exception counts as not current.
    /// </summary>
    private bool Current()
    {
        try
        {
            return !IsRetired && BoltCorrectionPeers.IsNegotiated(_peer, false) &&
                _target is not null && _target.IsCurrent();
        }
        catch (Exception) { return false; }
    }

    private void Retire()
    {
        Status = BoltCorrectionStatus.Retired;
        _target = null;
    }
}

/// <summary>
/// Client half of the exchange. It answers each correction for its binding with a receipt and
/// applies each revision at most once.
/// </summary>
public sealed class BoltCorrectionClient :
    IDisposable
{
    private readonly ControlPeer _peer;
    private BoltCorrectionTarget? _target;
    private BoltCorrection _last;
    private bool _busy;
    /// <summary>
    /// Set after a rejected, unconfirmed or failed apply, or on retire. Later revisions are then
    /// answered Rejected without being applied.
    /// </summary>
    private bool _terminal;
    private readonly int _thread = Environment.CurrentManagedThreadId;

    private BoltCorrectionClient(
        ControlPeer peer, BoltCorrectionBinding binding,
        BoltCorrectionTarget target)
    {
        _peer = peer;
        Binding = binding;
        _target = target;
    }

    public BoltCorrectionBinding Binding { get; }
    public ulong Revision => _last.Revision;
    public BoltCorrectionApplyResult LastResult { get; private set; }
    public bool IsRetired { get; private set; }

    public static bool TryCreate(ControlPeer peer,
        BoltCorrectionBinding binding,
        out BoltCorrectionClient? client)
    {
        client = null;
        try
        {
            if (!binding.IsValid ||
                !BoltCorrectionPeers.IsNegotiated(peer, true) ||
                !BoltCorrectionTarget.TryCapture(peer, binding, true,
                    out BoltCorrectionTarget? target))
            {
                return false;
            }
            client = new BoltCorrectionClient(peer, binding, target);
            return true;
        }
        catch (Exception) { return false; }
    }

    public bool TryReceive(Datagram? message)
    {
        if (Environment.CurrentManagedThreadId != _thread || IsRetired || _busy ||
            message is null || !ReferenceEquals(message.Peer, _peer) ||
            !BoltCorrectionProtocol.TryReadCorrection(
                message.Payload.Span, out var correction) ||
            correction.Binding != Binding) return false;
        _busy = true;
        try
        {
            if (!BoltCorrectionPeers.IsNegotiated(_peer, true))
            {
                Retire(); return false;
            }
            // Duplicate/stale packets can repeat or omit the receipt. Never turn
            // that transport ambiguity into a new host reject or upgrade it.
            if (correction.Revision < _last.Revision) return true;
            if (correction.Revision == _last.Revision)
            {
                // The same revision with different bits retires the client. Retire makes
                // SendReceipt a no-op, so no receipt is sent.
                if (!correction.Value.SameBits(_last.Value))
                {
                    Retire(); return true;
                }
                // A repeat of the last revision resends its stored receipt without applying again,
                // which lets the server recover a lost receipt.
                SendReceipt();
                return true;
            }
            // Newer revisions are recorded so the server gets a receipt, but the target has
            // already been dropped.
            if (_terminal)
            {
                _last = correction;
                LastResult = BoltCorrectionApplyResult.Rejected;
                SendReceipt();
                return true;
            }
            _last = correction;
            LastResult = BoltCorrectionApplyResult.Unconfirmed;
            var target = _target;
            LastResult = target is null
                ? BoltCorrectionApplyResult.Rejected
                : target.Apply(correction.Value);
            // Example: if Apply returns Rejected, the target is released and every later revision
            // is answered Rejected.
            _terminal = LastResult is BoltCorrectionApplyResult.Rejected or
                BoltCorrectionApplyResult.Unconfirmed;
            if (_terminal) { _target = null; }
            // Dispose is not gated by _busy, so Apply may have retired the client.
            if (!IsRetired) SendReceipt();
            return true;
        }
        catch (Exception)
        {
            // A throwing apply ends the exchange with no receipt, leaving the server to time out.
            _terminal = true;
            _target = null;
            LastResult = BoltCorrectionApplyResult.Unconfirmed;
            return true;
        }
        finally { _busy = false; }
    }

    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException(
                "Correction adapters are game-thread bound.");
        }
        Retire();
    }

    private void SendReceipt()
    {
        // Before the first correction, LastResult is None and there is nothing to acknowledge.
        if (IsRetired || LastResult == BoltCorrectionApplyResult.None) return;
        try
        {
            Span<byte> packet = stackalloc byte[BoltCorrectionProtocol.MessageLength];
            if (BoltCorrectionProtocol.TryWriteReceipt(
                    in _last, LastResult, packet, out int length))
            {
                // The send result is ignored. A lost receipt is covered by the server resending
                // and by the duplicate-revision path above.
                Datagrams.Send(_peer, packet[..length]);
            }
        }
        catch (Exception) { }
    }

    private void Retire() { IsRetired = true; _terminal = true; _target = null; }
}

internal static class BoltCorrectionPeers
{
    private const ulong CorrectionCapability = 0x4000UL;

    internal static bool IsNegotiated(ControlPeer peer, bool client)
    {
        // The client role requires a peer without a ServerSession and the server role requires
        // one. Both need the snapshot to refer to this same peer, the Enrolled state, and the
        // capability bit set in both the required and the offered masks.
        if (peer is not null &&
            (client ? peer.ServerSession is null : peer.ServerSession is not null) &&
            ClientEnrollment.TryRead(peer, out EnrollmentSnapshot snapshot) ==
                EnrollmentReadStatus.Success &&
            ReferenceEquals(snapshot.Peer, peer) &&
            snapshot.State == EnrollmentState.Enrolled &&
            (snapshot.RequiredCapabilities & CorrectionCapability) ==
                CorrectionCapability &&
            (snapshot.OfferedCapabilities & CorrectionCapability) ==
                CorrectionCapability)
        {
            return client ? BoltNetwork.isClient && !BoltNetwork.isServer
                : BoltNetwork.isServer;
        }
        return false;
    }
}
