/*
 * ReadAdmission judges the original entity together with its player list. TryAcquire turns a
 * migration context into the ICartPlayerMigrationHold used for the later steps.
 */
using System.Collections.Generic;

namespace Dortelio.Sons;

/// <summary>Admits and holds one cart-player migration.</summary>
public interface ICartPlayerMigrationLifecycle
{
    BoltMigrationAdmission ReadAdmission(
        BoltEntity original,
        IReadOnlyList<CartMigrationPlayer> players,
        out string detail);

    bool TryAcquire(
        CartPlayerMigrationContext context,
        out ICartPlayerMigrationHold hold,
        out string detail);
}
