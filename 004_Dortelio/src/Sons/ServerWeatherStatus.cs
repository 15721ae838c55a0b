/*
 * Result of a server weather request; Requested is 0, and Observed, the last member, is 12.
 */
namespace Dortelio.Sons;

public enum ServerWeatherStatus
{
    Requested,
    Unavailable,
    WrongThread,
    NotServer,
    InvalidPrecipitation,
    WeatherUnavailable,
    ReplicationUnavailable,
    Blocked,
    Busy,
    Failed,
    RequestUncertain,
    Ready,
    Observed
}
