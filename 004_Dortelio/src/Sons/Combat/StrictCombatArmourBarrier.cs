/*
 * Tracks one local armour binding together with its life barrier, and caches the native armour
 * system and player stats along with their pointers when it is built. The barrier counts as
 * retired when its own flag, the binding or the life barrier is retired, and retiring it also
 * retires the binding. TryBeginBreak lets each resource index through at most once per barrier,
 * and only while the binding has not recorded that piece as broken. CompleteBreakCursor then moves
 * the projected order cursor forward.
 */
using System;
using System.Threading;

namespace Dortelio.Sons.Combat
{
    internal sealed class StrictCombatArmourBarrier
    {
        /// <summary>
        /// Holds 0 or 1. Retire writes it with Interlocked and IsRetired reads it with Volatile, so
        /// a retire on one thread is seen by readers on another.
        /// </summary>
        private int _retired;
        /// <summary>
        /// One bit per resource index for every break this barrier has admitted, whether or not the
        /// break was later completed.
        /// </summary>
        private uint _attemptedBreaks;

        internal StrictCombatArmourBarrier(
            StrictCombatLocalArmourBinding capture,
            StrictCombatLifeBarrier life)
        {
            Capture = capture;
            Life = life;
            System = capture.Original.Native.System;
            SystemPointer = System.Pointer;
            Stats = life.Stats;
            StatsPointer = Stats.Pointer;
            // The cursor starts at the order index the armour snapshot reported as next available
            // when the barrier was created.
            ProjectedCursor = capture.Original.NextAvailableOrderIndex;
        }

        internal StrictCombatLocalArmourBinding Capture { get; }
        internal StrictCombatLifeBarrier Life { get; }
        internal StrictCombatClient Owner { get { return Capture.Owner; } }
        internal global::Sons.Wearable.Armour.PlayerArmourSystem System { get; }
        internal IntPtr SystemPointer { get; }
        internal PlayerStats Stats { get; }
        internal IntPtr StatsPointer { get; }
        internal int ProjectedCursor { get; private set; }
        internal bool IsRetired
        {
            get
            {
                return Volatile.Read(ref _retired) != 0
                    || Capture.IsRetired
                    || Life.IsRetired;
            }
        }

        internal void Retire()
        {
            Interlocked.Exchange(ref _retired, 1);
            Capture.Retire();
        }

        internal bool TryBeginBreak(int resourceIndex)
        {
            StrictCombatArmourResource resource;
            if (IsRetired
                || !Capture.InitialState.TryGetPiece(resourceIndex, out resource)
                || Capture.HasCompletedBreak(resourceIndex))
            {
                return false;
            }

            // For index 3 the bit is 0b1000. A second call for the same index fails even if the
            // first attempt never completed.
            uint bit = 1u << resourceIndex;
            if ((_attemptedBreaks & bit) != 0u)
            {
                return false;
            }

            _attemptedBreaks |= bit;
            return true;
        }

        internal void CompleteBreakCursor(int orderIndex)
        {
            ProjectedCursor = orderIndex;
        }
    }
}
