/*
 * Enums for rebreather refills: the refill mode, the refill result and the wear result. The two
 * results are byte-backed and share their leading members.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using Dortelio.Sons.Combat;

namespace Dortelio.Sons.Combat;

public enum StrictCombatRebreatherRefillMode
{
    /// <summary>
    /// None is 0 and the default, ahead of the Inventory and Worn modes.
    /// </summary>
    None,
    Inventory,
    Worn,
}

public enum StrictCombatRebreatherRefillResult : byte
{
    Accepted,
    Denied,
    StaleLife,
    StaleRevision,
    Incapacitated,
    Unavailable,
    Conflict,
    StaleSequence,
    OutOfOrder,
}

/// <summary>
/// Same nine members in the same order as the refill result, so shared names have equal numbers.
/// Unchanged is added last as value 9.
/// </summary>
public enum StrictCombatRebreatherWearResult : byte
{
    Accepted,
    Denied,
    StaleLife,
    StaleRevision,
    Incapacitated,
    Unavailable,
    Conflict,
    StaleSequence,
    OutOfOrder,
    Unchanged,
}
