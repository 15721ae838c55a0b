/*
 * Gates two Bolt server callbacks, zipline item attachment and glider drop or pickup, behind
 * policy events that subscribers supply. InstallHarmonyPatches runs once, records the installing
 * thread, and prefixes CoopServerCallbacks.OnEvent for AttachItemToZiplineEvent and PickupGlider.
 * Each event arriving on that thread on the server is copied into a TransportRequest subclass:
 * Unity vectors and quaternions become System.Numerics values, and fields that may fail to read
 * are wrapped in try blocks or in TransportDescription records. Handlers run in order until one
 * rejects, which makes the prefix skip the game's handling. Hook progress is published as an
 * immutable ServerTransportState under ServiceKey.
 */
namespace Dortelio.Sons;

using System.Numerics;
using Bolt;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using Dortelio.Loader;

/// <summary>
/// Immutable snapshot of both transport hooks' statuses and details. PublishState swaps in a new
/// instance for every change.
/// </summary>
public sealed class ServerTransportState
{
    internal ServerTransportState(TransportHookStatus ziplineStatus, string ziplineDetail, TransportHookStatus gliderStatus, string gliderDetail)
    {
        ZiplineStatus = ziplineStatus;
        ZiplineDetail = ziplineDetail;
        GliderStatus = gliderStatus;
        GliderDetail = gliderDetail;
    }
    public TransportHookStatus ZiplineStatus { get; }
    public string ZiplineDetail { get; }
    public TransportHookStatus GliderStatus { get; }
    public string GliderDetail { get; }
}

/// <summary>Common identity and deterministic copies of a transport policy request.</summary>
public abstract class TransportRequest
{
    /// <summary>
    /// Recorded at construction, which in Dispatch happens on the callback thread. Reject succeeds
    /// only from this thread.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private bool _rejected;
    /// <summary>
    /// Cleared by Close once dispatch ends, so later Reject calls return false and leave IsRejected
    /// unchanged.
    /// </summary>
    private bool _acceptingDecisions = true;

    internal TransportRequest(Bolt.Event source)
    {
        var connection = source.RaisedBy;
        Steamworks.CSteamID steamId = default;
        SourceConnectionId = connection?.ConnectionId;
        // RegisteredSteamId is set only when a connection exists, the server reports it as a
        // registered client, and the id is nonzero. Otherwise it stays null.
        if (connection is not null && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref steamId) && steamId.m_SteamID != 0) RegisteredSteamId = steamId.m_SteamID;
        SourceSession = ServerSessions.ResolveSource(connection);
        ReceivedAt = DateTimeOffset.UtcNow;
        // Unity and Bolt frame counters record the frames on which the request was captured.
        ReceivedUnityFrame = Time.frameCount;
        ReceivedBoltFrame = BoltNetwork.frame;
    }

    public uint? SourceConnectionId { get; }
    public ServerSession? SourceSession { get; }
    public ulong? RegisteredSteamId { get; }
    public DateTimeOffset ReceivedAt { get; }
    public int ReceivedUnityFrame { get; }
    public int ReceivedBoltFrame { get; }
    /// <summary>Whether any handler rejected this request.</summary>
    public bool IsRejected => Volatile.Read(ref _rejected);
    /// <summary>Rejects the request. Only the server-callback thread may reject before the decision closes.</summary>
    public bool Reject()
    {
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions) return false;
        Volatile.Write(ref _rejected, true);
        return true;
    }
    internal void Close() => _acceptingDecisions = false;
    /// <summary>
    /// Converts to System.Numerics value types, so requests expose plain values instead of Unity
    /// types.
    /// </summary>
    internal static System.Numerics.Vector3 Copy(UnityEngine.Vector3 value) => new(value.x, value.y, value.z);
    internal static System.Numerics.Quaternion Copy(UnityEngine.Quaternion value) => new(value.x, value.y, value.z, value.w);
}

/// <summary>A client request to attach an item to a zipline.</summary>
public sealed class ZiplineItemRequest : TransportRequest
{
    internal ZiplineItemRequest(AttachItemToZiplineEvent source) : base(source)
    {
        // Read outside any try. If it throws, the constructor fails, Dispatch's catch finds
        // request still null, reports the failure and skips the original callback. The other
        // fields are optional and stay null when their reads throw.
        RequestedZiplineNetworkId = source.GetTargetZiplineNetworkIdValue().PackedValue;
        try { RequestedItemId = source.ItemId; }
        catch (Exception) { }
        try { RequestedPosition = Copy(source.Position); }
        catch (Exception) { }
        try { RequestedDirection = Copy(source.Direction); }
        catch (Exception) { }
    }

    /// <summary>Sons' unresolved Bolt network token; deliberately not validated or resolved by the loader.</summary>
    public ulong RequestedZiplineNetworkId { get; }
    public int? RequestedItemId { get; }
    public System.Numerics.Vector3? RequestedPosition { get; }
    public System.Numerics.Vector3? RequestedDirection { get; }
}

/// <summary>Sons' glider drop or pickup request.</summary>
public sealed class GliderRequest : TransportRequest
{
    /// <summary>
    /// Property initializers run before the constructor body, so both descriptions stay Unread
    /// unless a capture below completes.
    /// </summary>
    public TransportDescription PrefabDescription { get; } = TransportDescription.Unread;
    public TransportDescription TargetEntityDescription { get; } = TransportDescription.Unread;
    internal GliderRequest(PickupGlider source) : base(source)
    {
        IsDrop = source.dropGlider;
        // For a drop, the prefab id, drop position and drop rotation are required reads. An
        // exception from any of them aborts construction and so rejects the callback through
        // Dispatch. The target network id is optional here.
        if (IsDrop)
        {
            var prefabId = source.gliderId;
            RequestedPrefabId = prefabId.Value;
            PrefabDescription = TransportDescription.Capture(prefabId);
            RequestedDropPosition = Copy(source.dropPos);
            RequestedDropRotation = Copy(source.dropRot);
            try { RequestedTargetNetworkId = source.GettargetEntityNetworkIdValue().PackedValue; }
            catch (Exception) { }
        }
        else
        {
            // For a pickup, the target network id is the required read instead, and the prefab and
            // drop fields become optional.
            RequestedTargetNetworkId = source.GettargetEntityNetworkIdValue().PackedValue;
            try
            {
                var prefabId = source.gliderId;
                // The description is set before the id, so if reading Value throws,
                // PrefabDescription is filled while RequestedPrefabId stays null.
                PrefabDescription = TransportDescription.Capture(prefabId);
                RequestedPrefabId = prefabId.Value;
            }
            catch (Exception) { }
            try { RequestedDropPosition = Copy(source.dropPos); }
            catch (Exception) { }
            try { RequestedDropRotation = Copy(source.dropRot); }
            catch (Exception) { }
        }
        // Velocity and target-entity description are optional for both drops and pickups. A failed
        // read leaves null or Unread.
        try { RequestedTargetVelocity = Copy(source.targetVelocity); }
        catch (Exception) { }
        try { TargetEntityDescription = TransportDescription.Capture(source.targetEntity); }
        catch (Exception) { }
    }
    public bool IsDrop { get; }
    public ulong? RequestedTargetNetworkId { get; }
    public int? RequestedPrefabId { get; }
    public System.Numerics.Vector3? RequestedDropPosition { get; }
    public System.Numerics.Quaternion? RequestedDropRotation { get; }
    public System.Numerics.Vector3? RequestedTargetVelocity { get; }
}
/// <summary>
/// Records what could be read about an opaque value: whether a read happened, whether the value was
/// null, and its type name and text, each with its own success flag.
/// </summary>
public sealed class TransportDescription
{
    private TransportDescription(bool valueReadSucceeded, bool isNull, string? typeName, bool typeNameReadSucceeded, string? text, bool textReadSucceeded)
    {
        ValueReadSucceeded = valueReadSucceeded;
        IsNull = isNull;
        TypeName = typeName;
        TypeNameReadSucceeded = typeNameReadSucceeded;
        Text = text;
        TextReadSucceeded = textReadSucceeded;
    }
    internal static TransportDescription Capture(object? value)
    {
        // A null value is a successful read with IsNull true and both text flags false. This
        // differs from Unread, whose ValueReadSucceeded is false.
        if (value is null) return new TransportDescription(true, true, null, false, null, false);
        string? name = null;
        var nameRead = false;
        string? text = null;
        var textRead = false;
        // Each part is read in its own try. For example, a throwing ToString yields TypeName set,
        // TypeNameReadSucceeded true, Text null and TextReadSucceeded false.
        try { var type = value.GetType(); name = type.FullName ?? type.Name; nameRead = true; } catch (Exception) { }
        try { text = value.ToString(); textRead = true; } catch (Exception) { }
        return new TransportDescription(true, false, name, nameRead, text, textRead);
    }
    public bool ValueReadSucceeded { get; }
    public bool IsNull { get; }
    public string? TypeName { get; }
    public bool TypeNameReadSucceeded { get; }
    public string? Text { get; }
    public bool TextReadSucceeded { get; }

    /// <summary>
    /// Shared default for descriptions never captured, or whose capture threw before assignment.
    /// </summary>
    internal static TransportDescription Unread { get; } = new(false, false, null, false, null, false);
}

/// <summary>Exposes and controls two server transport callbacks that had no public policy event.</summary>
public static class ServerTransports
{
    public const string ServiceKey = "solmerel.sons.serverTransports";
    private static ServerTransportState _state = new(TransportHookStatus.NotAttempted, "The zipline hook has not been installed.", TransportHookStatus.NotAttempted, "The glider hook has not been installed.");
    private static int _installationAttempted;
    private static int _ownerThreadId;
    private static int _reportedDispatchFailure;
    /// <summary>Each handler may deliberately reject a loader-readable zipline attachment request.</summary>
    public static event Action<ZiplineItemRequest>? AttachingZiplineItem;
    /// <summary>Each handler may deliberately reject a loader-readable glider drop or pickup request.</summary>
    public static event Action<GliderRequest>? HandlingGlider;
    public static ServerTransportState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string>? addStartupWarning)
    {
        // Exchange lets only the first call proceed. Any later call returns immediately, whatever
        // the first outcome was.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(true, TransportHookStatus.Disabled, detail);
            PublishState(false, TransportHookStatus.Disabled, detail);
            addStartupWarning?.Invoke("Server transport policy hooks were not installed: " + detail);
            return;
        }
        // Dispatch compares every callback's thread with this one.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        InstallHook(true, typeof(AttachItemToZiplineEvent), nameof(BeforeAttachZiplineItem), addStartupWarning);
        InstallHook(false, typeof(PickupGlider), nameof(BeforeHandleGlider), addStartupWarning);
    }

    private static void InstallHook(bool zipline, Type eventType, string prefixName, Action<string>? addStartupWarning)
    {
        PublishState(zipline, TransportHookStatus.Installing, "Registering the transport receiver hook.");
        try
        {
            // A null lookup becomes MissingMethodException, so a missing overload follows the
            // Failed path.
            var target = AccessTools.Method(typeof(CoopServerCallbacks), "OnEvent", new[] { eventType }) ?? throw new MissingMethodException(typeof(CoopServerCallbacks).FullName, "OnEvent(" + eventType.Name + ")");
            // First priority and the before list let this prefix decide ahead of other prefixes,
            // including those under the sonssdk_harmony id.
            var prefix = new HarmonyMethod(typeof(ServerTransports), prefixName) { priority = Priority.First, before = new[] { "sonssdk_harmony" } };
            new Harmony("com.solmerel.sotf.endnightloader.sons-server-transports").Patch(target, prefix: prefix);
        }
        catch (Exception exception)
        {
            PublishState(zipline, TransportHookStatus.Failed, "Transport hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server " + eventType.Name + " policy hook failed: " + exception);
            return;
        }
        // Installed means only that Patch returned without throwing. Nothing here checks that
        // callbacks reach the prefix.
        PublishState(zipline, TransportHookStatus.Installed, "Transport receiver hook registered. Live handling and policy decisions remain unverified.");
    }
    /// <summary>
    /// False skips the game's OnEvent. If an earlier prefix already skipped it, handlers are not
    /// called at all.
    /// </summary>
    private static bool BeforeAttachZiplineItem(AttachItemToZiplineEvent __0, bool __runOriginal) => __runOriginal && Dispatch(__0, AttachingZiplineItem, source => new ZiplineItemRequest(source));
    private static bool BeforeHandleGlider(PickupGlider __0, bool __runOriginal) => __runOriginal && Dispatch(__0, HandlingGlider, source => new GliderRequest(source));

    private static bool Dispatch<TEvent, TRequest>(TEvent source, Action<TRequest>? handlers, Func<TEvent, TRequest> capture)
        where TEvent : Bolt.Event
        where TRequest : TransportRequest
    {
        // With no subscribers, nothing is captured and the original always runs.
        if (handlers is null) return true;
        TRequest? request = null;
        try
        {
            // Respect the native host/client guard for replay and local invocation paths.
            if (!BoltNetwork.isServer) return true;
            // A callback on any thread other than the installer's is refused without capturing a
            // request, and the game's handling is skipped.
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportDispatchFailure("A subscribed transport callback ran outside the loader's game thread.");
                return false;
            }
            request = capture(source);
            // Handlers run in subscription order. The first rejection stops the loop, so later
            // handlers never see the request.
            foreach (var handler in Delegate.EnumerateInvocationList(handlers))
            {
                handler(request);
                if (request.IsRejected) return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            // A handler exception marks the request rejected before Close in finally. If capture
            // itself threw, request is null and only the report and the false result remain.
            request?.Reject();
            ReportDispatchFailure("Reading transport context or running a policy handler failed (" + exception.GetType().FullName + ").");
            return false;
        }
        finally { request?.Close(); }
    }
    private static void PublishState(bool zipline, TransportHookStatus status, string detail)
    {
        // Rebuilds the snapshot changing only one hook's half. For example, Failed for the glider
        // keeps the zipline status and detail untouched.
        var current = State;
        var state = zipline
            ? new ServerTransportState(status, detail, current.GliderStatus, current.GliderDetail)
            : new ServerTransportState(current.ZiplineStatus, current.ZiplineDetail, status, detail);
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }
    private static void ReportDispatchFailure(string detail)
    {
        // Only the first dispatch failure is logged, and the flag is never reset. Logging
        // exceptions are swallowed so reporting cannot throw into the game callback.
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0) return;
        try { RuntimeEntryPoint.LogSource?.LogWarning("Server transport policy rejected a callback: " + detail + " Further dispatch failures will not be logged."); }
        catch (Exception) { }
    }
}
