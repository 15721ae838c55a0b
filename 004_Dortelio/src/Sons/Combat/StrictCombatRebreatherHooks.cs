using System;
using System.Threading;
using HarmonyLib;
using Dortelio.Loader;
using Sons.Gameplay;
using TheForest.Utils;
using UdpKit;

namespace Dortelio.Sons.Combat
{
    /// <summary>
    /// Native rebreather custody for the strict combat client: one barrier per rebreather
    /// controller. While a controller is owned, its own per-frame update does not run, because the
    /// server owns the air.
    /// </summary>
    internal static class StrictCombatRebreatherHooks
    {
        /// <summary>
        /// Caps live barriers only. Retired entries are not counted and are dropped by the next
        /// Publish.
        /// </summary>
        private const int MaximumOwners = 32;

        /// <summary>Copy-on-write owner list, read without a lock through Volatile.Read.</summary>
        private static StrictCombatRebreatherBarrier[] _owners =
            Array.Empty<StrictCombatRebreatherBarrier>();

        private static HarmonySupportSnapshot _support;
        private static Action<string> _warning;
        /// <summary>
        /// Zero until Initialize runs. PrepareForNextStart reports Unavailable for that case before
        /// it checks the thread.
        /// </summary>
        private static int _thread;
        private static int _acquireFailureReported;
        private static bool _patchAttempted;
        private static bool _hooksInstalled;
        private static bool _prepared;

        internal static void Initialize(
            HarmonySupportSnapshot support,
            Action<string> warning)
        {
            // Only the first call is honoured, and its thread becomes the owner thread.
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

        internal static StrictCombatRebreatherStatus PrepareForNextStart()
        {
            if (_thread == 0)
            {
                return StrictCombatRebreatherStatus.Unavailable;
            }

            if (!OnOwnerThread)
            {
                return StrictCombatRebreatherStatus.WrongThread;
            }

            try
            {
                UdpSocket socket = BoltCore._udpSocket;
                // Preparation is allowed only outside any world and session.
                if (GameRuntime.State.IsInWorld ||
                    LocalPlayer.IsInWorld ||
                    BoltNetwork.isRunning ||
                    (socket != null &&
                     !socket.WasCollected &&
                     socket.State != UdpSocketState.Shutdown))
                {
                    return StrictCombatRebreatherStatus.AlreadyInWorld;
                }

                if (!InstallHooks())
                {
                    return StrictCombatRebreatherStatus.Unavailable;
                }

                _prepared = true;
                return StrictCombatRebreatherStatus.Success;
            }
            catch (Exception)
            {
                return StrictCombatRebreatherStatus.Failed;
            }
        }

        /// <summary>
        /// Returns the barrier for the capture's rebreather controller, creating and publishing one
        /// when no live barrier holds it. The capture's life barrier must be live and belong to the
        /// capture's owner.
        /// </summary>
        internal static bool TryAcquire(
            StrictCombatLocalRebreather capture,
            out StrictCombatRebreatherBarrier barrier,
            out StrictCombatRebreatherStatus status)
        {
            barrier = null;
            status = StrictCombatRebreatherStatus.WrongThread;
            if (!OnOwnerThread)
            {
                return false;
            }

            status = StrictCombatRebreatherStatus.Unavailable;
            if (!_prepared || !_hooksInstalled)
            {
                return false;
            }

            try
            {
                status = StrictCombatRebreatherStatus.UnsupportedContext;
                if (capture == null || capture.Life == null || capture.Life.IsRetired ||
                    !ReferenceEquals(capture.Life.Owner, capture.Owner))
                {
                    return false;
                }

                StrictCombatRebreatherBarrier[] copy = Volatile.Read(ref _owners);
                int live = 0;
                for (int index = 0; index < copy.Length; index++)
                {
                    StrictCombatRebreatherBarrier candidate = copy[index];
                    if (candidate.IsRetired)
                    {
                        continue;
                    }

                    live++;
                    // Controllers match by native pointer, so a different capture of the same
                    // controller is refused as AlreadyOwned while the old barrier lives.
                    if (candidate.ControllerPointer != capture.Controller.Pointer)
                    {
                        continue;
                    }

                    // The same capture gets its barrier back; anyone else is refused.
                    if (ReferenceEquals(candidate.Capture, capture))
                    {
                        barrier = candidate;
                        status = StrictCombatRebreatherStatus.Success;
                        return true;
                    }

                    status = StrictCombatRebreatherStatus.AlreadyOwned;
                    return false;
                }

                status = StrictCombatRebreatherStatus.CapacityReached;
                if (live >= MaximumOwners)
                {
                    return false;
                }

                barrier = new StrictCombatRebreatherBarrier(capture);
                // A lost compare-exchange discards the new barrier, and _owners keeps the array
                // from the other publish.
                if (!Publish(copy, null, barrier))
                {
                    barrier = null;
                    status = StrictCombatRebreatherStatus.UnsupportedContext;
                    return false;
                }

                status = StrictCombatRebreatherStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                StrictCombatDiagnostics.ReportOnce(
                    ref _acquireFailureReported,
                    "rebreather barrier acquisition",
                    exception);
                barrier = null;
                status = StrictCombatRebreatherStatus.Failed;
                return false;
            }
        }

        /// <summary>
        /// Passes a previous life's rebreather custody to the next life's capture of the same
        /// objects. The previous barrier is retired once the replacement is published.
        /// </summary>
        internal static bool TryHandoff(
            StrictCombatClient owner,
            StrictCombatRebreatherBarrier previous,
            StrictCombatLocalRebreather candidate,
            StrictCombatOwnedRebreatherState air,
            in StrictCombatBinding binding,
            in StrictCombatSnapshot state,
            int frame,
            out StrictCombatRebreatherBarrier replacement,
            out StrictCombatRebreatherStatus status)
        {
            replacement = null;
            status = StrictCombatRebreatherStatus.WrongThread;
            if (!OnOwnerThread)
            {
                return false;
            }

            status = StrictCombatRebreatherStatus.Unavailable;
            if (!_prepared || !_hooksInstalled)
            {
                return false;
            }

            try
            {
                status = StrictCombatRebreatherStatus.UnsupportedContext;
                StrictCombatRebreatherBarrier[] copy = Volatile.Read(ref _owners);
                // previous must still be in the current array, not only unretired, and the
                // candidate must capture the same native controller.
                if (owner == null || previous == null || previous.IsRetired ||
                    !ReferenceEquals(previous.Owner, owner) ||
                    Array.IndexOf(copy, previous) < 0 ||
                    candidate == null ||
                    previous.ControllerPointer != candidate.Controller.Pointer ||
                    !owner.IsCurrentRebreatherHandoffContext(
                        previous, candidate, air, in binding, in state, frame))
                {
                    return false;
                }

                replacement = new StrictCombatRebreatherBarrier(candidate);
                // One swap drops previous and adds replacement, so the published array never holds
                // both. On a lost race, previous stays published and unretired.
                if (!Publish(copy, previous, replacement))
                {
                    replacement = null;
                    return false;
                }

                // The controller pointer is unchanged, so BeforeUpdate keeps skipping the native
                // update across the handoff.
                previous.Retire();
                status = StrictCombatRebreatherStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                StrictCombatDiagnostics.ReportOnce(
                    ref _acquireFailureReported,
                    "rebreather barrier handoff",
                    exception);
                status = StrictCombatRebreatherStatus.Failed;
                return false;
            }
        }

        private static bool OnOwnerThread =>
            Environment.CurrentManagedThreadId == _thread;

        /// <summary>
        /// Publishes a new owner array without retired entries and without removed, plus added.
        /// Fails when another publish happened since copy was read.
        /// </summary>
        private static bool Publish(
            StrictCombatRebreatherBarrier[] copy,
            StrictCombatRebreatherBarrier removed,
            StrictCombatRebreatherBarrier added)
        {
            // With removed null, ReferenceEquals never matches a published entry, so nothing extra
            // is dropped. The capacity covers every entry plus the added one.
            var next = new System.Collections.Generic.List<StrictCombatRebreatherBarrier>(copy.Length + 1);
            foreach (StrictCombatRebreatherBarrier owner in copy)
            {
                if (!owner.IsRetired && !ReferenceEquals(owner, removed))
                {
                    next.Add(owner);
                }
            }

            next.Add(added);
            // ToArray makes a fresh array, so a published array is never changed in place.
            return Interlocked.CompareExchange(ref _owners, next.ToArray(), copy) == copy;
        }

        private static bool InstallHooks()
        {
            // Patching is attempted once per process. Later calls return the first outcome.
            if (_patchAttempted)
            {
                return _hooksInstalled;
            }

            // Set before any check, so a failed attempt, whether from missing support, a missing
            // method or a throwing patch, is not repeated.
            _patchAttempted = true;
            if (_support == null || !_support.SafeForHarmonyPatches)
            {
                return false;
            }

            try
            {
                // Only Update is patched, with a prefix and no finalizer, because nothing is
                // flagged around the call.
                var update = AccessTools.DeclaredMethod(typeof(RebreatherController), "Update")
                    ?? throw new MissingMethodException(
                        "A strict combat native rebreather hook is unavailable.");
                Harmony harmony = new Harmony(
                    "com.solmerel.sotf.endnightloader.sons-strict-combat-native-rebreather");
                harmony.Patch(
                    update,
                    prefix: new HarmonyMethod(typeof(StrictCombatRebreatherHooks), nameof(BeforeUpdate))
                    {
                        priority = Priority.First
                    });
                _hooksInstalled = true;
                return true;
            }
            catch (Exception exception)
            {
                try
                {
                    _warning?.Invoke(
                        "Strict combat native rebreather hooks unavailable: " +
                        exception.Message);
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>An owned controller's native update is skipped; any other runs.</summary>
        private static bool BeforeUpdate(RebreatherController __instance, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix already skipped the update, and it
            // stays skipped.
            if (!__runOriginal)
            {
                return false;
            }

            if (__instance == null)
            {
                return true;
            }

            StrictCombatRebreatherBarrier[] copy = Volatile.Read(ref _owners);
            for (int index = 0; index < copy.Length; index++)
            {
                // Retired barriers stop blocking at once, even before Publish prunes them.
                if (!copy[index].IsRetired && copy[index].ControllerPointer == __instance.Pointer)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
