/*
 * Records and checks whether mods may send network messages in Sons, without sending anything, and
 * publishes a readiness snapshot for the rest of the SDK. Mods register channels keyed by a
 * normalized mod id and channel id. PlanMessage checks identity, target, payload size and
 * registration, then grades an accepted plan against the last published Bolt session state and the
 * transport flag. Every change to channels or plans ends in Refresh, which probes BoltNetwork,
 * copies channels and plan counters under SyncRoot into an immutable NetworkingSnapshot, and
 * publishes it as a service under ServiceKey. Initialize hooks game events and registers the menu
 * provider that renders that snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Dortelio.Loader;

namespace Dortelio.Sons;

/// <summary>
/// All state is static and process-wide; SyncRoot guards the channel table, the plan counters, the
/// last-plan fields and the published snapshot.
/// </summary>
public static class Networking
{
    /// <summary>
    /// Publish stores each snapshot under this key through Modding.SetService, and the snapshot
    /// constructor falls back to it when given a null key.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.networking";
    /// <summary>
    /// The cap only blocks new keys. Re-registering a channel that already exists still succeeds
    /// when the table holds 256 entries.
    /// </summary>
    public const int MaxChannelCount = 256;
    /// <summary>
    /// Checked against the trimmed, lowercased channel id; mod ids have no length bound here.
    /// </summary>
    public const int MaxChannelIdLength = 96;
    /// <summary>
    /// 65535 itself passes; 65536 is rejected with payload-too-large.
    /// </summary>
    public const int MaxPlannedPayloadBytes = 65535;

    /// <summary>
    /// While this is false, a plan that passes every session gate still ends as DEFERRED with
    /// reason transport-disabled, and CanSendNow stays false.
    /// </summary>
    private static readonly bool RuntimeTransportEnabledValue = false;
    /// <summary>
    /// Bolt probing and game-state reads happen outside this lock; only copying and writing shared
    /// fields happen inside it.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Keys match ignoring case on both parts. ChannelKey also trims and lowercases before every
    /// lookup, so "MyMod"/" Chat " and "mymod"/"chat" name the same channel.
    /// </summary>
    private static readonly Dictionary<(string ModId, string ChannelId), NetworkChannelSnapshot> Channels = new(
        EqualityComparer<(string ModId, string ChannelId)>.Create(
            (left, right) => string.Equals(left.ModId, right.ModId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.ChannelId, right.ChannelId, StringComparison.OrdinalIgnoreCase),
            key => HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(key.ModId),
                StringComparer.OrdinalIgnoreCase.GetHashCode(key.ChannelId))));
    /// <summary>
    /// The order matches the TargetName mapping. This field must stay above _state because static
    /// initializers run in textual order and CreateUnknown reads SupportedTargets; declared later,
    /// it would still be null and the first snapshot would get an empty target list.
    /// </summary>
    private static readonly IReadOnlyList<string> SupportedTargetNames = Array.AsReadOnly(new[]
    {
        "only-self",
        "only-server",
        "all-clients",
        "everyone",
        "others",
        "connection"
    });

    /// <summary>
    /// Keeps a second Initialize call from subscribing to the GameRuntime events again.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Holds the PENDING, not-ready snapshot until Initialize or a Refresh replaces it.
    /// </summary>
    private static NetworkingSnapshot _state = NetworkingSnapshot.CreateUnknown();
    /// <summary>
    /// Only RecordPlan writes these plan fields, and it does so under SyncRoot; CreateSnapshot
    /// copies them into each snapshot. Their starting values match what CreateUnknown reports.
    /// </summary>
    private static int _planRequestCount;
    private static int _acceptedPlanCount;
    private static int _rejectedPlanCount;
    private static string _lastPlanStatus = "INFO";
    private static string _lastPlanDetail = "No network message plan has been validated.";
    private static string _lastPlanReason = "none";
    private static string _lastPlanModId = "";
    private static string _lastPlanChannelId = "";
    private static string _lastPlanTarget = "none";
    private static int _lastPlanPayloadBytes;

    public static NetworkingSnapshot State
    {
        // Returns the last published snapshot without probing, so it can lag behind the game until
        // the next Refresh.
        get { lock (SyncRoot) { return _state; } }
    }

    /// <summary>
    /// False in the unknown snapshot and true in every snapshot from CreateSnapshot, so it becomes
    /// true after the first Refresh.
    /// </summary>
    public static bool Ready => State.Ready;
    public static bool PlanningEnabled => true;
    public static bool RuntimeTransportEnabled => RuntimeTransportEnabledValue;
    public static IReadOnlyList<string> SupportedTargets => SupportedTargetNames;

    /// <summary>
    /// Returns a copy made under the lock, sorted by mod id and then channel id ignoring case, so
    /// callers can enumerate it while channels change.
    /// </summary>
    public static IReadOnlyList<NetworkChannelSnapshot> GetChannels()
    {
        lock (SyncRoot)
        {
            return Channels.Values
                .OrderBy(channel => channel.ModId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(channel => channel.ChannelId, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    public static bool TryRegisterMessageChannel(string? modId, string? channelId, out NetworkChannelSnapshot? channel)
    {
        // Registers with an empty description.
        return TryRegisterMessageChannel(modId, channelId, "", out channel);
    }

    public static bool TryRegisterMessageChannel(string? modId, string? channelId, string? description, out NetworkChannelSnapshot? channel)
    {
        channel = null;
        // Invalid ids return false. The reason code from TryNormalizeChannel is discarded here,
        // unlike in PlanMessage.
        if (!TryNormalizeChannel(modId, channelId, out var normalizedModId, out var normalizedChannelId, out _))
        {
            return false;
        }

        lock (SyncRoot)
        {
            // Example: with 256 channels, registering a new pair returns false, but registering an
            // existing pair falls through and replaces it.
            if (Channels.Count >= MaxChannelCount && !Channels.ContainsKey(ChannelKey(normalizedModId, normalizedChannelId)))
            {
                return false;
            }

            // A re-registration replaces the stored snapshot, so its description and RegisteredUtc
            // take the new values. A null description is stored as "".
            channel = new NetworkChannelSnapshot(
                normalizedModId,
                normalizedChannelId,
                description ?? "",
                DateTimeOffset.UtcNow.ToString("O"));
            Channels[ChannelKey(normalizedModId, normalizedChannelId)] = channel;
        }

        // Refresh runs after the lock is released because it probes Bolt and then takes the lock
        // itself. It republishes so the service snapshot lists the new channel.
        Refresh();
        return true;
    }

    public static bool TryUnregisterMessageChannel(string? modId, string? channelId)
    {
        // Invalid ids return false, the same result as an unknown channel.
        if (!TryNormalizeChannel(modId, channelId, out var normalizedModId, out var normalizedChannelId, out _))
        {
            return false;
        }

        bool removed;
        lock (SyncRoot)
        {
            removed = Channels.Remove(ChannelKey(normalizedModId, normalizedChannelId));
        }

        // Only an actual removal republishes; removing an unknown channel leaves the published
        // snapshot unchanged.
        if (removed)
        {
            Refresh();
        }

        return removed;
    }

    /// <summary>
    /// Always returns a plan and never sends. Checks run in a fixed order, and the first failure
    /// sets the reason with status CHECK. Once the channel is confirmed registered, the plan is
    /// accepted and graded DEFERRED or READY. Every call, accepted or rejected, is counted and
    /// republished.
    /// </summary>
    public static NetworkMessagePlan PlanMessage(
        string? modId,
        string? channelId,
        NetworkTarget target,
        int payloadBytes = 0,
        string? targetConnectionId = null,
        bool requiresServerAuthority = false)
    {
        // The gates below use the snapshot from the last Refresh, not a fresh probe. If no Refresh
        // has run since Initialize, this is the unknown snapshot with BoltAvailable false, so an
        // otherwise valid plan gets DEFERRED with reason bolt-unavailable.
        var current = State;
        var targetName = TargetName(target);
        var channelKnown = false;
        var canSendNow = false;
        var status = "CHECK";
        var reason = "invalid";
        var detail = "Network message plan is invalid.";
        // Negative sizes are clamped to zero for the recorded plan, while the check below still
        // tests the raw value. Example: -5 records 0 bytes with reason invalid-payload-size.
        var normalizedPayloadBytes = Math.Max(0, payloadBytes);

        if (!TryNormalizeChannel(modId, channelId, out var normalizedModId, out var normalizedChannelId, out var channelReason))
        {
            reason = channelReason;
            // Maps the normalization reason to its message text.
            detail = ChannelReasonDetail(channelReason);
        }
        else if (!IsSupportedTarget(target))
        {
            reason = "unsupported-target";
            detail = "Unsupported network target.";
        }
        else if (payloadBytes < 0)
        {
            reason = "invalid-payload-size";
            detail = "Planned payload size cannot be negative.";
        }
        else if (normalizedPayloadBytes > MaxPlannedPayloadBytes)
        {
            // Compares the already-clamped value, so only positive sizes above the bound reach
            // this branch.
            reason = "payload-too-large";
            detail = "Planned payload exceeds the planning payload bound.";
        }
        else if (target == NetworkTarget.Connection && string.IsNullOrWhiteSpace(targetConnectionId))
        {
            // Only the Connection target needs a connection id. For other targets, any id given is
            // kept in the plan without being checked.
            reason = "missing-target-connection";
            detail = "A connection target requires a target connection id.";
        }
        else if (!HasChannel(normalizedModId!, normalizedChannelId!))
        {
            // Registration is checked last, so a malformed request reports its own reason first.
            // The ids are non-empty here because normalization succeeded.
            reason = "channel-not-registered";
            detail = "Register the mod-owned network channel before planning messages on it.";
        }
        else
        {
            // channelKnown becomes the plan's Accepted flag, so DEFERRED plans count as accepted
            // in RecordPlan.
            channelKnown = true;
            if (!current.BoltAvailable)
            {
                status = "DEFERRED";
                reason = "bolt-unavailable";
                detail = "Message plan accepted, but Bolt networking was not visible to the runtime probe.";
            }
            else if (!current.BoltNetworkRunning && RequiresActiveNetwork(target))
            {
                // OnlySelf skips this gate. Example: with Bolt visible but not running, an
                // Everyone plan stops here, while an OnlySelf plan moves on to the authority
                // check.
                status = "DEFERRED";
                reason = "network-not-running";
                detail = "Message plan accepted, but the current Sons session is not running multiplayer networking.";
            }
            else if (requiresServerAuthority && !current.IsServer)
            {
                // Server authority is judged only by the IsServer flag from the last probe.
                status = "DEFERRED";
                reason = "server-authority-required";
                detail = "Message plan accepted, but this runtime is not the multiplayer server.";
            }
            else if (!RuntimeTransportEnabled)
            {
                // Reached only when Bolt is visible and the network and authority gates pass.
                status = "DEFERRED";
                reason = "transport-disabled";
                detail = "Message plan accepted. Planning never sends; use Packets, Datagrams or Messenger for traffic.";
            }
            else
            {
                canSendNow = true;
                status = "READY";
                reason = "ready";
                detail = "Networking gate accepted the plan for transport.";
            }
        }

        // When normalization failed, the ids may be empty, and the plan stores them as "".
        var plan = new NetworkMessagePlan(
            normalizedModId ?? "",
            normalizedChannelId ?? "",
            target,
            targetName,
            targetConnectionId ?? "",
            normalizedPayloadBytes,
            requiresServerAuthority,
            channelKnown,
            canSendNow,
            RuntimeTransportEnabled,
            status,
            reason,
            detail,
            DateTimeOffset.UtcNow.ToString("O"));

        // The plan is recorded before Refresh so the republished snapshot already includes its
        // counts and last-plan fields.
        RecordPlan(plan);
        Refresh();
        return plan;
    }

    /// <summary>
    /// Builds a fresh snapshot and publishes it. Mutating calls, game events and the menu page all
    /// call this.
    /// </summary>
    public static NetworkingSnapshot Refresh()
    {
        var snapshot = CreateSnapshot();
        Publish(snapshot);
        return snapshot;
    }

    internal static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        // The flag is set before subscribing, so the subscriptions happen at most once.
        _initialized = true;
        // Each scene, world or lifecycle change republishes, so State follows the session.
        GameRuntime.SceneChanged += _ => Refresh();
        GameRuntime.WorldChanged += _ => Refresh();
        GameRuntime.Lifecycle += _ => Refresh();
        // Publishes the pending snapshot so the service key exists before the first Refresh.
        Publish(NetworkingSnapshot.CreateUnknown());
        // A registration failure is only logged; planning and channels still work without the menu
        // page.
        if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Dortelio SDK networking provider could not be registered.");
        }
    }

    private static void Publish(NetworkingSnapshot snapshot)
    {
        lock (SyncRoot)
        {
            // A null is replaced with the unknown snapshot, so State and the service never hold
            // null.
            _state = snapshot ?? NetworkingSnapshot.CreateUnknown();
            // The service is set inside the same lock as _state, so concurrent publishers cannot
            // interleave between the two updates.
            Modding.SetService(ServiceKey, _state);
        }
    }

    private static void RecordPlan(NetworkMessagePlan? plan)
    {
        lock (SyncRoot)
        {
            _planRequestCount++;
            // Plans with Accepted false, which are CHECK plans, are counted as rejected, and so is
            // a null plan.
            if (plan?.Accepted == true)
            {
                _acceptedPlanCount++;
            }
            else
            {
                _rejectedPlanCount++;
            }

            // A null plan is recorded as CHECK with reason null-plan and empty ids.
            _lastPlanStatus = plan?.Status ?? "CHECK";
            _lastPlanDetail = plan?.Detail ?? "Network message plan was null.";
            _lastPlanReason = plan?.ReasonCode ?? "null-plan";
            _lastPlanModId = plan?.ModId ?? "";
            _lastPlanChannelId = plan?.ChannelId ?? "";
            _lastPlanTarget = plan?.TargetName ?? "unknown";
            _lastPlanPayloadBytes = plan?.PayloadBytes ?? 0;
        }
    }

    private static NetworkingSnapshot CreateSnapshot()
    {
        // Game state, environment and the Bolt probe are read before the lock is taken, so the
        // lock is never held while probing.
        var game = GameRuntime.State;
        var environment = GameRuntime.Environment;
        var networkProbe = ProbeNetwork();

        IReadOnlyList<NetworkChannelSnapshot> channels;
        int planRequestCount;
        int acceptedPlanCount;
        int rejectedPlanCount;
        string lastPlanStatus;
        string lastPlanDetail;
        string lastPlanReason;
        string lastPlanModId;
        string lastPlanChannelId;
        string lastPlanTarget;
        int lastPlanPayloadBytes;
        lock (SyncRoot)
        {
            // Uses the same ordering as GetChannels.
            channels = Channels.Values
                .OrderBy(channel => channel.ModId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(channel => channel.ChannelId, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            planRequestCount = _planRequestCount;
            acceptedPlanCount = _acceptedPlanCount;
            rejectedPlanCount = _rejectedPlanCount;
            lastPlanStatus = _lastPlanStatus ?? "";
            lastPlanDetail = _lastPlanDetail ?? "";
            lastPlanReason = _lastPlanReason ?? "";
            lastPlanModId = _lastPlanModId ?? "";
            lastPlanChannelId = _lastPlanChannelId ?? "";
            lastPlanTarget = _lastPlanTarget ?? "";
            lastPlanPayloadBytes = _lastPlanPayloadBytes;
        }

        // A built snapshot always reports READY and Ready true. Bolt or session problems appear in
        // the probe and session fields instead.
        var status = "READY";
        var detail = "Networking planning is available. It validates message intent only; Packets, Datagrams, ControlTransport and Messenger carry traffic.";
        // Session mode comes from the live environment and this probe, not from the previously
        // published snapshot.
        var sessionMode = ClassifySession(environment, networkProbe);
        return new NetworkingSnapshot(
            ServiceKey,
            DateTimeOffset.UtcNow.ToString("O"),
            true,
            status,
            detail,
            game?.SceneName ?? "",
            game?.SceneKind ?? "",
            game?.IsInWorld ?? false,
            environment?.IsDedicatedServer ?? false,
            networkProbe.BoltAvailable,
            networkProbe.BoltProbeStatus,
            networkProbe.BoltProbeDetail,
            networkProbe.BoltNetworkRunning,
            networkProbe.IsServer,
            networkProbe.IsClient,
            sessionMode,
            PlanningEnabled,
            RuntimeTransportEnabled,
            "not-installed",
            "Planning installs no hooks; Packets, Datagrams, ControlTransport and Messenger own the Bolt transport hooks.",
            SupportedTargetNames,
            channels,
            MaxChannelCount,
            MaxChannelIdLength,
            MaxPlannedPayloadBytes,
            planRequestCount,
            acceptedPlanCount,
            rejectedPlanCount,
            lastPlanStatus,
            lastPlanDetail,
            lastPlanReason,
            lastPlanModId,
            lastPlanChannelId,
            lastPlanTarget,
            lastPlanPayloadBytes);
    }

    /// <summary>
    /// Takes the lock on its own. The ids are normalized again through ChannelKey.
    /// </summary>
    private static bool HasChannel(string modId, string channelId)
    {
        lock (SyncRoot)
        {
            return Channels.ContainsKey(ChannelKey(modId, channelId));
        }
    }

    private static bool TryNormalizeChannel(
        string? modId,
        string? channelId,
        out string normalizedModId,
        out string normalizedChannelId,
        out string reason)
    {
        // Both ids are normalized before any check, so whitespace-only ids become "" and report as
        // missing. The mod id is checked first, so if both are missing the reason is
        // missing-mod-id.
        normalizedModId = NormalizeId(modId);
        normalizedChannelId = NormalizeId(channelId);
        if (string.IsNullOrWhiteSpace(normalizedModId))
        {
            reason = "missing-mod-id";
            return false;
        }

        if (string.IsNullOrWhiteSpace(normalizedChannelId))
        {
            reason = "missing-channel-id";
            return false;
        }

        // The length counts after trimming. Example: a 96-character id passes, while a
        // 97-character id fails with channel-id-too-long.
        if (normalizedChannelId.Length > MaxChannelIdLength)
        {
            reason = "channel-id-too-long";
            return false;
        }

        reason = "validated";
        return true;
    }

    private static string NormalizeId(string? value)
    {
        // Null or whitespace becomes "". Other values are trimmed and lowercased with the
        // invariant culture; for example, " Chat " becomes "chat".
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Normalizes again, so callers may pass raw ids and still hit the same key.
    /// </summary>
    private static (string ModId, string ChannelId) ChannelKey(string? modId, string? channelId)
    {
        return (NormalizeId(modId), NormalizeId(channelId));
    }

    private static string ChannelReasonDetail(string reason)
    {
        // Reason codes not listed here fall back to the generic message.
        return reason switch
        {
            "missing-mod-id" => "A mod id is required for network channel ownership.",
            "missing-channel-id" => "A network channel id is required.",
            "channel-id-too-long" => $"Network channel ids are bounded to {MaxChannelIdLength} characters.",
            _ => "Network channel identity is invalid."
        };
    }

    private static bool IsSupportedTarget(NetworkTarget target)
    {
        // Any value outside the six named members, such as a cast integer, is rejected with
        // unsupported-target.
        return target == NetworkTarget.OnlySelf
            || target == NetworkTarget.OnlyServer
            || target == NetworkTarget.AllClients
            || target == NetworkTarget.Everyone
            || target == NetworkTarget.Others
            || target == NetworkTarget.Connection;
    }

    private static bool RequiresActiveNetwork(NetworkTarget target)
    {
        // Every target except OnlySelf needs a running Bolt network.
        return target != NetworkTarget.OnlySelf;
    }

    private static string TargetName(NetworkTarget target)
    {
        // Names match SupportedTargetNames. Unlisted values map to "unknown".
        return target switch
        {
            NetworkTarget.OnlySelf => "only-self",
            NetworkTarget.OnlyServer => "only-server",
            NetworkTarget.AllClients => "all-clients",
            NetworkTarget.Everyone => "everyone",
            NetworkTarget.Others => "others",
            NetworkTarget.Connection => "connection",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Any exception while reading the three BoltNetwork properties marks Bolt as unavailable, with
    /// status CHECK and the message in the detail. Otherwise Bolt is visible, and the status is
    /// READY if any flag is true or INFO if all three are false.
    /// </summary>
    private static NetworkProbe ProbeNetwork()
    {
        bool running;
        bool isServer;
        bool isClient;
        try
        {
            running = BoltNetwork.isRunning;
            isServer = BoltNetwork.isServer;
            isClient = BoltNetwork.isClient;
        }
        catch (Exception ex)
        {
            return new NetworkProbe(false, "CHECK", $"Bolt probe failed: {ex.Message}", false, false, false);
        }

        var status = running || isServer || isClient ? "READY" : "INFO";
        var detail = $"BoltNetwork visible; running {running}, server {isServer}, client {isClient}.";
        return new NetworkProbe(true, status, detail, running, isServer, isClient);
    }

    private static string ClassifySession(EnvironmentSnapshot? environment, NetworkProbe probe)
    {
        // The order of checks settles overlaps. A dedicated server wins over every probe result. A
        // running network with both the server and client flags set is classified as
        // MultiplayerServer. A running network with neither flag set is classified as Multiplayer.
        if (environment?.IsDedicatedServer == true)
        {
            return "DedicatedServer";
        }

        if (probe.BoltNetworkRunning && probe.IsServer)
        {
            return "MultiplayerServer";
        }

        if (probe.BoltNetworkRunning && probe.IsClient)
        {
            return "MultiplayerClient";
        }

        if (probe.BoltNetworkRunning)
        {
            return "Multiplayer";
        }

        // With no running network, the mode depends on GameRuntime.IsInWorld, which is read live
        // here rather than from the game state captured by CreateSnapshot.
        return GameRuntime.IsInWorld
            ? "SinglePlayerOrOffline"
            : "NoActiveNetwork";
    }

    /// <summary>
    /// Holds the immutable result of one Bolt probe; null strings are stored as "".
    /// </summary>
    private sealed class NetworkProbe
    {
        internal NetworkProbe(
            bool boltAvailable,
            string boltProbeStatus,
            string boltProbeDetail,
            bool boltNetworkRunning,
            bool isServer,
            bool isClient)
        {
            BoltAvailable = boltAvailable;
            BoltProbeStatus = boltProbeStatus ?? "";
            BoltProbeDetail = boltProbeDetail ?? "";
            BoltNetworkRunning = boltNetworkRunning;
            IsServer = isServer;
            IsClient = isClient;
        }

        internal bool BoltAvailable { get; }
        internal string BoltProbeStatus { get; }
        internal string BoltProbeDetail { get; }
        internal bool BoltNetworkRunning { get; }
        internal bool IsServer { get; }
        internal bool IsClient { get; }
    }

    /// <summary>
    /// Menu page that renders the networking snapshot. It needs no authorization and is always
    /// enabled.
    /// </summary>
    private sealed class Provider : IMenuContentProvider
    {
        public string Id => "solmerel.menu.sons.networking";

        public string DisplayName => "Sons Networking";

        public string Kind => "status";

        public int Priority => 724;

        public string Source => "Dortelio Loader";

        public string Description => "Show Sons networking readiness and message planning.";

        public bool RequiresAuthorization => false;

        public bool Enabled => true;

        public MenuContentSnapshot CreateContent()
        {
            return Networking.CreateContent();
        }
    }

    private static MenuContentSnapshot CreateContent()
    {
        // Refreshes first, so the page shows a live probe and the current channels rather than the
        // last published state.
        var snapshot = Refresh();
        return new MenuContentSnapshot(
            "Sons Networking",
            "Multiplayer readiness and network message planning.",
            new[]
            {
                CreateGateSection(snapshot),
                CreateChannelSection(snapshot),
                CreateActivitySection(snapshot)
            });
    }

    /// <summary>
    /// The Scene row shows the scene kind when the scene name is blank. The Dedicated Server row is
    /// marked INFO on a dedicated server and READY otherwise.
    /// </summary>
    private static MenuSectionSnapshot CreateGateSection(NetworkingSnapshot snapshot)
    {
        return new MenuSectionSnapshot(
            "Networking Gate",
            new[]
            {
                Row("Service", snapshot.ServiceKey, snapshot.Status, "Networking planning snapshot."),
                Row("Planning", snapshot.PlanningEnabled ? "Enabled" : "Disabled", snapshot.PlanningEnabled ? "READY" : "CHECK", "Mods can register channels and validate network message intent."),
                Row("Runtime Transport", snapshot.RuntimeTransportEnabled ? "Enabled" : "Disabled", snapshot.RuntimeTransportEnabled ? "READY" : "INFO", "Planning never sends; Packets, Datagrams and Messenger carry traffic."),
                Row("Hook Status", snapshot.TransportHookStatus, "INFO", snapshot.TransportHookDetail),
                Row("Bolt", snapshot.BoltAvailable ? "Visible" : "Unavailable", snapshot.BoltProbeStatus, snapshot.BoltProbeDetail),
                Row("Session", snapshot.SessionMode, snapshot.BoltNetworkRunning ? "READY" : "INFO", $"Server {snapshot.IsServer}, client {snapshot.IsClient}."),
                Row("Dedicated Server", snapshot.IsDedicatedServer ? "Yes" : "No", snapshot.IsDedicatedServer ? "INFO" : "READY", "Executable/runtime classification."),
                Row("Scene", string.IsNullOrWhiteSpace(snapshot.SceneName) ? snapshot.SceneKind : snapshot.SceneName, snapshot.IsInWorld ? "READY" : "INFO", $"In-world {snapshot.IsInWorld}."),
                Row("Targets", string.Join(", ", snapshot.SupportedTargets), "INFO", "Supported planning target names.")
            });
    }

    private static MenuSectionSnapshot CreateChannelSection(NetworkingSnapshot snapshot)
    {
        var rows = new List<MenuRowSnapshot>
        {
            Row("Channels", $"{snapshot.RegisteredChannelCount}/{snapshot.MaxChannelCount}", "INFO", "Registered mod-owned planning channels."),
            Row("Max Payload", $"{snapshot.MaxPlannedPayloadBytes} bytes", "INFO", "Upper bound for a planned payload.")
        };

        // Lists at most 12 channels. Example: 15 registered channels give 12 channel rows plus a
        // More Channels row showing 3.
        foreach (var channel in snapshot.RegisteredChannels.Take(12))
        {
            rows.Add(Row($"{channel.ModId}:{channel.ChannelId}", "Registered", "READY", string.IsNullOrWhiteSpace(channel.Description) ? "Mod-owned planning channel." : channel.Description));
        }

        if (snapshot.RegisteredChannels.Count > 12)
        {
            rows.Add(Row("More Channels", (snapshot.RegisteredChannels.Count - 12).ToString(), "INFO", "Additional channels are present in runtime state."));
        }

        return new MenuSectionSnapshot("Message Channels", rows);
    }

    private static MenuSectionSnapshot CreateActivitySection(NetworkingSnapshot snapshot)
    {
        // The Last Plan and Last Reason rows use the last plan's status as their row status, so a
        // rejected plan shows as CHECK.
        return new MenuSectionSnapshot(
            "Plan Activity",
            new[]
            {
                Row("Plans", $"{snapshot.PlanRequestCount} requested", "INFO", $"{snapshot.AcceptedPlanCount} accepted, {snapshot.RejectedPlanCount} rejected."),
                Row("Last Plan", $"{snapshot.LastPlanTarget} / {snapshot.LastPlanStatus}", snapshot.LastPlanStatus, snapshot.LastPlanDetail),
                Row("Last Channel", LastChannel(snapshot), "INFO", "Last planned mod/channel pair."),
                Row("Last Payload", $"{snapshot.LastPlanPayloadBytes} bytes", "INFO", "Last planned payload size."),
                Row("Last Reason", snapshot.LastPlanReason, snapshot.LastPlanStatus, "Last network plan reason code.")
            });
    }

    private static string LastChannel(NetworkingSnapshot snapshot)
    {
        // Returns "none" when either part is blank, for example after a plan rejected for
        // missing-channel-id.
        if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.LastPlanModId) || string.IsNullOrWhiteSpace(snapshot.LastPlanChannelId))
        {
            return "none";
        }

        return $"{snapshot.LastPlanModId}:{snapshot.LastPlanChannelId}";
    }

    private static MenuRowSnapshot Row(string label, string value, string? status, string detail)
    {
        return new MenuRowSnapshot(label, value, status, detail);
    }
}

/// <summary>
/// Immutable record of one registered channel. Networking stores its ids already trimmed and
/// lowercased, and RegisteredUtc as a round-trip ("O") UTC timestamp.
/// </summary>
public sealed class NetworkChannelSnapshot
{
    internal NetworkChannelSnapshot(string modId, string channelId, string description, string registeredUtc)
    {
        ModId = modId ?? "";
        ChannelId = channelId ?? "";
        Description = description ?? "";
        RegisteredUtc = registeredUtc ?? "";
    }

    public string ModId { get; }
    public string ChannelId { get; }
    public string Description { get; }
    public string RegisteredUtc { get; }
}

/// <summary>
/// Result of PlanMessage. Accepted means the identity, target, payload and registration checks
/// passed. Status is CHECK when the plan is rejected, DEFERRED when a session or transport gate
/// held it back, and READY only together with CanSendNow.
/// </summary>
public sealed class NetworkMessagePlan
{
    internal NetworkMessagePlan(
        string modId,
        string channelId,
        NetworkTarget target,
        string targetName,
        string targetConnectionId,
        int payloadBytes,
        bool requiresServerAuthority,
        bool accepted,
        bool canSendNow,
        bool runtimeTransportEnabled,
        string status,
        string reasonCode,
        string detail,
        string generatedUtc)
    {
        ModId = modId ?? "";
        ChannelId = channelId ?? "";
        Target = target;
        TargetName = targetName ?? "";
        TargetConnectionId = targetConnectionId ?? "";
        // Clamps negative sizes to zero, matching the clamping PlanMessage already does.
        PayloadBytes = Math.Max(0, payloadBytes);
        RequiresServerAuthority = requiresServerAuthority;
        Accepted = accepted;
        CanSendNow = canSendNow;
        RuntimeTransportEnabled = runtimeTransportEnabled;
        Status = status ?? "";
        ReasonCode = reasonCode ?? "";
        Detail = detail ?? "";
        GeneratedUtc = generatedUtc ?? "";
    }

    public string ModId { get; }
    public string ChannelId { get; }
    public NetworkTarget Target { get; }
    public string TargetName { get; }
    public string TargetConnectionId { get; }
    public int PayloadBytes { get; }
    public bool RequiresServerAuthority { get; }
    public bool Accepted { get; }
    public bool CanSendNow { get; }
    public bool RuntimeTransportEnabled { get; }
    public string Status { get; }
    public string ReasonCode { get; }
    public string Detail { get; }
    public string GeneratedUtc { get; }
}

/// <summary>
/// Immutable view of networking readiness, channels and plan activity, published under ServiceKey
/// and read through Networking.State.
/// </summary>
public sealed class NetworkingSnapshot
{
    internal NetworkingSnapshot(
        string serviceKey,
        string generatedUtc,
        bool ready,
        string status,
        string detail,
        string sceneName,
        string sceneKind,
        bool isInWorld,
        bool isDedicatedServer,
        bool boltAvailable,
        string boltProbeStatus,
        string boltProbeDetail,
        bool boltNetworkRunning,
        bool isServer,
        bool isClient,
        string sessionMode,
        bool planningEnabled,
        bool runtimeTransportEnabled,
        string transportHookStatus,
        string transportHookDetail,
        IReadOnlyList<string> supportedTargets,
        IReadOnlyList<NetworkChannelSnapshot> registeredChannels,
        int maxChannelCount,
        int maxChannelIdLength,
        int maxPlannedPayloadBytes,
        int planRequestCount,
        int acceptedPlanCount,
        int rejectedPlanCount,
        string lastPlanStatus,
        string lastPlanDetail,
        string lastPlanReason,
        string lastPlanModId,
        string lastPlanChannelId,
        string lastPlanTarget,
        int lastPlanPayloadBytes)
    {
        ServiceKey = serviceKey ?? Networking.ServiceKey;
        GeneratedUtc = generatedUtc ?? "";
        Ready = ready;
        Status = status ?? "";
        Detail = detail ?? "";
        SceneName = sceneName ?? "";
        SceneKind = sceneKind ?? "";
        IsInWorld = isInWorld;
        IsDedicatedServer = isDedicatedServer;
        BoltAvailable = boltAvailable;
        BoltProbeStatus = boltProbeStatus ?? "";
        BoltProbeDetail = boltProbeDetail ?? "";
        BoltNetworkRunning = boltNetworkRunning;
        IsServer = isServer;
        IsClient = isClient;
        SessionMode = sessionMode ?? "";
        PlanningEnabled = planningEnabled;
        RuntimeTransportEnabled = runtimeTransportEnabled;
        TransportHookStatus = transportHookStatus ?? "";
        TransportHookDetail = transportHookDetail ?? "";
        // Both lists are copied into new arrays, so later changes to the source lists, such as the
        // live channel table, do not show through.
        SupportedTargets = Array.AsReadOnly((supportedTargets ?? Array.Empty<string>()).ToArray());
        RegisteredChannels = Array.AsReadOnly((registeredChannels ?? Array.Empty<NetworkChannelSnapshot>()).ToArray());
        // The count is taken from the copied list rather than passed in, so it always matches
        // RegisteredChannels.
        RegisteredChannelCount = RegisteredChannels.Count;
        // The limits and counters are clamped so they are never negative.
        MaxChannelCount = Math.Max(0, maxChannelCount);
        MaxChannelIdLength = Math.Max(0, maxChannelIdLength);
        MaxPlannedPayloadBytes = Math.Max(0, maxPlannedPayloadBytes);
        PlanRequestCount = Math.Max(0, planRequestCount);
        AcceptedPlanCount = Math.Max(0, acceptedPlanCount);
        RejectedPlanCount = Math.Max(0, rejectedPlanCount);
        LastPlanStatus = lastPlanStatus ?? "";
        LastPlanDetail = lastPlanDetail ?? "";
        LastPlanReason = lastPlanReason ?? "";
        LastPlanModId = lastPlanModId ?? "";
        LastPlanChannelId = lastPlanChannelId ?? "";
        LastPlanTarget = lastPlanTarget ?? "";
        LastPlanPayloadBytes = Math.Max(0, lastPlanPayloadBytes);
    }

    /// <summary>
    /// Fixed at 1 for every snapshot.
    /// </summary>
    public int Schema => 1;
    public string ServiceKey { get; }
    public string GeneratedUtc { get; }
    public bool Ready { get; }
    public string Status { get; }
    public string Detail { get; }
    public string SceneName { get; }
    public string SceneKind { get; }
    public bool IsInWorld { get; }
    public bool IsDedicatedServer { get; }
    public bool BoltAvailable { get; }
    public string BoltProbeStatus { get; }
    public string BoltProbeDetail { get; }
    public bool BoltNetworkRunning { get; }
    public bool IsServer { get; }
    public bool IsClient { get; }
    public string SessionMode { get; }
    public bool PlanningEnabled { get; }
    public bool RuntimeTransportEnabled { get; }
    public string TransportHookStatus { get; }
    public string TransportHookDetail { get; }
    public IReadOnlyList<string> SupportedTargets { get; }
    public IReadOnlyList<NetworkChannelSnapshot> RegisteredChannels { get; }
    public int RegisteredChannelCount { get; }
    public int MaxChannelCount { get; }
    public int MaxChannelIdLength { get; }
    public int MaxPlannedPayloadBytes { get; }
    public int PlanRequestCount { get; }
    public int AcceptedPlanCount { get; }
    public int RejectedPlanCount { get; }
    public string LastPlanStatus { get; }
    public string LastPlanDetail { get; }
    public string LastPlanReason { get; }
    public string LastPlanModId { get; }
    public string LastPlanChannelId { get; }
    public string LastPlanTarget { get; }
    public int LastPlanPayloadBytes { get; }

    /// <summary>
    /// Builds the pending snapshot used before the first Refresh and when Publish receives null. It
    /// has Ready false, a PENDING probe, an Unknown session, no channels and zero counters, while
    /// still reporting planning as enabled.
    /// </summary>
    internal static NetworkingSnapshot CreateUnknown()
    {
        return new NetworkingSnapshot(
            Networking.ServiceKey,
            DateTimeOffset.UtcNow.ToString("O"),
            false,
            "PENDING",
            "Sons networking planning has not refreshed yet.",
            "",
            "",
            false,
            false,
            false,
            "PENDING",
            "BoltNetwork has not been probed yet.",
            false,
            false,
            false,
            "Unknown",
            true,
            Networking.RuntimeTransportEnabled,
            "not-installed",
            "Planning installs no hooks; Packets, Datagrams, ControlTransport and Messenger own the Bolt transport hooks.",
            Networking.SupportedTargets,
            Array.Empty<NetworkChannelSnapshot>(),
            Networking.MaxChannelCount,
            Networking.MaxChannelIdLength,
            Networking.MaxPlannedPayloadBytes,
            0,
            0,
            0,
            "INFO",
            "No network message plan has been validated.",
            "none",
            "",
            "",
            "none",
            0);
    }
}
