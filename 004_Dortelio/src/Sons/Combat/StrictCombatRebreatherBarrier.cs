/*
 * Pairs a rebreather capture with the native pointers of its objects, fixed at construction, and a
 * one-way retired flag. Retire sets the flag atomically, and IsRetired reads it with volatile
 * semantics so the change is seen across threads.
 */
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Player;
using UnityEngine.Animations;

namespace Dortelio.Sons.Combat;

internal sealed class StrictCombatRebreatherBarrier
{
    /// <summary>
    /// 0 while usable and 1 after Retire; nothing here resets it.
    /// </summary>
    private int _retired;

    /// <summary>
    /// Reads every pointer at once from the capture, so each captured object and
    /// Life.Stats._animator must be non-null or construction throws.
    /// </summary>
    internal StrictCombatRebreatherBarrier(StrictCombatLocalRebreather capture)
    {
        Capture = capture;
        InventoryPointer = capture.Inventory.Pointer;
        PropsPointer = capture.Props.Pointer;
        ItemPointer = capture.Item.Pointer;
        ObjectPointer = capture.ItemObject.Pointer;
        AnimatorPointer = capture.Life.Stats._animator.Pointer;
        ControllerPointer = capture.Controller.Pointer;
        ModulePointer = capture.Module.Pointer;
        StatsPointer = capture.Life.Stats.Pointer;
        BreathingPointer = capture.Breathing.Pointer;
    }

    internal StrictCombatLocalRebreather Capture { get; }

    internal StrictCombatClient Owner => Capture.Owner;

    internal nint InventoryPointer { get; }

    internal nint PropsPointer { get; }

    internal nint ItemPointer { get; }

    internal nint ObjectPointer { get; }

    internal nint AnimatorPointer { get; }

    internal nint ControllerPointer { get; }

    internal nint ModulePointer { get; }

    internal nint StatsPointer { get; }

    internal nint BreathingPointer { get; }

    internal bool IsRetired => Volatile.Read(ref _retired) != 0;

    internal void Retire() => Interlocked.Exchange(ref _retired, 1);
}
