using System;
using System.Collections.Generic;
using HarmonyLib;
using RedLoader;

namespace Dortelio.Loader;

internal static partial class RedLoaderRegistration
{
    private sealed partial class Registration
    {
        /// <summary>
        /// Undoes a registration that did not finish: the mod's own teardown once its early
        /// initialization ran, the callbacks in reverse order, its Harmony patches once typed
        /// registration was tried, its place in the registered list and its registered flag. Each
        /// step runs even when an earlier one fails.
        /// </summary>
        private void RollbackRegistration()
        {
            List<Action>? rollback = _registrationRollback;
            if (_earlyInitializationStarted && !_teardownCompleted && _mod.Registered)
            {
                _teardownCompleted = true;
                TryCleanup("the mod's registration", () => _mod.UnregisterInstance("Registration failed.", true), rollback: true);
            }

            if (rollback is not null)
            {
                for (int index = rollback.Count - 1; index >= 0; index--)
                {
                    TryCleanup("a registered callback", rollback[index], rollback: true);
                }

                rollback.Clear();
            }

            if (_typedRegistrationAttempted)
            {
                TryCleanup("its Harmony patches", () => _mod.HarmonyInstance?.UnpatchSelf(), rollback: true);
            }

            TryCleanup("its registered entry", () => ModBase._registeredMelons.Remove(_mod), rollback: true);
            if (_mod.Registered)
            {
                TryCleanup("its registered state", () => _callbacks.SetRegistered(false), rollback: true);
            }

            _registeredCallbacks = null;
        }
    }
}
