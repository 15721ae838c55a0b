/*
 * Snapshots every surviving game object that still points at one attached PlayerNetwork entity,
 * through its entity, state, network ID, LOD transform binder or player-list record, and later
 * moves those references onto a distinct replacement entity once the original has been detached.
 * TryCapture binds the Bolt run, the original player and a CacheSet, joins them with a Bolt
 * repair, and returns a single-use Repair. Repair.TryRepair checks the run, both player bindings
 * and the whole cache population again. It then runs the Bolt repair first and writes each cache
 * slot in order, with checks before and after every write. Components under a remote replica's own
 * root are not rewritten; they are recorded and must be confirmed destroyed at repair time. Both
 * phases must run on the enrollment game thread and share a thread-static busy/re-entry guard, and
 * they report through a result and a detail string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Animation;
using Sons.Gameplay.GrabBag;
using Sons.Multiplayer.Gui;
using TheForest.Utils;
using UdpKit;
using UnityEngine;
using PlayerListBase = global::Sons.Multiplayer.Gui.PlayerListBase;

namespace Dortelio.Sons;

/// <summary>Captures and replaces one exact already-bound remote PlayerNetwork identity.</summary>
public static class PlayerMigrationReferences
{
    /// <summary>
    /// Thread-static guard shared by capture and every Repair on this thread. It is set while
    /// either one runs, so a nested call is refused instead of running alongside state that is only
    /// partly checked.
    /// </summary>
    [ThreadStatic] private static bool _busy;
    /// <summary>
    /// Set by a refused nested call. The outer call tests it after each step that can reach game
    /// code, so a re-entry anywhere inside makes the outer capture or repair fail instead of
    /// trusting state the nested call may have changed.
    /// </summary>
    [ThreadStatic] private static bool _reentered;

    /// <summary>
    /// Capture variant that enumerates the Bolt references itself from the given slots, through
    /// BoltMigrationReferences, keyed by the original's packed network ID.
    /// </summary>
    public static bool TryCapture(
        BoltEntity original,
        IReadOnlyList<BoltMigrationReferenceSlot> boltSlots,
        out IBoltMigrationReferenceRepair repair,
        out string detail) =>
        TryCaptureCore(original, boltSlots, null, out repair, out detail);

    /// <summary>Captures an already enumerated exact Bolt repair plus every owner that must move with the original player GameObject. A successful capture still does not certify full reference-graph completeness, rig/lifecycle state, or strategy eligibility.</summary>
    public static bool TryCapture(
        BoltEntity original,
        IBoltMigrationReferenceRepair boltRepair,
        out IBoltMigrationReferenceRepair repair,
        out string detail) =>
        TryCaptureCore(original, null, boltRepair, out repair, out detail);

    /// <summary>
    /// Shared capture path. Every refusal and every exception returns false with a reason in
    /// detail; repair is assigned a non-null value only on success.
    /// </summary>
    private static bool TryCaptureCore(
        BoltEntity original,
        IReadOnlyList<BoltMigrationReferenceSlot> boltSlots,
        IBoltMigrationReferenceRepair boltRepair,
        out IBoltMigrationReferenceRepair repair,
        out string detail)
    {
        repair = null;
        // Default reason, left in place when the thread check fails.
        detail = "Player cache capture requires the initialized enrollment game thread.";
        if (!OnSelectedThread()) return false;
        // A nested call flags the outer one as re-entered and returns without touching _busy, so
        // clearing the guard is left to the outer call's finally block.
        if (_busy) { _reentered = true; detail = "Player cache capture/repair cannot re-enter."; return false; }
        _busy = true;
        _reentered = false;
        try
        {
            // Each overload supplies only one Bolt source, so a null argument in that position
            // ends up here.
            if (!Supported() || (boltSlots == null && boltRepair == null))
            {
                detail = "A recognized build and explicit Bolt slots or a captured Bolt repair are required.";
                return false;
            }
            // Both constructors snapshot the current state. PlayerBinding throws
            // InvalidOperationException for a dead, detached or non-PlayerNetwork entity, and the
            // catch below turns that into a rejection.
            var run = new RunBinding();
            var source = new PlayerBinding(original);
            if (!run.Matches() || !source.Matches() || !source.HasOriginalRole())
            {
                detail = "The original must be the exact attached player and source, server or observer role.";
                return false;
            }
            // All cache owners are enumerated here. Matches with no target and zero completed
            // slots requires every slot to still hold its old value and every doomed owner to
            // still sit under the original's hierarchy.
            var caches = new CacheSet(source);
            if (!caches.Matches(null, 0, out detail)) return false;
            // Only the slot overload captures Bolt references at this point; the other overload
            // uses the caller's repair as given.
            if (boltRepair == null && !BoltMigrationReferences.TryCapture(source.Id, boltSlots, out boltRepair, out detail)) return false;
            // The Bolt capture can call into game code, so the run, the player, the cache
            // population and the re-entry flag are all checked again before a Repair is issued.
            if (!run.Matches() || !source.Matches() || !caches.Matches(null, 0, out detail) || _reentered)
            {
                detail = "Player identity/cache expectations changed during capture: " + detail;
                return false;
            }
            // Repair records the current managed thread ID, so TryRepair must later be called from
            // this same thread.
            repair = new Repair(run, source, caches, boltRepair);
            detail = "Captured " + caches.Count.ToString() + " surviving player identity caches and a composed Bolt repair. Replica-owned exclusions require confirmed destruction; full graph coverage remains the adapter's responsibility.";
            return true;
        }
        catch (Exception e) { detail = "Player cache capture rejected: " + e.GetType().Name + ": " + e.Message; return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// A read for a null peer that reports PeerUnavailable is taken to mean the caller is on the
    /// initialized enrollment thread; any other status counts as the wrong thread.
    /// </summary>
    private static bool OnSelectedThread() =>
        ClientEnrollment.TryRead((ControlPeer)null, out EnrollmentSnapshot _) == EnrollmentReadStatus.PeerUnavailable;

    /// <summary>
    /// Needs both a Harmony state that allows patches and a recognized game build. A null Harmony
    /// state counts as unsupported.
    /// </summary>
    private static bool Supported() =>
        (Dortelio.Loader.HarmonySupport.CreateState()?.SafeForHarmonyPatches ?? false) && Dortelio.Loader.GameBuild.IsRecognized;

    /// <summary>
    /// Tests only the managed wrapper: not null, not collected, and with a non-zero native pointer.
    /// A Unity object that has been destroyed can still pass this test.
    /// </summary>
    private static bool Live(Il2CppObjectBase value) => value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero;

    /// <summary>
    /// Adds Unity's own bool conversion, which is false for destroyed objects, on top of the
    /// wrapper test.
    /// </summary>
    private static bool Alive(UnityEngine.Object value) => Live(value) && (bool)value;

    /// <summary>
    /// Compares native pointers instead of wrapper references, because two wrappers can point at
    /// one native object. Two nulls are equal. A null on only one side, or a dead wrapper on either
    /// side, compares unequal.
    /// </summary>
    private static bool Same(Il2CppObjectBase left, Il2CppObjectBase right)
    {
        if (left is not null) return Live(left) && Live(right) && left.Pointer == right.Pointer;
        return right is null;
    }

    /// <summary>
    /// Throws on a failed check. Callers depend on the surrounding catch to turn the exception into
    /// Rejected or Unconfirmed.
    /// </summary>
    private static void Require(bool condition, string detail)
    {
        if (!condition) throw new InvalidOperationException(detail);
    }

    /// <summary>
    /// Single-use repair tied to one capture. The first TryRepair call does the work and stores its
    /// outcome; later calls only replay that stored outcome for the same native replacement entity
    /// while the context still matches.
    /// </summary>
    private sealed class Repair : IBoltMigrationReferenceRepair
    {
        private readonly RunBinding _run;
        private readonly PlayerBinding _source;
        private readonly CacheSet _caches;
        private readonly IBoltMigrationReferenceRepair _bolt;
        /// <summary>
        /// Field initializer, so it holds the thread that constructed the Repair, which is the
        /// capture thread.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Set before any check on the first call, so even an early rejection uses up the capture.
        /// </summary>
        private bool _used;
        private PlayerBinding _target;
        private BoltMigrationMutationResult _result;
        private string _detail;
        internal Repair(RunBinding run, PlayerBinding source, CacheSet caches, IBoltMigrationReferenceRepair bolt)
        { _run = run; _source = source; _caches = caches; _bolt = bolt; }

        /// <summary>
        /// Order of work: run check, target binding, identity and role checks, second discovery,
        /// LOD target preparation, a full precondition match, the Bolt repair, then each cache
        /// write with checks around it. The result is Applied if anything was written, Unchanged if
        /// nothing needed writing, Unconfirmed if a failure came after a write may have started,
        /// and Rejected otherwise.
        /// </summary>
        public BoltMigrationMutationResult TryRepair(BoltEntity replacement, out string detail)
        {
            detail = "Player cache repair requires its captured enrollment game thread.";
            if (Thread.CurrentThread.ManagedThreadId != _thread || !OnSelectedThread()) return BoltMigrationMutationResult.Rejected;
            if (_busy) { _reentered = true; detail = "Player cache capture/repair cannot re-enter."; return BoltMigrationMutationResult.Rejected; }
            _busy = true;
            _reentered = false;
            // Read before _used is set, so the catch can tell a replay call from the first call.
            bool wasUsed = _used;
            // True once any write may have happened; on an exception it decides between
            // Unconfirmed and Rejected.
            bool attempted = false;
            try
            {
                if (wasUsed)
                {
                    // A replay needs a target bound by the first call, the same native entity, a
                    // context that still matches, and no re-entry. _target stays null when the
                    // first call stopped at the run check, so that case is always rejected here.
                    if (_target != null && Same(replacement, _target.UnityEntity) && ContextMatches() && !_reentered) { detail = _detail; return _result; }
                    detail = "This capture is consumed; the exact original replacement binding is required for a cached result.";
                    return BoltMigrationMutationResult.Rejected;
                }
                _used = true;
                // Finish stores both the result and the message, so a replay returns exactly this
                // outcome.
                if (!_run.Matches()) return Finish(BoltMigrationMutationResult.Rejected, "The captured network run changed.", out detail);
                // Throws for a replacement that is dead, detached or not a PlayerNetwork; the
                // catch then records Rejected, because attempted is still false.
                _target = new PlayerBinding(replacement);
                // The replacement must differ from the original in network ID, entity and state,
                // but share its serializer GUID. ContextMatches also requires the original to be
                // retired already.
                if (_target.Id == _source.Id || Same(_target.UnityEntity, _source.UnityEntity) || Same(_target.State, _source.State) || _target.Serializer != _source.Serializer || !_target.HasReplacementRole(_source) || !ContextMatches())
                    return Finish(BoltMigrationMutationResult.Rejected, "The original is not retired or the distinct replacement does not match its exact player role.", out detail);
                // Second and final enumeration. It fails if any owner that was not captured
                // earlier now refers to the old player.
                if (!_caches.DiscoverBeforeWrite(out detail)) return Finish(BoltMigrationMutationResult.Rejected, detail, out detail);
                // Binds each LOD cache to the replacement's state. The competing-manager check
                // inside the next Matches call only works once this has run.
                _caches.PrepareTarget(_target);
                // With zero completed, every slot must still hold the original's values, and each
                // doomed owner must already be destroyed together with the replica hierarchy.
                if (!_caches.Matches(_target, 0, out detail)) return Finish(BoltMigrationMutationResult.Rejected, detail, out detail);
                if (!ContextMatches() || _reentered) return Finish(BoltMigrationMutationResult.Rejected, "Player/run binding changed or repair re-entered before the first write.", out detail);
                // Set before control passes to the Bolt repair, so an exception thrown from inside
                // it produces Unconfirmed.
                attempted = true;
                var boltResult = _bolt.TryRepair(replacement, out string boltDetail);
                // A Rejected or Unconfirmed Bolt outcome is passed straight through, and no player
                // cache is written in either case.
                if (boltResult == BoltMigrationMutationResult.Rejected)
                    return Finish(boltResult, "Composed Bolt references rejected: " + boltDetail, out detail);
                if (boltResult == BoltMigrationMutationResult.Unconfirmed)
                    return Finish(boltResult, "Composed Bolt references unconfirmed: " + boltDetail, out detail);
                Require(boltResult is BoltMigrationMutationResult.Applied or BoltMigrationMutationResult.Unchanged, "Unexpected Bolt repair result.");
                // Reset to whether Bolt actually changed anything. Each cache write sets it to
                // true again before it mutates.
                attempted = boltResult == BoltMigrationMutationResult.Applied;
                // Example with three slots: at i = 1 the check first requires slot 0 replaced and
                // slots 1 and 2 original, then slot 1 is written, then slots 0 and 1 must be
                // replaced and slot 2 still original.
                for (int i = 0; i < _caches.Count; i++)
                {
                    Require(ContextMatches() && !_reentered, "Player/run binding changed before cache write.");
                    Require(_caches.Matches(_target, i, out detail) && !_reentered, detail);
                    _caches.Write(i, _target, ref attempted);
                    Require(ContextMatches() && !_reentered, "Player/run binding changed after cache write.");
                    Require(_caches.Matches(_target, i + 1, out detail) && !_reentered, detail);
                }
                // Final check, with every slot now expected to hold the replacement.
                Require(_caches.Matches(_target, _caches.Count, out detail) && !_reentered, detail);
                Require(ContextMatches() && !_reentered, "Player/run binding changed before completion.");
                // With no slots and an Unchanged Bolt result this returns Unchanged; any cache
                // write makes it Applied.
                return Finish(attempted ? BoltMigrationMutationResult.Applied : BoltMigrationMutationResult.Unchanged,
                    "Captured player caches and composed Bolt references confirmed; surviving owners were not replaced. This does not certify rig/lifecycle or full reference-graph repair.",
                    out detail);
            }
            catch (Exception e)
            {
                detail = "Player cache repair stopped: " + e.GetType().Name + ": " + e.Message;
                // A replay call that throws returns Rejected and leaves the stored outcome alone.
                // A first call that throws records Unconfirmed once a write may have started, and
                // Rejected before that point.
                return wasUsed ? BoltMigrationMutationResult.Rejected : Finish(attempted ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected, detail, out detail);
            }
            finally { _busy = false; GC.KeepAlive(this); }
        }

        /// <summary>
        /// Context test shared by every step: the run is unchanged, the original is detached and
        /// missing from both entity lookups, the replacement is still fully bound, and its role
        /// still fits the original. It dereferences _target, so it is only called once _target is
        /// set.
        /// </summary>
        private bool ContextMatches() => _run.Matches() && _source.MatchesRetired() && _target.Matches() && _target.HasReplacementRole(_source);

        private BoltMigrationMutationResult Finish(BoltMigrationMutationResult result, string message, out string detail)
        { _result = result; _detail = detail = message; return result; }
    }

    /// <summary>
    /// Snapshot of the running Bolt session: the global UDP socket object and the server and client
    /// flags as they were at capture time.
    /// </summary>
    private sealed class RunBinding
    {
        private readonly UdpSocket _socket = BoltCore._udpSocket;
        private readonly bool _server = BoltNetwork.isServer, _client = BoltNetwork.isClient;
        /// <summary>
        /// Fails if Bolt has stopped, if neither role flag was set at capture, if either flag has
        /// changed since, or if the socket was shut down or replaced by another instance.
        /// </summary>
        internal bool Matches() => OnSelectedThread() && Supported() && BoltNetwork.isRunning && (_server || _client) && BoltNetwork.isServer == _server && BoltNetwork.isClient == _client
            && Live(_socket) && _socket.State != UdpSocketState.Shutdown && Same(BoltCore._udpSocket, _socket);
    }

    /// <summary>
    /// Snapshot of one attached PlayerNetwork entity: the Unity wrapper, the internal Bolt entity,
    /// its state, packed ID, serializer GUID, root object, ownership and control flags, and its
    /// source and controller connections.
    /// </summary>
    private sealed class PlayerBinding
    {
        internal readonly BoltEntity UnityEntity;
        internal readonly Bolt.Entity Attachment;
        internal readonly IPlayerState State;
        private readonly Bolt.NetworkState _networkState;
        internal readonly ulong Id;
        internal readonly UniqueId Serializer;
        private readonly GameObject _root;
        private readonly Transform _rootTransform;
        /// <summary>
        /// True only for the owned entity whose GameObject is the local player's. That root stays
        /// alive through migration, so its components are never treated as doomed.
        /// </summary>
        internal readonly bool RetainsRoot;
        private readonly bool _owner, _control;
        private readonly ConnectionBinding _source, _controller;
        internal PlayerBinding(BoltEntity entity)
        {
            // Throws unless the entity is alive, attached, and built from the PlayerNetwork
            // prefab.
            Require(Alive(entity) && entity.isAttached && entity.prefabId == BoltPrefabs.PlayerNetwork, "An attached PlayerNetwork entity is required.");
            UnityEntity = entity;
            Attachment = entity._entity;
            State = entity.GetState<IPlayerState>();
            // Null when the state is not a NetworkState; the next Require rejects that case.
            _networkState = (State as Il2CppObjectBase)?.TryCast<Bolt.NetworkState>();
            Id = entity.networkId.PackedValue;
            Serializer = entity.serializerGuid;
            _root = entity.gameObject;
            _rootTransform = entity.transform;
            // A packed ID of 0 is rejected, so every binding holds a non-zero ID for the lookups
            // and comparisons that use it.
            Require(Live(Attachment) && Live(State) && Live(_networkState) && Id != 0UL, "The player attachment/state is unavailable.");
            _owner = Attachment.IsOwner;
            _control = Attachment.HasControl;
            RetainsRoot = _owner && Same(LocalPlayer.GameObject, _root);
            _source = new ConnectionBinding(Attachment.Source);
            _controller = new ConnectionBinding(Attachment.Controller);
        }

        /// <summary>
        /// True only while every captured link still agrees in both directions: Unity entity with
        /// internal entity and root, state with serializer and entity, both global ID lookups
        /// resolving back to this entity, ownership and control flags, and unchanged source and
        /// controller connections. RetainsRoot must also still describe the local player.
        /// </summary>
        internal bool Matches()
        {
            if (!Alive(UnityEntity) || !Alive(_root) || !Same(UnityEntity.gameObject, _root) || !UnityEntity.isAttached || !Live(Attachment) || !Attachment.IsAttached || !Live(State) || !Same(UnityEntity._entity, Attachment) || !Same(Attachment.UnityObject, UnityEntity)
                || UnityEntity.networkId.PackedValue != Id || Attachment.NetworkId.PackedValue != Id || UnityEntity.prefabId != BoltPrefabs.PlayerNetwork || Attachment.PrefabId != BoltPrefabs.PlayerNetwork
                || UnityEntity.serializerGuid != Serializer || !Same(Attachment.Serializer, State) || !Same(_networkState, State) || !Same(_networkState.Entity, Attachment) || !Same(UnityEntity.GetState<IPlayerState>(), State) || !Same(BoltNetwork.FindEntity(new NetworkId(Id)), UnityEntity) || !Same(BoltCore.FindEntity(new NetworkId(Id)), Attachment)
                || UnityEntity.isOwner != _owner || Attachment.IsOwner != _owner || UnityEntity.hasControl != _control || Attachment.HasControl != _control || !_source.Matches(Attachment.Source) || !_controller.Matches(Attachment.Controller) || !Same(UnityEntity.source, _source.Connection) || !Same(UnityEntity.controller, _controller.Connection))
                return false;
            return RetainsRoot == (_owner && Same(LocalPlayer.GameObject, _root));
        }

        /// <summary>
        /// Two kinds of original are accepted. One is the local client's own player: client-only
        /// session, no source connection, and matching LocalPlayer entity and state. The other is a
        /// remote player that is neither owned nor controlled here, whose source connection is live
        /// and, on a client, is the server connection.
        /// </summary>
        internal bool HasOriginalRole()
        {
            if (RetainsRoot) return BoltNetwork.isClient && !BoltNetwork.isServer && _source.Connection is null && Same(LocalPlayer.Entity, UnityEntity) && Same(LocalPlayer.State, State);
            return !_owner && !_control && !Same(LocalPlayer.Entity, UnityEntity) && !Same(LocalPlayer.GameObject, _root) && Live(_source.Connection) && (BoltNetwork.isServer || (BoltNetwork.isClient && _source.Matches(BoltNetwork.server)));
        }

        /// <summary>
        /// A replacement may never take over the local player root. For a retained local original,
        /// it must be client-side, controlled here but not owned, and sourced from the server. On
        /// the server, it must be owned locally with no source, the original's connection must
        /// still be up, and PlayerRoles must report it as the current carrier for the original ID
        /// and connection. On a client observer, it must arrive from the server over the original's
        /// connection.
        /// </summary>
        internal bool HasReplacementRole(PlayerBinding original)
        {
            if (RetainsRoot || Same(_root, original._root) || Same(LocalPlayer.GameObject, _root)) return false;
            if (original.RetainsRoot) return BoltNetwork.isClient && !BoltNetwork.isServer && !_owner && _control && _source.Matches(BoltNetwork.server);
            if (BoltNetwork.isServer) return _owner && _source.Connection is null && original._source.Matches(original._source.Connection) && PlayerRoles.IsCurrentCarrierFor(UnityEntity, original.Id, original._source.Connection);
            return BoltNetwork.isClient && !_owner && !_control && original._source.Matches(_source.Connection) && _source.Matches(BoltNetwork.server);
        }

        /// <summary>
        /// Components on or under the replica root are treated as leaving together with it; this is
        /// never true when the root is retained.
        /// </summary>
        internal bool OwnsDoomedHierarchy(Component component) =>
            !RetainsRoot && Alive(component) && Alive(_rootTransform) && (Same(component.transform, _rootTransform) || component.transform.IsChildOf(_rootTransform));

        /// <summary>
        /// Confirms that the old entity, root and root transform are destroyed on the Unity side
        /// while their managed wrappers are still valid.
        /// </summary>
        internal bool ReplicaHierarchyDestroyed() =>
            !RetainsRoot && Live(UnityEntity) && !UnityEntity && Live(_root) && !_root && Live(_rootTransform) && !_rootTransform;

        /// <summary>
        /// Retired means detached, keeping the same ID, and missing from both lookups. If the Unity
        /// entity object survives, it must have dropped its internal entity and still sit on the
        /// same live root. For a retained local root, the entity must survive and still be the
        /// local player's object.
        /// </summary>
        internal bool MatchesRetired() =>
            Live(UnityEntity) && Live(Attachment) && !Attachment.IsAttached && Attachment.NetworkId.PackedValue == Id && BoltCore.FindEntity(new NetworkId(Id)) is null && BoltNetwork.FindEntity(new NetworkId(Id)) is null
            && (!UnityEntity || (UnityEntity._entity is null && !UnityEntity.isAttached && Alive(_root) && Same(UnityEntity.gameObject, _root)))
            && (!RetainsRoot || (Alive(UnityEntity) && Same(LocalPlayer.GameObject, _root)));
    }

    /// <summary>
    /// Snapshot of a Bolt connection together with its UDP transport, socket and ID. A null
    /// connection is allowed and then matches only null.
    /// </summary>
    private sealed class ConnectionBinding
    {
        internal readonly BoltConnection Connection;
        private readonly UdpConnection _transport;
        private readonly UdpSocket _socket;
        private readonly uint _id;
        internal ConnectionBinding(BoltConnection connection) { Connection = connection; _transport = connection?._udp; _socket = _transport?.Socket; _id = connection?.ConnectionId ?? 0U; }
        /// <summary>
        /// A non-null connection matches only if it is the same object with the same ID, still uses
        /// the same connected transport whose user token points back to it, and that transport's
        /// socket is the current global socket and is not shut down.
        /// </summary>
        internal bool Matches(BoltConnection current) => Same(current, Connection) && (Connection is null || (Connection.ConnectionId == _id && Live(_transport) && Same(Connection._udp, _transport) && _transport.ConnectionId == _id && _transport.State == UdpConnectionState.Connected && Same(_transport.UserToken, Connection) && Live(_socket) && _socket.State != UdpSocketState.Shutdown && Same(_transport.Socket, _socket) && Same(BoltCore._udpSocket, _socket)));
    }

    /// <summary>
    /// Holds every writable slot found for one original, the pointer sets used to spot later
    /// newcomers, and the doomed owners that must disappear instead of being rewritten.
    /// </summary>
    private sealed class CacheSet
    {
        private readonly List<Cache> _slots = new();
        private readonly PlayerBinding _source;
        /// <summary>
        /// Native pointers of owners already taken, one set per kind. Duplicate hits during
        /// enumeration are skipped, and later enumerations are compared against these sets.
        /// </summary>
        private readonly HashSet<nint> _receivers = new(), _stimuli = new(), _names = new(), _lod = new(), _behaviours = new(), _stats = new();
        /// <summary>
        /// Player-list entries are recorded by both connection key and record pointer, so a record
        /// that moves to a different key counts as a newcomer.
        /// </summary>
        private readonly HashSet<(nint Connection, nint Record)> _known = new();
        /// <summary>
        /// Owners found under the replica root. They get no slot and are only required to be
        /// destroyed by repair time.
        /// </summary>
        private readonly List<ComponentOwner> _doomed = new();
        private readonly List<LodCache> _lodCaches = new();
        /// <summary>
        /// Latest enumerations. DiscoverBeforeWrite replaces them, so later Matches calls scan the
        /// newer population.
        /// </summary>
        private Il2CppArrayBase<ReceiveItemsInteractionTrigger> _allReceivers;
        private Il2CppArrayBase<PlayerActionStimuli> _allStimuli;
        private Il2CppArrayBase<PlayerName> _allNames;
        private Il2CppArrayBase<global::Sons.Multiplayer.NetworkTransformLodManager> _lodManagers;
        private Il2CppArrayBase<EntityBehaviour> _allBehaviours;
        private Il2CppArrayBase<PlayerStats> _allStats;
        /// <summary>
        /// The original state's six transform properties, used to recognise LOD binders that point
        /// at any one of them.
        /// </summary>
        private readonly NetworkTransform[] _oldTransforms;
        /// <summary>
        /// Allows a single pre-write discovery per capture.
        /// </summary>
        private bool _rediscovered;
        internal int Count => _slots.Count;

        internal CacheSet(PlayerBinding source)
        {
            _source = source;
            // Resources.FindObjectsOfTypeAll also returns inactive objects, so disabled owners are
            // captured too.
            _allReceivers = Resources.FindObjectsOfTypeAll<ReceiveItemsInteractionTrigger>();
            _allStimuli = Resources.FindObjectsOfTypeAll<PlayerActionStimuli>();
            _allNames = Resources.FindObjectsOfTypeAll<PlayerName>();
            _lodManagers = Resources.FindObjectsOfTypeAll<global::Sons.Multiplayer.NetworkTransformLodManager>();
            Require(Live(_allReceivers) && Live(_allStimuli) && Live(_allNames) && Live(_lodManagers), "Loaded native cache owners could not be enumerated.");
            _oldTransforms = new[] { source.State.Transform, source.State.RaftTransform, source.State.HeadVR, source.State.RightHandVR, source.State.LeftHandVR, source.State.ConnectedTransform };
            // Entity-behaviour and stats owners are scanned only for a remote replica; for a
            // retained local root they are left untouched.
            if (!source.RetainsRoot)
            {
                _allBehaviours = Resources.FindObjectsOfTypeAll<EntityBehaviour>();
                _allStats = Resources.FindObjectsOfTypeAll<PlayerStats>();
                Require(Live(_allBehaviours) && Live(_allStats), "Loaded player entity/state caches could not be enumerated.");
                // The pointer set keeps a behaviour listed twice from producing two slots, and
                // doomed behaviours are recorded instead of slotted.
                foreach (var behaviour in _allBehaviours) if (RefersToOldPlayer(behaviour) && _behaviours.Add(behaviour.Pointer) && !ExcludeDoomed(behaviour)) _slots.Add(new BehaviourCache(behaviour, behaviour._entity));
                foreach (var stats in _allStats) if (RefersToOldPlayer(stats) && _stats.Add(stats.Pointer))
                {
                    // A stats owner may not hold the old entity alongside a different state, or
                    // the reverse; either mix aborts the capture.
                    Require((stats._playerEntityCache is null || Same(stats._playerEntityCache, source.UnityEntity)) && (stats._playerStateCache is null || Same(stats._playerStateCache, source.State)), "A matching PlayerStats cache contains mixed player identities.");
                    Require(!Same(stats, LocalPlayer.Stats), "A remote player's stats cache aliases the retained local player's stats.");
                    if (!ExcludeDoomed(stats)) _slots.Add(new StatsCache(stats));
                }
            }
            foreach (var trigger in _allReceivers) if (Alive(trigger) && Same(trigger._ownerEntiy, source.UnityEntity) && _receivers.Add(trigger.Pointer))
            {
                // A matching trigger whose interaction is active aborts the capture instead of
                // being rewritten.
                Require(!trigger._isInteractionActive, "A matching receive-items interaction is active.");
                if (!ExcludeDoomed(trigger)) _slots.Add(new ReceiveCache(trigger, source.UnityEntity));
            }
            foreach (var stimuli in _allStimuli) if (Alive(stimuli) && stimuli._playerNetworkId.PackedValue == source.Id && _stimuli.Add(stimuli.Pointer) && !ExcludeDoomed(stimuli)) _slots.Add(new StimuliCache(stimuli, source.Id));
            foreach (var name in _allNames) if (Alive(name) && Same(name._playerState, source.State) && _names.Add(name.Pointer) && !ExcludeDoomed(name)) _slots.Add(new NameCache(name, source.State));
            var properties = new HashSet<int>();
            // At most one surviving manager per property index. Two managers bound to the same
            // transform property of this player abort the capture.
            foreach (var manager in _lodManagers) if (Alive(manager) && RefersToOldPlayer(manager._transformsBinder) && _lod.Add(manager.Pointer) && !ExcludeDoomed(manager))
            { var lod = new LodCache(manager, source); Require(properties.Add(lod.PropertyIndex), "Multiple surviving LOD managers claim one player transform property."); _lodCaches.Add(lod); _slots.Add(lod); }
            // A missing table is skipped, while an existing table whose wrapper is dead aborts.
            // These records are not components, so none of them is ever counted as doomed.
            var known = PlayerListBase._knownPlayers;
            if (known != null)
            {
                Require(Live(known), "The known-player table is unavailable.");
                var records = new HashSet<nint>();
                var enumerator = known.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var pair = enumerator.Current;
                    var record = pair.Value;
                    if (Live(record) && Same(record._BoltEntity_k__BackingField, source.UnityEntity))
                    {
                        // Each record may appear under only one live key; a second key for the
                        // same record aborts the capture.
                        Require(Live(pair.Key) && records.Add(record.Pointer), "An old-player list record has an ambiguous connection key.");
                        _known.Add((pair.Key.Pointer, record.Pointer));
                        _slots.Add(new KnownCache(known, pair.Key, record, source.UnityEntity));
                    }
                }
            }
        }

        /// <summary>
        /// One-shot enumeration done just before the first write. It succeeds only if no owner
        /// outside the captured sets has started to refer to the old player since capture.
        /// </summary>
        internal bool DiscoverBeforeWrite(out string detail)
        {
            detail = "Prewrite player cache discovery was already consumed.";
            if (_rediscovered) return false;
            _rediscovered = true;
            var receivers = Resources.FindObjectsOfTypeAll<ReceiveItemsInteractionTrigger>();
            var stimuli = Resources.FindObjectsOfTypeAll<PlayerActionStimuli>();
            var names = Resources.FindObjectsOfTypeAll<PlayerName>();
            var lodManagers = Resources.FindObjectsOfTypeAll<global::Sons.Multiplayer.NetworkTransformLodManager>();
            if (!Live(receivers) || !Live(stimuli) || !Live(names) || !Live(lodManagers))
            { detail = "Prewrite player cache discovery is unavailable."; return false; }
            if (!_source.RetainsRoot)
            {
                // These two arrays are replaced before the population check, while the other four
                // are adopted only after it passes.
                _allBehaviours = Resources.FindObjectsOfTypeAll<EntityBehaviour>();
                _allStats = Resources.FindObjectsOfTypeAll<PlayerStats>();
                if (!Live(_allBehaviours) || !Live(_allStats))
                { detail = "Prewrite player entity/state cache discovery is unavailable."; return false; }
            }
            if (!PopulationMatches(receivers, stimuli, names, lodManagers, out detail)) return false;
            _allReceivers = receivers; _allStimuli = stimuli; _allNames = names; _lodManagers = lodManagers;
            return true;
        }
        /// <summary>
        /// Each LodCache accepts exactly one target; a second call throws.
        /// </summary>
        internal void PrepareTarget(PlayerBinding target) { foreach (var cache in _lodCaches) cache.PrepareTarget(target); }
        /// <summary>
        /// Records the owner as doomed and reports true when it lies under the replica root, so the
        /// caller skips creating a slot for it.
        /// </summary>
        private bool ExcludeDoomed(Component owner)
        { if (!_source.OwnsDoomedHierarchy(owner)) return false; _doomed.Add(new ComponentOwner(owner)); return true; }
        /// <summary>
        /// A null binder counts as no reference. A non-null binder must be live, and it refers to
        /// the old player through its entity, its state, or any one of the six captured network
        /// transforms.
        /// </summary>
        private bool RefersToOldPlayer(global::Sons.Multiplayer.TransformsBinder binder)
        {
            if (binder is null) return false;
            Require(Live(binder), "A loaded LOD transform binder is unavailable.");
            if (Same(binder._entity, _source.UnityEntity) || Same(binder._state, _source.State)) return true;
            foreach (var transform in _oldTransforms) if (Live(transform) && Same(binder._networkTransform, transform)) return true;
            return false;
        }
        /// <summary>
        /// Newcomer scan. The behaviour and stats scans use the fields, while the other kinds use
        /// the arrays passed in, so the same scan serves both capture-time matching and pre-write
        /// discovery.
        /// </summary>
        private bool PopulationMatches(Il2CppArrayBase<ReceiveItemsInteractionTrigger> receivers, Il2CppArrayBase<PlayerActionStimuli> stimuli, Il2CppArrayBase<PlayerName> names, Il2CppArrayBase<global::Sons.Multiplayer.NetworkTransformLodManager> managers, out string detail)
        {
            if (!_source.RetainsRoot)
            {
                foreach (var behaviour in _allBehaviours) if (RefersToOldPlayer(behaviour) && !_behaviours.Contains(behaviour.Pointer)) { detail = "An uncaptured behaviour acquired the old player entity."; return false; }
                foreach (var stats in _allStats) if (RefersToOldPlayer(stats) && !_stats.Contains(stats.Pointer)) { detail = "An uncaptured stats owner acquired the old player entity/state."; return false; }
            }
            foreach (var trigger in receivers) if (Alive(trigger) && Same(trigger._ownerEntiy, _source.UnityEntity) && !_receivers.Contains(trigger.Pointer)) { detail = "An uncaptured receive-items owner acquired the old entity."; return false; }
            foreach (var owner in stimuli) if (Alive(owner) && owner._playerNetworkId.PackedValue == _source.Id && !_stimuli.Contains(owner.Pointer)) { detail = "An uncaptured action-stimuli owner acquired the old ID."; return false; }
            foreach (var display in names) if (Alive(display) && Same(display._playerState, _source.State) && !_names.Contains(display.Pointer)) { detail = "An uncaptured player-name owner acquired the old state."; return false; }
            var known = PlayerListBase._knownPlayers;
            if (known != null)
            {
                if (!Live(known)) { detail = "The known-player table is unavailable."; return false; }
                var enumerator = known.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var pair = enumerator.Current;
                    // An entry whose key has died is treated as uncaptured, even when the same
                    // record was captured earlier.
                    if (Live(pair.Value) && Same(pair.Value._BoltEntity_k__BackingField, _source.UnityEntity) && (!Live(pair.Key) || !_known.Contains((pair.Key.Pointer, pair.Value.Pointer)))) { detail = "An uncaptured player-list record acquired the old entity."; return false; }
                }
            }
            foreach (var manager in managers) if (Alive(manager))
            {
                if (RefersToOldPlayer(manager._transformsBinder) && !_lod.Contains(manager.Pointer)) { detail = "An uncaptured LOD manager acquired an old-player entity, state or network transform."; return false; }
                // Only reports a conflict after PrepareTarget, because the competing check needs a
                // replacement network transform to compare against.
                foreach (var lod in _lodCaches) if (lod.HasCompetingManager(manager)) { detail = "Another live LOD manager claims the replacement player transform property."; return false; }
            }
            detail = "All captured player cache expectations match.";
            return true;
        }
        /// <summary>
        /// A behaviour whose _entity is null is attributed to the nearest BoltEntity among its
        /// parents, inactive ones included.
        /// </summary>
        private bool RefersToOldPlayer(EntityBehaviour owner) => Alive(owner) && (Same(owner._entity, _source.UnityEntity) || (owner._entity is null && Same(owner.GetComponentInParent<BoltEntity>(true), _source.UnityEntity)));
        private bool RefersToOldPlayer(PlayerStats owner) => Alive(owner) && (Same(owner._playerEntityCache, _source.UnityEntity) || Same(owner._playerStateCache, _source.State));
        /// <summary>
        /// Without a target, checks capture-time expectations. With a target, the first completed
        /// slots must hold the replacement and the rest the original, doomed owners must be gone,
        /// and the population must still have no newcomers.
        /// </summary>
        internal bool Matches(PlayerBinding target, int completed, out string detail)
        {
            detail = "A captured player cache or retained owner changed.";
            foreach (var hierarchy in _doomed)
                if (target == null ? !hierarchy.MatchesDoomedCapture(_source) : !_source.ReplicaHierarchyDestroyed() || !hierarchy.IsDestroyed()) { detail = "A replica-owned cache escaped its old hierarchy or its destruction is not yet confirmed."; return false; }
            for (int i = 0; i < _slots.Count; i++) if (!_slots[i].Matches(target, i < completed)) { detail = _slots[i].Name + " changed; unrelated values were preserved."; return false; }
            return PopulationMatches(_allReceivers, _allStimuli, _allNames, _lodManagers, out detail);
        }
        /// <summary>
        /// Writes one slot; the caller runs the Matches checks around it.
        /// </summary>
        internal void Write(int index, PlayerBinding target, ref bool attempted) => _slots[index].Write(target, ref attempted);
    }
    /// <summary>
    /// Contract for a single rewritable reference. Matches checks the expected old value, or the
    /// replacement value when applied is true. Write checks, mutates and reads back, setting
    /// attempted to true before it mutates anything.
    /// </summary>
    private abstract class Cache
    {
        internal abstract string Name { get; }
        internal abstract bool Matches(PlayerBinding target, bool applied);
        internal abstract void Write(PlayerBinding target, ref bool attempted);
    }

    /// <summary>
    /// Lifetime snapshot of one component: its object, its transform, the transform's parent, and
    /// the instance ID.
    /// </summary>
    private sealed class ComponentOwner
    {
        private readonly Component _component;
        private readonly GameObject _object;
        private readonly Transform _transform, _parent;
        private readonly int _instanceId;
        internal ComponentOwner(Component component) { _component = component; _object = component.gameObject; _transform = component.transform; _parent = _transform.parent; _instanceId = component.GetInstanceID(); }
        /// <summary>
        /// Fails if the component was destroyed, swapped, or moved to another parent.
        /// </summary>
        internal bool Matches() => Alive(_component) && Alive(_object) && Alive(_transform) && _component.GetInstanceID() == _instanceId && Same(_component.gameObject, _object) && Same(_component.transform, _transform) && Same(_transform.parent, _parent);
        internal bool MatchesDoomedCapture(PlayerBinding source) => Matches() && source.OwnsDoomedHierarchy(_component);
        /// <summary>
        /// Destroyed means every wrapper is still valid while Unity reports the native object as
        /// gone.
        /// </summary>
        internal bool IsDestroyed() => Live(_component) && !_component && Live(_object) && !_object && Live(_transform) && !_transform;
    }
    private sealed class BehaviourCache : Cache
    {
        private readonly EntityBehaviour _owner;
        private readonly ComponentOwner _life;
        private readonly BoltEntity _old;
        internal BehaviourCache(EntityBehaviour owner, BoltEntity old) { _owner = owner; _old = old; _life = new ComponentOwner(owner); }
        internal override string Name => "EntityBehaviour._entity";
        internal override bool Matches(PlayerBinding target, bool applied) => _life.Matches() && Same(_owner._entity, applied ? target.UnityEntity : _old);
        /// <summary>
        /// Pattern shared by every cache: check the old value, mark attempted, assign, then read
        /// back. An exception after the mark makes the repair Unconfirmed.
        /// </summary>
        internal override void Write(PlayerBinding target, ref bool attempted) { Require(Matches(target, false) && !_reentered, Name + " changed before write."); attempted = true; _owner._entity = target.UnityEntity; Require(Matches(target, true) && !_reentered, Name + " readback failed."); }
    }
    private sealed class StatsCache : Cache
    {
        private readonly PlayerStats _owner;
        private readonly ComponentOwner _life;
        private readonly BoltEntity _entity;
        private readonly IPlayerState _state;
        internal StatsCache(PlayerStats owner) { _owner = owner; _life = new ComponentOwner(owner); _entity = owner._playerEntityCache; _state = owner._playerStateCache; }
        internal override string Name => nameof(PlayerStats) + " player entity/state caches";
        internal override bool Matches(PlayerBinding target, bool applied) => _life.Matches() && Same(_owner._playerEntityCache, applied ? target.UnityEntity : _entity) && Same(_owner._playerStateCache, applied ? target.State : _state);
        /// <summary>
        /// The two fields are written one after the other. The check between them throws if the
        /// state field moved in the meantime, and that exception yields Unconfirmed.
        /// </summary>
        internal override void Write(PlayerBinding target, ref bool attempted) { Require(Matches(target, false) && !_reentered, Name + " changed before write."); attempted = true; _owner._playerEntityCache = target.UnityEntity; Require(Same(_owner._playerStateCache, _state) && !_reentered, Name + " state changed during write."); _owner._playerStateCache = target.State; Require(Matches(target, true) && !_reentered, Name + " readback failed."); }
    }
    private sealed class ReceiveCache : Cache
    {
        private readonly ReceiveItemsInteractionTrigger _owner;
        private readonly ComponentOwner _life;
        private readonly BoltEntity _old;
        internal ReceiveCache(ReceiveItemsInteractionTrigger owner, BoltEntity old) { _owner = owner; _old = old; _life = new ComponentOwner(owner); }
        internal override string Name => nameof(ReceiveItemsInteractionTrigger) + "." + nameof(ReceiveItemsInteractionTrigger._ownerEntiy) + " (interaction must be inactive)";
        /// <summary>
        /// The interaction must stay inactive both before and after the write.
        /// </summary>
        internal override bool Matches(PlayerBinding target, bool applied) => _life.Matches() && !_owner._isInteractionActive && Same(_owner._ownerEntiy, applied ? target.UnityEntity : _old);
        internal override void Write(PlayerBinding target, ref bool attempted) { Require(Matches(target, false) && !_reentered, Name + " changed before write."); attempted = true; _owner._ownerEntiy = target.UnityEntity; Require(Matches(target, true) && !_reentered, Name + " readback failed."); }
    }
    private sealed class StimuliCache : Cache
    {
        private readonly PlayerActionStimuli _owner;
        private readonly ComponentOwner _life;
        private readonly ulong _oldId;
        private readonly bool _found;
        /// <summary>
        /// The found-ID flag is copied at capture and must stay the same; Write replaces only the
        /// ID and leaves the flag alone.
        /// </summary>
        internal StimuliCache(PlayerActionStimuli owner, ulong oldId) { _owner = owner; _oldId = oldId; _found = owner._foundNetworkId; _life = new ComponentOwner(owner); }
        internal override string Name => nameof(PlayerActionStimuli) + " network-ID cache";
        internal override bool Matches(PlayerBinding target, bool applied) => _life.Matches() && _owner._playerNetworkId.PackedValue == (applied ? target.Id : _oldId) && _owner._foundNetworkId == _found;
        internal override void Write(PlayerBinding target, ref bool attempted) { Require(Matches(target, false) && !_reentered, Name + " changed before write."); attempted = true; _owner._playerNetworkId = new NetworkId(target.Id); Require(Matches(target, true) && !_reentered, Name + " readback failed."); }
    }
    private sealed class NameCache : Cache
    {
        private readonly PlayerName _owner;
        private readonly ComponentOwner _life;
        private readonly IPlayerState _old;
        internal NameCache(PlayerName owner, IPlayerState old) { _owner = owner; _old = old; _life = new ComponentOwner(owner); }
        internal override string Name => nameof(PlayerName) + "." + nameof(PlayerName._playerState);
        internal override bool Matches(PlayerBinding target, bool applied) => _life.Matches() && Same(_owner._playerState, applied ? target.State : _old);
        internal override void Write(PlayerBinding target, ref bool attempted) { Require(Matches(target, false) && !_reentered, Name + " changed before write."); attempted = true; _owner._playerState = target.State; Require(Matches(target, true) && !_reentered, Name + " readback failed."); }
    }
    /// <summary>
    /// Moves one surviving LOD manager from the old player's transform binder to a new binder for
    /// the same property on the replacement. The bound transform's pose is carried over, and the
    /// old binder stays intact.
    /// </summary>
    private sealed class LodCache : Cache
    {
        private readonly global::Sons.Multiplayer.NetworkTransformLodManager _manager;
        private readonly ComponentOwner _life;
        private readonly PlayerBinding _source;
        private readonly global::Sons.Multiplayer.TransformsBinder _oldBinder;
        private readonly NetworkTransform _oldNetwork;
        private readonly NetworkStorage _oldStorage;
        private readonly string _property;
        private readonly int _stateType;
        internal readonly int PropertyIndex;
        private readonly Transform _bound, _original, _proxy;
        private readonly Rigidbody _body;
        private readonly bool _initialized, _currentlyBound, _hasBody, _registered;
        private PlayerBinding _target;
        private Bolt.NetworkState _newState;
        private NetworkStorage _newStorage;
        private NetworkTransform _newNetwork;
        private global::Sons.Multiplayer.TransformsBinder _newBinder;
        private Transform _newSimulate, _newRender;
        private bool _newDefault;
        private Vector3 _previousPosition, _currentPosition, _position;
        private Quaternion _previousRotation, _currentRotation, _rotation;
        /// <summary>
        /// Candidate property names used to find which property the old binder's index and network
        /// transform belong to.
        /// </summary>
        private static readonly string[] Properties = { nameof(IPlayerState.Transform), nameof(IPlayerState.RaftTransform), nameof(IPlayerState.HeadVR), nameof(IPlayerState.RightHandVR), nameof(IPlayerState.LeftHandVR), nameof(IPlayerState.ConnectedTransform) };

        internal LodCache(global::Sons.Multiplayer.NetworkTransformLodManager manager, PlayerBinding source)
        {
            _manager = manager; _source = source; _life = new ComponentOwner(manager); _oldBinder = manager._transformsBinder;
            Require(Live(_oldBinder) && Same(_oldBinder._entity, source.UnityEntity) && Same(_oldBinder._state, source.State), "The matching LOD binder has mixed entity/state identities.");
            _oldNetwork = _oldBinder._networkTransform; PropertyIndex = _oldBinder._propertyIndex;
            // The serializer must be the very same NetworkState as the captured state, and that
            // state supplies both the storage and the schema type ID.
            var state = ((Il2CppObjectBase)source.Attachment.Serializer).TryCast<Bolt.NetworkState>();
            Require(Live(state) && Same(state, source.State) && Live(state.Meta) && Live(_oldNetwork), "The old LOD state, property metadata or network transform is unavailable.");
            _oldStorage = ((NetworkObj)state).Storage;
            _stateType = ((NetworkObj_Meta)state.Meta).TypeId.Value;
            // A name is chosen when its lookup returns the binder's index and its value is the
            // binder's network transform. A second name meeting both conditions aborts as
            // ambiguous.
            foreach (var name in Properties) { var value = state.GetDynamicInternal(name, out int index); if (index == PropertyIndex && Same(value, _oldNetwork)) { Require(_property == null, "The old LOD transform property is ambiguous."); _property = name; } }
            Require(_property != null && Live(_oldStorage), "The old LOD binder is not an exact player transform property.");
            _bound = _oldBinder._transform; _original = manager._originalBoundTransform; _proxy = manager._proxyBoundTransform;
            _initialized = manager._isInitialized; _currentlyBound = manager._currentlyBoundTransform; _body = manager._cachedRigidbody; _hasBody = manager._hasRigidbody; _registered = manager._registeredLastUpdate;
            // The binder must already be bound, with its network transform simulating and
            // rendering on the bound transform.
            Require(Alive(_bound) && _oldBinder._isBoundOrErrored && Same(_oldNetwork.Simulate, _bound) && Same(_oldNetwork.Render, _bound), "The old LOD binder has not completed its native transform binding.");
            // An initialized manager must be bound to its original transform when currently bound,
            // and to its proxy otherwise.
            Require(!_initialized || (Alive(_original) && Same(_bound, _currentlyBound ? _original : _proxy)), "The old LOD original/proxy relation is inconsistent.");
            Require(!source.OwnsDoomedHierarchy(_bound) && !source.OwnsDoomedHierarchy(_original) && !source.OwnsDoomedHierarchy(_proxy), "A surviving LOD manager depends on a doomed replica transform.");
        }
        internal override string Name => "NetworkTransformLodManager binder for " + _property;

        /// <summary>
        /// Binds to the replacement: same schema type, same property at the same index, new network
        /// transform and storage distinct from the old ones. Also captures the render buffers and
        /// the current pose that later checks compare against.
        /// </summary>
        internal void PrepareTarget(PlayerBinding target)
        {
            Require(_target == null, Name + " target preparation was already consumed.");
            _target = target;
            _newState = ((Il2CppObjectBase)target.Attachment.Serializer).TryCast<Bolt.NetworkState>();
            Require(Live(_newState) && Same(_newState, target.State) && !Same(_newState, _source.State) && Live(_newState.Meta) && ((NetworkObj_Meta)_newState.Meta).TypeId.Value == _stateType, Name + " replacement state/schema differs.");
            _newNetwork = _newState.GetDynamicInternal(_property, out int index)?.TryCast<NetworkTransform>();
            _newStorage = ((NetworkObj)_newState).Storage;
            Require(index == PropertyIndex && Live(_newNetwork) && !Same(_newNetwork, _oldNetwork) && Live(_newStorage) && !Same(_newStorage, _oldStorage), Name + " replacement property aliases retired storage or differs.");
            _newDefault = _newState.IsNetworkValueDefault(PropertyIndex);
            // A replacement that is not owned here must already have received a non-default
            // network value for this property.
            Require(target.UnityEntity.isOwner || !_newDefault, Name + " replacement replica still awaits its authoritative transform value.");
            _newSimulate = _newNetwork.Simulate;
            _newRender = _newNetwork.Render;
            var positions = _newNetwork.RenderDoubleBufferPosition;
            var rotations = _newNetwork.RenderDoubleBufferRotation;
            Require(Live(positions) && Live(rotations) && Alive(_bound), Name + " replacement render samples are unavailable.");
            _previousPosition = positions.Previous;
            _currentPosition = positions.Current;
            _previousRotation = rotations.Previous;
            _currentRotation = rotations.Current;
            // The pose of the bound transform is kept. Every later check requires it unchanged,
            // and after binding both render buffers must hold it.
            _position = _bound.position;
            _rotation = _bound.rotation;
            // NaN or infinite pose components abort the preparation.
            Require(float.IsFinite(_position.x) && float.IsFinite(_position.y) && float.IsFinite(_position.z) && float.IsFinite(_rotation.x) && float.IsFinite(_rotation.y) && float.IsFinite(_rotation.z) && float.IsFinite(_rotation.w), Name + " retained pose is not finite.");
        }

        /// <summary>
        /// Every manager field captured in the constructor must be unchanged, and every transform
        /// and body still in use must be alive.
        /// </summary>
        private bool ManagerMatches() => _life.Matches() && _manager._isInitialized == _initialized && _manager._currentlyBoundTransform == _currentlyBound && Same(_manager._originalBoundTransform, _original) && Same(_manager._proxyBoundTransform, _proxy) && Same(_manager._cachedRigidbody, _body) && _manager._hasRigidbody == _hasBody && _manager._registeredLastUpdate == _registered && Alive(_bound) && (_original is null || Alive(_original)) && (_proxy is null || Alive(_proxy)) && (!_hasBody || Alive(_body));

        /// <summary>
        /// The old binder must keep its original identity and binding even after the manager
        /// switches to the new one.
        /// </summary>
        private bool OldBinderMatches() => Live(_oldBinder) && Same(_oldBinder._entity, _source.UnityEntity) && Same(_oldBinder._state, _source.State) && Same(_oldBinder._networkTransform, _oldNetwork) && _oldBinder._propertyIndex == PropertyIndex && Same(_oldBinder._transform, _bound) && _oldBinder._isBoundOrErrored && Live(_oldNetwork) && Same(_oldNetwork.Simulate, _bound) && Same(_oldNetwork.Render, _bound);

        /// <summary>
        /// Before the write, the replacement's simulate and render transforms and render buffers
        /// must equal the prepared values. After it, both transforms must be the bound transform
        /// and all four buffer samples must equal the kept pose.
        /// </summary>
        private bool TargetMatches(bool applied)
        {
            if (_target == null || !Live(_newState) || !Live(_newNetwork) || !Live(_newStorage) || !Same(_newState, _target.State) || !Same(_newState.Entity, _target.Attachment) || !Same(((NetworkObj)_newState).Storage, _newStorage))
                return false;
            var typeId = ((NetworkObj_Meta)_newState.Meta)?.TypeId.Value;
            if (typeId != _stateType || !Same(_newState.GetDynamicInternal(_property, out int index), _newNetwork) || index != PropertyIndex || _newState.IsNetworkValueDefault(PropertyIndex) != _newDefault)
                return false;
            if (!_bound.position.Equals(_position) || !_bound.rotation.Equals(_rotation)) return false;
            var positions = _newNetwork.RenderDoubleBufferPosition;
            var rotations = _newNetwork.RenderDoubleBufferRotation;
            return Live(positions) && Live(rotations)
                && Same(_newNetwork.Simulate, applied ? _bound : _newSimulate) && Same(_newNetwork.Render, applied ? _bound : _newRender)
                && positions.Previous.Equals(applied ? _position : _previousPosition) && positions.Current.Equals(applied ? _position : _currentPosition)
                && rotations.Previous.Equals(applied ? _rotation : _previousRotation) && rotations.Current.Equals(applied ? _rotation : _currentRotation);
        }

        /// <summary>
        /// The new binder must belong to the replacement's entity, state, network transform and
        /// property, and its transform must be the kept transform when bound is true, or null
        /// before binding.
        /// </summary>
        private bool NewBinderMatches(bool bound) =>
            Live(_newBinder) && !Same(_newBinder, _oldBinder) && Same(_newBinder._entity, _target.UnityEntity) && Same(_newBinder._state, _target.State) && Same(_newBinder._networkTransform, _newNetwork) && _newBinder._propertyIndex == PropertyIndex
            && Same(_newBinder._transform, bound ? _bound : null) && _newBinder._isBoundOrErrored;

        /// <summary>
        /// True when some other manager's binder already uses the replacement network transform.
        /// </summary>
        internal bool HasCompetingManager(global::Sons.Multiplayer.NetworkTransformLodManager manager) =>
            _target != null && !Same(manager, _manager) && Live(manager._transformsBinder) && Same(manager._transformsBinder._networkTransform, _newNetwork);

        /// <summary>
        /// Checks that the target is the same PlayerBinding instance that was prepared, not just
        /// the same entity, and that the manager holds the new binder only after the write.
        /// </summary>
        internal override bool Matches(PlayerBinding target, bool applied) =>
            ManagerMatches() && OldBinderMatches() && Same(_manager._transformsBinder, applied ? _newBinder : _oldBinder)
            && (target == null || (ReferenceEquals(target, _target) && TargetMatches(applied)))
            && (!applied || NewBinderMatches(true));

        /// <summary>
        /// Four checked steps: create a new binder for the property, bind it to the kept transform,
        /// verify it while the manager still holds the old binder, then install it on the manager
        /// and read back.
        /// </summary>
        internal override void Write(PlayerBinding target, ref bool attempted)
        {
            Require(Matches(target, false) && !_reentered && target.Matches(), Name + " changed before creation.");
            attempted = true;
            _newBinder = global::Sons.Multiplayer.TransformsBinder.Create(target.UnityEntity, _property);
            Require(Matches(target, false) && NewBinderMatches(false) && !_reentered && target.Matches(), Name + " native creation could not be confirmed.");
            _newBinder.Bind(_bound);
            Require(ManagerMatches() && OldBinderMatches() && Same(_manager._transformsBinder, _oldBinder) && NewBinderMatches(true) && TargetMatches(true) && !_reentered && target.Matches(), Name + " native bind/readback could not be confirmed.");
            _manager.SetNetworkTransformBinder(_newBinder);
            Require(Matches(target, true) && !_reentered && target.Matches(), Name + " manager installation readback failed.");
        }
    }
    /// <summary>
    /// Rewrites only the entity reference of one player-list record. The table, key, connection and
    /// Steam IDs act as guards.
    /// </summary>
    private sealed class KnownCache : Cache
    {
        private readonly Il2CppSystem.Collections.Generic.Dictionary<BoltConnection, global::Sons.Multiplayer.Gui.PlayerListBase.KnownPlayerData> _table;
        private readonly BoltConnection _key;
        private readonly global::Sons.Multiplayer.Gui.PlayerListBase.KnownPlayerData _record;
        private readonly ConnectionBinding _connection;
        private readonly BoltEntity _old;
        private readonly ulong _steamId, _cSteamId;
        internal KnownCache(Il2CppSystem.Collections.Generic.Dictionary<BoltConnection, global::Sons.Multiplayer.Gui.PlayerListBase.KnownPlayerData> table, BoltConnection key, global::Sons.Multiplayer.Gui.PlayerListBase.KnownPlayerData record, BoltEntity old) { _table = table; _key = key; _record = record; _old = old; _connection = new ConnectionBinding(record._Connection_k__BackingField); _steamId = record._SteamId_k__BackingField; _cSteamId = record._CSteamId_k__BackingField.m_SteamID; }
        internal override string Name => "PlayerListBase.KnownPlayerData.BoltEntity/connection/Steam identity";
        /// <summary>
        /// The static table must be the same instance, the key must still map to this record, the
        /// record's connection must equal the key and still match its capture, and both Steam IDs
        /// must be unchanged.
        /// </summary>
        internal override bool Matches(PlayerBinding target, bool applied) => Live(_table) && Live(_key) && Live(_record) && Same(PlayerListBase._knownPlayers, _table) && _table.TryGetValue(_key, out var current) && Same(current, _record) && Same(_connection.Connection, _key) && _connection.Matches(_record._Connection_k__BackingField) && _record._SteamId_k__BackingField == _steamId && _record._CSteamId_k__BackingField.m_SteamID == _cSteamId && Same(_record._BoltEntity_k__BackingField, applied ? target.UnityEntity : _old);
        internal override void Write(PlayerBinding target, ref bool attempted) { Require(Matches(target, false) && !_reentered, Name + " changed before write."); attempted = true; _record._BoltEntity_k__BackingField = target.UnityEntity; Require(Matches(target, true) && !_reentered, Name + " readback failed."); }
    }
}
