/*
 * Guards the local player's native armour system against changes made outside a sanctioned path
 * during strict combat. Harmony prefixes and a shared finalizer wrap nine armour-system methods.
 * Each prefix asks EnterMutation whether the call may run, and the finalizer balances the nesting
 * counter and records failures. Barriers live in a copy-on-write array: TryAcquire appends to it
 * and TryHandoff swaps an entry in place. Any call touching a guarded system is skipped unless it
 * is the single destroying unequip that TryBreak arms. Initialize must run first and fixes the
 * owner thread, and PrepareForNextStart installs the hooks before a world is entered.
 */
using System;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using HarmonyLib;
using Dortelio.Loader;
using Sons.Inventory;
using Sons.Wearable;
using Sons.Wearable.Armour;
using TheForest.Utils;
using UdpKit;

namespace Dortelio.Sons.Combat
{
    internal static class StrictCombatArmourHooks
    {
        /// <summary>
        /// Upper bound on registered barriers; when the array already holds 32 entries, TryAcquire
        /// refuses a new one with CapacityReached.
        /// </summary>
        private const int MaximumOwners = 32;
        /// <summary>
        /// Nesting limit for admitted hooked calls; once 64 are active, EnterMutation marks history
        /// incomplete and blocks the call instead of counting it.
        /// </summary>
        private const int MaximumMutationDepth = 64;

        /// <summary>
        /// Copy-on-write list of barriers, one per native armour system pointer. Writers build a
        /// new array and publish it with Volatile.Write, so readers iterate a stable snapshot. The
        /// reference comparison in TryAcquire and TryHandoff detects a replacement made in between.
        /// </summary>
        private static StrictCombatArmourBarrier[] _owners =
            Array.Empty<StrictCombatArmourBarrier>();

        private static HarmonySupportSnapshot _support;
        private static Action<string> _warning;
        /// <summary>
        /// Managed id of the thread that first called Initialize; zero means not initialized. Every
        /// operation that changes barriers or arms a break requires this thread.
        /// </summary>
        private static int _thread;
        /// <summary>
        /// Count of hooked armour calls that EnterMutation or EnterUnequip admitted and that are
        /// still running; the finalizer decrements it. While it is non-zero, acquisitions, handoffs
        /// and breaks are refused as Busy.
        /// </summary>
        private static int _mutationDepth;
        private static int _acquireFailureReported;
        /// <summary>
        /// Set before the first install attempt, so a failed install is never retried and later
        /// calls return the stored _hooksInstalled result.
        /// </summary>
        private static bool _patchAttempted;
        private static bool _hooksInstalled;
        private static bool _prepared;
        /// <summary>
        /// Sticky flag set by InvalidateHistory when an armour change could not be tracked; no code
        /// in this class clears it. It is volatile because hooks may run on other threads.
        /// </summary>
        private static volatile bool _historyIncomplete;
        /// <summary>
        /// Armed break state: the barrier, slot and one-use flag that let EnterUnequip admit
        /// exactly one destroying unequip during TryBreak. _breakOwner is null whenever no break is
        /// in progress.
        /// </summary>
        private static StrictCombatArmourBarrier _breakOwner;
        private static int _breakSlot;
        private static bool _breakConsumed;

        internal static void Initialize(
            HarmonySupportSnapshot support,
            Action<string> warning)
        {
            // Only the first caller claims the owner thread; later calls from any thread leave the
            // thread, support and callback unchanged.
            if (Interlocked.CompareExchange(
                    ref _thread,
                    Environment.CurrentManagedThreadId,
                    0) != 0)
            {
                return;
            }

            _support = support;
            _warning = warning;
        }

        /// <summary>
        /// Must run on the owner thread while no world or network session exists. It installs the
        /// hooks once and sets _prepared, after which EnterMutation observes calls even before any
        /// barrier exists.
        /// </summary>
        internal static StrictCombatArmourStatus PrepareForNextStart()
        {
            if (_thread == 0)
            {
                return StrictCombatArmourStatus.Unavailable;
            }

            if (!OnOwnerThread)
            {
                return StrictCombatArmourStatus.WrongThread;
            }

            try
            {
                // Being in world, a running network, or a socket that exists, is alive and is not
                // shut down each yield AlreadyInWorld.
                UdpSocket socket = BoltCore._udpSocket;
                if (GameRuntime.State.IsInWorld ||
                    LocalPlayer.IsInWorld ||
                    BoltNetwork.isRunning ||
                    (socket != null &&
                     !socket.WasCollected &&
                     socket.State != UdpSocketState.Shutdown))
                {
                    return StrictCombatArmourStatus.AlreadyInWorld;
                }

                // Once history is incomplete it stays so, and preparation refuses.
                if (_historyIncomplete)
                {
                    return StrictCombatArmourStatus.NativeHistoryIncomplete;
                }

                if (!InstallHooks())
                {
                    return StrictCombatArmourStatus.Unavailable;
                }

                _prepared = true;
                return StrictCombatArmourStatus.Success;
            }
            catch (Exception)
            {
                return StrictCombatArmourStatus.Failed;
            }
        }

        /// <summary>
        /// Registers or returns the barrier guarding the armour system of a capture. Status is set
        /// before each check, so a false return carries the reason of the check that failed. The
        /// history and depth checks are repeated just before publishing.
        /// </summary>
        internal static bool TryAcquire(
            StrictCombatClient owner,
            StrictCombatLocalArmourBinding capture,
            StrictCombatLifeBarrier life,
            out StrictCombatArmourBarrier barrier,
            out StrictCombatArmourStatus status)
        {
            barrier = null;
            status = StrictCombatArmourStatus.WrongThread;
            if (!OnOwnerThread)
            {
                return false;
            }

            status = StrictCombatArmourStatus.Unavailable;
            if (!_prepared || !_hooksInstalled)
            {
                return false;
            }

            status = StrictCombatArmourStatus.NativeHistoryIncomplete;
            if (_historyIncomplete)
            {
                return false;
            }

            status = StrictCombatArmourStatus.Busy;
            if (Volatile.Read(ref _mutationDepth) != 0)
            {
                return false;
            }

            try
            {
                status = StrictCombatArmourStatus.StaleObservation;
                if (owner == null ||
                    !owner.IsCurrentArmourBarrierContext(capture, life))
                {
                    return false;
                }

                PlayerArmourSystem system = capture.Original.Native.System;
                StrictCombatArmourBarrier[] copy = Volatile.Read(ref _owners);
                // A system pointer can have only one entry. A non-retired exact match on owner,
                // capture and life is returned again, so repeated calls are idempotent. Any other
                // entry for the same pointer, retired or not, fails with AlreadyOwned.
                for (int index = 0; index < copy.Length; index++)
                {
                    StrictCombatArmourBarrier candidate = copy[index];
                    if (candidate.SystemPointer != system.Pointer)
                    {
                        continue;
                    }

                    if (!candidate.IsRetired &&
                        ReferenceEquals(candidate.Owner, owner) &&
                        ReferenceEquals(candidate.Capture, capture) &&
                        ReferenceEquals(candidate.Life, life))
                    {
                        barrier = candidate;
                        status = StrictCombatArmourStatus.Success;
                        return true;
                    }

                    status = StrictCombatArmourStatus.AlreadyOwned;
                    return false;
                }

                // Checked only after the scan, so an existing match is still returned when the
                // list is full.
                if (copy.Length == MaximumOwners)
                {
                    status = StrictCombatArmourStatus.CapacityReached;
                    return false;
                }

                // Re-validate right before publishing; if the context went stale or the array was
                // replaced, the call fails with StaleObservation.
                if (!owner.IsCurrentArmourBarrierContext(capture, life) ||
                    copy != Volatile.Read(ref _owners))
                {
                    return false;
                }

                status = StrictCombatArmourStatus.NativeHistoryIncomplete;
                if (_historyIncomplete)
                {
                    return false;
                }

                status = StrictCombatArmourStatus.Busy;
                if (Volatile.Read(ref _mutationDepth) != 0)
                {
                    return false;
                }

                // Appends through a new array of length n+1: with 2 barriers, the replacement
                // holds both plus the new one at index 2.
                barrier = new StrictCombatArmourBarrier(capture, life);
                StrictCombatArmourBarrier[] replacement =
                    new StrictCombatArmourBarrier[copy.Length + 1];
                Array.Copy(copy, replacement, copy.Length);
                replacement[^1] = barrier;
                Volatile.Write(ref _owners, replacement);
                // An invalidation that ran around publishing may have missed or retired the new
                // barrier, so it is retired and the call fails. The entry stays in the array and
                // still blocks its system.
                if (_historyIncomplete || barrier.IsRetired)
                {
                    barrier.Retire();
                    status = StrictCombatArmourStatus.NativeHistoryIncomplete;
                    return false;
                }
                status = StrictCombatArmourStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions go to the diagnostics helper with the shared reporting flag and are
                // returned as Failed.
                StrictCombatDiagnostics.ReportOnce(
                    ref _acquireFailureReported,
                    "armour barrier acquisition",
                    exception);
                status = StrictCombatArmourStatus.Failed;
                return false;
            }
        }

        private static bool OnOwnerThread =>
            Environment.CurrentManagedThreadId == _thread;

        /// <summary>
        /// Hooks neither block nor count calls until preparation has run or a barrier exists.
        /// </summary>
        private static bool IsObserving =>
            _prepared || Volatile.Read(ref _owners).Length != 0;

        /// <summary>
        /// Decides whether a hooked armour call may run: true lets the original run, and false
        /// makes the prefix skip it. entered tells the finalizer whether _mutationDepth was
        /// incremented and must be decremented.
        /// </summary>
        private static bool EnterMutation(
            PlayerArmourSystem system,
            bool runOriginal,
            out bool entered)
        {
            entered = false;
            // If an earlier prefix already skipped the original, or nothing is observed, the call
            // is neither counted nor blocked.
            if (!runOriginal || !IsObserving)
            {
                return true;
            }

            try
            {
                StrictCombatArmourBarrier[] copy = Volatile.Read(ref _owners);
                // Any barrier for this system pointer blocks the call, retired or not. The armed
                // TryBreak unequip is admitted earlier, in EnterUnequip.
                for (int index = 0; index < copy.Length; index++)
                {
                    if (system != null &&
                        copy[index].SystemPointer == system.Pointer)
                    {
                        return false;
                    }
                }

                // Calls from another thread, or on a null or destroyed system, cannot be
                // attributed. History is invalidated, and they run only when no barrier exists.
                if (!OnOwnerThread ||
                    system == null ||
                    system.WasCollected ||
                    !(bool)system)
                {
                    return AllowUnreadableOwner();
                }

                // Handles a system that is not itself guarded but now belongs to a guarded player.
                // If a barrier's stats object points at this system, that barrier's captured
                // system is no longer the live one, so the barrier is retired and the call is
                // blocked.
                if (copy.Length != 0)
                {
                    PlayerStats stats = LocalPlayer.Stats;
                    if (stats != null && !stats.WasCollected && (bool)stats)
                    {
                        for (int index = 0; index < copy.Length; index++)
                        {
                            StrictCombatArmourBarrier candidate = copy[index];
                            if (candidate.StatsPointer != stats.Pointer)
                            {
                                continue;
                            }

                            PlayerArmourSystem captured = stats._armourSystem;
                            if (captured != null &&
                                captured.Pointer == system.Pointer)
                            {
                                candidate.Retire();
                                return false;
                            }
                        }
                    }
                }

                // At 64 nested admitted calls the count is no longer trusted, so history is
                // invalidated and this call is skipped.
                if (Volatile.Read(ref _mutationDepth) >= MaximumMutationDepth)
                {
                    InvalidateHistory();
                    return false;
                }

                Interlocked.Increment(ref _mutationDepth);
                entered = true;
                return true;
            }
            catch (Exception)
            {
                return AllowUnreadableOwner();
            }
        }

        /// <summary>
        /// Runs for every hooked call and decrements only when the prefix counted the call. A
        /// negative count means entries and exits are out of step and invalidates history. An
        /// exception thrown while observing also invalidates history, because its partial effect is
        /// unknown. Returning the same exception makes Harmony rethrow it, and null leaves a normal
        /// return untouched.
        /// </summary>
        private static Exception FinishMutation(bool entered, Exception error)
        {
            if (entered &&
                Interlocked.Decrement(ref _mutationDepth) < 0)
            {
                InvalidateHistory();
            }

            if (error != null && IsObserving)
            {
                InvalidateHistory();
            }

            return error;
        }

        /// <summary>
        /// Used when a call cannot be checked: history becomes incomplete, every barrier is
        /// retired, and the call may run only if the barrier list is empty.
        /// </summary>
        private static bool AllowUnreadableOwner()
        {
            InvalidateHistory();
            return Volatile.Read(ref _owners).Length == 0;
        }

        /// <summary>
        /// Only the snapshot read here is retired. A barrier published after that read escapes,
        /// which is why TryAcquire and TryHandoff re-read _historyIncomplete after publishing.
        /// </summary>
        private static void InvalidateHistory()
        {
            _historyIncomplete = true;
            StrictCombatArmourBarrier[] copy = Volatile.Read(ref _owners);
            for (int index = 0; index < copy.Length; index++)
            {
                copy[index].Retire();
            }
        }

        /// <summary>
        /// Patching is attempted at most once and the first result is cached; it requires support
        /// that reports SafeForHarmonyPatches.
        /// </summary>
        private static bool InstallHooks()
        {
            if (_patchAttempted)
            {
                return _hooksInstalled;
            }

            _patchAttempted = true;
            if (_support == null || !_support.SafeForHarmonyPatches)
            {
                return false;
            }

            try
            {
                Type type = typeof(PlayerArmourSystem);

                // Pairs each armour method with a prefix suited to its result. Bool methods get
                // false when skipped, the damage calculation gets zero, and TryUnequipSlot goes
                // through the break check. The remaining methods use the prefix that sets no
                // result.
                var methods = new[]
                {
                    (
                        AccessTools.Method(
                            type,
                            "EquipToNextAvailableSlot",
                            new[] { typeof(ArmourPiece) }),
                        "BeforeBooleanMutation"
                    ),
                    (
                        AccessTools.Method(
                            type,
                            "EquipToSlot",
                            new[] { typeof(int), typeof(WearableSlots) }),
                        "BeforeBooleanMutation"
                    ),
                    (
                        AccessTools.Method(
                            type,
                            "EquipToSlot",
                            new[] { typeof(ArmourPiece), typeof(WearableSlots) }),
                        "BeforeBooleanMutation"
                    ),
                    (
                        AccessTools.Method(
                            type,
                            "TryUnequipSlot",
                            new[] { typeof(WearableSlots), typeof(bool) }),
                        "BeforeUnequip"
                    ),
                    (
                        AccessTools.Method(
                            type,
                            "CalculateRemainingDamageAfterArmourHit",
                            new[] { typeof(float), typeof(bool) }),
                        "BeforeDamageMutation"
                    ),
                    (
                        AccessTools.Method(
                            type,
                            "WearArmourList",
                            new[] { typeof(Il2CppStructArray<int>) }),
                        "BeforeMutation"
                    ),
                    (
                        AccessTools.Method(
                            type,
                            "Sons_Save_ISaveGameSerializer_Sons_Wearable_Armour_PlayerArmourSystem_PlayerArmourSaveData__OnDeserialize",
                            new[] { typeof(PlayerArmourSystem.PlayerArmourSaveData) }),
                        "BeforeMutation"
                    ),
                    (
                        AccessTools.Method(
                            type,
                            "OnClothingEquippedEvent",
                            new[] { typeof(int), typeof(ItemInstance) }),
                        "BeforeMutation"
                    ),
                    (
                        AccessTools.Method(
                            type,
                            "OnValidate",
                            Type.EmptyTypes),
                        "BeforeMutation"
                    )
                };
                // All methods are resolved before anything is patched, so a missing overload
                // leaves every method unpatched and the install reports failure.
                for (int index = 0; index < methods.Length; index++)
                {
                    if (methods[index].Item1 == null)
                    {
                        throw new MissingMethodException(
                            "A strict combat native armour hook is unavailable.");
                    }
                }

                Harmony harmony = new Harmony(
                    "com.example.sotf.endnightloader.sons-strict-combat-native-armour");

                for (int index = 0; index < methods.Length; index++)
                {
                    // The prefix is given first priority and the shared finalizer last priority.
                    // The prefix hands its entered flag to the finalizer through __state.
                    harmony.Patch(
                        methods[index].Item1,
                        prefix: new HarmonyMethod(
                            typeof(StrictCombatArmourHooks),
                            methods[index].Item2)
                        {
                            priority = Priority.First
                        },
                        finalizer: new HarmonyMethod(
                            typeof(StrictCombatArmourHooks),
                            nameof(AfterMutation))
                        {
                            priority = Priority.Last
                        });
                }

                _hooksInstalled = true;
                return true;
            }
            catch (Exception exception)
            {
                // The warning callback is guarded so that a failing logger cannot turn a failed
                // install into an exception.
                try
                {
                    _warning?.Invoke(
                        "Strict combat native armour hooks unavailable: " +
                        exception.Message);
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Skipping a guarded bool method reports false to its caller.
        /// </summary>
        private static bool BeforeBooleanMutation(
            PlayerArmourSystem __instance,
            bool __runOriginal,
            ref bool __result,
            out bool __state)
        {
            if (EnterMutation(__instance, __runOriginal, out __state))
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// Skipping the damage calculation returns 0.0 as the remaining damage.
        /// </summary>
        private static bool BeforeDamageMutation(
            PlayerArmourSystem __instance,
            bool __runOriginal,
            ref float __result,
            out bool __state)
        {
            if (EnterMutation(__instance, __runOriginal, out __state))
            {
                return true;
            }

            __result = 0.0f;
            return false;
        }

        /// <summary>
        /// __0 and __1 are TryUnequipSlot's slot and destroy arguments, bound by position.
        /// </summary>
        private static bool BeforeUnequip(
            PlayerArmourSystem __instance,
            WearableSlots __0,
            bool __1,
            bool __runOriginal,
            ref bool __result,
            out bool __state)
        {
            if (EnterUnequip(
                    __instance,
                    __0,
                    __1,
                    __runOriginal,
                    out __state))
            {
                return true;
            }

            __result = false;
            return false;
        }

        private static bool BeforeMutation(
            PlayerArmourSystem __instance,
            bool __runOriginal,
            out bool __state) =>
            EnterMutation(__instance, __runOriginal, out __state);

        /// <summary>
        /// Harmony finalizer for every hook; __state is the entered flag set by the matching
        /// prefix.
        /// </summary>
        private static Exception AfterMutation(
            Exception __exception,
            bool __state) =>
            FinishMutation(__state, __exception);

        /// <summary>
        /// Performs one sanctioned destroying unequip of a captured armour piece on a guarded
        /// system. It arms the break fields, then calls TryUnequipSlot, whose prefix admits exactly
        /// that call. Success needs a true native result, a consumed armed entry, intact history, a
        /// live barrier and no hooked call still running.
        /// </summary>
        internal static bool TryBreak(
            StrictCombatArmourBarrier barrier,
            int resourceIndex)
        {
            // resourceIndex must name a piece in the capture's initial state; that piece's Slot
            // selects the slot to unequip.
            if (!OnOwnerThread ||
                !_prepared ||
                !_hooksInstalled ||
                _historyIncomplete ||
                _breakOwner != null ||
                Volatile.Read(ref _mutationDepth) != 0 ||
                barrier == null ||
                barrier.IsRetired ||
                !barrier.Capture.InitialState.TryGetPiece(
                    resourceIndex,
                    out StrictCombatArmourResource resource))
            {
                return false;
            }

            StrictCombatArmourBarrier[] owners = Volatile.Read(ref _owners);
            // The barrier must still be in the published list, and its own TryBeginBreak must
            // accept the index.
            if (Array.IndexOf(owners, barrier) < 0 ||
                !barrier.TryBeginBreak(resourceIndex))
            {
                return false;
            }

            _breakOwner = barrier;
            _breakSlot = resource.Slot;
            _breakConsumed = false;
            try
            {
                // _breakConsumed proves the call passed through EnterUnequip's armed branch;
                // without it, even a true return is reported as failure.
                return barrier.System.TryUnequipSlot(
                           (WearableSlots)resource.Slot,
                           destroy: true) &&
                       _breakConsumed &&
                       !_historyIncomplete &&
                       !barrier.IsRetired &&
                       Volatile.Read(ref _mutationDepth) == 0;
            }
            catch (Exception)
            {
                // After an exception the barrier's state is unknown, so it is retired.
                barrier.Retire();
                return false;
            }
            finally
            {
                // Disarms in every case, so no later unequip can match the armed slot.
                _breakOwner = null;
                _breakConsumed = false;
            }
        }

        /// <summary>
        /// The armed branch admits only the first destroying unequip, at depth zero and from the
        /// owner thread, on the armed system pointer and slot. With slot 3 armed, TryUnequipSlot(3,
        /// true) runs and sets _breakConsumed. A nested TryUnequipSlot(3, true) inside it fails the
        /// consumed and depth checks and falls through to EnterMutation, which blocks it because
        /// the system is guarded.
        /// </summary>
        private static bool EnterUnequip(
            PlayerArmourSystem system,
            WearableSlots slot,
            bool destroy,
            bool runOriginal,
            out bool entered)
        {
            entered = false;
            if (!runOriginal)
            {
                return true;
            }

            StrictCombatArmourBarrier breakOwner = _breakOwner;
            if (OnOwnerThread &&
                breakOwner != null &&
                !_breakConsumed &&
                !_historyIncomplete &&
                !breakOwner.IsRetired &&
                system != null &&
                system.Pointer == breakOwner.SystemPointer &&
                destroy &&
                (int)slot == _breakSlot &&
                Volatile.Read(ref _mutationDepth) == 0)
            {
                _breakConsumed = true;
                Interlocked.Increment(ref _mutationDepth);
                entered = true;
                return true;
            }

            return EnterMutation(system, runOriginal, out entered);
        }

        /// <summary>
        /// Replaces a registered barrier with a new one for a fresh capture and life on the same
        /// native system and stats object. The new array is a clone with the entry swapped at the
        /// same index, so the count is unchanged and no capacity check applies.
        /// </summary>
        internal static bool TryHandoff(
            StrictCombatClient owner,
            StrictCombatArmourBarrier previous,
            StrictCombatLocalArmourBinding capture,
            StrictCombatLifeBarrier life,
            StrictCombatOwnedArmourState owned,
            StrictCombatArmourSnapshot native,
            out StrictCombatArmourBarrier barrier,
            out StrictCombatArmourStatus status)
        {
            barrier = null;
            status = StrictCombatArmourStatus.WrongThread;
            if (!OnOwnerThread)
            {
                return false;
            }

            status = StrictCombatArmourStatus.Unavailable;
            if (!_prepared || !_hooksInstalled)
            {
                return false;
            }

            status = StrictCombatArmourStatus.NativeHistoryIncomplete;
            if (_historyIncomplete)
            {
                return false;
            }

            status = StrictCombatArmourStatus.Busy;
            if (_breakOwner != null ||
                Volatile.Read(ref _mutationDepth) != 0)
            {
                return false;
            }

            bool published = false;
            try
            {
                status = StrictCombatArmourStatus.StaleObservation;
                if (owner == null ||
                    !owner.IsCurrentArmourHandoffContext(
                        previous,
                        capture,
                        life,
                        owned,
                        native))
                {
                    return false;
                }

                StrictCombatArmourBarrier[] copy = Volatile.Read(ref _owners);
                // previous must still be registered and must guard the same system and stats
                // pointers as the new capture; otherwise the status stays StaleObservation.
                int index = Array.IndexOf(copy, previous);
                if (index < 0)
                {
                    return false;
                }

                if (previous.SystemPointer != capture.Original.Native.System.Pointer ||
                    previous.StatsPointer != life.Stats.Pointer)
                {
                    return false;
                }

                barrier = new StrictCombatArmourBarrier(capture, life);
                StrictCombatArmourBarrier[] replacement =
                    (StrictCombatArmourBarrier[])copy.Clone();
                replacement[index] = barrier;
                // Context and array are checked again after the replacement is built and before it
                // is published.
                if (!owner.IsCurrentArmourHandoffContext(
                        previous,
                        capture,
                        life,
                        owned,
                        native) ||
                    copy != Volatile.Read(ref _owners))
                {
                    return false;
                }

                status = StrictCombatArmourStatus.NativeHistoryIncomplete;
                if (_historyIncomplete)
                {
                    return false;
                }

                status = StrictCombatArmourStatus.Busy;
                if (_breakOwner != null ||
                    Volatile.Read(ref _mutationDepth) != 0)
                {
                    return false;
                }

                // Publishes first, then retires the old barrier. If an invalidation reached the
                // new barrier, it is retired as well and the call fails.
                Volatile.Write(ref _owners, replacement);
                published = true;
                previous.Retire();
                if (_historyIncomplete || barrier.IsRetired)
                {
                    barrier.Retire();
                    status = StrictCombatArmourStatus.NativeHistoryIncomplete;
                    return false;
                }
                status = StrictCombatArmourStatus.Success;
                return true;
            }
            catch (Exception)
            {
                // Before publishing nothing has changed, so only a failure after publishing
                // retires both barriers.
                if (published)
                {
                    barrier?.Retire();
                    previous?.Retire();
                }

                status = StrictCombatArmourStatus.Failed;
                return false;
            }
        }
    }
}
