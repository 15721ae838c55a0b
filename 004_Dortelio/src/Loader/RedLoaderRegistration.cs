/*
 * Tracks each mod's registration so that callbacks and unregistration act only on the current,
 * live registration. Register drives the mod through the initializing events, callback
 * registration, then early, typed, normal and late initialisation, rechecking after each step that
 * the mod is still registered and rolling back on any failure. The callback list from a successful
 * attempt serves as the mod's lifetime token: CaptureLifetime hands it out and comparison is by
 * reference, so a token from an earlier registration stops matching. Unregistering a mod
 * unregisters every mod from the same assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RedLoader;

namespace Dortelio.Loader;

/// <summary>
/// Adapts Dortelio's single-assembly ownership to RedLoader's registration lifecycle.
/// </summary>
internal static partial class RedLoaderRegistration
{
    /// <summary>
    /// Assemblies currently being unregistered, compared by reference. While an assembly is listed
    /// here, Find, IsActive, Register and InitializeMod treat its mods as unavailable.
    /// </summary>
    private static readonly HashSet<Assembly> UnregisteringAssemblies = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Registrations whose Register call is still running, so that an Unregister arriving in the
    /// middle can cancel them.
    /// </summary>
    private static readonly List<Registration> RegisteringMods = [];
    /// <summary>
    /// Maps a Harmony id to the registration that owns it; a second registration under the same id
    /// fails in Register.
    /// </summary>
    private static readonly Dictionary<string, Registration> HarmonyOwners = new(StringComparer.Ordinal);

    internal static IModRegistrationDriver Create(ModBase mod) => new Registration(mod);

    internal static List<Action>? CaptureLifetime(ModBase mod)
    {
        // The registration is found through the mod's Harmony id, so a mod without a Harmony
        // instance has no lifetime.
        string? id = mod.HarmonyInstance?.Id;
        return id is not null && HarmonyOwners.TryGetValue(id, out Registration? registration)
            ? registration.CaptureLifetime(mod)
            : null;
    }

    internal static bool IsLifetimeActive(ModBase mod, List<Action> lifetime)
    {
        // The == on two lists compares references, so this is true only for the exact list
        // captured earlier, and only while that registration is still active.
        return lifetime is not null && CaptureLifetime(mod) == lifetime;
    }

    internal static ModBase? Find(string name, string author)
    {
        // Returns the first registered mod whose name and author both match exactly, skipping mods
        // from an assembly that is being unregistered.
        return ModBase._registeredMelons.Find(mod => mod.Registered
            && mod.Info is not null
            && !UnregisteringAssemblies.Contains(mod.ModAssembly)
            && mod.Info.Name == name
            && mod.Info.Author == author);
    }

    private sealed partial class Registration(ModBase mod) : IModRegistrationDriver
    {
        private readonly ModBase _mod = mod;
        private readonly IModRegistrationCallbacks _callbacks = mod;
        private List<Action>? _registrationRollback;
        private List<Action>? _registeredCallbacks;
        private bool _unregistering;
        /// <summary>
        /// These progress flags are reset at the start of each Register call; the early and typed
        /// flags are set as Register reaches those steps.
        /// </summary>
        private bool _typedRegistrationAttempted;
        private bool _earlyInitializationStarted;
        private bool _teardownCompleted;
        /// <summary>
        /// Set by Unregister when it runs while this registration is still in progress.
        /// </summary>
        private bool _registrationCancelled;
        private string? _harmonyOwner;

        public List<Action>? Callbacks => _registeredCallbacks;

        /// <summary>
        /// Active means the given list is this registration's current list, the mod is registered,
        /// and its assembly is not being unregistered.
        /// </summary>
        public bool IsActive(List<Action>? callbacks)
        {
            return callbacks is not null
                && _mod.Registered
                && ReferenceEquals(_registeredCallbacks, callbacks)
                && !UnregisteringAssemblies.Contains(_mod.ModAssembly);
        }

        internal List<Action>? CaptureLifetime(ModBase mod)
        {
            return ReferenceEquals(_mod, mod) && IsActive(_registeredCallbacks)
                ? _registeredCallbacks
                : null;
        }

        public bool Register()
        {
            // Re-entry is refused: an already registered mod, a Register call already in progress,
            // or a pending unregistration of the mod or its assembly returns false without
            // changing any state.
            if (_mod.Registered || _registrationRollback is not null || _unregistering
                || UnregisteringAssemblies.Contains(_mod.ModAssembly))
            {
                return false;
            }

            bool succeeded = false;
            _typedRegistrationAttempted = false;
            _earlyInitializationStarted = false;
            _teardownCompleted = false;
            _registrationCancelled = false;
            _registrationRollback = [];
            RegisteringMods.Add(this);
            try
            {
                // The owner key is the existing Harmony id, or else the assembly full name plus
                // ':' plus the mod name. A Harmony instance created below uses the same key, so
                // CaptureLifetime can find this registration by Harmony id.
                _harmonyOwner = _mod.HarmonyInstance?.Id
                    ?? _mod.ModAssembly.FullName + ":" + _mod.Info.Name;
                // On a duplicate key, ReleaseHarmonyOwner in the finally block leaves the existing
                // owner in place, because it removes only entries owned by this registration.
                if (!HarmonyOwners.TryAdd(_harmonyOwner, this))
                {
                    return false;
                }

                ModBase.OnMelonInitializing.Invoke(_mod);
                // Handlers of the initializing event may call Unregister, which sets this flag.
                if (_registrationCancelled)
                {
                    return false;
                }

                _mod.LoggerInstance ??= new RLog.Instance(
                    string.IsNullOrEmpty(_mod.Info.Name) ? _mod.ID : _mod.Info.Name,
                    _mod.ConsoleColor);
                _mod.HarmonyInstance ??= new Harmony(_harmonyOwner);
                if (_registrationCancelled)
                {
                    return false;
                }

                _callbacks.SetRegistered(true);
                // The rollback list becomes the lifetime token here, and it stays in
                // _registeredCallbacks after the finally block clears _registrationRollback.
                _registeredCallbacks = _registrationRollback;
                _callbacks.RegisterCallbacks();
                // Any callback can unregister the mod, so Registered is rechecked after every
                // step; a false result ends registration and triggers rollback.
                if (!_mod.Registered)
                {
                    return false;
                }

                _earlyInitializationStarted = true;
                _callbacks.EarlyInitialize();
                if (!_mod.Registered)
                {
                    return false;
                }

                _typedRegistrationAttempted = true;
                if (!_callbacks.RegisterInternal() || !_mod.Registered)
                {
                    return false;
                }

                // The mod joins the master list only after typed registration succeeds.
                ModBase._registeredMelons.Add(_mod);
                _callbacks.PrintLoadInfo();
                if (!_mod.Registered)
                {
                    return false;
                }

                _mod.OnRegister.Invoke();
                if (!_mod.Registered)
                {
                    return false;
                }

                ModBase.OnMelonRegistered.Invoke(_mod);
                if (!_mod.Registered)
                {
                    return false;
                }

                // When the start event is already disposed, initialisation runs at once; otherwise
                // it is subscribed to run later. The late-start event below is handled the same
                // way.
                if (GlobalEvents.OnApplicationStart.Disposed)
                {
                    InitializeMod();
                }
                else
                {
                    _callbacks.SubscribeInitialization();
                }

                if (!_mod.Registered)
                {
                    return false;
                }

                if (GlobalEvents.OnApplicationLateStart.Disposed)
                {
                    _callbacks.LateInitialize();
                }
                else
                {
                    _callbacks.SubscribeLateInitialization();
                }

                if (!_mod.Registered)
                {
                    return false;
                }

                succeeded = true;
                return true;
            }
            catch (Exception ex)
            {
                // Log the failure best-effort; a failing logger must not prevent rollback.
                try
                {
                    RLog.Error($"Failed to register {_mod.MelonTypeName} '{_mod.ModAssembly.Location}':" +
                               $" Melon failed to initialize!");
                    RLog.Error(ex.ToString());
                }
                catch
                {
                }
                return false;
            }
            finally
            {
                // Every exit other than success, including exceptions, runs RollbackRegistration
                // and releases the owner key. The in-progress entry is removed in all cases.
                if (!succeeded)
                {
                    RollbackRegistration();
                    ReleaseHarmonyOwner();
                }

                _registrationRollback = null;
                RegisteringMods.Remove(this);
            }
        }

        private void ReleaseHarmonyOwner()
        {
            if (_harmonyOwner is not null && HarmonyOwners.TryGetValue(_harmonyOwner, out Registration? owner)
                && ReferenceEquals(owner, this))
            {
                HarmonyOwners.Remove(_harmonyOwner);
            }
        }

        /// <summary>
        /// Runs one cleanup step and logs any failure, with wording that depends on whether it
        /// happened during rollback or during unregistration. Logging errors are ignored so that
        /// later steps can still run.
        /// </summary>
        private void TryCleanup(string operation, Action cleanup, bool rollback = false)
        {
            try
            {
                cleanup();
            }
            catch (Exception ex)
            {
                try
                {
                    RLog.Error(rollback
                        ? $"Registration rollback for '{_mod.ID}' could not remove {operation}: {ex}"
                        : $"Unregistration for '{_mod.ID}' failed during {operation}: {ex}");
                }
                catch
                {
                }
            }
        }

        public void InitializeMod()
        {
            // Does nothing for a mod that is unregistered, or whose assembly is being
            // unregistered. Initialisation errors go to the mod's logger instead of propagating.
            if (!_mod.Registered || _unregistering || UnregisteringAssemblies.Contains(_mod.ModAssembly))
            {
                return;
            }

            try
            {
                _callbacks.Initialize();
            }
            catch (Exception ex)
            {
                try { _mod.LoggerInstance.Error(ex); } catch { }
            }
        }

        public void Unregister(string reason, bool silent)
        {
            // Adding the assembly here is the re-entry guard: a nested Unregister for any mod of
            // the same assembly returns at once.
            if (!_mod.Registered || _unregistering || !UnregisteringAssemblies.Add(_mod.ModAssembly))
            {
                return;
            }

            try
            {
                List<ModBase> mods = ModBase._registeredMelons.FindAll(
                    mod => ReferenceEquals(mod.ModAssembly, _mod.ModAssembly));
                // Registrations still in progress for the same assembly are cancelled. Those
                // already marked registered but not yet in the master list are unregistered too.
                foreach (Registration registering in RegisteringMods)
                {
                    ModBase registeringMod = registering._mod;
                    if (!ReferenceEquals(registeringMod.ModAssembly, _mod.ModAssembly))
                    {
                        continue;
                    }

                    registering._registrationCancelled = true;
                    if (registeringMod.Registered && !mods.Exists(candidate => ReferenceEquals(candidate, registeringMod)))
                    {
                        mods.Add(registeringMod);
                    }
                }

                // The calling mod is included even when it is not yet in the master list.
                if (!mods.Exists(mod => ReferenceEquals(mod, _mod)))
                {
                    mods.Add(_mod);
                }

                foreach (ModBase mod in mods)
                {
                    mod.UnregisterInstance(reason, silent);
                }
            }
            finally
            {
                // The guard is cleared even if an UnregisterInstance call throws.
                UnregisteringAssemblies.Remove(_mod.ModAssembly);
            }
        }
    }
}
