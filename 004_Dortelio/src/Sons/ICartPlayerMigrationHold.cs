/*
 * The lifecycle's TryAcquire hands out this hold. Each Try step reports success as a bool and
 * explains itself through detail, while Quarantine returns nothing.
 */
namespace Dortelio.Sons;

/// <summary>
/// Hold over one cart-player migration.
/// </summary>
public interface ICartPlayerMigrationHold
{
    CartPlayerMigrationContext Context { get; }

    bool TryValidateHeld(out string detail);
    bool TryRebind(BoltEntity replacement, out string detail);
    bool TryPrepareResume(out string detail);
    bool TryPrepareCancel(out string detail);
    bool TryResume(out string detail);
    bool TryCancel(out string detail);
    void Quarantine();
}
