/*
 * Installs Harmony prefixes on the game's free-form construction network handlers so that
 * server-side policy subscribers can inspect and reject placement requests and construction
 * snapshot requests. It also registers a dispatch route whose verdicts come from
 * RouteAuthorityDispatch, which rejects construction replication messages not raised by the server
 * connection. InstallHarmonyPatches runs at most once: it records the calling thread as the owner,
 * installs the authority guard, then the snapshot hook, then the placement hook. Every status
 * change is published as an immutable ServerFreeFormState, both to a volatile field and under
 * ServiceKey. At runtime each prefix wraps the native event in a request object, hands it to
 * subscribers until one rejects, then closes it, and failures are logged once per category.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Threading;
using Bolt;
using Construction.Multiplayer;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Dortelio.Loader;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Dortelio.Sons;

public static class ServerFreeForm
{
    /// <summary>
    /// Key under which every published ServerFreeFormState is stored through Modding.SetService, so
    /// other code can read the latest status without referencing this class.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverFreeForm";
    /// <summary>
    /// Built with the four-argument constructor, so the snapshot-request fields start as
    /// NotAttempted through that constructor's defaults; readers see this state until the first
    /// publish.
    /// </summary>
    private static ServerFreeFormState _state = new ServerFreeFormState(
        FreeFormHookStatus.NotAttempted,
        "The free-form request hook has not been installed.",
        FreeFormHookStatus.NotAttempted,
        "The construction authority guard has not been installed.");
    /// <summary>
    /// Native IL2CPP class pointers of the construction messages that only the server should raise;
    /// filled by RegisterServerMessageClasses during installation and only read afterwards by
    /// IsServerMessageClass.
    /// </summary>
    private static readonly HashSet<nint> ServerMessageClasses = [];
    /// <summary>
    /// Zero until the first call to InstallHarmonyPatches, then one; a failed or disabled attempt
    /// still uses up the single try.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Managed thread id captured at installation; every hook compares the current thread with it
    /// before touching game objects or subscribers.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Each of these four flags goes from zero to one on the first failure of its category, so only
    /// that first failure is logged and later ones are silent.
    /// </summary>
    private static int _reportedDispatchFailure;
    private static int _reportedFeedbackFailure;
    private static int _reportedAuthorityGuardFailure;
    private static int _reportedSnapshotRequestFailure;

    /// <summary>
    /// Raised on the server for each free-form placement event; any subscriber may reject the
    /// request, which skips the game's own handler.
    /// </summary>
    public static event Action<FreeFormRequest>? Receiving;
    /// <summary>
    /// Raised on the server for each request for all construction data; a rejection skips the
    /// game's handler for that request.
    /// </summary>
    public static event Action<FreeFormSnapshotRequest>? SnapshotRequested;

    /// <summary>
    /// The volatile read pairs with the volatile writes in the Publish methods, so a reader on
    /// another thread sees a fully constructed state object.
    /// </summary>
    public static ServerFreeFormState State => Volatile.Read(in _state);

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string>? addStartupWarning)
    {
        // Exchange returns the previous value, so a second call sees one and returns without
        // patching again or republishing any state.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            return;
        // Without confirmed Harmony support nothing is patched, all three parts are marked
        // Disabled with the same detail, and the owner thread id is never recorded.
        if (support == null || !support.SafeForHarmonyPatches)
        {
            string detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(FreeFormHookStatus.Disabled, detail);
            PublishAuthorityGuardState(FreeFormHookStatus.Disabled, detail);
            PublishSnapshotRequestState(FreeFormHookStatus.Disabled, detail);
            addStartupWarning?.Invoke(
                "Server free-form policy hook was not installed: " + detail);
            return;
        }

        // Recorded before any hook is installed, because each prefix rejects callbacks that arrive
        // on a different thread from this one.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        // Each installer catches its own failure and publishes its own status, so a failure in the
        // guard or the snapshot hook does not stop the placement hook from being installed.
        InstallAuthorityGuard(addStartupWarning);
        InstallSnapshotRequestHook(addStartupWarning);
        PublishState(
            FreeFormHookStatus.Installing,
            "Registering the free-form request hook.");
        try
        {
            // AccessTools.Method returns null when the OnEvent overload taking
            // FreeFormPlaceElement is not found; the throw routes that case into the catch below,
            // so the status becomes Failed instead of Installed.
            MethodInfo source = AccessTools.Method(
                typeof(FreeFormSystemNetworkProxyBase),
                nameof(FreeFormSystemNetworkProxyBase.OnEvent),
                [typeof(FreeFormPlaceElement)])
                ?? throw new MissingMethodException(
                    typeof(FreeFormSystemNetworkProxyBase).FullName,
                    nameof(FreeFormSystemNetworkProxyBase.OnEvent) + "(FreeFormPlaceElement)");
            // The binding flags are required because BeforeRequest is private and static; the
            // null-forgiving operator depends on that method keeping its name and signature.
            HarmonyMethod prefix = new(typeof(ServerFreeForm).GetMethod(
                nameof(BeforeRequest),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!)
            {
                // First priority plus the before list ask Harmony to run this prefix ahead of
                // other prefixes, including those of the owner sonssdk_harmony, so a rejection
                // here reaches them as __runOriginal false.
                priority = Priority.First,
                before = ["sonssdk_harmony"]
            };
            // Each hook uses its own Harmony id, keeping the placement and snapshot patches
            // separately identifiable.
            new Harmony("com.solmerel.sotf.endnightloader.sons-server-free-form")
                .Patch(source, prefix: prefix);
        }
        catch (Exception error)
        {
            PublishState(
                FreeFormHookStatus.Failed,
                "Free-form hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke(
                "Server free-form policy hook failed: " + error);
            return;
        }

        // Installed records only that Patch returned without throwing; whether requests are
        // actually seen is reported separately through the dispatch log.
        PublishState(
            FreeFormHookStatus.Installed,
            "Free-form hook registration succeeded. This is not evidence of a received or blocked request.");
    }

    private static void InstallAuthorityGuard(Action<string>? addStartupWarning)
    {
        PublishAuthorityGuardState(
            FreeFormHookStatus.Installing,
            "Registering the construction authority guard.");
        try
        {
            // The message classes are registered before the route, so by the time the gate can
            // route to this guard the set is filled; a missing class throws here and the route is
            // never registered.
            RegisterServerMessageClasses();
            ServerDispatchGate.Register(DispatchRoute.FreeFormAuthority);
        }
        catch (Exception error)
        {
            PublishAuthorityGuardState(
                FreeFormHookStatus.Failed,
                "Construction authority guard registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke(
                "Free-form construction authority guard failed: " + error);
            return;
        }

        PublishAuthorityGuardState(
            FreeFormHookStatus.Installed,
            "Construction authority guard registration succeeded. Multiplayer enforcement remains unverified.");
    }

    private static void RegisterServerMessageClasses()
    {
        // The set is rebuilt from scratch; if a later class pointer is unavailable, the set keeps
        // only the entries added before it.
        ServerMessageClasses.Clear();
        AddServerMessageClass<FreeFormStructureRejected>();
        AddServerMessageClass<FreeFormStructureCreationValidated>();
        AddServerMessageClass<FreeFormStructureCreated>();
        AddServerMessageClass<FreeFormStructureDestroyed>();
        AddServerMessageClass<FreeFormStructureEditedTransform>();
        AddServerMessageClass<FreeFormStructureEditedElements>();
        AddServerMessageClass<FreeFormStructureInsertedElement>();
        AddServerMessageClass<FreeFormStructureEditedLinks>();
        AddServerMessageClass<FreeFormStructureCascadeRepositionSupported>();
        AddServerMessageClass<FreeFormStructureDamagedStatus>();
        AddServerMessageClass<FreeFormFreeLinkChange>();
        AddServerMessageClass<FreeFormSupportingScrewLinkChange>();
        AddServerMessageClass<FreeFormSupportedByScrewLinkChange>();
        AddServerMessageClass<FreeWireConnectorChange>();
        AddServerMessageClass<FreeFormLargeBatchBegin>();
        AddServerMessageClass<FreeFormLargeBatchFinished>();
    }

    private static void AddServerMessageClass<T>()
    {
        // NativeClassPtr is zero when the IL2CPP class for T has not been resolved; throwing stops
        // registration at the first missing type.
        nint native = Il2CppClassPointerStore<T>.NativeClassPtr;
        if (native == nint.Zero)
            throw new InvalidOperationException("The native " + typeof(T).Name + " class is unavailable.");
        ServerMessageClasses.Add(native);
    }

    private static void InstallSnapshotRequestHook(Action<string>? addStartupWarning)
    {
        PublishSnapshotRequestState(
            FreeFormHookStatus.Installing,
            "Registering the construction snapshot-request hook.");
        try
        {
            MethodInfo source = AccessTools.Method(
                typeof(FreeFormSystemNetworkProxyServer),
                nameof(FreeFormSystemNetworkProxyServer.OnEvent),
                [typeof(FreeFormRequestAllData)])
                ?? throw new MissingMethodException(
                    typeof(FreeFormSystemNetworkProxyServer).FullName,
                    nameof(FreeFormSystemNetworkProxyServer.OnEvent) + "(FreeFormRequestAllData)");
            // Same reflection lookup as the placement hook, but for the private static
            // BeforeSnapshotRequest prefix.
            HarmonyMethod prefix = new(typeof(ServerFreeForm).GetMethod(
                nameof(BeforeSnapshotRequest),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!)
            {
                priority = Priority.First,
                before = ["sonssdk_harmony"]
            };
            new Harmony("com.solmerel.sotf.endnightloader.sons-snapshot-requests")
                .Patch(source, prefix: prefix);
        }
        catch (Exception error)
        {
            PublishSnapshotRequestState(
                FreeFormHookStatus.Failed,
                "Snapshot-request hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke(
                "Construction snapshot-request hook failed: " + error);
            return;
        }

        PublishSnapshotRequestState(
            FreeFormHookStatus.Installed,
            "Snapshot-request hook registration succeeded. Live request handling remains unverified.");
    }

    /// <summary>
    /// Harmony prefix on the server proxy's OnEvent for FreeFormRequestAllData; returning true lets
    /// the game's handler run and false skips it.
    /// </summary>
    private static bool BeforeSnapshotRequest(FreeFormRequestAllData __0, bool __runOriginal)
    {
        // When an earlier prefix has already cancelled the original, this one returns false so it
        // stays cancelled and no subscriber runs.
        if (!__runOriginal)
            return false;
        // Copying the event into a local means a subscriber removed after this line is still
        // called for this request, and the null check cannot race with invocation.
        Action<FreeFormSnapshotRequest>? subscribers = SnapshotRequested;
        if (subscribers == null)
            return true;

        FreeFormSnapshotRequest? request = null;
        try
        {
            // On a client or with no session this passes the event straight through without asking
            // subscribers.
            if (!BoltNetwork.isServer)
                return true;
            // An off-thread request is blocked rather than handed to subscribers, since they
            // expect the owner thread.
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportSnapshotRequestFailure(
                    "A snapshot request ran outside the loader's game thread.");
                return false;
            }

            request = new FreeFormSnapshotRequest(__0);
            // Subscribers run in registration order and the loop stops at the first rejection;
            // with three subscribers where the second rejects, the third is never called and the
            // original is skipped.
            foreach (Action<FreeFormSnapshotRequest> subscriber in Delegate.EnumerateInvocationList(subscribers))
            {
                subscriber(request);
                if (request.IsRejected)
                    return false;
            }
            return true;
        }
        catch (Exception error)
        {
            // If the request object was built, it is marked rejected to agree with the false
            // return; if its constructor threw, request is still null and only the log runs.
            request?.Reject();
            ReportSnapshotRequestFailure(
                "Reading snapshot-request context or running a policy handler failed (" +
                error.GetType().FullName + ").");
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns inside the try, so the request is
            // always closed once the callback ends.
            request?.Close();
        }
    }

    internal static bool IsServerMessageClass(nint nativeClass)
    {
        return ServerMessageClasses.Contains(nativeClass);
    }

    /// <summary>
    /// Non-construction messages are forwarded before any thread check. For construction messages:
    /// off-thread is rejected; no raising connection is forwarded; on the server every remotely
    /// raised one is rejected; on a client it is forwarded only when raised by the server
    /// connection; with neither role set it is rejected.
    /// </summary>
    internal static DispatchVerdict RouteAuthorityDispatch(Bolt.Event message)
    {
        nint nativeClass = IL2CPP.il2cpp_object_get_class(message.Pointer);
        if (!IsServerMessageClass(nativeClass))
            return DispatchVerdict.Forward;
        try
        {
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportAuthorityGuardFailure(
                    "A construction replication event ran outside the loader's game thread.");
                return DispatchVerdict.Reject;
            }

            BoltConnection? raiser = message.RaisedBy;
            if (raiser == null)
                return DispatchVerdict.Forward;
            if (BoltNetwork.isServer)
                return DispatchVerdict.Reject;
            if (!BoltNetwork.isClient)
                return DispatchVerdict.Reject;
            BoltConnection? authority = BoltNetwork.server;
            // Both the native pointer and the connection id must equal those of
            // BoltNetwork.server; a missing server connection or a mismatch in either rejects.
            return authority != null &&
                raiser.Pointer == authority.Pointer &&
                raiser.ConnectionId == authority.ConnectionId
                ? DispatchVerdict.Forward
                : DispatchVerdict.Reject;
        }
        catch (Exception error)
        {
            // Any exception while reading authority rejects the message, so a failed read never
            // lets a construction message through.
            ReportAuthorityGuardFailure(
                "Reading construction authority failed (" + error.GetType().FullName + ").");
            return DispatchVerdict.Reject;
        }
    }

    /// <summary>
    /// Sends release failures into the same one-shot log as the authority guard, so together they
    /// produce at most one warning.
    /// </summary>
    internal static void ReportReleaseFailure(Exception error)
    {
        ReportAuthorityGuardFailure(
            "Releasing rejected event storage failed (" + error.GetType().FullName + ").");
    }

    /// <summary>
    /// Harmony prefix on the base proxy's OnEvent for FreeFormPlaceElement; __instance is the proxy
    /// receiving the event and is kept on the request as its dispatch proxy.
    /// </summary>
    private static bool BeforeRequest(
        FreeFormSystemNetworkProxyBase __instance,
        FreeFormPlaceElement __0,
        bool __runOriginal)
    {
        if (!__runOriginal)
            return false;
        Action<FreeFormRequest>? subscribers = Receiving;
        if (subscribers == null)
            return true;
        // Unlike the server check below, this thread check runs on every peer, but only when at
        // least one subscriber exists.
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure("A free-form callback ran outside the loader's game thread.");
            return false;
        }

        FreeFormRequest? request = null;
        try
        {
            if (!BoltNetwork.isServer)
                return true;
            // The constructor copies every field of the native event and can throw, for example on
            // an unparseable tree id; that lands in the catch with request still null.
            request = new FreeFormRequest(__0, __instance);
            foreach (Action<FreeFormRequest> subscriber in Delegate.EnumerateInvocationList(subscribers))
            {
                subscriber(request);
                if (request.IsRejected)
                    return false;
            }
            return true;
        }
        catch (Exception error)
        {
            // Reject on an already rejected request has no effect on feedback, so a subscriber
            // that asked for native feedback before throwing still gets it in the finally block.
            request?.Reject();
            ReportDispatchFailure(
                "Reading free-form context or running a policy handler failed (" +
                error.GetType().FullName + ").");
            return false;
        }
        finally
        {
            // The request is closed before feedback is sent, so subscribers lose the dispatch
            // proxy first; only a Pending status set by RejectWithNativeFeedback triggers the
            // send.
            request?.Close();
            if (request?.NativeFeedbackStatus == FreeFormFeedbackStatus.Pending)
                SendNativeFeedback(request);
        }
    }

    /// <summary>
    /// Resolves the live connection for the request's source session and queues a reliable, ordered
    /// FreeFormStructureRejected to it that carries the request's place action number, recording
    /// the outcome in the request's feedback status.
    /// </summary>
    private static void SendNativeFeedback(FreeFormRequest request)
    {
        bool sending = false;
        try
        {
            BoltConnection? connection = ServerSessions.ResolveCurrent(request.SourceSession);
            // When the session no longer resolves to a connection, nothing is sent and the status
            // becomes Unavailable instead of staying Pending.
            if (connection == null)
            {
                request.SetNativeFeedbackStatus(
                    FreeFormFeedbackStatus.Unavailable);
                return;
            }

            FreeFormStructureRejected evt = FreeFormStructureRejected.Create(
                connection,
                ReliabilityModes.ReliableOrdered);
            evt.PlaceActionNum = request.RequestedPlaceActionNumber;
            // Set just before Send so the catch can tell the cases apart: an exception during Send
            // gives SendUncertain, since the event may have left, while an earlier one gives
            // Failed.
            sending = true;
            evt.Send();
            request.SetNativeFeedbackStatus(FreeFormFeedbackStatus.Queued);
        }
        catch (Exception error)
        {
            request.SetNativeFeedbackStatus(
                sending
                    ? FreeFormFeedbackStatus.SendUncertain
                    : FreeFormFeedbackStatus.Failed);
            // Only the first feedback failure is logged; the status is still recorded on every
            // failing request.
            if (Interlocked.Exchange(ref _reportedFeedbackFailure, 1) != 0)
                return;
            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Free-form rejection feedback failed (" +
                    error.GetType().FullName +
                    "). Further feedback failures will not be logged.");
            }
            catch (Exception)
            {
                // Closed Il2Cpp context is an acceptable terminal state here.
            }
        }
    }

    /// <summary>
    /// Copy-on-write: the placement fields are replaced while the guard and snapshot fields are
    /// carried over from the current state, then the new object is written and published.
    /// </summary>
    private static void PublishState(FreeFormHookStatus status, string detail)
    {
        ServerFreeFormState current = State;
        ServerFreeFormState state = new ServerFreeFormState(
            status,
            detail,
            current.AuthorityGuardStatus,
            current.AuthorityGuardDetail,
            current.SnapshotRequestStatus,
            current.SnapshotRequestDetail);
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }

    /// <summary>
    /// Same pattern as PublishState, replacing only the authority guard fields.
    /// </summary>
    private static void PublishAuthorityGuardState(FreeFormHookStatus status, string detail)
    {
        ServerFreeFormState current = State;
        ServerFreeFormState state = new ServerFreeFormState(
            current.Status,
            current.Detail,
            status,
            detail,
            current.SnapshotRequestStatus,
            current.SnapshotRequestDetail);
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }

    /// <summary>
    /// Same pattern, replacing only the snapshot-request fields.
    /// </summary>
    private static void PublishSnapshotRequestState(FreeFormHookStatus status, string detail)
    {
        ServerFreeFormState current = State;
        ServerFreeFormState state = new ServerFreeFormState(
            current.Status,
            current.Detail,
            current.AuthorityGuardStatus,
            current.AuthorityGuardDetail,
            status,
            detail);
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }

    /// <summary>
    /// Logs only the first snapshot-request failure; LogSource may be null, in which case nothing
    /// is written but the flag is still spent.
    /// </summary>
    private static void ReportSnapshotRequestFailure(string detail)
    {
        if (Interlocked.Exchange(ref _reportedSnapshotRequestFailure, 1) != 0)
            return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Construction snapshot request rejected: " +
                detail +
                " Further snapshot-request failures will not be logged.");
        }
        catch (Exception)
        {
            // A closed Il2Cpp context is an acceptable terminal state here.
        }
    }

    private static void ReportAuthorityGuardFailure(string detail)
    {
        if (Interlocked.Exchange(ref _reportedAuthorityGuardFailure, 1) != 0)
            return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Free-form construction authority guard: " +
                detail +
                " Further guard failures will not be logged.");
        }
        catch (Exception)
        {
            // A closed Il2Cpp context is an acceptable terminal state here.
        }
    }

    private static void ReportDispatchFailure(string detail)
    {
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
            return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server free-form policy rejected a request: " +
                detail +
                " Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
            // A closed Il2Cpp context is an acceptable terminal state here.
        }
    }
}

/// <summary>
/// Immutable snapshot of the three hook statuses and their details; each publish replaces the whole
/// object instead of changing it.
/// </summary>
public sealed class ServerFreeFormState
{
    /// <summary>
    /// Used for the initial state; the snapshot-request part defaults to NotAttempted.
    /// </summary>
    internal ServerFreeFormState(
        FreeFormHookStatus status,
        string detail,
        FreeFormHookStatus authorityGuardStatus,
        string authorityGuardDetail)
        : this(
            status,
            detail,
            authorityGuardStatus,
            authorityGuardDetail,
            FreeFormHookStatus.NotAttempted,
            "The construction snapshot-request hook has not been installed.")
    {
    }

    internal ServerFreeFormState(
        FreeFormHookStatus status,
        string detail,
        FreeFormHookStatus authorityGuardStatus,
        string authorityGuardDetail,
        FreeFormHookStatus snapshotRequestStatus,
        string snapshotRequestDetail)
    {
        Status = status;
        Detail = detail;
        AuthorityGuardStatus = authorityGuardStatus;
        AuthorityGuardDetail = authorityGuardDetail;
        SnapshotRequestStatus = snapshotRequestStatus;
        SnapshotRequestDetail = snapshotRequestDetail;
    }

    public FreeFormHookStatus Status { get; }
    public string Detail { get; }
    public FreeFormHookStatus AuthorityGuardStatus { get; }
    public string AuthorityGuardDetail { get; }
    /// <summary>
    /// Both RejectionGuard properties return the authority guard values and have no state of their
    /// own.
    /// </summary>
    public FreeFormHookStatus RejectionGuardStatus => AuthorityGuardStatus;
    public string RejectionGuardDetail => AuthorityGuardDetail;
    public FreeFormHookStatus SnapshotRequestStatus { get; }
    public string SnapshotRequestDetail { get; }
}

/// <summary>
/// Adds nothing to ConstructionRequest; it gives snapshot subscribers a distinct type built from
/// FreeFormRequestAllData.
/// </summary>
public sealed class FreeFormSnapshotRequest : ConstructionRequest
{
    internal FreeFormSnapshotRequest(FreeFormRequestAllData source)
        : base(source)
    {
    }
}

/// <summary>
/// Type id, instance id and direction read from one target, editing or support slot of a placement
/// event.
/// </summary>
public readonly struct FreeFormStructureSelection
{
    internal FreeFormStructureSelection(int typeId, int instanceId, int direction)
    {
        TypeId = typeId;
        InstanceId = instanceId;
        Direction = direction;
    }

    public int TypeId { get; }
    public int InstanceId { get; }
    public int Direction { get; }
}

/// <summary>
/// Copies every field of a native placement event into managed values when constructed, so policy
/// code reads copies, and records separately whether each object read succeeded.
/// </summary>
public sealed class FreeFormRequest : ConstructionRequest
{
    /// <summary>
    /// Stored as an int holding a FreeFormFeedbackStatus so it can be read and written with
    /// Volatile.
    /// </summary>
    private int _nativeFeedbackStatus;
    private FreeFormSystemNetworkProxyBase? _dispatchProxy;

    internal FreeFormRequest(
        FreeFormPlaceElement source,
        FreeFormSystemNetworkProxyBase? dispatchProxy)
        : base(source)
    {
        RequestedDatabaseVersion = source.DBVersion;
        RequestedModuleId = source.ModuleID;
        RequestedItemId = source.ItemID;
        RequestedTargetElementIndex = source.TargetElementTransformIndex;
        // Only the packed value of the pickup entity's network id is kept.
        RequestedPickupNetworkId = source.GetPickupEntityNetworkIdValue().PackedValue;
        RequestedPlacementMode = source.PlacementMode;
        UnityEngine.Vector3 position = source.PlacePosition;
        // Each Unity vector is copied component by component into a System.Numerics Vector3.
        RequestedPosition = new Vector3(position.x, position.y, position.z);
        UnityEngine.Vector3 axis = source.PlaceAxis;
        RequestedAxis = new Vector3(axis.x, axis.y, axis.z);
        UnityEngine.Vector3 hitNormal = source.HitNormal;
        RequestedHitNormal = new Vector3(hitNormal.x, hitNormal.y, hitNormal.z);
        UnityEngine.Vector3 lookAt = source.LookAtPos;
        RequestedLookAtPosition = new Vector3(lookAt.x, lookAt.y, lookAt.z);
        RequestedTarget = new FreeFormStructureSelection(
            source.TargetTypeID,
            source.TargetInstanceID,
            source.TargetDir);
        RequestedEditing = new FreeFormStructureSelection(
            source.EditingTypeID,
            source.EditingInstanceID,
            source.EditingDir);
        RequestedSupport1 = new FreeFormStructureSelection(
            source.Support1TypeID,
            source.Support1InstanceID,
            source.Support1Dir);
        RequestedSupport2 = new FreeFormStructureSelection(
            source.Support2TypeID,
            source.Support2InstanceID,
            source.Support2Dir);
        RequestedSupport3 = new FreeFormStructureSelection(
            source.Support3TypeID,
            source.Support3InstanceID,
            source.Support3Dir);
        RequestedSupport4 = new FreeFormStructureSelection(
            source.Support4TypeID,
            source.Support4InstanceID,
            source.Support4Dir);
        ClaimedInvalid = source.IsInvalid;
        RequestedPlaceActionNumber = source.PlaceActionNum;
        RequestedIsPlacing = source.IsPlacing;
        ClaimedPlayerNetworkId = source.GetSendingPlayerEntityNetworkIdValue().PackedValue;
        RequestedAnticipatedStructuresFlags = source.AnticipatedStructuresFlags;
        // The tree id is converted through its string form; Guid.Parse throws on a non-GUID
        // string, which fails construction and so rejects the request in BeforeRequest.
        RequestedTreeId = Guid.Parse(source.TreeID.ToString());
        RequestedHeldOnlyItemCount = source.HeldOnlyItemCount;

        // Held until Close and exposed only through DispatchProxy.
        _dispatchProxy = dispatchProxy;
        try
        {
            // Three checks must all pass: a non-null managed reference, a native object not yet
            // collected, and the type's own inequality operator against null.
            if (dispatchProxy is not null &&
                !dispatchProxy.WasCollected &&
                dispatchProxy != null)
            {
                // TryCast yields null for a proxy that is not the server proxy; then only
                // ReceiverReadSucceeded is true. A null, collected or throwing proxy leaves both
                // flags false.
                FreeFormSystemNetworkProxyServer? server =
                    dispatchProxy.TryCast<FreeFormSystemNetworkProxyServer>();
                if (server is null)
                {
                    // A non-server proxy still pins its exact callback category.
                    ReceiverReadSucceeded = true;
                }
                else if (!server.WasCollected && server != null)
                {
                    IsServerReceiver = true;
                    ReceiverReadSucceeded = true;
                }
            }
        }
        catch (Exception)
        {
            // Every receiver-dependent policy must observe the failed read.
        }

        // Reading the accessor separately lets a throwing accessor be recorded as a failed read,
        // distinct from an accessor that returned null.
        object? pickupEntity = null;
        bool pickupEntityReadSucceeded = false;
        try
        {
            pickupEntity = source.PickupEntity;
            pickupEntityReadSucceeded = true;
        }
        catch (Exception)
        {
            // The accessor itself failed; never substitute null for an exception.
        }
        (string? PickupEntityTypeName, bool PickupEntityTypeNameReadSucceeded,
            string? PickupEntityText, bool PickupEntityTextReadSucceeded) pickupDescription =
            CaptureDescription(pickupEntity, pickupEntityReadSucceeded);
        RequestedPickupEntityTypeName = pickupDescription.PickupEntityTypeName;
        RequestedPickupEntityTypeNameReadSucceeded =
            pickupDescription.PickupEntityTypeNameReadSucceeded;
        RequestedPickupEntityText = pickupDescription.PickupEntityText;
        RequestedPickupEntityTextReadSucceeded =
            pickupDescription.PickupEntityTextReadSucceeded;

        object? playerEntity = null;
        bool playerEntityReadSucceeded = false;
        try
        {
            playerEntity = source.SendingPlayerEntity;
            playerEntityReadSucceeded = true;
        }
        catch (Exception)
        {
            // The accessor itself failed; never substitute null for an exception.
        }
        (string? PlayerEntityTypeName, bool PlayerEntityTypeNameReadSucceeded,
            string? PlayerEntityText, bool PlayerEntityTextReadSucceeded) playerDescription =
            CaptureDescription(playerEntity, playerEntityReadSucceeded);
        ClaimedPlayerEntityTypeName = playerDescription.PlayerEntityTypeName;
        ClaimedPlayerEntityTypeNameReadSucceeded =
            playerDescription.PlayerEntityTypeNameReadSucceeded;
        ClaimedPlayerEntityText = playerDescription.PlayerEntityText;
        ClaimedPlayerEntityTextReadSucceeded =
            playerDescription.PlayerEntityTextReadSucceeded;
    }

    /// <summary>
    /// Returns all-false when the source read failed, null values with both flags true for a null
    /// object, and otherwise tries the type name and ToString independently; if ToString throws,
    /// the type name is kept with text null and its flag false.
    /// </summary>
    private static (string? TypeName, bool TypeNameReadSucceeded,
        string? Text, bool TextReadSucceeded) CaptureDescription(
        object? value,
        bool sourceReadSucceeded)
    {
        if (!sourceReadSucceeded)
            return (null, false, null, false);
        if (value == null)
            return (null, true, null, true);

        string? typeName = null;
        bool typeNameReadSucceeded = false;
        try
        {
            Type type = value.GetType();
            // FullName can be null for some types, so the short Name is used instead.
            typeName = type.FullName ?? type.Name;
            typeNameReadSucceeded = true;
        }
        catch (Exception)
        {
            // Retain only a clean absence proof; never fabricate an empty type.
        }

        string? text = null;
        bool textReadSucceeded = false;
        try
        {
            text = value.ToString();
            textReadSucceeded = true;
        }
        catch (Exception)
        {
            // An absent ToString proof must not be represented as an empty proof.
        }

        return (typeName, typeNameReadSucceeded, text, textReadSucceeded);
    }

    // Only the loader thread may read this proxy, then only while retained.
    internal FreeFormSystemNetworkProxyBase? DispatchProxy
    {
        get
        {
            // Returns null whenever the base reports the dispatch closed, even before Close clears
            // the field.
            if (!IsDispatchOpen)
                return null;
            return _dispatchProxy;
        }
    }

    /// <summary>
    /// Base state is closed first, then the proxy reference is dropped so the request no longer
    /// holds it after the callback.
    /// </summary>
    internal override void Close()
    {
        base.Close();
        _dispatchProxy = null;
    }

    public int RequestedDatabaseVersion { get; }
    public int RequestedModuleId { get; }
    public int RequestedItemId { get; }
    public int RequestedTargetElementIndex { get; }
    public ulong RequestedPickupNetworkId { get; }
    public int RequestedPlacementMode { get; }
    public Vector3 RequestedPosition { get; }
    public Vector3 RequestedAxis { get; }
    public Vector3 RequestedHitNormal { get; }
    public Vector3 RequestedLookAtPosition { get; }
    public FreeFormStructureSelection RequestedTarget { get; }
    public FreeFormStructureSelection RequestedEditing { get; }
    public FreeFormStructureSelection RequestedSupport1 { get; }
    public FreeFormStructureSelection RequestedSupport2 { get; }
    public FreeFormStructureSelection RequestedSupport3 { get; }
    public FreeFormStructureSelection RequestedSupport4 { get; }
    public bool ClaimedInvalid { get; }
    public int RequestedPlaceActionNumber { get; }
    public bool RequestedIsPlacing { get; }
    public ulong ClaimedPlayerNetworkId { get; }
    public int RequestedAnticipatedStructuresFlags { get; }
    public Guid RequestedTreeId { get; }
    public int RequestedHeldOnlyItemCount { get; }
    public bool IsServerReceiver { get; }
    public bool ReceiverReadSucceeded { get; }
    public string? RequestedPickupEntityTypeName { get; }
    public bool RequestedPickupEntityTypeNameReadSucceeded { get; }
    public string? RequestedPickupEntityText { get; }
    public bool RequestedPickupEntityTextReadSucceeded { get; }
    public string? ClaimedPlayerEntityTypeName { get; }
    public bool ClaimedPlayerEntityTypeNameReadSucceeded { get; }
    public string? ClaimedPlayerEntityText { get; }
    public bool ClaimedPlayerEntityTextReadSucceeded { get; }
    /// <summary>
    /// Volatile read pairs with SetNativeFeedbackStatus, so a status written by the hook is seen by
    /// readers on other threads.
    /// </summary>
    public FreeFormFeedbackStatus NativeFeedbackStatus =>
        (FreeFormFeedbackStatus)Volatile.Read(ref _nativeFeedbackStatus);

    /// <summary>
    /// Only the call whose Reject succeeds marks feedback as Pending; if the request was already
    /// rejected it returns false and the status is unchanged. The send itself happens in
    /// BeforeRequest after the subscribers finish.
    /// </summary>
    public bool RejectWithNativeFeedback()
    {
        if (!Reject())
            return false;
        SetNativeFeedbackStatus(FreeFormFeedbackStatus.Pending);
        return true;
    }

    /// <summary>
    /// Written by RejectWithNativeFeedback and by SendNativeFeedback as the send moves from Pending
    /// to its outcome.
    /// </summary>
    internal void SetNativeFeedbackStatus(FreeFormFeedbackStatus status)
    {
        Volatile.Write(ref _nativeFeedbackStatus, (int)status);
    }
}
