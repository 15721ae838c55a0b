namespace Dortelio.Sons
{
    using HarmonyLib;

    using Dortelio.Loader;

    using Steamworks;

    using System;
    using System.Threading;

    /// <summary>Public SDK interface for three complete server interaction request events.</summary>
    public static class ServerInteractions
    {
        /// <summary>The Loader service key for <see cref="ServerInteractionState"/>.</summary>
        public const string ServiceKey = "solmerel.sons.serverInteractions";

        /// <summary>
        /// Flags are ints rather than bools so Interlocked.Exchange can flip them from 0 to 1
        /// atomically.
        /// </summary>
        private static int _installationAttempted;
        private static int _ownerThreadId;
        private static int _reportedDispatchFailure;
        /// <summary>
        /// All three hooks read NotAttempted until InstallHarmonyPatches publishes a new snapshot;
        /// each publish replaces the whole object, never mutates it.
        /// </summary>
        private static ServerInteractionState _state = new ServerInteractionState(
            InteractionHookStatus.NotAttempted,
            "The item-plating activation hook has not been installed.",
            InteractionHookStatus.NotAttempted,
            "The artifact activation hook has not been installed.",
            InteractionHookStatus.NotAttempted,
            "The debug-command hook has not been installed.");

        /// <summary>Runs once with an activation's target before the game applies the request. Reject enforces it.</summary>
        public static event Action<ItemPlatingActivationRequest> ActivatingItemPlatingStructure;

        /// <summary>Runs once with an activation's target and activate value before the game applies the request. Reject enforces it.</summary>
        public static event Action<ArtifactActivationRequest> ActivatingArtifactStructure;

        /// <summary>Runs once with the complete command input before the game handles the request. Reject enforces it.</summary>
        public static event Action<DebugCommandRequest> ExecutingDebugCommand;

        /// <summary>Gets the installation and detection-safety snapshot for the three interaction traps.</summary>
        public static ServerInteractionState State => Volatile.Read(ref _state);

        internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string> addStartupWarning)
        {
            // Only the first call gets past this, even when that attempt was disabled or failed,
            // so installation is never retried in this process.
            if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
                return;

            // A missing or unsafe support snapshot disables all three hooks with the same detail
            // and patches nothing.
            if (support == null || !support.SafeForHarmonyPatches)
            {
                var detail = support?.Detail ?? "Harmony support information is unavailable.";
                PublishState(InteractionKind.ItemPlating, InteractionHookStatus.Disabled, detail);
                PublishState(InteractionKind.Artifact, InteractionHookStatus.Disabled, detail);
                PublishState(InteractionKind.DebugCommand, InteractionHookStatus.Disabled, detail);
                addStartupWarning?.Invoke("Server interaction policy hooks were not installed: " + detail);
                return;
            }

            // The installing thread becomes the only thread on which subscribed callbacks are
            // dispatched; callbacks seen on any other thread are rejected.
            _ownerThreadId = Environment.CurrentManagedThreadId;
            // Each hook is installed independently, so a failure on one leaves the others able to
            // reach Installed.
            InstallHook(
                InteractionKind.ItemPlating,
                typeof(ItemPlatingStructureActivateEvent),
                nameof(BeforeActivateItemPlating),
                addStartupWarning);
            InstallHook(
                InteractionKind.Artifact,
                typeof(ArtifactStructureActivateEvent),
                nameof(BeforeActivateArtifact),
                addStartupWarning);
            InstallHook(
                InteractionKind.DebugCommand,
                typeof(debugCommand),
                nameof(BeforeExecuteDebugCommand),
                addStartupWarning);
        }

        /// <summary>
        /// Installing is published before patching so a throw part-way leaves this kind at Failed
        /// rather than at a stale earlier status.
        /// </summary>
        private static void InstallHook(
            InteractionKind kind,
            Type eventType,
            string prefixName,
            Action<string> addStartupWarning)
        {
            PublishState(kind, InteractionHookStatus.Installing, "Registering the interaction receiver hook.");
            try
            {
                // The exact parameter type picks the one OnEvent overload for this event; a null
                // lookup is turned into an exception so it takes the same Failed path.
                var target = AccessTools.Method(typeof(CoopServerCallbacks), nameof(CoopServerCallbacks.OnEvent), new[] { eventType })
                    ?? throw new MissingMethodException(
                        typeof(CoopServerCallbacks).FullName,
                        nameof(CoopServerCallbacks.OnEvent) + "(" + eventType.Name + ")");
                // Running first, and before the "sonssdk_harmony" owner, lets a rejection here
                // skip that owner's prefixes as well as the game callback.
                var prefix = new HarmonyMethod(typeof(ServerInteractions), prefixName) { priority = Priority.First, before = new[] { "sonssdk_harmony" }, };
                new Harmony("com.solmerel.sotf.endnightloader.sons-server-interactions").Patch(target, prefix: prefix);
            }
            catch (Exception ex)
            {
                // Failed does not say whether Patch applied anything before it threw.
                PublishState(kind, InteractionHookStatus.Failed, "Interaction hook registration failed; native patch state is uncertain.");
                addStartupWarning?.Invoke("Server " + eventType.Name + " policy hook failed: " + ex);
                return;
            }

            // Installed only records that registration returned; no request has been observed yet.
            PublishState(
                kind,
                InteractionHookStatus.Installed,
                "Interaction receiver hook registered. Live handling and policy decisions remain unverified.");
        }

        /// <summary>
        /// When an earlier prefix has already cancelled the original, handlers are not run and the
        /// original stays skipped.
        /// </summary>
        private static bool BeforeActivateItemPlating(ItemPlatingStructureActivateEvent __0, bool __runOriginal)
            => __runOriginal
                ? Dispatch(__0, ActivatingItemPlatingStructure, source => new ItemPlatingActivationRequest(source))
                : false;

        private static bool BeforeActivateArtifact(ArtifactStructureActivateEvent __0, bool __runOriginal)
            => __runOriginal
                ? Dispatch(__0, ActivatingArtifactStructure, source => new ArtifactActivationRequest(source))
                : false;

        private static bool BeforeExecuteDebugCommand(debugCommand __0, bool __runOriginal)
            => __runOriginal
                ? Dispatch(__0, ExecutingDebugCommand, source => new DebugCommandRequest(source))
                : false;

        /// <summary>
        /// Returns true to let the game callback run and false to discard the request. The handler
        /// list is the event value read when the prefix called in.
        /// </summary>
        private static bool Dispatch<TEvent, TRequest>(
            TEvent source,
            Action<TRequest> handlers,
            Func<TEvent, TRequest> capture)
            where TEvent : Bolt.Event
            where TRequest : InteractionRequest
        {
            // With no subscribers nothing is captured or checked, so unsubscribed hooks cost
            // nothing and never reject.
            if (handlers == null)
                return true;

            TRequest request = null;
            try
            {
                // Only server-side callbacks are policed; client callbacks run unchanged.
                if (!BoltNetwork.isServer)
                    return true;

                // This sits inside the server check and the try, so it only applies to server
                // callbacks; there it fails closed by discarding the action.
                if (Environment.CurrentManagedThreadId != _ownerThreadId)
                {
                    ReportDispatchFailure("A subscribed interaction callback ran outside the loader's game thread.");
                    return false;
                }

                // Capture runs inside the try, so a context read that throws rejects the request;
                // request is still null then, so the catch's Reject is a no-op.
                request = capture(source);
                // Handlers run in subscription order, and the first rejection stops the loop, so
                // later handlers never see a rejected request.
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
                // Catch runs before finally, so this Reject is made on the dispatch thread before
                // Close and takes effect.
                request?.Reject();
                ReportDispatchFailure(
                    "Reading interaction context or running a policy handler failed (" + ex.GetType().FullName + ").");
                return false;
            }
            finally
            {
                // After dispatch, any Reject through a kept reference returns false and IsRejected
                // no longer changes.
                request?.Close();
            }
        }

        /// <summary>
        /// The other two kinds are copied from the current snapshot. For example, publishing
        /// Artifact as Failed keeps ItemPlating at Installed.
        /// </summary>
        private static void PublishState(InteractionKind kind, InteractionHookStatus status, string detail)
        {
            var previous = State;
            var updated = new ServerInteractionState(
                kind == InteractionKind.ItemPlating ? status : previous.ItemPlatingStatus,
                kind == InteractionKind.ItemPlating ? detail : previous.ItemPlatingDetail,
                kind == InteractionKind.Artifact ? status : previous.ArtifactStatus,
                kind == InteractionKind.Artifact ? detail : previous.ArtifactDetail,
                kind == InteractionKind.DebugCommand ? status : previous.DebugCommandStatus,
                kind == InteractionKind.DebugCommand ? detail : previous.DebugCommandDetail);
            Volatile.Write(ref _state, updated);
            // The Loader service entry under ServiceKey is replaced with the same snapshot on
            // every publish.
            Modding.SetService(ServiceKey, updated);
        }

        private static void ReportDispatchFailure(string detail)
        {
            // Only the first dispatch failure in the process is logged; later ones still discard
            // the action, silently.
            if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
                return;

            try
            {
                // The flag is already set here, so a null LogSource or a throwing logger still
                // uses up the single report.
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Server interaction policy rejected a callback: " + detail
                    + " Further dispatch failures will not be logged.");
            }
            catch (Exception)
            {
                // Logging is diagnostic only, and a host logging fault must not replace the rejected game action.
            }
        }

        private enum InteractionKind
        {
            ItemPlating,
            Artifact,
            DebugCommand,
        }
    }

    /// <summary>The process-local installation and detection-safety snapshot for the three interaction receiver hooks.</summary>
    public sealed class ServerInteractionState
    {
        internal ServerInteractionState(
            InteractionHookStatus itemPlatingStatus,
            string itemPlatingDetail,
            InteractionHookStatus artifactStatus,
            string artifactDetail,
            InteractionHookStatus debugCommandStatus,
            string debugCommandDetail)
        {
            ItemPlatingStatus = itemPlatingStatus;
            ItemPlatingDetail = itemPlatingDetail;
            ArtifactStatus = artifactStatus;
            ArtifactDetail = artifactDetail;
            DebugCommandStatus = debugCommandStatus;
            DebugCommandDetail = debugCommandDetail;
        }

        public InteractionHookStatus ItemPlatingStatus { get; }
        public string ItemPlatingDetail { get; }
        public InteractionHookStatus ArtifactStatus { get; }
        public string ArtifactDetail { get; }
        public InteractionHookStatus DebugCommandStatus { get; }
        public string DebugCommandDetail { get; }
    }

    /// <summary>A detached snapshot of one interaction's source and receive time.</summary>
    public abstract class InteractionRequest
    {
        /// <summary>
        /// Set by the thread that constructs the request, which is the thread running Dispatch.
        /// </summary>
        private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
        private bool _rejected;
        private bool _acceptingDecisions = true;

        /// <summary>
        /// Reads here are unguarded; a throw propagates to Dispatch, which discards the request.
        /// </summary>
        internal InteractionRequest(Bolt.Event source)
        {
            var connection = source.RaisedBy;
            uint? sourceConnectionId = connection?.ConnectionId;
            CSteamID steamId = default;
            ulong? registeredSteamId = null;
            // A Steam ID is kept only when a connection exists, the registered-client lookup
            // succeeds, and the ID is nonzero; zero is treated as absent.
            if (connection != null
                && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref steamId)
                && steamId.m_SteamID != 0UL)
            {
                registeredSteamId = steamId.m_SteamID;
            }

            SourceConnectionId = sourceConnectionId;
            RegisteredSteamId = registeredSteamId;
            // ResolveSource also receives a null connection.
            SourceSession = ServerSessions.ResolveSource(connection);
            ReceivedAt = DateTimeOffset.UtcNow;
            ReceivedUnityFrame = UnityEngine.Time.frameCount;
            ReceivedBoltFrame = BoltNetwork.frame;
        }

        /// <summary>The originating UDPKit connection, when one is present and readable.</summary>
        public uint? SourceConnectionId { get; }

        /// <summary>The live server-connection snapshot (session identity, apparent platform, voice path, and attach lifetime) that originated this request, when the connection is present and readable.</summary>
        public ServerSession SourceSession { get; }

        /// <summary>The managed-client Steam ID recorded for this connection, when one is present and readable.</summary>
        public ulong? RegisteredSteamId { get; }

        /// <summary>The receiver's UTC receive time for this snapshot.</summary>
        public DateTimeOffset ReceivedAt { get; }

        /// <summary>The Unity frame count at request receipt.</summary>
        public int ReceivedUnityFrame { get; }

        /// <summary>The Bolt frame at request receipt.</summary>
        public int ReceivedBoltFrame { get; }

        /// <summary>Gets whether a handler or SDK policy filter has asked the trap to discard the request.</summary>
        public bool IsRejected => Volatile.Read(ref _rejected);

        /// <summary>Discards the request. Only calls made on the dispatch thread while dispatch is running take effect.</summary>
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

    /// <summary>One player-initiated item plating activation that the game is about to apply.</summary>
    public sealed class ItemPlatingActivationRequest : InteractionRequest
    {
        internal ItemPlatingActivationRequest(ItemPlatingStructureActivateEvent source)
            : base(source)
        {
            // Unguarded: if this read throws, the whole request is discarded by Dispatch.
            RequestedTargetNetworkId = source.GetTargetNetworkIdValue().PackedValue;
            try
            {
                // If reading Target throws, TargetDescription keeps its Unread initializer, whose
                // ValueReadSucceeded is false.
                TargetDescription = InteractionDescription.Capture(source.Target);
            }
            catch (Exception)
            {
                // Field-level failures are represented by TargetDescription.ValueReadSucceeded = false.
            }
        }

        /// <summary>The packed Bolt network-object reference in the activation request.</summary>
        public ulong RequestedTargetNetworkId { get; }

        /// <summary>The activation target field's returned value and runtime type.</summary>
        public InteractionDescription TargetDescription { get; } = InteractionDescription.Unread;
    }

    /// <summary>One player-initiated artifact activation request that the game is about to apply.</summary>
    public sealed class ArtifactActivationRequest : InteractionRequest
    {
        internal ArtifactActivationRequest(ArtifactStructureActivateEvent source)
            : base(source)
        {
            // Unguarded like the item-plating read; a throw discards the request.
            RequestedTargetNetworkId = source.GetTargetNetworkIdValue().PackedValue;
            try
            {
                TargetDescription = InteractionDescription.Capture(source.Target);
            }
            catch (Exception)
            {
                // Field-level failures are represented by TargetDescription.ValueReadSucceeded = false.
            }
            try
            {
                // Each field is read in its own try, so one unreadable field does not hide the
                // others.
                RequestedActivate = source.Activate;
            }
            catch (Exception)
            {
                // RequestedActivate remains null when the value could not be read.
            }
        }

        /// <summary>The packed Bolt network-object reference in the artifact request.</summary>
        public ulong RequestedTargetNetworkId { get; }

        /// <summary>The artifact's requested activation state when readable; otherwise null.</summary>
        public bool? RequestedActivate { get; }

        /// <summary>The activation target field's returned value and runtime type.</summary>
        public InteractionDescription TargetDescription { get; } = InteractionDescription.Unread;
    }

    /// <summary>One debug command, including the payload and empty secondary field supplied by the generic event.</summary>
    public sealed class DebugCommandRequest : InteractionRequest
    {
        internal DebugCommandRequest(debugCommand source)
            : base(source)
        {
            try
            {
                // The flag is set only after the assignment, so a throwing getter leaves Input
                // null and InputReadSucceeded false.
                Input = source.input;
                InputReadSucceeded = true;
            }
            catch (Exception)
            {
                // InputReadSucceeded stays false when the value could not be read.
            }
            try
            {
                // Check Input2ReadSucceeded to tell a normal null field from a failed read.
                Input2 = source.input2;
                Input2ReadSucceeded = true;
            }
            catch (Exception)
            {
                // Null Input2 may be either the normal empty field or a reader failure.
            }
            try
            {
                // Unlike the activation requests, an unreadable target here leaves the ID null
                // instead of discarding the request.
                RequestedTargetNetworkId = source.GettargetNetworkIdValue().PackedValue;
            }
            catch (Exception)
            {
                // RequestedTargetNetworkId remains null when unreadable.
            }
        }

        /// <summary>The first command string field as read from the event.</summary>
        public string Input { get; }

        /// <summary>Whether the Bolt code generator read the first command string field successfully.</summary>
        public bool InputReadSucceeded { get; }

        /// <summary>The second command string field as read from the event.</summary>
        public string Input2 { get; }

        /// <summary>Whether the Bolt code generator read the second command string field successfully.</summary>
        public bool Input2ReadSucceeded { get; }

        /// <summary>The packed Bolt network-object reference in the command request.</summary>
        public ulong? RequestedTargetNetworkId { get; }
    }

    /// <summary>A snapshot of a report-only request field value, including an unusual returned type.</summary>
    public sealed class InteractionDescription
    {
        private InteractionDescription(
            bool valueReadSucceeded,
            bool isNull,
            string typeName,
            bool typeNameReadSucceeded,
            string text,
            bool textReadSucceeded)
        {
            ValueReadSucceeded = valueReadSucceeded;
            IsNull = isNull;
            TypeName = typeName;
            TypeNameReadSucceeded = typeNameReadSucceeded;
            Text = text;
            TextReadSucceeded = textReadSucceeded;
        }

        /// <summary>Whether the receiver could return this field value.</summary>
        public bool ValueReadSucceeded { get; }

        /// <summary>Whether the returned field value was null.</summary>
        public bool IsNull { get; }

        /// <summary>The returned value's type name, or null when the value is null or the type could not be read.</summary>
        public string TypeName { get; }

        /// <summary>Whether TypeName read the returned value's runtime type successfully.</summary>
        public bool TypeNameReadSucceeded { get; }

        /// <summary>The returned value's rendered text, or null when the value is null or text rendering failed.</summary>
        public string Text { get; }

        /// <summary>Whether Text read the returned value successfully.</summary>
        public bool TextReadSucceeded { get; }

        /// <summary>
        /// A null value reports ValueReadSucceeded and IsNull both true, with both read flags
        /// false, since nothing was there to read.
        /// </summary>
        internal static InteractionDescription Capture(object value)
        {
            if (value == null)
                return new InteractionDescription(true, true, null, false, null, false);

            string typeName = null;
            var typeNameReadSucceeded = false;
            // Type name and text are read in separate tries, so a throwing ToString still leaves
            // TypeName available.
            try
            {
                var type = value.GetType();
                // FullName can be null for some types, so the short Name is used instead.
                typeName = type.FullName ?? type.Name;
                typeNameReadSucceeded = true;
            }
            catch (Exception)
            {
                // TypeName stays null and TypeNameReadSucceeded stays false.
            }

            string text = null;
            var textReadSucceeded = false;
            try
            {
                text = value.ToString();
                textReadSucceeded = true;
            }
            catch (Exception)
            {
                // The caller can still inspect TypeName when rendering fails.
            }

            return new InteractionDescription(
                true,
                false,
                typeName,
                typeNameReadSucceeded,
                text,
                textReadSucceeded);
        }

        /// <summary>
        /// ValueReadSucceeded false separates a field that was never read from one that read as
        /// null.
        /// </summary>
        internal static InteractionDescription Unread { get; } =
            new InteractionDescription(false, false, null, false, null, false);
    }
}
