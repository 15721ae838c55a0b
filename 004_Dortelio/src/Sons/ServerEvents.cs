/*
 * Lets server-side handlers inspect and reject incoming Bolt events before delivery. Subscriptions
 * are kept as a copy-on-write array of single delegates, which Route reads without locking.
 * InstallHarmonyPatches runs once: it checks support and the game build, catalogs event schemas by
 * name, records the owner thread and registers the events dispatch route, then publishes the
 * outcome as State. For each event, Route builds a BoltEventRequest snapshot and runs the handlers
 * in order until one rejects. It then re-checks that the native event still matches the snapshot,
 * and any exception blocks delivery. The request is closed afterwards, so a kept reference can no
 * longer read or reject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bolt;
using Il2CppInterop.Runtime;
using Dortelio.Loader;

namespace Dortelio.Sons;

/// <summary>
/// Common pre-routing policy for incoming game events on the server.
/// Handlers may inspect and reject an event before it is delivered.
/// </summary>
public static class ServerEvents
{
    /// <summary>
    /// Key under which SetState publishes each new state through Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverEvents";

    /// <summary>
    /// Serializes add and remove so concurrent subscriptions cannot overwrite each other's array;
    /// Route never takes it.
    /// </summary>
    private static readonly object HandlerLock = new();
    /// <summary>
    /// Holds single-target delegates in subscription order. The array is replaced, never mutated,
    /// so a reader's snapshot stays stable.
    /// </summary>
    private static Action<BoltEventRequest>?[] _handlers =
        Array.Empty<Action<BoltEventRequest>>();

    public static event Action<BoltEventRequest>? Receiving
    {
        add
        {
            if (value is null)
            {
                return;
            }

            lock (HandlerLock)
            {
                // The array is folded back into a multicast delegate so += and -= follow normal
                // delegate rules.
                Action<BoltEventRequest>? current = null;

                foreach (Action<BoltEventRequest>? handler in _handlers)
                {
                    current += handler;
                }

                current += value;
                PublishHandlers(current);
            }
        }
        remove
        {
            if (value is null)
            {
                return;
            }

            lock (HandlerLock)
            {
                Action<BoltEventRequest>? current = null;

                foreach (Action<BoltEventRequest>? handler in _handlers)
                {
                    current += handler;
                }

                // Removal drops the last matching occurrence: [A, B, A] minus A leaves [A, B].
                current -= value;
                PublishHandlers(current);
            }
        }
    }

    private static void PublishHandlers(Action<BoltEventRequest>? combined)
    {
        // The invocation list is flattened, so a multicast value becomes several entries. A null
        // combination yields an empty array.
        Delegate[]? delegates = combined?.GetInvocationList();
        Action<BoltEventRequest>[] handlers = delegates is null
            ? Array.Empty<Action<BoltEventRequest>>()
            : new Action<BoltEventRequest>[delegates.Length];

        for (int i = 0; i < handlers.Length; i++)
        {
            handlers[i] = (Action<BoltEventRequest>)delegates![i];
        }

        // The array is fully filled before it is published, so Route never sees a partly built
        // list.
        Volatile.Write(ref _handlers, handlers);
    }

    /// <summary>
    /// Cached per native class: the full name, plus a schema only when one matched that class.
    /// </summary>
    private sealed record EventClass(
        string Name,
        BoltEventSchema? Schema);

    private static readonly Dictionary<nint, EventClass> Classes = new();
    private static readonly Dictionary<string, BoltEventSchema> Schemas = new(
        StringComparer.Ordinal);
    private static IReadOnlyList<BoltEventSchema> _catalog =
        Array.Empty<BoltEventSchema>();
    private static BoltEventHookState _state =
        new(
            BoltEventHookStatus.NotAttempted,
            "The common event policy has not been registered.");
    /// <summary>
    /// Once the cache holds this many classes, a new class is resolved again on every event and not
    /// stored.
    /// </summary>
    private const int MaxCachedClasses = 1024;
    /// <summary>
    /// Set to 1 by the first call, so later calls return at once, even after a Disabled or Failed
    /// result.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Route throws when it runs on any other thread, which also keeps the unlocked dictionaries
    /// single-threaded.
    /// </summary>
    private static int _ownerThread;
    /// <summary>
    /// Makes sure only the first failure is logged.
    /// </summary>
    private static int _reportedFailure;

    public static BoltEventHookState State
        => Volatile.Read(ref _state);

    public static IReadOnlyList<BoltEventSchema> KnownEventSchemas
        => Volatile.Read(ref _catalog);

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string>? warning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        if (support is null || !support.SafeForHarmonyPatches)
        {
            SetState(
                BoltEventHookStatus.Disabled,
                "The common event policy requires Harmony support and a recognized game build.");
            return;
        }

        try
        {
            if (!GameBuild.SupportsServerCore)
            {
                SetState(
                    BoltEventHookStatus.Disabled,
                    "The common event policy is not qualified for this native game build.");
                return;
            }

            _ownerThread = Environment.CurrentManagedThreadId;
            var discoveredSchemas = new List<BoltEventSchema>();

            // This assembly is inspected, not instantiated.
            foreach (Type candidate in typeof(HitPlayer).Assembly.GetTypes())
            {
                if (candidate.IsAbstract || !candidate.IsSubclassOf(typeof(Event)))
                {
                    continue;
                }

                BoltEventSchema schema = BoltEventSchema.Create(candidate);
                // A duplicate event name makes Add throw, which the catch turns into a Failed
                // state.
                Schemas.Add(schema.Name, schema);
                discoveredSchemas.Add(schema);
            }

            // Ordinal name order gives KnownEventSchemas a stable order.
            discoveredSchemas.Sort(
                (left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));
            Volatile.Write(ref _catalog, discoveredSchemas.AsReadOnly());

            ServerDispatchGate.Register(DispatchRoute.Events);

            SetState(
                BoltEventHookStatus.Installed,
                "Common pre-routing policy registered; native delivery and rejection require multiplayer qualification.");
        }
        catch (Exception error)
        {
            SetState(
                BoltEventHookStatus.Failed,
                "Common event policy registration failed; callbacks are inactive.");
            // Undoes the route registration in case the failure came after it.
            ServerDispatchGate.Remove(DispatchRoute.Events);
            warning?.Invoke(
                "Common event policy registration failed: " + error);
        }
    }

    /// <summary>
    /// Returns true to let delivery go on and false to block it. Scope is set only once a
    /// server-side event has been retained.
    /// </summary>
    internal static bool Route(Event source, out ServerDispatchGate.DispatchScope? scope)
    {
        scope = null;
        Action<BoltEventRequest>?[] handlers = Volatile.Read(ref _handlers);

        // With no handlers, or an install that did not succeed, events pass untouched and no scope
        // is created.
        if (handlers.Length == 0 || State.Status != BoltEventHookStatus.Installed)
        {
            return true;
        }

        BoltEventRequest? request = null;

        try
        {
            // Only a running server filters events. Clients and offline play pass through.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                return true;
            }

            // A null scope from the gate blocks the event.
            scope = ServerDispatchGate.Retain(source);

            if (scope is null)
            {
                return false;
            }

            if (Environment.CurrentManagedThreadId != _ownerThread)
            {
                throw new InvalidOperationException(
                    "Common event policy called outside the game thread.");
            }

            // The native class pointer keys the cache, so the name lookup and the schema match run
            // once per class.
            IntPtr classPointer = IL2CPP.il2cpp_object_get_class(source.Pointer);

            if (!Classes.TryGetValue(classPointer, out EventClass? eventClass))
            {
                string nativeName = source.GetIl2CppType().FullName;
                Schemas.TryGetValue(nativeName, out BoltEventSchema? schema);

                // A schema is only used when it matches the native class.
                if (schema is not null
                    && !schema.MatchesNativeClass(classPointer))
                {
                    schema = null;
                }

                // The name is kept even without a schema. Handlers then see the event, but
                // TryReadField reports UnknownEventType.
                eventClass = new EventClass(nativeName, schema);

                if (Classes.Count < MaxCachedClasses)
                {
                    Classes.Add(classPointer, eventClass);
                }
            }

            request = new BoltEventRequest(
                source,
                eventClass.Name,
                eventClass.Schema);

            foreach (Action<BoltEventRequest>? handler in handlers)
            {
                // The first rejection stops the loop, so later handlers never see that event. A
                // handler exception is caught below and also blocks it.
                handler!(request);

                if (request.IsRejected)
                {
                    return false;
                }
            }

            // Re-check the native object, server state, and identifiers
            // before letting delivery continue.
            if (!request.MatchesCurrentContext())
            {
                return false;
            }

            // Rejected is cleared only on this path. Every earlier exit leaves the scope as Retain
            // produced it.
            scope.Rejected = false;
            return true;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return false;
        }
        finally
        {
            // Closing in finally covers the pass, reject and exception paths alike.
            request?.Close();
        }
    }

    private static void SetState(BoltEventHookStatus status, string detail)
    {
        var state = new BoltEventHookState(status, detail);
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }

    /// <summary>
    /// Logs only the exception type, and only once per process. Logging errors are swallowed.
    /// </summary>
    internal static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Common event policy could not complete (" + error.GetType().FullName
                + "). Further failures will not be logged.");
        }
        catch (Exception)
        {
            // Logging must not alter a native return path.
        }
    }
}

/// <summary>
/// State of the common event policy and the delivery paths it covers.
/// </summary>
public sealed record BoltEventHookState(
    BoltEventHookStatus Status,
    string Detail)
{
    /// <summary>
    /// Only event dispatch is covered, and only when the status is Installed. Every other coverage
    /// flag is always false.
    /// </summary>
    public bool CoversEventDispatch
        => Status == BoltEventHookStatus.Installed;

    public bool CoversPacketDeserialization
        => false;

    public bool CoversEntityReplication
        => false;

    public bool CoversCommandReplication
        => false;

    public bool CoversBlobTransfers
        => false;

    public bool ProvesClientIntegrity
        => false;
}

/// <summary>
/// Request view of an incoming event, valid only during its callback. It
/// does not expose the native event.
/// </summary>
public sealed class BoltEventRequest
{
    /// <summary>
    /// Cleared by Close. Reject and TryReadField refuse to work once it is null.
    /// </summary>
    private Event? _source;
    private readonly int _thread;
    /// <summary>
    /// The native pointers seen at creation let TryReadField and MatchesCurrentContext detect when
    /// the wrapper now refers to different native objects.
    /// </summary>
    private readonly IntPtr _sourcePointer;
    private readonly IntPtr _storage;
    private readonly IntPtr _meta;
    private readonly IntPtr _sender;
    private readonly IntPtr _targetEntity;
    private readonly IntPtr _targetConnection;

    internal BoltEventRequest(
        Event source,
        string name,
        BoltEventSchema? schema)
    {
        _thread = Environment.CurrentManagedThreadId;
        _source = source;
        _sourcePointer = source.Pointer;
        _storage = source.storage?.Pointer ?? IntPtr.Zero;
        // A missing Meta throws; inside Route this blocks the event.
        Event_Meta meta = source.Meta
                          ?? throw new InvalidOperationException(
                              "An event has no protocol metadata.");
        _meta = meta.Pointer;
        EventTypeId = ((NetworkObj_Meta)meta).TypeId.Value;

        EventName = name;
        Schema = schema;
        RoutingTargets = source.Targets;
        Sequence = source.Sequence;
        Reliability = (int)source.Reliability;

        BoltConnection? sender = source.RaisedBy;
        _sender = sender?.Pointer ?? IntPtr.Zero;
        SourceConnectionId = sender?.ConnectionId;
        // A null RaisedBy means the server raised the event itself.
        Origin = sender is null
            ? BoltEventOrigin.ServerLocal
            : BoltEventOrigin.RemoteConnection;

        SourceSession = ServerSessions.ResolveSource(sender);

        Entity? targetEntity = source.TargetEntity;
        _targetEntity = targetEntity?.Pointer ?? IntPtr.Zero;
        RoutedEntityNetworkId = targetEntity?.NetworkId.PackedValue;

        BoltConnection? targetConnection = source.TargetConnection;
        _targetConnection = targetConnection?.Pointer ?? IntPtr.Zero;
        RoutedConnectionId = targetConnection?.ConnectionId;
    }

    public string EventName { get; }

    public int EventTypeId { get; }

    public uint Sequence { get; }

    public int Reliability { get; }

    public int RoutingTargets { get; }

    public BoltEventOrigin Origin { get; }

    public uint? SourceConnectionId { get; }

    public ServerSession? SourceSession { get; }

    public ulong? RoutedEntityNetworkId { get; }

    public uint? RoutedConnectionId { get; }

    public BoltEventSchema? Schema { get; }

    public bool IsRejected { get; private set; }

    /// <summary>
    /// Returns false after Close or off the creating thread, and IsRejected is then left unchanged.
    /// </summary>
    public bool Reject()
    {
        if (_source is null || Environment.CurrentManagedThreadId != _thread)
        {
            return false;
        }

        IsRejected = true;
        return true;
    }

    public bool TryReadField(
        string name,
        out object? value,
        out BoltFieldReadStatus status)
    {
        // Status is advanced before each gate, so a false result names the gate that failed. For
        // example, a call from another thread after the null check returns WrongThread.
        value = null;
        status = BoltFieldReadStatus.CallbackClosed;

        if (_source is null)
        {
            return false;
        }

        status = BoltFieldReadStatus.WrongThread;

        if (Environment.CurrentManagedThreadId != _thread)
        {
            return false;
        }

        status = BoltFieldReadStatus.UnknownEventType;

        if (Schema is null)
        {
            return false;
        }

        try
        {
            status = BoltFieldReadStatus.ContextChanged;

            // Fields are read only while the event, its storage and its metadata are the same
            // native objects seen at creation.
            if (_source.Pointer != _sourcePointer
                || (_source.storage?.Pointer ?? IntPtr.Zero) != _storage
                || (_source.Meta?.Pointer ?? IntPtr.Zero) != _meta)
            {
                return false;
            }

            // Schema.TryRead sets its own status on both success and failure.
            return Schema.TryRead(
                _source.Pointer,
                name,
                out value,
                out status);
        }
        catch (Exception)
        {
            status = BoltFieldReadStatus.Failed;
            return false;
        }
    }

    /// <summary>
    /// Compares every captured value with the live event. A source session, when present, must
    /// still be current and must resolve to the same object for the current sender.
    /// </summary>
    internal bool MatchesCurrentContext()
    {
        if (_source is null || !BoltNetwork.isRunning || !BoltNetwork.isServer)
        {
            return false;
        }

        BoltConnection? sender = _source.RaisedBy;
        Entity? targetEntity = _source.TargetEntity;
        BoltConnection? targetConnection = _source.TargetConnection;
        Event_Meta? meta = _source.Meta;

        return _source.Pointer == _sourcePointer
               && (_source.storage?.Pointer ?? IntPtr.Zero) == _storage
               && meta is not null
               && meta.Pointer == _meta
               && ((NetworkObj_Meta)meta).TypeId.Value == EventTypeId
               && _source.Targets == RoutingTargets
               && _source.Sequence == Sequence
               && (int)_source.Reliability == Reliability
               && (sender?.Pointer ?? IntPtr.Zero) == _sender
               && sender?.ConnectionId == SourceConnectionId
               && (targetEntity?.Pointer ?? IntPtr.Zero) == _targetEntity
               && targetEntity?.NetworkId.PackedValue == RoutedEntityNetworkId
               && (targetConnection?.Pointer ?? IntPtr.Zero)
                  == _targetConnection
               && targetConnection?.ConnectionId
                  == RoutedConnectionId
               && (SourceSession is null
                   || (SourceSession.IsCurrent
                       && ReferenceEquals(
                           SourceSession,
                           ServerSessions.ResolveSource(sender))));
    }

    /// <summary>
    /// After this, Reject and TryReadField return false and MatchesCurrentContext fails.
    /// </summary>
    internal void Close()
    {
        _source = null;
    }
}
