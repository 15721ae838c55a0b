/*
 * Puts a managed allow-or-reject step in front of every server-side ChangeIdObjectState event that
 * Bolt dispatches. InstallHarmonyPatches runs once, records the installing thread as the owner,
 * and adds a last-priority prefix to EventDispatcher.Dispatch, publishing its progress as an
 * immutable state object that is swapped atomically. BeforeDispatch keeps only events of that
 * native class, resolves the sender's session, and hands a NamedStateRequest to the Changing
 * handlers. It then revalidates the event and the session before letting the original dispatch
 * run, and drops and frees any event that is rejected or fails. TryReadRegistry gives callers on
 * the owner thread a validated copy of IdObject.NamedKeys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Sons.Multiplayer;

namespace Dortelio.Sons;

/// <summary>
/// Interposes SOTF's public server named-state entry point without patching
/// its private action, persistence, and replication state machine.
/// </summary>
public static class ServerNamedStates
{
    /// <summary>
    /// Bounds the registry for both TryReadRegistry and TryReadName; a longer registry is treated
    /// as invalid rather than truncated.
    /// </summary>
    private const int MaxRegistryEntries = 4096;
    private const int MaxNameLength = 256;

    /// <summary>
    /// Set to 1 by the first install call, so every later call returns at once, even after a failed
    /// or disabled attempt.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Managed id of the installing thread; registry reads and dispatch decisions are refused on
    /// any other thread.
    /// </summary>
    private static int _ownerThread;
    /// <summary>
    /// Latch that limits ReportFailure to one log line per process.
    /// </summary>
    private static int _reportedFailure;
    /// <summary>
    /// True on this thread while handlers run, so a dispatch nested inside a handler is denied.
    /// </summary>
    [ThreadStatic] private static bool _publishing;
    /// <summary>
    /// Per-thread set of native event pointers being decided, created lazily on the first matching
    /// event.
    /// </summary>
    [ThreadStatic] private static HashSet<IntPtr>? _dispatching;
    private static ServerNamedStateState _state = new(
        NamedStateHookStatus.NotAttempted,
        "Named-state request hooks have not been installed.");

    /// <summary>
    /// When there are no subscribers, matching events pass through untouched; any subscriber can
    /// deny a request by calling Reject.
    /// </summary>
    public static event Action<NamedStateRequest>? Changing;

    public static ServerNamedStateState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(
        Loader.HarmonySupportSnapshot support,
        Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            return;
        if (support is null || !support.SafeForHarmonyPatches)
        {
            PublishState(NamedStateHookStatus.Disabled,
                support?.Detail ?? "Harmony support is unavailable.");
            return;
        }

        // Captured before the patch is applied, so the owner thread is known by the time the
        // prefix can first fire.
        _ownerThread = Environment.CurrentManagedThreadId;
        PublishState(NamedStateHookStatus.Installing, "Registering named-state dispatch policy.");
        try
        {
            // BeforeDispatch matches events by this native class pointer, so a zero pointer aborts
            // installation instead of silently matching nothing.
            if (Il2CppInterop.Runtime.Il2CppClassPointerStore<ChangeIdObjectState>.NativeClassPtr == IntPtr.Zero)
                throw new InvalidOperationException("The native ChangeIdObjectState class is unavailable.");

            var harmony = new HarmonyLib.Harmony(
                "com.solmerel.sotf.endnightloader.sons-server-named-states");
            var dispatch = HarmonyLib.AccessTools.Method(
                typeof(Bolt.EventDispatcher), nameof(Bolt.EventDispatcher.Dispatch),
                new[] { typeof(Bolt.Event) })
                ?? throw new System.MissingMethodException(
                    typeof(Bolt.EventDispatcher).FullName, nameof(Bolt.EventDispatcher.Dispatch));
            harmony.Patch(
                dispatch,
                prefix: new HarmonyLib.HarmonyMethod(
                    typeof(ServerNamedStates), nameof(BeforeDispatch))
                {
                    // Runs after other prefixes so their cancellations are honoured.
                    priority = HarmonyLib.Priority.Last,
                });
        }
        catch (Exception exception)
        {
            PublishState(NamedStateHookStatus.Failed,
                "Named-state registration failed; hooks remain inactive.");
            // The exception text goes only to the startup warning; the published state detail
            // stays generic.
            addStartupWarning?.Invoke("Named-state request hooks failed: " + exception);
            return;
        }

        PublishState(NamedStateHookStatus.Installed,
            "Named-state dispatch policy registered. Native operation requires qualification.");
    }

    public static bool TryReadRegistry(
        out NamedStateRegistrySnapshot? snapshot, out NamedStateReadStatus status)
    {
        snapshot = null;
        status = NamedStateReadStatus.Unavailable;
        if (State.Status != NamedStateHookStatus.Installed)
            return false;
        if (Environment.CurrentManagedThreadId != _ownerThread)
        {
            status = NamedStateReadStatus.WrongThread;
            return false;
        }

        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                status = NamedStateReadStatus.NotServer;
                return false;
            }
            var names = IdObject.NamedKeys;
            if (names is null)
                return false;
            // Set before the checks below, so each later early return reports an invalid registry,
            // while a null NamedKeys still reports Unavailable.
            status = NamedStateReadStatus.InvalidRegistry;
            int count = names.Length;
            if (count > MaxRegistryEntries)
                return false;

            var entries = new NamedStateDescriptor[count];
            // Names are compared ordinally, and any duplicate fails the whole read; for example,
            // ["a","b","a"] fails at index 2.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < count; index++)
            {
                string? name = names[index];
                if (!IsValidName(name) || !seen.Add(name!))
                    return false;
                entries[index] = new NamedStateDescriptor(index, name!);
            }

            snapshot = new NamedStateRegistrySnapshot(entries, DateTimeOffset.UtcNow);
            status = NamedStateReadStatus.Success;
            return true;
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            status = NamedStateReadStatus.InvalidRegistry;
            return false;
        }
    }

    /// <summary>
    /// Returning false skips the original Dispatch. If an earlier prefix already cancelled it, this
    /// prefix keeps it cancelled and does not free the event, since no storage is touched before
    /// the try block.
    /// </summary>
    private static bool BeforeDispatch(Bolt.Event? __0, bool __runOriginal)
    {
        if (!__runOriginal)
            return false;

        Action<NamedStateRequest>? handlers = Changing;
        if (handlers is null || State.Status != NamedStateHookStatus.Installed || __0 is null)
            return true;
        // Compares the exact native class, so only true ChangeIdObjectState instances reach the
        // policy.
        if (!Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(__0.Pointer)
            .Equals(Il2CppInterop.Runtime.Il2CppClassPointerStore<ChangeIdObjectState>.NativeClassPtr))
            return true;
        var typed = __0.Cast<ChangeIdObjectState>();

        // Re-entrancy is about the original native event, not independently
        // allocated renewed packets from the same callback.
        var active = _dispatching ?? (_dispatching = new HashSet<IntPtr>());
        IntPtr nativeEvent = __0.Pointer;
        // The same native event re-entering on this thread is skipped, and its storage is left to
        // the outer invocation's finally block.
        if (!active.Add(nativeEvent))
            return false;

        bool allowOriginal = false;
        try
        {
            // Off-server dispatches are outside this policy; setting allowOriginal keeps the
            // finally block from freeing an event Bolt still needs.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                allowOriginal = true;
                return true;
            }
            // A direct off-thread dispatch is a fail-closed security boundary.
            // Never bypass authorization by falling back to original state.
            if (!OnOwnerThread() || _publishing)
                return false;

            // A null RaisedBy marks a local server dispatch. A remote sender must resolve to a
            // session that is still current, or the event is denied.
            BoltConnection? sender = __0.RaisedBy;
            ServerSession? session = ServerSessions.ResolveSource(sender);
            if (sender is not null && (session is null || !session.IsCurrent))
                return false;

            int index = typed.Id;
            // An index outside the registry, or one whose name is invalid, is denied before any
            // handler sees it.
            if (!TryReadName(index, out string name))
                return false;
            var request = new NamedStateRequest(
                index, typed.StateValue, name,
                sender is null ? NamedStateOrigin.ServerLocalDispatch : NamedStateOrigin.RemoteDispatch,
                session, __0.Targets, DateTimeOffset.UtcNow);
            if (!Publish(request, handlers))
                return false;

            // Revalidate everything application code could have changed
            // while the handlers ran.
            if (!BoltNetwork.isRunning
                || !BoltNetwork.isServer
                || !TryReadName(index, out string afterName)
                || !string.Equals(name, afterName, StringComparison.Ordinal)
                || typed.Id != request.RequestedIndex
                || typed.StateValue != request.RequestedValue
                || __0.Targets != request.RoutingTargets)
            {
                return false;
            }
            // The sender must also be unchanged: a local event must stay local, and a remote one
            // must keep the same native connection that resolves to the same, still current
            // session object.
            BoltConnection? rawAfter = __0.RaisedBy;
            if (sender is null)
            {
                if (rawAfter is not null)
                    return false;
            }
            else if (rawAfter is null
                || rawAfter.Pointer != sender.Pointer
                || !ReferenceEquals(session, ServerSessions.ResolveSource(rawAfter))
                || !session!.IsCurrent)
            {
                return false;
            }
            allowOriginal = true;
            return true;
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            return false;
        }
        finally
        {
            // Runs on every denial path, exceptions included, so each rejected event's storage is
            // freed exactly here.
            if (!allowOriginal)
            {
                // Rejected events never reach Bolt, so release their storage here.
                try { __0.FreeStorage(); }
                catch (Exception exception) { ReportFailure(exception); }
            }
            // Removing the pointer lets a later dispatch that reuses the same native address be
            // judged afresh.
            active.Remove(nativeEvent);
        }
    }

    /// <summary>
    /// Rereads NamedKeys on each call, so the revalidation after the handlers sees the registry as
    /// it is now. On failure the name is an empty string.
    /// </summary>
    private static bool TryReadName(int index, out string name)
    {
        name = "";
        var names = IdObject.NamedKeys;
        if (names is null
            || names.Length > MaxRegistryEntries
            || index < 0
            || index >= names.Length)
            return false;
        string? candidate = names[index];
        if (!IsValidName(candidate))
            return false;
        name = candidate!;
        return true;
    }

    /// <summary>
    /// Rejects null or empty names, names over 256 chars, control chars, any surrogate (so no
    /// characters outside the basic plane), angle brackets, and format or line and paragraph
    /// separator chars. For example, "Door&lt;1&gt;" fails on '&lt;'.
    /// </summary>
    private static bool IsValidName(string? name)
    {
        if (string.IsNullOrEmpty(name) || name!.Length > MaxNameLength)
            return false;

        foreach (char character in name)
        {
            if (char.IsControl(character) || char.IsSurrogate(character)
                || character is '<' or '>')
            {
                return false;
            }
            var category = char.GetUnicodeCategory(character);
            if (category is UnicodeCategory.Format
                or UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Calls each handler in subscription order and stops at the first rejection. A handler
    /// exception counts as a denial, and the request is closed in every case, so a Reject call
    /// stored for later returns false.
    /// </summary>
    private static bool Publish(
        NamedStateRequest request,
        Action<NamedStateRequest> handlers)
    {
        // A nested publish on this thread is denied outright, and the request is closed before any
        // handler sees it.
        if (_publishing)
        {
            request.Close();
            return false;
        }
        _publishing = true;
        try
        {
            foreach (Action<NamedStateRequest> handler
                in Delegate.EnumerateInvocationList(handlers))
            {
                handler(request);
                if (request.IsRejected)
                    return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            return false;
        }
        finally
        {
            request.Close();
            _publishing = false;
        }
    }

    /// <summary>
    /// Logs, through the one-shot reporter, when a matching event arrives on any other thread.
    /// </summary>
    private static bool OnOwnerThread()
    {
        if (Environment.CurrentManagedThreadId == _ownerThread)
            return true;
        ReportFailure(new InvalidOperationException(
            "Named-state callback is outside the SDK game thread."));
        return false;
    }

    /// <summary>
    /// A fresh immutable object is written volatilely, so readers always see Status and Detail as a
    /// matching pair.
    /// </summary>
    private static void PublishState(NamedStateHookStatus status, string detail)
        => Volatile.Write(ref _state, new ServerNamedStateState(status, detail));

    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
            return;
        try
        {
            // Only the exception type name is logged, not its message.
            Loader.RuntimeEntryPoint.LogSource?.LogWarning(
                "Named-state policy denied an operation (" + error.GetType().FullName +
                "). Further failures will not be logged.");
        }
        catch (Exception)
        {
            // Diagnostics are never allowed to alter native SOTF control flow.
        }
    }
}

public sealed class ServerNamedStateState
{
    internal ServerNamedStateState(NamedStateHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public NamedStateHookStatus Status { get; }
    public string Detail { get; }
}

/// <summary>
/// An allow/reject view of a server named-state change request.
/// There is no public mutation surface: accepted requests dispatch untouched.
/// </summary>
public sealed class NamedStateRequest
{
    private bool _rejected;
    /// <summary>
    /// Captured when BeforeDispatch builds the request on the dispatching thread; Reject from any
    /// other thread returns false.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Cleared by Close once publishing ends, after which Reject returns false.
    /// </summary>
    private bool _acceptingDecisions = true;

    internal NamedStateRequest(
        int requestedIndex,
        int requestedValue,
        string registeredName,
        NamedStateOrigin origin,
        ServerSession? sourceSession,
        int routingTargets,
        DateTimeOffset receivedAt)
    {
        RequestedIndex = requestedIndex;
        RequestedValue = requestedValue;
        RegisteredName = registeredName;
        Origin = origin;
        SourceSession = sourceSession;
        RoutingTargets = routingTargets;
        ReceivedAt = receivedAt;
    }

    /// <summary>Requested global index in <see cref="IdObject.NamedKeys"/>.</summary>
    public int RequestedIndex { get; }
    /// <summary>Requested state value.</summary>
    public int RequestedValue { get; }
    /// <summary>The server registry name exactly matching the global index.</summary>
    public string RegisteredName { get; }
    public NamedStateOrigin Origin { get; }
    /// <summary>Nonnull only for <see cref="NamedStateOrigin.RemoteDispatch"/>.</summary>
    public ServerSession? SourceSession { get; }
    public int RoutingTargets { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => Volatile.Read(ref _rejected);

    /// <summary>Deny this request. A rejected request is discarded before Bolt sees it.</summary>
    public bool Reject()
    {
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
            return false;
        Volatile.Write(ref _rejected, true);
        return true;
    }

    /// <summary>
    /// Called only by ServerNamedStates.Publish, in its finally block or when the request is denied
    /// without running handlers.
    /// </summary>
    internal void Close() => _acceptingDecisions = false;
}

public sealed class NamedStateDescriptor
{
    internal NamedStateDescriptor(int index, string name)
    {
        Index = index;
        Name = name;
    }

    public int Index { get; }
    public string Name { get; }
}

public sealed class NamedStateRegistrySnapshot
{
    internal NamedStateRegistrySnapshot(
        NamedStateDescriptor[] entries, DateTimeOffset observedAt)
    {
        // The array is cloned and wrapped read-only, so later changes to the caller's array do not
        // reach the snapshot.
        Entries = Array.AsReadOnly((NamedStateDescriptor[])entries.Clone());
        ObservedAt = observedAt;
    }

    public IReadOnlyList<NamedStateDescriptor> Entries { get; }
    public DateTimeOffset ObservedAt { get; }
}
