using System;
using System.Threading;
using UnityEngine;
using HarmonyLib;
using Dortelio.Loader;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UdpKit;

namespace Dortelio.Sons.Combat
{
    /// <summary>
    /// Native life custody for the strict combat client: one barrier per vitals object. While a
    /// barrier holds the local player's stats, the game's own death and dying transitions on them
    /// are refused, because the server decides life and death. Vitals updates, initialisation and
    /// loads are flagged on the owning barrier while they run.
    /// </summary>
    internal static class StrictCombatLifeHooks
    {
        /// <summary>
        /// Caps live barriers only. Retired ones are not counted and drop out of the array the next
        /// time a barrier is published.
        /// </summary>
        private const int MaximumOwners = 32;

        /// <summary>
        /// Copy-on-write owner list: a published array is never changed in place, so every reader
        /// takes one snapshot with Volatile.Read and scans it without a lock.
        /// </summary>
        private static StrictCombatLifeBarrier[] _owners =
            Array.Empty<StrictCombatLifeBarrier>();

        private static HarmonySupportSnapshot _support;
        private static Action<string> _warning;
        /// <summary>
        /// Zero until Initialize runs. PrepareForNextStart reports Unavailable for that case before
        /// it checks the thread.
        /// </summary>
        private static int _thread;
        private static int _acquireFailureReported;
        /// <summary>
        /// Counts InitializeStats calls in progress on any vitals, owned or not. A nested or
        /// parallel call raises it above one, and only the finalizer lowers it.
        /// </summary>
        private static int _initializationDepth;
        private static bool _patchAttempted;
        private static bool _hooksInstalled;
        private static bool _prepared;
        private static bool _breathingPrepared;
        /// <summary>
        /// Written from a hook prefix and read by the owner-thread entry points. Nothing here
        /// clears it, so once it is set every later preparation and acquisition reports a native
        /// transition.
        /// </summary>
        private static volatile bool _transitionObserved;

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

        /// <summary>
        /// Arms life custody for the next world start. The order matters: a running session reports
        /// AlreadyInWorld even if a transition was observed, and hooks are installed only when both
        /// checks pass. Repeating a successful call returns Success again.
        /// </summary>
        internal static StrictCombatLifeStatus PrepareForNextStart()
        {
            if (_thread == 0)
            {
                return StrictCombatLifeStatus.Unavailable;
            }

            if (!OnOwnerThread)
            {
                return StrictCombatLifeStatus.WrongThread;
            }

            try
            {
                if (InWorld())
                {
                    return StrictCombatLifeStatus.AlreadyInWorld;
                }

                if (_transitionObserved)
                {
                    return StrictCombatLifeStatus.NativeTransitionObserved;
                }

                // InstallHooks is shared with breathing preparation, so whichever preparation runs
                // first makes the one patch attempt.
                if (!InstallHooks())
                {
                    return StrictCombatLifeStatus.Unavailable;
                }

                _prepared = true;
                return StrictCombatLifeStatus.Success;
            }
            catch (Exception)
            {
                return StrictCombatLifeStatus.Failed;
            }
        }

        internal static StrictCombatBreathingStatus PrepareBreathingForNextStart()
        {
            if (_thread == 0)
            {
                return StrictCombatBreathingStatus.Unavailable;
            }

            if (!OnOwnerThread)
            {
                return StrictCombatBreathingStatus.WrongThread;
            }

            try
            {
                if (InWorld())
                {
                    return StrictCombatBreathingStatus.AlreadyInWorld;
                }

                if (_transitionObserved)
                {
                    return StrictCombatBreathingStatus.NativeActionObserved;
                }

                if (!InstallHooks())
                {
                    return StrictCombatBreathingStatus.Unavailable;
                }

                _breathingPrepared = true;
                return StrictCombatBreathingStatus.Success;
            }
            catch (Exception)
            {
                return StrictCombatBreathingStatus.Failed;
            }
        }

        /// <summary>
        /// Returns the life barrier for the observed local player's vitals, creating and publishing
        /// one when no live barrier holds them. The observation must come from this frame, belong
        /// to owner and show an Alive server life. With requireCompletedInitialization set, any
        /// vitals initialisation in progress refuses the call.
        /// </summary>
        internal static bool TryAcquire(
            StrictCombatClient owner,
            StrictCombatLocalSnapshot observation,
            bool requireCompletedInitialization,
            out StrictCombatLifeBarrier barrier,
            out StrictCombatLifeStatus status)
        {
            barrier = null;
            status = StrictCombatLifeStatus.WrongThread;
            if (!OnOwnerThread)
            {
                return false;
            }

            // status is set before each check, so a false return carries the reason of the check
            // that failed.
            status = StrictCombatLifeStatus.Unavailable;
            if (!_prepared || !_hooksInstalled)
            {
                return false;
            }

            status = StrictCombatLifeStatus.NativeTransitionObserved;
            if (_transitionObserved)
            {
                return false;
            }

            status = StrictCombatLifeStatus.NativeInitializationPending;
            if (requireCompletedInitialization && Volatile.Read(ref _initializationDepth) != 0)
            {
                return false;
            }

            try
            {
                status = StrictCombatLifeStatus.StaleObservation;
                // observation.Frame must equal Time.frameCount, so a snapshot kept for even one
                // frame is stale here.
                if (owner == null || observation == null ||
                    !ReferenceEquals(observation.Owner, owner) ||
                    observation.Player == null ||
                    observation.Frame != Time.frameCount ||
                    observation.ServerState.LifeStage != StrictCombatLifeStage.Alive)
                {
                    return false;
                }

                status = StrictCombatLifeStatus.NativeStateUnavailable;
                if (!observation.Player.TryGetLifeBarrierObjects(
                        out PlayerStats stats,
                        out global::Sons.Multiplayer.MultiplayerRespawnTimer timer,
                        out Vitals vitals,
                        out global::Sons.StatSystem.HealthStat health,
                        out global::Sons.StatSystem.SicknessStat sickness))
                {
                    return false;
                }

                // One snapshot serves both the scan and the publish below, so the compare-exchange
                // fails if any other publish landed in between.
                StrictCombatLifeBarrier[] copy = Volatile.Read(ref _owners);
                int live = 0;
                for (int index = 0; index < copy.Length; index++)
                {
                    StrictCombatLifeBarrier candidate = copy[index];
                    if (candidate.IsRetired)
                    {
                        continue;
                    }

                    live++;
                    // Vitals are matched by native pointer, so two managed wrappers of the same
                    // native object count as one owner.
                    if (candidate.Vitals.Pointer != vitals.Pointer)
                    {
                        continue;
                    }

                    // An exact owner, player and life match returns the existing barrier, so a
                    // repeated call is idempotent. Any other live owner of these vitals blocks.
                    if (ReferenceEquals(candidate.Owner, owner) &&
                        ReferenceEquals(candidate.Player, observation.Player) &&
                        candidate.LifeGeneration == observation.ServerState.LifeGeneration)
                    {
                        barrier = candidate;
                        status = StrictCombatLifeStatus.Success;
                        return true;
                    }

                    status = StrictCombatLifeStatus.AlreadyOwned;
                    return false;
                }

                status = StrictCombatLifeStatus.CapacityReached;
                // The cap counts live entries, not copy.Length. With 32 live barriers and 5
                // retired ones, acquisition is refused although the array holds 37.
                if (live >= MaximumOwners)
                {
                    return false;
                }

                barrier = new StrictCombatLifeBarrier(
                    owner,
                    observation.Player,
                    stats,
                    timer,
                    vitals,
                    health,
                    sickness,
                    observation.ServerState.LifeGeneration);
                // Retired barriers are dropped when a new one is published.
                StrictCombatLifeBarrier[] replacement = new StrictCombatLifeBarrier[live + 1];
                // The second pass copies the same non-retired entries the first pass counted,
                // filling indices 0 to live - 1, and the new barrier takes index live.
                int next = 0;
                for (int index = 0; index < copy.Length; index++)
                {
                    if (!copy[index].IsRetired)
                    {
                        replacement[next++] = copy[index];
                    }
                }

                replacement[next] = barrier;
                status = StrictCombatLifeStatus.Busy;
                // A lost race leaves _owners untouched and discards the new barrier unpublished.
                if (Interlocked.CompareExchange(ref _owners, replacement, copy) != copy)
                {
                    barrier = null;
                    return false;
                }

                status = StrictCombatLifeStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                StrictCombatDiagnostics.ReportOnce(
                    ref _acquireFailureReported,
                    "life barrier acquisition",
                    exception);
                barrier = null;
                status = StrictCombatLifeStatus.Failed;
                return false;
            }
        }

        /// <summary>
        /// Publishes a breathing barrier on its life barrier, replacing previous (null for a first
        /// acquisition, the previous life's barrier for a handoff). The client's acquisition
        /// context is checked before and after publishing.
        /// </summary>
        internal static bool TryAcquireBreathing(
            StrictCombatBreathingBarrier replacement,
            StrictCombatBreathingBarrier previous,
            in StrictCombatBinding binding,
            in StrictCombatSnapshot state,
            StrictCombatOwnedBreathingState breathing,
            int frame,
            out StrictCombatBreathingStatus status)
        {
            status = StrictCombatBreathingStatus.WrongThread;
            if (!OnOwnerThread)
            {
                return false;
            }

            status = StrictCombatBreathingStatus.Unavailable;
            if (!_breathingPrepared || !_hooksInstalled || replacement == null)
            {
                return false;
            }

            status = StrictCombatBreathingStatus.NativeActionObserved;
            if (_transitionObserved)
            {
                return false;
            }

            status = StrictCombatBreathingStatus.UnsupportedContext;
            StrictCombatLifeBarrier life = replacement.Life;
            // The life barrier must still be in the current owner array, not only unretired, and
            // the replacement's native objects must still be current.
            if (life == null || life.IsRetired ||
                Array.IndexOf(Volatile.Read(ref _owners), life) < 0 ||
                !replacement.NativeObjectsCurrent() ||
                !life.Owner.IsCurrentBreathingAcquisition(
                    replacement, previous, in binding, in state, breathing, frame))
            {
                return false;
            }

            status = StrictCombatBreathingStatus.AlreadyOwned;
            if (!life.TryPublishBreathing(previous, replacement))
            {
                return false;
            }

            // previous is retired only after publication succeeds, so a refused publish leaves it
            // in place.
            previous?.Retire();
            // Published before verification. From here on, a failure retires the replacement.
            if (life.IsRetired ||
                !life.Owner.IsCurrentBreathingOperation(replacement, in binding, in state, breathing, frame))
            {
                // previous was already retired above, so after this failure both previous and
                // replacement are retired.
                replacement.Retire();
                status = StrictCombatBreathingStatus.UnsupportedContext;
                return false;
            }

            status = StrictCombatBreathingStatus.Success;
            return true;
        }

        /// <summary>
        /// The equipment pose of a downed owned life may be set only while its barrier is current
        /// and no hooked vitals call is running on it.
        /// </summary>
        internal static bool TryOwnEquipmentPose(
            StrictCombatLifeBarrier barrier,
            PlayerInventory inventory,
            global::Sons.Player.InventoryProps props,
            Animator animator)
        {
            // The final check ties the animator to the owned stats by native pointer. A null stats
            // animator makes that comparison false.
            return OnOwnerThread && _hooksInstalled && barrier != null && !barrier.IsRetired &&
                Array.IndexOf(Volatile.Read(ref _owners), barrier) >= 0 &&
                !barrier.UpdatingVitals && !barrier.InitializingVitals && !barrier.LoadingVitals &&
                Live(inventory) && Live(props) && Live(animator) &&
                Live(barrier.Stats) && barrier.Stats._animator?.Pointer == animator.Pointer;
        }

        /// <summary>True while a live barrier holds these vitals; consumption then stays off them.</summary>
        internal static bool HasConsumptionHealthOwner(Vitals vitals)
        {
            // Retired barriers are skipped, so custody over consumption ends as soon as the
            // barrier retires, before it is pruned.
            return vitals != null && FindOwner(vitals.Pointer) != null;
        }

        /// <summary>The consumption writer's stat write. A missing stat is left alone.</summary>
        internal static void WriteConsumptionStat(global::Sons.StatSystem.Stat stat, float value)
        {
            // A stat whose native object was collected is skipped, as well as a null one.
            if (stat != null && !stat.WasCollected)
            {
                stat._currentValue = value;
            }
        }

        private static bool OnOwnerThread =>
            Environment.CurrentManagedThreadId == _thread;

        /// <summary>
        /// Unity's implicit bool is false for a destroyed object even when the managed reference is
        /// not null.
        /// </summary>
        private static bool Live(UnityEngine.Object value) =>
            value != null && !value.WasCollected && value;

        private static bool InWorld()
        {
            // A UDP socket that exists and has not reached Shutdown counts as in world, so such a
            // session blocks preparation.
            UdpSocket socket = BoltCore._udpSocket;
            // Preparation is allowed only outside any world and session.
            return GameRuntime.State.IsInWorld ||
                LocalPlayer.IsInWorld ||
                BoltNetwork.isRunning ||
                (socket != null &&
                 !socket.WasCollected &&
                 socket.State != UdpSocketState.Shutdown);
        }

        /// <summary>
        /// TryAcquire admits at most one live barrier per vitals pointer, so the first live match
        /// is the owner.
        /// </summary>
        private static StrictCombatLifeBarrier FindOwner(IntPtr vitalsPointer)
        {
            StrictCombatLifeBarrier[] copy = Volatile.Read(ref _owners);
            for (int index = 0; index < copy.Length; index++)
            {
                if (!copy[index].IsRetired && copy[index].Vitals.Pointer == vitalsPointer)
                {
                    return copy[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Uniqueness is kept on vitals, not stats. This returns the first live barrier whose stats
        /// pointer matches.
        /// </summary>
        private static StrictCombatLifeBarrier FindStatsOwner(PlayerStats stats)
        {
            if (stats == null)
            {
                return null;
            }

            StrictCombatLifeBarrier[] copy = Volatile.Read(ref _owners);
            for (int index = 0; index < copy.Length; index++)
            {
                if (!copy[index].IsRetired && copy[index].Stats.Pointer == stats.Pointer)
                {
                    return copy[index];
                }
            }

            return null;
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
                Type stats = typeof(PlayerStats);
                Type vitals = typeof(Vitals);
                // Death and dying methods get only a prefix. The vitals update, initialisation and
                // load also get a finalizer, so the flag set in the prefix is cleared even when
                // the original throws.
                var methods = new[]
                {
                    (AccessTools.DeclaredMethod(stats, "CheckDeath"), nameof(BeforeTransition), (string)null),
                    (AccessTools.DeclaredMethod(stats, "StartDeathRoutine"), nameof(BeforeTransition), null),
                    (AccessTools.DeclaredMethod(stats, "DoBasicDeath"), nameof(BeforeTransition), null),
                    (AccessTools.DeclaredMethod(stats, "CheckFirstDeathRoutine"), nameof(BeforeTransition), null),
                    (AccessTools.DeclaredMethod(stats, "KillPlayer"), nameof(BeforeTransition), null),
                    (AccessTools.DeclaredMethod(stats, "KillPlayerWithRespawnPrompt"), nameof(BeforeTransition), null),
                    (AccessTools.DeclaredMethod(stats, "SetDyingState"), nameof(BeforeTransition), null),
                    (AccessTools.DeclaredMethod(vitals, "Update"), nameof(BeforeVitalsUpdate), nameof(AfterVitalsUpdate)),
                    (AccessTools.DeclaredMethod(vitals, "InitializeStats"), nameof(BeforeVitalsInitialize), nameof(AfterVitalsInitialize)),
                    (AccessTools.DeclaredMethod(stats, "LoadSlotActivated"), nameof(BeforeVitalsLoad), nameof(AfterVitalsLoad))
                };
                // Every target is resolved before any patch is applied.
                for (int index = 0; index < methods.Length; index++)
                {
                    if (methods[index].Item1 == null)
                    {
                        throw new MissingMethodException(
                            "A strict combat native life hook is unavailable.");
                    }
                }

                Harmony harmony = new Harmony(
                    "com.solmerel.sotf.endnightloader.sons-strict-combat-native-life");
                for (int index = 0; index < methods.Length; index++)
                {
                    // Prefixes at Priority.First run ahead of other Harmony prefixes, so the
                    // ownership check sees the call first. Finalizers at Priority.Last run after
                    // other finalizers.
                    harmony.Patch(
                        methods[index].Item1,
                        prefix: new HarmonyMethod(typeof(StrictCombatLifeHooks), methods[index].Item2)
                        {
                            priority = Priority.First
                        },
                        finalizer: methods[index].Item3 == null
                            ? null
                            : new HarmonyMethod(typeof(StrictCombatLifeHooks), methods[index].Item3)
                            {
                                priority = Priority.Last
                            });
                }

                _hooksInstalled = true;
                return true;
            }
            catch (Exception exception)
            {
                // The warning callback is guarded so a throwing callback cannot escape, and the
                // result is false either way.
                try
                {
                    _warning?.Invoke(
                        "Strict combat native life hooks unavailable: " +
                        exception.Message);
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// A native death or dying transition on owned stats is refused. One on stats nobody owns
        /// runs, and once preparation happened it is remembered, because a life barrier taken
        /// after it would not match the native state.
        /// </summary>
        private static bool BeforeTransition(PlayerStats __instance, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix already skipped the method. It stays
            // skipped and is not recorded as an observed transition.
            if (!__runOriginal)
            {
                return false;
            }

            try
            {
                if (FindStatsOwner(__instance) != null)
                {
                    return false;
                }

                // Before preparation, or while no barrier was ever published, transitions run
                // unrecorded. Length counts retired entries too, so a retired barrier that was not
                // yet pruned still makes an unowned transition count as observed.
                if (_prepared && Volatile.Read(ref _owners).Length != 0)
                {
                    _transitionObserved = true;
                }

                return true;
            }
            catch (Exception)
            {
                // Ownership cannot be read, so the transition is refused while any owner exists.
                return Volatile.Read(ref _owners).Length == 0;
            }
        }

        /// <summary>
        /// The owner is looked up once before the original runs and handed to the finalizer through
        /// __state, so a barrier published during the update is neither flagged nor retired by it.
        /// </summary>
        private static void BeforeVitalsUpdate(Vitals __instance, out StrictCombatLifeBarrier __state)
        {
            __state = __instance == null ? null : FindOwner(__instance.Pointer);
            if (__state != null)
            {
                __state.UpdatingVitals = true;
            }
        }

        /// <summary>
        /// Returning __exception rethrows it unchanged, and returning null would swallow it.
        /// </summary>
        private static Exception AfterVitalsUpdate(Exception __exception, StrictCombatLifeBarrier __state)
        {
            if (__state != null)
            {
                __state.UpdatingVitals = false;
                // An update that threw may have left the owned vitals half changed.
                if (__exception != null)
                {
                    __state.Retire();
                }
            }

            return __exception;
        }

        private static void BeforeVitalsInitialize(Vitals __instance, out StrictCombatLifeBarrier __state)
        {
            // Raised before the owner lookup and for unowned vitals too, so TryAcquire with
            // requireCompletedInitialization refuses while any initialisation runs.
            Interlocked.Increment(ref _initializationDepth);
            __state = __instance == null ? null : FindOwner(__instance.Pointer);
            if (__state != null)
            {
                __state.InitializingVitals = true;
            }
        }

        private static Exception AfterVitalsInitialize(Exception __exception, StrictCombatLifeBarrier __state)
        {
            // Lowered in the finalizer, so the depth stays balanced when InitializeStats throws.
            Interlocked.Decrement(ref _initializationDepth);
            if (__state != null)
            {
                __state.InitializingVitals = false;
                // Initialising owned vitals resets them, so the barrier no longer matches them.
                __state.Retire();
            }

            return __exception;
        }

        private static void BeforeVitalsLoad(PlayerStats __instance, out StrictCombatLifeBarrier __state)
        {
            // Loads are hooked on PlayerStats, so the owner is found by stats pointer, not by
            // vitals.
            __state = FindStatsOwner(__instance);
            if (__state != null)
            {
                __state.LoadingVitals = true;
            }
        }

        private static Exception AfterVitalsLoad(Exception __exception, StrictCombatLifeBarrier __state)
        {
            if (__state != null)
            {
                __state.LoadingVitals = false;
                // A load replaces the native values the barrier was taken on.
                __state.Retire();
            }

            return __exception;
        }
    }
}
