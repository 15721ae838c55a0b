/*
 * Harmony hooks on the native Bolt event pipeline redirect entity references in events. They turn
 * a migrated player's old network id into the entity held by a completed migration session. While
 * an event is decoded, a per-thread DecodeScope records the first entity id read from the packet,
 * and AfterRead can swap the target to the bound replacement. At dispatch, the target and every
 * generated BoltEntity payload property are rewritten through compiled accessors and checked after
 * each write. A second mechanism snapshots the native dispatch queue into a ProtectionLease and
 * checks that each captured event is dispatched once, in order and unchanged, before admission
 * reports Ready. Install must run on the game thread before any binding, and ReleaseAfterStop
 * requires every route to be disposed first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Bolt;
using Event = Bolt.Event;
using HarmonyLib;
using Dortelio.Loader;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons;

internal static class PlayerEventRouting
{
    /// <summary>
    /// One bound identity, stored in Routes under its old network id. Bridge is null for observer
    /// routes made by TryBindObserver, and TryResolve uses that to pick which session target to
    /// read.
    /// </summary>
    private sealed class Route : IDisposable
    {
        internal readonly PlayerBridge Bridge;
        internal readonly BoltMigrationSession Session;
        internal readonly ulong OldId;
        internal readonly ulong NewId;
        /// <summary>
        /// Set once by Dispose. TryResolve refuses a disposed route even if it were still reachable
        /// in Routes.
        /// </summary>
        internal bool Disposed;

        public Route(PlayerBridge bridge, BoltMigrationSession session)
        {
            Bridge = bridge;
            Session = session;
            OldId = session.Snapshot.Plan.OldNetworkId;
            NewId = session.NewNetworkId;
        }

        public void Dispose()
        {
            // The thread check runs before the Disposed check, so even a repeated Dispose from
            // another thread throws.
            if (Environment.CurrentManagedThreadId != _thread)
                throw new InvalidOperationException("Release player event routing on its game thread.");
            if (Disposed) return;
            Disposed = true;
            // The reference check keeps a later route, bound under the same old id after this one
            // was removed, from being unregistered by this stale instance.
            if (Routes.TryGetValue(OldId, out var current) && ReferenceEquals(current, this))
                Routes.Remove(OldId);
        }
    }

    /// <summary>
    /// Per-thread scope of the ReadEvent call in progress. Nested reads save the outer scope in
    /// DecodeState.Parent and FinishRead restores it.
    /// </summary>
    [ThreadStatic] private static DecodeScope _decode;
    /// <summary>
    /// Managed thread id recorded at the end of Install; hooks compare against it before touching
    /// routes or protection state.
    /// </summary>
    private static int _thread;
    /// <summary>
    /// _reported limits Report to one log line until ReleaseAfterStop clears it.
    /// </summary>
    private static bool _installed, _reported;
    /// <summary>
    /// DeclaredOnly keeps inherited Event properties out, so only properties declared on the
    /// concrete generated event class count as payload fields.
    /// </summary>
    private const BindingFlags DeclaredPayload =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Schema for one native event class. Wrap is null when Fields is empty, because
    /// PrepareReferenceSchemas compiles a constructor delegate only for classes with entity fields.
    /// </summary>
    private sealed record EventReferences(
        Func<nint, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase> Wrap,
        EntityReference[] Fields);
    /// <summary>
    /// Compiled accessor pair for one BoltEntity payload property. Read returns the raw NetworkId
    /// through the generated Get{Name}NetworkIdValue method, and Write assigns an entity through
    /// the property setter.
    /// </summary>
    private sealed class EntityReference
    {
        internal readonly Func<Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, NetworkId> Read;
        internal readonly Action<Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, BoltEntity> Write;

        internal EntityReference(Type type, MethodInfo read, MethodInfo write)
        {
            var payload = Expression.Parameter(typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase), "payload");
            var entity = Expression.Parameter(typeof(BoltEntity), "entity");
            // The payload is cast to the concrete event type, so passing a wrapper of another
            // class makes both delegates throw InvalidCastException.
            var typed = Expression.Convert(payload, type);
            Read = Expression.Lambda<Func<Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, NetworkId>>(
                Expression.Call(typed, read), payload).Compile();
            Write = Expression.Lambda<Action<Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, BoltEntity>>(
                Expression.Call(typed, write, entity), payload, entity).Compile();
        }
    }
    /// <summary>
    /// Routes are keyed by the packed old network id; both binding methods cap the map at 128
    /// entries and refuse a duplicate old id.
    /// </summary>
    private static readonly Dictionary<ulong, Route> Routes = new();
    /// <summary>
    /// Keyed by the native IL2CPP class pointer. Lookups use the class of the event object itself,
    /// so only an exact class match is found and base classes are never tried.
    /// </summary>
    private static readonly Dictionary<nint, EventReferences> ReferenceSchemas = new();
    /// <summary>
    /// Native event pointers whose payload is being rewritten. BeforeDispatch skips the original
    /// body for any of them, and a second rewrite of the same pointer throws.
    /// </summary>
    private static readonly HashSet<nint> RewritingReferences = new();
    private static bool _referenceSchemasPrepared;

    /// <summary>
    /// Capture refuses a dispatch queue holding more than 4096 events.
    /// </summary>
    private const int MaximumProtectionEvents = 4096;
    /// <summary>
    /// The single active lease; TryBeginProtection refuses while it is set, and the lease clears it
    /// in Dispose.
    /// </summary>
    private static ProtectionLease _protection;
    private static bool _protectionPrepared;
    /// <summary>
    /// True only inside TryBeginProtection; a dispatch or pump hook that runs meanwhile faults
    /// protection.
    /// </summary>
    private static bool _protectionCapturing;
    /// <summary>
    /// First global fault message. While it is non-null, IsProtectionSelected is false until
    /// ReleaseProtectionAfterStop clears it.
    /// </summary>
    private static string _protectionFault;
    /// <summary>
    /// Count of nested DispatchAllEvents calls on this thread.
    /// </summary>
    [ThreadStatic] private static int _protectionPumpDepth;
    /// <summary>
    /// Source of dispatch scope tokens; each dispatch scope gets the next value, so 0 never names a
    /// live scope.
    /// </summary>
    [ThreadStatic] private static long _protectionDispatchSequence;
    /// <summary>
    /// Token of the innermost dispatch in progress on this thread, or 0 when none is.
    /// </summary>
    [ThreadStatic] private static long _protectionDispatchToken;
    [ThreadStatic] private static ProtectionLease _protectionDispatchLease;
    /// <summary>
    /// Captured event accepted for the innermost dispatch, or null when that dispatch is not an
    /// accepted cohort event.
    /// </summary>
    [ThreadStatic] private static ProtectionEvent _protectionDispatchEvent;

    internal static bool IsSelected => _installed && Environment.CurrentManagedThreadId == _thread;

    /// <summary>
    /// Schemas are prepared before patching so Supported works as soon as a hook fires. _thread and
    /// _installed are set only after every qualify and Patch call returns, so IsSelected stays
    /// false if any of them throws.
    /// </summary>
    internal static void Install(Harmony harmony,
        Func<Type, string, int, bool, Type, Type[], MethodInfo> qualify)
    {
        PrepareReferenceSchemas();
        // qualify resolves each target from its declaring type, name, return type and parameter
        // types; the numeric and boolean arguments are passed through unchanged.
        var read = qualify(typeof(EventChannel), "ReadEvent",
            0x0094C600, false, typeof(Event), new[] { typeof(UdpPacket), typeof(uint).MakeByRefType() });
        var readEntity = qualify(typeof(BoltUtils), "ReadEntity",
            0x007CAF70, true, typeof(Entity), new[] { typeof(UdpPacket) });
        var find = qualify(typeof(BoltCore), "FindEntity",
            0x007B3610, true, typeof(Entity), new[] { typeof(NetworkId) });
        var dispatch = qualify(typeof(EventDispatcher), "Dispatch",
            0x0094D560, true, typeof(void), new[] { typeof(Event) });
        // The finalizer runs even when ReadEvent throws, so the decode scope opened by BeforeRead
        // is always popped.
        harmony.Patch(read, Hook(nameof(BeforeRead)), Hook(nameof(AfterRead)),
            finalizer: Hook(nameof(FinishRead)));
        harmony.Patch(readEntity, Hook(nameof(BeforeReadEntity)),
            finalizer: Hook(nameof(FinishReadEntity)));
        // FindEntity gets only a prefix; it records the looked-up id and never changes the lookup.
        harmony.Patch(find, Hook(nameof(BeforeFindEntity)));
        // The Dispatch prefix can skip the original body. The finalizer frees storage of rejected
        // events and closes the protection scope the prefix opened.
        harmony.Patch(dispatch, Hook(nameof(BeforeDispatch)),
            finalizer: Hook(nameof(FinishDispatch)));
        InstallProtection(harmony, qualify);
        _thread = Environment.CurrentManagedThreadId;
        _installed = true;
    }

    /// <summary>
    /// When a check fails, detail keeps the generic message. TryReadPlayerBridgeTarget runs only
    /// after every earlier check passes, so its own detail replaces the message only in that case.
    /// The plan check makes bridge.Plan.OldNetworkId equal to the id Route reads from the snapshot.
    /// </summary>
    internal static bool TryBind(PlayerBridge bridge, BoltMigrationSession session,
        out IDisposable binding, out string detail)
    {
        binding = null;
        detail = "Completed player event routing requires the selected hooks and exact completed session.";
        if (!_installed || Environment.CurrentManagedThreadId != _thread || bridge == null || session == null
            || Routes.Count >= 128 || session.Snapshot?.Plan != bridge.Plan
            || bridge.NetworkId != session.NewNetworkId || Routes.ContainsKey(bridge.Plan.OldNetworkId)
            || !session.TryReadPlayerBridgeTarget(out _, out detail))
            return false;
        var route = new Route(bridge, session);
        Routes.Add(bridge.Plan.OldNetworkId, route);
        binding = route;
        detail = "Generated event entity references follow the exact completed player bridge; payload data and permissions are unchanged.";
        return true;
    }

    /// <summary>
    /// Throws while any route remains, and ReleaseProtectionAfterStop can throw too, before any
    /// flag is cleared. _decode is reset only for the calling thread because it is ThreadStatic.
    /// </summary>
    internal static void ReleaseAfterStop()
    {
        if (Routes.Count != 0) throw new InvalidOperationException("Player event routes still own live bridges.");
        ReleaseProtectionAfterStop();
        _installed = _reported = false;
        _decode = default;
    }

    /// <summary>
    /// Binds a route with no bridge; TryResolve then reads the session's completed replica. It
    /// requires the event to come from this peer's exact connection. The peer must be current and
    /// have no ServerSession.
    /// </summary>
    internal static bool TryBindObserver(ControlPeer peer, BoltMigrationSession session,
        out IDisposable binding, out string detail)
    {
        binding = null;
        detail = "Observer routing requires its exact completed replica and selected event hooks.";
        if (!IsSelected || peer == null || !peer.IsCurrent || peer.ServerSession != null
            || !ReferenceEquals(peer, session?.Peer) || session.Snapshot == null
            || Routes.Count >= 128 || Routes.ContainsKey(session.Snapshot.Plan.OldNetworkId)
            || !session.TryReadCompletedPlayerReplica(out _, out detail)) return false;
        var route = new Route(null, session);
        Routes.Add(route.OldId, route);
        binding = route;
        detail = "Observer event references bound to the authenticated server's completed replacement.";
        return true;
    }

    /// <summary>
    /// Priority 1000 is above Harmony's Priority.First (800), so these prefixes sort ahead of
    /// prefixes at the named levels.
    /// </summary>
    private static HarmonyMethod Hook(string name) => new(typeof(PlayerEventRouting), name) { priority = 1000 };

    /// <summary>
    /// Packet identifies the packet being decoded. EntitySeen makes only the first ReadEntity on
    /// that packet count. InEnvelope is true while that call runs, and RawId keeps the first
    /// FindEntity id seen inside it.
    /// </summary>
    private struct DecodeScope
    {
        internal nint Packet;
        internal ulong RawId;
        internal bool Active, EntitySeen, InEnvelope;
    }
    /// <summary>
    /// Harmony carries these structs from prefix to postfix and finalizer through __state.
    /// </summary>
    private struct DecodeState { internal bool Active; internal DecodeScope Parent; }
    private struct DispatchState { internal bool ReleaseStorage; internal ProtectionDispatchState Protection; }
    internal struct ProtectionDispatchState
    {
        internal long Token, ParentToken;
        internal ProtectionLease Lease, ParentLease;
        internal ProtectionEvent Event, ParentEvent;
    }

    /// <summary>
    /// A scope opens only when ReadEvent will run, some route exists and the call is on the game
    /// thread. A null packet records pointer zero, which BeforeReadEntity's null check never
    /// matches.
    /// </summary>
    private static void BeforeRead(UdpPacket __0, bool __runOriginal, out DecodeState __state)
    {
        __state = default;
        if (!__runOriginal || Routes.Count == 0 || Environment.CurrentManagedThreadId != _thread) return;
        __state = new DecodeState
        {
            Active = true,
            Parent = _decode,
        };
        _decode = new DecodeScope { Packet = __0?.Pointer ?? IntPtr.Zero, Active = true };
    }
    /// <summary>
    /// A ReadEntity on a different packet, or any entity read after the first, leaves the scope
    /// unchanged and __state false.
    /// </summary>
    private static void BeforeReadEntity(UdpPacket __0, bool __runOriginal, out bool __state)
    {
        __state = false;
        if (!__runOriginal || !_decode.Active || _decode.EntitySeen || __0 == null
            || _decode.Packet != __0.Pointer) return;
        _decode.EntitySeen = true; _decode.InEnvelope = true; __state = true;
    }
    /// <summary>
    /// Only the first id is kept. For example, if the envelope looks up 42 and a later lookup in
    /// the same call asks for 7, RawId stays 42.
    /// </summary>
    private static void BeforeFindEntity(NetworkId __0, bool __runOriginal)
    {
        if (__runOriginal && _decode.InEnvelope && _decode.RawId == 0)
            _decode.RawId = __0.PackedValue;
    }
    private static void FinishReadEntity(bool __state) { if (__state) _decode.InEnvelope = false; }
    /// <summary>
    /// Postfixes run before finalizers, so _decode is still this call's scope here. Only unreliable
    /// events whose Targets passes EntityRoute are changed, and only when the decoded target is
    /// missing or still carries RawId. Errors are reported and swallowed, leaving the event as
    /// decoded.
    /// </summary>
    private static void AfterRead(Bolt.Event __result, DecodeState __state)
    {
        if (!__state.Active || __result == null) return;
        try
        {
            if (!Supported(__result)) return;
            if (__result.Reliability != ReliabilityModes.Unreliable ||
                !EntityRoute(__result.Targets)) return;
            var entity = __result.TargetEntity;
            if (entity != null && entity.NetworkId.PackedValue != _decode.RawId) return;
            if (TryResolve(_decode.RawId, __result, out var target))
                __result.TargetEntity = target._entity;
        }
        catch (Exception error) { Report(error); }
    }
    /// <summary>
    /// Restores the enclosing scope, or the default empty scope for an outermost read.
    /// </summary>
    private static void FinishRead(DecodeState __state)
    {
        if (__state.Active) _decode = __state.Parent;
    }

    /// <summary>
    /// Protection tracking runs first and on every call, so each Dispatch gets a scope even when
    /// the body is skipped. Returning false skips the native body. If any step throws, the event is
    /// not delivered, because its references may be half rewritten, and FinishDispatch frees its
    /// storage.
    /// </summary>
    private static bool BeforeDispatch(Bolt.Event __0, bool __runOriginal, out DispatchState __state)
    {
        __state = default;
        BeforeProtectionDispatch(__0, __runOriginal, out __state.Protection);
        if (!__runOriginal) return false;
        if (__0 != null && RewritingReferences.Contains(__0.Pointer)) return false;
        if (Environment.CurrentManagedThreadId != _thread || __0 == null) return true;
        try
        {
            // Rejected world requests are dropped, and their storage is freed in FinishDispatch.
            if (PlayerInventoryEnforcement.RejectNativeWorldRequest(__0))
            {
                __state.ReleaseStorage = true;
                return false;
            }
            if (Routes.Count == 0 || !Supported(__0)) return true;
            var entity = __0.TargetEntity;
            if (entity != null && TryResolve(entity.NetworkId.PackedValue, __0, out var target))
                __0.TargetEntity = target._entity;
            RewriteEntityReferences(__0);
            return true;
        }
        catch (Exception error) { __state.ReleaseStorage = true; Report(error); return false; }
    }
    /// <summary>
    /// The protection scope is closed in the finally, so a FreeStorage failure cannot leave the
    /// dispatch token stack unbalanced.
    /// </summary>
    private static void FinishDispatch(Bolt.Event __0, DispatchState __state,
        bool __runOriginal, Exception __exception)
    {
        try
        {
            if (__state.ReleaseStorage)
                try { __0.FreeStorage(); }
                catch (Exception error) { Report(error); }
        }
        finally { FinishProtectionDispatch(__state.Protection, __runOriginal, __exception); }
    }
    /// <summary>
    /// Only the exception type name is logged, and any failure while logging is swallowed.
    /// </summary>
    private static void Report(Exception error)
    {
        if (_reported) return;
        _reported = true;
        try { RuntimeEntryPoint.LogSource?.LogWarning(
            "Completed player event routing failed (" + error.GetType().Name +
            "); no mixed-identity dispatch was accepted. Further failures are suppressed."); }
        catch (Exception) { }
    }
    /// <summary>
    /// True for every event class in ReferenceSchemas, including classes with no entity fields.
    /// </summary>
    private static bool Supported(Bolt.Event value) => TryReadReferenceSchema(value, out _);
    /// <summary>
    /// Only these odd values from 1 to 13 allow decode-time retargeting; any other value, such as
    /// 4, leaves the event untouched.
    /// </summary>
    private static bool EntityRoute(int targets) => targets is 1 or 3 or 5 or 7 or 9 or 11 or 13;
    /// <summary>
    /// For a server bridge, a null RaisedBy passes, and otherwise the source session must be
    /// current. Other routes need RaisedBy to be the session peer's exact connection pointer and
    /// id. The session's current target must then carry NewId: with route 42 to 77, a target
    /// reporting 78 returns false.
    /// </summary>
    private static bool TryResolve(ulong oldId, Bolt.Event value, out BoltEntity target)
    {
        target = null;
        if (oldId == 0 || !Routes.TryGetValue(oldId, out var route) || route.Disposed
            || !route.Session.Peer.IsCurrent || route.Bridge?.IsDisposed == true) return false;
        var packet = value.RaisedBy;
        if (route.Bridge?.IsServer == true
            ? packet != null && ServerSessions.ResolveSource(packet)?.IsCurrent != true
            : packet == null || packet.WasCollected || packet.Pointer != route.Session.Peer.ConnectionPointer
              || packet.ConnectionId != route.Session.Peer.ConnectionId) return false;
        var resolved = route.Bridge == null
            ? route.Session.TryReadCompletedPlayerReplica(out target, out _)
            : route.Session.TryReadPlayerBridgeTarget(out target, out _);
        // The implicit bool check on the entity rejects destroyed Unity objects before networkId
        // is read.
        return resolved && target &&
               target.networkId.PackedValue == route.NewId;
    }

    /// <summary>
    /// Scans every concrete Event subclass in the assembly that holds HitPlayer. Running the class
    /// constructor fills the IL2CPP class pointer store that is read next. A property Target must
    /// have a matching GetTargetNetworkIdValue method. Any incomplete class throws, so Install
    /// fails as a whole. The prepared flag is set only at the end, so a failed pass is redone from
    /// a cleared map.
    /// </summary>
    private static void PrepareReferenceSchemas()
    {
        if (_referenceSchemasPrepared) return;
        ReferenceSchemas.Clear();
        foreach (var candidate in typeof(HitPlayer).Assembly.GetTypes())
        {
            if (candidate.IsAbstract || candidate.ContainsGenericParameters
                || !candidate.IsSubclassOf(typeof(Event))) continue;
            RuntimeHelpers.RunClassConstructor(candidate.TypeHandle);
            var classStore = typeof(Il2CppInterop.Runtime.Il2CppClassPointerStore<>)
                .MakeGenericType(candidate)
                .GetField("NativeClassPtr", BindingFlags.Static | BindingFlags.Public)
                ?.GetValue(null);
            if (classStore is not nint classPointer || classPointer == IntPtr.Zero)
                throw new InvalidOperationException(
                    "Generated event native class is unavailable: " + candidate.FullName);
            var constructor = candidate.GetConstructor(new[] { typeof(nint) })
                              ?? throw new MissingMethodException(candidate.FullName, ".ctor(IntPtr)");
            var references = new List<EntityReference>();
            foreach (var property in candidate.GetProperties(DeclaredPayload))
            {
                if (property.PropertyType != typeof(BoltEntity) ||
                    property.GetIndexParameters().Length != 0)
                    continue;
                var read = candidate.GetMethod(
                    "Get" + property.Name + "NetworkIdValue", DeclaredPayload,
                    null, Type.EmptyTypes, null);
                var write = property.GetSetMethod();
                if (read == null || read.IsStatic || read.ContainsGenericParameters
                    || read.ReturnType != typeof(NetworkId)
                    || write == null || write.IsStatic || write.ReturnType != typeof(void))
                    throw new InvalidOperationException(
                        "Generated event entity field is incomplete: " +
                        candidate.FullName + "." + property.Name);
                references.Add(new EntityReference(candidate, read, write));
            }
            // Dictionary.Add throws if two managed types report the same native class pointer.
            ReferenceSchemas.Add(classPointer, new EventReferences(
                references.Count == 0 ? null : CompileWrap(constructor), references.ToArray()));
        }
        _referenceSchemasPrepared = true;
    }

    /// <summary>
    /// Refuses collected wrappers and null pointers before asking IL2CPP for the object's class.
    /// </summary>
    private static bool TryReadReferenceSchema(Bolt.Event value, out EventReferences schema)
    {
        schema = null;
        return value != null && !value.WasCollected && value.Pointer != IntPtr.Zero &&
            ReferenceSchemas.TryGetValue(Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(value.Pointer),
                out schema);
    }

    /// <summary>
    /// Works in three passes. It first reads every field and computes replacements, with 0 meaning
    /// leave alone. It then rechecks and writes each replaced field and reads it back. Finally it
    /// checks the whole payload. For example, fields [42, 5] with route 42 to 77 give replacements
    /// [77, 0], and the final pass expects [77, 5].
    /// </summary>
    private static void RewriteEntityReferences(Bolt.Event value)
    {
        if (!TryReadReferenceSchema(value, out var schema) || schema.Fields.Length == 0) return;
        // HashSet.Add returns false when this pointer is already being rewritten, which is treated
        // as reentry.
        if (!RewritingReferences.Add(value.Pointer))
            throw new InvalidOperationException("Player event reference repair reentered the same native event.");
        try
        {
            Span<ulong> original = stackalloc ulong[schema.Fields.Length];
            Span<ulong> replacement = stackalloc ulong[schema.Fields.Length];
            var payload = schema.Wrap(value.Pointer);
            for (var index = 0; index < schema.Fields.Length; index++)
            {
                original[index] = schema.Fields[index].Read(payload).PackedValue;
                replacement[index] = TryResolve(original[index], value, out var target)
                    ? target.networkId.PackedValue : 0;
            }
            for (var index = 0; index < schema.Fields.Length; index++)
            {
                if (replacement[index] == 0) continue;
                var field = schema.Fields[index];
                // The original id and its resolution are checked again just before writing,
                // because an earlier setter call may have changed the payload or the route state.
                if (field.Read(payload).PackedValue != original[index] ||
                    !TryResolve(original[index], value, out var target) ||
                    target.networkId.PackedValue != replacement[index])
                    throw new InvalidOperationException("Player event reference changed before repair.");
                field.Write(payload, target);
                if (field.Read(payload).PackedValue != replacement[index])
                    throw new InvalidOperationException(
                        "Player event reference repair did not retain the replacement identity.");
            }
            // A vendor setter may rewrite its primary entity and leave related
            // cohort references unchanged; never accept that mixed payload.
            for (var index = 0; index < schema.Fields.Length; index++)
                if (schema.Fields[index].Read(payload).PackedValue !=
                    (replacement[index] == 0 ? original[index] : replacement[index]))
                    throw new InvalidOperationException(
                        "A native event setter changed another payload identity.");
        }
        finally { RewritingReferences.Remove(value.Pointer); }
    }

    /// <summary>
    /// Builds a new managed wrapper around a raw pointer through the type's (IntPtr) constructor,
    /// giving the concrete type that EntityReference casts to.
    /// </summary>
    private static Func<nint, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase> CompileWrap(
        ConstructorInfo constructor)
    {
        var pointer = Expression.Parameter(typeof(nint), "pointer");
        return Expression.Lambda<Func<nint, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase>>(
            Expression.New(constructor, pointer), pointer).Compile();
    }

    /// <summary>
    /// Cutoff of the native dispatch queue taken for one local player entity. Pending holds
    /// captured events keyed by pointer, and NextOrdinal is the queue position the next accepted
    /// dispatch must have. Failure keeps the first failure and makes admission Rejected for good.
    /// </summary>
    internal sealed class ProtectionLease : IDisposable
    {
        private readonly BoltEntity _original;
        private readonly nint _originalPointer;
        private readonly nint _attachmentPointer;
        private readonly nint _rootPointer;
        private readonly ulong _networkId;
        internal readonly Dictionary<nint, ProtectionEvent> Pending = [];
        internal nint QueuePointer;
        internal int NextOrdinal;
        internal bool Disposed;
        internal string Failure;

        /// <summary>
        /// When the entity is missing or destroyed, the pointers and id stay zero, so
        /// OriginalMatches is false and TryBeginProtection refuses.
        /// </summary>
        internal ProtectionLease(BoltEntity original)
        {
            _original = original;
            if (original == null || original.WasCollected || !original) return;
            _originalPointer = original.Pointer;
            _attachmentPointer = original._entity?.Pointer ?? IntPtr.Zero;
            _rootPointer = original.gameObject?.Pointer ?? IntPtr.Zero;
            _networkId = original.networkId.PackedValue;
        }

        /// <summary>
        /// True only inside a dispatch of a captured event that BeforeProtectionDispatch accepted
        /// in order for this still-active lease.
        /// </summary>
        internal bool IsDispatchingAcceptedEvent => !Disposed && IsSelected &&
            ReferenceEquals(_protection, this) && ReferenceEquals(_protectionDispatchLease, this) &&
            _protectionDispatchEvent != null;
        /// <summary>
        /// The pump depth and dispatch token are per-thread, so this reflects callbacks on the game
        /// thread only.
        /// </summary>
        internal bool CanRelease => Environment.CurrentManagedThreadId == _thread &&
            (Disposed || (!_protectionCapturing && _protectionPumpDepth == 0 &&
                          _protectionDispatchToken == 0));
        /// <summary>
        /// Returns Rejected for a disposed or inactive lease, for faulted protection, or for a
        /// failed lease. It returns Pending while captured events remain or a pump or dispatch is
        /// on the stack, and Ready once all have drained. Read errors become a lasting failure.
        /// </summary>
        internal BoltMigrationAdmission ReadAdmission(out string detail)
        {
            detail = Failure ?? "Native event cohort requires its active selected game-thread lease.";
            if (Disposed || !ReferenceEquals(_protection, this) || !IsProtectionSelected ||
                Failure != null) return BoltMigrationAdmission.Rejected;
            try
            {
                if (!OriginalMatches() || !ProtectionQueueMatches(QueuePointer))
                {
                    Fail("The captured player attachment or native dispatcher queue was replaced.");
                    detail = Failure;
                    return BoltMigrationAdmission.Rejected;
                }
                if (Pending.Count != 0 || _protectionDispatchToken != 0 || _protectionPumpDepth != 0)
                {
                    detail = "Waiting for " + Pending.Count +
                        " pre-cutoff native events and the current dispatch callback stack.";
                    return BoltMigrationAdmission.Pending;
                }
                detail = "All captured native dispatches returned normally; native action continuations require separate admission.";
                return BoltMigrationAdmission.Ready;
            }
            catch (Exception error)
            {
                Fail("Native event cohort admission is unreadable (" + error.GetType().Name + ").");
                detail = Failure;
                return BoltMigrationAdmission.Rejected;
            }
        }

        /// <summary>
        /// Compares every captured pointer and the network id with the live entity and with the
        /// current local player. The entity must still be attached, owned and of the PlayerNetwork
        /// prefab.
        /// </summary>
        internal bool OriginalMatches() => _original != null && !_original.WasCollected && _original &&
            _originalPointer != IntPtr.Zero &&
            _attachmentPointer != IntPtr.Zero && _networkId != 0 &&
            _original.Pointer == _originalPointer && _original.isAttached && _original.isOwner &&
            _original.prefabId == BoltPrefabs.PlayerNetwork &&
            _original._entity?.Pointer == _attachmentPointer &&
            _original.networkId.PackedValue == _networkId &&
            _original.gameObject?.Pointer == _rootPointer &&
            TheForest.Utils.LocalPlayer.Entity?.Pointer == _originalPointer &&
            TheForest.Utils.LocalPlayer.GameObject?.Pointer == _rootPointer;

        /// <summary>
        /// Keeps only the first failure message.
        /// </summary>
        internal void Fail(string detail)
        {
            if (Failure == null) Failure = detail;
        }

        internal void ReleaseRoots()
        {
            foreach (var value in Pending.Values) value.ReleaseRoot();
        }

        /// <summary>
        /// Throws while capture, a pump or a dispatch is in progress, and otherwise frees every
        /// remaining GC root before marking itself disposed.
        /// </summary>
        public void Dispose()
        {
            if (Environment.CurrentManagedThreadId != _thread)
                throw new InvalidOperationException("Release native event protection on its game thread.");
            if (Disposed) return;
            if (!CanRelease) throw new InvalidOperationException(
                "Wait for native event callbacks before releasing their cohort.");
            ReleaseRoots();
            Pending.Clear();
            Disposed = true;
            if (ReferenceEquals(_protection, this)) _protection = null;
        }
    }

    /// <summary>
    /// Snapshot of one queued native event: its class, several words read at fixed offsets of the
    /// native object, and the packed id of each entity payload field. It also holds a GC handle
    /// that keeps the object alive until its dispatch starts or the lease releases it.
    /// </summary>
    internal sealed class ProtectionEvent
    {
        internal readonly nint Pointer;
        internal readonly int Ordinal;
        private readonly nint _class, _storage, _target, _targetConnection,
            _sourceConnection, _meta;
        private readonly int _targets;
        private readonly EventReferences _schema;
        private readonly ulong[] _references;
        private nint _root;
        internal bool Dispatching;

        internal ProtectionEvent(Bolt.Event value, int ordinal)
        {
            // At most 64 entity fields are accepted per captured event.
            if (!TryReadReferenceSchema(value, out var schema) || schema.Fields.Length > 64)
                throw new InvalidOperationException("Queued event has an unqualified or oversized entity payload schema.");
            Pointer = value.Pointer; Ordinal = ordinal;
            _class = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(Pointer);
            _storage = System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x40);
            _targets = System.Runtime.InteropServices.Marshal.ReadInt32(Pointer, 0x50);
            _target = System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x58);
            _targetConnection = System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x60);
            _sourceConnection = System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x68);
            _meta = System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x70);
            if (_storage == IntPtr.Zero || _meta == IntPtr.Zero)
                throw new InvalidOperationException("Queued native event has no live storage or metadata.");
            _schema = schema;
            _references = new ulong[schema.Fields.Length];
            if (_references.Length != 0)
            {
                var payload = schema.Wrap(Pointer);
                for (var index = 0; index < _references.Length; index++)
                    _references[index] = schema.Fields[index].Read(payload).PackedValue;
            }
            // The second argument is false, so the handle is strong but not pinned; zero means
            // rooting failed.
            _root = Il2CppInterop.Runtime.IL2CPP.il2cpp_gchandle_new(Pointer, false);
            if (_root == 0) throw new InvalidOperationException("Native queued event could not be rooted.");
        }
        /// <summary>
        /// True only if the pointer, the handle target, the class, every recorded header word and
        /// every entity field id still equal the captured values.
        /// </summary>
        internal bool Matches(Bolt.Event value)
        {
            if (value == null || value.WasCollected || value.Pointer != Pointer ||
                _root == 0 || Il2CppInterop.Runtime.IL2CPP.il2cpp_gchandle_get_target(_root) != Pointer ||
                Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(Pointer) != _class ||
                System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x40) != _storage ||
                System.Runtime.InteropServices.Marshal.ReadInt32(Pointer, 0x50) != _targets ||
                System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x58) != _target ||
                System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x60) != _targetConnection ||
                System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x68) != _sourceConnection ||
                System.Runtime.InteropServices.Marshal.ReadIntPtr(Pointer, 0x70) != _meta)
                return false;
            if (_references.Length == 0) return true;
            var payload = _schema.Wrap(Pointer);
            for (var index = 0; index < _references.Length; index++)
                if (_schema.Fields[index].Read(payload).PackedValue != _references[index])
                    return false;
            return true;
        }
        /// <summary>
        /// Zeroing the handle makes a second call a no-op.
        /// </summary>
        internal void ReleaseRoot()
        {
            if (_root == 0) return;
            Il2CppInterop.Runtime.IL2CPP.il2cpp_gchandle_free(_root);
            _root = 0;
        }
    }

    /// <summary>
    /// Requires InstallProtection to have finished, the routing hooks to be selected on this
    /// thread, and no global fault.
    /// </summary>
    internal static bool IsProtectionSelected => _protectionPrepared &&
        IsSelected && Volatile.Read(in _protectionFault) == null;

    /// <summary>
    /// Refuses while a lease exists or a capture, pump or dispatch is in progress. The capturing
    /// flag makes any dispatch or pump during capture fault protection. In the finally, capture
    /// ends and the roots of a lease that was never handed out are freed.
    /// </summary>
    internal static bool TryBeginProtection(BoltEntity exactOriginal,
        out ProtectionLease lease, out string detail)
    {
        lease = null;
        detail = "Native event cohort capture requires the selected game-thread hooks and no existing lease.";
        if (!IsProtectionSelected || _protection != null || _protectionCapturing) return false;
        if (_protectionPumpDepth != 0 || _protectionDispatchToken != 0)
        {
            detail = "Wait for the active native event pump and its callbacks before capturing the cutoff.";
            return false;
        }
        ProtectionLease candidate = null;
        _protectionCapturing = true;
        try
        {
            candidate = new ProtectionLease(exactOriginal);
            if (!candidate.OriginalMatches())
            {
                detail = "The exact retained local PlayerNetwork attachment is unavailable.";
                return false;
            }
            CaptureProtectionQueue(candidate);
            // The source and the fault state are checked again after capture, because capture runs
            // native property reads.
            if (!IsProtectionSelected || !candidate.OriginalMatches())
                throw new InvalidOperationException("The source or dispatcher changed during cutoff capture.");
            _protection = candidate;
            lease = candidate;
            detail = "Captured " + candidate.Pending.Count +
                " native queued events; dispatch and storage remain entirely native-owned.";
            return true;
        }
        catch (Exception error)
        {
            detail = "Native event cutoff capture refused: " + error.Message;
            return false;
        }
        finally
        {
            _protectionCapturing = false;
            if (lease == null) candidate?.ReleaseRoots();
        }
    }

    /// <summary>
    /// Throws while any lease or callback scope remains. It clears the installed flag and the
    /// fault, and resets the token sequence only for the calling thread.
    /// </summary>
    internal static void ReleaseProtectionAfterStop()
    {
        if (_protection != null || _protectionCapturing || _protectionPumpDepth != 0
            || _protectionDispatchToken != 0)
            throw new InvalidOperationException("Native event protection still owns a lease or callback scope.");
        _protectionPrepared = false;
        Volatile.Write(ref _protectionFault, null);
        _protectionDispatchSequence = 0;
    }

    /// <summary>
    /// Only DispatchAllEvents is patched here. The other qualify results are discarded, and the
    /// prepared flag is set only after every call returns.
    /// </summary>
    internal static void InstallProtection(Harmony harmony,
        Func<Type, string, int, bool, Type, Type[], MethodInfo> qualify)
    {
        if (_protectionPrepared) throw new InvalidOperationException("Native event protection is already installed.");
        PrepareReferenceSchemas();
        qualify(typeof(EventDispatcher), "Enqueue", 0x0094D2D0, true, typeof(void), new[] { typeof(Event) });
        qualify(typeof(EventDispatcher), "Received", 0x0094D350, true, typeof(void), new[] { typeof(Event) });
        qualify(typeof(Event), "Send", 0x0094ADA0, false, typeof(void), Type.EmptyTypes);
        qualify(typeof(EventDispatcher), "Dispatch", 0x0094D560, true, typeof(void), new[] { typeof(Event) });
        var pump = qualify(typeof(EventDispatcher), "DispatchAllEvents", 0x0094D4A0, true, typeof(void), Type.EmptyTypes);
        qualify(typeof(BoltCore), "Poll", 0x007B77F0, true, typeof(void), Type.EmptyTypes);
        BoltNativeLayout.Qualify();
        harmony.Patch(pump, Hook(nameof(BeforeProtectionPump)),
            finalizer: Hook(nameof(FinishProtectionPump)));
        _protectionPrepared = true;
    }

    /// <summary>
    /// The queue must still be the same live native object whose pointer the lease recorded.
    /// </summary>
    private static bool ProtectionQueueMatches(nint pointer)
    {
        var queue = EventDispatcher._dispatchQueue;
        return queue != null && !queue.WasCollected && queue.Pointer == pointer;
    }

    /// <summary>
    /// Reads the native Queue&lt;Event&gt; ring buffer directly. For capacity 8, head 6 and count
    /// 3, the tail must be 1, and slots 6, 7 and 0 get ordinals 0, 1 and 2. A second pass after the
    /// version and layout recheck confirms every captured event still matches in place.
    /// </summary>
    private static void CaptureProtectionQueue(ProtectionLease lease)
    {
        var queue = EventDispatcher._dispatchQueue;
        if (queue == null || queue.WasCollected ||
            Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(queue.Pointer) !=
            Il2CppInterop.Runtime.Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.Queue<Event>>.NativeClassPtr)
            throw new InvalidOperationException("The exact native dispatch queue is unavailable.");
        lease.QueuePointer = queue.Pointer;
        var version = queue._version;
        var count = queue._size;
        var head = queue._head;
        var tail = queue._tail;
        var array = queue._array;
        // These bounds checks run before any slot is indexed, so a malformed header cannot cause
        // an out-of-range read.
        if (array == null || array.WasCollected || count < 0 || count > MaximumProtectionEvents ||
            count > array.Length || head < 0 || tail < 0 ||
            (array.Length == 0 ? count != 0 || head != 0 || tail != 0 :
             head >= array.Length || tail >= array.Length ||
             (((long)head + count) % array.Length) != tail))
            throw new InvalidOperationException("The native dispatch queue is invalid or exceeds the bounded capture size.");
        for (var ordinal = 0; ordinal < count; ordinal++)
        {
            if (_protectionFault != null) throw new InvalidOperationException(_protectionFault);
            var value = array[(int)(((long)head + ordinal) % array.Length)];
            if (value == null || value.WasCollected || lease.Pending.ContainsKey(value.Pointer))
                throw new InvalidOperationException("Queued event identity is null or duplicated.");
            var captured = new ProtectionEvent(value, ordinal);
            // If adding fails, the new root is freed here; roots already added are freed by
            // TryBeginProtection's finally.
            try { lease.Pending.Add(captured.Pointer, captured); }
            catch { captured.ReleaseRoot(); throw; }
        }
        if (!ProtectionQueueMatches(lease.QueuePointer) || queue._version != version || queue._size != count ||
            queue._head != head || queue._tail != tail || queue._array?.Pointer != array.Pointer)
            throw new InvalidOperationException("Native queue changed while capturing its cutoff.");
        for (var ordinal = 0; ordinal < count; ordinal++)
        {
            if (_protectionFault != null) throw new InvalidOperationException(_protectionFault);
            var value = array[(int)(((long)head + ordinal) % array.Length)];
            if (value == null || !lease.Pending.TryGetValue(value.Pointer, out var captured) ||
                captured.Ordinal != ordinal || !captured.Matches(value))
                throw new InvalidOperationException("Native event identity changed while capturing its cutoff.");
        }
        // A changed version at the end means the queue was modified during the verify pass.
        if (_protectionFault != null || queue._version != version)
            throw new InvalidOperationException("Native dispatch reentered cutoff capture.");
    }

    /// <summary>
    /// Pushes a scope with a fresh token for every game-thread dispatch, captured or not. An
    /// off-thread dispatch only faults protection and pushes nothing. A captured event must arrive
    /// with its body running, at NextOrdinal, from the same queue and unchanged, or the lease
    /// fails. For example, dispatching ordinal 1 before 0 fails.
    /// </summary>
    internal static void BeforeProtectionDispatch(Bolt.Event value, bool runOriginal,
        out ProtectionDispatchState state)
    {
        state = default;
        if (!_protectionPrepared) return;
        if (Environment.CurrentManagedThreadId != _thread)
        {
            FaultProtection("Native event dispatch ran outside the selected game thread.");
            return;
        }
        if (_protectionCapturing)
            FaultProtection("Native dispatch reentered event cutoff capture.");
        if (_protectionDispatchSequence == long.MaxValue)
        {
            FaultProtection("Native event dispatch scope identity exhausted.");
            return;
        }
        state = new ProtectionDispatchState
        {
            Token = ++_protectionDispatchSequence, ParentToken = _protectionDispatchToken,
            ParentLease = _protectionDispatchLease, ParentEvent = _protectionDispatchEvent,
            Lease = _protection,
        };
        _protectionDispatchToken = state.Token;
        _protectionDispatchLease = state.Lease;
        _protectionDispatchEvent = null;
        var lease = state.Lease;
        if (lease == null || lease.Disposed || value == null) return;
        ProtectionEvent candidate = null;
        try
        {
            if (!lease.Pending.TryGetValue(value.Pointer, out candidate)) return;
            if (candidate.Dispatching)
            {
                lease.Fail("The same native cohort event reentered dispatch before completion.");
                return;
            }
            state.Event = candidate;
            candidate.Dispatching = true;
            if (!runOriginal || candidate.Ordinal != lease.NextOrdinal ||
                !ProtectionQueueMatches(lease.QueuePointer) || !candidate.Matches(value))
            {
                lease.Fail("A native cohort dispatch was skipped, reordered or changed identity before its body.");
                return;
            }
            lease.NextOrdinal++;
            _protectionDispatchEvent = candidate;
        }
        catch (Exception error) { lease.Fail("Native cohort dispatch identity is unreadable (" + error.GetType().Name + ")."); }
        finally { if (ReferenceEquals(state.Event, candidate)) candidate?.ReleaseRoot(); }
    }

    /// <summary>
    /// A token mismatch means finalizers ran out of order; protection faults globally and the
    /// per-thread scope is left as it is. Otherwise the event leaves Pending even when it failed,
    /// and the parent scope is restored.
    /// </summary>
    internal static void FinishProtectionDispatch(ProtectionDispatchState state,
        bool runOriginal, Exception error)
    {
        if (state.Token == 0) return;
        if (Environment.CurrentManagedThreadId != _thread || _protectionDispatchToken != state.Token)
        {
            FaultProtection("Native event finalizers did not unwind in exact scope order.");
            return;
        }
        try
        {
            if (state.Event != null)
            {
                if (!runOriginal || error != null)
                    state.Lease.Fail("A captured native dispatch did not complete its original body normally.");
                state.Lease.Pending.Remove(state.Event.Pointer);
                state.Event.Dispatching = false;
            }
        }
        finally
        {
            _protectionDispatchToken = state.ParentToken;
            _protectionDispatchLease = state.ParentLease;
            _protectionDispatchEvent = state.ParentEvent;
        }
    }

    /// <summary>
    /// __state is true only when the depth was raised, so the finalizer lowers it exactly once per
    /// counted pump.
    /// </summary>
    private static void BeforeProtectionPump(out bool __state)
    {
        __state = false;
        if (!_protectionPrepared) return;
        if (Environment.CurrentManagedThreadId != _thread)
        {
            FaultProtection("The native event pump ran outside the selected game thread.");
            return;
        }
        if (_protectionCapturing)
            FaultProtection("The native event pump reentered cutoff capture.");
        _protectionPumpDepth++;
        __state = true;
    }

    private static void FinishProtectionPump(bool __state, Exception __exception)
    {
        if (!__state) return;
        // A pump that threw marks the active lease failed.
        if (__exception != null) _protection?.Fail("Native event pump did not complete normally.");
        _protectionPumpDepth--;
    }

    /// <summary>
    /// Uses an atomic first-writer-wins update because dispatch and pump hooks can call it from
    /// other threads.
    /// </summary>
    private static void FaultProtection(string detail)
    {
        Interlocked.CompareExchange(ref _protectionFault, detail, null);
    }
}
