/*
 * Builds and serves a paged index that maps canonical locator keys to the addresses of matching
 * records in the game's locator group cache, with all work done on one owner thread. Observers
 * register through TryBeginObserving, and the scan is filtered to the requested keys unless some
 * observer wants every key. Any change in interest, scene or world raises a reset flag, and the
 * next Tick or Read consumes it by dropping both scans. Tick advances the building Scan within a
 * step and time budget and publishes it once it completes. Read pages from the published scan, or
 * from the building one, then revalidates the root and reports Changed when the generation it used
 * may no longer hold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using Sons.TerrainDetail;

namespace Dortelio.Sons;

/// <summary>
/// Indexes the game's static locator-record collections in bounded engine
/// ticks, retaining generation addresses for requested keys until all
/// observers release them.
/// </summary>
public static class LocatorRecordReads
{
    /// <summary>
    /// Maximum work units per Tick: entering or skipping a group costs one, and so does each record
    /// read.
    /// </summary>
    private const int StepsPerTick = 256;
    /// <summary>
    /// About one millisecond in Stopwatch ticks; with a 10 MHz timer, Frequency / 1000 is 10,000.
    /// Max keeps the budget at one tick or more on a timer slower than 1 kHz.
    /// </summary>
    private static readonly long TickBudget = Math.Max(1, Stopwatch.Frequency / 1000);
    /// <summary>
    /// Guards RequestedKeys and _unfilteredObservers, including the key snapshot taken when a new
    /// Scan starts.
    /// </summary>
    private static readonly object ObserverSync = new();
    /// <summary>
    /// Reference count per canonical key; the entry is removed when its count reaches zero.
    /// </summary>
    private static readonly Dictionary<Guid, int> RequestedKeys = new();
    /// <summary>
    /// Observers that want every key; while this is nonzero, new scans carry no key filter.
    /// </summary>
    private static int _unfilteredObservers;
    /// <summary>
    /// Thread id of the first caller of Initialize; zero means not yet initialized. Reads, ticks
    /// and registrations are only accepted on this thread.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// All registered observers, filtered or not; Tick reads it without the lock.
    /// </summary>
    private static int _observers;
    /// <summary>
    /// Set to 1 by RequestReset from any thread and swapped back to 0 by ConsumeReset, which then
    /// drops both scans.
    /// </summary>
    private static int _resetRequested;
    /// <summary>
    /// Becomes 1 after the first logged failure, so only one warning is ever written.
    /// </summary>
    private static int _reportedFailure;
    /// <summary>
    /// Pre-incremented when a scan starts, so the first generation is 1 and numbers do not repeat
    /// within the process.
    /// </summary>
    private static long _nextGeneration;
    private static Scan? _building;
    private static Scan? _published;
    /// <summary>
    /// Keeps Tick from re-entering while a step is in progress.
    /// </summary>
    private static bool _ticking;

    /// <summary>
    /// Claims the calling thread as owner with a compare-exchange, so only the first call
    /// subscribes the handlers and any later call returns at once.
    /// </summary>
    internal static void Initialize()
    {
        if (Interlocked.CompareExchange(ref _ownerThreadId,
                Environment.CurrentManagedThreadId, 0) != 0)
        {
            return;
        }

        // A scene or world change invalidates recorded addresses; the handlers only raise the
        // flag, and the owner thread clears the index later.
        GameRuntime.SceneChanged += static _ => RequestReset();
        GameRuntime.WorldChanged += static _ => RequestReset();
    }

    /// <summary>
    /// Registers interest in the full collections. Call after the managed
    /// owner is initialized and before expecting address continuity.
    /// </summary>
    public static bool TryBeginObserving(out LocatorRecordObserver? observer,
        out LocatorRecordReadStatus status)
    {
        // default for Guid? is null, which marks the observer as unfiltered.
        return BeginObserving(default, out observer, out status);
    }

    /// <summary>
    /// Registers interest in one key. Observers for different keys share the
    /// same generation's pass; releasing the last interest clears retained
    /// record addresses.
    /// </summary>
    public static bool TryBeginObserving(Guid locatorId,
        out LocatorRecordObserver? observer,
        out LocatorRecordReadStatus status)
    {
        // Canonicalizing lets a caller's Guid match keys read from the game, which have zero
        // trailing bytes.
        return BeginObserving(Canonicalize(locatorId), out observer, out status);
    }

    /// <summary>
    /// Fails with the CheckThread status before anything is counted; on success the observer holds
    /// the key it later passes to Release.
    /// </summary>
    private static bool BeginObserving(Guid? locatorId, out LocatorRecordObserver? observer,
        out LocatorRecordReadStatus status)
    {
        observer = null;
        status = CheckThread();
        if (status != LocatorRecordReadStatus.Success) return false;

        observer = new LocatorRecordObserver(locatorId);
        lock (ObserverSync)
        {
            if (locatorId is { } id)
            {
                int count = RequestedKeys.GetValueOrDefault(id);
                RequestedKeys[id] = count + 1;
                // A new key matters only for a filtered scan; while an unfiltered observer exists,
                // every key is already indexed and no reset is needed.
                if (count == 0 && _unfilteredObservers == 0) RequestReset();
            }
            else if (_unfilteredObservers++ == 0)
            {
                // The first unfiltered observer removes the filter, so the scan must be rebuilt to
                // cover all keys.
                RequestReset();
            }

            Interlocked.Increment(ref _observers);
        }

        return true;
    }

    /// <summary>
    /// Undoes one successful registration for the same key; the indexer on RequestedKeys throws
    /// KeyNotFoundException for a key that was never counted.
    /// </summary>
    internal static void Release(Guid? locatorId)
    {
        lock (ObserverSync)
        {
            if (locatorId is { } id)
            {
                int count = RequestedKeys[id] - 1;
                if (count == 0)
                {
                    RequestedKeys.Remove(id);
                    // Dropping a key narrows the filter, so the scan is rebuilt unless unfiltered
                    // observers keep it indexing every key.
                    if (_unfilteredObservers == 0) RequestReset();
                }
                else
                {
                    RequestedKeys[id] = count;
                }
            }
            else if (--_unfilteredObservers == 0)
            {
                RequestReset();
            }

            // When the last observer leaves, the reset lets the next Tick or Read drop the
            // retained addresses.
            if (Interlocked.Decrement(ref _observers) == 0) RequestReset();
        }
    }

    /// <summary>
    /// Callable from any thread because it only raises the flag; the clearing itself happens on the
    /// owner thread.
    /// </summary>
    internal static void RequestReset()
    {
        Interlocked.Exchange(ref _resetRequested, 1);
    }

    private static void ConsumeReset()
    {
        // Exchange reads and clears the flag in one step, so a reset raised concurrently is either
        // consumed now or left set for the next call.
        if (Interlocked.Exchange(ref _resetRequested, 0) != 0) ClearIndex();
    }

    /// <summary>
    /// After this, the next EnsureIndex starts a scan with a new generation, so any generation a
    /// caller still holds no longer matches.
    /// </summary>
    private static void ClearIndex()
    {
        _building = null;
        _published = null;
    }

    internal static void Tick()
    {
        if (CheckThread() != LocatorRecordReadStatus.Success || _ticking) return;
        ConsumeReset();

        // Without observers there is no work to account for; releasing them is
        // what clears indexes and invalidates generation addresses.
        if (Volatile.Read(in _observers) == 0)
        {
            ClearIndex();
            return;
        }

        Scan? pass = null;
        _ticking = true;
        try
        {
            // Construct the root before touching the collections. A missing or
            // collected manager during this window means there is no live world
            // to index.
            if (!TryGetRoot(out Root root, out _))
            {
                ClearIndex();
                return;
            }

            // Drops scans built against another root stamp and starts a new scan when none is
            // building, so _building is non-null afterwards. Once a pass is published, the next
            // tick therefore begins the next generation.
            EnsureIndex(root.Stamp);
            pass = _building!;
            int remaining = StepsPerTick;
            long deadline = Stopwatch.GetTimestamp() + TickBudget;
            do
            {
                bool stepped = pass.Step(root, ref remaining, deadline);
                // A step can suspend. An interleaved read may publish this pass
                // or rebuild the building slot before we return here.
                if (!ReferenceEquals(pass, _building)) return;
                // A false step means the current group or its uid list changed under the scan, so
                // its addresses can no longer be relied on.
                if (!stepped) { ClearIndex(); return; }

                if (pass.CompletedAt is not null)
                {
                    // Replaces the previously published scan; Read switches to it on its next
                    // call.
                    _published = pass;
                    _building = null;
                    break;
                }
            } while (remaining > 0 && Stopwatch.GetTimestamp() < deadline);
            // A reset raised during the steps is applied now, so the pass just published does not
            // stay visible until the next call.
            ConsumeReset();
        }
        catch (Exception error)
        {
            // Clears only if the failed pass is still the building scan; state that an interleaved
            // call put in its place is left alone.
            if (pass is null || ReferenceEquals(pass, _building)) ClearIndex();
            ReportFailure(error);
        }
        finally
        {
            _ticking = false;
        }
    }

    private static void EnsureIndex(RootStamp stamp)
    {
        // A generation whose root stamp no longer matches is dropped.
        if (_building is { } building && building.Stamp != stamp ||
            _published is { } published && published.Stamp != stamp)
        {
            ClearIndex();
        }

        if (_building is not null) return;

        lock (ObserverSync)
        {
            // The key filter is a copy taken under the lock, so later registrations do not alter a
            // running scan and raise a reset instead. A null filter means every key is indexed.
            _building = new Scan(++_nextGeneration, stamp,
                _unfilteredObservers == 0 ? new HashSet<Guid>(RequestedKeys.Keys) : null);
        }
    }

    /// <summary>
    /// Returns up to maxRecords observations for one key from offset onward, with the generation
    /// they came from. Passing that generation back as expectedGeneration makes the call report
    /// Changed once the index has been rebuilt.
    /// </summary>
    internal static bool Read(Guid value, long? expectedGeneration,
        int offset, int maxRecords, out LocatorRecordPage? page,
        out LocatorRecordReadStatus status)
    {
        page = null;
        status = CheckThread();
        if (status != LocatorRecordReadStatus.Success) return false;
        if (maxRecords is < 1 or > 16 || offset < 0)
        {
            status = LocatorRecordReadStatus.InvalidRequest;
            return false;
        }

        ConsumeReset();

        Scan? source = null;
        try
        {
            if (!TryGetRoot(out Root root, out status))
            {
                ClearIndex();
                return false;
            }

            EnsureIndex(root.Stamp);
            // Before the first pass completes, reads see the partial building scan, whose
            // CompletedAt is still null.
            source = _published ?? _building!;
            if (expectedGeneration is { } generation &&
                generation != source.Generation)
            {
                status = LocatorRecordReadStatus.Changed;
                return false;
            }

            Guid key = Canonicalize(value);
            source.Records.TryGetValue(key, out List<Address>? addresses);
            int total = addresses?.Count ?? 0;
            // An offset equal to total gives an empty page; only offsets past the end are
            // rejected. With total 5, offset 5 yields count 0 and offset 6 yields InvalidCursor.
            if (offset > total)
            {
                status = LocatorRecordReadStatus.InvalidCursor;
                return false;
            }

            // Taken before the captures, so the page describes the scan as it was when the read
            // began.
            DateTimeOffset? completedAt = source.CompletedAt;
            bool failures = source.HadReadFailures;
            // Example: total 20, offset 16 and maxRecords 16 give count 4.
            int count = Math.Min(maxRecords, total - offset);
            LocatorRecordObservation[] records = count == 0
                ? Array.Empty<LocatorRecordObservation>()
                : new LocatorRecordObservation[count];
            // One dictionary per page, handed to every capture in the loop.
            Dictionary<nint, LocatorPrefabObservation[]>? prefabCache =
                count == 0 ? null : new Dictionary<nint, LocatorPrefabObservation[]>();
            for (int i = 0; i < records.Length; i++)
            {
                // A live instance is indirect game state. Revalidate the
                // recorded address and the root stamp below before handing
                // table data to caller code.
                records[i] = LocatorRecordCapture.Read(root, addresses![offset + i], key,
                    prefabCache);
            }

            // A second root lookup after all captures; a failure here is folded into the stamp
            // check below rather than returning early.
            bool validated = TryGetRoot(out Root currentRoot, out _);
            Scan? currentSource = _published ?? _building;
            // If the scan was replaced during the captures, the page is withheld even though each
            // record was read.
            if (!ReferenceEquals(source, currentSource))
            {
                status = LocatorRecordReadStatus.Changed;
                return false;
            }

            if (Volatile.Read(in _resetRequested) != 0 || !validated ||
                currentRoot.Stamp != root.Stamp)
            {
                // Native objects may have been destroyed after this guarded
                // pass, allowing allocator reuse to preserve every outer root
                // hash. Clear everything that can re-enable access to the index
                // and report only the generation-changed result.
                ConsumeReset();
                ClearIndex();
                status = LocatorRecordReadStatus.Changed;
                return false;
            }

            page = new LocatorRecordPage(key, source.Generation, offset, total,
                source.StartedAt, completedAt, failures, records);
            status = LocatorRecordReadStatus.Success;
            return true;
        }
        catch (Exception error)
        {
            // Clears only when the scan used is still current, or when the failure came before a
            // scan was chosen.
            if (source is null || ReferenceEquals(source, _published ?? _building))
            {
                ClearIndex();
            }
            status = LocatorRecordReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
    }

    /// <summary>
    /// Unavailable before Initialize has run; WrongThread on any thread other than the first
    /// caller's.
    /// </summary>
    private static LocatorRecordReadStatus CheckThread()
    {
        int owner = Volatile.Read(in _ownerThreadId);
        if (owner == 0) return LocatorRecordReadStatus.Unavailable;
        return owner == Environment.CurrentManagedThreadId
            ? LocatorRecordReadStatus.Success
            : LocatorRecordReadStatus.WrongThread;
    }

    /// <summary>
    /// Status starts as ManagerUnavailable and becomes CacheUnavailable once the manager checks
    /// pass, so a false result names the first missing piece. The !manager test uses the engine
    /// object's bool conversion, which is false once the native object is destroyed.
    /// </summary>
    private static bool TryGetRoot(out Root root, out LocatorRecordReadStatus status)
    {
        root = default;
        status = LocatorRecordReadStatus.ManagerUnavailable;
        if (!WorldObjectLocatorManager.TryGetInstance(out var manager) || manager is null ||
            manager.WasCollected || !manager || !manager.isActiveAndEnabled)
        {
            return false;
        }

        WorldObjectLocatorGroupCache? cache = WorldObjectLocatorManager.GetCache();
        status = LocatorRecordReadStatus.CacheUnavailable;
        if (cache is null || cache.WasCollected || !cache) return false;
        root = new Root(manager, cache);
        status = LocatorRecordReadStatus.Success;
        return true;
    }

    /// <summary>
    /// Zeroes the last four bytes, so only the first 12 take part in comparisons; two Guids that
    /// differ only there map to the same key.
    /// </summary>
    internal static Guid Canonicalize(Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        value.TryWriteBytes(bytes);
        bytes[12..].Clear();
        return new Guid(bytes);
    }

    /// <summary>
    /// Accepts only a 12-byte array and pads it with zeros to a 16-byte Guid, which gives the same
    /// form as Canonicalize.
    /// </summary>
    internal static bool TryReadKey(WorldLocatorId? value, out Guid key)
    {
        key = default;
        if (value is null || value.WasCollected) return false;
        var bytes = value._bytes;
        if (bytes is null || bytes.WasCollected || bytes.Length != 12) return false;
        Span<byte> key16 = stackalloc byte[16];
        key16.Clear();
        bytes.AsSpan().CopyTo(key16);
        // Keeps the array wrapper reachable until the copy out of its native storage has finished.
        GC.KeepAlive(bytes);
        key = new Guid(key16);
        return true;
    }

    /// <summary>
    /// A missing or collected wrapper gives zero, which callers treat as a failed read or a
    /// mismatch.
    /// </summary>
    internal static nint Pointer(Il2CppObjectBase? value)
    {
        return value is null || value.WasCollected ? nint.Zero : value.Pointer;
    }

    /// <summary>
    /// Captures a native list's identity, backing array, version and size, so comparing a later
    /// stamp detects replacement or mutation. A null list gives the default stamp, while a
    /// collected list or an impossible size throws.
    /// </summary>
    internal static ListStamp Stamp<T>(Il2CppSystem.Collections.Generic.List<T>? list)
    {
        if (list is null) return default;
        if (list.WasCollected)
        {
            throw new InvalidOperationException("The native locator list is unavailable.");
        }

        var items = list._items;
        int count = list._size;
        // A _size of 10 over an 8-element array, or a negative size, is rejected.
        if (count < 0 || count > (items?.Length ?? 0))
        {
            throw new InvalidOperationException("The native locator list bounds are unavailable.");
        }

        return new ListStamp(list.Pointer, Pointer(items), list._version, count);
    }

    /// <summary>
    /// One generation of the index, built incrementally. _membership walks three group lists in the
    /// order Stamp.Groups, Stamp.WorldGroups, then the single ungrouped group; _membershipIndex is
    /// the next group in the current list; the in-group fields hold the position inside a group's
    /// uid list between steps.
    /// </summary>
    private sealed class Scan
    {
        internal readonly long Generation;
        internal readonly RootStamp Stamp;
        internal readonly DateTimeOffset StartedAt = DateTimeOffset.UtcNow;
        internal readonly Dictionary<Guid, List<Address>> Records = new();
        /// <summary>
        /// Group pointers already entered, so a group reachable from more than one list is indexed
        /// only once.
        /// </summary>
        private readonly HashSet<nint> _seenGroups = new();
        private readonly HashSet<Guid>? _requestedKeys;
        internal DateTimeOffset? CompletedAt;
        internal bool HadReadFailures;
        private int _membership;
        private int _membershipIndex;
        private bool _inGroup;
        /// <summary>
        /// Address template for the current group; each matching record's copy fills in RecordIndex
        /// and Uid.
        /// </summary>
        private Address _address;
        /// <summary>
        /// Stamp of the current group's uid list taken on entry; every resume and the final check
        /// compare against it.
        /// </summary>
        private ListStamp _uids;
        private int _recordIndex;

        internal Scan(long generation, RootStamp stamp, HashSet<Guid>? requestedKeys)
        {
            Generation = generation;
            Stamp = stamp;
            _requestedKeys = requestedKeys;
        }

        /// <summary>
        /// Returns false only when the current group or its uid list no longer matches its entry
        /// stamp. Skipped groups and the end of the pass return true, and the end of the pass also
        /// sets CompletedAt.
        /// </summary>
        internal bool Step(Root root, ref int remaining, long deadline)
        {
            // Container and cache validation stay in the tick. Record-local
            // reads are contained by their per-record boundary, so a bad
            // record cannot poison the passive membership index.
            if (!_inGroup)
            {
                --remaining;
                while (_membership < 3)
                {
                    // Counts come from the root stamp rather than the live lists, so the pass
                    // covers the groups present when the root was stamped.
                    int count = _membership switch
                    {
                        0 => Stamp.Groups.Count,
                        1 => Stamp.WorldGroups.Count,
                        _ => Stamp.Ungrouped == nint.Zero ? 0 : 1,
                    };

                    if (_membershipIndex >= count)
                    {
                        ++_membership;
                        _membershipIndex = 0;
                        continue;
                    }

                    var membership = (LocatorRecordMembership)_membership;
                    int groupIndex = _membershipIndex++;
                    var group = root.ResolveGroup(membership, groupIndex);
                    nint pointer = Pointer(group);
                    if (pointer == nint.Zero)
                    {
                        HadReadFailures = true;
                        return true;
                    }

                    // A group already seen is skipped without counting as a failure.
                    if (!_seenGroups.Add(pointer)) return true;
                    _uids = LocatorRecordReads.Stamp(group!._uids);
                    if (_uids.List == nint.Zero)
                    {
                        HadReadFailures = true;
                        return true;
                    }

                    _address = new Address(membership, groupIndex, pointer, 0, nint.Zero);
                    _recordIndex = 0;
                    _inGroup = true;
                    return true;
                }

                CompletedAt = DateTimeOffset.UtcNow;
                return true;
            }

            // On resume the group is re-resolved by its position and compared with the pointer and
            // uid-list stamp taken on entry.
            var current = root.ResolveGroup(_address.Membership, _address.MembershipIndex);
            if (Pointer(current) != _address.Group) return false;
            var uids = current!._uids;
            if (LocatorRecordReads.Stamp(uids) != _uids) return false;
            var items = uids._items;
            if (Pointer(items) != _uids.Items || _uids.Count > (items?.Length ?? 0))
            {
                return false;
            }

            while (_recordIndex < _uids.Count && remaining > 0)
            {
                --remaining;
                int recordIndex = _recordIndex++;
                try
                {
                    var record = items![recordIndex];
                    if (!TryReadKey(record, out Guid key))
                    {
                        // Keep scanning the group so one malformed membership
                        // key cannot halt the rest of the pass.
                        HadReadFailures = true;
                    }
                    else if (_requestedKeys is null || _requestedKeys.Contains(key))
                    {
                        if (!Records.TryGetValue(key, out List<Address>? addresses))
                        {
                            Records.Add(key, addresses = new List<Address>());
                        }
                        var address = _address with
                        {
                            RecordIndex = recordIndex,
                            Uid = Pointer(record),
                        };
                        addresses.Add(address);
                    }
                }
                catch (Exception error)
                {
                    HadReadFailures = true;
                    LocatorRecordReads.ReportFailure(error);
                }

                // The clock is read only when remaining is a multiple of 16, which keeps timestamp
                // calls to about one per 16 records.
                if ((remaining & 0xF) == 0 && Stopwatch.GetTimestamp() >= deadline) break;
            }

            // The group is left only after its last record; otherwise the next step resumes at
            // _recordIndex.
            _inGroup = _recordIndex < _uids.Count;
            // Repeats the check after the record reads, which touch game objects, so a change made
            // during them fails the step.
            var final = root.ResolveGroup(_address.Membership, _address.MembershipIndex);
            return Pointer(final) == _address.Group &&
                LocatorRecordReads.Stamp(final!._uids) == _uids;
        }
    }

    /// <summary>
    /// The live cache plus a stamp of every identity that decides whether recorded addresses still
    /// apply; equal stamps are treated as the same world.
    /// </summary>
    internal readonly struct Root
    {
        internal readonly WorldObjectLocatorGroupCache Cache;
        internal readonly RootStamp Stamp;

        internal Root(WorldObjectLocatorManager manager, WorldObjectLocatorGroupCache cache)
        {
            Cache = cache;
            Stamp = new RootStamp(manager.Pointer, manager.GetInstanceID(),
                cache.Pointer, cache.GetInstanceID(), LocatorRecordReads.Stamp(cache._groups),
                LocatorRecordReads.Stamp(cache._ungroupedWorldIds),
                LocatorRecordReads.Pointer(cache._ungrouped),
                LocatorRecordReads.Stamp(cache._locatorDataAssetCache));
        }

        /// <summary>
        /// Returns null for a negative or out-of-range index or a collected list; for the third
        /// membership, any index other than 0 gives null.
        /// </summary>
        internal WorldObjectLocatorGroup? ResolveGroup(LocatorRecordMembership membership,
            int index)
        {
            if (index < 0) return null;
            if (membership == LocatorRecordMembership.Grouped)
            {
                var groups = Cache._groups;
                if (groups is null || groups.WasCollected || index >= groups.Count) return null;
                var keyed = groups[index];
                // Entries of the keyed list are pairs, and the group is their _value.
                return keyed is { } value && !value.WasCollected ? value._value : null;
            }

            if (membership == LocatorRecordMembership.UngroupedWorldId)
            {
                var list = Cache._ungroupedWorldIds;
                return list is { } value && !value.WasCollected && index < value.Count
                    ? value[index] : null;
            }

            return index == 0 ? Cache._ungrouped : null;
        }
    }

    /// <summary>
    /// Record-struct value equality lets Step compare stamps with == and !=.
    /// </summary>
    internal readonly record struct ListStamp
    {
        public ListStamp(nint List, nint Items, int Version, int Count)
        {
            this.List = List;
            this.Items = Items;
            this.Version = Version;
            this.Count = Count;
        }

        public nint List { get; init; }
        public nint Items { get; init; }
        public int Version { get; init; }
        public int Count { get; init; }
    }

    /// <summary>
    /// Compared as a whole; a change to any pointer, instance id or list stamp, the asset list
    /// included, makes EnsureIndex drop existing scans.
    /// </summary>
    internal readonly record struct RootStamp
    {
        public RootStamp(nint Manager, int ManagerInstanceId, nint Cache,
            int CacheInstanceId, ListStamp Groups, ListStamp WorldGroups,
            nint Ungrouped, ListStamp Assets)
        {
            this.Manager = Manager;
            this.ManagerInstanceId = ManagerInstanceId;
            this.Cache = Cache;
            this.CacheInstanceId = CacheInstanceId;
            this.Groups = Groups;
            this.WorldGroups = WorldGroups;
            this.Ungrouped = Ungrouped;
            this.Assets = Assets;
        }

        public nint Manager { get; init; }
        public int ManagerInstanceId { get; init; }
        public nint Cache { get; init; }
        public int CacheInstanceId { get; init; }

        public ListStamp Groups { get; init; }
        public ListStamp WorldGroups { get; init; }
        public nint Ungrouped { get; init; }
        public ListStamp Assets { get; init; }
    }

    /// <summary>
    /// Locates one record: its membership list, its group's position there, the group pointer, the
    /// index in the uid list and the uid's pointer, all as recorded by one scan.
    /// </summary>
    internal readonly record struct Address
    {
        public Address(LocatorRecordMembership Membership, int MembershipIndex,
            nint Group, int RecordIndex, nint Uid)
        {
            this.Membership = Membership;
            this.MembershipIndex = MembershipIndex;
            this.Group = Group;
            this.RecordIndex = RecordIndex;
            this.Uid = Uid;
        }

        public LocatorRecordMembership Membership { get; init; }
        public int MembershipIndex { get; init; }
        public nint Group { get; init; }
        public int RecordIndex { get; init; }
        public nint Uid { get; init; }
    }

    /// <summary>
    /// Only the first failure is logged, and only its exception type name is written.
    /// </summary>
    internal static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Locator-record observation failed (" +
                error.GetType().FullName +
                "). Further observation failures will not be logged.");
        }
        catch (Exception)
        {
            // Logging must not recreate the failure it reports.
        }
    }
}
