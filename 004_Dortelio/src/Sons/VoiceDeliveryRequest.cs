/*
 * Carries one delivery decision from Authorize to the Routing handlers, which may veto it with
 * Reject while it is open. Authorize reads IsRejected after each handler and closes the request
 * when done.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Dortelio.Sons;

/// <summary>Immutable request. Rejection is allowed only before the original native method runs.</summary>
public sealed class VoiceDeliveryRequest
{
    private bool _rejected;
    /// <summary>
    /// Thread that created the request; a Reject call from any other thread is refused.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private bool _acceptingDecisions = true;

    internal VoiceDeliveryRequest(VoiceParticipant source, VoiceParticipant recipient, bool positional, int payloadBytes, DateTimeOffset receivedAt)
    {
        Source = source;
        Recipient = recipient;
        IsPositional = positional;
        PayloadBytes = payloadBytes;
        ReceivedAt = receivedAt;
    }

    public VoiceParticipant Source { get; }
    public VoiceParticipant Recipient { get; }
    public bool IsPositional { get; }
    public int PayloadBytes { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => Volatile.Read(ref _rejected);
    public bool IsLocalPlayback => Recipient.IsLocalHost;

    /// <summary>May only be called synchronously on the SDK game thread.</summary>
    public bool Reject()
    {
        // Returns false when ignored, on the wrong thread or after Close; once set, a rejection
        // cannot be undone.
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
        {
            return false;
        }

        Volatile.Write(ref _rejected, true);
        return true;
    }

    internal void Close()
    {
        _acceptingDecisions = false;
    }
}
