/*
 * Captures one live networked entity with its backing entity, serializer state, metadata, factory,
 * prefab pool and connection objects. It then compares those exact native pointers again before
 * and after each mutation. TryCapture builds an instance on the game thread. IsCurrent, IsRetired
 * and IsPlayerHierarchyRetired re-verify it, and TryValidatePrefab checks that the prefab can be
 * instantiated again. Retire destroys or detaches a locally owned entity, and Recreate
 * instantiates a fresh locally owned replacement for a remotely owned entity once its incoming
 * proxy is gone. Every entry point goes through Enter, a thread-static guard that refuses nested
 * calls and makes the outer call fail, and each mutation's native call runs at most once per
 * instance.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Bolt;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>
    /// Captures the exact native entity/serializer objects and inserts only the
    /// context-checked owner-destroy edge. All Unity identities stay non-persistent.
    /// </summary>
    internal sealed class BoltMigrationNative
    {
        /// <summary>
        /// True while an entry point is running on this thread; Enter refuses a second entry while
        /// it is set.
        /// </summary>
        [ThreadStatic]
        private static bool _busy;

        /// <summary>
        /// Set by a refused nested Enter; outer calls check it before reporting success, so state
        /// seen around a nested call is never reported as confirmed.
        /// </summary>
        [ThreadStatic]
        private static bool _reentered;

        /// <summary>
        /// Managed thread id at capture; instance entry points return false, Rejected or
        /// Unconfirmed on any other thread.
        /// </summary>
        private readonly int _thread;
        private readonly ControlPeer _peer;
        private readonly bool _localOwner;
        private readonly BoltEntity _entity;
        private readonly GameObject _gameObject;
        private readonly Entity _backing;
        private readonly NetworkState _state;
        private readonly NetworkObj_Meta _meta;
        /// <summary>
        /// il2cpp class pointers of the state and meta objects at capture, compared later so that
        /// an object of a different runtime class at the checked pointers is rejected.
        /// </summary>
        private readonly IntPtr _stateClass;
        private readonly IntPtr _metaClass;
        private readonly UniqueId _serializerId;
        /// <summary>
        /// True when the backing entity is a scene object or the entity carries a scene guid;
        /// ValidatePrefabCore refuses such entities, so neither Retire nor Recreate can proceed for
        /// them.
        /// </summary>
        private readonly bool _sceneObject;
        /// <summary>
        /// When true, Retire detaches instead of destroying, and the retired checks require the
        /// game object to stay alive as the local player's object.
        /// </summary>
        private readonly bool _retainsLocalPlayerRig;
        private readonly IFactory _factory;
        private readonly IPrefabPool _pool;
        /// <summary>
        /// Lifetime of the peer's resolved connection; _source wraps backing.Source, which must be
        /// null (pointer zero) for a local owner and equal the peer connection for a remote one.
        /// </summary>
        private readonly ConnectionLife _connection;
        private readonly ConnectionLife _source;
        /// <summary>
        /// Set only for remote owners: the connection's entity channel, its incoming proxy
        /// dictionary and the proxy registered for this id at capture.
        /// </summary>
        private readonly EntityChannel _incomingChannel;
        private readonly Il2CppSystem.Collections.Generic.Dictionary<NetworkId, EntityProxy> _incoming;
        private readonly EntityProxy _incomingProxy;

        /// <summary>
        /// Cached by ValidatePrefabCore; once set, a later validation fails if the pool returns a
        /// different prefab or entity component.
        /// </summary>
        private GameObject _prefab;
        private BoltEntity _prefabEntity;

        /// <summary>
        /// Latched before the native call so that each mutation is attempted at most once, even if
        /// it throws; later calls only re-confirm the stored result.
        /// </summary>
        private bool _retireAttempted;
        private bool _recreateAttempted;
        private BoltMigrationMutationResult _retireResult;
        private BoltMigrationMutationResult _recreateResult;
        /// <summary>
        /// Snapshot used by the single recreate attempt; a repeat call must present the same plan
        /// and digest to be told Applied again.
        /// </summary>
        private BoltMigrationSnapshot _recreationSnapshot;
        private BoltEntity _replacement;
        /// <summary>
        /// Capture of the replacement as a local owner, re-checked on repeated Recreate calls.
        /// </summary>
        private BoltMigrationNative _replacementNative;

        internal BoltEntity Entity
        {
            get { return _entity; }
        }
        internal bool RetainsLocalPlayerRig
        {
            get { return _retainsLocalPlayerRig; }
        }

        internal int PrefabId { get; }
        internal int StateTypeId { get; }
        internal Vector3 Position { get; }
        internal Quaternion Rotation { get; }
        /// <summary>
        /// Packed network id at capture; all registry, dictionary and replacement comparisons use
        /// this value.
        /// </summary>
        internal ulong NetworkId { get; }

        /// <summary>
        /// Reads everything from the live objects, so the caller must have already checked them for
        /// null and collection, as TryCaptureCore does.
        /// </summary>
        private BoltMigrationNative(
            ControlPeer peer,
            bool localOwner,
            BoltEntity entity,
            Entity backing,
            NetworkState state,
            NetworkObj_Meta meta,
            BoltConnection connection)
        {
            _thread = Environment.CurrentManagedThreadId;
            _peer = peer;
            _localOwner = localOwner;
            _entity = entity;
            _gameObject = entity.gameObject;
            _backing = backing;
            _state = state;
            _meta = meta;
            // Class lookups go through the il2cpp runtime on the raw object pointers rather than
            // through the managed wrapper types.
            _stateClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(state.Pointer);
            _metaClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(meta.Pointer);
            _serializerId = entity.serializerGuid;
            _sceneObject = backing.IsSceneObject || !entity.sceneGuid.IsNone;
            // Example: a remotely owned player entity gives false because localOwner is false, and
            // a local player entity whose object is not LocalPlayer.GameObject also gives false.
            _retainsLocalPlayerRig = localOwner
                && entity.prefabId == BoltPrefabs.PlayerNetwork
                && LocalPlayer.GameObject?.Pointer == _gameObject.Pointer;
            // MatchesFactory later requires this exact factory pointer to be returned both for the
            // meta type id and for the serializer guid.
            _factory = Factory.GetFactory(meta.TypeId);
            _pool = BoltCore.PrefabPool;
            _connection = new ConnectionLife(connection);
            _source = new ConnectionLife(backing.Source);
            PrefabId = backing.PrefabId.Value;
            StateTypeId = meta.TypeId.Value;
            Transform transform = entity.transform;
            Position = transform.position;
            Rotation = transform.rotation;

            NetworkId = backing.NetworkId.PackedValue;
            // Remote owners only: the proxy lookup result is ignored, so a missing entry leaves
            // _incomingProxy null, and MatchesCurrentCore then fails for this instance.
            if (!localOwner)
            {
                _incomingChannel = connection._entityChannel;
                _incoming = _incomingChannel?._incommingDict;
                EntityProxy proxy = null;
                _incoming?.TryGetValue(new NetworkId(NetworkId), out proxy);
                _incomingProxy = proxy;
            }
        }

        /// <summary>
        /// Public capture entry; when another entry point is active on this thread, Enter fails and
        /// the default detail is returned with no native reads.
        /// </summary>
        internal static bool TryCapture(ControlPeer peer, ulong entityId, bool localOwner, out BoltMigrationNative native, out string detail)
        {
            native = null;
            detail = "Migration capture is unavailable or reentrant.";
            if (!Enter())
            {
                return false;
            }
            try
            {
                return TryCaptureCore(peer, entityId, localOwner, out native, out detail);
            }
            catch (Exception exception)
            {
                detail = "Migration capture failed (" + exception.GetType().Name + ").";
                return false;
            }
            finally
            {
                _busy = false;
                // Keeps the returned wrapper reachable until the guard is released.
                GC.KeepAlive(native);
            }
        }

        /// <summary>
        /// Runs without Enter, so Recreate and MatchesReplacement can call it while they already
        /// hold the guard; it must not call Enter itself.
        /// </summary>
        private static bool TryCaptureCore(ControlPeer peer, ulong entityId, bool localOwner, out BoltMigrationNative native, out string detail)
        {
            native = null;
            detail = "The exact enrolled peer and supported game-thread context are required.";
            // A zero id is rejected before any lookup; the enrollment, support and role checks do
            // not depend on the entity.
            if (entityId == 0UL || !Enrolled(peer) || !Supported() || !MatchesRole(peer))
            {
                return false;
            }
            BoltConnection connection = ControlTransport.Resolve(peer);
            if (connection == null || connection.WasCollected)
            {
                return false;
            }

            detail = "The attached entity, native owner/source, serializer and registry must agree.";
            BoltEntity entity = BoltNetwork.FindEntity(new NetworkId(entityId));
            // Four separate checks: a null reference, a collected wrapper, a destroyed Unity
            // object (the implicit bool) and an entity that is not attached.
            if (entity == null || entity.WasCollected || !entity || !entity.isAttached)
            {
                return false;
            }
            Entity backing = entity._entity;
            if (backing == null || backing.WasCollected || !backing.IsAttached
                || backing.IsOwner != localOwner || entity.isOwner != localOwner)
            {
                return false;
            }
            // TryCast yields null when the serializer is not a NetworkState, and that case is
            // rejected here.
            NetworkState state = backing.Serializer?.TryCast<NetworkState>();
            NetworkState_Meta meta = state?.Meta;
            if (state == null || state.WasCollected || meta == null || meta.WasCollected)
            {
                return false;
            }

            BoltMigrationNative candidate = new BoltMigrationNative(
                peer,
                localOwner,
                entity,
                backing,
                state,
                meta,
                connection);
            // The new candidate must report the requested id and pass the full consistency check
            // at once; a reentry flagged during construction also rejects it.
            if (candidate.NetworkId != entityId || !candidate.MatchesCurrentCore() || _reentered)
            {
                return false;
            }
            native = candidate;
            detail = "Captured the exact native entity and connection lifetimes; adapter coverage is separate.";
            return true;
        }

        /// <summary>
        /// True only when the captured identity is still attached, registered and consistent with
        /// its peer; any exception is reported as false.
        /// </summary>
        internal bool IsCurrent()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread || !Enter())
            {
                return false;
            }
            try
            {
                return MatchesCurrentCore() && !_reentered;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _busy = false;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// True when the identity has been removed from both registries and its backing entity is
        /// detached, while the peer is still current.
        /// </summary>
        internal bool IsRetired()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread || !Enter())
            {
                return false;
            }
            try
            {
                return MatchesRetiredCore() && !_reentered;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _busy = false;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Adds a rule for player-network prefabs: the game object must be destroyed unless the
        /// local rig was retained. The (object) cast skips Unity's overloaded null, so a destroyed
        /// object still passes when its wrapper exists. Example: a non-player prefab satisfies that
        /// clause immediately.
        /// </summary>
        internal bool IsPlayerHierarchyRetired()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread || !Enter())
            {
                return false;
            }
            try
            {
                return MatchesRetiredCore()
                    && (PrefabId != BoltPrefabs.PlayerNetwork.Value
                        || _retainsLocalPlayerRig
                        || ((object)_gameObject != null
                            && !_gameObject.WasCollected
                            && !_gameObject))
                    && !_reentered;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _busy = false;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Guarded wrapper around ValidatePrefabCore; it does not change ownership, but a
        /// successful pass caches the prefab for later comparisons.
        /// </summary>
        internal bool TryValidatePrefab(out string detail)
        {
            detail = "Prefab validation requires the original game thread and a non-reentrant context.";
            if (Thread.CurrentThread.ManagedThreadId != _thread || !Enter())
            {
                return false;
            }
            try
            {
                return ValidatePrefabCore(out detail) && !_reentered;
            }
            catch (Exception exception)
            {
                detail = "Prefab validation failed (" + exception.GetType().Name + ").";
                return false;
            }
            finally
            {
                _busy = false;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Removes a locally owned, recreatable identity. A retained local player rig is detached;
        /// any other entity is destroyed. The native call runs at most once, and only when the
        /// preflight passes.
        /// </summary>
        internal BoltMigrationMutationResult Retire(out string detail)
        {
            detail = "Retirement requires the original game thread and a non-reentrant context.";
            if (Thread.CurrentThread.ManagedThreadId != _thread || !Enter())
            {
                // Once an attempt has been made, a refused call reports Unconfirmed rather than
                // Rejected, because the native call may already have run.
                return _retireAttempted ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected;
            }
            try
            {
                if (_retireAttempted)
                {
                    detail = "The native retirement attempt is not replayed.";
                    // A stored Applied is returned again only if the identity still looks retired
                    // now; otherwise the result is Unconfirmed.
                    return _retireResult == BoltMigrationMutationResult.Applied && MatchesRetiredCore() && !_reentered
                        ? _retireResult
                        : BoltMigrationMutationResult.Unconfirmed;
                }

                detail = "Only the exact current local owner can retire a recreatable entity.";
                if (!_localOwner || !MatchesCurrentCore())
                {
                    return BoltMigrationMutationResult.Rejected;
                }
                // Prefab validation comes first so that a non-recreatable entity is never removed.
                if (!ValidatePrefabCore(out detail))
                {
                    return BoltMigrationMutationResult.Rejected;
                }
                detail = "The entity or peer changed during retirement preflight.";
                // Rechecked because validation calls into the native prefab pool between the first
                // check and the mutation.
                if (!MatchesCurrentCore() || _reentered)
                {
                    return BoltMigrationMutationResult.Rejected;
                }

                PlayerRoles.Retirement playerRetirement = null;
                // Captures the player's detach callbacks before any mutation; if that fails,
                // nothing native has been touched and the call is Rejected.
                if (_retainsLocalPlayerRig && !PlayerRoles.TryBeginRetirement(_entity, out playerRetirement))
                {
                    detail = "The retained player's detach callbacks could not be captured before retirement.";
                    return BoltMigrationMutationResult.Rejected;
                }

                // Latched before the native call, so an exception still leaves the instance marked
                // as attempted and later calls report Unconfirmed.
                _retireAttempted = true;
                _retireResult = BoltMigrationMutationResult.Unconfirmed;
                bool roleComplete;
                try
                {
                    if (_retainsLocalPlayerRig)
                    {
                        // Detach keeps the game object for the local rig, while Destroy removes
                        // the instance.
                        BoltCore.Detach(_entity, null);
                    }
                    else
                    {
                        BoltCore.Destroy(_entity, null);
                    }
                    // Without a player retirement the role step counts as complete; otherwise its
                    // own completion flag decides.
                    roleComplete = playerRetirement == null || playerRetirement.IsComplete;
                }
                finally
                {
                    // Disposed even if the native call throws.
                    playerRetirement?.Dispose();
                }
                // Applied requires the role step to be complete plus a fresh retired check taken
                // after the native call; otherwise the result stays Unconfirmed.
                if (roleComplete && MatchesRetiredCore() && !_reentered)
                {
                    _retireResult = BoltMigrationMutationResult.Applied;
                }
                detail = _retireResult == BoltMigrationMutationResult.Applied
                    ? _retainsLocalPlayerRig
                        ? "Native detachment retired the identity and retained the local rig; remote cleanup and control rebinding remain required."
                        : "Native owner destruction removed the local identity; remote cleanup must be observed separately."
                    : "Native retirement was attempted, but its complete local effect is unconfirmed.";
                return _retireResult;
            }
            catch (Exception exception)
            {
                detail = "Native retirement failed (" + exception.GetType().Name + ").";
                return _retireAttempted ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected;
            }
            finally
            {
                _busy = false;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Creates a locally owned replacement for a remotely owned identity whose proxy has
        /// already been cleaned up. The native instantiate runs at most once, and replacement is
        /// returned even when the result is unconfirmed.
        /// </summary>
        internal BoltMigrationMutationResult Recreate(BoltMigrationSnapshot snapshot, out BoltEntity replacement, out string detail)
        {
            replacement = null;
            detail = "Recreation requires the original game thread and a non-reentrant context.";
            if (Thread.CurrentThread.ManagedThreadId != _thread || !Enter())
            {
                return _recreateAttempted ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected;
            }
            try
            {
                if (_recreateAttempted)
                {
                    replacement = _replacement;
                    detail = "The native instantiate attempt is not replayed.";
                    // On a repeat call, Applied is returned only for the same plan and digest, an
                    // old identity that still looks retired, and a replacement capture that still
                    // passes.
                    return _recreateResult == BoltMigrationMutationResult.Applied
                        && snapshot != null
                        && snapshot.Plan == _recreationSnapshot.Plan
                        && snapshot.MatchesDigest(_recreationSnapshot.DigestSpan)
                        && MatchesRetiredCore()
                        && _replacementNative != null
                        && _replacementNative.MatchesCurrentCore()
                        && !_reentered
                            ? _recreateResult
                            : BoltMigrationMutationResult.Unconfirmed;
                }

                detail = "Recreation requires the captured remote identity, its snapshot, and completed native proxy cleanup.";
                // The snapshot plan must name the captured id, prefab and state type and carry a
                // valid pose, and the old identity must already be retired; any local owner is
                // refused.
                if (_localOwner
                    || snapshot == null
                    || !snapshot.Plan.IsValid
                    || snapshot.Plan.OldNetworkId != NetworkId
                    || snapshot.Plan.PrefabId != PrefabId
                    || snapshot.Plan.StateTypeId != StateTypeId
                    || !BoltMigrationProtocol.IsValidPose(snapshot.Position, snapshot.Rotation)
                    || !MatchesRetiredCore())
                {
                    return BoltMigrationMutationResult.Rejected;
                }
                if (!ValidatePrefabCore(out detail))
                {
                    return BoltMigrationMutationResult.Rejected;
                }

                // Despite the name, pool holds the prefab id; state is the captured meta type id,
                // and no instantiate flags are set.
                PrefabId pool = new PrefabId(PrefabId);
                TypeId state = _meta.TypeId;
                InstantiateFlags flags = InstantiateFlags.ZERO;
                detail = "The old identity or peer changed during recreation preflight.";
                if (!MatchesRetiredCore() || _reentered)
                {
                    return BoltMigrationMutationResult.Rejected;
                }

                PlayerRoles.Creation playerCreation = null;
                // Player-network prefabs need the server's player creation role; if it cannot
                // begin, nothing is instantiated.
                if (pool == BoltPrefabs.PlayerNetwork
                    && !PlayerRoles.TryBeginRecreation(_peer, snapshot, out playerCreation))
                {
                    detail = "The server player creation role is unavailable; no native creation was attempted.";
                    return BoltMigrationMutationResult.Rejected;
                }

                // Snapshot and attempt flag are stored before the native call, so a throw still
                // counts as an attempt.
                _recreationSnapshot = snapshot;
                _recreateAttempted = true;
                _recreateResult = BoltMigrationMutationResult.Unconfirmed;
                bool roleComplete;
                try
                {
                    // The replacement is placed at the snapshot's pose, not at the captured one.
                    _replacement = BoltCore.Instantiate(pool, state, snapshot.Position, snapshot.Rotation, flags, null, null, false);
                    // Without a player creation the role step counts as complete; otherwise the
                    // creation must match the new entity.
                    roleComplete = playerCreation == null || playerCreation.Matches(_replacement);
                }
                finally
                {
                    playerCreation?.Dispose();
                }
                // Handed back before confirmation so that the caller can see whatever was created,
                // even when the result is Unconfirmed.
                replacement = _replacement;

                // The replacement must be live and attached, and its wrapper and game object must
                // differ from the retired ones, so reuse of the old object is not accepted.
                if (roleComplete
                    && MatchesRetiredCore()
                    && !_reentered
                    && _replacement != null
                    && !_replacement.WasCollected
                    && _replacement
                    && _replacement.Pointer != _entity.Pointer
                    && _replacement.gameObject?.Pointer != _gameObject.Pointer)
                {
                    string capturedDetail;
                    // Captures the replacement as a local owner. It must have a new network id but
                    // the same prefab, state type, runtime classes, factory, pool and serializer
                    // guid as the retired identity.
                    if (TryCaptureCore(_peer, _replacement.networkId.PackedValue, true, out _replacementNative, out capturedDetail)
                        && _replacementNative._entity.Pointer == _replacement.Pointer
                        && _replacementNative.NetworkId != NetworkId
                        && _replacementNative.PrefabId == PrefabId
                        && _replacementNative.StateTypeId == StateTypeId
                        && _replacementNative._stateClass == _stateClass
                        && _replacementNative._metaClass == _metaClass
                        && _replacementNative._factory.Pointer == _factory.Pointer
                        && _replacementNative._pool.Pointer == _pool.Pointer
                        && _replacementNative._serializerId == _serializerId
                        && MatchesRetiredCore()
                        && !_reentered)
                    {
                        _recreateResult = BoltMigrationMutationResult.Applied;
                    }
                }
                detail = _recreateResult == BoltMigrationMutationResult.Applied
                    ? "A fresh locally owned native identity was created; state restoration and reference repair remain required."
                    : "Native instantiation was attempted, but the replacement is unconfirmed; no cleanup or rollback was attempted.";
                return _recreateResult;
            }
            catch (Exception exception)
            {
                replacement = _replacement;
                detail = "Native recreation failed (" + exception.GetType().Name + ").";
                return _recreateAttempted ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected;
            }
            finally
            {
                _busy = false;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Static check that an entity offered as a replacement is a live, non-scene identity with
        /// a new network id matching the snapshot's prefab and state type, captured in the given
        /// ownership role.
        /// </summary>
        internal static bool MatchesReplacement(ControlPeer peer, BoltEntity entity, BoltMigrationSnapshot snapshot, bool localOwner)
        {
            if (!Enter())
            {
                return false;
            }
            BoltMigrationNative replacement = null;
            try
            {
                if (snapshot == null || !snapshot.Plan.IsValid || !Enrolled(peer) || !Supported()
                    || entity == null || entity.WasCollected || !entity || !entity.isAttached)
                {
                    return false;
                }
                ulong networkId = entity.networkId.PackedValue;
                // Zero is rejected, and so is the old id, so the retired identity itself can never
                // pass as its own replacement.
                return networkId != 0UL
                    && networkId != snapshot.Plan.OldNetworkId
                    && TryCaptureCore(peer, networkId, localOwner, out replacement, out _)
                    && replacement._entity.Pointer == entity.Pointer
                    && replacement.PrefabId == snapshot.Plan.PrefabId
                    && replacement.StateTypeId == snapshot.Plan.StateTypeId
                    && !replacement._sceneObject
                    && !_reentered;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _busy = false;
                GC.KeepAlive(replacement);
                GC.KeepAlive(entity);
            }
        }

        /// <summary>
        /// Per-thread reentry guard. The first entry clears _reentered; a nested entry sets it and
        /// fails, so the outer call sees it before returning. Every caller clears _busy in a
        /// finally block.
        /// </summary>
        private static bool Enter()
        {
            if (_busy)
            {
                _reentered = true;
                return false;
            }
            _busy = true;
            _reentered = false;
            return true;
        }

        /// <summary>
        /// The enrollment snapshot must belong to this exact peer object and be in the Enrolled
        /// state, and bit 32768 must be set in both the required and the offered capability masks.
        /// </summary>
        private static bool Enrolled(ControlPeer peer)
        {
            EnrollmentSnapshot snapshot;
            return peer != null && ClientEnrollment.TryRead(peer, out snapshot) == EnrollmentReadStatus.Success
                && snapshot != null && snapshot.Peer == peer && snapshot.State == EnrollmentState.Enrolled
                && (snapshot.RequiredCapabilities & 32768UL) != 0UL
                && (snapshot.OfferedCapabilities & 32768UL) != 0UL;
        }

        private static bool Supported()
        {
            // Needs a Harmony support state that reports itself safe for patches, plus a
            // recognized game build; a null state gives false.
            return Loader.HarmonySupport.CreateState()?.SafeForHarmonyPatches == true && Loader.GameBuild.IsRecognized;
        }

        /// <summary>
        /// A peer without a server session is accepted only when this process is purely a client; a
        /// peer with one is accepted only when this process is the server.
        /// </summary>
        private static bool MatchesRole(ControlPeer peer)
        {
            if (!BoltNetwork.isRunning)
            {
                return false;
            }
            if (peer.ServerSession == null)
            {
                return BoltNetwork.isClient && !BoltNetwork.isServer;
            }
            return BoltNetwork.isServer;
        }

        /// <summary>
        /// Checks that the peer and its connection are still the ones captured, and rejects any
        /// change of thread, enrollment, role, connection, transport, socket or connection id.
        /// </summary>
        private bool MatchesPeerCore()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread || !Enrolled(_peer) || !Supported() || !MatchesRole(_peer)
                || !_peer.IsCurrent || !_connection.Matches() || !_source.Matches()
                || _connection.Connection == null || _connection.Pointer != _peer.ConnectionPointer
                || _connection.Transport.Pointer != _peer.TransportPointer
                || _connection.Socket.Pointer != _peer.SocketPointer
                || _connection.Id != _peer.ConnectionId
                || ControlTransport.Resolve(_peer)?.Pointer != _connection.Pointer)
            {
                return false;
            }
            // On the server, the peer's session must be current and must be the same object the
            // session registry resolves for this connection.
            if (_peer.ServerSession != null)
            {
                return _peer.ServerSession.IsCurrent
                    && ReferenceEquals(_peer.ServerSession, ServerSessions.ResolveObserved(_connection.Connection));
            }
            // On a client, the captured connection must be the connection to the server.
            return BoltNetwork.server?.Pointer == _connection.Pointer;
        }

        /// <summary>
        /// Verifies that every captured object still points at every other one as at capture:
        /// wrapper, game object, backing entity, serializer, meta, classes, factory, pool,
        /// ownership, source and pose.
        /// </summary>
        private bool MatchesCurrentCore()
        {
            if (MatchesPeerCore() && !_entity.WasCollected && _entity && _entity.isAttached
                && _gameObject != null && !_gameObject.WasCollected && _gameObject
                && _entity.gameObject?.Pointer == _gameObject.Pointer
                && !_backing.WasCollected && _backing.IsAttached && _entity._entity?.Pointer == _backing.Pointer
                && _backing.UnityObject?.Pointer == _entity.Pointer && _entity.networkId.PackedValue == NetworkId
                && _backing.NetworkId.PackedValue == NetworkId && _entity.prefabId.Value == PrefabId
                && _backing.PrefabId.Value == PrefabId
                && (_backing.IsSceneObject || !_entity.sceneGuid.IsNone) == _sceneObject
                && _entity.isOwner == _localOwner && _backing.IsOwner == _localOwner
                && ((_backing.Source?.Pointer ?? IntPtr.Zero) == _source.Pointer)
                && (_localOwner ? _source.Pointer == IntPtr.Zero : _source.Pointer == _connection.Pointer)
                && !_state.WasCollected && _backing.Serializer?.Pointer == _state.Pointer
                && _state.Entity?.Pointer == _backing.Pointer && !_meta.WasCollected
                && _state.Meta?.Pointer == _meta.Pointer && _meta.TypeId.Value == StateTypeId
                && Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(_state.Pointer) == _stateClass
                && Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(_meta.Pointer) == _metaClass
                && _entity.serializerGuid == _serializerId
                && MatchesFactory() && _pool != null && !_pool.WasCollected
                && BoltCore.PrefabPool?.Pointer == _pool.Pointer
                && BoltMigrationProtocol.IsValidPose(Position, Rotation))
            {
                // A retained local rig must also still be the local player's entity and game
                // object.
                if (_retainsLocalPlayerRig)
                {
                    if (LocalPlayer.Entity?.Pointer != _entity.Pointer || LocalPlayer.GameObject?.Pointer != _gameObject.Pointer)
                    {
                        return false;
                    }
                }

                // Both the Unity-side and core registries must still publish these exact objects
                // under the captured id.
                BoltEntity published = BoltNetwork.FindEntity(new NetworkId(NetworkId));
                Entity backingPublished = BoltCore.FindEntity(new NetworkId(NetworkId));
                if (published == null || published.WasCollected || published.Pointer != _entity.Pointer
                    || backingPublished == null || backingPublished.WasCollected || backingPublished.Pointer != _backing.Pointer)
                {
                    return false;
                }

                // Local owners have no incoming proxy, so the checks are complete at this point.
                if (_localOwner)
                {
                    return true;
                }

                // A remote owner's captured proxy must still be the dictionary entry for this id,
                // pointing at the backing entity and the source connection.
                return MatchesIncomingChannel()
                    && _incomingProxy != null && !_incomingProxy.WasCollected
                    && _incoming.TryGetValue(new NetworkId(NetworkId), out EntityProxy proxy)
                    && proxy != null && !proxy.WasCollected && proxy.Pointer == _incomingProxy.Pointer
                    && proxy.NetworkId.PackedValue == NetworkId
                    && proxy.Entity?.Pointer == _backing.Pointer
                    && proxy.Connection?.Pointer == _source.Pointer;
            }
            return false;
        }

        /// <summary>
        /// Checks retirement: the backing entity is detached but unchanged in id, ownership and
        /// source, neither registry resolves the id, and the peer is still current.
        /// </summary>
        private bool MatchesRetiredCore()
        {
            if (MatchesPeerCore() && !_backing.WasCollected && !_backing.IsAttached
                && _backing.NetworkId.PackedValue == NetworkId
                && _backing.IsOwner == _localOwner
                && (_backing.Source?.Pointer ?? IntPtr.Zero) == _source.Pointer
                && BoltCore.FindEntity(new NetworkId(NetworkId)) == null
                && BoltNetwork.FindEntity(new NetworkId(NetworkId)) == null)
            {
                // A collected wrapper fails; a wrapper that is still alive must have no backing
                // entity and must not be attached.
                if (_entity.WasCollected || (_entity && (_entity._entity != null || _entity.isAttached)))
                {
                    return false;
                }
                // A retained rig must survive retirement as the same live game object owned by the
                // local player.
                if (_retainsLocalPlayerRig && (!_entity || _gameObject == null || _gameObject.WasCollected || !_gameObject
                    || _entity.gameObject?.Pointer != _gameObject.Pointer || LocalPlayer.GameObject?.Pointer != _gameObject.Pointer))
                {
                    return false;
                }
                // For a remote owner, retirement also needs the incoming proxy entry for this id
                // to be gone from the same dictionary.
                return _localOwner || (MatchesIncomingChannel() && !_incoming.ContainsKey(new NetworkId(NetworkId)));
            }
            return false;
        }

        /// <summary>
        /// The channel and dictionary must be the same objects the source connection currently
        /// exposes, not replacements made after capture.
        /// </summary>
        private bool MatchesIncomingChannel()
        {
            return _incomingChannel != null && !_incomingChannel.WasCollected
                && _source.Connection?._entityChannel?.Pointer == _incomingChannel.Pointer
                && _incoming != null && !_incoming.WasCollected
                && _incomingChannel._incommingDict?.Pointer == _incoming.Pointer;
        }

        /// <summary>
        /// The factory must match the captured state type and a non-empty serializer guid, and must
        /// be the one returned by the current lookup by type id and by guid.
        /// </summary>
        private bool MatchesFactory()
        {
            if (_factory == null || _factory.WasCollected || _factory.TypeId.Value != StateTypeId
                || _serializerId.IsNone || _factory.TypeKey != _serializerId)
            {
                return false;
            }
            IFactory exactType = Factory.GetFactory(_meta.TypeId);
            IFactory serializerId = Factory.GetFactory(_serializerId);
            return exactType != null && !exactType.WasCollected && exactType.Pointer == _factory.Pointer
                && serializerId != null && !serializerId.WasCollected && serializerId.Pointer == _factory.Pointer;
        }

        /// <summary>
        /// Runs the same factory and pool checks as capture and refuses scene objects and negative
        /// prefab ids. It then loads the prefab and checks its entity component and client
        /// instantiation rights, and finally checks the peer again; detail names the first failing
        /// stage.
        /// </summary>
        private bool ValidatePrefabCore(out string detail)
        {
            detail = "The captured connection, serializer factory and prefab pool must remain current.";
            if (!MatchesPeerCore() || _meta.WasCollected || _meta.TypeId.Value != StateTypeId || !MatchesFactory()
                || _pool == null || _pool.WasCollected || BoltCore.PrefabPool?.Pointer != _pool.Pointer)
            {
                return false;
            }

            detail = "Scene entities and identities without a recreatable native prefab are unsupported.";
            if (_sceneObject || PrefabId < 0)
            {
                return false;
            }

            // The pool is asked for the prefab on every call, so a pool that now returns a
            // different object is caught below.
            GameObject prefab = _pool.LoadPrefab(new PrefabId(PrefabId));
            // A prefab pointer equal to the live instance's game object is rejected, so the entity
            // cannot serve as its own prefab.
            if (prefab == null || prefab.WasCollected || !prefab || prefab.Pointer == _gameObject.Pointer)
            {
                return false;
            }
            BoltEntity prefabEntity = prefab.GetComponent<BoltEntity>();
            // The prefab's entity must be an unattached template with no backing entity and no
            // scene guid, carrying the captured prefab id and serializer guid.
            if (prefabEntity == null || prefabEntity.WasCollected || !prefabEntity
                || prefabEntity.isAttached || prefabEntity._entity != null
                || prefabEntity.prefabId.Value != PrefabId || !prefabEntity.sceneGuid.IsNone
                || prefabEntity.serializerGuid != _serializerId)
            {
                return false;
            }

            detail = "The native prefab does not allow instantiation on this client.";
            // Clients may instantiate only prefabs that allow it; a retained local rig is exempt.
            if (BoltNetwork.isClient && !_retainsLocalPlayerRig && !prefabEntity._allowInstantiateOnClient)
            {
                return false;
            }

            detail = "The native prefab changed after validation.";
            // Only applies after an earlier pass has cached a prefab; the (object) cast detects
            // that cache even when the cached Unity object is already destroyed.
            if ((object)_prefab != null && (_prefab.WasCollected || !_prefab || _prefab.Pointer != prefab.Pointer
                || _prefabEntity.WasCollected || !_prefabEntity || _prefabEntity.Pointer != prefabEntity.Pointer))
            {
                return false;
            }
            _prefab = prefab;
            _prefabEntity = prefabEntity;

            // Rechecked because LoadPrefab runs native code that could have changed the
            // connection, pool or factory.
            if (!MatchesPeerCore() || BoltCore.PrefabPool?.Pointer != _pool.Pointer || !MatchesFactory() || _reentered)
            {
                return false;
            }
            detail = "The live native prefab matches the captured serializer; complete adapter coverage is still required.";
            return true;
        }

        /// <summary>
        /// Snapshot of a connection with its UDP transport, socket and connection id, used to
        /// detect that the link was dropped or rebuilt.
        /// </summary>
        private readonly struct ConnectionLife
        {
            internal readonly BoltConnection Connection;
            internal readonly UdpKit.UdpConnection Transport;
            internal readonly UdpKit.UdpSocket Socket;
            internal readonly uint Id;

            internal IntPtr Pointer
            {
                // A missing connection reads as pointer zero, which is what a local owner's source
                // is compared against.
                get { return Connection?.Pointer ?? IntPtr.Zero; }
            }

            internal ConnectionLife(BoltConnection connection)
            {
                Connection = connection;
                Transport = connection?._udp;
                Socket = Transport?.Socket;
                Id = connection?.ConnectionId ?? 0U;
            }

            /// <summary>
            /// A null connection always matches, so a local owner's absent source never fails this
            /// check.
            /// </summary>
            internal bool Matches()
            {
                if (Connection == null)
                {
                    return true;
                }
                // The socket must also still be the one the core is using now.
                UdpKit.UdpSocket current = BoltCore._udpSocket;
                return !Connection.WasCollected && Connection.ConnectionId == Id
                    && Transport != null && !Transport.WasCollected
                    && Connection._udp?.Pointer == Transport.Pointer
                    && Transport.ConnectionId == Id && Transport.State == UdpKit.UdpConnectionState.Connected
                    && Transport.UserToken?.Pointer == Connection.Pointer
                    && Socket != null && !Socket.WasCollected && Transport.Socket?.Pointer == Socket.Pointer
                    && Socket.State != UdpKit.UdpSocketState.Shutdown
                    && current != null && !current.WasCollected && current.Pointer == Socket.Pointer;
            }
        }
    }
}
