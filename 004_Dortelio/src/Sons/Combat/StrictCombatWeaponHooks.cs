using System;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using Dortelio.Loader;
using Sons.Weapon;
using TheForest.Utils;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons.Combat
{
    /// <summary>
    /// Native weapon custody for the strict combat client: one barrier per ranged weapon, plus the
    /// equipment seams the client's staged pistol runs through. The enable and update hooks of a
    /// ranged weapon controller hand each call to the activation that owns that controller, which
    /// checks it is still current; a controller whose activation refuses does not run natively.
    /// </summary>
    internal static class StrictCombatWeaponHooks
    {
        /// <summary>
        /// The cap counts live barriers only. Retired barriers are dropped from the new array
        /// whenever a barrier is added, so with 32 live barriers a 33rd capture is refused with
        /// CapacityReached.
        /// </summary>
        private const int MaximumOwners = 32;

        /// <summary>Copy-on-write owner list, read without a lock through Volatile.Read.</summary>
        private static StrictCombatWeaponBarrier[] _owners =
            Array.Empty<StrictCombatWeaponBarrier>();

        // Equipment seams; touched on the owner thread only.
        private static readonly List<StrictCombatEquipmentActivation> Activations = new();
        private static readonly List<StrictCombatEquipmentAnimation> Animations = new();
        /// <summary>
        /// Entries leave this list only when PrepareForNextStart clears it, so a native weapon
        /// taken over once stays refused until the next start.
        /// </summary>
        private static readonly List<StrictCombatLocalWeapon> SuppressedCleanups = new();

        private static HarmonySupportSnapshot _support;
        private static Action<string> _warning;
        /// <summary>
        /// Zero means Initialize has not run, and PrepareForNextStart then reports Unavailable.
        /// </summary>
        private static int _thread;
        private static int _acquireFailureReported;
        /// <summary>
        /// Kept apart from _hooksInstalled so that a failed or unsupported patch attempt is
        /// remembered and never retried.
        /// </summary>
        private static bool _patchAttempted;
        private static bool _hooksInstalled;
        /// <summary>
        /// Only a successful PrepareForNextStart sets this. TryAcquire and TryReserveEquipment
        /// refuse until then, while the other seams check only that the hooks are installed.
        /// </summary>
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

        internal static StrictCombatWeaponStatus PrepareForNextStart()
        {
            if (_thread == 0)
            {
                return StrictCombatWeaponStatus.Unavailable;
            }

            if (!OnOwnerThread)
            {
                return StrictCombatWeaponStatus.WrongThread;
            }

            try
            {
                // The socket is read once so the null, collected and state checks all look at the
                // same object.
                UdpSocket socket = BoltCore._udpSocket;
                // Preparation is allowed only outside any world and session.
                if (GameRuntime.State.IsInWorld ||
                    LocalPlayer.IsInWorld ||
                    BoltNetwork.isRunning ||
                    (socket != null &&
                     !socket.WasCollected &&
                     socket.State != UdpSocketState.Shutdown))
                {
                    return StrictCombatWeaponStatus.AlreadyInWorld;
                }

                // If patching is unavailable, the seam lists and _prepared are left as they were.
                if (!InstallHooks())
                {
                    return StrictCombatWeaponStatus.Unavailable;
                }

                // A new start begins with no seams from an earlier session.
                Activations.Clear();
                Animations.Clear();
                SuppressedCleanups.Clear();
                _prepared = true;
                return StrictCombatWeaponStatus.Success;
            }
            catch (Exception)
            {
                // Exceptions from reading world or network state end here as Failed. InstallHooks
                // catches its own, so patching problems come back as Unavailable instead.
                return StrictCombatWeaponStatus.Failed;
            }
        }

        internal static bool TryAcquire(
            StrictCombatLocalWeapon capture,
            out StrictCombatWeaponBarrier barrier,
            out StrictCombatWeaponStatus status)
        {
            barrier = null;
            // Each stage sets status before its checks, so an early return carries the status of
            // the stage that refused.
            status = StrictCombatWeaponStatus.WrongThread;
            if (!OnOwnerThread)
            {
                return false;
            }

            status = StrictCombatWeaponStatus.Unavailable;
            if (!_prepared || !_hooksInstalled)
            {
                return false;
            }

            try
            {
                status = StrictCombatWeaponStatus.UnsupportedContext;
                // The life must still be active and belong to the capture's owner, and the native
                // weapon must be live.
                if (capture == null || capture.Life == null || capture.Life.IsRetired ||
                    !ReferenceEquals(capture.Life.Owner, capture.Owner) || !Live(capture.Weapon))
                {
                    return false;
                }

                // This array is also the comparand of the CompareExchange below. A write to
                // _owners in between makes this attempt fail instead of being overwritten.
                StrictCombatWeaponBarrier[] copy = Volatile.Read(ref _owners);
                var next = new List<StrictCombatWeaponBarrier>(copy.Length + 1);
                for (int index = 0; index < copy.Length; index++)
                {
                    StrictCombatWeaponBarrier candidate = copy[index];
                    // Pruning takes effect only when a new array is published. An early return
                    // discards next together with what it pruned.
                    if (candidate.IsRetired)
                    {
                        continue;
                    }

                    next.Add(candidate);
                    // Barriers are matched by native weapon pointer, so two managed wrappers of
                    // one native weapon count as the same weapon.
                    if (candidate.Capture.Weapon.Pointer != capture.Weapon.Pointer)
                    {
                        continue;
                    }

                    // The same capture, or a capture of the same native objects for the same
                    // owner and life, keeps the barrier it has; anyone else is refused.
                    if (ReferenceEquals(candidate.Capture, capture) ||
                        (ReferenceEquals(candidate.Owner, capture.Owner) &&
                         ReferenceEquals(candidate.Capture.Life, capture.Life) &&
                         candidate.Capture.MatchesNativeObjects(capture)))
                    {
                        barrier = candidate;
                        status = StrictCombatWeaponStatus.Success;
                        return true;
                    }

                    status = StrictCombatWeaponStatus.AlreadyOwned;
                    return false;
                }

                status = StrictCombatWeaponStatus.CapacityReached;
                if (next.Count >= MaximumOwners)
                {
                    return false;
                }

                barrier = new StrictCombatWeaponBarrier(capture);
                next.Add(barrier);
                // A lost CompareExchange is reported as UnsupportedContext. The new barrier is
                // discarded and there is no retry.
                status = StrictCombatWeaponStatus.UnsupportedContext;
                if (Interlocked.CompareExchange(ref _owners, next.ToArray(), copy) != copy)
                {
                    barrier = null;
                    return false;
                }

                status = StrictCombatWeaponStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                StrictCombatDiagnostics.ReportOnce(
                    ref _acquireFailureReported,
                    "weapon barrier acquisition",
                    exception);
                barrier = null;
                status = StrictCombatWeaponStatus.Failed;
                return false;
            }
        }

        /// <summary>
        /// Takes custody of a staged pistol: the controller and weapon of the staged clone, with the
        /// ammunition it starts with, under the source's current binding and snapshot.
        /// </summary>
        internal static bool TryReserveEquipment(
            StrictCombatLocalWeapon source,
            StrictCombatEquipmentPrefab stage,
            StrictCombatEquipmentTransfer transfer,
            out StrictCombatPreparedEquipment reservation)
        {
            reservation = null;
            if (!OnOwnerThread || !_prepared || !_hooksInstalled || source == null ||
                stage == null || transfer == null || !Live(stage.Clone) ||
                source.Life == null || source.Life.IsRetired)
            {
                return false;
            }

            RangedWeaponController controller = stage.Clone.GetComponent<RangedWeaponController>();
            RangedWeapon weapon = stage.Clone.GetComponent<RangedWeapon>();
            // The stage needs live controller and weapon components with ammunition. The owner's
            // snapshot must belong to the source's current life generation, so a snapshot from an
            // earlier life is refused.
            if (!Live(controller) || !Live(weapon) || weapon._ammo == null ||
                !source.Owner.TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) ||
                state.LifeGeneration != source.Life.LifeGeneration)
            {
                return false;
            }

            // Nothing is added to the seam lists here. The reservation only records these objects
            // and the binding and snapshot read above.
            reservation = new StrictCombatPreparedEquipment(
                source, stage, transfer, controller, weapon, weapon._ammo, in binding, in state);
            return true;
        }

        /// <summary>Registers the activation that owns its controller's enable and update calls.</summary>
        internal static bool TryOwnEquipmentActivation(StrictCombatEquipmentActivation activation)
        {
            if (!OnOwnerThread || !_hooksInstalled || activation == null || !Live(activation.Controller))
            {
                return false;
            }

            // Uncertain or released activations are pruned first, so they no longer block a new
            // activation for the same controller.
            Activations.RemoveAll(existing => existing.IsUncertain || existing.ReleaseAttempted);
            foreach (StrictCombatEquipmentActivation existing in Activations)
            {
                if (existing.Controller.Pointer == activation.Controller.Pointer)
                {
                    // Registering the same activation again returns true. A different activation
                    // for a controller that is already owned returns false and is not added.
                    return ReferenceEquals(existing, activation);
                }
            }

            Activations.Add(activation);
            return true;
        }

        /// <summary>Registers the animation link for its sync object; one owner per sync.</summary>
        internal static bool TryOwnEquipmentAnimation(StrictCombatEquipmentAnimation animation)
        {
            if (!OnOwnerThread || !_hooksInstalled || animation == null || !Live(animation.Sync))
            {
                return false;
            }

            // Same rule as for activations: uncertain or detached links are pruned first, and a
            // second link for one sync pointer is refused.
            Animations.RemoveAll(existing => existing.IsUncertain || existing.IsDetached);
            foreach (StrictCombatEquipmentAnimation existing in Animations)
            {
                if (existing.Sync.Pointer == animation.Sync.Pointer)
                {
                    return ReferenceEquals(existing, animation);
                }
            }

            Animations.Add(animation);
            return true;
        }

        /// <summary>
        /// Takes over the native cleanup of a held weapon that the life stash moves away. Only a
        /// weapon held under a live barrier of its life can be taken over, and only once.
        /// </summary>
        internal static bool TrySuppressCleanup(StrictCombatLocalWeapon weapon)
        {
            if (!OnOwnerThread || !_hooksInstalled || weapon == null || weapon.Life == null ||
                weapon.Life.IsRetired || !Live(weapon.Weapon))
            {
                return false;
            }

            // Nothing is pruned here, so a second request for the same native weapon returns
            // false, even with the same capture object.
            foreach (StrictCombatLocalWeapon existing in SuppressedCleanups)
            {
                if (existing.Weapon.Pointer == weapon.Weapon.Pointer)
                {
                    return false;
                }
            }

            SuppressedCleanups.Add(weapon);
            return true;
        }

        private static bool OnOwnerThread =>
            Environment.CurrentManagedThreadId == _thread;

        private static bool Live(UnityEngine.Object value) =>
            value != null && !value.WasCollected && value;

        /// <summary>
        /// Matches by native controller pointer. Uncertain or released activations are pruned only
        /// on registration, so one can still be found here, and its TryEnterEnable or
        /// TryEnterUpdate then decides.
        /// </summary>
        private static StrictCombatEquipmentActivation FindActivation(HeldControllerBase controller)
        {
            if (controller == null)
            {
                return null;
            }

            foreach (StrictCombatEquipmentActivation activation in Activations)
            {
                if (activation.Controller.Pointer == controller.Pointer)
                {
                    return activation;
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

            _patchAttempted = true;
            if (_support == null || !_support.SafeForHarmonyPatches)
            {
                return false;
            }

            try
            {
                // Each entry holds the target, the prefix name and the finalizer name. OnEnable is
                // patched where RangedWeaponController declares it and where HeldControllerBase
                // declares it, and the derived flag tells the activation which one is entering.
                var methods = new[]
                {
                    (AccessTools.DeclaredMethod(typeof(RangedWeaponController), "OnEnable"), nameof(BeforeDerivedEnable), nameof(AfterEnable)),
                    (AccessTools.DeclaredMethod(typeof(HeldControllerBase), "OnEnable"), nameof(BeforeBaseEnable), nameof(AfterEnable)),
                    (AccessTools.DeclaredMethod(typeof(RangedWeaponController), "Update"), nameof(BeforeUpdate), nameof(AfterUpdate))
                };
                // Every target is resolved before any patch is applied.
                for (int index = 0; index < methods.Length; index++)
                {
                    if (methods[index].Item1 == null)
                    {
                        // Throwing here jumps straight to the catch, so a missing target leaves
                        // every method unpatched and _hooksInstalled false.
                        throw new MissingMethodException(
                            "A strict combat native weapon hook is unavailable.");
                    }
                }

                Harmony harmony = new Harmony(
                    "com.solmerel.sotf.endnightloader.sons-strict-combat-native-weapon");
                for (int index = 0; index < methods.Length; index++)
                {
                    // Priority.First makes this prefix decide before any other prefix.
                    // Priority.Last makes this finalizer see the outcome after the other
                    // finalizers.
                    harmony.Patch(
                        methods[index].Item1,
                        prefix: new HarmonyMethod(typeof(StrictCombatWeaponHooks), methods[index].Item2)
                        {
                            priority = Priority.First
                        },
                        finalizer: new HarmonyMethod(typeof(StrictCombatWeaponHooks), methods[index].Item3)
                        {
                            priority = Priority.Last
                        });
                }

                // This is set only after all three patches were applied without an exception.
                _hooksInstalled = true;
                return true;
            }
            catch (Exception exception)
            {
                // A throwing warning callback is ignored, so InstallHooks still returns false
                // rather than throwing.
                try
                {
                    _warning?.Invoke(
                        "Strict combat native weapon hooks unavailable: " +
                        exception.Message);
                }
                catch
                {
                }

                return false;
            }
        }

        private static bool BeforeDerivedEnable(RangedWeaponController __instance, bool __runOriginal, out StrictCombatEquipmentActivation __state) =>
            EnterEnable(__instance, true, __runOriginal, out __state);

        private static bool BeforeBaseEnable(HeldControllerBase __instance, bool __runOriginal, out StrictCombatEquipmentActivation __state) =>
            EnterEnable(__instance, false, __runOriginal, out __state);

        /// <summary>
        /// A controller without an owning activation enables as usual. An owned one enables only
        /// when its activation admits the call.
        /// </summary>
        private static bool EnterEnable(HeldControllerBase controller, bool derived, bool runOriginal, out StrictCombatEquipmentActivation state)
        {
            state = null;
            // Another prefix has already skipped the original. Returning false keeps it skipped,
            // and the null state keeps the finalizer from ending anything.
            if (!runOriginal)
            {
                return false;
            }

            StrictCombatEquipmentActivation activation = FindActivation(controller);
            if (activation == null)
            {
                // A controller with no owning activation runs natively, untouched.
                return true;
            }

            if (!activation.TryEnterEnable(derived))
            {
                // A refused call skips the original and leaves state null, so EndEnable is never
                // called for an enable that did not enter.
                return false;
            }

            // The finalizer receives this activation through __state. Every admitted enter is then
            // paired with one end call, even when the original throws.
            state = activation;
            return true;
        }

        private static Exception AfterEnable(Exception __exception, StrictCombatEquipmentActivation __state)
        {
            __state?.EndEnable(__exception);
            // Returning the exception unchanged lets it propagate as it would without this
            // finalizer. Null means the original completed.
            return __exception;
        }

        private static bool BeforeUpdate(RangedWeaponController __instance, bool __runOriginal, out StrictCombatEquipmentActivation __state)
        {
            // Mirrors EnterEnable for Update: skipped originals stay skipped, unowned controllers
            // run natively, and only an admitted update reaches the finalizer.
            __state = null;
            if (!__runOriginal)
            {
                return false;
            }

            StrictCombatEquipmentActivation activation = FindActivation(__instance);
            if (activation == null)
            {
                return true;
            }

            if (!activation.TryEnterUpdate())
            {
                return false;
            }

            __state = activation;
            return true;
        }

        private static Exception AfterUpdate(Exception __exception, StrictCombatEquipmentActivation __state)
        {
            __state?.EndUpdate(__exception);
            return __exception;
        }
    }
}
