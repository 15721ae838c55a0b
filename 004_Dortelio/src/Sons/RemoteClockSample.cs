using System.Diagnostics;

namespace Dortelio.Sons;

/// <summary>
/// A point-in-time record of the remote session's frame clock, for comparing the remote frame-rate against our own frame-rate.
/// </summary>
public sealed class RemoteClockSample
{
    /// <summary>The shortest interval over which we consider a sample pair useful.</summary>
    public const double MinimumRateWindowSeconds = 30.0;

    /// <summary>
    /// Copies counters from a single snapshot, so all four values in a sample describe the same
    /// moment.
    /// </summary>
    internal RemoteClockSample(ConnectionSnapshot snapshot)
    {
        Session = snapshot.Session;
        RemoteFrameLatest = snapshot.RemoteFrameLatest;
        PacketsReceived = snapshot.PacketsReceived;
        LocalFrame = snapshot.LocalFrame;
        Timestamp = snapshot.ObservedTimestamp;
    }

    /// <summary>The session this sample was taken from.</summary>
    public ServerSession Session { get; }

    /// <summary>The remote session's frame counter, as it last told us.</summary>
    public int RemoteFrameLatest { get; }

    /// <summary>The total number of frame packets we have received from the remote session.</summary>
    public int PacketsReceived { get; }

    /// <summary>Our own current frame.</summary>
    public int LocalFrame { get; }

    /// <summary>
    /// Raw Stopwatch ticks. Only the difference between two samples means anything, and it is
    /// converted to seconds with Stopwatch.Frequency.
    /// </summary>
    public long Timestamp { get; }

    /// <summary>
    /// Compares two samples and estimates each side's frame-rate, in frames per second.
    /// </summary>
    public static bool TryCompareRate(RemoteClockSample earlier, RemoteClockSample later,
        out double remoteFramesPerSecond, out double localFramesPerSecond, out RemoteClockRateStatus status)
    {
        ArgumentNullException.ThrowIfNull(earlier);
        ArgumentNullException.ThrowIfNull(later);

        remoteFramesPerSecond = 0;
        localFramesPerSecond = 0;

        // Frame counters from different sessions are unrelated, so they are never subtracted from
        // each other.
        if (!ReferenceEquals(earlier.Session, later.Session))
        {
            status = RemoteClockRateStatus.DifferentSession;
            return false;
        }

        var elapsedTicks = later.Timestamp - earlier.Timestamp;
        // If time stands still or any counter goes backwards, the samples are out of order or the
        // counters were reset. That pair is rejected instead of producing a negative rate.
        if (elapsedTicks <= 0
            || later.RemoteFrameLatest < earlier.RemoteFrameLatest
            || later.PacketsReceived < earlier.PacketsReceived
            || later.LocalFrame < earlier.LocalFrame)
        {
            status = RemoteClockRateStatus.Regressed;
            return false;
        }

        var seconds = elapsedTicks / (double)Stopwatch.Frequency;
        if (seconds < MinimumRateWindowSeconds)
        {
            status = RemoteClockRateStatus.WindowTooShort;
            return false;
        }

        // Without a new packet, the remote frame counter has not been refreshed, and its rate
        // would wrongly read as zero.
        if (later.PacketsReceived == earlier.PacketsReceived)
        {
            status = RemoteClockRateStatus.NoNewPackets;
            return false;
        }

        // Widened to long before subtracting so an int difference cannot overflow. For example,
        // 1800 remote frames over 30 s gives 60 fps.
        remoteFramesPerSecond = (later.RemoteFrameLatest - (long)earlier.RemoteFrameLatest) / seconds;
        localFramesPerSecond = (later.LocalFrame - (long)earlier.LocalFrame) / seconds;
        status = RemoteClockRateStatus.Ok;
        return true;
    }
}
