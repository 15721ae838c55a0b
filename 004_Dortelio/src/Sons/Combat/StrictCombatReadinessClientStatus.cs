/*
 * Client readiness states plus a byte-backed readiness result whose Accepted value is 0.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using Dortelio.Sons.Combat;

namespace Dortelio.Sons.Combat;

public enum StrictCombatReadinessClientStatus
{
    Unavailable,
    Pending,
    Accepted,
    Rejected,
    Expired,
    Uncertain,
}

/// <summary>
/// Stored as a byte, so its six values (0 to 5) fit in one byte. Accepted is the default.
/// </summary>
public enum StrictCombatReadinessResult : byte
{
    Accepted,
    StaleLife,
    FutureRevision,
    Incapacitated,
    Conflict,
    GenerationOverflow,
}
