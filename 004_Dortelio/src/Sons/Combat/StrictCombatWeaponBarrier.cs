using System.Threading;

namespace Dortelio.Sons.Combat;

/// <summary>
/// Per-weapon native admission right. It is close-only and adds no shared state between captures.
/// </summary>
internal sealed class StrictCombatWeaponBarrier
{
    /// <summary>
    /// Zero while open. Retire sets it to 1, and nothing resets it.
    /// </summary>
    private int _retired;

    internal StrictCombatWeaponBarrier(StrictCombatLocalWeapon capture)
    {
        Capture = capture;
    }

    internal StrictCombatLocalWeapon Capture { get; }
    internal StrictCombatClient Owner => Capture.Owner;
    internal bool IsRetired => Volatile.Read(ref _retired) != 0;
    internal void Retire() => Interlocked.Exchange(ref _retired, 1);
}
