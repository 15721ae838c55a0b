/*
 * Lets policy code veto client requests to damage structures on the server. InstallHarmonyPatches
 * runs once, records the installing thread as the owner and puts a prefix in front of
 * CoopServerCallbacks.OnEvent(StructureHitEvent). BeforeHit then builds a StructureHitRequest from
 * each event and passes it to the Receiving subscribers one by one, skipping the original method
 * as soon as one rejects. Every status change goes through PublishState, so State and the Modding
 * service hold the same object, and dispatch failures are logged only the first time.
 */
using Bolt;
using Dortelio.Loader;
using System;

namespace Dortelio.Sons;

/// <summary>
/// Installation state of the structure-hit hook.
/// </summary>
public sealed class ServerStructureHitState
{
    internal ServerStructureHitState(StructureHitHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public StructureHitHookStatus Status { get; }
    public string Detail { get; }
}

/// <summary>
/// Publishes policy ingress for client requests to damage structures.
/// One Harmony hook invokes every registered handler once.
/// </summary>
public static class ServerStructureHits
{
    public const string ServiceKey = "solmerel.sons.serverStructureHits";

    public static event Action<StructureHitRequest> Receiving;

    public static ServerStructureHitState State => System.Threading.Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string> addStartupWarning)
    {
        // The exchange lets exactly one call past this point, so a call after a Disabled or Failed
        // outcome does not retry the install.
        if (System.Threading.Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        if (support == null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(StructureHitHookStatus.Disabled, detail);
            addStartupWarning?.Invoke("Server structure-hit policy hook was not installed: " + detail);
            return;
        }

        // Recorded before patching because BeforeHit compares every callback's thread against this
        // value.
        _ownerThreadId = System.Environment.CurrentManagedThreadId;
        PublishState(StructureHitHookStatus.Installing, "Registering the structure-hit hook.");
        try
        {
            var target = HarmonyLib.AccessTools.Method(
                typeof(CoopServerCallbacks),
                "OnEvent",
                new[] { typeof(StructureHitEvent) });
            if (target == null)
            {
                throw new System.MissingMethodException(
                    typeof(CoopServerCallbacks).FullName,
                    "OnEvent(StructureHitEvent)");
            }

            // Harmony's before list orders this prefix ahead of prefixes registered under the
            // sonssdk_harmony id.
            var prefix = new HarmonyLib.HarmonyMethod(typeof(ServerStructureHits), nameof(BeforeHit))
            {
                priority = 800,
                before = new[] { "sonssdk_harmony" }
            };
            new HarmonyLib.Harmony("com.solmerel.sotf.endnightloader.sons-server-structure-hits")
                .Patch(target, prefix: prefix);
        }
        catch (Exception error)
        {
            PublishState(StructureHitHookStatus.Failed, "Structure-hit hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server structure-hit policy hook failed: " + error);
            return;
        }

        // Reached only when Patch returned without throwing.
        PublishState(StructureHitHookStatus.Installed, "Structure-hit hook registration succeeded. This is not evidence of a received or blocked request.");
    }

    private static bool BeforeHit(StructureHitEvent __0, bool __runOriginal)
    {
        // __runOriginal is false when an earlier prefix already chose to skip the original;
        // returning false keeps that choice and no handler is invoked.
        if (!__runOriginal)
        {
            return false;
        }

        // Copying the event into a local gives this dispatch a fixed handler list even if
        // subscribers change while it runs. With no subscribers, the original runs without any
        // further checks.
        var handlers = Receiving;
        if (handlers == null)
        {
            return true;
        }

        // A callback on any other thread skips the original instead of running handlers, and this
        // check comes before the server check.
        if (System.Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure("The structure-hit callback ran outside the loader's game thread.");
            return false;
        }

        StructureHitRequest? request = null;

        try
        {
            if (!BoltNetwork.isServer)
            {
                return true;
            }

            var connection = __0.RaisedBy;
            var connectionId = connection != null ? (uint?)connection.ConnectionId : null;
            ulong? registeredSteamId = null;
            Steamworks.CSteamID steamId = default;
            // A zero Steam ID from the lookup is treated the same as no registered client, leaving
            // registeredSteamId null.
            if (connection != null
                && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref steamId)
                && steamId.m_SteamID != 0)
            {
                registeredSteamId = steamId.m_SteamID;
            }
            request = new StructureHitRequest(
                __0,
                connectionId,
                registeredSteamId,
                ServerSessions.ResolveSource(connection));

            // Each subscriber runs separately so rejection is checked after every call. With three
            // handlers where the second rejects, the third never runs and the original is skipped.
            foreach (var handler in Delegate.EnumerateInvocationList(handlers))
            {
                handler(request);
                if (request.IsRejected)
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception error)
        {
            // An exception from any step fails closed: the request, if it was built, is marked
            // rejected and the original is skipped.
            request?.Reject();
            ReportDispatchFailure("Reading structure-hit context or running a policy handler failed (" + error.GetType().FullName + ").");
            return false;
        }
        finally
        {
            // Runs on every exit path, including the early return inside the loop and the catch.
            request?.Close();
        }
    }

    private static void PublishState(StructureHitHookStatus status, string detail)
    {
        var next = new ServerStructureHitState(status, detail);
        System.Threading.Volatile.Write(ref _state, next);
        Modding.SetService(ServiceKey, next);
    }

    private static void ReportDispatchFailure(string detail)
    {
        // Only the first failure is logged, and any exception from logging is swallowed so it
        // cannot change the verdict the caller already chose.
        if (System.Threading.Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Server structure-hit policy rejected a request: " + detail + " Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    private static ServerStructureHitState _state = new(
        StructureHitHookStatus.NotAttempted,
        "The structure-hit hook has not been installed.");

    private static int _installationAttempted;
    private static int _ownerThreadId;
    private static int _reportedDispatchFailure;
}
