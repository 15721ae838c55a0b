/*
 * Keeps a last-in-first-out stack of item module snapshots as runs of identical snapshots, bound
 * to the game world and session in which the store was created. Every change builds a new
 * immutable ModuleStackSnapshot through CreateSnapshot, which re-serializes the whole versioned
 * JSON document, and then swaps it in under a lock. Mutators take the revision the caller last
 * read, so a stale caller fails instead of overwriting newer data. ParseSnapshot is the strict
 * inverse, used for import, validation and local-owner restore. Before each mutation or export the
 * store recaptures its world binding and expires permanently on any mismatch. Local-owner stores
 * also support a two-phase transfer: PrepareTransfer reserves the store, then PreparedChange
 * commits or cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using UdpKit;
using UnityEngine;
using UnityEngine.SceneManagement;
using TheForest.Items.Inventory;
using TheForest.Utils;

namespace Dortelio.Sons
{
    /// <summary>
    /// Immutable copy of serialized module data (no item or UI object references).
    /// </summary>
    public sealed class ModuleStackSnapshot
    {        private readonly string _json;

        /// <summary>
        /// Called only by CreateSnapshot, which passes the totals and the JSON text it has just
        /// produced, so the five values always describe one document.
        /// </summary>
        internal ModuleStackSnapshot(long revision, int totalCount, ModuleStackRun[] runs, string json, int serializedByteCount)
        {
            Revision = revision;
            TotalCount = totalCount;
            // Array.AsReadOnly wraps the caller's array without copying it. Every caller in this
            // file passes a freshly built array that it no longer touches.
            Runs = Array.AsReadOnly(runs);
            _json = json;
            SerializedByteCount = serializedByteCount;
        }

        /// <summary>Document format version.</summary>
        public int Version => ModuleStackStore.FormatVersion;

        /// <summary>Ownership revision (not an item quantity).</summary>
        public long Revision { get; }

        /// <summary>Sum of run counts.</summary>
        public int TotalCount { get; }

        /// <summary>Immutable top-first sequence.</summary>
        public IReadOnlyList<ModuleStackRun> Runs { get; }

        /// <summary>Exact serialized document size.</summary>
        public int SerializedByteCount { get; }

        /// <summary>Returns the exact versioned JSON document.</summary>
        public string ExportJson() => _json;
    }

    /// <summary>
    /// Mutable module storage for one host/local-player runtime scope. It stores data only. Native custody is
    /// separate, and it also records exact load/scene/session, player, and inventory identity.
    /// </summary>
    public sealed class ModuleStackStore
    {
        /// <summary>Supported serialized document format.</summary>
        public const int FormatVersion = 1;
        /// <summary>
        /// Captured once at construction. RequireCurrent compares a fresh capture against it by
        /// value.
        /// </summary>
        private readonly WorldBinding _world;
        /// <summary>
        /// True only for stores made by CreateLocalOwner. It makes CaptureWorld record the player
        /// and inventory pointers and lets a Bolt client pass.
        /// </summary>
        private readonly bool _localOwner;
        /// <summary>
        /// Replaced wholesale on each successful change and never altered in place, so a reference
        /// handed out by ReadSnapshot stays valid.
        /// </summary>
        private ModuleStackSnapshot _state;
        /// <summary>
        /// Once set it is never cleared, and every later currency check fails.
        /// </summary>
        private bool _expired;
        /// <summary>
        /// While non-null, RequireMutation rejects all direct mutations until the PreparedChange
        /// commits or cancels.
        /// </summary>
        private PreparedChange _reservation;
        /// <summary>
        /// Guards _state, _expired and _reservation. PreparedChange locks the same object.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        /// The initial state is an empty document at revision 0. TryImportInitial treats exactly
        /// this state as pristine.
        /// </summary>
        private ModuleStackStore(WorldBinding world, ModuleStackLimits limits, bool localOwner = false)
        {
            _world = world;
            _localOwner = localOwner;
            Limits = limits;
            _state = CreateSnapshot(0, 0, Array.Empty<ModuleStackRun>(), limits);
        }

        /// <summary>Count, run, and serialized-size limits bound to this store.</summary>
        public ModuleStackLimits Limits { get; }

        /// <summary>Returns the current immutable snapshot without other side effects.</summary>
        public ModuleStackSnapshot ReadSnapshot()
        {
            // Returns the reference without a currency check, so a snapshot can still be read from
            // an expired store.
            lock (_gate)
            {
                return _state;
            }
        }

        /// <summary>
        /// Creates an isolated store only while both the host and verified save lifecycle are current. No native state,
        /// save data, item, or scene object is mutated.
        /// </summary>
        public static bool TryCreateHost(out ModuleStackStore store, out string detail,
            ModuleStackLimits limits = null)
        {
            store = null;
            try
            {
                // CaptureWorld throws on any unmet host precondition. The catch below turns that
                // into false and a detail message.
                var created = new ModuleStackStore(CaptureWorld(), limits ?? ModuleStackLimits.Default);
                // Recaptures and compares right away, so a store is returned only if the binding
                // was stable across construction.
                created.RequireCurrent();
                store = created;
                detail = "Host data store created; no native items or lifecycle hooks changed.";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds contiguous copies of a snapshot. If the snapshot fingerprint equals the current top run, the counts
        /// are coalesced.
        /// </summary>
        public bool TryPush(ItemModuleSnapshot snapshot, int count, long expectedRevision, out string detail)
        {
            lock (_gate)
            {
                try
                {
                    // Checks the thread, world binding, reservation, revision match and revision
                    // headroom before any work is done.
                    RequireMutation(expectedRevision);
                    Require(snapshot != null && count > 0, "A snapshot and positive count are required.");
                    // The subtractive form cannot overflow. With MaxCount 100, TotalCount 90 and
                    // count 20, the test is 20 <= 10 and fails, whereas adding a count near
                    // int.MaxValue could wrap.
                    Require(count <= Limits.MaxCount - _state.TotalCount,
                        "The store count limit would be exceeded.");
                    var runs = new List<ModuleStackRun>(_state.Runs);
                    // The last run is the top of the stack. Pushing state equal to it only raises
                    // its count, which keeps adjacent runs distinct as ParseSnapshot demands.
                    if (runs.Count > 0 && runs[runs.Count - 1].Snapshot.SameState(snapshot))
                    {
                        runs[runs.Count - 1] = new ModuleStackRun(snapshot, runs[runs.Count - 1].Count + count);
                    }
                    else
                    {
                        // Only a new run counts against MaxRuns, so coalescing pushes succeed even
                        // at the run limit.
                        Require(runs.Count < Limits.MaxRuns, "The store run limit would be exceeded.");
                        runs.Add(new ModuleStackRun(snapshot, count));
                    }

                    // Revision + 1 cannot overflow because RequireMutation checked it against
                    // long.MaxValue. CreateSnapshot may throw on the byte limit, and then _state
                    // is left untouched.
                    var result = CreateSnapshot(_state.Revision + 1, _state.TotalCount + count, runs.ToArray(), Limits);
                    // Checks currency again after serialization, so the new state is installed
                    // only if the world binding still holds.
                    RequireMutation(expectedRevision);
                    _state = result;
                    detail = "Snapshot data pushed; native custody is unchanged.";
                    return true;
                }
                catch (Exception ex)
                {
                    detail = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes from the tail, returning top-first run copies whose concatenation is exactly LIFO.
        /// </summary>
        public bool TryPop(int count, long expectedRevision,
            out IReadOnlyList<ModuleStackRun> removed, out string detail)
        {
            removed = Array.Empty<ModuleStackRun>();
            lock (_gate)
            {
                try
                {
                    RequireMutation(expectedRevision);
                    // This bound guarantees the loop below never reads from an empty run list.
                    Require(count > 0 && count <= _state.TotalCount, "Pop requires a positive available count.");
                    var runs = new List<ModuleStackRun>(_state.Runs);
                    var selected = new List<ModuleStackRun>();
                    var remaining = count;
                    // Takes from the tail run until count is met. With runs [A×3, B×2] and B on
                    // top, popping 4 gives removed [B×2, A×1] and leaves [A×2].
                    while (remaining > 0)
                    {
                        var tail = runs[runs.Count - 1];
                        var taken = Math.Min(remaining, tail.Count);
                        selected.Add(new ModuleStackRun(tail.Snapshot, taken));
                        if (taken == tail.Count)
                        {
                            runs.RemoveAt(runs.Count - 1);
                        }
                        else
                        {
                            runs[runs.Count - 1] = new ModuleStackRun(tail.Snapshot, tail.Count - taken);
                        }

                        remaining -= taken;
                    }

                    var result = CreateSnapshot(_state.Revision + 1, _state.TotalCount - count,
                        runs.ToArray(), Limits);
                    // Built before the commit and assigned only on success. On failure the caller
                    // still sees the empty array set above.
                    var exactRemoved = Array.AsReadOnly(selected.ToArray());
                    RequireMutation(expectedRevision);
                    _state = result;
                    removed = exactRemoved;
                    detail = "Snapshot data popped top-first; native custody is unchanged.";
                    return true;
                }
                catch (Exception ex)
                {
                    detail = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Replaces a pristine, never-imported store with a verified document snapshot and a revision one beyond the
        /// document. No UI event is fired and native state is not touched.
        /// </summary>
        public bool TryImportInitial(string json, long expectedRevision, out string detail)
        {
            lock (_gate)
            {
                try
                {
                    RequireMutation(expectedRevision);
                    // A store that was pushed and then fully popped has a revision above 0, so it
                    // is not pristine and cannot import.
                    Require(_state.Revision == 0 && _state.TotalCount == 0,
                        "Initial import requires a pristine store that has never been mutated or imported.");
                    var imported = ParseSnapshot(json, Limits);
                    // Ensures the + 1 below cannot overflow.
                    Require(imported.Revision < long.MaxValue, "The imported revision is exhausted.");
                    // Copies into a new array because CreateSnapshot wraps the array it is given
                    // rather than copying it.
                    var copiedRuns = new ModuleStackRun[imported.Runs.Count];
                    for (var runIndex = 0; runIndex < copiedRuns.Length; runIndex++)
                    {
                        copiedRuns[runIndex] = imported.Runs[runIndex];
                    }

                    // The stored revision is one beyond the document. Importing revision 7 yields
                    // revision 8, so callers must read the snapshot again before their next
                    // mutation. The JSON is regenerated, not reused from the input.
                    var result = CreateSnapshot(imported.Revision + 1, imported.TotalCount, copiedRuns, Limits);
                    RequireMutation(expectedRevision);
                    _state = result;
                    detail = "Initial snapshot data imported; world/save binding and native custody remain caller-owned.";
                    return true;
                }
                catch (Exception ex)
                {
                    detail = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>Exports the current document; this is not proof that a module save was written.</summary>
        public bool TryExportJson(out string json, out string detail)
        {
            json = null;
            lock (_gate)
            {
                try
                {
                    // Checks currency but not the reservation, so during a pending transfer this
                    // returns the document from before the transfer.
                    RequireCurrent();
                    json = _state.ExportJson();
                    detail = "Current host data exported; not proof of native persistence or replication.";
                    return true;
                }
                catch (Exception ex)
                {
                    detail = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Order matters: the currency check runs first and may expire the store, then come the
        /// reservation, revision match and exhaustion checks.
        /// </summary>
        private void RequireMutation(long expectedRevision)
        {
            RequireCurrent();
            Require(_reservation == null, "A native transfer has reserved this store.");
            Require(expectedRevision == _state.Revision, "The expected store revision is stale.");
            Require(_state.Revision < long.MaxValue, "The store revision is exhausted.");
        }

        /// <summary>
        /// The thread and expiry checks throw without setting _expired. Only a failed capture or a
        /// binding mismatch expires the store.
        /// </summary>
        private void RequireCurrent()
        {
            Require(Crafting.OnCraftExecutionThread,
                "Module stack stores require the initialized Unity lifecycle thread.");
            Require(!_expired, "The store's world lifetime has expired; create a new host store.");
            // Any exception here, including one from CaptureWorld's own checks, marks the store
            // expired before it is rethrown.
            try
            {
                // Record-struct equality compares all seven fields. A change in load count, scene
                // event count, scene handle, network mode, socket, player or inventory pointer
                // fails this check.
                Require(CaptureWorld(_localOwner) == _world,
                    "The store's scene, load or Bolt session changed; create a new host store.");
            }
            catch
            {
                _expired = true;
                throw;
            }
        }

        private static WorldBinding CaptureWorld(bool localOwner = false)
        {
            Require(Crafting.OnCraftExecutionThread,
                "Module stack stores require the initialized Unity lifecycle thread.");
            GameState state = GameRuntime.State;
            // Host stores refuse to run on a Bolt client. Only local-owner capture may pass as a
            // client.
            Require(GameRuntime.IsGameScene && (localOwner || !BoltNetwork.isClient),
                "A loaded host/offline game scene is required; clients cannot mutate module stores.");
            // Looks the scene up by the name recorded in the game state. Its handle becomes part
            // of the binding.
            Scene scene = SceneManager.GetSceneByName(state.SceneName);
            Require(scene.IsValid() && scene.isLoaded, "The bound game scene is not loaded.");
            var networked = BoltNetwork.isRunning;
            var socket = BoltCore._udpSocket;
            // Rejects a socket wrapper whose native object has been collected, whether or not Bolt
            // is running.
            Require(socket == null || !socket.WasCollected, "The Bolt socket is unavailable.");
            if (networked)
            {
                // When networked, the caller must be the server, or a local-owner client, and the
                // socket must be live and not shut down.
                Require((BoltNetwork.isServer || (localOwner && BoltNetwork.isClient)) &&
                        socket != null && socket.Pointer != IntPtr.Zero && socket.State != UdpSocketState.Shutdown,
                    "A running host Bolt socket is required.");
            }
            else
            {
                // When not networked, a socket that exists but is not shut down means Bolt is
                // mid-transition, and capture fails.
                Require(socket == null || socket.State == UdpSocketState.Shutdown,
                    "Bolt is transitioning; create or use the store in a settled session.");
            }

            // These stay zero for host stores, so host bindings never depend on player objects.
            IntPtr playerPointer = IntPtr.Zero;
            IntPtr inventoryPointer = IntPtr.Zero;
            if (localOwner)
            {
                // Local-owner capture requires the player and the inventory to be in-world and
                // live before their pointers are recorded.
                Require(LocalPlayer.IsInWorld && Crafting.CraftExecutionLive(LocalPlayer._instance) &&
                        Crafting.CraftExecutionLive(LocalPlayer.Inventory),
                    "The local inventory owner is not in-world.");
                if (networked)
                {
                    BoltEntity localEntity = LocalPlayer.Entity;
                    // In a networked session, the local player's Bolt entity must be attached and
                    // locally owned.
                    Require(localEntity != null && !localEntity.WasCollected && localEntity && localEntity.isAttached &&
                            localEntity.isOwner,
                        "A locally owned native player is required.");
                }

                playerPointer = LocalPlayer._instance.Pointer;
                inventoryPointer = LocalPlayer.Inventory.Pointer;
            }

            // Packs every identity value into one comparable binding. The socket is recorded as
            // zero when absent.
            return new WorldBinding(SaveLifecycle.State.BeforeLoadCount, state.SceneEventCount, scene.handle,
                networked, socket == null ? IntPtr.Zero : socket.Pointer,
                playerPointer, inventoryPointer);
        }

        /// <summary>
        /// Every validation failure becomes an InvalidOperationException. The Try methods report
        /// its message as their detail.
        /// </summary>
        private static void Require(bool condition, string detail)
        {
            if (!condition)
            {
                throw new InvalidOperationException(detail);
            }
        }

        /// <summary>
        /// Fully validates JSON. It does not apply data, inspect save files, open network
        /// endpoints, or verify sender/world identity or native custody.
        /// </summary>
        public static bool TryParseSnapshot(string json, out ModuleStackSnapshot snapshot, out string detail,
            ModuleStackLimits limits = null)
        {
            // Static and stateless. It needs no store, thread check or world binding, and only
            // limits the input.
            snapshot = null;
            try
            {
                snapshot = ParseSnapshot(json, limits ?? ModuleStackLimits.Default);
                detail = "Snapshot data parsed; sender, world and native custody are not verified.";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return false;
            }
        }

        private static ModuleStackSnapshot ParseSnapshot(string json, ModuleStackLimits limits)
        {
            // A UTF-16 string never encodes to fewer UTF-8 bytes than it has chars, so the cheap
            // Length test rejects oversized input first. The strict encoder throws on invalid
            // surrogates, which also fails the parse.
            Require(json != null && json.Length <= limits.MaxSerializedBytes &&
                    Utf8.GetByteCount(json) <= limits.MaxSerializedBytes,
                "The serialized store exceeds the byte limit or is missing.");
            // MaxDepth 16 bounds nesting before any field is read.
            using (var document = JsonDocument.Parse(json,
                new JsonDocumentOptions { MaxDepth = 16 }))
            {
                JsonElement root = document.RootElement;
                // The root must contain exactly the four document fields, with no unknown or
                // repeated names.
                RequireObject(root, DocumentFields);
                Require(root.GetProperty("Version").GetInt32() == FormatVersion,
                    "Unsupported module store format version.");
                var revision = root.GetProperty("Revision").GetInt64();
                var totalCount = root.GetProperty("TotalCount").GetInt32();
                Require(revision >= 0 && totalCount >= 0 && totalCount <= limits.MaxCount,
                    "Invalid revision or total count.");
                JsonElement runs = root.GetProperty("Runs");
                Require(runs.ValueKind == JsonValueKind.Array && runs.GetArrayLength() <= limits.MaxRuns,
                    "The run array is missing or exceeds the run limit.");
                // The run count was checked against MaxRuns above, so this allocation is bounded
                // by the limits.
                var parsed = new ModuleStackRun[runs.GetArrayLength()];
                var verifiedTotal = 0;
                var runIndex = 0;
                foreach (JsonElement run in runs.EnumerateArray())
                {
                    RequireObject(run, RunFields);
                    var count = run.GetProperty("Count").GetInt32();
                    // The subtractive check keeps the running total within MaxCount without
                    // integer overflow.
                    Require(count > 0 && count <= limits.MaxCount - verifiedTotal,
                        "Invalid run count or count limit exceeded.");
                    JsonElement state = run.GetProperty("SupplementalState");
                    RequireObject(state, StateFields);
                    JsonElement volume = state.GetProperty("ContainerVolume");
                    JsonElement fresh = state.GetProperty("LimbIsFresh");
                    JsonElement blood = state.GetProperty("LimbBloodReveal");
                    // A JSON null maps to an absent value. Any other kind must match the expected
                    // type, or the getter throws.
                    var supplemental = new PlayerInventoryModuleState(
                        volume.ValueKind == JsonValueKind.Null ? null : volume.GetSingle(),
                        fresh.ValueKind == JsonValueKind.Null ? null : fresh.GetBoolean(),
                        blood.ValueKind == JsonValueKind.Null ? null : blood.GetUInt32());
                    var item = ItemModuleSnapshot.FromSerialized(
                        run.GetProperty("ItemId").GetInt32(), run.GetProperty("NativeModulesJson").GetString(),
                        supplemental);
                    // The fingerprint is recomputed from the data and compared ordinally, so
                    // edited content with a stale fingerprint is rejected.
                    Require(string.Equals(item.Fingerprint, run.GetProperty("Fingerprint").GetString(),
                            StringComparison.Ordinal),
                        "A snapshot fingerprint does not match its complete canonical data.");
                    // Rejecting equal neighbours keeps documents canonical: push and deposit would
                    // have merged them into one run.
                    Require(runIndex == 0 || !parsed[runIndex - 1].Snapshot.SameState(item),
                        "Adjacent identical runs must be merged in a version-1 document.");
                    parsed[runIndex++] = new ModuleStackRun(item, count);
                    verifiedTotal += count;
                }

                // The declared TotalCount must equal the sum of the run counts.
                Require(verifiedTotal == totalCount, "The run counts do not match TotalCount.");
                // Re-serializes the parsed runs, so the snapshot's JSON is regenerated rather than
                // taken from the input text.
                return CreateSnapshot(revision, verifiedTotal, parsed, limits);
            }
        }

        /// <summary>
        /// Writes no byte-order mark and throws on invalid data instead of substituting characters.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Each array's order sets the bit positions used by RequireObject. Arrays longer than 31
        /// names would break its mask.
        /// </summary>
        private static readonly string[] DocumentFields = { "Version", "Revision", "TotalCount", "Runs" };
        private static readonly string[] RunFields = { "Count", "ItemId", "NativeModulesJson", "SupplementalState", "Fingerprint" };
        private static readonly string[] StateFields = { "ContainerVolume", "LimbIsFresh", "LimbBloodReveal" };

        /// <summary>
        /// Enforces an exact field set. Each name in the array maps to one bit, and the object must
        /// set every bit exactly once.
        /// </summary>
        private static void RequireObject(JsonElement value, string[] fields)
        {
            Require(value.ValueKind == JsonValueKind.Object, "A required store object is missing.");
            var observed = 0;
            foreach (JsonProperty property in value.EnumerateObject())
            {
                var name = property.Name;
                var index = Array.IndexOf(fields, name);
                if (index < 0)
                {
                    throw new InvalidOperationException("Unknown store property: " + name);
                }

                // For RunFields the full mask is 31. A repeated "ItemId" finds bit 2 already set,
                // and a missing "Fingerprint" leaves 15, which fails the final check.
                var bit = 1 << index;
                if ((observed & bit) != 0)
                {
                    throw new InvalidOperationException("Duplicate store property: " + name);
                }

                observed |= bit;
            }

            Require(observed == (1 << fields.Length) - 1, "Required store properties are missing.");
        }

        /// <summary>
        /// TotalCount is written as given and not recomputed. Callers pass a value that matches
        /// their runs.
        /// </summary>
        private static ModuleStackSnapshot CreateSnapshot(long revision, int totalCount, ModuleStackRun[] runs,
            ModuleStackLimits limits)
        {
            using (var bytes = new MemoryStream())
            using (var writer = new Utf8JsonWriter(bytes, new JsonWriterOptions()))
            {
                writer.WriteStartObject();
                writer.WriteNumber("Version", FormatVersion);
                writer.WriteNumber("Revision", revision);
                writer.WriteNumber("TotalCount", totalCount);
                writer.WriteStartArray("Runs");
                foreach (ModuleStackRun run in runs)
                {
                    ItemModuleSnapshot item = run.Snapshot;
                    writer.WriteStartObject();
                    writer.WriteNumber("Count", run.Count);
                    writer.WriteNumber("ItemId", item.ItemId);
                    writer.WriteString("NativeModulesJson", item.NativeModulesJson);
                    writer.WriteStartObject("SupplementalState");
                    PlayerInventoryModuleState state = item.SupplementalState;
                    if (state.ContainerVolume.HasValue)
                    {
                        var value = state.ContainerVolume.GetValueOrDefault();
                        writer.WriteNumber("ContainerVolume", value);
                    }
                    else
                    {
                        writer.WriteNull("ContainerVolume");
                    }

                    if (state.LimbIsFresh.HasValue)
                    {
                        var value = state.LimbIsFresh.GetValueOrDefault();
                        writer.WriteBoolean("LimbIsFresh", value);
                    }
                    else
                    {
                        writer.WriteNull("LimbIsFresh");
                    }

                    if (state.LimbBloodReveal.HasValue)
                    {
                        var value = state.LimbBloodReveal.GetValueOrDefault();
                        writer.WriteNumber("LimbBloodReveal", value);
                    }
                    else
                    {
                        writer.WriteNull("LimbBloodReveal");
                    }

                    writer.WriteEndObject();
                    writer.WriteString("Fingerprint", item.Fingerprint);
                    writer.WriteEndObject();
                    // Flushing after each run makes bytes.Length exact, so an oversized document
                    // fails partway through instead of being fully built.
                    writer.Flush();
                    Require(bytes.Length <= limits.MaxSerializedBytes,
                        "The serialized store byte limit would be exceeded.");
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
                writer.Flush();
                // The final check also counts the closing brackets written after the last run.
                Require(bytes.Length <= limits.MaxSerializedBytes,
                    "The serialized store byte limit would be exceeded.");
                // GetBuffer exposes the stream's buffer without a copy. Only the first byteCount
                // bytes are decoded.
                var byteCount = checked((int)bytes.Length);
                return new ModuleStackSnapshot(revision, totalCount, runs,
                    Utf8.GetString(bytes.GetBuffer(), 0, byteCount), byteCount);
            }
        }

        /// <summary>Fails closed unless the exact local player and inventory native objects still match.</summary>
        internal void ValidateOwnerSave()
        {
            lock (_gate)
            {
                Require(_localOwner && Crafting.OnCraftExecutionThread && _reservation == null,
                    "The local store has an unsettled transfer or is on the wrong thread.");
                LocalPlayer player = LocalPlayer._instance;
                PlayerInventory inventory = LocalPlayer.Inventory;
                Require(Crafting.CraftExecutionLive(player) && Crafting.CraftExecutionLive(inventory) &&
                        player.Pointer == _world.LocalPlayer && inventory.Pointer == _world.Inventory &&
                        SaveLifecycle.State.BeforeLoadCount == _world.BeforeLoadCount,
                    "The saved local inventory no longer belongs to this module store.");
            }
        }

        /// <summary>
        /// Throws rather than reporting a detail. Capture requires an in-world local player.
        /// </summary>
        internal static ModuleStackStore CreateLocalOwner(ModuleStackSnapshot restored, ModuleStackLimits limits)
        {
            var owner = new ModuleStackStore(CaptureWorld(true), limits, true);
            if (restored != null)
            {
                // The restored snapshot is parsed again against this store's limits, which may be
                // tighter. Its revision is kept as it is, not advanced as in TryImportInitial.
                owner._state = ParseSnapshot(restored.ExportJson(), limits);
            }

            // Confirms the binding still matches after the restore work.
            owner.RequireCurrent();
            return owner;
        }

        /// <summary>
        /// Computes the next state up front and then reserves the store. From here on, any direct
        /// mutation fails its reservation check until Commit or Cancel.
        /// </summary>
        internal PreparedChange PrepareTransfer(bool deposit, ItemModuleSnapshot item, long revision)
        {
            lock (_gate)
            {
                RequireMutation(revision);
                ModuleStackSnapshot after = ChangedSnapshot(_state, deposit, item, Limits);
                PreparedChange change = new PreparedChange(this, _state, after);
                _reservation = change;
                return change;
            }
        }

        /// <summary>
        /// Moves exactly one item. It is static, so it depends only on its arguments and never on a
        /// store's binding.
        /// </summary>
        internal static ModuleStackSnapshot ChangedSnapshot(ModuleStackSnapshot before, bool deposit,
            ItemModuleSnapshot item, ModuleStackLimits limits)
        {
            Require(before != null && item != null && before.Revision < long.MaxValue,
                "Invalid transfer revision or item.");
            var runs = new List<ModuleStackRun>(before.Runs);
            var totalCount = before.TotalCount;
            if (deposit)
            {
                // Deposit needs room for one more item. Coalescing with the top run avoids the run
                // limit, as in TryPush.
                Require(totalCount < limits.MaxCount, "Module storage is full.");
                if (runs.Count > 0 && runs[runs.Count - 1].Snapshot.SameState(item))
                {
                    runs[runs.Count - 1] = new ModuleStackRun(item, runs[runs.Count - 1].Count + 1);
                }
                else
                {
                    Require(runs.Count < limits.MaxRuns, "Module storage has reached its distinct-run limit.");
                    runs.Add(new ModuleStackRun(item, 1));
                }
                totalCount++;
            }
            else
            {
                // Only the top run can be withdrawn. From [A×1, B×2] with B on top, withdrawing B
                // gives [A×1, B×1], while withdrawing A fails.
                Require(runs.Count > 0 && runs[runs.Count - 1].Snapshot.SameState(item),
                    "The requested item is no longer at the top of storage.");
                ModuleStackRun tail = runs[runs.Count - 1];
                if (tail.Count == 1)
                {
                    runs.RemoveAt(runs.Count - 1);
                }
                else
                {
                    runs[runs.Count - 1] = new ModuleStackRun(tail.Snapshot, tail.Count - 1);
                }
                totalCount--;
            }

            // Revision + 1 is safe because the check above excluded long.MaxValue.
            return CreateSnapshot(before.Revision + 1, totalCount, runs.ToArray(), limits);
        }

        /// <summary>
        /// A value-equality record struct. Two captures are equal only if all seven fields match.
        /// </summary>
        private readonly record struct WorldBinding(int BeforeLoadCount, int SceneEventCount, int SceneHandle,
            bool Networked, nint Socket, nint LocalPlayer, nint Inventory);

        /// <summary>
        /// One reserved transfer. Before is the exact state reference seen at prepare time, and
        /// After is its precomputed successor.
        /// </summary>
        internal sealed class PreparedChange
        {
            private readonly ModuleStackStore _owner;
            internal readonly ModuleStackSnapshot Before;
            internal readonly ModuleStackSnapshot After;

            internal PreparedChange(ModuleStackStore owner, ModuleStackSnapshot before, ModuleStackSnapshot after)
            {
                _owner = owner;
                Before = before;
                After = after;
            }

            internal void Validate()
            {
                // The same gate as the store. Commit calls this while already holding the lock,
                // which is allowed because C# locks are reentrant.
                lock (_owner._gate)
                {
                    _owner.RequireCurrent();
                    // Reference checks make sure this change still holds the reservation and that
                    // no other state was installed since prepare.
                    Require(ReferenceEquals(_owner._reservation, this) && ReferenceEquals(_owner._state, Before),
                        "The reserved module transfer is no longer current.");
                }
            }

            internal void Commit()
            {
                lock (_owner._gate)
                {
                    Validate();
                    // Installs the precomputed After without re-serializing. Its revision is the
                    // Before revision plus one.
                    _owner._state = After;
                    _owner._reservation = null;
                }
            }

            internal void Cancel()
            {
                lock (_owner._gate)
                {
                    // Clears only its own reservation. Calling Cancel again, or after Commit, does
                    // nothing, and no currency check runs, so it still works on an expired store.
                    if (ReferenceEquals(_owner._reservation, this))
                    {
                        _owner._reservation = null;
                    }
                }
            }
        }
    }
}
