/*
 * Immutable status and detail published for replication admission registration.
 */
namespace Dortelio.Sons;

public sealed record BoltStateAdmissionStatus(BoltEventHookStatus Status, string Detail);
