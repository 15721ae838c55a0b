/*
 * Immutable record pairing a Bolt event hook status with descriptive text.
 */
namespace Dortelio.Sons;

public sealed record BoltCommandHookState(
    BoltEventHookStatus Status,
    string Detail);
