/*
 * Keeps small JSON records for the current world, keyed by owner and record name, and carries them
 * through the game's native save system as one injected serializer entry. Callers get a
 * WorldRecordContext from TryGetCurrent and pass it to ReadJson, WriteJson and Remove. Each of
 * those calls rechecks thread, server role, save manager and generation, so a context from before
 * a Reset turns stale. Loads run BeforeNativeLoad, then DeserializeNative through the injected
 * serializer, then AfterNativeLoad; saves run BeforeNativeSave, SerializeNative and
 * AfterNativeSave. All state is static, and most entry points compare the calling thread with the
 * one that ran Initialize. When saved data fails to decode, its raw text is kept and written back
 * verbatim on save; when even that text is missing, saves are refused.
 */
using Endnight.Types;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using RedLoader;
using Sons.Gameplay.GameSetup;
using Sons.Save;
using SonsSdk;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace Dortelio.Sons;

public static class WorldRecords
{
    /// <summary>
    /// Limits in UTF-8 bytes for one record's JSON text and for the whole encoded document
    /// including every record; MaxRecords caps the number of distinct keys.
    /// </summary>
    public const int MaxRecordBytes = 512 * 1024;
    public const int MaxDocumentBytes = 4 * 1024 * 1024;
    public const int MaxRecords = 128;
    private const int SchemaVersion = 1;
    /// <summary>
    /// Both option sets cap nesting at 32 levels, for parsing and for serializing.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        MaxDepth = 32
    };
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        MaxDepth = 32
    };

    /// <summary>
    /// Managed thread id captured by Initialize. Zero means unavailable, which happens after a
    /// failed initialization or when the generation counter is exhausted.
    /// </summary>
    private static int _ownerThread;
    /// <summary>
    /// Bumped by every Reset. Contexts remember the value they were created under, which is how old
    /// contexts are detected as stale.
    /// </summary>
    private static long _generation;
    private static WorldRecordContext _current;
    /// <summary>
    /// Live records keyed "owner:name" with ordinal comparison; _revision counts successful writes
    /// and removals and is saved with them.
    /// </summary>
    private static Dictionary<string, string> _records = new(StringComparer.Ordinal);
    private static long _revision;
    /// <summary>
    /// Native pointer of the save manager the current records belong to; zero until a world is
    /// bound.
    /// </summary>
    private static IntPtr _manager;
    private static bool _gameStarted;
    /// <summary>
    /// Set when stored records cannot be trusted. While it is set, the API reports InvalidSavedData
    /// and saves fall back to _preservedData.
    /// </summary>
    private static bool _faulted;
    private static string _preservedData;
    private static string _lastProblem;
    /// <summary>
    /// In-flight load and save frames; at most one of each is tracked, and either one makes
    /// ShouldSerializeNative true.
    /// </summary>
    private static WorldRecordLoad _load;
    private static WorldRecordSave _save;

    public static string LastProblem => _lastProblem;
    public static WorldRecordSaveStatus LastSaveStatus { get; private set; }

    /// <summary>
    /// Returns the context for the current world, creating one lazily for a freshly started,
    /// non-client game that was not loaded from a save. The checks run in order: thread, server
    /// role, manager liveness, manager identity, pending load, fault, then creation. A manager
    /// whose pointer differs from the bound one triggers Reset, which drops all records and bumps
    /// the generation before the remaining checks run.
    /// </summary>
    public static bool TryGetCurrent(out WorldRecordContext context, out WorldRecordStatus status)
    {
        context = null;
        status = CheckThread();
        if (status != WorldRecordStatus.Success) return false;

        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                status = WorldRecordStatus.NotServer;
                return false;
            }

            // The last test uses the object's own bool conversion, so a destroyed native manager
            // counts as unavailable.
            if (
                !SaveGameManager.TryGetInstance(out SaveGameManager manager) ||
                manager is null ||
                ((Il2CppObjectBase)manager).WasCollected ||
                !manager
            )
            {
                status = WorldRecordStatus.WorldUnavailable;
                return false;
            }

            if (_manager != IntPtr.Zero && ((Il2CppObjectBase)manager).Pointer != _manager)
                Reset("The save manager changed.");
            // Records are withheld while a load frame is open or the manager reports loading,
            // since they are about to be replaced.
            if (_load is not null || manager._loadingInProgress)
            {
                status = WorldRecordStatus.Loading;
                return false;
            }

            if (_faulted)
            {
                status = WorldRecordStatus.InvalidSavedData;
                return false;
            }

            // Only a new world gets a fresh identity here. A world loaded from a save gets its
            // context only from AfterNativeLoad, which carries the saved identity and records.
            if (
                _current is null &&
                _gameStarted &&
                !GameSetupManager.GameLoadedFromSave() &&
                GameSetupManager.GetSaveGameType() != SaveGameType.MultiplayerClient
            )
            {
                // Registration runs before binding, so a serializer name clash throws here and
                // leaves no context; the catch below turns that into Unavailable.
                EnsureRegistered();
                _manager = ((Il2CppObjectBase)manager).Pointer;
                _current = new WorldRecordContext(Guid.NewGuid(), _generation);
            }

            if (_current is null)
            {
                status = WorldRecordStatus.WorldUnavailable;
                return false;
            }

            context = _current;
            status = WorldRecordStatus.Success;
            return true;
        }
        catch (Exception exception)
        {
            ReportProblem("World record context is unavailable", exception);
            status = WorldRecordStatus.Unavailable;
            return false;
        }
    }

    /// <summary>
    /// Returns the stored JSON text for owner and name once CheckContext confirms the context is
    /// the live one; a missing key gives NotFound with json null.
    /// </summary>
    public static WorldRecordStatus ReadJson(
        WorldRecordContext context,
        string owner,
        string name,
        out string json
    )
    {
        json = null;
        WorldRecordStatus status = CheckContext(context);
        if (status != WorldRecordStatus.Success) return status;
        if (!TryKey(owner, name, out string key))
            return WorldRecordStatus.InvalidRecord;
        return !_records.TryGetValue(key, out json)
            ? WorldRecordStatus.NotFound
            : WorldRecordStatus.Success;
    }

    /// <summary>
    /// Validates the key and the JSON, then builds a copy with the change and encodes it at the
    /// next revision to measure its size. The live dictionary and revision change only if that copy
    /// fits, so a rejected write leaves nothing half-applied. Example: with 128 keys stored, a new
    /// key returns LimitReached, while overwriting an existing key still goes on to the size check.
    /// </summary>
    public static WorldRecordStatus WriteJson(
        WorldRecordContext context,
        string owner,
        string name,
        string json
    )
    {
        WorldRecordStatus status = CheckContext(context);
        if (status != WorldRecordStatus.Success) return status;
        if (!TryKey(owner, name, out string key) || !ValidJson(json))
            return WorldRecordStatus.InvalidRecord;
        // A revision at long.MaxValue also stops writes, since the increment below would overflow.
        if ((!_records.ContainsKey(key) && _records.Count == MaxRecords) || _revision == long.MaxValue)
            return WorldRecordStatus.LimitReached;

        var updated = new Dictionary<string, string>(_records, StringComparer.Ordinal)
        {
            [key] = json
        };
        if (
            System.Text.Encoding.UTF8.GetByteCount(
                Encode(_current.WorldId, _revision + 1, updated)
            ) > MaxDocumentBytes
        )
            return WorldRecordStatus.LimitReached;

        _records = updated;
        _revision++;
        return WorldRecordStatus.Success;
    }

    /// <summary>
    /// Removal can only shrink the document, so no size check is needed, but it still needs room in
    /// the revision counter.
    /// </summary>
    public static WorldRecordStatus Remove(
        WorldRecordContext context,
        string owner,
        string name
    )
    {
        WorldRecordStatus status = CheckContext(context);
        if (status != WorldRecordStatus.Success) return status;
        if (!TryKey(owner, name, out string key))
            return WorldRecordStatus.InvalidRecord;
        if (!_records.ContainsKey(key)) return WorldRecordStatus.NotFound;
        if (_revision == long.MaxValue) return WorldRecordStatus.LimitReached;
        _records.Remove(key);
        _revision++;
        return WorldRecordStatus.Success;
    }

    internal static bool IsCurrent(WorldRecordContext context) =>
        CheckContext(context) == WorldRecordStatus.Success;

    /// <summary>
    /// Returns Unavailable when initialization never succeeded, the serializer object is missing or
    /// SaveLifecycle.State.HarmonyPatchesInstalled is false; otherwise only the owner thread
    /// passes.
    /// </summary>
    private static WorldRecordStatus CheckThread()
    {
        if (_ownerThread == 0 || _serializer is null || !SaveLifecycle.State.HarmonyPatchesInstalled)
            return WorldRecordStatus.Unavailable;
        return Environment.CurrentManagedThreadId == _ownerThread
            ? WorldRecordStatus.Success
            : WorldRecordStatus.WrongThread;
    }

    /// <summary>
    /// A context is valid only if it is the very object TryGetCurrent returns now and its
    /// generation matches. Example: a context made at generation 3 fails once a Reset raises the
    /// generation to 4, because TryGetCurrent then yields no context or a different one.
    /// </summary>
    private static WorldRecordStatus CheckContext(WorldRecordContext context)
    {
        if (!TryGetCurrent(out WorldRecordContext current, out WorldRecordStatus status))
            return status;
        return ReferenceEquals(context, current) && context.Generation == _generation
            ? WorldRecordStatus.Success
            : WorldRecordStatus.StaleWorld;
    }

    /// <summary>
    /// Example: owner "my-mod" and name "state.v2" give key "my-mod:state.v2". Since ':' is not a
    /// valid ID character, Decode can split stored keys back into exactly two parts.
    /// </summary>
    private static bool TryKey(string owner, string name, out string key)
    {
        key = null;
        if (!ValidId(owner) || !ValidId(name)) return false;
        key = owner + ":" + name;
        return true;
    }

    /// <summary>
    /// Accepts 1 to 96 characters drawn from lowercase ASCII letters, digits, '_', '-' and '.';
    /// uppercase letters, spaces and ':' are rejected.
    /// </summary>
    private static bool ValidId(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 96) return false;
        foreach (char character in value)
        {
            bool valid =
                character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.';
            if (!valid) return false;
        }
        return true;
    }

    /// <summary>
    /// The character-count test is a cheap early exit: UTF-8 never needs fewer bytes than the
    /// string has UTF-16 chars, so a string over the limit in chars is over it in bytes too. Any
    /// parseable JSON value passes, not only objects.
    /// </summary>
    private static bool ValidJson(string value)
    {
        if (
            value is null ||
            value.Length > MaxRecordBytes ||
            System.Text.Encoding.UTF8.GetByteCount(value) > MaxRecordBytes
        )
            return false;
        try
        {
            using var _ = JsonDocument.Parse(value, DocumentOptions);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The property names here must match the four fields Decode requires. Record values are JSON
    /// text stored as JSON strings, so they are escaped inside the document rather than nested.
    /// </summary>
    private static string Encode(
        Guid worldId,
        long revision,
        Dictionary<string, string> records
    ) => JsonSerializer.Serialize(
        new
        {
            Version = SchemaVersion,
            WorldId = worldId,
            Revision = revision,
            Records = records
        },
        JsonOptions
    );

    /// <summary>
    /// Strict inverse of Encode: the root must hold exactly Version, WorldId, Revision and Records,
    /// each once, and no other field. Wrong value kinds raise exceptions from the JsonElement
    /// getters, and every failure propagates to the caller, which treats the data as unreadable.
    /// Each record is checked with the same key and JSON rules as WriteJson, and the 128-record cap
    /// applies.
    /// </summary>
    private static void Decode(
        string json,
        out Guid worldId,
        out long revision,
        out Dictionary<string, string> records
    )
    {
        worldId = Guid.Empty;
        revision = 0;
        records = new Dictionary<string, string>(StringComparer.Ordinal);
        if (
            json is null ||
            json.Length > MaxDocumentBytes ||
            System.Text.Encoding.UTF8.GetByteCount(json) > MaxDocumentBytes
        )
            throw new JsonException("World record document is missing or exceeds its limit.");

        using JsonDocument document = JsonDocument.Parse(json, DocumentOptions);
        JsonElement root = document.RootElement;
        var fields = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in root.EnumerateObject())
        {
            string name = property.Name;
            // Duplicates and unknown names throw inside the loop, so the count checked after it
            // can only fall short when a field is missing.
            if (!fields.Add(name))
                throw new JsonException("Duplicate world record field.");
            switch (name)
            {
                case "Version":
                    if (property.Value.GetInt32() != SchemaVersion)
                        throw new JsonException("Unsupported world record version.");
                    break;
                case "WorldId":
                    worldId = property.Value.GetGuid();
                    if (worldId == Guid.Empty)
                        throw new JsonException("Missing world identity.");
                    break;
                case "Revision":
                    revision = property.Value.GetInt64();
                    if (revision < 0)
                        throw new JsonException("Invalid world revision.");
                    break;
                case "Records":
                    foreach (JsonProperty record in property.Value.EnumerateObject())
                    {
                        string key = record.Name;
                        string[] parts = key.Split(':');
                        string value = record.Value.GetString();
                        if (
                            records.Count == MaxRecords ||
                            parts.Length != 2 ||
                            !ValidId(parts[0]) ||
                            !ValidId(parts[1]) ||
                            !ValidJson(value) ||
                            !records.TryAdd(key, value)
                        )
                            throw new JsonException("Invalid world record.");
                    }
                    break;
                default:
                    throw new JsonException("Unknown world record field.");
            }
        }
        // Four distinct known names means every required field was present.
        if (fields.Count != 4) throw new JsonException("Incomplete world record document.");
    }

    /// <summary>
    /// Drops every record and frame and bumps the generation, so all contexts handed out earlier
    /// become stale. When the generation cannot grow any further, _ownerThread is cleared instead,
    /// which makes CheckThread report Unavailable from then on.
    /// </summary>
    private static void Reset(string reason)
    {
        _current = null;
        _records = new Dictionary<string, string>(StringComparer.Ordinal);
        _revision = 0;
        _manager = IntPtr.Zero;
        _gameStarted = false;
        _faulted = false;
        _preservedData = null;
        _load = null;
        _save = null;
        _lastProblem = reason;
        LastSaveStatus = WorldRecordSaveStatus.None;
        if (_generation < long.MaxValue) _generation++;
        else _ownerThread = 0;
    }

    /// <summary>
    /// Logs only the operation and the exception type name. Logging failures are swallowed, so
    /// reporting never throws into the caller.
    /// </summary>
    private static void ReportProblem(string operation, Exception error)
    {
        _lastProblem = operation + " (" + error.GetType().Name + ").";
        try { RuntimeEntryPoint.LogSource?.LogWarning(_lastProblem); }
        catch (Exception) { }
    }

    /// <summary>
    /// Name the native save system uses for this serializer; EnsureRegistered refuses to register
    /// when a different serializer already claims it.
    /// </summary>
    internal const string SerializedName = "DortelioWorld";
    private static bool _initializationAttempted;
    private static WorldRecordSerializer _serializer;
    private static ISaveGameSerializer<ModSaveData> _nativeSerializer;

    /// <summary>
    /// Runs once, even after a failure. It records the owner thread and injects ModSaveData and
    /// WorldRecordSerializer into IL2CPP, exposing the serializer as
    /// ISaveGameSerializer&lt;ModSaveData&gt;. It then wraps that object for the native registry,
    /// registers it, and subscribes to scene, game start and world exit events. On failure
    /// _ownerThread goes back to zero, so CheckThread reports Unavailable and BeforeNativeSave
    /// returns false for non-player-only saves.
    /// </summary>
    internal static void Initialize()
    {
        if (_initializationAttempted) return;
        _initializationAttempted = true;
        try
        {
            _ownerThread = Environment.CurrentManagedThreadId;
            ClassInjector.RegisterTypeInIl2Cpp<ModSaveData>();
            ClassInjector.RegisterTypeInIl2Cpp<WorldRecordSerializer>(new RegisterTypeOptions
            {
                Interfaces = new[] { typeof(ISaveGameSerializer<ModSaveData>) }
            });
            _serializer = new WorldRecordSerializer();
            _nativeSerializer = new ISaveGameSerializer<ModSaveData>(_serializer.Pointer);
            EnsureRegistered();

            GameRuntime.SceneChanged += OnScene;
            SdkEvents.OnGameStart.Subscribe((LemonAction)OnGameStarted);
            SdkEvents.OnWorldExited.Subscribe((LemonAction)OnWorldExited);
        }
        catch (Exception exception)
        {
            _ownerThread = 0;
            ReportProblem("World record initialization failed", exception);
        }
    }

    /// <summary>
    /// Scans both the static pending queue and the live manager's list for a different serializer
    /// using the same name, throwing on a clash, and only then registers this one.
    /// </summary>
    private static void EnsureRegistered()
    {
        if (_nativeSerializer is null)
            throw new InvalidOperationException("World record serializer is unavailable.");
        CheckNames(SaveGameManager._serializerQueue);
        if (
            SaveGameManager.TryGetInstance(out SaveGameManager manager) &&
            manager is not null &&
            !((Il2CppObjectBase)manager).WasCollected &&
            manager
        )
            CheckNames(manager._serializers);
        SaveGameManager.RegisterSerializer(_nativeSerializer);
    }

    private static void CheckNames(Il2CppSystem.Collections.Generic.List<IRegisteredSerializer> serializers)
    {
        if (serializers is null) return;
        for (int index = 0; index < serializers.Count; index++)
        {
            IRegisteredSerializer existing = serializers[index];
            // An entry that is this serializer passes, so an earlier registration of it is not
            // treated as a clash.
            if (
                existing is not null &&
                existing.HasTarget &&
                string.Equals(existing.Name, SerializedName, StringComparison.Ordinal) &&
                !existing.Is(_serializer)
            )
                throw new InvalidOperationException(
                    "Another serializer uses the " + SerializedName + " save name."
                );
        }
    }

    /// <summary>
    /// A Loaded Title or Loading scene ends the world, so the records are reset; other threads and
    /// phases are ignored.
    /// </summary>
    private static void OnScene(SceneEvent scene)
    {
        if (Environment.CurrentManagedThreadId != _ownerThread || scene.Phase != "Loaded")
            return;
        if (scene.SceneKind == "Title" || scene.SceneKind == "Loading")
            Reset(null);
    }

    /// <summary>
    /// Marks that a game has started, which lets TryGetCurrent create a context for a new world.
    /// </summary>
    private static void OnGameStarted()
    {
        if (CheckThread() != WorldRecordStatus.Success) return;
        try { _gameStarted = true; }
        catch (Exception exception) { ReportProblem("World start could not be observed", exception); }
    }

    private static void OnWorldExited()
    {
        if (Environment.CurrentManagedThreadId == _ownerThread) Reset(null);
    }

    /// <summary>
    /// Opens a load frame after a full Reset, so records of the previous world never survive into
    /// the next one; multiplayer clients get no frame. The frame remembers the manager pointer and
    /// whether the save folder provably holds no record. A failure marks the frame faulted instead
    /// of throwing, and the frame is still returned.
    /// </summary>
    internal static WorldRecordLoad BeforeNativeLoad(string directory, SaveGameType type)
    {
        if (CheckThread() != WorldRecordStatus.Success) return null;
        Reset(null);
        if (type == SaveGameType.MultiplayerClient) return null;
        var frame = new WorldRecordLoad();
        _load = frame;
        try
        {
            EnsureRegistered();
            if (
                !SaveGameManager.TryGetInstance(out SaveGameManager manager) ||
                manager is null ||
                ((Il2CppObjectBase)manager).WasCollected ||
                !manager
            )
                throw new InvalidOperationException("Save manager is unavailable.");
            frame.Manager = ((Il2CppObjectBase)manager).Pointer;
            frame.AbsenceProven = RecordsProvenAbsent(directory);
        }
        catch (Exception exception)
        {
            frame.Faulted = true;
            ReportProblem("World record load could not start", exception);
        }
        return frame;
    }

    /// <summary>
    /// Commits a load frame once. A frame that is not the tracked one means loads overlapped, so
    /// everything is reset and marked faulted. A failed load or a different manager faults without
    /// preserved data, so later saves are refused. If the serializer never saw data and absence was
    /// not proven, saved records may exist unread, which also faults. Otherwise a faulted frame
    /// keeps its raw text for writing back, and a clean frame becomes the current records.
    /// </summary>
    internal static void AfterNativeLoad(WorldRecordLoad frame, bool success)
    {
        if (frame is null || Environment.CurrentManagedThreadId != _ownerThread) return;
        if (frame.Completed) return;
        frame.Completed = true;
        if (!ReferenceEquals(frame, _load))
        {
            Reset("Overlapping world loads cannot share records.");
            _faulted = true;
            return;
        }
        _load = null;
        try
        {
            if (
                !success ||
                !SaveGameManager.TryGetInstance(out SaveGameManager manager) ||
                manager is null ||
                ((Il2CppObjectBase)manager).WasCollected ||
                !manager ||
                ((Il2CppObjectBase)manager).Pointer != frame.Manager
            )
            {
                _faulted = true;
                _lastProblem = "The native world load did not complete on its original save manager.";
                return;
            }
            _manager = frame.Manager;
            if (!frame.Seen && !frame.AbsenceProven)
            {
                _faulted = true;
                _lastProblem =
                    "The game skipped a possibly existing Dortelio" +
                    " world record. Recover or reload the world before saving.";
                return;
            }
            _faulted = frame.Faulted;
            _preservedData = frame.Faulted ? frame.RawData : null;
            if (frame.Faulted) return;
            _records = frame.Records ?? new Dictionary<string, string>(StringComparer.Ordinal);
            _revision = frame.Revision;
            // A world whose save held records keeps its stored identity; one proven to have none
            // gets a new identity.
            _current = new WorldRecordContext(frame.Seen ? frame.WorldId : Guid.NewGuid(), _generation);
        }
        catch (Exception exception)
        {
            _faulted = true;
            ReportProblem("World record load could not finish", exception);
        }
    }

    /// <summary>
    /// Player-only saves, and saves before Initialize has been attempted, pass through without a
    /// frame. Other saves are allowed only with no load or save in flight, with readable records or
    /// preserved raw text, with a registered serializer, and with the same manager as the records.
    /// A new world without a context gets one here; a loaded world without one is refused, since
    /// its saved records were never read. Any refusal sets LastSaveStatus to Refused and returns
    /// false.
    /// </summary>
    internal static bool BeforeNativeSave(bool playerOnly, out WorldRecordSave frame)
    {
        frame = null;
        if (playerOnly || !_initializationAttempted) return true;
        try
        {
            if (CheckThread() != WorldRecordStatus.Success)
                throw new InvalidOperationException("World record save hooks are unavailable on this thread.");
            if (_load is not null || _save is not null)
                throw new InvalidOperationException("A world save or load is already active.");
            if (_faulted && _preservedData is null)
                throw new InvalidOperationException("Unreadable world records must be recovered before saving.");
            EnsureRegistered();
            if (
                !SaveGameManager.TryGetInstance(out SaveGameManager manager) ||
                manager is null ||
                ((Il2CppObjectBase)manager).WasCollected ||
                !manager
            )
                throw new InvalidOperationException("The world save manager is unavailable.");
            if (_manager != IntPtr.Zero && ((Il2CppObjectBase)manager).Pointer != _manager)
                throw new InvalidOperationException("The world save manager changed.");
            if (!_faulted && _current is null)
            {
                if (GameSetupManager.GameLoadedFromSave())
                    throw new InvalidOperationException("This world's load was not observed; reload before saving its records.");
                _manager = ((Il2CppObjectBase)manager).Pointer;
                _current = new WorldRecordContext(Guid.NewGuid(), _generation);
            }
            // The frame pins the generation and the manager, so SerializeNative can detect a Reset
            // between this point and serialization.
            frame = new WorldRecordSave
            {
                Manager = ((Il2CppObjectBase)manager).Pointer,
                Generation = _generation
            };
            _save = frame;
            LastSaveStatus = WorldRecordSaveStatus.None;
            return true;
        }
        catch (Exception exception)
        {
            LastSaveStatus = WorldRecordSaveStatus.Refused;
            ReportProblem("Native world save refused to avoid losing Dortelio records", exception);
            return false;
        }
    }

    /// <summary>
    /// Only the matching frame is cleared, so a stale frame from an earlier save cannot end a newer
    /// one.
    /// </summary>
    internal static void AfterNativeSave(WorldRecordSave frame)
    {
        if (frame is not null && ReferenceEquals(frame, _save)) _save = null;
    }

    /// <summary>
    /// Lets the native serializer take part only while a load or save frame is open on the owner
    /// thread.
    /// </summary>
    internal static bool ShouldSerializeNative =>
        Environment.CurrentManagedThreadId == _ownerThread && (_load is not null || _save is not null);

    /// <summary>
    /// Writes the preserved raw text verbatim when faulted, and otherwise the encoded records at
    /// the current revision; LastSaveStatus records which one happened.
    /// </summary>
    internal static ModSaveData SerializeNative()
    {
        if (_save is null || _save.Generation != _generation || _save.Manager != _manager)
            throw new InvalidOperationException("No current native world save is active.");
        string data = _faulted ? _preservedData : Encode(_current.WorldId, _revision, _records);
        if (data is null) throw new InvalidOperationException("World records cannot be serialized.");
        ModSaveData save = new(data);
        LastSaveStatus = _faulted
            ? WorldRecordSaveStatus.Preserved
            : WorldRecordSaveStatus.Serialized;
        return save;
    }

    /// <summary>
    /// Feeds serializer input into the open load frame, and only the first input counts. A second
    /// input marks the frame faulted and drops its raw text, so that load ends with saves refused.
    /// Decode failures keep the raw text, so unreadable data can still be written back unchanged.
    /// </summary>
    internal static void DeserializeNative(string json)
    {
        WorldRecordLoad frame = _load;
        if (frame is null || Environment.CurrentManagedThreadId != _ownerThread) return;
        if (frame.Seen)
        {
            frame.Faulted = true;
            frame.RawData = null;
            _lastProblem = "Duplicate world record serializer input. Reload or recover the world before saving.";
            return;
        }
        // Seen is set before parsing, so even a failed read counts as present data for
        // AfterNativeLoad's absence check.
        frame.Seen = true;
        try
        {
            ModSaveData save = SaveGameManager.Deserialize<ModSaveData>(json);
            if (save is null) throw new InvalidOperationException("Missing native world record carrier.");
            frame.RawData = (string)save.ModData.Get();
            Decode(frame.RawData, out frame.WorldId, out frame.Revision, out frame.Records);
        }
        catch (Exception exception)
        {
            frame.Faulted = true;
            ReportProblem("Saved Dortelio world records could not be read", exception);
        }
    }

    /// <summary>
    /// Returns true only when none of the inspected places holds this serializer's data. That means
    /// no plain DortelioWorldSaveData.json, no entry of that name in SaveData.zip, and no
    /// SaveData.json envelope inside or beside the archive that lists it. Any exception, or a blank
    /// directory, counts as not proven.
    /// </summary>
    private static bool RecordsProvenAbsent(string directory)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(directory)) return false;
            string record = SerializedName + "SaveData.json";
            string plain = Path.Combine(directory, record);
            if (ExistsForInspection(plain)) return false;
            string archive = Path.Combine(directory, "SaveData.zip");
            if (ExistsForInspection(archive))
            {
                using ZipArchive bundle = ZipFile.OpenRead(archive);
                if (bundle.GetEntry(record) is not null) return false;
                ZipArchiveEntry envelope = bundle.GetEntry("SaveData.json");
                if (envelope is not null)
                {
                    using Stream stream = envelope.Open();
                    if (!EnvelopeProvesAbsence(stream, envelope.Length)) return false;
                }
            }
            string loose = Path.Combine(directory, "SaveData.json");
            if (ExistsForInspection(loose))
            {
                using FileStream stream = File.OpenRead(loose);
                if (!EnvelopeProvesAbsence(stream, stream.Length)) return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            ReportProblem("Existing world record presence could not be established", exception);
            return false;
        }
    }

    /// <summary>
    /// Only not-found errors mean absence. Any other error, such as denied access, propagates and
    /// makes RecordsProvenAbsent return false.
    /// </summary>
    private static bool ExistsForInspection(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Absence is proven only by a parseable envelope of 1 byte to 64 MiB whose root object has
    /// exactly one Data object without a DortelioWorld key. A missing Data field proves nothing and
    /// returns false.
    /// </summary>
    private static bool EnvelopeProvesAbsence(Stream stream, long length)
    {
        if (length <= 0 || length > 64L * 1024 * 1024) return false;
        using JsonDocument document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 64 });
        if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
        bool foundData = false;
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            if (property.Name is not "Data") continue;
            if (foundData || property.Value.ValueKind != JsonValueKind.Object) return false;
            foundData = true;
            foreach (JsonProperty mod in property.Value.EnumerateObject())
                if (mod.Name == SerializedName) return false;
        }
        return foundData;
    }
}

/// <summary>
/// Handle returned by TryGetCurrent. It works only while it is the exact current object at the
/// current generation, which IsCurrent rechecks on every read.
/// </summary>
public sealed class WorldRecordContext
{
    internal WorldRecordContext(Guid worldId, long generation)
    {
        WorldId = worldId;
        Generation = generation;
    }
    public Guid WorldId { get; }
    public long Generation { get; }
    public bool IsCurrent => WorldRecords.IsCurrent(this);
}

/// <summary>
/// State of one native load from BeforeNativeLoad to AfterNativeLoad; WorldId, Revision and Records
/// are filled as out parameters by Decode.
/// </summary>
internal sealed class WorldRecordLoad
{
    internal IntPtr Manager;
    internal bool Completed;
    internal bool Seen;
    internal bool AbsenceProven;
    internal bool Faulted;
    internal string RawData;
    internal Guid WorldId;
    internal long Revision;
    internal Dictionary<string, string> Records;
}

internal sealed class WorldRecordSave
{
    internal IntPtr Manager;
    internal long Generation;
    internal bool Refused;
}

/// <summary>
/// IL2CPP-injected object that the native save system sees through
/// ISaveGameSerializer&lt;ModSaveData&gt;; its members forward to WorldRecords.
/// </summary>
internal sealed class WorldRecordSerializer : Il2CppSystem.Object
{
    private string _pending;

    public WorldRecordSerializer(IntPtr pointer) : base(pointer) { }

    public WorldRecordSerializer()
        : base(ClassInjector.DerivedConstructorPointer<WorldRecordSerializer>())
        => ClassInjector.DerivedConstructorBody(this);

    public string SerializedName => WorldRecords.SerializedName;
    public bool UniqueFile => true;

    public bool ShouldSerialize => WorldRecords.ShouldSerializeNative;

    /// <summary>
    /// Excluded from player saves, matching BeforeNativeSave, which opens no frame for player-only
    /// saves.
    /// </summary>
    public bool IncludeInPlayerSave => false;

    public int ExecutionOrder => 6970;

    /// <summary>
    /// Capture keeps the raw input and returns null instead of a parsed object. OnDeserialize then
    /// hands that stored text to DeserializeNative and clears it, ignoring its own argument.
    /// </summary>
    private Il2CppSystem.Func<string, ModSaveData> DeserializeOverrideAction =>
        (Il2CppSystem.Func<string, ModSaveData>)new Func<string, ModSaveData>(Capture);
    private ModSaveData OnSerialize() => WorldRecords.SerializeNative();
    private ModSaveData Capture(string json)
    {
        _pending = json;
        return null;
    }
    private void OnDeserialize(ModSaveData ignored)
    {
        string json = _pending;
        _pending = null;
        WorldRecords.DeserializeNative(json);
    }
}

/// <summary>
/// Read-only snapshot of one save registry entry; the constructor is internal, so only this
/// assembly creates instances.
/// </summary>
public sealed class SaveRegistryEntrySnapshot
{
    internal SaveRegistryEntrySnapshot(
        string key,
        string modId,
        string name,
        bool includeInPlayerSave,
        string storageMode,
        string registeredUtc)
    {
        Key = key;
        ModId = modId;
        Name = name;
        IncludeInPlayerSave = includeInPlayerSave;
        StorageMode = storageMode;
        RegisteredUtc = registeredUtc;
    }

    public string Key { get; }
    public string ModId { get; }
    public string Name { get; }
    public bool IncludeInPlayerSave { get; }
    public string StorageMode { get; }
    public string RegisteredUtc { get; }
}
