/*
 * Intercepts the server's handling of player give and request actor-item Bolt events and lets
 * subscribers veto them. InstallHarmonyPatches runs once, records the installing thread and
 * attaches one Harmony prefix per event to the matching CoopServerCallbacks.OnEvent overload. Each
 * hook's progress is published as an immutable ServerActorItemState snapshot. At run time
 * BeforeGive and BeforeRequest hand the event to Dispatch, which builds an ActorItemRequest, calls
 * the subscribers in order and tells Harmony whether the original callback may run. Wrong-thread
 * callbacks and exceptions drop the event, and only the first such failure is logged.
 */
using System;
using System.Linq;
using System.Threading;
using Bolt;
using HarmonyLib;
using Dortelio.Loader;
using Sons.Multiplayer;

namespace Dortelio.Sons;

/// <summary>
/// Observes Sons' player actor-item Bolt callbacks at the Harmony boundary.
/// </summary>
public static class ServerActorItems
{
    /// <summary>
    /// Key under which every state snapshot is passed to Modding.SetService, so other code can look
    /// up the hook status.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverActorItems";
    /// <summary>
    /// Set to 1 by the first InstallHarmonyPatches call; Interlocked.Exchange makes any later or
    /// concurrent call return at once, so patching is attempted at most once.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Thread that installed the hooks; Dispatch drops any callback arriving on another thread. It
    /// stays 0 when installation is disabled, but then no prefix exists to read it.
    /// </summary>
    private static int _ownerThreadId;

    /// <summary>
    /// A subscriber that leaves the request rejected stops the remaining subscribers and makes the
    /// prefix skip the game's OnEvent for that give event.
    /// </summary>
    public static event Action<ActorItemRequest>? Giving;
    public static event Action<ActorItemRequest>? Requesting;

    /// <summary>
    /// Both hooks start as NotAttempted; every change swaps in a whole new object, so a reader of
    /// State sees both halves from the same snapshot.
    /// </summary>
    private static ServerActorItemState _state = new(
        ActorItemHookStatus.NotAttempted,
        "The give hook has not been installed.",
        ActorItemHookStatus.NotAttempted,
        "The request hook has not been installed.");
    /// <summary>
    /// One-shot flag for ReportDispatchFailure, shared by the give and request paths.
    /// </summary>
    private static int _reportedDispatchFailure;

    /// <summary>
    /// Volatile.Read pairs with the Volatile.Write in PublishState so other threads see the latest
    /// snapshot.
    /// </summary>
    public static ServerActorItemState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot? support,
        Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        // Without a snapshot that says patching is safe, both hooks are marked Disabled with the
        // same reason, a startup warning is added and nothing is patched.
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var reason = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(ActorItemOperation.Give, ActorItemHookStatus.Disabled, reason);
            PublishState(ActorItemOperation.Request, ActorItemHookStatus.Disabled, reason);
            addStartupWarning?.Invoke(
                $"Server actor-item policy hooks were not installed: {reason}");
            return;
        }

        // Captured before patching, because a prefix can fire as soon as Patch returns and must
        // compare against this thread.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        // The two hooks are installed independently: a failed give hook is recorded as Failed and
        // the request hook is still attempted.
        InstallHook(
            ActorItemOperation.Give,
            typeof(PlayerGiveActorItem),
            nameof(BeforeGive),
            addStartupWarning);
        InstallHook(
            ActorItemOperation.Request,
            typeof(PlayerRequestActorItem),
            nameof(BeforeRequest),
            addStartupWarning);
    }

    private static void InstallHook(
        ActorItemOperation operation,
        Type eventType,
        string prefixName,
        Action<string>? addStartupWarning)
    {
        PublishState(
            operation,
            ActorItemHookStatus.Installing,
            "Registering the actor-item receiver hook.");
        try
        {
            // Selects the OnEvent overload whose single parameter is eventType; a missing overload
            // becomes a MissingMethodException so the catch below records it as Failed.
            var target = AccessTools.Method(
                          typeof(CoopServerCallbacks),
                          nameof(CoopServerCallbacks.OnEvent),
                          new[] { eventType })
                      ?? throw new MissingMethodException(
                          typeof(CoopServerCallbacks).FullName,
                          $"OnEvent({eventType.Name})");
            // Priority 800 equals Harmony's Priority.First, and the before list orders this prefix
            // ahead of prefixes registered under the sonssdk_harmony ID.
            var prefix = new HarmonyMethod(typeof(ServerActorItems), prefixName)
            {
                priority = 800,
                before = new[] { "sonssdk_harmony" },
            };
            new Harmony("com.solmerel.sotf.endnightloader.sons-server-actor-items")
                .Patch(target, prefix: prefix);
        }
        catch (Exception exception)
        {
            // Any exception, including one thrown inside Patch, ends in Failed; the detail says
            // the native patch may already be partly applied.
            PublishState(
                operation,
                ActorItemHookStatus.Failed,
                "Actor-item hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke(
                $"Server actor-item {operation} policy hook failed: {exception}");
            return;
        }

        PublishState(
            operation,
            ActorItemHookStatus.Installed,
            "Actor-item receiver hook registered. Live handling and policy decisions remain unverified.");
    }

    /// <summary>
    /// Harmony prefix: __0 is the patched method's first argument, and __runOriginal is false when
    /// an earlier prefix already skipped the original, in which case that decision is kept and no
    /// handler runs. Returning false skips OnEvent.
    /// </summary>
    private static bool BeforeGive(PlayerGiveActorItem __0, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        return Dispatch(__0, Giving, source => new ActorItemRequest(source));
    }

    /// <summary>
    /// Same contract as BeforeGive, for request events and the Requesting subscribers.
    /// </summary>
    private static bool BeforeRequest(PlayerRequestActorItem __0, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        return Dispatch(__0, Requesting, source => new ActorItemRequest(source));
    }

    /// <summary>
    /// Returns true to let the game handle the event and false to drop it. Example: with two
    /// subscribers, if the first rejects, the second is never called and the result is false; if
    /// neither rejects, the result is true.
    /// </summary>
    private static bool Dispatch<TEvent>(
        TEvent source,
        Action<ActorItemRequest>? handlers,
        Func<TEvent, ActorItemRequest> readRequest)
        where TEvent : Event
    {
        // With no subscribers the event passes through without building a request or checking the
        // network role.
        if (handlers is null)
        {
            return true;
        }

        ActorItemRequest? request = null;
        try
        {
            // Policy applies only on the Bolt server; on a client the event is passed through.
            if (!BoltNetwork.isServer)
            {
                return true;
            }

            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportDispatchFailure(
                    "A subscribed actor-item callback ran outside the loader's game thread.");
                return false;
            }

            request = readRequest(source);
            // GetInvocationList lets the loop check IsRejected after each subscriber instead of
            // invoking the multicast delegate in one call.
            foreach (var handler in handlers.GetInvocationList().Cast<Action<ActorItemRequest>>())
            {
                handler(request);
                if (request.IsRejected)
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception exception)
        {
            // A failed request read or a handler exception drops the event; a request that was
            // already built is marked rejected first.
            request?.Reject();
            ReportDispatchFailure(
                $"Reading actor-item context or running a policy handler failed ({exception.GetType().FullName}).");
            return false;
        }
        finally
        {
            // Runs on every exit, early returns included, so the request is closed once dispatch
            // ends.
            request?.Close();
        }
    }

    private static void PublishState(
        ActorItemOperation operation,
        ActorItemHookStatus status,
        string detail)
    {
        // Copies the other operation's status and detail from the current snapshot, so only the
        // named operation changes. Example: publishing Give Installed while Request is Installing
        // yields (Installed, detail, Installing, request detail).
        var current = State;
        var next = operation == ActorItemOperation.Give
            ? new ServerActorItemState(
                status,
                detail,
                current.RequestStatus,
                current.RequestDetail)
            : new ServerActorItemState(
                current.GiveStatus,
                current.GiveDetail,
                status,
                detail);
        Volatile.Write(ref _state, next);
        Modding.SetService(ServiceKey, next);
    }

    private static void ReportDispatchFailure(string detail)
    {
        // Only the first failure is logged; later ones still drop their events but stay silent.
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Server actor-item policy rejected a callback: {detail} " +
                "Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
            // Ignore logging failures because they are unsafe inside a
            // Unity/Bolt callback.
        }
    }
}

/// <summary>
/// Immutable status and detail pair for the give and request hooks, replaced as a whole by
/// PublishState.
/// </summary>
public sealed class ServerActorItemState
{
    internal ServerActorItemState(
        ActorItemHookStatus giveStatus,
        string giveDetail,
        ActorItemHookStatus requestStatus,
        string requestDetail)
    {
        GiveStatus = giveStatus;
        GiveDetail = giveDetail;
        RequestStatus = requestStatus;
        RequestDetail = requestDetail;
    }

    public ActorItemHookStatus GiveStatus { get; }
    public string GiveDetail { get; }
    public ActorItemHookStatus RequestStatus { get; }
    public string RequestDetail { get; }
}
