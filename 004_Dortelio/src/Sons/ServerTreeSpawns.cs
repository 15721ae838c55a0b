namespace Dortelio.Sons
{
    using HarmonyLib;

    using Dortelio.Loader;

    using Steamworks;

    using System;
    using System.Threading;

    using UnityEngine;

    /// <summary>Public SDK interface for complete server requests to spawn one old cut tree.</summary>
    public static class ServerTreeSpawns
    {
        /// <summary>The host service key for <see cref="TreeSpawnHookState"/>.</summary>
        public const string ServiceKey = "solmerel.sons.serverTreeSpawns";

        /// <summary>
        /// Same once-only and first-failure-only flags as the interaction hooks, kept separately
        /// for this hook.
        /// </summary>
        private static int _installationAttempted;
        private static int _ownerThreadId;
        private static int _reportedDispatchFailure;
        private static TreeSpawnHookState _state =
            new TreeSpawnHookState(TreeSpawnHookStatus.NotAttempted, "The tree-spawn hook has not been installed.");

        /// <summary>Gets the process-local installation state for the tree-spawn hook.</summary>
        public static TreeSpawnHookState State => Volatile.Read(ref _state);

        /// <summary>
        /// Raised once for each cut-tree spawn request the loader trap can safely decode on the game thread.
        /// Reject the request to discard it before the tracked game callback runs.
        /// </summary>
        public static event Action<TreeSpawnRequest> Receiving;

        internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string> addStartupWarning)
        {
            // Only the first call proceeds, whatever its outcome; installation is never retried.
            if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
                return;

            if (support == null || !support.SafeForHarmonyPatches)
            {
                var detail = support?.Detail ?? "Harmony support information is unavailable.";
                PublishState(TreeSpawnHookStatus.Disabled, detail);
                addStartupWarning?.Invoke("Server tree-spawn policy hook was not installed: " + detail);
                return;
            }

            // The installing thread is the only one on which subscribed callbacks are dispatched.
            _ownerThreadId = Environment.CurrentManagedThreadId;
            PublishState(TreeSpawnHookStatus.Installing, "Registering the server tree-spawn hook.");
            try
            {
                var target = AccessTools.Method(
                    typeof(CoopServerCallbacks),
                    nameof(CoopServerCallbacks.OnEvent),
                    new[] { typeof(SpawnCutTree), });
                if (target == null)
                {
                    throw new MissingMethodException(
                        typeof(CoopServerCallbacks).FullName,
                        nameof(CoopServerCallbacks.OnEvent) + "(SpawnCutTree)");
                }

                // First priority and ordering before "sonssdk_harmony" let a rejection here skip
                // that owner's prefixes too.
                var prefix = new HarmonyMethod(typeof(ServerTreeSpawns), nameof(BeforeSpawn))
                {
                    priority = Priority.First,
                    before = new[] { "sonssdk_harmony" },
                };

                new Harmony("com.solmerel.sotf.endnightloader.sons-server-tree-spawns").Patch(target, prefix: prefix);
            }
            catch (Exception ex)
            {
                PublishState(
                    TreeSpawnHookStatus.Failed,
                    "Tree-spawn hook registration failed; native patch state is uncertain.");
                addStartupWarning?.Invoke("Server tree-spawn policy hook failed: " + ex);
                return;
            }

            // Installed only records that registration returned.
            PublishState(
                TreeSpawnHookStatus.Installed,
                "Tree-spawn hook registration succeeded. This is not evidence of a received or blocked request.");
        }

        /// <summary>
        /// Returns true to let the game callback run and false to discard the spawn.
        /// </summary>
        private static bool BeforeSpawn(SpawnCutTree __0, bool __runOriginal)
        {
            // An earlier prefix already cancelled the original; handlers are not run and it stays
            // skipped.
            if (!__runOriginal)
                return false;

            // A local copy keeps the null check and the loop on the same handler list.
            var handlers = Receiving;
            if (handlers == null)
                return true;

            // This check comes before the server check and outside the try, so with subscribers
            // present any off-thread callback is discarded, server or not.
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportDispatchFailure("The tree-spawn callback ran outside the loader's game thread.");
                return false;
            }

            TreeSpawnRequest request = null;
            try
            {
                // Restrict this trap to server callbacks only.
                if (!BoltNetwork.isServer)
                    return true;

                // Capture is inside the try, so any unreadable event field discards the spawn.
                request = CaptureRequest(__0);
                // Handlers run in subscription order; the first rejection ends dispatch.
                foreach (var handler in Delegate.EnumerateInvocationList(handlers))
                {
                    handler(request);
                    if (request.IsRejected)
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Runs before finally's Close, so the rejection is recorded.
                request?.Reject();
                ReportDispatchFailure("Reading tree-spawn context or running a policy handler failed (" + ex.GetType().FullName + ").");
                return false;
            }
            finally
            {
                // After this, Reject through a kept reference returns false.
                request?.Close();
            }
        }

        private static TreeSpawnRequest CaptureRequest(SpawnCutTree source)
        {
            // Connection identity is resolved here so the request constructor only reads event
            // fields.
            var connection = source.RaisedBy;
            var sourceConnectionId = (uint?)connection?.ConnectionId;
            ulong? registeredSteamId = null;
            CSteamID steamId = default;
            // A zero Steam ID is treated as absent.
            if (connection != null
                && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref steamId)
                && steamId.m_SteamID != 0UL)
            {
                registeredSteamId = steamId.m_SteamID;
            }

            return new TreeSpawnRequest(source, sourceConnectionId, registeredSteamId, ServerSessions.ResolveSource(connection));
        }

        private static void PublishState(TreeSpawnHookStatus status, string detail)
        {
            // There is only one hook, so the whole snapshot is replaced and the service entry
            // updated with it.
            var snapshot = new TreeSpawnHookState(status, detail);
            Volatile.Write(ref _state, snapshot);
            Modding.SetService(ServiceKey, snapshot);
        }

        private static void ReportDispatchFailure(string detail)
        {
            // Only the first dispatch failure is logged; later ones still discard silently.
            if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
                return;

            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Server tree-spawn policy rejected a request: " + detail
                    + " Further dispatch failures will not be logged.");
            }
            catch (Exception)
            {
                // Logging is diagnostic only, and a host logging fault must not replace the rejected game action.
            }
        }
    }

    /// <summary>The process-local installation state for SDK tree-spawn policy interception.</summary>
    public sealed class TreeSpawnHookState
    {
        internal TreeSpawnHookState(TreeSpawnHookStatus status, string detail)
        {
            Status = status;
            Detail = detail;
        }

        /// <summary>The loader's safe, uncertain, disabled, or failed view of hook installation.</summary>
        public TreeSpawnHookStatus Status { get; }

        /// <summary>A short receiver status or failure-boundary explanation.</summary>
        public string Detail { get; }
    }

    /// <summary>
    /// A detached snapshot of one client's private request to spawn an old tree that will later
    /// be cut. This is not evidence that any gameplay object, managed session, or cut-tree
    /// instance already exists.
    /// </summary>
    public sealed class TreeSpawnRequest
    {
        private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
        private bool _rejected;
        private bool _acceptingDecisions = true;

        internal TreeSpawnRequest(
            SpawnCutTree source,
            uint? sourceConnectionId,
            ulong? registeredSteamId,
            ServerSession sourceSession)
        {
            SourceConnectionId = sourceConnectionId;
            SourceSession = sourceSession;
            RegisteredSteamId = registeredSteamId;
            // These reads are unguarded; a throw reaches BeforeSpawn, which discards the spawn.
            // Components are copied as-is, with no normalization or range checks.
            RequestedCutPrefabId = source.CutPrefabId;
            var position = source.Position;
            RequestedPosition = new System.Numerics.Vector3(position.x, position.y, position.z);
            var rotation = source.Rotation;
            RequestedRotation = new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w);
            var force = source.Force;
            RequestedForce = new System.Numerics.Vector3(force.x, force.y, force.z);
            var forcePosition = source.ForcePosition;
            RequestedForcePosition = new System.Numerics.Vector3(forcePosition.x, forcePosition.y, forcePosition.z);
            RequestedUniformScale = source.UniformScale;

            string rawGuid = null;
            var guidReadSucceeded = false;
            try
            {
                // Only the GUID read is guarded, so an unreadable GUID still yields a request.
                rawGuid = source.Guid.ToString();
                guidReadSucceeded = true;
            }
            catch (Exception)
            {
                // RequestedRawGuid stays null and both GUID flags stay false; RequestedGuid stays null and
                // no diagnostic is emitted.
            }

            RequestedRawGuid = rawGuid;
            RequestedGuidReadSucceeded = guidReadSucceeded;
            // Guid.TryParse returns false for null, so a failed read also leaves
            // RequestedGuidParsed false. Example: "{0A0B0C0D-1111-2222-3333-444455556666}" becomes
            // "0a0b0c0d-1111-2222-3333-444455556666".
            RequestedGuidParsed = Guid.TryParse(rawGuid, out var parsedGuid);
            RequestedGuid = RequestedGuidParsed ? parsedGuid.ToString("D") : null;
            // Taken after all field reads.
            ReceivedAt = DateTimeOffset.UtcNow;
        }

        /// <summary>The originating UDPKit connection id when Bolt exposed one.</summary>
        public uint? SourceConnectionId { get; }

        /// <summary>The live server-connection snapshot (session identity, apparent platform, voice path, and attach lifetime) that originated this request, when the connection is present and readable.</summary>
        public ServerSession SourceSession { get; }

        /// <summary>
        /// The Steam id the server's native handshake recorded for this connection. Prefer
        /// <see cref="SourceConnectionId"/> for active session tracking.
        /// </summary>
        public ulong? RegisteredSteamId { get; }

        /// <summary>The signed cut-prefab field exactly as supplied by the callback event.</summary>
        public int RequestedCutPrefabId { get; }

        /// <summary>The requested spawn position exactly as supplied by the callback event.</summary>
        public System.Numerics.Vector3 RequestedPosition { get; }

        /// <summary>The requested spawn rotation exactly as supplied by the callback event, without normalization.</summary>
        public System.Numerics.Quaternion RequestedRotation { get; }

        /// <summary>The requested fall force exactly as supplied by the callback event.</summary>
        public System.Numerics.Vector3 RequestedForce { get; }

        /// <summary>The requested force position exactly as supplied by the callback event.</summary>
        public System.Numerics.Vector3 RequestedForcePosition { get; }

        /// <summary>The requested uniform scale exactly as supplied by the callback event.</summary>
        public float RequestedUniformScale { get; }

        /// <summary>
        /// The raw text of the callback's GUID value. The game-facing event does
        /// not include any cut-prefab or preset name.
        /// </summary>
        public string RequestedRawGuid { get; }

        /// <summary>Whether reading the raw GUID value succeeded.</summary>
        public bool RequestedGuidReadSucceeded { get; }

        /// <summary>Whether the raw value parsed as a GUID.</summary>
        public bool RequestedGuidParsed { get; }

        /// <summary>
        /// The accepted value in canonical lower-case "D" form, or null when the callback GUID
        /// is absent, unreadable, or unparseable.
        /// </summary>
        public string RequestedGuid { get; }

        /// <summary>The UTC time at which this receiver snapshot was made.</summary>
        public DateTimeOffset ReceivedAt { get; }

        /// <summary>Gets whether any handler or SDK policy filter has asked the trap to discard this request.</summary>
        public bool IsRejected => Volatile.Read(ref _rejected);

        /// <summary>
        /// Discards the request before the observed game callback runs. Only calls made on the
        /// dispatch thread while dispatch is running take effect.
        /// </summary>
        public bool Reject()
        {
            // Calls from another thread or after Close return false and leave IsRejected
            // unchanged.
            if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
                return false;

            Volatile.Write(ref _rejected, true);
            return true;
        }

        internal void Close() => _acceptingDecisions = false;
    }
}
