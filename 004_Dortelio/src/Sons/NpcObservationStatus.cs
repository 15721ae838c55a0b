/*
 * Unavailable means no observation was made; Absent and Available report what one found.
 */
namespace Dortelio.Sons;

public enum NpcObservationStatus
{
    Unavailable,
    Absent,
    Available
}
