/*
 * Intercepts a set of golf cart controller methods through Harmony and routes each call to
 * whichever lease owns that cart: a driver authority registered here, a player proxy authority, or
 * a passenger authority. The registry is a copy-on-write array published with volatile reads and
 * writes, so lookups walk a snapshot while Add and Remove replace the array whole. Qualify builds
 * the method list and Patch attaches the matching prefixes, postfixes and finalizers. The hooks
 * then either skip the native method with a forced result, or let it run and report its outcome to
 * the leases afterwards. The same file also holds the suspend, restore and resume steps of a cart
 * writer hold, plus capture and restore of water sensor and timer state, each checked by reading
 * fields back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Endnight.Utilities;
using Endnight.Utilities.Timer;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSystem.Collections;
using Il2CppSystem.Runtime.Serialization;
using RedLoader;
using Sons.Areas;
using Sons.Gameplay;
using Sons.Gameplay.Swimming;
using Sons.Inventory;
using Sons.Physics;
using Sons.Save;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Dortelio.Sons
{
    public static partial class VehiclePreservation
    {
        /// <summary>
        /// Stateless apart from _active; every hook resolves its lease by looking up the
        /// intercepted cart.
        /// </summary>
        private static class CartDriverAuthorityHooks
        {
            /// <summary>
            /// Never mutated in place, so a reader holding an old array keeps a consistent view.
            /// Add caps it at 64 entries.
            /// </summary>
            private static CartDriverAuthority[] _active = [];

            /// <summary>
            /// Only the methods in the returned array reach the caller; the two leading Qualify
            /// calls are evaluated and their results dropped. The MoveNext entry belongs to the
            /// enumerator type nested in GolfCartController, which Patch treats specially by name.
            /// </summary>
            internal static MethodInfo[] Qualify()
            {
                CartWriterHooks.Qualify(typeof(GolfCartController),
                    "UpdateSteeringFactor", typeof(void), 54306608, 240,
                    "D3AFC01EAB9E8794BBA374628396753B24B1B68F7E51597C80156103CCB99C7E");
                CartWriterHooks.Qualify(typeof(GolfCartController),
                    "GetPlayerSeatPositionAndRotation", typeof(void), 54311664, 208,
                    "75036EFD34ED7F90C51ED0194593D0BFC26C131169A79F6BB81AAC18ABE7556C",
                    typeof(float), typeof(Vector3).MakeByRefType(),
                    typeof(Quaternion).MakeByRefType(), typeof(int));
                return
                [
                    CartWriterHooks.Qualify(typeof(GolfCartController._DelayedFixPlayerProxyRotation_d__270),
                        nameof(GolfCartController._DelayedFixPlayerProxyRotation_d__270.MoveNext),
                        typeof(bool), 54353840, 544,
                        "B499DA3F37CD163ED6C8B1A1FA69AAB3EBB75E6F62C6DF0BFAD6B947B6C7C39A"),
                    Method(nameof(GolfCartController.DelayedFixPlayerProxyRotation),
                        typeof(IEnumerator), 54331168, 256,
                        "DA2727B43DBB186D4C35721BE79C1B412239513A3B035F72DEA90E1DA8E484A6", typeof(Transform)),
                    Method(nameof(GolfCartController.HasNetworkConnected),
                        typeof(bool), 54338352, 224,
                        "72E7C004CC2A5F5A007E29A44B12D291C257D2D5B052D02185156342FF288F52", typeof(int)),
                    Method(nameof(GolfCartController.ShouldProxyTransforms), typeof(bool),
                        54320736, 96, "DEB4C0109FECE50D782B48CC4D33F026C5297B9793C697C4E399ACE887007585"),
                    Method(nameof(GolfCartController.SetToKinematic), typeof(void),
                        54288128, 464, "E166C08D387B410BAF06AE7EA17234F25CD9E30DEF317F42C6B986DD52D9701F", typeof(bool)),
                    Method(nameof(GolfCartController.SetRootTransformSynced), typeof(void),
                        54337216, 1120, "090FE89B3A0C7E7E914B01DB992CA45A12E83342B0483EA3E14A34A0EA613CC0", typeof(bool)),
                    Method(nameof(GolfCartController.UpdateExternalGhostConstraint), typeof(void),
                        54323072, 1840, "9D26DC439F64B3A46B7E4B6F17B711B9D24651515AE69AC568D9A2747ACB4F10"),
                    Method(nameof(GolfCartController.UpdateOwnedGolfCartGhost), typeof(void),
                        54322160, 896, "AFBE76A50077F7936FED9437BF311E09C2E0827AB67DD463EA069741ACBF131C"),
                    Method("UpdateAccelerationFactor", typeof(void), 54306848, 816,
                        "3E172FE9B8D5C8814CCC961F64C0668E2CBF716041175D7687FE2355ED02B0CF"),
                    Method("UpdateLocalDynamicTransforms", typeof(void), 54307664, 960,
                        "BFD12204A52FBE1E306365159C6457C3F79BFAB33F8FD9A6057E786917834324")
                ];
            }

            /// <summary>
            /// Shorthand for Qualify with the declaring type fixed to GolfCartController.
            /// </summary>
            private static MethodInfo Method(string name, Type result, int rva, int length, string hash,
                params Type[] args)
            {
                return CartWriterHooks.Qualify(typeof(GolfCartController), name, result, rva, length, hash, args);
            }

            /// <summary>
            /// Rejects a second lease for the same cart and any entry past 64. For example, with
            /// two entries it builds a three-slot array, copies both and stores value at index 2
            /// before publishing.
            /// </summary>
            internal static void Add(CartDriverAuthority value)
            {
                CartDriverAuthority[] current = Volatile.Read(in _active);
                Require(current.Length < 64 && Find(value._binding.Cart) == null,
                    "This cart already has a driver authority lease or the bounded registry is full.");
                CartDriverAuthority[] replacement = new CartDriverAuthority[current.Length + 1];
                Array.Copy(current, replacement, current.Length);
                replacement[current.Length] = value;
                Volatile.Write(ref _active, replacement);
            }

            /// <summary>
            /// A value that is not registered is ignored. For example, removing b from [a,b,c]
            /// gives index 1 and a two-slot array; a is copied to slot 0, then one element starting
            /// at c fills slot 1, giving [a,c].
            /// </summary>
            internal static void Remove(CartDriverAuthority value)
            {
                CartDriverAuthority[] current = Volatile.Read(in _active);
                int index = Array.IndexOf(current, value);
                if (index < 0) return;
                CartDriverAuthority[] replacement = new CartDriverAuthority[current.Length - 1];
                Array.Copy(current, 0, replacement, 0, index);
                Array.Copy(current, index + 1, replacement, index, replacement.Length - index);
                Volatile.Write(ref _active, replacement);
            }

            /// <summary>
            /// Matches on the native Pointer, so different managed wrappers around the same native
            /// cart still find the lease. A null or destroyed component yields null.
            /// </summary>
            private static CartDriverAuthority Find(Component component)
            {
                if (component == null) return null;
                foreach (CartDriverAuthority candidate in Volatile.Read(in _active))
                    if (candidate._binding.Cart.Pointer == component.Pointer) return candidate;
                return null;
            }

            /// <summary>
            /// Consults only the driver registry, not the proxy or passenger authorities.
            /// </summary>
            internal static CartDriverAuthority ForMigration(Component component)
            {
                return Find(component);
            }

            /// <summary>
            /// A true result lets the original run. A driver lease takes precedence; without one
            /// the proxy authority decides, or the call is allowed when there is no proxy lease
            /// either. The passenger authority must also agree, but the &amp;&amp; means it is not
            /// consulted once the first part has already refused.
            /// </summary>
            internal static bool Before(Component component, string method)
            {
                CartDriverAuthority value = Find(component);
                return (value == null
                           ? CartPlayerProxyAuthority.Find(component)?.Before(method) ?? true
                           : value.Before(method)) &&
                       CartPlayerPassengerAuthority.Before(component, method);
            }

            /// <summary>
            /// True when any of the three authorities holds the cart.
            /// </summary>
            internal static bool IsAcquired(GolfCartController cart)
            {
                return Find(cart) != null ||
                       CartPlayerProxyAuthority.Find(cart) != null ||
                       CartPlayerPassengerAuthority.IsAcquired(cart);
            }

            /// <summary>
            /// The driver lease is notified only if found; the proxy and passenger authorities
            /// receive every call and do their own lookup.
            /// </summary>
            internal static void After(Component component, string method, bool ran, Exception error)
            {
                Find(component)?.After(method, ran, error);
                CartPlayerProxyAuthority.After(component, method, ran, error);
                CartPlayerPassengerAuthority.After(component, method, ran, error);
            }

            /// <summary>
            /// Dispatch is by method name alone, so any method named MoveNext gets the exit prefix
            /// and finalizer. Methods without a dedicated case use the before and after handlers
            /// supplied by the caller.
            /// </summary>
            internal static void Patch(Harmony harmony, MethodInfo[] methods, HarmonyMethod before, HarmonyMethod after)
            {
                foreach (MethodInfo method in methods)
                {
                    string name = method.Name;
                    if (name == nameof(GolfCartController._DelayedFixPlayerProxyRotation_d__270.MoveNext))
                    {
                        harmony.Patch(method,
                            prefix: new HarmonyMethod(typeof(CartDriverAuthorityHooks),
                                nameof(BeforeExit)){ priority = Priority.Last },
                            finalizer: new HarmonyMethod(typeof(CartDriverAuthorityHooks),
                                nameof(AfterExit)){ priority = Priority.Last });
                    }
                    else if (name == nameof(GolfCartController.DelayedFixPlayerProxyRotation))
                    {
                        harmony.Patch(method,
                            postfix: new HarmonyMethod(typeof(CartDriverAuthorityHooks),
                                nameof(AfterExitFactory)){ priority = Priority.Last });
                    }
                    else if (name == nameof(GolfCartController.HasNetworkConnected) ||
                             name == nameof(GolfCartController.ShouldProxyTransforms) ||
                             name == nameof(GolfCartController.SetToKinematic) ||
                             name == nameof(GolfCartController.SetRootTransformSynced))
                    {
                        // HasNetworkConnected maps to NetworkConnected and ShouldProxyTransforms
                        // to ProxyTransforms; SetToKinematic and SetRootTransformSynced both share
                        // Policy. Priority.Last lets other prefixes run first, so __runOriginal
                        // reflects their decision.
                        harmony.Patch(method,
                            prefix: new HarmonyMethod(typeof(CartDriverAuthorityHooks),
                                name == nameof(GolfCartController.HasNetworkConnected)
                                    ? nameof(NetworkConnected)
                                    : name == nameof(GolfCartController.ShouldProxyTransforms)
                                        ? nameof(ProxyTransforms)
                                        : nameof(Policy)){ priority = Priority.Last });
                    }
                    else
                    {
                        harmony.Patch(method, before, finalizer: after);
                    }
                }
            }

            /// <summary>
            /// Postfix on the method that creates the exit enumerator. It does nothing if an
            /// earlier prefix skipped the original. Settlement sees every created enumerator, but
            /// passenger exits stop there; otherwise the driver lease records the Transform
            /// argument and the enumerator.
            /// </summary>
            private static void AfterExitFactory(GolfCartController __instance, Transform __0,
                IEnumerator __result, bool __runOriginal)
            {
                if (!__runOriginal) return;
                CartPlayerCallbackSettlement.Observe(__instance, __0, __result);
                if (CartPlayerCallbackSettlement.IsPassengerExit(
                        __result?.TryCast<GolfCartController._DelayedFixPlayerProxyRotation_d__270>()))
                    return;
                Find(__instance)?.ObserveExit(__0, __result);
            }

            /// <summary>
            /// Prefix on the enumerator's MoveNext. When a step is vetoed, __result is set to true,
            /// which reports the enumerator as not finished, so the step is attempted again instead
            /// of ending the sequence. __state passes the lease to AfterExit only when the lease
            /// approved the step.
            /// </summary>
            private static bool BeforeExit(
                GolfCartController._DelayedFixPlayerProxyRotation_d__270 __instance,
                bool __runOriginal,
                ref bool __result, out CartDriverAuthority __state)
            {
                __state = null;
                // Keeps an earlier skip in force and leaves the earlier __result untouched.
                if (!__runOriginal) return false;
                if (!CartPlayerCallbackSettlement.Before(__instance))
                {
                    __result = true;
                    return false;
                }
                if (CartPlayerCallbackSettlement.IsPassengerExit(__instance)) return true;
                // The enumerator's __4__this field is used as the cart to look up.
                CartDriverAuthority value = Find(__instance.__4__this);
                if (value == null) return true;
                if (!value.BeforeExit(__instance))
                {
                    __result = true;
                    return false;
                }
                __state = value;
                return true;
            }

            /// <summary>
            /// As a finalizer this runs even when MoveNext throws. Returning __exception unchanged
            /// rethrows it. Settlement is told about every step; the driver lease is told only when
            /// BeforeExit handed it over through __state.
            /// </summary>
            private static Exception AfterExit(
                GolfCartController._DelayedFixPlayerProxyRotation_d__270 __instance,
                CartDriverAuthority __state, bool __runOriginal, bool __result, Exception __exception)
            {
                CartPlayerCallbackSettlement.After(__instance, __runOriginal, __result, __exception);
                __state?.AfterExit(__runOriginal, __result, __exception);
                return __exception;
            }

            /// <summary>
            /// Intercepts only when the argument is 0, the lease has _fixed set and _audio clear;
            /// every other case runs the native query. An off-thread call quarantines the lease but
            /// still receives the forced false.
            /// </summary>
            private static bool NetworkConnected(GolfCartController __instance, int __0,
                bool __runOriginal, ref bool __result)
            {
                if (!__runOriginal) return false;
                CartDriverAuthority value = Find(__instance);
                if (value == null || !value._fixed || value._audio || __0 != 0) return true;
                if (!OnSelectedThread())
                    value.Quarantine("A native cart force query left the selected game thread.");
                __result = false;
                return false;
            }

            /// <summary>
            /// Any driver lease on the cart forces false and skips the native method.
            /// </summary>
            private static bool ProxyTransforms(GolfCartController __instance, bool __runOriginal, ref bool __result)
            {
                if (!__runOriginal) return false;
                if (Find(__instance) == null) return true;
                __result = false;
                return false;
            }

            /// <summary>
            /// Without a driver lease, the proxy authority decides using the method name and the
            /// bool argument. With one, an off-thread call quarantines the lease and blocks the
            /// write; otherwise _policyWrite alone decides whether the native setter runs.
            /// </summary>
            private static bool Policy(GolfCartController __instance, bool __0,
                MethodBase __originalMethod, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                CartDriverAuthority value = Find(__instance);
                if (value == null)
                    return CartPlayerProxyAuthority.Policy(__instance, __originalMethod.Name, __0);
                if (!OnSelectedThread())
                {
                    value.Quarantine("A native cart policy write left the selected game thread.");
                    return false;
                }
                return value._policyWrite;
            }
        }

        private sealed partial class CartWriterHold
        {
            /// <summary>
            /// Each step has its own try so that one failing call, such as on a destroyed object,
            /// does not stop the later steps; all exceptions are swallowed. Serialization is
            /// blocked first. Then the entity is frozen only if attached, deactivated, its cart
            /// threads unregistered through Allow, and saving turned off.
            /// </summary>
            internal void KeepSuspended()
            {
                SerializeAllowed = false;
                try
                {
                    if (Live(Binding.Entity) && Binding.Entity.isAttached)
                        Binding.Entity.Freeze(true);
                }
                catch (Exception)
                {
                }

                try
                {
                    if (Live(Binding.Entity)) Binding.Entity.gameObject.SetActive(false);
                }
                catch (Exception)
                {
                }

                try
                {
                    if (Live(Binding.Cart))
                        CartWriterHooks.Allow(this, nameof(GolfCartController.RegisterThreads),
                            () => Binding.Cart.RegisterThreads(false));
                }
                catch (Exception)
                {
                }

                try
                {
                    if (Live(Binding.Saver)) Binding.Saver.SetSaveActive(false);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Acts only while the hold is suspended.
            /// </summary>
            internal void QuarantineIfHeld()
            {
                if (_suspended) KeepSuspended();
            }

            /// <summary>
            /// Writes this hold's captured state onto the target's binding. The target must be
            /// suspended both before and after, so a restore that brought the target back to life
            /// fails the second check.
            /// </summary>
            internal void RestoreLocalState(CartWriterHold target)
            {
                target.RequireSuspended();
                State.Restore(target.Binding, target.Components, false);
                target.State.CopyTimerExpectations(State);
                target.RequireSuspended();
            }

            /// <summary>
            /// Checks compatibility before touching the cart, and replaces State only after the
            /// imported state has been applied. The final check compares the live objects against
            /// the newly adopted state.
            /// </summary>
            internal void ImportLocalState(CartLifecycleData data)
            {
                RequireSuspended();
                CartLocalState imported = CartLocalState.Import(data);
                State.RequireCompatible(imported);
                imported.Restore(Binding, Components, false);
                State = imported;
                RequireSuspended();
                State.RequireUnchanged(Binding, Components);
            }

            /// <summary>
            /// The order matters. The cart must be quiet before it is reactivated through Allow
            /// under OnEnable, state is restored with resume true, and threads are registered only
            /// if the policy had them. Every flag is then read back. _suspended is cleared only
            /// after all checks and Release succeed, so a failed Require leaves the hold suspended.
            /// </summary>
            internal void Resume(CartWriterHold policy)
            {
                RequireSuspended();
                RequireCompatible(policy);
                State.RequireQuiet(Binding);
                CartWriterHooks.Allow(this, "OnEnable",
                    () => Binding.Entity.gameObject.SetActive(policy._active));
                policy.State.Restore(Binding, Components, true);
                if (policy._threads)
                    CartWriterHooks.Allow(this, nameof(GolfCartController.RegisterThreads),
                        () => Binding.Cart.RegisterThreads(true));
                Require(Binding.Matches() && Binding.Entity.isOwner == _owner &&
                        Binding.Cart.IsNetworkProxy == _proxy && Binding.Cart.enabled == policy._enabled &&
                        Binding.Entity.gameObject.activeSelf == policy._active &&
                        (Binding.Cart._managedFixedUpdateThread != 0) == policy._threads &&
                        (Binding.Cart._managedLateUpdateThread != 0) == policy._threads,
                    "Cart native registration or attachment readback failed during resumption.");
                // Index 0 is excluded. Every other component is expected to be a WaterLevelSensor
                // or a FloatController; anything else makes the cast throw. A component counts as
                // registered when its cached runner id is nonzero.
                for (int i = 1; i < Components.Length; i++)
                {
                    bool isRegistered = Components[i] is WaterLevelSensor sensor
                        ? sensor._cachedThreadRunnerInstanceId != 0
                        : ((FloatController)Components[i])._cachedThreadRunnerInstanceId != 0;
                    Require(isRegistered == policy._runnerRegistrations[i],
                        "Water/buoyancy native registration readback failed during resumption.");
                }
                // Freezing is applied last and checked together with _reentered, which must still
                // be false.
                Binding.Entity.Freeze(policy._frozen);
                Require(Binding.Entity.isFrozen == policy._frozen && !_reentered,
                    "Cart freeze-policy readback failed or lifecycle restoration reentered.");
                CartWriterHooks.Release(this);
                _suspended = false;
            }
        }

        private sealed partial record CartWaterState(
            float Height, float Depth, float Volume, System.Numerics.Vector3 Normal,
            System.Numerics.Vector3 Velocity, System.Numerics.Vector3 CheckPosition, bool InCave,
            int CacheFrame, int CaveFrame, int CapturedFrame, float TriggerOffset)
        {
            /// <summary>
            /// Only dry, untracked sensors with no cave-check override can be captured. Each slot
            /// of the scratch collider array must be null. Time.frameCount is stored as the capture
            /// frame.
            /// </summary>
            internal static CartWaterState Capture(WaterLevelSensor sensor)
            {
                RequireExactSaveType(sensor);
                Require(!sensor._isInWater && !sensor._isInOcean && sensor._lastWaterCollider == null &&
                        sensor._overrideCheckInCaveAction == null && sensor._trackedColliders is { Count: 0 } &&
                        sensor._trackedOceanColliders is { Count: 0 },
                    "Wet, tracked-collider or callback-driven water sensors cannot be migrated.");
                Require(sensor._insideColliderResult != null,
                    "Water sensor scratch references are unavailable.");
                foreach (Collider scratch in sensor._insideColliderResult)
                    Require(scratch == null, "Water sensor retains an external collider reference.");
                return new CartWaterState(
                    Finite(sensor._cachedWaterHeight), Finite(sensor._cachedWaterDepth),
                    Finite(sensor._waterVolumeLevelCache), V(sensor._cachedWaterNormal),
                    V(sensor._cachedWaterSurfaceVelocity), V(sensor._lastManualCheckPosition),
                    sensor._inCave, sensor._cacheFrame, sensor._lastInCaveCheckFrame,
                    Time.frameCount, Finite(sensor._triggerStayCheckIntervalOffset));
            }
        }

        /// <summary>
        /// Holds enough to rebuild the timer either frozen at its captured values or running with
        /// the same elapsed time.
        /// </summary>
        private sealed record CartTimerState(
            bool Stopped, float Start, float Interval, bool RunFinished, float Elapsed)
        {
            /// <summary>
            /// Callbacks are refused. The interval must not be NaN and must not be negative, though
            /// infinity passes. Elapsed is measured at capture: a start of 10 read at time 14.5
            /// stores 4.5.
            /// </summary>
            internal static CartTimerState Capture(AutoTimer timer)
            {
                RequireExactSaveType(timer);
                Require(timer.OnFinished == null && !float.IsNaN(timer._interval) &&
                        timer._interval >= 0f,
                    "Timer callbacks or invalid intervals require a separate lifetime contract.");
                return new CartTimerState(timer._stopped, Finite(timer._start), timer._interval,
                    timer._runFinishedEvent, Finite(Time.time - timer._start));
            }

            /// <summary>
            /// A replacement timer that has gained a callback is refused. When not resuming, the
            /// timer is always left stopped with its captured Start.
            /// </summary>
            internal void Restore(AutoTimer timer, bool resume)
            {
                RequireExactSaveType(timer);
                Require(timer.OnFinished == null, "Replacement timer acquired a callback.");
                // Resuming a running timer shifts start so the elapsed time carries over: with
                // Elapsed 4.5 at time 100, start becomes 95.5. A stopped timer keeps its captured
                // Start.
                float start = resume && !Stopped ? Finite(Time.time - Elapsed) : Start;
                timer._start = start;
                timer._interval = Interval;
                timer._runFinishedEvent = RunFinished;
                timer._stopped = !resume || Stopped;
                Require(timer._start == start && timer._interval == Interval &&
                        timer._runFinishedEvent == RunFinished &&
                        timer._stopped == (!resume || Stopped),
                    "Cart timer readback failed.");
            }

            /// <summary>
            /// Confirms a suspended timer was left untouched. It must still be stopped, with start,
            /// interval and finished flag equal to the captured values.
            /// </summary>
            internal void RequirePaused(AutoTimer timer)
            {
                RequireExactSaveType(timer);
                Require(timer.OnFinished == null && timer._stopped && timer._start == Start &&
                        timer._interval == Interval && timer._runFinishedEvent == RunFinished,
                    "A suspended cart timer changed.");
            }
        }
    }
}
