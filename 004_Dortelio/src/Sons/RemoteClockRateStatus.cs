namespace Dortelio.Sons;

/// <summary>
/// Result of one remote session clock-rate observation.
/// </summary>
public enum RemoteClockRateStatus
{
    /// <summary>
    /// Ok is 0, so a default observation status reads as Ok.
    /// </summary>
    Ok,
    DifferentSession,
    NoNewPackets,
    Regressed,
    WindowTooShort
}
