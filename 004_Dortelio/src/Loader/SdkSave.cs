/*
 * Keeps the table of mod saveables and plugs them into the game's save system through one injected
 * serializer. Register and Unregister edit the shared SonsSaveTools.CustomSaveables table under a
 * lock. Initialize injects the Il2Cpp types, claims the shared serializer instance and registers
 * it, and refuses if another serializer already holds the "Mod" name. On save, each registration
 * still current is serialized to a named JSON entry, and all entries are packed into one
 * ModSaveData. On load, the packed list is validated whole, each entry goes to its saveable, and
 * callback errors are gathered. A per-name cache of the last good payloads covers saveables that
 * fail on a later save of the same save id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SonsSdk;
using Sons.Events;
using Sons.Save;
using Endnight.Types;
using RedLoader.Utils;
using RedLoader;

namespace Dortelio.Loader;

internal sealed class SdkSave : ISdkSaveDriver
{
    /// <summary>
    /// Create returns this single instance, so serializer ownership and the payload cache are
    /// shared by every caller.
    /// </summary>
    private static readonly SdkSave Driver = new();
    /// <summary>
    /// Guards every read and write of SonsSaveTools.CustomSaveables in this class.
    /// </summary>
    private static readonly object SyncRoot = new();

    private RedloaderModSerializer _serializer;
    private ISaveGameSerializer<ModSaveData> _nativeSerializer;

    internal static ISdkSaveDriver Create() => Driver;

    public void Register<T>(ICustomSaveable<T> saveable)
    {
        ArgumentNullException.ThrowIfNull(saveable);

        string name = saveable.Name;
        lock (SyncRoot)
            SonsSaveTools.CustomSaveables.Add(name, new CustomRegisteredSerializers<T>(saveable));
    }

    public void Unregister<T>(ICustomSaveable<T> saveable)
    {
        ArgumentNullException.ThrowIfNull(saveable);

        lock (SyncRoot)
        {
            List<string> names = null;
            // Keys are gathered first because removing from the table while enumerating it would
            // break the loop; one saveable may sit under several names.
            foreach (var registration in SonsSaveTools.CustomSaveables)
            {
                if (!registration.Value.Is(saveable))
                    continue;

                (names ??= []).Add(registration.Key);
            }

            if (names == null)
                return;

            foreach (var name in names)
                SonsSaveTools.CustomSaveables.Remove(name);
        }
    }

    /// <summary>
    /// A copy lets save and load callbacks run outside the lock while registrations change.
    /// </summary>
    private static Dictionary<string, ICustomRegisteredSerializer> CaptureRegistrations()
    {
        lock (SyncRoot)
            return new Dictionary<string, ICustomRegisteredSerializer>(SonsSaveTools.CustomSaveables);
    }

    /// <summary>
    /// Compares by reference, so a name unregistered, or re-registered with a new object since the
    /// snapshot, no longer counts.
    /// </summary>
    private static bool IsCurrent(string name, ICustomRegisteredSerializer registration)
    {
        lock (SyncRoot)
            return SonsSaveTools.CustomSaveables.TryGetValue(name, out var current) && ReferenceEquals(current, registration);
    }


    public void Initialize()
    {
        // The types must be known to Il2Cpp before the serializer object is built below.
        ClassInjector.RegisterTypeInIl2Cpp<ModSaveData>();
        ClassInjector.RegisterTypeInIl2Cpp<RedloaderModSerializer>(new()
        {
            LogSuccess = true,
            Interfaces = new[] { typeof(ISaveGameSerializer<ModSaveData>) }
        });

        if (_serializer == null)
        {
            // Another owner already set the shared Instance, so this driver does not replace it.
            if (RedloaderModSerializer.Instance != null)
                throw new InvalidOperationException("The shared mod save serializer already has another owner.");

            _serializer = new RedloaderModSerializer();
            RedloaderModSerializer.Instance = _serializer;
        }

        // Wraps the same native object as the interface type SaveGameManager expects; repeat calls
        // reuse both objects.
        _nativeSerializer ??= new ISaveGameSerializer<ModSaveData>(_serializer.Pointer);

        RegisterSerializer();
    }

    public void RegisterSerializer()
    {
        // Registration stops if either managed wrapper was collected or the shared Instance now
        // points elsewhere.
        if (_serializer == null || _serializer.WasCollected || _nativeSerializer == null || _nativeSerializer.WasCollected)
            throw new InvalidOperationException("The shared mod save serializer is unavailable or its owner changed.");

        if (!ReferenceEquals(RedloaderModSerializer.Instance, _serializer))
            throw new InvalidOperationException("The shared mod save serializer is unavailable or its owner changed.");

        // Both the pending queue and any live manager's list are checked for the name clash.
        CheckName(SaveGameManager._serializerQueue);

        if (Endnight.Types.SingletonBehaviour<SaveGameManager>.TryGetInstance(out var instance) && instance != null && !instance.WasCollected && instance)
            CheckName(instance._serializers);

        SaveGameManager.RegisterSerializer(_nativeSerializer, false);
    }

    private void CheckName(Il2CppSystem.Collections.Generic.List<IRegisteredSerializer> serializers)
    {
        if (serializers is null)
            return;

        for (int i = 0; i < serializers.Count; i++)
        {
            var item = serializers[i];
            // Entries that are null, collected, targetless or this driver's own serializer are
            // skipped.
            if (item != null && !item.WasCollected && item.HasTarget && string.Equals(item.Name, "Mod", StringComparison.Ordinal) && !item.Is(_serializer))
                throw new InvalidOperationException("Another serializer uses the Mod save name.");
        }
    }

        // Returns the most recent successfully serialized payload per saveable name. Seeded
        // by a successful Load (so reloading the same world after a failed Save still has a
        // fallback) and refreshed whenever a per-saveable Serialize call succeeds.
        private readonly Dictionary<string, string> _lastPayloads = new(StringComparer.Ordinal);
        // Cache is only valid for the save id it was gathered from; otherwise a failed first
        // save in a new save (which would return an empty list and overwrite the cache) would
        // wipe it on the next non-failing serialize.
        private uint? _lastPayloadSaveId;

        // Acts as a pure temp cache: the build/deserialize methods return freshly-built
        // values only. This driver retains a raw payload cache solely as failure fallback.
        public string Serialize<T>(CustomRegisteredSerializers<T> registration)
        {
            var data = registration.Serializer.Save();

            // Saveables without their own JSON handling use the loader's default JSON encoding.
            if (registration.Serializer is not ICustomJsonSaveable<T> jsonSerializer)
                return LoaderUtils.JsonSerialize(data);

            return jsonSerializer.Serialize(data);
        }

        public void Deserialize<T>(CustomRegisteredSerializers<T> registration, string json)
        {
            T data;
            var ser = registration.Serializer;
            if (ser is ICustomJsonSaveable<T> jsonSerializer)
                data = jsonSerializer.Deserialize(json);
            else
                data = LoaderUtils.JsonDeserialize<T>(json);

            ser.Load(data);
        }

        public ModSaveData Serialize()
        {
            LogMessage(Color.Yellow, new string('=', 50));
            LogMessage(Color.Yellow, "SERIALIZING MOD DATA");
            var sw = Stopwatch.StartNew();
            var saveData = new List<NamedSaveData>();
            var saveId = TryGetSelectedSaveId();
            // A missing or changed save id empties the cache: data cached from save 5 is never
            // written into save 7 for a saveable that fails there.
            if (!saveId.HasValue || saveId != _lastPayloadSaveId)
            {
                _lastPayloads.Clear();
                _lastPayloadSaveId = saveId;
            }

            foreach (var (name, serializer) in CaptureRegistrations())
            {
                // The check is repeated after serializing, so a saveable removed during its own
                // Save call is left out and its cache entry is not updated.
                if (IsCurrent(name, serializer))
                {
                    try
                    {
                        var nsd = new NamedSaveData() { Name = name, Data = serializer.Serialize() };
                        if (IsCurrent(name, serializer))
                        {
                            saveData.Add(nsd);
                            _lastPayloads[name] = nsd.Data;
                        }
                        // The stopwatch restarts after each saveable, so each time shown covers
                        // one entry.
                        LogMessage(Color.Orange, $"Serializing {name} took {sw.ElapsedMilliseconds}ms");
                    }
                    catch (Exception e)
                    {
                        LogError($"Error serializing {name}", e);
                        // With no cached payload, the failing saveable is left out of this save.
                        if (_lastPayloads.TryGetValue(name, out var cached))
                        {
                            saveData.Add(new NamedSaveData() { Name = name, Data = cached });
                            LogMessage(Color.Orange, $"Kept the last good save data for {name}");
                        }
                    }
                    sw.Restart();
                }
            }

            var outcome = new ModSaveData(ModSaveJson.Serialize(saveData));

            sw.Stop();
            LogMessage(Color.Orange, $"Finishing up took {sw.ElapsedMilliseconds}ms");
            LogMessage(Color.Yellow, new string('=', 50));
            return outcome;
        }

        public void Deserialize(ref string pendingData)
        {
            LogMessage(Color.Yellow, new string('=', 50));
            LogMessage(Color.Yellow, "DESERIALIZING MOD DATA");
            // Blank input throws before any state changes.
            if (string.IsNullOrWhiteSpace(pendingData))
                throw new FormatException("The native mod save payload is missing.");

            var sw = Stopwatch.StartNew();
            var modData = SaveGameManager.Deserialize<ModSaveData>(pendingData);
            if (modData is null)
                throw new FormatException("The native mod save carrier is missing.");
            LogMessage(Color.Orange, $"SaveGameManager deserializing took {sw.ElapsedMilliseconds}ms");
            sw.Restart();

            List<NamedSaveData> savedMods;
            Dictionary<string, ICustomRegisteredSerializer> registrations;
            List<Exception> callbackFailures = null;
            try
            {
                savedMods = ModSaveJson.Deserialize((string)modData.ModData.Get());
                if (savedMods is null)
                    throw new FormatException("The embedded mod save list is missing.");

                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var namedSaveData in savedMods)
                {
                    // The whole list is checked before any callback runs, so a malformed entry
                    // rejects the load with no saveable touched.
                    if (namedSaveData is null || namedSaveData.Name is null)
                        throw new FormatException("The embedded mod save list contains an unnamed entry.");

                    // A serializer's deserialize callback runs once per decoded entry, so
                    // duplicate names in the payload would replay state against errors later.
                    if (!seen.Add(namedSaveData.Name))
                        throw new FormatException("The embedded mod save list contains duplicate names.");

                    // An entry whose payload is blank or whitespace is rejected like an unnamed
                    // one.
                    if (string.IsNullOrWhiteSpace(namedSaveData.Data))
                        throw new FormatException("The embedded mod save list contains a missing payload.");
                }
            }
            catch (Exception e)
            {
                LogError("Error in deserializing mod data", e);
                throw;
            }

            // Decode the whole list before letting deserialize callbacks mutate state.
            _lastPayloads.Clear();
            foreach (var namedSaveData in savedMods)
                _lastPayloads[namedSaveData.Name] = namedSaveData.Data;
            // A null id here makes the next Serialize clear this cache.
            _lastPayloadSaveId = TryGetSelectedSaveId();

            // Capture callbacks only after the final carrier is decoded. A failed decode
            // leaves RedLoader's pending bytes exactly as the native caller supplied them.
            registrations = CaptureRegistrations();
            // Clearing the caller's string marks the payload as taken once decoding has succeeded.
            pendingData = null;
            LogMessage(Color.Orange, $"Constructing mod list took {sw.ElapsedMilliseconds}ms");
            sw.Restart();

            foreach (var namedSaveData in savedMods)
            {
                // Entries with no registered saveable are logged and skipped; saveables removed
                // since the snapshot are skipped silently.
                if (registrations.TryGetValue(namedSaveData.Name, out var serializer))
                {
                    if (IsCurrent(namedSaveData.Name, serializer))
                    {
                        try
                        {
                            serializer.Deserialize(namedSaveData.Data);
                            LogMessage(Color.Orange, $"Deserializing {namedSaveData.Name} took {sw.ElapsedMilliseconds}ms");
                        }
                        catch (Exception e)
                        {
                            (callbackFailures ??= []).Add(e);
                            LogError($"Error deserializing {namedSaveData.Name}", e);
                        }
                        sw.Restart();
                    }
                }
                else
                {
                    LogError($"Could not find saveable with name {namedSaveData.Name}");
                }
            }
            sw.Stop();
            LogMessage(Color.Yellow, new string('=', 50));

            if (callbackFailures != null)
                throw new AggregateException("One or more mod data load callbacks failed.", callbackFailures);
        }

        private static uint? TryGetSelectedSaveId()
        {
            // Any failure reading the id yields null, which Serialize treats as a new save.
            try { return global::Sons.Gameplay.GameSetup.GameSetupManager.GetSelectedSaveId(); }
            catch (Exception) { return null; }
        }

        private static void LogMessage(Color color, string message)
        {
            // Logging errors are swallowed so that logging cannot abort a save or load.
            try { RLog.Msg(color, message); }
            catch (Exception) { }
        }

        private static void LogError(string message, Exception error = null)
        {
            try { RLog.Error(error == null ? message : $"{message}: {error}"); }
            catch (Exception) { }
        }

}
