/*
 * Captures one Mecanim-backed property of a Bolt entity's network state for a control peer, and
 * can later write a bool, int or float value straight into that property's storage slot.
 * TryCapture resolves the connection, entity, state, meta and property from a binding and
 * snapshots their pointers, classes and offsets. MatchesCurrent later rechecks all of them, so
 * IsCurrent and Apply act only while nothing has been replaced. A thread-static busy flag makes
 * any nested guarded call on the same thread fail, and a reentered flag lets the outer call see
 * that and fail too. Apply works only for the local owner and checks before the write, after it,
 * and after PropertyChanged, reporting Rejected, Unchanged, Applied or Unconfirmed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UdpKit;
using UnityEngine;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;

namespace Dortelio.Sons;

/// <summary>
/// Holds one captured property target. Instances come only from TryCapture because the constructor
/// is private, and each one is tied to the thread that created it.
/// </summary>
internal sealed class BoltCorrectionTarget
{
    /// <summary>
    /// _busy guards every entry point per thread. A call that finds it set sets _reentered and
    /// returns a failure, so an outer capture, check or write that was interrupted by a nested call
    /// also reports failure.
    /// </summary>
    [ThreadStatic] private static bool _busy;
    [ThreadStatic] private static bool _reentered;

    /// <summary>
    /// The captured references below are compared by pointer in MatchesCurrent, so replacing any of
    /// them makes the target stale.
    /// </summary>
    private readonly ControlPeer _peer;
    private readonly BoltCorrectionBinding _binding;
    private readonly bool _localOwner;
    private readonly BoltEntity _entity;
    private readonly Entity _backing;
    private readonly NetworkState _state;
    private readonly NetworkObj_Meta _meta;
    private readonly Il2CppReferenceArray<NetworkPropertyInfo> _properties;
    private readonly Il2CppSystem.Collections.Generic.List<NetworkObj> _objects;
    private readonly NetworkProperty _property;
    private readonly NetworkProperty_Mecanim _mecanim;
    private readonly NetworkObj _object;
    private readonly NetworkObj_Meta _objectMeta;
    private readonly NetworkObj_Meta _propertyMeta;
    /// <summary>
    /// Il2Cpp class pointers of the state, meta and object are rechecked, so an object of a
    /// different class at that pointer fails the check.
    /// </summary>
    private readonly IntPtr _stateClass;
    private readonly IntPtr _metaClass;
    private readonly IntPtr _objectClass;
    private readonly int _objectIndex;
    /// <summary>
    /// The object and property offsets are copied at capture, and any later change to them fails
    /// MatchesCurrent.
    /// </summary>
    private readonly int _objectStorage;
    private readonly int _objectProperties;
    private readonly int _objectOffsetObjects;
    private readonly int _propertyStorage;
    private readonly int _propertyProperties;
    /// <summary>
    /// _slot is the object storage offset plus the property storage offset, for example 4 + 2 =
    /// slot 6 in the values array. The checked addition throws on overflow, and TryCapture turns
    /// that exception into false.
    /// </summary>
    private readonly int _slot;
    private readonly ConnectionLife _connection;
    private readonly ConnectionLife _source;
    /// <summary>
    /// _thread records the creating thread. IsCurrent, Apply and MatchesCurrent fail on any other
    /// thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;

    private BoltCorrectionTarget(ControlPeer peer, BoltCorrectionBinding binding, bool localOwner, BoltEntity entity,
        Entity backing, NetworkState state, NetworkObj_Meta meta, Il2CppReferenceArray<NetworkPropertyInfo> properties,
        Il2CppSystem.Collections.Generic.List<NetworkObj> objects, NetworkProperty property, NetworkObj obj, int objectIndex,
        BoltConnection connection)
    {
        _peer = peer; _binding = binding; _localOwner = localOwner; _entity = entity; _backing = backing;
        _state = state; _meta = meta; _properties = properties; _objects = objects; _property = property;
        // TryCast yields null when the property is not a Mecanim property, and MatchesCurrent then
        // never succeeds.
        _object = obj; _mecanim = property.TryCast<NetworkProperty_Mecanim>(); _objectMeta = obj.Meta;
        _propertyMeta = property.PropertyMeta; _stateClass = IL2CPP.il2cpp_object_get_class(state.Pointer);
        _metaClass = IL2CPP.il2cpp_object_get_class(meta.Pointer);
        _objectClass = IL2CPP.il2cpp_object_get_class(obj.Pointer); _objectIndex = objectIndex;
        _objectStorage = obj.OffsetStorage; _objectProperties = obj.OffsetProperties;
        _objectOffsetObjects = obj.OffsetObjects; _propertyStorage = property.OffsetStorage;
        _propertyProperties = property.OffsetProperties; _slot = checked(_objectStorage + _propertyStorage);
        // backing.Source may be null, and a ConnectionLife with no connection always matches.
        _connection = new ConnectionLife(connection); _source = new ConnectionLife(backing.Source);
    }

    internal static unsafe bool TryCapture(ControlPeer peer, BoltCorrectionBinding binding, bool localOwner, out BoltCorrectionTarget? target)
    {
        target = null;
        // A nested call only flags reentry and fails, and it leaves the outer call's _busy set.
        if (_busy) { _reentered = true; return false; }
        _busy = true; _reentered = false;
        try
        {
            if (peer == null || !binding.IsValid) return false;
            // The peer must still be one of the transport's peers, compared by reference rather
            // than by equality.
            IReadOnlyList<ControlPeer> peers = ControlTransport.GetPeers(); bool same = false;
            for (int i = 0; i < peers.Count; i++) if (ReferenceEquals(peers[i], peer)) { same = true; break; }
            if (!same || !Supported() || !MatchesRole(peer, localOwner)) return false;
            // The layout and the static constructors of the three scalar property types are forced
            // to run before the property is resolved and classified.
            BoltProperties.RequireLayout();
            RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Bool).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Integer).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Float).TypeHandle);
            BoltConnection? connection = ControlTransport.Resolve(peer);
            if (connection == null || connection.WasCollected) return false;
            BoltEntity? entity = BoltNetwork.FindEntity(new NetworkId(binding.EntityNetworkId));
            if (entity == null || entity.WasCollected || !entity || !entity.isAttached) return false;
            Entity? backing = entity._entity;
            // The Unity-side entity and its backing entity must both agree with the requested
            // ownership.
            if (backing == null || backing.WasCollected || !backing.IsAttached || backing.IsOwner != localOwner ||
                entity.isOwner != localOwner) return false;
            NetworkState? state = entity.Serializer?.TryCast<NetworkState>(); NetworkState_Meta? meta = state?.Meta;
            if (state == null || state.WasCollected || meta == null || meta.WasCollected || meta.TypeId.Value != binding.StateTypeId) return false;
            Il2CppReferenceArray<NetworkPropertyInfo> properties = meta.Properties;
            Il2CppSystem.Collections.Generic.List<NetworkObj> objects = state.RootObjects;
            if (properties == null || properties.WasCollected || objects == null || objects.WasCollected ||
                (uint)binding.PropertyIndex >= (uint)properties.Length) return false;
            // Reads the property's entry directly from array memory. For PropertyIndex 3 the entry
            // starts 32 + 32*3 = 128 bytes past the array pointer. The int at +16 is used as the
            // root object index and the pointer at +24 as the property.
            IntPtr entry = (IntPtr)((byte*)properties.Pointer + 32) + (IntPtr)(32L * binding.PropertyIndex);
            int propertyObject = *(int*)((byte*)entry + 16); IntPtr propertyPointer = *(IntPtr*)((byte*)entry + 24);
            if (propertyPointer == IntPtr.Zero || (uint)propertyObject >= (uint)objects.Count) return false;
            NetworkProperty property = Il2CppObjectPool.Get<NetworkProperty>(propertyPointer);
            NetworkObj obj = objects[propertyObject];
            if (obj == null || obj.WasCollected || BoltProperties.KindOf(property) != binding.Kind) return false;
            BoltCorrectionTarget captured = new(peer, binding, localOwner, entity, backing, state, meta, properties,
                objects, property, obj, propertyObject, connection);
            // The new target must pass the full recheck and the storage check at once. A nested
            // call seen during capture discards it.
            if (!captured.MatchesCurrent() || !captured.TryGetStorage(out BoltDoubleList<NetworkStorage>? frames,
                    out NetworkStorage? storage, out Il2CppReferenceArray<NetworkValue>? values) ||
                !captured.MatchesStorage(frames!, storage!, values!, storage!.Frame) || _reentered) return false;
            target = captured; return true;
        }
        catch (Exception) { return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Rechecks the captured graph without touching storage. It returns false off the creating
    /// thread or when it runs inside another guarded call.
    /// </summary>
    internal bool IsCurrent()
    {
        if (Environment.CurrentManagedThreadId != _thread) return false;
        if (_busy) { _reentered = true; return false; }
        _busy = true; _reentered = false;
        // _reentered is read after the check, so a nested call that happened during the check
        // turns a match into false.
        try { return MatchesCurrent() && !_reentered; }
        catch (Exception) { return false; }
        finally { _busy = false; GC.KeepAlive(this); }
    }

    internal unsafe BoltCorrectionApplyResult Apply(BoltScalar value)
    {
        if (Environment.CurrentManagedThreadId != _thread) return BoltCorrectionApplyResult.Rejected;
        if (_busy) { _reentered = true; return BoltCorrectionApplyResult.Rejected; }
        // mutated and the storage locals are declared outside try, so the catch can choose between
        // Rejected and Unconfirmed and the finally can keep the objects alive.
        _busy = true; _reentered = false; bool mutated = false; NetworkStorage? storage = null;
        Il2CppReferenceArray<NetworkValue>? values = null; BoltDoubleList<NetworkStorage>? frames = null;
        try
        {
            // Only the local owner may write. A kind other than the binding's, or a boolean whose
            // bits exceed 1, is refused before any memory is touched.
            if (!_localOwner || value.Kind != _binding.Kind || !value.IsValidServerValue ||
                (value.Kind == BoltScalarKind.Boolean && value.Bits > 1) || !MatchesCurrent() ||
                !TryGetStorage(out frames, out storage, out values)) return BoltCorrectionApplyResult.Rejected;
            // The frame number is kept so that the storage moving to another frame between checks
            // is detected.
            int frame = storage!.Frame; if (!MatchesStorage(frames!, storage, values!, frame) || _reentered)
                return BoltCorrectionApplyResult.Rejected;
            // Slot address: for _slot 6 it is 32 + 24*6 = 176 bytes past the values array pointer.
            byte* address = (byte*)((IntPtr)((byte*)values!.Pointer + 32) + (IntPtr)(24L * _slot));
            // A value that already matches is reported as Unchanged only if the storage still
            // matches afterward.
            if (EqualsValue(address, value)) return MatchesStorage(frames!, storage, values!, frame) && !_reentered ?
                BoltCorrectionApplyResult.Unchanged : BoltCorrectionApplyResult.Rejected;
            // From here on, a failure is Unconfirmed rather than Rejected, because the slot may
            // already hold the new value.
            mutated = true;
            // Booleans write one byte. Int and float both write the raw low 32 bits, so a float is
            // stored by its bit pattern.
            if (value.Kind == BoltScalarKind.Boolean) *address = (byte)value.Bits;
            else *(int*)address = (int)value.Bits;
            if (!MatchesStorage(frames!, storage, values!, frame) || _reentered || !EqualsValue(address, value))
                return BoltCorrectionApplyResult.Unconfirmed;
            // PropertyChanged is called with the binding's property index. Applied also requires
            // IsSet to report true for that index afterwards.
            storage.PropertyChanged(_binding.PropertyIndex);
            return MatchesStorage(frames!, storage, values!, frame) && !_reentered &&
                   EqualsValue(address, value) &&
                   storage.IsSet(_binding.PropertyIndex) ?
                BoltCorrectionApplyResult.Applied : BoltCorrectionApplyResult.Unconfirmed;
        }
        catch (Exception) { return mutated ? BoltCorrectionApplyResult.Unconfirmed : BoltCorrectionApplyResult.Rejected; }
        finally { _busy = false; GC.KeepAlive(values); GC.KeepAlive(storage); GC.KeepAlive(frames); GC.KeepAlive(this); }
    }

    /// <summary>
    /// A snapshot of a connection with its UDP transport, socket and id, used to detect a
    /// connection that was closed, replaced or rebound.
    /// </summary>
    private readonly struct ConnectionLife
    {
        internal readonly BoltConnection? Connection; internal readonly UdpConnection? Transport;
        internal readonly UdpSocket? Socket; internal readonly uint Id;
        internal IntPtr Pointer => Connection?.Pointer ?? IntPtr.Zero;
        internal ConnectionLife(BoltConnection? connection)
        { Connection = connection; Transport = connection?._udp; Socket = Transport?.Socket; Id = connection?.ConnectionId ?? 0; }
        internal bool Matches()
        {
            // A missing connection counts as a match, which covers a backing entity that has no
            // source.
            if (Connection == null) return true;
            // The connection and transport must still link to each other, keep the same id, stay
            // connected and share the captured socket, and that socket must not be shut down.
            if (Connection.WasCollected || Connection.ConnectionId != Id || Transport == null || Transport.WasCollected ||
                Connection._udp?.Pointer != Transport.Pointer || Transport.ConnectionId != Id ||
                Transport.State != UdpConnectionState.Connected || Transport.UserToken?.Pointer != Connection.Pointer ||
                Socket == null || Socket.WasCollected || Transport.Socket?.Pointer != Socket.Pointer ||
                Socket.State == UdpSocketState.Shutdown) return false;
            // The socket must also be the one that Bolt's core currently holds.
            UdpSocket? current = BoltCore._udpSocket;
            return current != null && !current.WasCollected && current.Pointer == Socket.Pointer;
        }
    }

    /// <summary>
    /// Both the Harmony patch state and the game build must allow server-core use.
    /// </summary>
    private static bool Supported() => (HarmonySupport.CreateState()?.SafeForHarmonyPatches ?? false) && GameBuild.SupportsServerCore;

    /// <summary>
    /// The local owner must be a pure client whose peer has no server session. The other role needs
    /// a server session while running as server.
    /// </summary>
    private static bool MatchesRole(ControlPeer peer, bool localOwner)
    {
        if (!BoltNetwork.isRunning) return false;
        return localOwner ? peer.ServerSession == null && BoltNetwork.isClient && !BoltNetwork.isServer :
            peer.ServerSession != null && BoltNetwork.isServer;
    }

    /// <summary>
    /// Recomputes every link captured at construction and compares by pointer. A collected object,
    /// a changed offset or a changed pointer makes the target stale.
    /// </summary>
    private unsafe bool MatchesCurrent()
    {
        if (Environment.CurrentManagedThreadId != _thread || !Supported() || !MatchesRole(_peer, _localOwner) ||
            !_peer.IsCurrent || !_connection.Matches() || !_source.Matches() ||
            _connection.Connection!.Pointer != _peer.ConnectionPointer ||
            _connection.Transport!.Pointer != _peer.TransportPointer ||
            _connection.Socket!.Pointer != _peer.SocketPointer || _connection.Id != _peer.ConnectionId) return false;
        // As owner, the connection must be Bolt's server connection. Otherwise the peer's session
        // must be the one observed for this connection.
        if (_localOwner) { if (BoltNetwork.server?.Pointer != _connection.Connection!.Pointer) return false; }
        else if (!ReferenceEquals(_peer.ServerSession, ServerSessions.ResolveObserved(_connection.Connection))) return false;
        BoltEntity? entity = BoltNetwork.FindEntity(new NetworkId(_binding.EntityNetworkId));
        // The owner's backing must have no source, and a non-owner's source must be the captured
        // connection. All offsets must be non-negative, and the object and property offsets must
        // sum to the binding index, for example 5 + 2 = 7.
        if (entity == null || entity.WasCollected || !entity || entity.Pointer != _entity.Pointer || !entity.isAttached ||
            _entity.WasCollected || !_entity || !_entity.isAttached || _backing.WasCollected || !_backing.IsAttached ||
            _entity._entity?.Pointer != _backing.Pointer || _backing.UnityObject?.Pointer != _entity.Pointer ||
            _entity.networkId.PackedValue != _binding.EntityNetworkId ||
            _backing.NetworkId.PackedValue != _binding.EntityNetworkId || _entity.isOwner != _localOwner ||
            _backing.IsOwner != _localOwner || (_backing.Source?.Pointer ?? IntPtr.Zero) != _source.Pointer ||
            (_localOwner && _source.Pointer != IntPtr.Zero) ||
            (!_localOwner && _source.Pointer != _connection.Pointer) || _state.WasCollected ||
            _state.Entity?.Pointer != _backing.Pointer || _backing.Serializer?.Pointer != _state.Pointer ||
            IL2CPP.il2cpp_object_get_class(_state.Pointer) != _stateClass || _meta.WasCollected ||
            _state.Meta?.Pointer != _meta.Pointer ||
            IL2CPP.il2cpp_object_get_class(_meta.Pointer) != _metaClass || _meta.TypeId.Value != _binding.StateTypeId ||
            _properties.WasCollected || _meta.Properties?.Pointer != _properties.Pointer ||
            (uint)_binding.PropertyIndex >= (uint)_properties.Length ||
            _objects.WasCollected || _state.RootObjects?.Pointer != _objects.Pointer ||
            (uint)_objectIndex >= (uint)_objects.Count || _object.WasCollected ||
            _objects[_objectIndex]?.Pointer != _object.Pointer ||
            IL2CPP.il2cpp_object_get_class(_object.Pointer) != _objectClass ||
            _object.RootState?.Pointer != _state.Pointer || !MatchesMeta(_object.Meta, _objectMeta) ||
            _property.WasCollected || !MatchesMeta(_property.PropertyMeta, _propertyMeta) ||
            _object.OffsetStorage != _objectStorage || _object.OffsetProperties != _objectProperties ||
            _object.OffsetObjects != _objectOffsetObjects || _property.OffsetStorage != _propertyStorage ||
            _property.OffsetProperties != _propertyProperties || BoltProperties.KindOf(_property) != _binding.Kind ||
            _objectStorage < 0 || _propertyStorage < 0 || _objectProperties < 0 || _propertyProperties < 0 ||
            (long)_objectProperties + _propertyProperties != _binding.PropertyIndex) return false;
        // Re-reads the same array entry that TryCapture used. The property must also be a Mecanim
        // property whose direction uses Bolt properties.
        byte* entry = (byte*)((IntPtr)((byte*)_properties.Pointer + 32) + (IntPtr)(32L * _binding.PropertyIndex));
        return *(int*)(entry + 16) == _objectIndex && *(IntPtr*)(entry + 24) == _property.Pointer && _mecanim != null &&
               !_mecanim.WasCollected && _mecanim.Pointer == _property.Pointer &&
               _mecanim.MecanimDirection == MecanimDirection.UsingBoltProperties;
    }

    /// <summary>
    /// Two nulls match. Otherwise both must be live and share one pointer.
    /// </summary>
    private static bool MatchesMeta(NetworkObj_Meta? current, NetworkObj_Meta? captured) =>
        captured == null ? current == null : !captured.WasCollected && current != null && !current.WasCollected &&
                                             current.Pointer == captured.Pointer;

    /// <summary>
    /// The current storage must be the first node of the frames list and point back to that list,
    /// and the slot must fall inside the values array.
    /// </summary>
    private bool TryGetStorage(out BoltDoubleList<NetworkStorage>? frames, out NetworkStorage? storage,
        out Il2CppReferenceArray<NetworkValue>? values)
    {
        frames = _state.Frames; storage = null; values = null;
        if (frames == null || frames.WasCollected) return false;
        storage = _state.Storage;
        if (storage == null || storage.WasCollected || frames.first?.Pointer != storage.Pointer ||
            storage._IBoltListNode_list_k__BackingField?.Pointer != frames.Pointer) return false;
        values = storage.Values;
        return values != null && !values.WasCollected && (uint)_slot < (uint)values.Length;
    }

    /// <summary>
    /// Combines MatchesCurrent with the given frames, storage, values and earlier frame number, so
    /// a swap or a frame change between steps fails. It also requires the object's storage to be
    /// that same storage.
    /// </summary>
    private bool MatchesStorage(BoltDoubleList<NetworkStorage> frames, NetworkStorage storage,
        Il2CppReferenceArray<NetworkValue> values, int frame) =>
        MatchesCurrent() && !frames.WasCollected && _state.Frames?.Pointer == frames.Pointer &&
        !storage.WasCollected && _state.Storage?.Pointer == storage.Pointer &&
        _object.Storage?.Pointer == storage.Pointer && frames.first?.Pointer == storage.Pointer &&
        storage._IBoltListNode_list_k__BackingField?.Pointer == frames.Pointer && storage.Frame == frame &&
        !values.WasCollected && storage.Values?.Pointer == values.Pointer && (uint)_slot < (uint)values.Length;

    /// <summary>
    /// Compares a boolean as one byte, an int as raw 32 bits and a float as a float, so NaN never
    /// matches and +0 matches -0. Any other kind never matches.
    /// </summary>
    private static unsafe bool EqualsValue(byte* address, BoltScalar value)
    {
        return value.Kind switch
        {
            BoltScalarKind.Boolean => *address == value.Bits,
            BoltScalarKind.Int32 => *(uint*)address == value.Bits,
            BoltScalarKind.Single => *(float*)address == BitConverter.UInt32BitsToSingle(value.Bits),
            _ => false
        };
    }
}
