using System.Reflection;
using Bolt;
using Dortelio.Sons;
using HarmonyLib;
using Endnight.Synchronization;
using Sons.Ai.Vail;
using Sons.Inventory;
using Sons.Multiplayer;
using GameObject = UnityEngine.GameObject;
using Priority = HarmonyLib.Priority;

namespace Dortelio.Tests.World;

/// <summary>
/// A veto handler of each Sons hook family, subscribed as a mod subscribes, sees the request when the
/// game calls its receiver as the game does (on the host, on the loader's game thread, the hooks installed
/// by the loader start's installers with Harmony support reading safe), and the game's own receiver is
/// skipped: a prefix owned by "sonssdk_harmony" after the hooks records whether the original still runs.
/// The families that know their events by the runtime's native class run beside the runtime stand-in.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class HookVetoTests
{
    /// <summary>
    /// Harmony prefixes are static, so the observer writes here; each run clears it before its
    /// call.
    /// </summary>
    private static readonly List<bool> GameRuns = new();
    /// <summary>
    /// Many families share Dispatch as their receiver, so each method gets the observer once; a
    /// second patch would record every call twice.
    /// </summary>
    private static readonly HashSet<MethodBase> Observed = new();

    /// <summary>
    /// The receiver to observe, a subscription that returns its own unsubscription, and a call that
    /// drives the receiver as the game does.
    /// </summary>
    private sealed record Family(MethodInfo Receiver, Func<Action<object>, Action> Veto, Action Call);

    /// <summary>
    /// OnEvent is overloaded by event class, so the lookup is by parameter type.
    /// </summary>
    private static MethodInfo On(Type receiver, Type argument) => AccessTools.Method(receiver, "OnEvent", [argument]);

    private static MethodInfo Dispatch => AccessTools.Method(typeof(EventDispatcher), nameof(EventDispatcher.Dispatch), [typeof(Event)]);

    /// <summary>Subscribes a handler that records the request and rejects it; hands back the unsubscription.</summary>
    private static Action Veto<T>(Action<Action<T>> add, Action<Action<T>> remove, Action<object> see, Func<T, bool> reject)
    {
        // The request is recorded before the rejection, so it counts as seen whatever the
        // rejection does.
        Action<T> handler = request => { see(request!); reject(request); };
        add(handler);
        // Unsubscribes the same delegate instance that was added.
        return () => remove(handler);
    }

    private static readonly Dictionary<string, Family> Families = new()
    {
        ["pickups"] = new(On(typeof(CoopPlayerCallbacks), typeof(DestroyPickUp)),
            see => Veto<PickupDestroyRequest>(h => ServerPickups.Destroying += h, h => ServerPickups.Destroying -= h, see, r => r.Reject()),
            () => new CoopPlayerCallbacks().OnEvent(new DestroyPickUp())),
        ["storage"] = new(On(typeof(CoopServerCallbacks), typeof(ItemStorageAddItemEvent)),
            see => Veto<StorageRequest>(h => ServerStorage.Receiving += h, h => ServerStorage.Receiving -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new ItemStorageAddItemEvent())),
        ["actor items"] = new(On(typeof(CoopServerCallbacks), typeof(PlayerGiveActorItem)),
            see => Veto<ActorItemRequest>(h => ServerActorItems.Giving += h, h => ServerActorItems.Giving -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new PlayerGiveActorItem())),
        ["interactions"] = new(On(typeof(CoopServerCallbacks), typeof(ItemPlatingStructureActivateEvent)),
            see => Veto<ItemPlatingActivationRequest>(h => ServerInteractions.ActivatingItemPlatingStructure += h,
                h => ServerInteractions.ActivatingItemPlatingStructure -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new ItemPlatingStructureActivateEvent())),
        ["transports"] = new(On(typeof(CoopServerCallbacks), typeof(AttachItemToZiplineEvent)),
            see => Veto<ZiplineItemRequest>(h => ServerTransports.AttachingZiplineItem += h, h => ServerTransports.AttachingZiplineItem -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new AttachItemToZiplineEvent())),
        ["world objects"] = new(On(typeof(CoopServerCallbacks), typeof(StorageContainerOpened)),
            see => Veto<WorldObjectRequest>(h => ServerWorldObjects.Receiving += h, h => ServerWorldObjects.Receiving -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new StorageContainerOpened())),
        ["construction"] = new(On(typeof(FreeFormSystemNetworkProxyServer), typeof(StructureCraftingNodeCreate)),
            see => Veto<BlueprintPlacementRequest>(h => ServerConstruction.BlueprintPlacing += h, h => ServerConstruction.BlueprintPlacing -= h, see, r => r.Reject()),
            () => new FreeFormSystemNetworkProxyServer().OnEvent(new StructureCraftingNodeCreate())),
        ["construction ingredients"] = new(Dispatch,
            see => Veto<BlueprintIngredientRequest>(h => ServerConstruction.IngredientAdding += h, h => ServerConstruction.IngredientAdding -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new StructureCraftingNodeAddIngredient { RaisedBy = new BoltConnection() })),
        ["companions"] = new(Dispatch,
            see => Veto<CompanionRequest>(h => ServerCompanions.Receiving += h, h => ServerCompanions.Receiving -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new RobbyOrderEvent { RaisedBy = new BoltConnection() })),
        ["admin requests"] = new(On(typeof(CoopServerCallbacks), typeof(AdminCommand)),
            see => Veto<AdminRequest>(h => ServerAdminRequests.Receiving += h, h => ServerAdminRequests.Receiving -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new AdminCommand())),
        ["item drops"] = new(On(typeof(CoopServerCallbacks), typeof(DropItem)),
            see => Veto<ItemDropRequest>(h => ServerItemDrops.Receiving += h, h => ServerItemDrops.Receiving -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new DropItem())),
        ["tree spawns"] = new(On(typeof(CoopServerCallbacks), typeof(SpawnCutTree)),
            see => Veto<TreeSpawnRequest>(h => ServerTreeSpawns.Receiving += h, h => ServerTreeSpawns.Receiving -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new SpawnCutTree())),
        ["structure hits"] = new(On(typeof(CoopServerCallbacks), typeof(StructureHitEvent)),
            see => Veto<StructureHitRequest>(h => ServerStructureHits.Receiving += h, h => ServerStructureHits.Receiving -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new StructureHitEvent())),
        ["vail hits"] = new(On(typeof(CoopServerCallbacks), typeof(VailHitEvent)),
            see => Veto<VailHitRequest>(h => ServerVailHits.Receiving += h, h => ServerVailHits.Receiving -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new VailHitEvent())),
        ["dismember hits"] = new(On(typeof(CoopServerCallbacks), typeof(DismemberHitEvent)),
            see => Veto<DismemberHitRequest>(h => ServerDismemberHits.Receiving += h, h => ServerDismemberHits.Receiving -= h, see, r => r.Reject()),
            () => new CoopServerCallbacks().OnEvent(new DismemberHitEvent())),
        ["chat"] = new(Dispatch,
            see => Veto<ChatRequest>(h => ServerChat.Receiving += h, h => ServerChat.Receiving -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new ChatEvent { RaisedBy = new BoltConnection() })),
        ["vehicles"] = new(Dispatch,
            see => Veto<SledGrabRequest>(h => ServerVehicles.SledGrabbing += h, h => ServerVehicles.SledGrabbing -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new SledGrab { RaisedBy = new BoltConnection() })),
        ["inventory"] = new(Dispatch,
            see => Veto<InventoryRequest>(h => ServerInventory.Receiving += h, h => ServerInventory.Receiving -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new PlayerAddItem { RaisedBy = new BoltConnection() })),
        ["sleep"] = new(Dispatch,
            see => Veto<SleepRequest>(h => ServerSleep.Receiving += h, h => ServerSleep.Receiving -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new Sleep { RaisedBy = new BoltConnection() })),
        ["player hits"] = new(Dispatch,
            see => Veto<PlayerHitRequest>(h => ServerPlayerHits.Receiving += h, h => ServerPlayerHits.Receiving -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new HitPlayer { RaisedBy = new BoltConnection() })),
        ["player revives"] = new(Dispatch,
            see => Veto<PlayerReviveRequest>(h => ServerPlayerRevives.Receiving += h, h => ServerPlayerRevives.Receiving -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new PlayerHealed { RaisedBy = new BoltConnection() })),
        ["printers"] = new(Dispatch,
            see => Veto<PrinterRequest>(h => ServerPrinters.Receiving += h, h => ServerPrinters.Receiving -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new Resin3dPrinterSetRecipeIdEvent())),
        ["named states"] = new(Dispatch,
            see => Veto<NamedStateRequest>(h => ServerNamedStates.Changing += h, h => ServerNamedStates.Changing -= h, see, r => r.Reject()),
            () =>
            {
                // The static key table is set before the dispatch and left set afterwards.
                IdObject.NamedKeys = new[] { "door" };
                EventDispatcher.Dispatch(new ChangeIdObjectState { StateValue = 1 });
            }),
        ["loot spawns"] = new(Dispatch,
            see => Veto<LootSpawnRequest>(h => ServerLootSpawns.Receiving += h, h => ServerLootSpawns.Receiving -= h, see, r => r.Reject()),
            () => EventDispatcher.Dispatch(new SpawnLootItemEvent { ItemId = 7 })),
        ["npc searches"] = new(AccessTools.Method(typeof(VailActor), nameof(VailActor.PerformAction)),
            see => Veto<NpcSearchRequest>(h => ServerNpcSearch.Considering += h, h => ServerNpcSearch.Considering -= h, see,
                r => r.TryCountActiveSearches(10f, out _, out _) && r.TryDefer()),
            () =>
            {
                // The live manager is saved for the finally below. The stimulus wrapper holds only
                // lastSeen's pointer, so lastSeen is kept alive until the thought has run.
                var (manager, lastSeen) = (VailActorManager._instance, new LastSeenStimuli());
                var actor = new GameObject("npc").AddComponent<VailActor>();
                actor._activeStimuli = new VailActor.ActiveStimuliInfo { _stimuli = new IStimuli(lastSeen.Pointer) };
                VailActorManager._instance = new GameObject("actors").AddComponent<VailActorManager>();
                // The built actor becomes the only active actor that the search handler can count.
                VailActorManager._instance._activeActors = new() { actor };
                var thought = new Thought { _stimuliQuery = new StimuliQueryLostSight(), _stimuliQueryType = "Lost Sight", _stimuliTargetId = "Groups/Enemy",
                    _action = new ThoughtAction { _sequence = new GameObject("RunToAndSearch").AddComponent<global::Sons.Animation.Mae.MaeSequence>() } };
                // The manager is restored even if the thought throws, so later tests see the
                // game's own instance.
                try { new GameObject("CombatLostSightOfEnemy").AddComponent<Group>().TryRunThought(thought, actor, false, false); }
                finally { VailActorManager._instance = manager; GC.KeepAlive(lastSeen); }
            }),
        ["construction authority"] = new(Dispatch, _ => () => { },
            () => EventDispatcher.Dispatch(new FreeFormStructureCreated { RaisedBy = new BoltConnection() })),
    };

    /// <summary>
    /// Harmony fills __runOriginal with whether the original will still run after the prefixes
    /// before this one. At Priority.Last, that is after the hooks.
    /// </summary>
    private static void Observe(bool __runOriginal) => GameRuns.Add(__runOriginal);

    /// <summary>
    /// The family's veto on the host, on the game thread: how many requests the handler saw and
    /// whether the game's receiver still ran.
    /// </summary>
    internal static string Vetoed(string name)
    {
        var family = Families[name];
        // The hooks are installed before the observer is patched, so the observer's record
        // reflects them.
        SonsHookTargetsTests.InstallAll();
        return GameThread.Run(() =>
        {
            if (Observed.Add(family.Receiver))
                new Harmony("sonssdk_harmony").Patch(family.Receiver,
                    prefix: new HarmonyMethod(typeof(HookVetoTests), nameof(Observe)) { priority = Priority.Last });
            var seen = new List<object>();
            // The Bolt flags are made to read as a running host and are put back in the finally,
            // so other tests see their earlier values.
            var (server, running) = (BoltNetwork.isServer, BoltNetwork.isRunning);
            (BoltNetwork.isServer, BoltNetwork.isRunning) = (true, true);
            // Cleared before the call, so only this call's records count.
            GameRuns.Clear();
            var unsubscribe = family.Veto(seen.Add);
            try { family.Call(); }
            finally
            {
                unsubscribe();
                (BoltNetwork.isServer, BoltNetwork.isRunning) = (server, running);
            }
            return $"seen {seen.Count}, game ran {string.Join(",", GameRuns)}";
        });
    }

    [Theory]
    [InlineData("pickups")]
    [InlineData("storage")]
    [InlineData("actor items")]
    [InlineData("interactions")]
    [InlineData("transports")]
    [InlineData("world objects")]
    [InlineData("construction")]
    [InlineData("construction ingredients")]
    [InlineData("companions")]
    [InlineData("admin requests")]
    [InlineData("item drops")]
    [InlineData("tree spawns")]
    [InlineData("structure hits")]
    [InlineData("vail hits")]
    [InlineData("dismember hits")]
    [InlineData("chat")]
    [InlineData("vehicles")]
    [InlineData("inventory")]
    [InlineData("sleep")]
    [InlineData("player hits")]
    [InlineData("player revives")]
    [InlineData("printers")]
    public void AVetoHandlerSeesItsRequestAndTheGamesReceiverIsSkipped(string family)
    {
        // Exactly one request reaches the handler, and the receiver does not run.
        Assert.Equal("seen 1, game ran False", Vetoed(family));
    }

    /// <summary>The NPC search family is reached from the game's own AI: a deferred search leaves its thought unrun.</summary>
    [Fact]
    public void AVetoHandlerOfTheNpcSearchFamilyDefersTheSearchAndTheThoughtIsNotRun()
    {
        // The receiver here is PerformAction. A deferred search never calls it, so nothing is
        // recorded and the list after "game ran" is empty.
        Assert.Equal("seen 1, game ran ", Vetoed("npc searches"));
    }

    [Theory]
    [InlineData("named states")]
    [InlineData("loot spawns")]
    public void BesideTheRuntimeAVetoHandlerOfANativeClassFamilySeesItsRequest(string family)
    {
        // Vetoed runs inside the native copy, where the dispatched event is a native object; only
        // the string crosses back.
        Assert.Equal("seen 1, game ran False", NativeGameWorld.Run<string>(typeof(HookVetoTests), nameof(Vetoed), family));
    }

    [Fact]
    public void BesideTheRuntimeTheHostRefusesAConstructionReplicationEventThatAPeerRaised()
    {
        // With no handler, nothing is seen, yet the receiver is still skipped.
        Assert.Equal("seen 0, game ran False", NativeGameWorld.Run<string>(typeof(HookVetoTests), nameof(Vetoed), "construction authority"));
    }
}
