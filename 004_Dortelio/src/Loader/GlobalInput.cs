/*
 * Drives the SDK's global key and Use-action input. Callers register one Action per KeyCode into
 * the SDK's shared registration list. Each frame, OnUpdate copies that list into a cached snapshot
 * and fires the actions whose keys went down, then fires the Use action's subscribers if it was
 * performed. Every change to the list clears the cached snapshot so the next frame rebuilds it,
 * and each registration carries a rising id so callbacks from an outdated snapshot stop running.
 * The list, ids and snapshot are only touched under one lock, while callbacks run outside it, and
 * any callback that takes input focus halts further dispatch that frame.
 */
using System;
using System.Collections.Generic;
using RedLoader;
using SonsSdk;
using UnityEngine;
using UnityEngine.InputSystem;
using SonsSdk;
using Sons.Input;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Dortelio.Loader
{
    internal sealed class GlobalInput : ISdkGlobalInputDriver
    {
        /// <summary>
        /// Guards _keyRegistrations, RegistrationIds, the snapshot and its id array together;
        /// callbacks are never invoked while it is held.
        /// </summary>
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Maps each registered key to the id of its current registration; a key re-registered
        /// after removal gets a new id, which is how IsRegistered tells a stale snapshot entry from
        /// a live one.
        /// </summary>
        private static readonly Dictionary<KeyCode, long> RegistrationIds = new();
        /// <summary>
        /// Ids parallel to _keySnapshot, index for index, rebuilt together with it in OnUpdate.
        /// </summary>
        private static long[] SnapshotRegistrationIds = Array.Empty<long>();

        /// <summary>
        /// Only ever pre-incremented, so the first id handed out is 1 and ids are not reused within
        /// a run.
        /// </summary>
        private static long NextRegistrationId;

        internal static readonly GlobalInput Instance = new();

        internal static ISdkGlobalInputDriver Create() => Instance;

        private GlobalInput()
        {
        }

        /// <summary>
        /// Returns false for a null action or when the key already has a registration, so each key
        /// holds at most one entry; on success the snapshot is cleared so the next OnUpdate picks
        /// up the new key.
        /// </summary>
        public bool RegisterKey(KeyCode key, Action action)
        {
            if (action == null)
            {
                return false;
            }

            lock (SyncRoot)
            {
                foreach (var registration in SonsSdk.GlobalInput._keyRegistrations)
                {
                    if (registration.Key == key)
                    {
                        return false;
                    }
                }

                SonsSdk.GlobalInput._keyRegistrations.Add(new SonsSdk.GlobalInput.KeyRegistration
                {
                    Key = key,
                    Action = action
                });
                RegistrationIds[key] = ++NextRegistrationId;
                SonsSdk.GlobalInput._keySnapshot = null;
                return true;
            }
        }

        /// <summary>
        /// Removes every entry for the key whatever its action, walking backwards so RemoveAt does
        /// not shift indices not yet visited.
        /// </summary>
        public void UnregisterKey(KeyCode key)
        {
            lock (SyncRoot)
            {
                for (var index = SonsSdk.GlobalInput._keyRegistrations.Count - 1; index >= 0; index--)
                {
                    if (SonsSdk.GlobalInput._keyRegistrations[index].Key == key)
                    {
                        SonsSdk.GlobalInput._keyRegistrations.RemoveAt(index);
                        RegistrationIds.Remove(key);
                        SonsSdk.GlobalInput._keySnapshot = null;
                    }
                }
            }
        }

        /// <summary>
        /// Removes only entries whose action is the same delegate instance; a combined delegate
        /// that merely contains action does not match.
        /// </summary>
        public void UnregisterKey(KeyCode key, Action action)
        {
            lock (SyncRoot)
            {
                for (var index = SonsSdk.GlobalInput._keyRegistrations.Count - 1; index >= 0; index--)
                {
                    var registration = SonsSdk.GlobalInput._keyRegistrations[index];
                    if (registration.Key == key && ReferenceEquals(registration.Action, action))
                    {
                        SonsSdk.GlobalInput._keyRegistrations.RemoveAt(index);
                        RegistrationIds.Remove(key);
                        SonsSdk.GlobalInput._keySnapshot = null;
                    }
                }
            }
        }

        /// <summary>
        /// Hooks the SDK's own update and game-activated handlers, plus this class's world-exit
        /// handler, which drops the Use action.
        /// </summary>
        public void Initialize()
        {
            GlobalEvents.OnUpdate.Subscribe(SonsSdk.GlobalInput.OnUpdate);
            SdkEvents.OnGameActivated.Subscribe(SonsSdk.GlobalInput.OnGameActivated);
            SdkEvents.OnWorldExited.Subscribe(OnWorldExited);
        }

        public void OnGameActivated()
        {
            // Cleared first so that if reading the default mapping throws, the previous action is
            // not left behind.
            SonsSdk.GlobalInput._useAction = null;
            SonsSdk.GlobalInput._useAction = global::Sons.Input.InputSystem.InputMapping.@default.Use;
        }

        private static void OnWorldExited() => SonsSdk.GlobalInput._useAction = null;

        public void OnUpdate()
        {
            SonsSdk.GlobalInput.KeyRegistration[] registrations;
            long[] registrationIds;
            lock (SyncRoot)
            {
                // A null snapshot means the list changed since the last rebuild; every listed key
                // has an id because registering and removing always update the list and
                // RegistrationIds together.
                if (SonsSdk.GlobalInput._keySnapshot == null)
                {
                    var snapshot = SonsSdk.GlobalInput._keyRegistrations.ToArray();
                    var ids = snapshot.Length == 0 ? Array.Empty<long>() : new long[snapshot.Length];
                    for (var index = 0; index < snapshot.Length; index++)
                    {
                        ids[index] = RegistrationIds[snapshot[index].Key];
                    }

                    SnapshotRegistrationIds = ids;
                    SonsSdk.GlobalInput._keySnapshot = snapshot;
                }

                // Local copies let the loop below run without the lock even if another change
                // clears the shared snapshot mid-frame.
                registrations = SonsSdk.GlobalInput._keySnapshot;
                registrationIds = SnapshotRegistrationIds;
            }

            // Never dispatch a stale snapshot after a callback claims keyboard
            // focus; otherwise an earlier key in this frame could steal it again.
            for (var index = 0; index < registrations.Length; index++)
            {
                var registration = registrations[index];
                if (InputBindings.HasFocus)
                {
                    break;
                }

                try
                {
                    if (Input.GetKeyDown(registration.Key))
                    {
                        // Each delegate in a combined action is invoked separately, so one
                        // throwing callback is reported without skipping the rest.
                        foreach (var callback in Delegate.EnumerateInvocationList(registration.Action))
                        {
                            // A callback may re-materialize or rebind. A stale
                            // callback from the old snapshot must not continue.
                            if (InputBindings.HasFocus || !IsRegistered(registration.Key, registrationIds[index], registrations))
                            {
                                break;
                            }

                            try
                            {
                                using var scope = PerformanceCapture.MeasureCallback(callback, "input");
                                callback();
                            }
                            catch (Exception exception)
                            {
                                SonsSdk.GlobalInput.ReportFailure("key " + registration.Key, exception);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Catches failures outside the callbacks themselves, such as from GetKeyDown
                    // or enumerating the delegate, so one bad key does not stop the keys after it.
                    SonsSdk.GlobalInput.ReportFailure("key " + registration.Key, exception);
                }
            }

            try
            {
                // The Use action is handled after all keys, and only when it is still the current,
                // live, enabled action and nothing holds input focus.
                var useAction = SonsSdk.GlobalInput._useAction;
                if (CanInvokeUseAction(useAction) && useAction.WasPerformedThisFrame())
                {
                    DispatchUseAction(useAction);
                }
            }
            catch (Exception exception)
            {
                SonsSdk.GlobalInput.ReportFailure("Use action", exception);
            }
        }

        /// <summary>
        /// Rechecks CanInvokeUseAction before each subscriber, both in the loop and in the invoker
        /// handed to InvokeSubscriber, so a callback that takes focus, disables the action or
        /// clears it stops the remaining subscribers.
        /// </summary>
        private static void DispatchUseAction(InputAction useAction)
        {
            var callbacks = SonsSdk.GlobalInput.OnUsePerformed;
            Action<LemonAction> gatedInvoker = callback =>
            {
                if (CanInvokeUseAction(useAction))
                {
                    callback();
                }
            };

            foreach (var binding in callbacks.BeginInvocation())
            {
                if (!CanInvokeUseAction(useAction))
                {
                    break;
                }

                callbacks.InvokeSubscriber(binding, gatedInvoker);
            }
        }

        /// <summary>
        /// True while the snapshot being dispatched is still the current one; otherwise only if the
        /// key's current id equals the id captured with the snapshot. Example: F1 registered as id
        /// 1 is snapshotted; a callback unregisters and re-registers F1, giving id 2 and clearing
        /// the snapshot, so the remaining old F1 callbacks see 2 ≠ 1 and stop.
        /// </summary>
        private static bool IsRegistered(
            KeyCode key,
            long registrationId,
            SonsSdk.GlobalInput.KeyRegistration[] snapshot)
        {
            lock (SyncRoot)
            {
                if (ReferenceEquals(SonsSdk.GlobalInput._keySnapshot, snapshot))
                {
                    return true;
                }

                return RegistrationIds.TryGetValue(key, out var currentId) && currentId == registrationId;
            }
        }

        /// <summary>
        /// The null test precedes WasCollected and enabled, so a missing action fails before its
        /// members are read.
        /// </summary>
        private static bool CanInvokeUseAction(InputAction action) =>
            !InputBindings.HasFocus
            && ReferenceEquals(SonsSdk.GlobalInput._useAction, action)
            && action != null
            && !action.WasCollected
            && action.enabled;
    }
}
