/*
 * Holds one player-world message: the request's identity, its intent, and the transaction and
 * result world that replies fill in.
 */
using System;

namespace Dortelio.Sons;

internal readonly record struct PlayerWorldFrame(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    string Fingerprint,
    ulong Request,
    PlayerWorldIntent Intent,
    PlayerWorldMessage Kind,
    ulong Transaction = 0,
    ulong ResultWorld = 0)
{
    /// <summary>
    /// Matches on request identity only, ignoring Kind, Transaction and ResultWorld.
    /// </summary>
    internal bool SameRequest(in PlayerWorldFrame other) =>
        MigrationId == other.MigrationId &&
        Generation == other.Generation &&
        NetworkId == other.NetworkId &&
        Fingerprint == other.Fingerprint &&
        Request == other.Request &&
        Intent == other.Intent;
}
