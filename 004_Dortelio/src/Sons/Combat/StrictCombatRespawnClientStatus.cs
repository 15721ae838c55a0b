/*
 * Client-side respawn states, running from Requested through Offered and Placed to Committed, with
 * failure and contention states after them.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using Dortelio.Sons.Combat;

namespace Dortelio.Sons.Combat;

public enum StrictCombatRespawnClientStatus
{
    Unavailable,
    Requested,
    Offered,
    Placed,
    Committed,
    Rejected,
    Uncertain,
    Expired,
    WrongThread,
    Busy,
}
