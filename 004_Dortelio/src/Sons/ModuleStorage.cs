/*
 * Keeps per-mod module inventory containers, saves their committed snapshots in one JSON save
 * document, and in multiplayer mirrors each client's containers on the host so both sides agree on
 * every transfer. All state is static, and most entry points return or throw unless they run on
 * the thread recorded by Initialize. The world lifecycle runs ResetForLoad on world exit, then
 * StageLoad and CompleteLoad; a save runs CaptureSave followed by EndSave. A transfer starts in
 * Begin: single-player and host run it at once through Execute, while a client sends "prepare",
 * waits for "permit", executes and commits locally, sends "commit" and completes on "committed".
 * Send only queues messages, FlushOutgoing delivers them during Tick, and any protocol failure
 * retires the peer through RetirePeer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dortelio.Loader;
using Sons.Gameplay.GameSetup;
using TheForest.Utils;

namespace Dortelio.Sons;

public static class ModuleStorage
{
    /// <summary>
    /// Bit 62, value 2^62; Eligible accepts a peer only when its enrollment both requires and
    /// offers this bit.
    /// </summary>
    public const ulong ProtocolCapability = 1UL << 62;
    /// <summary>
    /// Bounds registered containers and the containers in a save document; RegisterContainer,
    /// StageLoad and EncodeSave each enforce it.
    /// </summary>
    public const int MaximumContainers = 16;
    /// <summary>
    /// 2 MiB (2,097,152 bytes); bounds the save text, each incoming message payload and each
    /// serialized outgoing envelope.
    /// </summary>
    public const int MaximumSaveBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Passed to every snapshot parse, store creation and change computation, so local and
    /// host-side snapshots obey the same bounds.
    /// </summary>
    internal static readonly ModuleStackLimits Limits = new(1_000_000, 4096, 262144);
    /// <summary>
    /// Strict UTF-8 without a byte-order mark: a string with invalid surrogates makes byte counting
    /// throw instead of being replaced.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Shared by save documents and wire messages: unknown JSON members and repeated property names
    /// are rejected, and nesting beyond 16 levels fails.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
    };

    /// <summary>
    /// Registered containers by "modId/containerId" key with ordinal comparison; entries persist
    /// across world resets, which only clear their Store and Pending.
    /// </summary>
    private static readonly Dictionary<string, ModuleStorageContainer> Containers = new(StringComparer.Ordinal);
    /// <summary>
    /// Managed thread id captured by the first Initialize; 0 means uninitialized and makes OnThread
    /// false.
    /// </summary>
    private static int _thread;
    /// <summary>
    /// Set by EnableForNextStart; until then TickCore, Receive and RetirePeer do nothing.
    /// </summary>
    private static bool _enabled;
    /// <summary>
    /// _loading is raised by ResetForLoad and lowered by CompleteLoad or a new-game start;
    /// _loadComplete records that the load was observed; _saving spans CaptureSave to EndSave.
    /// </summary>
    private static bool _loading, _loadComplete, _saving;
    /// <summary>
    /// Sticky failure message that blocks local use, saving and transport recreation until
    /// ResetForLoad clears it.
    /// </summary>
    private static string? _fault;
    private static Action<string>? _warning;
    /// <summary>
    /// Snapshots decoded by the last StageLoad; they seed each container's store when first opened
    /// and keep containers not opened this session in later saves.
    /// </summary>
    private static Dictionary<string, ModuleStackSnapshot> _saved = new(StringComparer.Ordinal);
    /// <summary>
    /// _profile is written into every save and replaced by a loaded one; _epoch tags the operations
    /// and messages of one world lifetime. Both are redrawn on each reset.
    /// </summary>
    private static Guid _profile = Guid.NewGuid(), _epoch = Guid.NewGuid();
    private static ModuleStorageTransport? _transport;
    /// <summary>
    /// Host side: last acknowledged snapshot and any reserved transfer per (client peer id,
    /// container key).
    /// </summary>
    private static readonly Dictionary<(Guid Peer, string Container), Remote> Remotes = [];
    /// <summary>
    /// Client side: the baseline announced to the server for each container key and whether the
    /// server acknowledged it.
    /// </summary>
    private static readonly Dictionary<string, Announcement> Announced = new(StringComparer.Ordinal);
    /// <summary>
    /// Peer ids that Eligible refuses after retirement; TickCore drops an entry once its peer
    /// object is no longer current.
    /// </summary>
    private static readonly Dictionary<Guid, ControlPeer> RetiredPeers = [];
    private static readonly Dictionary<Guid, Outbox> Outgoing = [];
    /// <summary>
    /// Seconds a reserved or unacknowledged transfer may wait before its peer is retired.
    /// </summary>
    private const double OperationTimeout = 180;
    /// <summary>
    /// 32 MiB across all host-side client snapshots and reservations, as counted by RemoteBytes.
    /// </summary>
    private const int MaximumRemoteBytes = 33_554_432;
    /// <summary>
    /// Bytes in all outboxes; Send adds, FlushOutgoing and RetirePeer subtract.
    /// </summary>
    private static int _outgoingBytes;
    /// <summary>
    /// Now value at which TickCore next runs its peer expiry pass.
    /// </summary>
    private static double _nextPeerCheck;

    /// <summary>
    /// False until Initialize runs, then true only on the thread that ran it.
    /// </summary>
    internal static bool OnThread => _thread != 0 && Environment.CurrentManagedThreadId == _thread;
    internal static Guid CurrentEpoch => _epoch;
    /// <summary>
    /// Monotonic seconds from the high-resolution stopwatch, used for every timeout and queue age.
    /// </summary>
    internal static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    /// <summary>
    /// Runs once; later calls return early. A game start that did not come from a save ends the
    /// load phase directly, since there is no save to stage.
    /// </summary>
    internal static void Initialize(HarmonySupportSnapshot support, Action<string>? warning)
    {
        if (_thread != 0) return;
        _thread = Environment.CurrentManagedThreadId;
        _warning = warning;
        ModuleStoragePersistence.Initialize(support, warning);
        SonsSdk.SdkEvents.OnWorldExited.Subscribe(ResetForLoad);
        SonsSdk.SdkEvents.OnGameStart.Subscribe(() =>
        {
            if (OnThread && _fault == null && !GameSetupManager.GameLoadedFromSave())
            {
                _loading = false;
                _loadComplete = true;
            }
        });
        // Every closed control connection retires that peer, cancelling or flagging its pending
        // transfers.
        ControlTransport.Closed += peer => RetirePeer(peer, "Connection closed.");
    }

    /// <summary>
    /// Enrollment and datagram selection must both succeed; the first failing result is returned
    /// and leaves storage disabled. The transport is created once and reused.
    /// </summary>
    public static ControlResult EnableForNextStart()
    {
        if (!OnThread) return ControlResult.WrongThread;
        var result = ClientEnrollment.RequireModuleStorageForNextStart();
        if (result != ControlResult.Success) return result;
        result = Datagrams.SelectForNextStart(true);
        if (result != ControlResult.Success) return result;
        _enabled = true;
        _transport ??= new ModuleStorageTransport(Receive, RetirePeer);
        return result;
    }

    /// <summary>
    /// An existing key returns its container even during a save or load; only new keys are blocked
    /// then, and at most 16 may exist.
    /// </summary>
    public static ModuleStorageContainer RegisterContainer(string modId, string containerId)
    {
        Require(OnThread, "Module inventory registration requires the initialized Unity thread.");
        var key = Key(modId, containerId);
        if (Containers.TryGetValue(key, out var container)) return container;
        Require(!_saving && !_loading && Containers.Count < MaximumContainers, "Module container registration is unavailable.");
        container = new(key);
        Containers.Add(key, container);
        return container;
    }

    /// <summary>
    /// Non-throwing wrapper around registration plus EnsureLocal; any exception becomes false with
    /// its message as detail and container left null.
    /// </summary>
    public static bool TryOpen(string modId, string containerId, [NotNullWhen(true)] out ModuleStorageContainer? container,
        out string detail)
    {
        container = null;
        try { var opened = RegisterContainer(modId, containerId); EnsureLocal(opened); container = opened; detail = "Local module inventory opened."; return true; }
        catch (Exception exception) { detail = exception.Message; return false; }
    }

    /// <summary>
    /// Throws with a specific message for the first unmet precondition. If the load was never
    /// observed, a world that came from a save is refused until reloaded, while a fresh world marks
    /// the load complete. The store is created lazily from the saved snapshot, if any, and must
    /// export to JSON before use.
    /// </summary>
    internal static void EnsureLocal(ModuleStorageContainer container)
    {
        Require(OnThread && !_loading && !_saving, "Module inventory is loading, saving or on the wrong thread.");
        Require(_fault == null, _fault ?? "Module inventory is unavailable.");
        Require(ModuleStoragePersistence.Ready, "The native module inventory serializer is unavailable.");
        Require(GameRuntime.IsGameScene && LocalPlayer.IsInWorld, "A local player in a loaded world is required.");
        if (!_loadComplete)
        {
            Require(!GameSetupManager.GameLoadedFromSave(), "The native load was not observed; reload before using module inventory.");
            _loadComplete = true;
        }
        Require(ModuleStoragePersistence.Select(), "Native persistence must be active before module inventory can be used.");
        // In a Bolt session every participant must have enabled module storage through enrollment.
        if (BoltNetwork.isRunning)
            Require(_enabled && ClientEnrollment.ModuleStorageSelected, "Select loader-required module storage before starting multiplayer on every participant.");
        if (container.Store == null)
        {
            _saved.TryGetValue(container.Key, out var saved);
            container.Store = ModuleStackStore.CreateLocalOwner(saved, Limits);
        }
        // Export acts as a health check of the store; its failure message is what gets thrown.
        Require(container.Store.TryExportJson(out _, out var storageFault), storageFault);
    }

    /// <summary>
    /// Returns true when the transfer completed or is waiting on the host. On any exception the
    /// prepared change is cancelled and a created operation is marked Refused and detached.
    /// </summary>
    internal static bool Begin(ModuleStorageContainer container, bool deposit, ModuleStorageNative.NativeTransfer transfer,
        [NotNullWhen(true)] out ModuleStorageOperation? operation, out string detail)
    {
        operation = null;
        ModuleStackStore.PreparedChange? change = null;
        try
        {
            Require(container.CanBegin(out detail), detail);
            // Prepared against the store's current revision, which a client later sends as the
            // revision the host must match.
            change = container.Store!.PrepareTransfer(deposit, transfer.Snapshot, container.Store.ReadSnapshot().Revision);
            // Builds the save text with this change applied only so the container and byte limit
            // checks run; the text is discarded.
            EncodeSave(container.Key, change.After);
            operation = new(container, deposit, transfer, change, _epoch);
            container.Pending = operation;
            // Single-player and host apply at once; a client first reserves the change on the
            // host.
            if (!BoltNetwork.isRunning || BoltNetwork.isServer) Execute(operation);
            else
            {
                var peer = ServerPeer();
                operation.Peer = peer;
                // Sends the Before revision and the item so the host can compute the same
                // resulting snapshot.
                Send(peer, new(1, "prepare", _epoch, container.Key, operation.Id, change.Before.Revision, deposit,
                    ItemPayload.Encode(transfer.Snapshot), null));
            }
            detail = operation.Detail;
            return operation.State is ModuleStorageOperationState.Pending or ModuleStorageOperationState.Completed;
        }
        catch (Exception exception)
        {
            change?.Cancel();
            if (operation != null) { operation.State = ModuleStorageOperationState.Refused; operation.Detail = exception.Message; container.Pending = null; }
            detail = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Order matters: validate the prepared change, run the native transfer, then commit the module
    /// state. A failure before the native transfer ran cancels everything and asks the host to
    /// cancel too; a failure after it ran but before the local commit leaves native and module
    /// state apart, so a global fault blocks further use. On a client, success is reported to the
    /// host instead of completing here.
    /// </summary>
    private static void Execute(ModuleStorageOperation operation)
    {
        var executed = false;
        try
        {
            // Refuses a transfer from an earlier world lifetime or one overlapping a save or load.
            Require(!_saving && !_loading && _fault == null && operation.Epoch == _epoch, "The transfer's world or save boundary changed.");
            operation.Change.Validate();
            // TryExecute reports through executed whether the native side ran even when it fails,
            // which picks the catch branch.
            if (!operation.Transfer.TryExecute(out executed, out var fault)) throw new InvalidOperationException(fault);
            executed = true;
            operation.Change.Commit();
            operation.LocalCommitted = true;
            operation.Item = operation.Transfer.Item;
            operation.Detail = "Native transfer and local module state committed.";
            if (operation.Peer == null) Complete(operation);
            else Send(operation.Peer, OperationWire("commit", operation));
        }
        catch (Exception exception)
        {
            if (!executed && !operation.LocalCommitted)
            {
                operation.Change.Cancel();
                operation.State = ModuleStorageOperationState.Refused;
                operation.Container.Pending = null;
            }
            else
            {
                // The fault is set only when native state changed without the matching module
                // commit; a committed operation whose message failed is merely Unconfirmed.
                if (!operation.LocalCommitted) _fault = "Native module transfer is uncertain: " + exception.Message;
                operation.State = ModuleStorageOperationState.Unconfirmed;
            }
            operation.Detail = exception.Message + " No automatic retry or replacement was performed.";
            if (!executed && !operation.LocalCommitted && operation.Peer != null)
            {
                // If even the cancel cannot be queued, the peer is retired, which drops its
                // host-side reservation.
                try { Send(operation.Peer, OperationWire("cancel", operation)); }
                catch (Exception cancellation) { RetirePeer(operation.Peer, cancellation.Message); }
            }
        }
    }

    /// <summary>
    /// Detaches the finished operation from its container; the detail notes whether a host
    /// acknowledged it.
    /// </summary>
    private static void Complete(ModuleStorageOperation operation)
    {
        operation.State = ModuleStorageOperationState.Completed;
        operation.Detail = "Native transfer and module state committed" +
            (operation.Peer == null ? "." : "; host revision acknowledged.");
        operation.Container.Pending = null;
    }

    /// <summary>
    /// First retires vanished peers so their unstarted transfers become Refused; any transfer still
    /// not locally committed then blocks the save. _saving is raised only after encoding succeeds,
    /// so a thrown limit leaves no save in progress; EndSave must follow a successful call.
    /// </summary>
    internal static string CaptureSave()
    {
        Require(OnThread && !_loading && !_saving && _fault == null, _fault ?? "Module inventory has an overlapping save/load.");
        foreach (var container in Containers.Values)
        {
            var operation = container.Pending;
            if (operation?.Peer != null && !operation.Peer.IsCurrent) RetirePeer(operation.Peer, "The connection ended before saving.");
        }
        Require(!Containers.Values.Any(c => c.Pending is { LocalCommitted: false }),
            "Finish the pending module inventory transfer before saving.");
        // Each owner store validates itself before the document is built.
        foreach (var container in Containers.Values) container.Store?.ValidateOwnerSave();
        var json = EncodeSave();
        _saving = true;
        return json;
    }

    internal static void EndSave()
    {
        if (OnThread) _saving = false;
    }

    /// <summary>
    /// Runs on world exit. Pending operations become Unconfirmed, not Refused, because their
    /// outcome can no longer be acknowledged. Stores, peer state, queues and saved snapshots are
    /// dropped and new profile and epoch ids drawn, so responses carrying the old epoch are
    /// rejected. _loading stays raised until CompleteLoad or a new-game start.
    /// </summary>
    internal static void ResetForLoad()
    {
        if (!OnThread) return;
        foreach (var container in Containers.Values)
        {
            if (container.Pending != null)
            {
                container.Pending.State = ModuleStorageOperationState.Unconfirmed;
                container.Pending.Detail = "The world ended before the transfer was acknowledged; do not replay it.";
            }
            container.Store = null;
            container.Pending = null;
        }
        _transport?.Dispose();
        _transport = null;
        Remotes.Clear();
        Announced.Clear();
        RetiredPeers.Clear();
        Outgoing.Clear();
        _outgoingBytes = 0;
        _saved = new(StringComparer.Ordinal);
        _profile = Guid.NewGuid();
        _epoch = Guid.NewGuid();
        _loading = true;
        _loadComplete = false;
        _saving = false;
        _fault = null;
    }

    /// <summary>
    /// All-or-nothing: profile and snapshots replace the current ones only after every container
    /// parses.
    /// </summary>
    internal static void StageLoad(string json)
    {
        Require(OnThread && _loading, "No module inventory load is active.");
        // A null string fails here. The cheap length check comes first: every char needs at least
        // one UTF-8 byte, so a string over the bound in length is over it in bytes.
        Require(json is { Length: <= MaximumSaveBytes } && Utf8.GetByteCount(json) <= MaximumSaveBytes,
            "Module inventory save is missing or too large.");
        var document = JsonSerializer.Deserialize<SaveDocument>(json, JsonOptions);
        // A default profile Guid counts as invalid.
        Require(document is { Version: 1, Containers: not null } && document.Profile != default
            && document.Containers.Count <= MaximumContainers, "Unsupported module inventory save.");
        var decoded = new Dictionary<string, ModuleStackSnapshot>(StringComparer.Ordinal);
        foreach (var (key, text) in document!.Containers)
        {
            // Keys must be exactly two valid names joined by '/'.
            ValidateKey(key);
            Require(ModuleStackStore.TryParseSnapshot(text, out var snapshot, out var fault, Limits), fault);
            decoded.Add(key, snapshot!);
        }
        _profile = document.Profile;
        _saved = decoded;
    }

    /// <summary>
    /// A failed load sets the fault; a successful load with no saved block empties the snapshots so
    /// no container is seeded from earlier data.
    /// </summary>
    internal static void CompleteLoad(bool success, bool absent)
    {
        if (!OnThread) return;
        _loading = false;
        _loadComplete = success;
        if (!success) _fault = "Module inventory load could not be verified; reload before using or saving it.";
        else if (absent) _saved.Clear();
    }

    /// <summary>
    /// Saved snapshots are overridden by each live store under the same key. With a replacement,
    /// each live container reports the larger of its committed snapshot and its proposed one (the
    /// replacement for replacementKey, otherwise an unfinished pending change), so the limit checks
    /// cover the worst case.
    /// </summary>
    private static string EncodeSave(string? replacementKey = null, ModuleStackSnapshot? replacement = null)
    {
        var containers = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in _saved) containers[pair.Key] = pair.Value.ExportJson();
        foreach (var container in Containers.Values)
        {
            if (container.Store == null) continue;
            var committed = container.Store.ReadSnapshot().ExportJson();
            ModuleStackSnapshot? summarized = replacementKey == null ? null
                : container.Key == replacementKey ? replacement
                : container.Pending is { LocalCommitted: false } pending ? pending.Change.After : null;
            if (summarized != null)
            {
                var json = summarized.ExportJson();
                // Sizes are compared after JSON string escaping, because each snapshot is embedded
                // in the document as a string value.
                if (JsonEncodedText.Encode(json, JsonOptions.Encoder).EncodedUtf8Bytes.Length >
                    JsonEncodedText.Encode(committed, JsonOptions.Encoder).EncodedUtf8Bytes.Length)
                    committed = json;
            }
            containers[container.Key] = committed;
        }
        Require(containers.Count <= MaximumContainers, "The module inventory container limit is exceeded.");
        // Sorted keys give a stable container order in the text.
        var text = JsonSerializer.Serialize(new SaveDocument(1, _profile, containers), JsonOptions);
        Require(Utf8.GetByteCount(text) <= MaximumSaveBytes, "The module inventory save byte limit is exceeded.");
        return text;
    }

    /// <summary>
    /// Example: ("farm", "chest") gives "farm/chest"; '/' is not a valid name character, so
    /// ValidateKey can split the key back unambiguously.
    /// </summary>
    private static string Key(string modId, string containerId)
    {
        Require(ValidName(modId) && ValidName(containerId), "Use 1-64 ASCII letters, digits, '.', '_' or '-' for each stable container identity.");
        return modId + "/" + containerId;
    }

    /// <summary>
    /// 1 to 64 characters drawn from ASCII letters, digits, '.', '_' and '-'; null fails.
    /// </summary>
    private static bool ValidName(string? value) => value is { Length: >= 1 and <= 64 }
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');

    private static void ValidateKey(string? key)
    {
        var parts = key?.Split('/');
        Require(parts is { Length: 2 } && ValidName(parts[0]) && ValidName(parts[1]), "Invalid module container identity.");
    }

    /// <summary>
    /// Validation helper: a false condition throws InvalidOperationException carrying detail.
    /// </summary>
    internal static void Require(bool condition, string detail)
    {
        if (!condition) throw new InvalidOperationException(detail);
    }

    /// <summary>
    /// Host-only read of a client's acknowledged snapshot; false off-thread, off-host, for a
    /// non-current peer, or when the entry belongs to a different peer object with that id.
    /// </summary>
    public static bool TryReadPeer(ControlPeer? peer, string modId, string containerId,
        [NotNullWhen(true)] out ModuleStackSnapshot? snapshot)
    {
        snapshot = null;
        if (!OnThread || !BoltNetwork.isServer || peer is not { IsCurrent: true }) return false;
        if (!Remotes.TryGetValue((peer.PeerId, Key(modId, containerId)), out var remote) || remote.Peer != peer)
            return false;
        snapshot = remote.Snapshot;
        return true;
    }

    /// <summary>
    /// Host and single-player count as synchronized; a client is synchronized only when the
    /// still-current server acknowledged this epoch's baseline at the store's present revision.
    /// </summary>
    internal static bool IsSynchronized(ModuleStorageContainer container)
    {
        if (!BoltNetwork.isRunning || BoltNetwork.isServer) return true;
        return Announced.TryGetValue(container.Key, out var announcement) &&
               announcement.Acknowledged && announcement.Peer.IsCurrent && announcement.Epoch == _epoch &&
               announcement.Revision == container.Store!.ReadSnapshot().Revision;
    }

    /// <summary>
    /// Among eligible peers, the one without a server session is the server; none or more than one
    /// throws.
    /// </summary>
    private static ControlPeer ServerPeer()
    {
        ControlPeer? peer = null;
        foreach (var candidate in ControlTransport.GetPeers())
            if (candidate.ServerSession == null && Eligible(candidate))
            {
                Require(peer == null, "The server connection is ambiguous.");
                peer = candidate;
            }
        Require(peer != null, "No compatible enrolled module-storage server is available.");
        return peer!;
    }

    /// <summary>
    /// Null, non-current or retired peers fail; enrollment must be selected locally, allow game
    /// traffic for the peer, read successfully and carry the protocol bit as both required and
    /// offered.
    /// </summary>
    private static bool Eligible(ControlPeer? peer)
    {
        return peer?.IsCurrent == true && !RetiredPeers.ContainsKey(peer.PeerId) && ClientEnrollment.ModuleStorageSelected && ClientEnrollment.AllowsGameTraffic(peer) &&
            ClientEnrollment.TryRead(peer, out var peerSnapshot) == EnrollmentReadStatus.Success &&
            (peerSnapshot.RequiredCapabilities & ProtocolCapability) != 0 &&
            (peerSnapshot.OfferedCapabilities & ProtocolCapability) != 0;
    }

    /// <summary>
    /// Any exception becomes a sticky fault and disposes the transport; TickCore then does not
    /// recreate it until ResetForLoad clears the fault.
    /// </summary>
    internal static void Tick()
    {
        try { TickCore(); }
        catch (Exception exception)
        {
            _fault = "Module inventory processing stopped: " + exception.Message;
            _transport?.Dispose();
            _transport = null;
            try { _warning?.Invoke(_fault); }
            catch (Exception)
            {
                // Diagnostics never authorize continued module processing.
            }
        }
    }

    /// <summary>
    /// Per-frame work: lazily create the transport, pump it, flush queues and, every 0.25 s, expire
    /// peers. A client in a loaded world then announces each container's baseline once per server
    /// peer.
    /// </summary>
    private static void TickCore()
    {
        if (!OnThread || !_enabled) return;
        if (_transport == null && _fault == null) _transport = new(Receive, RetirePeer);
        if (_transport == null) return;
        _transport.Tick();
        FlushOutgoing();
        // Example: a pass at Now = 10.0 schedules the next at 10.25; calls before then return
        // here.
        if (Now < _nextPeerCheck) return;
        _nextPeerCheck = Now + .25;
        // A retired id stays blocked only while that connection object is current.
        foreach (var abandoned in RetiredPeers.Where(entry => !entry.Value.IsCurrent).ToArray())
            RetiredPeers.Remove(abandoned.Key);
        foreach (var remote in Remotes.Values.ToArray())
        {
            // Host side: dropped connections and reservations older than OperationTimeout retire
            // the client.
            if (!remote.Peer.IsCurrent) RetirePeer(remote.Peer, "Connection expired.");
            else if (remote.Pending != null && Now - remote.Pending.Started > OperationTimeout)
                RetirePeer(remote.Peer, "The reserved module transfer expired.");
        }
        foreach (var container in Containers.Values)
        {
            var pending = container.Pending;
            // Client side: a transfer still awaiting the host after OperationTimeout retires the
            // server peer, which refuses it if not yet run.
            if (pending != null && Now - pending.Started > OperationTimeout &&
                pending.State == ModuleStorageOperationState.Pending && pending.Peer != null)
                RetirePeer(pending.Peer, "Module transfer acknowledgement timed out.");
        }
        // Announcements are made only by a client outside load, save and fault, with the local
        // player in a game world.
        if (_loading || _saving || _fault != null || !BoltNetwork.isClient || !GameRuntime.IsGameScene || !LocalPlayer.IsInWorld) return;
        ControlPeer peer;
        // No single eligible server yet; a later tick retries.
        try { peer = ServerPeer(); }
        catch (InvalidOperationException) { return; }
        foreach (var container in Containers.Values)
        {
            try
            {
                // Creates the store if needed; any container failing retires the server peer and
                // ends this pass.
                EnsureLocal(container);
                // Already announced to this server; retiring that peer clears the entry, which
                // triggers a fresh sync.
                if (Announced.TryGetValue(container.Key, out var announcement) && announcement.Peer == peer) continue;
                var snapshot = container.Store!.ReadSnapshot();
                // A sync carries the full snapshot JSON with no operation id, item or deposit.
                Send(peer, new(1, "sync", _epoch, container.Key, Guid.Empty, snapshot.Revision, false, null, snapshot.ExportJson()));
                Announced[container.Key] = new(peer, _epoch, snapshot.Revision);
            }
            catch (Exception exception) { RetirePeer(peer, exception.Message); return; }
        }
    }

    /// <summary>
    /// Messages from ineligible peers are dropped silently; any other rejection retires the sender.
    /// The host accepts only peers with a server session (clients), a client only the peer without
    /// one.
    /// </summary>
    private static void Receive(ControlPeer peer, byte[]? payload)
    {
        if (!OnThread || !_enabled || !Eligible(peer)) return;
        try
        {
            Require(payload is { Length: <= MaximumSaveBytes }, "Module message exceeds its bound.");
            // A null deserialization result fails the next check.
            var wire = JsonSerializer.Deserialize<Wire>(payload!, JsonOptions);
            Require(wire is { Version: 1 } && wire.Epoch != default && wire.Revision >= 0, "Unsupported module inventory message.");
            ValidateKey(wire!.Container);
            // Both sides must have registered the same container key.
            Require(Containers.ContainsKey(wire.Container), "The receiving mod has not registered this container.");
            if (BoltNetwork.isServer && peer.ServerSession != null) ReceiveClient(peer, wire);
            else if (BoltNetwork.isClient && peer.ServerSession == null) ReceiveServer(peer, wire);
            else throw new InvalidOperationException("Module message has the wrong network direction.");
        }
        catch (Exception exception) { RetirePeer(peer, "Module protocol rejected a message: " + exception.Message); }
    }

    /// <summary>
    /// Host handler: sync registers or re-confirms a baseline, prepare reserves a change, commit
    /// applies the reservation and cancel drops it. Each is answered with a Reply echoing epoch,
    /// container, operation and deposit.
    /// </summary>
    private static void ReceiveClient(ControlPeer peer, Wire wire)
    {
        var identity = (peer.PeerId, wire.Container);
        if (wire.Kind == "sync")
        {
            Require(wire is { Item: null, Deposit: false } && wire.Operation == default, "Invalid initial state message.");
            Require(ModuleStackStore.TryParseSnapshot(wire.Data, out var initial, out var fault, Limits), fault);
            Require(initial!.Revision == wire.Revision, "Initial state revision disagrees with its payload.");
            // A repeated sync passes only when it matches the stored snapshot exactly with nothing
            // reserved, so a resend is idempotent but cannot overwrite state.
            if (Remotes.TryGetValue(identity, out var active))
            {
                Require(active.Peer == peer && active.Epoch == wire.Epoch && active.Pending == null &&
                    active.Snapshot.ExportJson() == initial.ExportJson(),
                    "An active peer cannot overwrite its acknowledged module inventory.");
            }
            else
            {
                // At most 2048 host-side entries in total.
                Require(Remotes.Count < 2048, "Module peer storage capacity is exhausted.");
                // Per-peer budget: the larger of snapshot and reservation for each of the peer's
                // other containers, plus this snapshot, must stay within 2 MiB.
                long inherited = 0;
                foreach (var existing in Remotes.Values)
                    if (existing.Peer == peer) inherited += ReservedBytes(existing);
                Require(inherited + initial.SerializedByteCount <= 2 * 1024 * 1024,
                    "The peer module inventory is too large.");
                // Host-wide budget across all peers.
                Require(RemoteBytes() + initial.SerializedByteCount <= MaximumRemoteBytes,
                    "The host module inventory memory budget is exhausted.");
                Remotes.Add(identity, new(peer, wire.Epoch, initial));
            }
            Send(peer, Reply("synced", wire, initial.Revision));
            return;
        }
        // Every non-sync message needs a synchronized entry from this same peer and epoch and a
        // non-empty operation id.
        Require(Remotes.TryGetValue(identity, out var remote) && remote.Peer == peer && remote.Epoch == wire.Epoch &&
            wire.Operation != default, "Module operation has no current synchronized owner.");
        if (wire.Kind == "prepare")
        {
            // The client must prepare against the revision the host holds; a stale one retires the
            // peer.
            Require(wire.Data == null && wire.Item != null && wire.Revision == remote!.Snapshot.Revision,
                "Module operation is stale or incomplete.");
            var item = wire.Item!.Decode();
            // A resent prepare for the reserved operation gets permit again; any other prepare
            // while a reservation exists is rejected.
            if (remote!.Pending != null)
            {
                Require(remote.Pending.Id == wire.Operation && remote.Pending.Deposit == wire.Deposit &&
                    remote.Pending.Item!.SameState(item), "A different transfer is already reserved.");
                Send(peer, Reply("permit", wire, wire.Revision));
                return;
            }
            // The operation id that last completed or was cancelled cannot be reserved again.
            Require(wire.Operation != remote.LastOperation, "An already completed transfer cannot be prepared again.");
            var next = ModuleStackStore.ChangedSnapshot(remote.Snapshot, wire.Deposit, item, Limits);
            // This container's worst case is the larger of current and resulting snapshot.
            // Example: current 10,000 bytes, next 12,000, other containers reserving 50,000 gives
            // 62,000, within 2,097,152.
            long peerReserved = Math.Max(next.SerializedByteCount, remote.Snapshot.SerializedByteCount);
            foreach (var other in Remotes.Values)
                if (other.Peer == peer && other != remote) peerReserved += ReservedBytes(other);
            Require(peerReserved <= 2 * 1024 * 1024, "The peer module inventory byte limit would be exceeded.");
            // RemoteBytes already counts the current snapshot, so the result is added on top.
            Require(RemoteBytes() + next.SerializedByteCount <= MaximumRemoteBytes,
                "The host transfer memory budget is exhausted.");
            remote.Pending = new(wire.Operation, wire.Deposit, item, next);
            Send(peer, Reply("permit", wire, wire.Revision));
            return;
        }
        if (wire.Kind == "commit")
        {
            // A commit names its reservation only by id, deposit and revision.
            Require(wire.Item == null && wire.Data == null, "Commit must reference its reserved state, not supply replacement data.");
            // A resent commit for the last operation must refer to a committed one, one revision
            // below the held snapshot: a commit naming 7 after the host moved to 8 is answered
            // with committed 8.
            if (remote!.LastOperation == wire.Operation)
            {
                Require(remote.LastCommitted && wire.Revision + 1 == remote.Snapshot.Revision,
                    "The repeated receipt does not match its completed operation.");
                Send(peer, Reply("committed", wire, remote.Snapshot.Revision));
                return;
            }
            // A new commit must match the reservation and the revision it was made against.
            var committed = remote.Pending;
            Require(committed != null && committed.Id == wire.Operation && committed.Deposit == wire.Deposit &&
                wire.Revision == remote.Snapshot.Revision, "Commit does not match its reserved transfer.");
            // Adopts the snapshot computed when the reservation was made rather than recomputing
            // it.
            remote.Snapshot = committed!.After;
            remote.LastOperation = committed.Id;
            remote.LastCommitted = true;
            remote.Pending = null;
            Send(peer, Reply("committed", wire, remote.Snapshot.Revision));
            return;
        }
        if (wire.Kind == "cancel")
        {
            // Clears only a matching reservation; LastCommitted false makes a later commit with
            // this id fail.
            Require(remote!.Pending != null && remote.Pending.Id == wire.Operation &&
                wire.Revision == remote.Snapshot.Revision && wire.Item == null && wire.Data == null,
                "Cancellation does not match its transfer.");
            remote.LastOperation = wire.Operation;
            remote.LastCommitted = false;
            remote.Pending = null;
            Send(peer, Reply("cancelled", wire, remote.Snapshot.Revision));
            return;
        }
        throw new InvalidOperationException("Unknown client module operation.");
    }

    /// <summary>
    /// Client handler for host responses, which must carry the current epoch and no data or item.
    /// </summary>
    private static void ReceiveServer(ControlPeer peer, Wire wire)
    {
        Require(wire.Epoch == _epoch && wire.Data == null && wire.Item == null,
            "The server response belongs to another inventory lifetime.");
        var container = Containers[wire.Container];
        if (wire.Kind is "synced")
        {
            // Acknowledges the baseline sent for this container; a locally committed transfer
            // still pending completes if the store is at the acknowledged revision, since that
            // baseline already includes it.
            Announced.TryGetValue(wire.Container, out var announcement);
            Require(wire.Operation == default && announcement != null && announcement.Peer == peer &&
                announcement.Revision == wire.Revision, "The server acknowledged an unknown inventory baseline.");
            announcement!.Acknowledged = true;
            var pending = container.Pending;
            if (pending != null && pending.LocalCommitted && container.Store!.ReadSnapshot().Revision == wire.Revision) Complete(pending);
            return;
        }
        // Cancel acknowledgements need no action; the operation was already refused locally.
        if (wire.Kind == "cancelled") return;
        var operation = container.Pending;
        // Other responses must match the container's pending operation by id, peer and deposit.
        Require(operation != null && operation.Id == wire.Operation && operation.Peer == peer &&
            operation.Deposit == wire.Deposit, "The response has no matching native transfer.");
        if (wire.Kind == "permit")
        {
            Require(wire.Revision == operation!.Change.Before.Revision, "The host approved another revision.");
            // A repeated permit after local commit resends commit instead of running the native
            // transfer again.
            if (operation.LocalCommitted) Send(peer, OperationWire("commit", operation));
            else
            {
                // Only a Pending operation may execute, so a Refused or Unconfirmed one is not run
                // again.
                Require(operation.State == ModuleStorageOperationState.Pending, "The native operation cannot be repeated.");
                Execute(operation);
            }
        }
        else if (wire.Kind == "committed")
        {
            Require(operation!.LocalCommitted && operation.Change.After.Revision == wire.Revision,
                "The host acknowledged an uncommitted local state.");
            // Tracks the host's new revision so IsSynchronized stays true after the transfer.
            if (Announced.TryGetValue(container.Key, out var announcement)) announcement.Revision = wire.Revision;
            Complete(operation);
        }
        else throw new InvalidOperationException("Unknown server module response.");
    }

    /// <summary>
    /// Requests carry the Before revision, the state the host reserved against.
    /// </summary>
    private static Wire OperationWire(string kind, ModuleStorageOperation operation) => new(1, kind, operation.Epoch,
        operation.Container.Key, operation.Id, operation.Change.Before.Revision, operation.Deposit, null, null);

    /// <summary>
    /// Replies echo the request's identity fields with the host's revision and no payload.
    /// </summary>
    private static Wire Reply(string kind, Wire request, long revision) => new(1, kind, request.Epoch,
        request.Container, request.Operation, revision, request.Deposit, null, null);

    /// <summary>
    /// Only queues; nothing leaves until FlushOutgoing. Limits: 2 MiB per envelope, 128 peers with
    /// queues, 32 messages per peer and 8 MiB queued in total; exceeding any throws.
    /// </summary>
    private static void Send(ControlPeer peer, Wire wire)
    {
        Require(_transport != null && Eligible(peer), "The module transport peer is unavailable.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(wire, JsonOptions);
        Require(bytes.Length <= MaximumSaveBytes, "The module protocol envelope exceeds its bound.");
        if (!Outgoing.TryGetValue(peer.PeerId, out var outbox))
        {
            Require(Outgoing.Count < 128, "The module message peer limit is reached.");
            outbox = new(peer);
            Outgoing.Add(peer.PeerId, outbox);
        }
        // A queue held for a different peer object with the same id is refused.
        Require(outbox.Peer == peer && outbox.Messages.Count < 32 && _outgoingBytes + bytes.Length <= 8 * 1024 * 1024,
            "The module application message queue is full.");
        outbox.Messages.Enqueue(new(bytes, Now));
        _outgoingBytes += bytes.Length;
    }

    /// <summary>
    /// Iterates a copy because RetirePeer removes outboxes mid-loop; each peer sends at most two
    /// messages per tick in queue order.
    /// </summary>
    private static void FlushOutgoing()
    {
        if (Outgoing.Count == 0) return;
        foreach (var entry in Outgoing.ToArray())
        {
            var outbox = entry.Value;
            if (!Eligible(outbox.Peer)) { RetirePeer(outbox.Peer, "Module message peer is no longer enrolled."); continue; }
            for (int attempts = 0; attempts < 2 && outbox.Messages.Count > 0; attempts++)
            {
                var message = outbox.Messages.Peek();
                // A message waiting over 120 s retires its peer.
                if (Now - message.Queued > 120) { RetirePeer(outbox.Peer, "Module application message expired."); break; }
                if (!_transport!.TrySend(outbox.Peer, message.Bytes, out var diagnostic))
                {
                    // QueueWindowFull is back-pressure: the message stays at the head for the next
                    // tick; any other failure retires the peer.
                    if (diagnostic != "QueueWindowFull")
                        RetirePeer(outbox.Peer, diagnostic!);
                    break;
                }
                outbox.Messages.Dequeue();
                _outgoingBytes -= message.Bytes.Length;
            }
            // Empty outboxes are dropped so Send's peer limit counts only peers with waiting
            // messages.
            if (outbox.Messages.Count == 0) Outgoing.Remove(entry.Key);
        }
    }

    /// <summary>
    /// Blocks the peer id and drops its queued bytes, host-side entries and client announcements,
    /// then settles transfers tied to it: one not yet run is cancelled and Refused, one that may
    /// have run stays attached as Unconfirmed.
    /// </summary>
    private static void RetirePeer(ControlPeer? peer, string detail)
    {
        if (peer == null || !OnThread || !_enabled) return;
        RetiredPeers[peer.PeerId] = peer;
        _transport?.Forget(peer);
        if (Outgoing.Remove(peer.PeerId, out var removed))
            foreach (var message in removed.Messages) _outgoingBytes -= message.Bytes.Length;
        // Host-side entries match by peer id, announcements by peer object.
        foreach (var key in Remotes.Keys.Where(key => key.Peer == peer.PeerId).ToArray()) Remotes.Remove(key);
        foreach (var key in Announced.Where(entry => entry.Value.Peer == peer).Select(entry => entry.Key).ToArray())
            Announced.Remove(key);
        foreach (var container in Containers.Values)
        {
            var pending = container.Pending;
            if (pending?.Peer != peer) continue;
            if (!pending.LocalCommitted && pending.State == ModuleStorageOperationState.Pending)
            {
                pending.Change.Cancel();
                pending.State = ModuleStorageOperationState.Refused;
                pending.Detail = detail + " The native transfer was not attempted.";
                container.Pending = null;
            }
            else
            {
                pending.State = ModuleStorageOperationState.Unconfirmed;
                pending.Detail = detail + " Do not replay this native transfer.";
            }
        }
    }

    /// <summary>
    /// Counts both the held snapshot and any reserved result, since both stay in memory.
    /// </summary>
    private static long RemoteBytes()
    {
        long bytes = 0;
        foreach (var remote in Remotes.Values) bytes += remote.Snapshot.SerializedByteCount + (remote.Pending?.After.SerializedByteCount ?? 0);
        return bytes;
    }

    /// <summary>
    /// Worst-case bytes one container adds to its peer's 2 MiB budget.
    /// </summary>
    private static int ReservedBytes(Remote remote) =>
        Math.Max(remote.Snapshot.SerializedByteCount, remote.Pending?.After.SerializedByteCount ?? 0);

    /// <summary>
    /// Client record of the baseline sent for one container; Revision follows later committed
    /// transfers.
    /// </summary>
    private sealed class Announcement(ControlPeer peer, Guid epoch, long revision)
    {
        internal readonly ControlPeer Peer = peer;
        internal readonly Guid Epoch = epoch;
        internal long Revision = revision;
        internal bool Acknowledged;
    }

    /// <summary>
    /// Pending envelopes for one peer, oldest first.
    /// </summary>
    private sealed class Outbox(ControlPeer peer)
    {
        internal readonly ControlPeer Peer = peer;
        internal readonly Queue<QueuedMessage> Messages = new();
    }

    /// <summary>
    /// Serialized envelope plus the Now value when queued, for the 120 s expiry.
    /// </summary>
    private sealed record QueuedMessage(byte[] Bytes, double Queued);

    /// <summary>
    /// Host view of one client container: acknowledged snapshot, at most one reservation, and the
    /// last finished operation with whether it committed, used to answer resends.
    /// </summary>
    private sealed class Remote(ControlPeer peer, Guid epoch, ModuleStackSnapshot snapshot)
    {
        internal readonly ControlPeer Peer = peer;
        internal readonly Guid Epoch = epoch;
        internal ModuleStackSnapshot Snapshot = snapshot;
        internal RemoteChange? Pending;
        internal Guid LastOperation;
        internal bool LastCommitted;
    }

    /// <summary>
    /// Started is taken from Now when the reservation is created and drives the OperationTimeout
    /// check.
    /// </summary>
    private sealed record RemoteChange(Guid Id, bool Deposit, ItemModuleSnapshot? Item, ModuleStackSnapshot After)
    {
        internal readonly double Started = Now;
    }

    /// <summary>
    /// Version-1 save: profile id plus a map from container key to snapshot JSON, each stored as a
    /// string.
    /// </summary>
    private sealed record SaveDocument(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("profile")] Guid Profile,
        [property: JsonPropertyName("containers")] SortedDictionary<string, string> Containers);

    /// <summary>
    /// Wire form of an item snapshot; Decode rebuilds it from id, module JSON and supplemental
    /// state.
    /// </summary>
    private sealed record ItemPayload(int ItemId, string? Modules, PlayerInventoryModuleState State)
    {
        internal ItemModuleSnapshot Decode() => ItemModuleSnapshot.FromSerialized(ItemId, Modules, State);
        internal static ItemPayload? Encode(ItemModuleSnapshot? item) => item == null ? null :
            new(item.ItemId, item.NativeModulesJson, item.SupplementalState);
    }

    /// <summary>
    /// Version-1 protocol message; Kind selects the handler and Data carries only sync snapshots.
    /// </summary>
    private sealed record Wire(int Version, string Kind, Guid Epoch, string Container, Guid Operation, long Revision,
        bool Deposit, ItemPayload? Item, string? Data)
    {
        /// <summary>
        /// Fixes version 1 and encodes the item snapshot into its wire form.
        /// </summary>
        internal Wire(string kind, Guid epoch, string container, Guid operation, long revision, bool deposit,
            ItemModuleSnapshot? item, string? data) : this(1, kind, epoch, container, operation, revision, deposit,
            ItemPayload.Encode(item), data) { }
    }
}
