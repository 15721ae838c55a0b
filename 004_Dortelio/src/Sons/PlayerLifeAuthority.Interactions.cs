/*
 * Gates forced held-item drops for the life owner. TrySettleDowningDrop forwards the knock-down
 * drop, tagged with the next transition sequence, to TrySettleForcedHeldDrop. That method checks
 * the thread, the alive phase, the absence of death or source work and the exact sequence before
 * the source route settles the drop. TryReleaseSwimmingDrop hands a swimming release straight to
 * the route.
 */
namespace Dortelio.Sons;

public sealed partial class PlayerLifeAuthority
{
    /// <summary>
    /// Exposes the inventory owner's mutation enforcement used for forced
    /// drops.
    /// </summary>
    internal PlayerInventoryEnforcement ForcedInventory
        => _inventory!.MutationEnforcement;

    /// <summary>
    /// True while the source route still holds a pending knock-down forced
    /// drop.
    /// </summary>
    internal bool HasPendingDowningDrop
        => _sourceRoute?.HasPendingDowningDrop == true;

    /// <summary>
    /// Uses the sequence the next Commit will assign: with _transitionSequence at 3 the drop is
    /// settled for transition 4. Checked arithmetic throws rather than wrapping at ulong.MaxValue.
    /// </summary>
    internal bool TrySettleDowningDrop(out string detail)
        => TrySettleForcedHeldDrop(
            PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop,
            checked(_transitionSequence + 1ul),
            out detail);

    internal bool TrySettleForcedHeldDrop(
        PlayerHeldOnlyAuthority.MutationKind kind,
        ulong transition,
        out string detail)
    {
        detail = FailureReason
            ?? "The current alive life owner and exact forced-drop route are required.";
        // Refusals here return false without recording a failure; only the GodMode and
        // native-latch cases below fault the owner.
        if (IsDisposed || FailureReason != null
            || Environment.CurrentManagedThreadId != _thread
            || Phase != PlayerLifePhase.Alive || _sourceRoute == null
            || _deathTransaction != 0 || HasPendingSourceAction
            || !PlayerHeldOnlyAuthority.IsForcedDrop(kind)
            || (kind == PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop
                && transition != checked(_transitionSequence + 1ul)))
        {
            return false;
        }

        RequireCurrent();
        // A knock-down drop still pending while GodMode is now on means GodMode changed after the
        // lethal transition was accepted, so the owner faults instead of settling.
        if (kind == PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop
            && HasPendingDowningDrop
            && Cheats.GodModeEnabled)
        {
            return Fault(
                "GodMode changed after the lethal transition was accepted; " +
                "retain its damage and forced-drop work.",
                out detail);
        }
        if (_vitals!._hasDied || _stats!._playerIsDowned
            || _stats._dyingState != PlayerStats.DyingState.Alive)
        {
            return Fault(
                "Forced drop was requested after an unowned native life latch.",
                out detail);
        }
        return _sourceRoute.TrySettleForcedDrop(kind, transition, out detail);
    }

    /// <summary>
    /// Releases the swimming forced drop for the given transition through the
    /// source route.
    /// </summary>
    internal bool TryReleaseSwimmingDrop(ulong transition, out string detail)
    {
        detail = "The water owner must commit its exact settled swimming " +
            "transition before releasing it.";
        // With no bound route this returns false and keeps the default detail.
        return _sourceRoute != null
            && _sourceRoute.TryReleaseForcedDrop(
                PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop,
                transition,
                out detail);
    }
}
