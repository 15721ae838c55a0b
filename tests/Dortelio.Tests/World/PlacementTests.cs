using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Bolt;
using Dortelio.Loader;
using Dortelio.Sons;
using HarmonyLib;

namespace Dortelio.Tests.World;

/// <summary>
/// The server world's placement policies, through the first commit's ServerFreeForm and
/// ServerWorldPlacements as the loader installs them on its game thread (with Harmony support
/// reading safe), and its placement reads. A second prefix owned by "sonssdk_harmony" stands where
/// other mods patch the same receivers and records whether the game's own handler still runs after
/// the policy prefix.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class PlacementTests
{
    private const ulong Steam = 76561198000000001UL;

    internal static readonly HarmonySupportSnapshot Safe = new(null, "", "", "", "", null,
        Array.Empty<HarmonyDependencySnapshot>(), true, true, true, true, false, false, false,
        "test", Array.Empty<string>());

    private static readonly List<bool> GameRuns = new();
    private static readonly List<string> Warnings = new();

    private static void Observe(bool __runOriginal) => GameRuns.Add(__runOriginal);

    private static void ObserveReceiver(Type type, Type eventType) =>
        new Harmony("sonssdk_harmony").Patch(AccessTools.Method(type, "OnEvent", [eventType]),
            prefix: new HarmonyMethod(typeof(PlacementTests), nameof(Observe)) { priority = Priority.Last });

    /// <summary>
    /// The loader start's part for placement and the world locator reads, run on the game thread as the
    /// test process loads.
    /// </summary>
    internal static void InstallOnGameThread()
    {
        ServerWorld.Initialize();
        WorldLocatorReads.Initialize();
        ServerFreeForm.InstallHarmonyPatches(Safe, Warnings.Add);
        ServerFreeForm.InstallHarmonyPatches(null!, Warnings.Add);
        ServerWorldPlacements.InstallHarmonyPatches(Safe, Warnings.Add);
        ObserveReceiver(typeof(FreeFormSystemNetworkProxyServer), typeof(FreeFormRequestAllData));
        ObserveReceiver(typeof(FreeFormSystemNetworkProxyBase), typeof(FreeFormPlaceElement));
        ObserveReceiver(typeof(CoopServerCallbacks), typeof(PlaceDryingFood));
        ObserveReceiver(typeof(CoopServerCallbacks), typeof(DropVailActorEvent));
    }

    internal static void OnOtherThread(Action action)
    {
        var other = new Thread(() => action());
        other.Start();
        other.Join();
    }

    [Fact]
    public void FreeFormPoliciesRunOnTheLoaderThreadOnTheHostAndTheFirstRejectionStopsTheGame()
    {
        // No runtime stand-in is loaded in this process, so the replication events have no native
        // classes and the authority guard fails and says so once; the two policy hooks still install,
        // and only once.
        Assert.Equal((FreeFormHookStatus.Installed, FreeFormHookStatus.Failed, FreeFormHookStatus.Installed), GameThread.Run(() =>
            (ServerFreeForm.State.Status, ServerFreeForm.State.AuthorityGuardStatus, ServerFreeForm.State.SnapshotRequestStatus)));
        Assert.StartsWith("Free-form construction authority guard failed: ", Assert.Single(Warnings));

        FreeFormSnapshotRequest? kept = null;
        var later = 0;
        var placements = new List<FreeFormRequest>();
        Action<FreeFormSnapshotRequest> veto = request => { kept = request; request.Reject(); };
        Action<FreeFormSnapshotRequest> after = _ => later++;
        Action<FreeFormRequest> placing = request => { placements.Add(request); request.Reject(); };
        var server = new FreeFormSystemNetworkProxyServer();
        var proxy = new FreeFormSystemNetworkProxyBase();
        GameThread.Run(() =>
        {
            GameRuns.Clear();
            ServerFreeForm.SnapshotRequested += veto;
            ServerFreeForm.SnapshotRequested += after;
            ServerFreeForm.Receiving += placing;
            try
            {
                // On the host a snapshot request meets the handlers in order; the first rejection
                // skips the rest and the game's handler.
                BoltNetwork.isServer = true;
                server.OnEvent(new FreeFormRequestAllData());
                // A placement on the host reaches the handlers with the client's values; rejected,
                // the game's handler does not run.
                proxy.OnEvent(new FreeFormPlaceElement { ItemID = 7, PlacePosition = new(1f, 2f, 3f), TreeID = Guid.Empty });
                // A placement off the loader thread is refused even off the host.
                BoltNetwork.isServer = false;
                OnOtherThread(() => proxy.OnEvent(new FreeFormPlaceElement()));
                // On the loader thread off the host neither policy applies: the requests pass
                // untouched, unread.
                server.OnEvent(new FreeFormRequestAllData());
                proxy.OnEvent(new FreeFormPlaceElement());
            }
            finally
            {
                ServerFreeForm.SnapshotRequested -= veto;
                ServerFreeForm.SnapshotRequested -= after;
                ServerFreeForm.Receiving -= placing;
                BoltNetwork.isServer = false;
            }
        });

        Assert.Equal(new[] { false, false, false, true, true }, GameRuns);
        Assert.Equal(0, later);
        FreeFormRequest placed = Assert.Single(placements);
        Assert.Equal((7, new System.Numerics.Vector3(1f, 2f, 3f)), (placed.RequestedItemId, placed.RequestedPosition));
        // The decision closed with the dispatch: the rejection stands and none can be added.
        Assert.True(kept!.IsRejected);
        Assert.False(GameThread.Run(kept.Reject));
        Assert.Null(kept.SourceSession);
    }

    [Fact]
    public void WorldPlacementRequestsCarryTheClientValuesAndAFailingHandlerRejects()
    {
        Assert.Equal((WorldPlacementHookStatus.Installed, WorldPlacementHookStatus.Installed), GameThread.Run(() =>
            (ServerWorldPlacements.State.DryingFoodStatus, ServerWorldPlacements.State.ActorDropStatus)));
        var food = new List<DryingFoodPlacementRequest>();
        ActorDropRequest? drop = null;
        Action<DryingFoodPlacementRequest> keep = food.Add;
        Action<ActorDropRequest> broken = request => { drop = request; throw new InvalidOperationException("policy"); };
        var callbacks = new CoopServerCallbacks();
        GameThread.Run(() =>
        {
            GameRuns.Clear();
            ServerWorldPlacements.PlacingDryingFood += keep;
            ServerWorldPlacements.DroppingActor += broken;
            try
            {
                BoltNetwork.isServer = true;
                callbacks.OnEvent(new PlaceDryingFood
                {
                    Position = new(4f, 5f, 6f), Rotation = new(0f, .6f, 0f, .8f), PrefabId = new PrefabId { Value = 12 },
                    DecayState = 2
                });
                callbacks.OnEvent(new DropVailActorEvent { TypeId = 3, VariationId = 1, State = 2, AreaMask = 8 });
            }
            finally
            {
                ServerWorldPlacements.PlacingDryingFood -= keep;
                ServerWorldPlacements.DroppingActor -= broken;
                BoltNetwork.isServer = false;
            }
        });

        var placed = Assert.Single(food);
        Assert.Equal((new System.Numerics.Vector3(4f, 5f, 6f), new System.Numerics.Quaternion(0f, .6f, 0f, .8f), 12, (int?)2),
            (placed.RequestedPosition, placed.RequestedRotation, placed.RequestedPrefabId, placed.RequestedDecayState));
        Assert.False(placed.IsRejected);
        Assert.Null(placed.RegisteredSteamId);
        // A throwing handler rejects the drop, and the closed request keeps that decision.
        Assert.Equal((3, 1, 2, 8), (drop!.RequestedTypeId, drop.RequestedVariationId, drop.RequestedState, drop.RequestedAreaMask));
        Assert.True(drop.IsRejected);
        Assert.False(GameThread.Run(drop.Reject));
        Assert.Equal(new[] { true, false }, GameRuns);
    }

    [Fact]
    public void PlacementReadsNeedTheWorldThreadAHostAndARequest()
    {
        var (geometry, structure, progress, requirements, client) = GameThread.Run(() =>
        {
            BoltNetwork.isRunning = BoltNetwork.isServer = true;
            global::Sons.Multiplayer.GameServerManager.HasDedicatedState = true;
            try
            {
                ServerWorld.TryResolveFreeFormGeometry(null!, Steam, out var pose, out var geometry);
                Assert.Null(pose);
                ServerWorld.TryResolveFreeFormStructure(null!, Steam, FreeFormSelectionKind.Target, out _, out var structure);
                // No entity carries the asked id (nor ever id 0).
                ServerWorld.TryReadBlueprintProgress(42UL, out var read, out var progress);
                Assert.Null(read);
                ServerWorld.TryReadBlueprintRequirements(0UL, out _, out var requirements);
                BoltNetwork.isServer = false;
                ServerWorld.TryResolveFreeFormTargetElement(null!, Steam, out _, out var client);
                return (geometry, structure, progress, requirements, client);
            }
            finally
            {
                BoltNetwork.isRunning = BoltNetwork.isServer = false;
                global::Sons.Multiplayer.GameServerManager.HasDedicatedState = false;
            }
        });
        var offThread = PlacementReadStatus.Success;
        OnOtherThread(() => ServerWorld.TryResolveFreeFormGeometry(null!, Steam, out _, out offThread));

        Assert.Equal((PlacementReadStatus.InvalidRequest, PlacementReadStatus.InvalidRequest, PlacementReadStatus.NotServer),
            (geometry, structure, client));
        Assert.Equal((WorldReadStatus.EntityUnavailable, WorldReadStatus.EntityUnavailable), (progress, requirements));
        Assert.Equal(PlacementReadStatus.WrongThread, offThread);
    }
}

/// <summary>
/// One thread stands for the game's main thread for the whole test process: the loader start's
/// placement install, the world locator reads and the client enrollment take it as their owner. The install is queued as the
/// test process loads this assembly, before any test can claim those owners on its own thread.
/// </summary>
internal static class GameThread
{
    private static readonly BlockingCollection<Action> Work = new();

    [ModuleInitializer]
    internal static void Start()
    {
        var thread = new Thread(() =>
        {
            foreach (var item in Work.GetConsumingEnumerable()) item();
        }) { IsBackground = true, Name = "Game" };
        thread.Start();
        Work.Add(PlacementTests.InstallOnGameThread);
    }

    internal static void Run(Action body) => Run(() => { body(); return true; });

    internal static T Run<T>(Func<T> body)
    {
        var done = new TaskCompletionSource<T>();
        Work.Add(() =>
        {
            try { done.SetResult(body()); }
            catch (Exception error) { done.SetException(error); }
        });
        return done.Task.GetAwaiter().GetResult();
    }
}
