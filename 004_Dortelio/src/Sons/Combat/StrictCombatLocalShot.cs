/*
 * Holds a locally started shot, pairing its owning weapon barrier, binding, intent and start
 * value, and checks whether a receipt belongs to it.
 */
namespace Dortelio.Sons.Combat;

internal sealed class StrictCombatLocalShot
{
    internal StrictCombatLocalShot(StrictCombatWeaponBarrier owner, in StrictCombatBinding binding, in StrictCombatIntent intent, long started)
    {
        Owner = owner;
        Binding = binding;
        Intent = intent;
        Started = started;
    }

    internal StrictCombatWeaponBarrier Owner { get; }
    internal StrictCombatBinding Binding { get; }
    internal StrictCombatIntent Intent { get; }
    internal long Started { get; }

    internal bool Matches(in StrictCombatReceipt receipt)
    {
        // A receipt matches only when all four agree: the binding's epoch, the intent's sequence,
        // a Fire action and the intent's life generation.
        return receipt.Epoch == Binding.Epoch &&
               receipt.Sequence == Intent.Sequence &&
               receipt.Action == StrictCombatAction.Fire &&
               receipt.RequestLifeGeneration == Intent.LifeGeneration;
    }
}
