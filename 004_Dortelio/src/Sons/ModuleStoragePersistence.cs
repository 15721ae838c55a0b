/*
 * Ties module inventory into the native player save through an injected Il2Cpp serializer and
 * Harmony hooks on SaveGameManager.Load and Save. During a load, BeforeLoad opens a LoadFrame and
 * inspects the save directory, the serializer callbacks pass raw input to CaptureLoadInput and
 * DeserializeNative, and LoadFinalizer decides whether the result counts as a native load. During
 * a save, BeforeSave captures inventory into a SaveFrame, SerializeNative hands it over, and
 * SaveFinalizer checks that it was consumed. State is static and owned by the initializing thread;
 * any doubt sets _faulted and blocks saving until a session reset or a successful load.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Dortelio.Loader;
using RedLoader;
using RedLoader.Utils;
using Sons.Gameplay.GameSetup;
using Sons.Save;
using SonsSdk;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Direct native integration with the ordinary SaveGameManager serializer queues and one unique player file.
/// </summary>
internal static class ModuleStoragePersistence
{
    /// <summary>
    /// Key the record uses in the save's Data object and in the registration lists;
    /// EnvelopeContainsRecord, CheckNames and ContainsSerializer all compare it ordinally, so a
    /// different value would stop already saved records from being recognized.
    /// </summary>
    internal const string SerializedName = "DortelioModuleInventory";

    /// <summary>
    /// Managed thread id captured by Initialize; zero means not initialized, and OnOwnerThread
    /// compares every caller against it.
    /// </summary>
    private static int _ownerThread;
    /// <summary>
    /// Volatile because wrong-thread finalizers also set it; once true, saving stays blocked until
    /// ResetSession or a native load clears it.
    /// </summary>
    private static volatile bool _faulted;
    private static bool _initializationAttempted;
    private static bool _ready;
    /// <summary>
    /// Set by Select and never cleared by ResetSession, so after activation every later save must
    /// capture inventory.
    /// </summary>
    private static bool _selected;
    /// <summary>
    /// Set by the game-start event and cleared by ResetSession; it lets EstablishNewGame accept a
    /// new game outside the game scene check.
    /// </summary>
    private static bool _gameStarted;
    /// <summary>
    /// True once a native load or new-game setup has committed module state for the current
    /// manager.
    /// </summary>
    private static bool _contextReady;
    /// <summary>
    /// True only when the last native load staged a saved payload, which forces later saves to
    /// capture inventory even without Select.
    /// </summary>
    private static bool _hasData;
    private static bool _registrationVerified;
    /// <summary>
    /// Pointer of the SaveGameManager that owns the established context; saves on any other manager
    /// are refused.
    /// </summary>
    private static IntPtr _manager;
    /// <summary>
    /// Manager pointer seen at the last verified registration, or zero when the registration sat in
    /// the static pending queue.
    /// </summary>
    private static IntPtr _registeredManager;
    private static Action<string> _warning;
    private static ModuleStorageSerializer _serializer;
    private static ISaveGameSerializer<ModSaveData> _nativeSerializer;
    private static Harmony _harmony;
    /// <summary>
    /// Non-null only between a hook's prefix and its finalizer; at most one of _load and _save is
    /// open at a time.
    /// </summary>
    private static LoadFrame _load;
    private static SaveFrame _save;

    internal static bool Ready
    {
        get
        {
            // Each read rechecks the context, so a manager swap after the context was established,
            // or a lost registration, sets _faulted and keeps Ready false until a reset.
            if (!OnOwnerThread || !_ready || _faulted) return false;
            try
            {
                if (_contextReady && RequireManager().Pointer != _manager)
                    throw new InvalidOperationException("The loaded player save manager changed.");
                EnsureRegistered();
                return true;
            }
            catch (Exception error)
            {
                _faulted = true;
                Warn("Module inventory serializer registration is unavailable", error);
                return false;
            }
        }
    }

    internal static void Initialize(HarmonySupportSnapshot support, Action<string> warning)
    {
        // Runs at most once, even when it returns early or fails, and makes the calling thread the
        // owner that every later hook requires.
        if (_initializationAttempted) return;
        _initializationAttempted = true;
        _ownerThread = Environment.CurrentManagedThreadId;
        _warning = warning;
        // Keep the custom serializer inactive on dedicated servers.
        if (LoaderEnvironment.IsDedicatedServer) return;
        // Without Harmony the guards cannot be installed, so nothing is registered and _ready
        // stays false.
        if (support?.SafeForHarmonyPatches != true)
        {
            Warn("Module inventory persistence is unavailable; native saves cannot be guarded without Harmony support.");
            return;
        }

        try
        {
            GameRuntime.SceneChanged += OnScene;
            SonsSdk.SdkEvents.OnGameStart.Subscribe(OnGameStarted);
            SonsSdk.SdkEvents.OnWorldExited.Subscribe(OnWorldExited);

            // Exact overloads are looked up and their return types checked because BeforeLoad and
            // LoadFinalizer take a bool __result and the Save hooks take none; any mismatch throws
            // before either patch is applied.
            var load = AccessTools.Method(typeof(SaveGameManager), nameof(SaveGameManager.Load), new[] { typeof(string), typeof(SaveGameType) });
            var save = AccessTools.Method(typeof(SaveGameManager), nameof(SaveGameManager.Save), new[] { typeof(string), typeof(string), typeof(bool) });
            if (load == null || load.ReturnType != typeof(bool) || save == null || save.ReturnType != typeof(void))
                throw new MissingMethodException("The native save/load signatures are unavailable.");

            _harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-module-storage-persistence");
            // High priority guards/skips the original; low priority observes its final result.
            _harmony.Patch(save, prefix: Hook(nameof(BeforeSave), 900), finalizer: Hook(nameof(SaveFinalizer), -100));
            _harmony.Patch(load, prefix: Hook(nameof(BeforeLoad), 900), finalizer: Hook(nameof(LoadFinalizer), -100));

            // Both managed types must be known to the Il2Cpp runtime before an instance is
            // created; the serializer is exposed under the native ISaveGameSerializer interface.
            ClassInjector.RegisterTypeInIl2Cpp<ModSaveData>();
            ClassInjector.RegisterTypeInIl2Cpp<ModuleStorageSerializer>(new RegisterTypeOptions
            {
                Interfaces = new[] { typeof(ISaveGameSerializer<ModSaveData>) }
            });
            _serializer = new ModuleStorageSerializer();
            // Interface view over the same native object, which is the form RegisterSerializer
            // accepts.
            _nativeSerializer = new ISaveGameSerializer<ModSaveData>(_serializer.Pointer);
            EnsureRegistered();
            // Reached only after registration succeeded; any exception above leaves _ready false,
            // which the hooks treat as the vanilla-only fallback.
            _ready = true;
        }
        catch (Exception error)
        {
            Warn("Module inventory persistence initialization failed; only proven module-free vanilla saves can pass an installed guard", error);
        }
    }

    /// <summary>
    /// Returns false instead of throwing so a caller can try again later; success marks the session
    /// as module-using for all later saves.
    /// </summary>
    internal static bool Select()
    {
        // Refused before initialization, on dedicated servers, and while a save or load frame is
        // open.
        if (!Ready || _load != null || _save != null || LoaderEnvironment.IsDedicatedServer) return false;
        // A selected module player may save at a safe point, but must never join a concurrent native load.
        try
        {
            if (SaveGameManager.TryGetInstance(out var manager) && manager != null && !manager.WasCollected && manager && manager._loadingInProgress)
                return false;

            // Some activation points happen after the native new-game setup was observed.  A proven game world can then commit the
            // empty proof directly; every main-menu/load boundary resets the context again.
            if (!_contextReady)
            {
                // EstablishNewGame throws for a session loaded from a save without an observed
                // load; the catch then turns that into a refused activation.
                if (_gameStarted || GameRuntime.IsGameScene) EstablishNewGame();
            }

            _selected = true;
            return true;
        }
        catch (Exception error)
        {
            Warn("Module inventory activation requires a settled, observed player context", error);
            return false;
        }
    }

    private static bool OnOwnerThread => _ownerThread != 0 && Environment.CurrentManagedThreadId == _ownerThread;

    /// <summary>
    /// Binds a Harmony hook to a private static method of this class by name; the priority orders
    /// it against other patches on the same method.
    /// </summary>
    private static HarmonyMethod Hook(string name, int hookPriority) => new HarmonyMethod(typeof(ModuleStoragePersistence), name) { priority = hookPriority };

    private static void RequireThread()
    {
        if (!OnOwnerThread) throw new InvalidOperationException("Module inventory persistence requires its initialization thread.");
    }

    private static SaveGameManager RequireManager()
    {
        // A missing instance, a collected wrapper and a destroyed Unity object (the implicit bool
        // check) all count as unavailable.
        if (!SaveGameManager.TryGetInstance(out var manager) || manager == null || manager.WasCollected || !manager) throw new InvalidOperationException("The native player save manager is unavailable.");
        return manager;
    }

    /// <summary>
    /// Rejects name clashes, registers the serializer, then verifies it landed in the live
    /// manager's list or, with no manager, in the static pending queue.
    /// </summary>
    private static void EnsureRegistered()
    {
        if (_serializer == null || _serializer.WasCollected || _nativeSerializer == null || _nativeSerializer.WasCollected)
            throw new InvalidOperationException("The module inventory serializer is unavailable.");

        var hasManager = SaveGameManager.TryGetInstance(out var manager) && manager != null && !manager.WasCollected && manager;
        IntPtr currentManager = hasManager ? manager.Pointer : IntPtr.Zero;
        // Work is skipped only when the last verified registration was for this same manager
        // pointer; after a reset clears _registrationVerified, the next call registers again even
        // if the pointer is unchanged.
        if (_registrationVerified && _registeredManager == currentManager) return;

        _registrationVerified = false;
        // A same-name foreign entry could coexist with this wrapper, so check both the pending queue and the active manager first.
        CheckNames(SaveGameManager._serializerQueue);
        if (hasManager) CheckNames(manager._serializers);

        SaveGameManager.RegisterSerializer(_nativeSerializer, false);
        if (SaveGameManager.TryGetInstance(out manager) && manager != null && !manager.WasCollected && manager)
        {
            // A different pointer after registering means the manager was replaced meanwhile, so
            // the registration cannot be trusted.
            if (manager.Pointer != currentManager || !ContainsSerializer(manager._serializers))
                throw new InvalidOperationException("The current player save manager did not retain the module inventory registration.");
        }
        else if (currentManager != IntPtr.Zero || !ContainsSerializer(SaveGameManager._serializerQueue))
        {
            throw new InvalidOperationException("The native registration queue did not retain the module inventory serializer.");
        }
        _registeredManager = currentManager;
        _registrationVerified = true;
    }

    /// <summary>
    /// Matches only an entry that wraps this exact serializer instance and carries the expected
    /// name; a null list does not contain it.
    /// </summary>
    private static bool ContainsSerializer(Il2CppSystem.Collections.Generic.List<IRegisteredSerializer> serializers)
    {
        if (serializers == null) return false;
        for (int i = 0; i < serializers.Count; i++)
        {
            var serializer = serializers[i];
            if (serializer != null && !serializer.WasCollected && serializer.HasTarget &&
                serializer.Is(_serializer) && string.Equals(serializer.Name, SerializedName, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Throws only for a live entry with the same name whose target is not this serializer, so the
    /// serializer's own earlier registration passes.
    /// </summary>
    private static void CheckNames(Il2CppSystem.Collections.Generic.List<IRegisteredSerializer> serializers)
    {
        if (serializers == null) return;
        for (int i = 0; i < serializers.Count; i++)
        {
            var serializer = serializers[i];
            if (serializer != null && !serializer.WasCollected && serializer.HasTarget &&
                string.Equals(serializer.Name, SerializedName, StringComparison.Ordinal) && !serializer.Is(_serializer))
                throw new InvalidOperationException("Another serializer uses the DortelioModuleInventory save name.");
        }
    }

    /// <summary>
    /// Refused while a frame is open, so session state that an active save or load depends on is
    /// not cleared under it.
    /// </summary>
    private static void ResetSession()
    {
        RequireThread();
        if (_load != null || _save != null) throw new InvalidOperationException("A player save or load is still active during a session reset.");
        _manager = IntPtr.Zero;
        _registeredManager = IntPtr.Zero;
        _registrationVerified = false;
        _contextReady = false;
        _hasData = false;
        _gameStarted = false;
        // _faulted is held true across ModuleStorage.ResetForLoad so a throwing reset leaves the
        // session faulted; it is cleared only after the reset succeeds.
        _faulted = true;
        // A new world begins unknown until a native load or new-game setup establishes it again.
        ModuleStorage.ResetForLoad();
        _faulted = false;
    }

    private static void OnScene(SceneEvent scene)
    {
        // Returning to the title or loading scene closes the current player context.
        if (scene.Phase != "Loaded") return;
        // Only the Loaded phase counts; both title and loading scenes end the world the same way
        // an exit event does.
        if (scene.SceneKind == "Title" || scene.SceneKind == "Loading") OnWorldExited();
    }

    private static void OnWorldExited()
    {
        // Errors stay inside because this runs from event callbacks; a failed reset leaves
        // persistence faulted.
        try { ResetSession(); }
        catch (Exception error) { _faulted = true; Warn("Module inventory session reset failed", error); }
    }

    private static void OnGameStarted()
    {
        try
        {
            // A game-start event on another thread faults the session instead of recording the
            // start.
            RequireThread();
            _gameStarted = true;
        }
        catch (Exception error) { _faulted = true; Warn("Module inventory session could not start", error); }
    }

    /// <summary>
    /// Commits an empty module state for a new game that will see no native load; it is refused for
    /// a game loaded from a save, because that save's module records were never staged.
    /// </summary>
    private static void EstablishNewGame(bool requireRegistration = true)
    {
        if (_faulted || (!_gameStarted && !GameRuntime.IsGameScene) || GameSetupManager.GameLoadedFromSave())
            throw new InvalidOperationException("This player's load was not observed; reload before saving module inventory.");
        // BeforeSave passes _ready here, so a vanilla-only fallback session skips a registration
        // it cannot have.
        if (requireRegistration) EnsureRegistered();
        var manager = RequireManager();
        if (manager._loadingInProgress) throw new InvalidOperationException("The native player load is still active.");
        _manager = manager.Pointer;
        // Same call LoadFinalizer makes for a native load proven to hold no record; a failure
        // faults the session before rethrowing.
        try { ModuleStorage.CompleteLoad(true, true); }
        catch { _faulted = true; throw; }
        _contextReady = true;
        _hasData = false;
    }

    /// <summary>
    /// Prefix for SaveGameManager.Load: resets the session, opens a LoadFrame and inspects the save
    /// directory before the native load runs; returning false skips the load with __result false.
    /// </summary>
    private static bool BeforeLoad(string dir, bool __runOriginal, ref bool __result, out LoadFrame __state)
    {
        __state = null;
        if (!OnOwnerThread || _load != null || _save != null)
        {
            // A frame already marked Completed makes LoadFinalizer return at once, leaving the
            // frame and session of the operation already running untouched.
            __state = new LoadFrame { Completed = true };
            __result = false;
            Warn("Native player load refused on the wrong thread or during another save/load.");
            return false;
        }
        try
        {
            // Every load starts from an unknown context; the frame is opened only after the reset,
            // because ResetSession refuses while one is open.
            ResetSession();
            __state = new LoadFrame();
            _load = __state;
            // A skipped load still gets its frame so LoadFinalizer can close it and record the
            // failure.
            if (!__runOriginal) throw new InvalidOperationException("The native player load was skipped.");
            __state.Manager = RequireManager().Pointer;
            // Absent means no inspected source holds a module record; a load with no serializer
            // input can then still count as native.
            __state.Absent = RecordsProvenAbsent(dir);
            // Without working persistence only a proven module-free load may take the vanilla path unchanged.
            if (!_ready)
            {
                // For example, with persistence unavailable and a save that contains the module
                // record, Absent is false and the load is refused instead of dropping that data.
                if (_selected || !__state.Absent) throw new InvalidOperationException("Unavailable module persistence cannot load selected or possibly saved extension data.");
                // VanillaOnly makes ShouldSerializeNative report false for this load.
                __state.VanillaOnly = true;
            }
            else
            {
                EnsureRegistered();
            }
            return true;
        }
        catch (Exception error)
        {
            _faulted = true;
            if (__state != null) __state.Faulted = true;
            __result = false;
            Warn("Native player load refused to protect module inventory", error);
            return false;
        }
    }

    /// <summary>
    /// Runs after every Load, including skipped or throwing ones, returns the native exception
    /// unchanged, and decides whether module inventory was established.
    /// </summary>
    private static Exception LoadFinalizer(Exception __exception, bool __runOriginal, bool __result, LoadFrame __state)
    {
        // A frame already completed, such as the wrong-thread refusal from BeforeLoad, needs no
        // further work.
        if (__state != null && __state.Completed) return __exception;
        if (!OnOwnerThread)
        {
            _faulted = true;
            Warn("Module inventory load finalized on the wrong thread; reload is required.");
            return __exception;
        }

        if (__state == null)
        {
            // The prefix was skipped by another higher-priority prefix; reset so no old ownership survives.
            if (_load != null || _save != null) return __exception;
            try { ResetSession(); ModuleStorage.CompleteLoad(false, false); }
            catch (Exception error) { Warn("Skipped module inventory load could not be reset", error); }
            _faulted = true;
            return __exception;
        }

        __state.Completed = true;
        var native = false;
        try
        {
            // Native requires the current frame, no fault, an original that ran and returned true
            // on the same manager, and either a staged payload or an absent record with no input.
            // For example, Absent true with Seen true means input arrived that inspection did not
            // predict, so the load is not native.
            native = _load == __state && !_faulted && !__state.Faulted && __exception == null && __runOriginal && __result
                     && RequireManager().Pointer == __state.Manager && (__state.Staged || (__state.Absent && !__state.Seen));
        }
        catch (Exception error) { Warn("The native player load manager could not be validated", error); }

        try
        {
            _manager = __state.Manager;
            // The second argument reports an empty module state: a native load with no record and
            // no input.
            ModuleStorage.CompleteLoad(native, native && __state.Absent && !__state.Seen);
            if (!native) Warn("Native player load did not establish module inventory; saving is blocked until a fresh load.");
        }
        catch (Exception error)
        {
            native = false;
            Warn("Module inventory load completion failed", error);
        }
        finally
        {
            // The flags follow the final verdict even if CompleteLoad threw, and _load is released
            // only if it still points to this frame.
            _contextReady = native;
            _hasData = native && __state.Staged;
            _faulted = !native;
            if (ReferenceEquals(_load, __state)) _load = null;
        }

        return __exception;
    }

    /// <summary>
    /// Receives the raw text the native load supplies to this serializer and only stores it on the
    /// current frame; parsing waits for DeserializeNative.
    /// </summary>
    internal static void CaptureLoadInput(string json)
    {
        try
        {
            RequireThread();
            var state = _load ?? throw new InvalidOperationException("Module inventory input arrived outside a native load.");
            // Input is rejected when it arrives twice, after the directory was judged free of
            // records, or for a different manager.
            if (state.Seen || state.Absent || state.Faulted || RequireManager().Pointer != state.Manager)
                throw new InvalidOperationException("Module inventory input is duplicated or does not match the inspected load.");
            // Seen is set before the blank check, so even an empty carrier stops the load from
            // passing as absent.
            state.Seen = true;
            if (string.IsNullOrWhiteSpace(json)) throw new FormatException("The module inventory carrier is missing.");
            state.RawCarrier = json;
        }
        catch (Exception error)
        {
            _faulted = true;
            if (OnOwnerThread && _load != null) _load.Faulted = true;
            Warn("Module inventory input was rejected", error);
        }
    }

    /// <summary>
    /// Runs after CaptureLoadInput in the same load: parses the stored text into ModSaveData, takes
    /// its inner string and stages it in ModuleStorage; any failure marks the frame faulted so
    /// LoadFinalizer rejects the load.
    /// </summary>
    internal static void DeserializeNative()
    {
        try
        {
            RequireThread();
            var state = _load ?? throw new InvalidOperationException("Module inventory deserialization has no native load.");
            if (state.Faulted || _faulted || !state.Seen || state.Staged || state.RawCarrier == null || RequireManager().Pointer != state.Manager)
                throw new InvalidOperationException("Module inventory deserialization is not current.");

            var raw = state.RawCarrier;
            // The text is consumed once; a second call fails the RawCarrier check above.
            state.RawCarrier = null;
            var data = SaveGameManager.Deserialize<ModSaveData>(raw);
            if (data == null) throw new FormatException("The native module inventory carrier is missing.");
            // The inner value must be a string; a blank payload is treated as missing.
            var json = (string)data.ModData.Get();
            if (string.IsNullOrWhiteSpace(json)) throw new FormatException("The module inventory payload is missing.");
            ModuleStorage.StageLoad(json);
            state.Staged = true;
        }
        catch (Exception error)
        {
            _faulted = true;
            if (OnOwnerThread && _load != null) _load.Faulted = true;
            Warn("Saved module inventory could not be staged", error);
        }
    }

    /// <summary>
    /// Prefix for SaveGameManager.Save: validates the session, opens a SaveFrame and, for a
    /// module-using session, captures inventory before the native writer runs; returning false
    /// skips the save.
    /// </summary>
    private static bool BeforeSave(string dir, bool __runOriginal, out SaveFrame __state)
    {
        __state = null;
        // When another prefix already skipped the save, no frame is opened and SaveFinalizer
        // returns at once on the null state.
        if (!__runOriginal) return true;
        try
        {
            RequireThread();
            if (_faulted) throw new InvalidOperationException("Module inventory persistence is not ready for saving.");
            if (_load != null || _save != null) throw new InvalidOperationException("A native player save or load is already active.");
            // A module-free session may retain the normal vanilla save path.  Without working persistence that is only
            // allowed when this session is proven module-free.
            if (!_ready && (_selected || _hasData))
                throw new InvalidOperationException("Unavailable module persistence cannot save activated or existing extension data.");
            if (_ready) EnsureRegistered();
            // A context never set up by a load is set up here as a new game, which throws for an
            // unobserved load from a save.
            if (!_contextReady) EstablishNewGame(_ready);
            var manager = RequireManager();
            if (manager.Pointer != _manager || manager._loadingInProgress)
                throw new InvalidOperationException("The player save manager changed or is loading.");
            // Fallback saves recheck the directory so a vanilla write never replaces a save that
            // holds a module record.
            if (!_ready && !RecordsProvenAbsent(dir))
                throw new InvalidOperationException("A vanilla fallback cannot overwrite possibly saved module inventory.");

            __state = new SaveFrame { Manager = manager.Pointer };
            // Publishing the frame lets ShouldSerializeNative and SerializeNative see this save;
            // SaveFinalizer clears it even when the prefix refuses.
            _save = __state;
            if (_selected || _hasData)
            {
                // Set before CaptureSave so SaveFinalizer still calls EndSave when the capture
                // throws.
                __state.CaptureEntered = true;
                var json = ModuleStorage.CaptureSave();
                if (string.IsNullOrWhiteSpace(json)) throw new InvalidOperationException("Module inventory capture returned no payload.");
                __state.Carrier = new ModSaveData(json);
            }

            return true;
        }
        catch (Exception error)
        {
            if (__state != null) __state.Refused = true;
            Warn("Native player save refused to protect module inventory", error);
            return false;
        }
    }

    /// <summary>
    /// Checks that the save finished on its manager and that a captured carrier was consumed by
    /// SerializeNative; otherwise persistence is faulted. The native exception is always returned
    /// unchanged.
    /// </summary>
    private static Exception SaveFinalizer(Exception __exception, bool __runOriginal, SaveFrame __state)
    {
        // A null state means BeforeSave opened no frame, so there is nothing to close.
        if (__state == null || __state.Completed) return __exception;
        if (!OnOwnerThread)
        {
            _faulted = true;
            Warn("Module inventory save finalized on the wrong thread; the save gate remains closed.");
            return __exception;
        }

        __state.Completed = true;
        try
        {
            if (!ReferenceEquals(_save, __state) || RequireManager().Pointer != __state.Manager)
                throw new InvalidOperationException("The native save did not finish on its original player save manager.");
            // The serializer hook may not be reached if another save hook skips the method.
            if (!__state.Refused && __runOriginal && __exception == null && __state.Carrier != null && !__state.Serialized)
                throw new InvalidOperationException("The native save skipped the captured module inventory serializer.");
            // An exception from the native save only warns here and does not set _faulted; the
            // Serialized check above is skipped for it.
            if (__exception != null) Warn("The native player save threw; module inventory persistence was not confirmed.");
        }
        catch (Exception error)
        {
            _faulted = true;
            Warn("Module inventory save completion is uncertain", error);
        }
        finally
        {
            // EndSave is paired with every entered capture, even when completion failed, so the
            // storage save gate is released.
            try { if (__state.CaptureEntered) ModuleStorage.EndSave(); }
            catch (Exception error) { _faulted = true; Warn("Module inventory save gate could not be released", error); }
            if (ReferenceEquals(_save, __state)) _save = null;
        }

        return __exception;
    }

    /// <summary>
    /// True during a load frame that is not vanilla-only, or during a save whose frame holds a
    /// carrier and was not refused; false on other threads or once faulted. The serializer exposes
    /// it as ShouldSerialize.
    /// </summary>
    internal static bool ShouldSerializeNative => OnOwnerThread && !_faulted && (_load != null && !_load.VanillaOnly
        || (_save != null && !_save.Refused && _save.Carrier != null));

    /// <summary>
    /// Returns the captured carrier and marks the frame Serialized, which SaveFinalizer requires,
    /// after checking that the frame, the stored context manager and the live manager agree.
    /// </summary>
    internal static ModSaveData SerializeNative()
    {
        RequireThread();
        var state = _save;
        if (_faulted || state == null || state.Refused || state.Carrier == null || state.Manager != _manager || RequireManager().Pointer != state.Manager)
            throw new InvalidOperationException("No captured module inventory save is active.");
        state.Serialized = true;
        return state.Carrier;
    }

    /// <summary>
    /// Returns true only when no inspected source holds a module record; a missing directory counts
    /// as empty, and a non-directory path or a record in more than one source throws.
    /// </summary>
    private static bool RecordsProvenAbsent(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new IOException("The native player save directory cannot be inspected.");
        try
        {
            if ((File.GetAttributes(directory) & FileAttributes.Directory) == 0)
                throw new IOException("The native player save path is not a directory.");
        }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }

        const string seedName = "DortelioModuleInventorySaveData.json";
        const string mainName = "SaveData.json";
        // Consider only the unique module file and the main save, both loose and inside SaveData.zip, and require at most
        // one source that holds module inventory.
        int proof = ExistsForInspection(Path.Combine(directory, seedName)) ? 1 : 0;

        var archive = Path.Combine(directory, "SaveData.zip");
        if (ExistsForInspection(archive))
        {
            // A corrupt archive throws here, and the hooks refuse the load or save.
            using var zip = ZipFile.OpenRead(archive);
            if (FindUniqueEntry(zip, seedName) != null) proof++;
            var entry = FindUniqueEntry(zip, mainName);
            if (entry != null)
            {
                using var stream = entry.Open();
                if (EnvelopeContainsRecord(stream, entry.Length)) proof++;
            }
        }

        var loose = Path.Combine(directory, mainName);
        if (ExistsForInspection(loose))
        {
            using var stream = File.OpenRead(loose);
            if (EnvelopeContainsRecord(stream, stream.Length)) proof++;
        }

        // For example, a loose module file plus a record in the archived SaveData.json gives proof
        // 2 and throws; exactly one source gives 1 and returns false.
        if (proof > 1) throw new IOException("Module inventory appears in multiple native save sources.");
        return proof == 0;
    }

    /// <summary>
    /// Matches entries by their last path segment case-insensitively, but accepts only a root entry
    /// whose full name equals the name exactly. For example, savedata.json at the root throws, and
    /// a second match throws too.
    /// </summary>
    private static ZipArchiveEntry FindUniqueEntry(ZipArchive archive, string name)
    {
        ZipArchiveEntry found = null;
        foreach (var entry in archive.Entries)
        {
            var filename = entry.FullName.AsSpan();
            filename = filename.Slice(filename.LastIndexOfAny('\\', '/') + 1);
            if (!filename.Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase)) continue;
            // Reject directory/case/backslash aliases such as Saves/SaveData.json.
            if (found != null || !string.Equals(entry.FullName, name, StringComparison.Ordinal))
                throw new IOException("The native archive has an ambiguous module inventory or main save entry.");
            found = entry;
        }

        return found;
    }

    /// <summary>
    /// A missing file or parent directory means not present; a directory at the path, or any other
    /// I/O error, propagates.
    /// </summary>
    private static bool ExistsForInspection(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) throw new IOException("A native save file path refers to a directory.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>Decode the wrapper without interpreting or caching its potentially unbounded module payload string.</summary>
    private static bool EnvelopeContainsRecord(Stream stream, long length)
    {
        // Rejects an empty envelope or one above 67,108,864 bytes (64 MiB) before parsing;
        // MaxDepth 64 also bounds nesting.
        if (length <= 0 || length > 64L * 1024 * 1024) throw new FormatException("The native save envelope has an invalid size.");
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 64 });
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("The native save envelope is not an object.");
        bool foundData = false;
        bool foundRecord = false;
        // Only top-level properties named exactly Data are examined; every other property is
        // ignored.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Fail closed on an ambiguous JSON wrapper.  A malformed or competing envelope must not make the module-free
            // vanilla load path pass while authoritative module bytes may already exist.
            if (property.Name != "Data") continue;
            if (foundData || property.Value.ValueKind != JsonValueKind.Object) throw new FormatException("The native save envelope has ambiguous data.");
            foundData = true;
            foreach (var data in property.Value.EnumerateObject())
            {
                // Names are compared ordinally, so a differently cased key is not counted as a
                // record.
                if (string.Equals(data.Name, SerializedName, StringComparison.Ordinal))
                {
                    if (foundRecord) throw new FormatException("The native save envelope duplicates module inventory.");
                    foundRecord = true;
                }
            }
        }

        if (!foundData) throw new FormatException("The native save envelope has no data object.");
        return foundRecord;
    }

    private static void Warn(string message, Exception error = null)
    {
        // Only the exception type name is appended, never its message.
        try { _warning?.Invoke(error == null ? message : message + ": " + error.GetType().Name); }
        catch (Exception) { /* the diagnostic channel must not recurse into storage */ }
    }

    /// <summary>
    /// Per-load state from BeforeLoad to LoadFinalizer: Absent from inspection, Seen once raw input
    /// arrived, Staged once the payload reached ModuleStorage, and Faulted for any rejection.
    /// </summary>
    private sealed class LoadFrame
    {
        internal IntPtr Manager;
        internal bool Completed;
        internal bool Faulted;
        internal bool Absent;
        internal bool Seen;
        internal bool Staged;
        internal bool VanillaOnly;
        internal string RawCarrier;
    }

    /// <summary>
    /// Per-save state from BeforeSave to SaveFinalizer: Refused by the prefix, CaptureEntered for
    /// the EndSave pairing, and Serialized once the carrier was handed over.
    /// </summary>
    private sealed class SaveFrame
    {
        internal IntPtr Manager;
        internal bool Completed;
        internal bool Refused;
        internal bool CaptureEntered;
        internal bool Serialized;
        internal ModSaveData Carrier;
    }
}

/// <summary>
/// Unity Il2Cpp serializer wrapper. Its deserialize input is a state boundary rather than a save-data ownership object.
/// </summary>
internal sealed class ModuleStorageSerializer : Il2CppSystem.Object
{
    /// <summary>
    /// Pointer constructor Il2CppInterop uses when wrapping an existing native object in this
    /// managed type.
    /// </summary>
    public ModuleStorageSerializer(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>
    /// Allocates the native object through the injector; Initialize creates the single instance
    /// used for registration.
    /// </summary>
    public ModuleStorageSerializer()
        : base(ClassInjector.DerivedConstructorPointer<ModuleStorageSerializer>())
    {
        ClassInjector.DerivedConstructorBody(this);
    }

    public string SerializedName => ModuleStoragePersistence.SerializedName;
    public bool UniqueFile => true;
    public bool IncludeInPlayerSave => true;
    /// <summary>
    /// Defers to ShouldSerializeNative, so serialization is offered only while a qualifying frame
    /// is open.
    /// </summary>
    public bool ShouldSerialize => ModuleStoragePersistence.ShouldSerializeNative;
    public int ExecutionOrder => 6971;

    /// <summary>
    /// Wraps Capture as an Il2Cpp delegate; Capture stores the input and returns null, so no
    /// ModSaveData comes out of this step.
    /// </summary>
    private Il2CppSystem.Func<string, ModSaveData> DeserializeOverrideAction =>
        (Il2CppSystem.Func<string, ModSaveData>)(new Func<string, ModSaveData>(Capture));

    private ModSaveData Capture(string json)
    {
        ModuleStoragePersistence.CaptureLoadInput(json);
        return null;
    }

    /// <summary>
    /// The argument is ignored; DeserializeNative parses the text stored earlier by Capture.
    /// </summary>
    private void OnDeserialize(ModSaveData ignored) => ModuleStoragePersistence.DeserializeNative();
    private ModSaveData OnSerialize() => ModuleStoragePersistence.SerializeNative();
}
