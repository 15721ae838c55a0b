/*
 * Guards the construction multiplayer client in two ways. A Harmony prefix on
 * FreeFormSystemNetworkProxyClient.LateUpdate skips that update while a save is loading.
 * RequestSnapshot asks the server for all structure data only when this side is a plain client and
 * every construction system it touches is idle. InstallHarmonyPatches runs once, records the
 * calling thread as the owner thread, and reports progress through PublishState into both the
 * State property and the ServiceKey service. RequestSnapshot and the prefix both depend on that
 * owner thread id and on the Installed status, so installation has to come first. Failures in the
 * prefix and in requests are each logged once through separate flags.
 */
using System;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using Dortelio.Loader;

namespace Dortelio.Sons
{
    public static class ConstructionSync
    {
        public const string ServiceKey = "solmerel.sons.constructionSync";

        /// <summary>
        /// Set to 1 by the first install call; every later call returns without doing anything,
        /// whatever the first outcome was.
        /// </summary>
        private static int _installationAttempted;
        /// <summary>
        /// Managed id of the thread that ran InstallHarmonyPatches past the support check. Both
        /// RequestSnapshot and the LateUpdate prefix compare the current thread against it.
        /// </summary>
        private static int _ownerThreadId;
        /// <summary>
        /// Separate one-shot flags so that an update failure being logged does not silence the
        /// first request failure, and the reverse.
        /// </summary>
        private static int _reportedUpdateFailure;
        private static int _reportedRequestFailure;

        private static ConstructionSyncState _state = new ConstructionSyncState(
            ConstructionSyncHookStatus.NotAttempted,
            "The construction sync guard has not been installed.");

        /// <summary>
        /// Volatile read pairs with the Volatile.Write in PublishState; each published state is a
        /// fresh immutable object.
        /// </summary>
        public static ConstructionSyncState State => Volatile.Read(ref _state);

        /// <summary>
        /// Never throws: it reports Unavailable, WrongThread, NotClient, Busy, Requested or Failed.
        /// Checks run from cheap to expensive: install status, thread, network role, each
        /// construction object the request will touch, and a final recheck of the server
        /// connection. Only after all of these pass does it start waiting and send the request.
        /// </summary>
        public static ConstructionSnapshotRequestStatus RequestSnapshot()
        {
            if (State.Status != ConstructionSyncHookStatus.Installed)
            {
                return ConstructionSnapshotRequestStatus.Unavailable;
            }

            if (Environment.CurrentManagedThreadId
                != Volatile.Read(ref _ownerThreadId))
            {
                return ConstructionSnapshotRequestStatus.WrongThread;
            }

            // Separates exceptions raised during the checks, reported as Unavailable, from those
            // raised after waiting has begun, reported as Failed.
            bool boundaryStarted = false;
            try
            {
                // Requires a running, connected client that is not also the server. A host, which
                // is both client and server, gets NotClient.
                if (!BoltNetwork.isRunning || !BoltNetwork.isClient || BoltNetwork.isServer || !BoltNetwork.isConnected)
                {
                    return ConstructionSnapshotRequestStatus.NotClient;
                }

                var serverConnection = BoltNetwork.server;
                if (serverConnection == null
                    || serverConnection.WasCollected)
                {
                    return ConstructionSnapshotRequestStatus.Unavailable;
                }

                // Pointer and ConnectionId are captured here so the recheck before the request can
                // confirm the same server connection is still in place.
                nint serverPointer = serverConnection.Pointer;
                uint serverConnectionId = serverConnection.ConnectionId;

                // Any blob transfer in progress, or a save or prefab load, makes the request Busy
                // rather than Unavailable, so the caller can retry later.
                if (Construction.Multiplayer.BlobStuffClient
                    .IsWaitingForBlob
                    || Construction.RuntimeStructureDatabase.IsLoadingSave
                    || Construction.RuntimeStructureDatabase.IsLoadingPrefab)
                {
                    return ConstructionSnapshotRequestStatus.Busy;
                }

                var anticipatedStructures = Construction.Multiplayer
                    .FreeFormSystemNetworkProxyClient
                    .LocallyAnticipatedStructures;
                // Game objects are checked three ways. A null reference, WasCollected for an
                // Il2Cpp wrapper whose native object is gone, and the implicit bool operator for a
                // destroyed Unity object. Components must also be active and enabled, and this one
                // must report _initialized.
                if (anticipatedStructures == null
                    || anticipatedStructures.WasCollected
                    || !anticipatedStructures
                    || !anticipatedStructures.isActiveAndEnabled
                    || !anticipatedStructures._initialized)
                {
                    return ConstructionSnapshotRequestStatus.Unavailable;
                }

                var proxy = anticipatedStructures
                    .GetComponent<
                        Construction.Multiplayer
                            .FreeFormSystemNetworkProxyClient
                    >();
                if (proxy == null
                    || proxy.WasCollected
                    || !proxy
                    || !proxy.isActiveAndEnabled)
                {
                    return ConstructionSnapshotRequestStatus.Unavailable;
                }

                // Internal fields are read once into locals so the null checks here and the busy
                // checks below inspect the same instances.
                var proxyBlobStuff = proxy._blobStuff;
                var proxyCommandBatch = proxy._commandBatch;
                var proxyCommands = proxy._commands;
                var anticipatedAdded =
                    anticipatedStructures._anticipatedStructures;
                var anticipatedRemoved =
                    anticipatedStructures
                        ._anticipatedDismantledStructures;
                if (proxyBlobStuff == null
                    || proxyBlobStuff.WasCollected
                    || proxyCommandBatch == null
                    || proxyCommandBatch.WasCollected
                    || !proxyCommandBatch
                    || proxyCommands == null
                    || anticipatedAdded == null
                    || anticipatedRemoved == null)
                {
                    return ConstructionSnapshotRequestStatus.Unavailable;
                }

                // The structure database singleton must exist and be alive; TryGetInstance failing
                // counts as Unavailable, not Busy.
                if (!Endnight.Types.SingletonBehaviour<
                        Construction.RuntimeStructureDatabase
                    >.TryGetInstance(
                        out var database)
                    || database == null
                    || database.WasCollected
                    || !database)
                {
                    return ConstructionSnapshotRequestStatus.Unavailable;
                }

                var manager = proxy.GetOrFetchConstructionManager();
                if (manager == null
                    || manager.WasCollected
                    || !manager
                    || !manager.isActiveAndEnabled)
                {
                    return ConstructionSnapshotRequestStatus.Unavailable;
                }

                // Busy when any of these hold: the database is locked, the manager runs a blocking
                // routine, any locally anticipated placement or dismantle is still pending, or the
                // command batch reports it is waiting for a full batch.
                if (database.IsLocked
                    || manager.RunningBlockingRoutine
                    || anticipatedAdded.Count != 0
                    || anticipatedRemoved.Count != 0
                    || proxyCommandBatch.IsWaitingForFullBatch(
                        proxyCommands))
                {
                    return ConstructionSnapshotRequestStatus.Busy;
                }

                // The blob transport must be in connect-client mode and the channel serializer
                // table must hold a non-null entry under key 1. The entry itself is not used
                // further here.
                var blobTransport =
                    global::Sons.Multiplayer.BlobSync.Transport;
                var serializers =
                    global::Sons.Multiplayer.BlobSync
                        .ChannelSerializer;
                if (blobTransport == null
                    || blobTransport.WasCollected
                    || !blobTransport.IsConnectClient
                    || serializers == null
                    || !serializers.TryGetValue(
                        (byte)1,
                        out var transformStateSerializer)
                    || transformStateSerializer == null)
                {
                    return ConstructionSnapshotRequestStatus.Unavailable;
                }

                // Repeats the network role checks and compares the server's pointer and id with
                // the values captured earlier. Any change since then gives Unavailable.
                var currentServer = BoltNetwork.server;
                if (!BoltNetwork.isRunning
                    || !BoltNetwork.isClient
                    || BoltNetwork.isServer
                    || !BoltNetwork.isConnected
                    || currentServer == null
                    || currentServer.WasCollected
                    || currentServer.Pointer != serverPointer
                    || currentServer.ConnectionId != serverConnectionId)
                {
                    return ConstructionSnapshotRequestStatus.Unavailable;
                }

                // Set before either call so that an exception thrown by BeginWaitingForBlob or by
                // the request returns Failed instead of Unavailable.
                boundaryStarted = true;
                proxyBlobStuff.BeginWaitingForBlob();
                Construction.Multiplayer
                    .FreeFormSystemNetworkProxyClient
                    .RequestAllStructuresData();
                return ConstructionSnapshotRequestStatus.Requested;
            }
            catch (Exception exception)
            {
                // The first failure is logged with its full exception; the returned status still
                // depends on whether waiting had begun.
                ReportRequestFailure(exception);
                return boundaryStarted
                    ? ConstructionSnapshotRequestStatus.Failed
                    : ConstructionSnapshotRequestStatus.Unavailable;
            }
        }

        /// <summary>
        /// Runs at most once. Either publishes Disabled with a warning, or publishes Installing,
        /// patches LateUpdate, and ends as Installed or Failed.
        /// </summary>
        internal static void InstallHarmonyPatches(
            HarmonySupportSnapshot support,
            Action<string> addStartupWarning)
        {
            if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            {
                return;
            }

            if (support == null || !support.SafeForHarmonyPatches)
            {
                string detail = support?.Detail
                    ?? "Harmony support information is unavailable.";
                PublishState(
                    ConstructionSyncHookStatus.Disabled,
                    detail);
                addStartupWarning?.Invoke(
                    "Construction sync guard was not installed: " + detail);
                return;
            }

            // The owner thread is stored before the patch is applied, so it is set when the prefix
            // first runs. If LateUpdate later runs on any other thread, every update is skipped
            // and one warning is logged.
            Volatile.Write(
                ref _ownerThreadId,
                Environment.CurrentManagedThreadId);
            PublishState(
                ConstructionSyncHookStatus.Installing,
                "Registering the construction sync guard.");

            try
            {
                // Looks up the parameterless LateUpdate. A null result becomes
                // MissingMethodException so it follows the same Failed path as a Harmony error.
                var clientUpdate = AccessTools.Method(
                    typeof(Construction.Multiplayer
                        .FreeFormSystemNetworkProxyClient),
                    "LateUpdate",
                    Type.EmptyTypes);
                if (clientUpdate == null)
                {
                    throw new MissingMethodException(
                        typeof(Construction.Multiplayer
                            .FreeFormSystemNetworkProxyClient).FullName,
                        "LateUpdate()");
                }

                // Priority.First and the before list ask Harmony to order this prefix ahead of
                // others, including any registered under the sonssdk_harmony id.
                var prefix = new HarmonyMethod(
                    typeof(ConstructionSync).GetMethod(
                        nameof(BeforeClientUpdate),
                        BindingFlags.Static | BindingFlags.NonPublic)!)
                {
                    priority = Priority.First,
                    before = new[] { "sonssdk_harmony" }
                };

                var harmony = new Harmony(
                    "com.solmerel.sotf.endnightloader.sons-construction-sync");

                harmony.Patch(prefix: prefix, original: clientUpdate);
            }
            catch (Exception ex)
            {
                // Any exception, including the missing-method case, publishes Failed and passes
                // the full exception text to the startup warning.
                PublishState(
                    ConstructionSyncHookStatus.Failed,
                    "Construction sync guard registration failed; native patch state is uncertain.");
                addStartupWarning?.Invoke(
                    "Construction sync guard failed: " + ex);
                return;
            }

            PublishState(
                ConstructionSyncHookStatus.Installed,
                "Construction sync guard registration succeeded. Live snapshot application remains unverified.");
        }

        /// <summary>
        /// Prefix for LateUpdate: returning false skips the original for that frame. On a thread
        /// other than the owner thread it skips and logs once. Otherwise the update runs only while
        /// no save is loading, and an exception while reading that flag also skips the update.
        /// </summary>
        private static bool BeforeClientUpdate()
        {
            if (Environment.CurrentManagedThreadId
                != _ownerThreadId)
            {
                ReportUpdateFailure(
                    "A construction client update ran outside the loader's game thread.");
                return false;
            }

            try
            {
                return !Construction.RuntimeStructureDatabase.IsLoadingSave;
            }
            catch (Exception exception)
            {
                ReportUpdateFailure(
                    "Reading the construction loading state failed.",
                    exception);
                return false;
            }
        }

        /// <summary>
        /// Stores the new state for State readers and registers the same object as the service
        /// under ServiceKey.
        /// </summary>
        private static void PublishState(
            ConstructionSyncHookStatus status,
            string detail)
        {
            var state = new ConstructionSyncState(status, detail);
            Volatile.Write(ref _state, state);
            Modding.SetService(ServiceKey, state);
        }

        /// <summary>
        /// Logs at most once for the process, appending the full exception when one is given.
        /// Errors from the logger itself are swallowed so none can escape the prefix.
        /// </summary>
        private static void ReportUpdateFailure(
            string detail,
            Exception error = null)
        {
            if (Interlocked.Exchange(ref _reportedUpdateFailure, 1) != 0)
            {
                return;
            }

            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Construction sync update deferred: "
                        + detail
                        + " Further update failures will not be logged."
                        + (error == null ? string.Empty : " " + error));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs only the first request failure. Logging errors are swallowed so RequestSnapshot
        /// keeps its never-throw behaviour.
        /// </summary>
        private static void ReportRequestFailure(Exception error)
        {
            if (Interlocked.Exchange(ref _reportedRequestFailure, 1) != 0)
            {
                return;
            }

            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Construction snapshot request failed. Further request failures will not be logged. "
                        + error);
            }
            catch
            {
            }
        }

    }

    /// <summary>
    /// Immutable status and detail pair. A new instance is created for every transition.
    /// </summary>
    public sealed class ConstructionSyncState
    {
        internal ConstructionSyncState(
            ConstructionSyncHookStatus status,
            string detail)
        {
            Status = status;
            Detail = detail;
        }

        public ConstructionSyncHookStatus Status { get; }

        public string Detail { get; }
    }
}
