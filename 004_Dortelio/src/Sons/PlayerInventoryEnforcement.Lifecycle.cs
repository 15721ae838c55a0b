/*
 * Holds a player's native inventory writers under a networked exchange. A client source captures
 * an exact baseline and binds to a bridge, and the server creates one endpoint per bridge. The two
 * trade Ready and Armed handshake frames before mutation frames travel as datagrams, and every
 * frame must match plan, generation, network id and fingerprint. Static prefix and postfix hooks
 * wrap native held-only item calls in a chain of HeldCall records; when a call is skipped they
 * store a single intent for the held-only route to take. Tick pumps every active endpoint, and
 * Receive offers each datagram to the specialised receivers first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Sons.Inventory;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : IDisposable
{
    /// <summary>
    /// Prefix for the held-only full-load call, where __0 is the flag it was called with. BeginHeld
    /// decides whether the native call may run and fills __state for the matching postfix.
    /// </summary>
    static bool BeforeHeldFullLoad(TheForest.Items.Special.HeldOnlyItemController __instance, bool __0,
        bool __runOriginal, out HeldCall __state)
    {
        // The comparison is lifted: with no source or no command the right side is null, so the
        // result is false rather than an exception.
        var run = BeginHeld(__instance, HeldHook.FullLoad, __runOriginal, __0 == _heldOnlySource?.Command?.After.State.PlaceFullLoadHack, out __state);
        // A declined call becomes a Settings intent for the controller's current held item. It
        // carries __0 as the full-load value, and InfiniteHack falls back to the controller's live
        // value. CaptureHeldIntent drops it if anything else is already in flight.
        if (!run)
            CaptureHeldIntent(
                __instance, PlayerHeldOnlyAuthority.MutationKind.Settings,
                __instance._heldItemId, null, false, false, false, null,
                -1, null, __0, false);
        // Following the __runOriginal convention of these hooks, false keeps the native method
        // from running.
        return run;
    }

    /// <summary>
    /// A call counts as successful only if the original ran and returned true, so a skipped or
    /// refusing call is checked as a failure.
    /// </summary>
    static Exception AfterHeldBoolean(bool __runOriginal, bool __result, Exception __exception,
        HeldCall __state)
        => FinishHeld(__state, __runOriginal && __result, __exception);

    /// <summary>
    /// Void entries have no result, so success means only that the original ran.
    /// </summary>
    static Exception AfterHeldVoid(bool __runOriginal, Exception __exception, HeldCall __state)
        => FinishHeld(__state, __runOriginal, __exception);

    /// <summary>
    /// Closes the HeldCall opened by BeginHeld and hands back the exception it was given on every
    /// path. A null call means nothing was begun, so the error just passes through. With a source,
    /// a failure, an exception or an ended lifetime faults the source; otherwise removals are
    /// checked against their reservation and entries are marked done. Without a source, only an
    /// exception is recorded, in the static observation-failed flag.
    /// </summary>
    static Exception FinishHeld(HeldCall call, bool success, Exception error)
    {
        if (call == null)
            return error;
        try {
            var source = call.Source;
            if (source != null) {
                if (!success || error != null || !source.Lifetime(true, true)) {
                    source.Fault("Native held-only entry did not return normally.");
                    return error;
                }

                // A removal must take exactly one from the held count and create a delay. The
                // exception is a non-drop command whose before state is infinite with at most one
                // held: then nothing is taken and no delay is expected. Example: BeforeCount 3,
                // not infinite, gives native 1, so _heldCount must read 2 with a delay. Infinite,
                // no drop, BeforeCount 1 gives native 0, so the count stays 1 with no delay.
                if (call.Kind == HeldHook.Remove) {
                    var native = !source.Command.Drop
                        && source.Command.Before.State.InfiniteHack && call.BeforeCount <= 1 ? 0 : 1;
                    if (call.Controller._heldCount != call.BeforeCount - native
                        || call.CreatedDelay != (native == 1))
                        source.Fault("Native removal or renderer permit disagreed with its reservation.");
                    // This increment runs even when the check above faulted, so it counts observed
                    // removals, not matching ones.
                    source.RemovalCount++;
                }

                if (call.Entry)
                    source.EntryDone = true;
            }
            else if (error != null)
                _heldObservationFailed = true;
        }
        catch (Exception exception)
        {
            // Here call is non-null but Source may be null. A throw faults the source if one
            // exists and always marks observation as failed.
            call.Source?.Fault(exception.Message);
            _heldObservationFailed = true;
        }
        finally
        {
            // This runs on every path, including the early return after a fault, so nested hook
            // calls unwind the chain one parent at a time.
            _heldCall = call.Parent;
        }
        return error;
    }

    /// <summary>
    /// Shares its counter with CaptureHeldIntent, so intents and these sequences form one ascending
    /// series. It refuses off the hook thread and at ulong.MaxValue, so the counter never wraps.
    /// Starting from 0, the first value is 1, and the nonzero test keeps 0 from being returned.
    /// </summary>
    internal static bool TryAllocateHeldOnlySequence(out ulong sequence)
    {
        sequence = 0;
        if (Environment.CurrentManagedThreadId != _heldHookThread ||
            _heldIntentSequence == ulong.MaxValue)
            return false;
        return (sequence = ++_heldIntentSequence) != 0;
    }

    /// <summary>
    /// Records at most one pending intent, and every gate must pass. The gates are: the current
    /// source, the same native controller pointer, a live source with no command, no open HeldCall,
    /// no intent waiting, an unexhausted counter, no action input held by the source's inventory
    /// owner, and no ingress fence. A failed gate returns silently, so a second intent while one
    /// waits is dropped.
    /// </summary>
    static void CaptureHeldIntent(
        TheForest.Items.Special.HeldOnlyItemController controller,
        PlayerHeldOnlyAuthority.MutationKind kind,
        int id,
        global::Sons.Inventory.ItemInstance donor,
        bool drop,
        bool fake,
        bool equipPrevious,
        UnityEngine.GameObject preSpawned,
        float delay,
        bool? infinite = null,
        bool? full = null,
        bool requiresLifeOwner = false)
    {
        var source = _heldOnlySource;
        if (source == null || source.Controller?.Pointer != controller?.Pointer ||
            !source.Lifetime() || source.Command != null || _heldCall != null ||
            _heldIntent != null || _heldIntentSequence == ulong.MaxValue ||
            source.InventoryOwner?.SourceActionInputHeld == true ||
            PlayerLifecycle.IsInventoryIngressFenced(
                source.Inventory, out _))
            return;

        try {
            // The counter advances before the intent is built. A constructor exception therefore
            // still uses up a sequence number, leaves _heldIntent null and faults the source.
            var sequence = _heldIntentSequence + 1;
            _heldIntentSequence = sequence;
            // Null infinite or full values fall back to the controller's current InfiniteHack and
            // PlaceFullLoadHack.
            _heldIntent = new HeldOnlyIntent(
                sequence, kind, id, donor, drop, fake, equipPrevious, preSpawned, delay,
                infinite ?? controller.InfiniteHack,
                full ?? controller.PlaceFullLoadHack, requiresLifeOwner);
        }
        catch (Exception exception)
        {
            source.Fault(
                "Native intent could not retain its exact donor: " + exception.Message);
        }
    }

    /// <summary>
    /// Hands the waiting intent to the current source exactly once; clearing the static slot makes
    /// a second call return false. A different, ended or command-busy source gets false, and the
    /// intent stays in place.
    /// </summary>
    public static bool TryTakeHeldOnlyIntent(
        HeldOnlySource source, out HeldOnlyIntent intent)
    {
        intent = null;
        if (source == null || source != _heldOnlySource ||
            !source.Lifetime() || source.Command != null || _heldIntent == null)
            return false;
        intent = _heldIntent;
        _heldIntent = null;
        return true;
    }


        readonly byte[] _intakeSendBytes = new byte[480];
        /// <summary>
        /// These buffers are allocated once per instance; the assembly and last-frame buffers are
        /// each one consumption wire frame long.
        /// </summary>
        readonly byte[] _intakeAssembly = new byte[PlayerConsumptionWire.Length], _intakeAssemblyHash = new byte[32];
        readonly byte[] _intakeLastBytes = new byte[PlayerConsumptionWire.Length], _intakeLastHash = new byte[32];
        readonly List<CraftMatItem> _craftMat = new(), _craftResults = new();
        readonly Dictionary<IntPtr, Il2CppSystem.Collections.IEnumerator> _craftContinuations = new();
        readonly Dictionary<ulong, SourceFlashlightPower> _sourcePower = new();
        readonly List<global::Sons.Inventory.ItemInstance> _variantOutputInstances = new();
        readonly int _thread=Environment.CurrentManagedThreadId;
        /// <summary>
        /// This is the load count at construction. Tick disposes the client guard once
        /// SaveLifecycle's BeforeLoadCount differs from it.
        /// </summary>
        readonly int _load=SaveLifecycle.State.BeforeLoadCount;
        /// <summary>
        /// Status text for callers; capture, binding and server creation each overwrite it with
        /// their own stage.
        /// </summary>
        public string Detail{get;private set;}="Native inventory writers retained; bridge binding pending.";
        readonly List<SourceItem> _sourceItems = new();
        int _sourceEquipStoredIndex = -1;
        readonly Dictionary<IntPtr,global::Sons.Inventory.ItemInstanceModule> _pausedModules=new();
        readonly HashSet<IntPtr> _unregisteredModules=new();
        readonly SwimmingStow[] _swimmingHands = new SwimmingStow[2];
        // Endpoint, lifetime and the committed inventory view.
        PlayerInventoryAuthority _authority;
        PlayerBridge _bridge;
        PlayerInventoryBaseline _baseline, _currentSnapshot;
        PlayerInventory _inventory;
        global::Sons.Inventory.ItemInstanceManager _manager;
        /// <summary>
        /// The local player's GameObject pointer, set only when a source is captured.
        /// </summary>
        nint _root;
        BoltEntity _originalEntity;
        PlayerStatProjection _statProjection;
        PlayerHeldOnlyAuthority _heldOnlyAuthority;
        PlayerWaterPresentation _sourceWaterTransitions;
        InventoryLifecycleHold _inventoryLifecycleHold;
        bool _busy, _registered;
        /// <summary>
        /// _floor is the largest baseline key and travels in every handshake. _lastReceived rises
        /// with each accepted removal, so older or repeated transactions are ignored.
        /// </summary>
        ulong _floor, _lastReceived;
        /// <summary>
        /// The single client-side source. Capture is refused while it is alive, and Tick drops it
        /// when a save load begins.
        /// </summary>
        static PlayerInventoryEnforcement _guard;
        /// <summary>
        /// _writerDepth must be zero for capture, binding and server creation, and a source ignores
        /// frames while it is not. _hookThread is the thread those static checks compare against.
        /// </summary>
        static int _writerDepth, _hookThread;
        static bool _hooksInstalled, _hookAttempted, _ticking;
        // Transfer exchange: the pending frame, its reply and the native removal permit.
        PlayerInventoryFrame _pending, _lastReply, _incomingGrant;
        bool _hasPending, _hasIncomingGrant, _grantReplyQueued, _grantUnique, _stowCreatedBucket;
        bool _inventoryAddPermit, _managerAddPermit;
        PlayerInventoryModuleState _incomingGrantModuleState;
        global::Sons.Inventory.ItemInstance _grantNative;
        int _grantDepth;
        /// <summary>
        /// _started is the acknowledgement clock checked against TimeoutTicks. _sent is the last
        /// repeat send, where zero means nothing has gone out, and it spaces resends by RetryTicks.
        /// </summary>
        long _started, _sent;
        /// <summary>
        /// Cleared in Receive's finally after each frame that passes its filters, whatever the
        /// outcome.
        /// </summary>
        bool _permit;
        int _permitId, _permitQuantity;
        nint _permitInstance;
        // Source stow and equip.
        PlayerInventoryFrame _sourceStowFrame, _sourceEquipFrame, _nativeStowRequest, _nativeEquipRequest;
        PlayerInventoryFrame _serverStowRequest, _serverEquipRequest, _lastStowRequestReply, _lastEquipRequestReply;
        bool _sourceStowAwaitingCommit, _sourceStowExecuting, _sourceStowCommitted;
        bool _sourceEquipAwaitingCommit, _sourceEquipExecuting, _sourceEquipCommitted;
        bool _requestingStow, _nativeStowReserved, _receivedStowRequest;
        bool _requestingEquip, _nativeEquipReserved, _receivedEquipRequest, _heldOnlyEquipAdmission;
        ulong _nextStowRequest, _lastStowRequest, _nextEquipRequest, _lastEquipRequest;
        long _stowRequestStarted, _stowRequestSent, _equipRequestStarted, _equipRequestSent;
        EquipmentTransfer _nativeEquip;
        EquipmentIntent _equipmentIntent;
        global::Sons.Player.InventoryProps _equipProps;
        global::Sons.Inventory.ItemInstanceModuleUpdater _detachedUpdater;
        nint _detachedUpdateEvent;
        static bool _perishableUpdating, _perishableUpdateEntered, _perishableStateEntered;
        static nint _perishableWriter;
        static int _perishableDepth;
        // Held-only items.
        static HeldOnlySource _heldOnlySource;
        static HeldCall _heldCall;
        static HeldOnlyIntent _heldIntent;
        static ulong _heldIntentSequence;
        static int _heldHookThread;
        static bool _heldHooksInstalled, _heldHooksAttempted, _heldObservationFailed;
        // Consumption (intake) and its presentation.
        PlayerConsumptionFrame _intakeCommand, _intakeReply, _intakeRequest, _intakeEncodedFrame;
        PlayerConsumptionFrame _serverIntakeRequest, _serverIntakeReply, _serverIntakePrepared, _presentationFrame;
        bool _intakePending, _requestingIntake, _receivedIntakeRequest, _intakeVolumePermit, _intakeReusable;
        ulong _nextIntakeRequest, _lastIntakeRequest;
        long _intakeStarted, _intakeSent;
        int _intakeSendFragment, _intakeCount, _intakeUses;
        global::Sons.Inventory.ItemInstance _intakeItem;
        global::Sons.Inventory.InventoryEdibleItem _intakeEdible;
        PlayerStats _intakeStats;
        Vitals _intakeVitals;
        global::Sons.StatSystem.Stat _intakeHydration, _intakeFullness, _intakeRest, _intakeHealth, _intakeSickness, _intakeStamina, _intakeVitality;
        global::Sons.Player.PlayerState _intakeCounters;
        nint _intakeModule, _intakeData, _intakeModuleList;
        string _intakeModules;
        PlayerInventoryModuleState _intakeModuleState;
        InventoryConsumption.Presentation _consumptionPresentation;
        TheForest.Player.Actions.PlayerConsumeItemAction._ConsumeItemRoutine_d__16 _presentationRoutine;
        Il2CppSystem.Object _presentationFadeIn, _presentationFadeOut;
        bool _presentationStarted, _presentationEntryPermit, _presentationEntryActive, _presentationCleared, _presentationClearActive;
        bool _presentationRoutineActive, _presentationRoutineDone, _presentationStatsSeen, _presentationEmptySeen, _presentationExpectsEmpty;
        bool _presentationEdibleActive, _presentationEdibleDone, _presentationCompleteActive, _presentationCompleteDone;
        bool _presentationInterruptActive, _presentationInterrupted;
        bool _presentationFadeInStarted, _presentationFadeOutStarted, _presentationFadeInDone, _presentationFadeOutDone;
        int _presentationRoutinePhase, _presentationMidActionPhases, _presentationEdibleDepth, _presentationCompleteDepth;
        static bool _consumptionPresentationHooksInstalled;
        // Crafting: the source's UI route, the server's request and the shared effects.
        global::Sons.Crafting.CraftingSystem _craftSource;
        InventoryCraftRecipe _craftSourceRecipe;
        CraftIngredient[] _craftSourceRows, _craftServerRows;
        int[] _craftSourceBefore;
        CraftEffectsSnapshot _craftSourceEffects;
        PlayerCraftFrame _craftSourceRequest, _craftSourceReply, _craftServerRequest, _craftServerReply;
        NativeCraftRequestReceipt _craftSourceReceipt;
        NativeCraftRequestReceipt? _craftRequestReceipt;
        CraftEffectTransfer _craftEffectsIncoming;
        nint _craftSourceCounter, _craftSourceCounterData;
        bool[] _craftServerReceived;
        ulong _craftUiRequest, _craftSourceFloor, _craftProgress, _nextCraftRequest, _lastCraftRequest;
        long _craftStarted, _craftSent, _craftEffectsSent;
        int _craftSendOffset, _craftEffectsSendOffset, _craftReceivedRows, _craftDebitIndex;
        int _craftProxyEntries, _craftNativeEntries, _craftMatRemoveId, _craftMatRemoveCount;
        bool _craftUiPending, _craftSourcePending, _craftServerPending, _craftServerReserved, _craftServerApplied, _craftServerReady;
        bool _craftEffectsReplyPending, _craftEffectsTransportBound, _craftMatBindings;
        bool _craftAnimationStarted, _craftPresentationAttempted, _craftStartingNative, _craftBeginPermit;
        bool _craftCompleting, _craftResultsPlaced, _craftIngredientsCleared, _craftRevealed;
        static bool _craftHooksInstalled, _craftHooksAttempted;
        // Crafting variants.
        CraftVariantExchange _craftVariant;
        VariantAssembly _variantAssembly;
        CraftMatItem _variantReuse;
        Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingRecipe.ResultingItem> _variantNativeResults;
        byte[] _variantSend, _variantSendHash;
        byte _variantSendPhase;
        int _variantSendOffset, _abandonedVariants;
        long _variantSent;
        ulong _variantRequest, _lastVariantRequest;
        bool _variantSending, _variantReuseReturned;
        // World storage intents.
        InventoryStorage.RequestRouter _worldRouter;
        InventoryStorage _worldIntentTransfer;
        PlayerWorldFrame _worldSourceRequest, _worldSourceReply, _worldServerRequest, _worldServerReply;
        NativeWorldIntentReceipt? _worldIntentReceipt;
        ulong _worldNextRequest, _worldLastRequest, _worldProgress;
        long _worldStarted, _worldSent;
        bool _worldSourcePending, _worldServerPending, _worldReserving, _worldRetired;
        // Flashlight power.
        PowerFrame _powerReply;
        ulong _sentPowerTransaction;
        long _powerStarted, _powerSent;
        static bool _nativePowerHooksInstalled, _nativePowerHooksAttempted;
        // Armour source and swimming entry.
        PlayerArmourSource _armourSource;
        PlayerArmourRoute.Command _armourSourcePending;
        SourceItem[] _armourSourceRecords, _armourSourceAfter;
        int[] _armourSourceIndices;
        Il2CppObjectBase[] _armourInventoryIdentities;
        bool _armourSourceApplied;
        PlayerWaterTransitionKey _swimmingEntryKey;
        PlayerLifeRoute _swimmingEntryRoute;
        PlayerAnimatorControl _swimmingEntryAnimation;
        bool _swimmingEntryOpen, _swimmingEntryComplete, _swimmingEntryReturned;
        bool _swimmingStashActive, _swimmingStashSeen, _swimmingStashReturned;

        /// <summary>
        /// True only on a source (no authority), and only while armour custody, a swimming stow, a
        /// forced held-only transition, a pending swimming transition or an input fence is
        /// outstanding.
        /// </summary>
        bool SourceActionInputHeld => _authority == null && (HasPendingArmourSourceCustody ||
            HasPendingSwimmingStow || HeldOnlyRoute?.HoldsForcedTransition == true ||
            _sourceWaterTransitions?.HasPendingSwimmingTransition == true ||
            PlayerLifecycle.IsSourceInputFenced(_inventory));
        /// <summary>
        /// The union of the open flags on either side: any exchange, reservation or received
        /// request still pending makes it true.
        /// </summary>
        public bool HasPendingCustody
            => _busy||_hasPending||_hasIncomingGrant||SourceStowPending||SourceEquipPending||
                 _requestingStow||_nativeStowReserved||_receivedStowRequest||
                 _requestingEquip || _nativeEquipReserved || _receivedEquipRequest ||
                 HasPendingIntake || HasPendingNativeCraftRequest ||
                 HasNativePowerCustody || HasPendingNativeWorldIntent ||
                 HasPendingArmourSourceCustody;
        /// <summary>
        /// On a source this is always true, because _authority is null. On a server it counts a
        /// craft request only once it is both pending and reserved, and includes held-only custody.
        /// </summary>
        internal bool HasExecutingServerCustody
            => _authority==null || _hasPending || _hasIncomingGrant || SourceStowPending ||
               SourceEquipPending || _nativeStowReserved || _nativeEquipReserved || _intakePending ||
               (_craftServerPending && _craftServerReserved) ||
               _worldIntentTransfer != null || HasNativePowerCustody ||
               HasPendingNativeCraftPresentation ||
               (_heldOnlyAuthority?.HasPendingCustody ?? false);
        public bool IsDisposed{get;private set;}
        public bool IsFaulted{get;private set;}
        public bool IsArmed{get;private set;}
        public ulong LastCompletedTransaction{get;private set;}
        public PlayerInventoryReceipt? LastReceipt{get;private set;}
        public PlayerInventoryBaseline Baseline=>_baseline;

        /// <summary>
        /// Gate for queueing a new mutation: a live, armed, idle endpoint with no pending frame or
        /// intake, gameplay active and a current target. A missing bridge makes it false, while a
        /// missing authority leaves its own clause true.
        /// </summary>
        internal bool CanQueue => !IsDisposed && !IsFaulted && !_busy && IsArmed && !_hasPending && !_intakePending &&
            !HasPendingArmourSourceCustody && !BlocksNativeWorldMutation && (_bridge?.IsGameplayActive??false) &&
            (_authority?.CanQueueNativeMutation??true)&&
            AllowsHeldOnlyQueue&&Current();

        /// <summary>
        /// Binds the water presentation once, only on a source that holds this same bridge and is
        /// not yet in gameplay. The presentation must match that bridge; any later attempt returns
        /// false.
        /// </summary>
        internal bool TryBindWaterActionOwner(PlayerBridge bridge,
            PlayerWaterPresentation water)
        {
            if (!OnThread || _sourceWaterTransitions != null || _busy || _authority != null ||
                bridge != _bridge || bridge.IsGameplayActive || water == null ||
                !water.MatchesSourceActionOwner(bridge) || !Current() || !SourceLifetime())
                return false;
            _sourceWaterTransitions = water;
            return true;
        }

        PlayerInventoryEnforcement(PlayerInventoryBaseline baseline)
        {
            // The baseline starts as both the approved and the current snapshot. _floor becomes
            // its largest key: keys 3, 7 and 5 give 7, and an empty baseline gives 0. Removals
            // must carry a transaction above it.
            _baseline=_currentSnapshot=baseline;
            foreach(var item in baseline.Entries)_floor=Math.Max(_floor,item.Key);
            LastCompletedTransaction=_lastReceived=_floor;
        }

        /// <summary>
        /// Builds the client guard from the running game. It needs installed hooks on the hook
        /// thread, no active writer, a pure client that still owns the local entity, and no live
        /// guard. Each captured entry is tied to its native instance, paused modules are retained,
        /// and the source joins Active only if the inventory still matches.
        /// </summary>
        public static bool TryCaptureSource(BoltMigrationPlan plan,out PlayerInventoryEnforcement source,out string detail)
        {
            source=null;detail="Installed inventory hooks and a quiesced original local client are required.";
            if(!_hooksInstalled||Environment.CurrentManagedThreadId!=_hookThread||!PlayerRoles.IsAvailable||_writerDepth!=0)return false;
            try{
                if(!BoltNetwork.isRunning||!BoltNetwork.isClient||BoltNetwork.isServer||LocalPlayer.Entity==null||!LocalPlayer.Entity.isOwner||(_guard!=null&&_guard.SourceLifetime()))return false;
                if(!PlayerInventoryBaseline.TryCaptureLocal(plan,out var captured,out detail))return false;
                source=new(captured){_inventory=LocalPlayer.Inventory,_manager=LocalPlayer.Inventory._itemInstanceManager,_root=((Il2CppObjectBase)LocalPlayer.GameObject).Pointer,_originalEntity=LocalPlayer.Entity};
                // Counts stowed entries per item id, so repeated ids take successive unique
                // instances. For example, two stowed entries for one id take UniqueInstances[0]
                // and then [1], in baseline order.
                var seen=new Dictionary<int,int>();
                foreach(var item in captured.Entries){
                    // Stowed entries with modules resolve through the manager, and equipped ones
                    // through their slot. Clothing resolves through the hookup whose slot and id
                    // match, where the last match wins; entries without modules may stay null.
                    ItemInstance instance=null;
                    if(Stowed(item)&&item.Modules!=null){
                        seen.TryGetValue(item.ItemId,out var index);
                        instance=source._manager._itemsMap[item.ItemId].UniqueInstances[index];
                        seen[item.ItemId]=index+1;
                    }else if(item.EquipmentSlot>=0)instance=source._inventory._equipmentSlots[item.EquipmentSlot];
                    else if(item.ClothingSlots!=0&&item.Modules!=null)foreach(var hook in LocalPlayer.ClothingSystem._clothingHookupData)
                        if((int)hook.Slot==item.ClothingSlots&&hook.ItemInstance?._itemID==item.ItemId)instance=hook.ItemInstance;
                    // Only entries carrying module state must resolve and match exactly. Either
                    // failure throws into the catch, which fails the partly built source.
                    if(item.Modules!=null&&instance==null)throw new InvalidOperationException("Captured module custody cannot be retained.");
                    if(item.Modules!=null&&!PlayerInventoryBaseline.MatchesInstance(item,instance))throw new InvalidOperationException("Captured supplemental module state no longer matches the exact source instance.");
                    source.RetainPausedModules(instance);source._sourceItems.Add(new(item,instance));
                }
                // The guard is published before the final Unchanged check, so a detected change
                // faults this same source while it remains _guard.
                _guard=source;
                if(!source.Unchanged())throw new InvalidOperationException("Inventory changed while the guard was acquired.");
                Active.Add(source);detail=source.Detail;return true;
            }
            catch(Exception ex){detail="Inventory guard capture failed: "+ex.Message;source?.Fail(detail);return false;}
        }

        /// <summary>
        /// Attaches the captured source to a client bridge for the same plan. The bridge's target
        /// must be the local entity, now no longer owned locally, and the inventory must still
        /// equal the baseline. The bridge must also have no endpoint yet; the source then waits for
        /// Armed.
        /// </summary>
        public bool TryBindSource(PlayerBridge bridge,out string detail)
        {
            detail="The current client bridge must retain this exact inventory and approved snapshot.";
            if(!OnThread||IsDisposed||IsFaulted||_busy||_writerDepth!=0||_bridge!=null||_inventory==null||bridge==null||bridge.IsServer||bridge.Plan!=_baseline.Plan)return false;
            try{
                if(!(bridge.TryReadCurrentTarget(out var current)&&LocalPlayer.Entity?.Pointer==current.Pointer&&!current.isOwner&&Unchanged()&&!Used.TryGetValue(bridge,out _)))return false;
                Register(bridge);
                detail=Detail="Inventory guarded; awaiting the server's exact approved-baseline handshake.";return true;
            }
            catch(Exception ex){Fail("Inventory binding failed: "+ex.Message);detail=Detail;return false;}
        }

        /// <summary>
        /// Creates the server side for a bridge of the same plan, and Used limits each bridge to
        /// one endpoint. The detached updater and the ledger modules are taken before registration,
        /// and any throw disposes the half-built endpoint.
        /// </summary>
        internal static bool TryCreateServer(PlayerBridge bridge,PlayerInventoryAuthority authority,PlayerInventoryBaseline baseline,out PlayerInventoryEnforcement endpoint,out string detail)
        {
            endpoint=null;detail="One current server endpoint is allowed per exact bridge.";
            if(!_hooksInstalled||Environment.CurrentManagedThreadId!=_hookThread||!PlayerRoles.IsAvailable||bridge==null||!bridge.IsServer||authority==null||baseline==null||baseline.Plan!=bridge.Plan||!bridge.TryReadCurrentTarget(out _)||Used.TryGetValue(bridge,out _))return false;
            var created=new PlayerInventoryEnforcement(baseline){_authority=authority};
            try{
                created.CaptureDetachedUpdater();
                authority.RetainLedgerModules(created);
                created.Register(bridge);Active.Add(created);endpoint=created;detail=created.Detail="Server inventory endpoint awaits the exact retained-source handshake.";return true;
            }catch(Exception ex){created.Dispose();detail="Inventory endpoint failed: "+ex.Message;return false;}
        }

        /// <summary>
        /// Claims the bridge in Used and starts the clock. It subscribes Dispose to Retired and
        /// Receive to every incoming datagram, and Receive filters by peer itself.
        /// </summary>
        void Register(PlayerBridge bridge)
        {
            Used.Add(bridge,this);_bridge=bridge;_started=Stopwatch.GetTimestamp();
            bridge.Retired+=Dispose;
            Datagrams.Received+=Receive;
            _registered=true;
        }

        /// <summary>
        /// Replaces any earlier pending frame and sets _sent to zero, so the next pump passes the
        /// retry gate and sends at once.
        /// </summary>
        internal void QueueMutation(in PlayerInventoryFrame command)
        { _pending=command;_hasPending=true;_started=Stopwatch.GetTimestamp();_sent=0; }

        /// <summary>
        /// Withdraws a frame only if it is the same pending frame and was never sent; once _sent is
        /// stamped, this returns false.
        /// </summary>
        internal bool CancelUnsentMutation(in PlayerInventoryFrame command)
        {
            if (!OnThread || _busy || !_hasPending || _pending != command || _sent != 0)
                return false;
            _hasPending = false;
            _pending = default;
            return true;
        }

        /// <summary>
        /// Per-frame driver. The count is read once, so endpoints added during the loop wait for
        /// the next tick. Disposed endpoints stay listed while they hold detached modules or a
        /// native equip transfer, so Pump keeps retiring them.
        /// </summary>
        internal static void Tick()
        {
            if(_ticking||!PlayerRoles.IsAvailable)return;_ticking=true;
            try{
                // A changed BeforeLoadCount means a save load began since capture, so the guard is
                // disposed and cleared.
                if(_guard!=null&&_guard._load!=SaveLifecycle.State.BeforeLoadCount){_guard.Dispose();_guard=null;}
                for(int i=0,count=Active.Count;i<count;i++)Active[i].Pump();
            }
            finally{_ticking=false;Active.RemoveAll(item=>item.IsDisposed&&!item.HoldsDetachedModules&&item._nativeEquip==null);}
        }

        /// <summary>
        /// Advances one endpoint, and the held-only route runs first and may take the whole pump.
        /// Before gameplay, only Ready is resent. During gameplay, progression steps run, then
        /// queued replies and exchanges are pumped. Timeout and resend apply only when unarmed or
        /// when something awaits acknowledgement.
        /// </summary>
        public void Pump()
        {
            if(!OnThread||HasPendingArmourSourceCustody)return;
            if(HeldOnlyRoute!=null){
                HeldOnlyRoute.Pump();
                if(HeldOnlyRoute.HasPendingCustody){PumpHeldOnlyEquipment();return;}
                if(HeldOnlyRoute.HoldForcedIdlePump)return;
            }
            // A faulted or disposed endpoint that is not mid-call still releases its world intent
            // and equipment on each pump, then stops.
            if(!_busy&&(IsDisposed||IsFaulted)){
                RetireNativeWorldIntent();RetireNativeEquipment();
            }
            if(IsDisposed||IsFaulted||_busy||_bridge==null)return;
            if(!_bridge.IsGameplayActive){
                _busy=true;
                try{
                    if(!Current())Fail("Prepared inventory bridge lost its exact target.");
                    else{
                        var now=Stopwatch.GetTimestamp();
                        // Only an unarmed source sends Ready, at most once per RetryTicks, because
                        // the send stamps _sent.
                        if(_authority==null&&!IsArmed&&(_sent==0||now-_sent>=RetryTicks)){
                            if(!Unchanged()){Fail("Prepared inventory changed before activation.");return;}
                            var ready=Handshake(PlayerInventoryMessage.Ready);Send(in ready,true);
                        }
                        // Refreshed on every pump before gameplay, so the acknowledgement timeout
                        // only starts counting once gameplay is active.
                        _started=now;
                    }
                }catch(Exception ex){Fail("Prepared inventory handshake failed: "+ex.Message);}
                finally{_busy=false;}
                return;
            }
            try{
                PumpNativeWorldIntent();if(IsFaulted)return;
                if(_authority!=null&&IsArmed)_authority.PumpDeathInventory();
                PumpPower();
                if(_authority!=null&&IsArmed)_authority.PumpCrafting();
                // PumpCraftEffects is a separate statement and runs even while world mutation is
                // blocked; only ProcessCraftRequest is gated.
                if(!BlocksNativeWorldMutation)ProcessCraftRequest();PumpCraftEffects();
                if(_authority!=null&&IsArmed&&!_authority.PumpWorldGrant(out var pump)){Fail(pump);return;}
                // Incoming stow, equip and intake requests and passive modules wait while a world
                // block or a native craft request or presentation is pending.
                if(!BlocksNativeWorldMutation&&!HasPendingNativeCraftRequest&&
                    !HasPendingNativeCraftPresentation){
                    ProcessNativeStowRequest();
                    ProcessNativeEquipRequest();
                    ProcessIntakeRequest();
                    if(_authority!=null&&IsArmed)_authority.PumpPassiveModules();
                }
            }catch(Exception ex){Fail("Inventory progression failed: "+ex.Message);return;}
            if(IsFaulted)return;_busy=true;
            try{
                if(!Current()){Fail("Inventory bridge or retained native lifetime ended; writers remain guarded.");return;}
                if(_grantReplyQueued){_grantReplyQueued=false;Send(in _lastReply,true);}
                if(SourceStowPending)PumpStow();
                if(SourceEquipPending)PumpEquip();
                PumpNativeStowRequest();
                PumpNativeEquipRequest();
                PumpConsumptionPresentation();
                PumpIntake();
                PumpCraftRequest();
                if(IsFaulted)return;
                // When armed with no pending frame, grant, stow or equip, nothing awaits
                // acknowledgement, so neither timeout nor resend applies.
                if(IsArmed&&!_hasPending&&!_hasIncomingGrant&&!SourceStowPending&&!SourceEquipPending)return;
                var now=Stopwatch.GetTimestamp();
                // Measured from _started, which Register, QueueMutation and pre-gameplay pumps
                // reset; on expiry the endpoint faults and nothing is replayed.
                if(now-_started>=TimeoutTicks){Fail("Inventory acknowledgement timed out; no replay or refund is authorized.");return;}
                if(_sent!=0&&now-_sent<RetryTicks)return;
                if(_authority==null&&!IsArmed){
                    if(!Unchanged()){Fail("Retained inventory changed before the approval handshake.");return;}
                    var ready=Handshake(PlayerInventoryMessage.Ready);Send(in ready,true);
                } else if(_hasPending)Send(in _pending,true);
            }catch(Exception ex){Fail("Inventory pump failed: "+ex.Message);}
            finally{_busy=false;}
        }

        /// <summary>
        /// Both handshake kinds carry plan, generation, network id, fingerprint and floor, with
        /// every other field zero or null. Receivers compare whole frames, so a peer with a
        /// different plan, fingerprint or floor leaves Ready or Armed unmatched.
        /// </summary>
        PlayerInventoryFrame Handshake(PlayerInventoryMessage kind)
            => new(_baseline.Plan.Id,_baseline.Plan.Generation,_bridge.NetworkId,_baseline.Fingerprint,_floor,0,0,0,0,kind,null,null,0,0,false,0);
        /// <summary>
        /// Grant frames carry the authority's exact supplemental module state; one that no longer
        /// reads back faults rather than going out without it. A repeat stamps _sent, the clock the
        /// pump spaces resends by. A full window is only back-pressure, since every frame here is
        /// resent or answered again from the cache. The handshake goes out before gameplay is
        /// active, so only a bound bridge is required.
        /// </summary>
        void Send(in PlayerInventoryFrame frame,bool repeat=false,bool highPriority=false)
        {
            if(_bridge==null)return;
            PlayerInventoryModuleState? grantState=null;
            // Only a server can supply grant state, so a source that sends a grant frame faults.
            if(frame.Kind is PlayerInventoryMessage.GrantPrepare or PlayerInventoryMessage.GrantPoll&&(_authority==null||!_authority.TryReadEnforcedGrantModuleState(in frame,out grantState)))
            {Fail("Grant frame lost its exact supplemental module state.");return;}
            Span<byte> payload=stackalloc byte[PlayerInventoryWire.Length];PlayerInventoryWire.Write(in frame,payload,grantState);
            var result=Datagrams.Send(_bridge.Peer,payload);
            if(result!=DatagramSendResult.Queued&&result!=DatagramSendResult.WindowFull){Fail("Inventory transport unavailable ("+result+").");return;}
            if(repeat)_sent=Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Routes one datagram, first to the held-only, world, power (skipped during a source
        /// stow), craft and intake receivers. Anything else must parse as an inventory frame from
        /// the bridge's peer with matching plan, generation, network id and fingerprint. Before
        /// gameplay, only Ready and Armed pass the filter.
        /// </summary>
        void Receive(Datagram message)
        {
            if(!OnThread||HasPendingArmourSourceCustody)return;
            if(ReceiveHeldOnlyEquipment(message))return;
            if(ReceiveNativeWorldIntent(message))return;
            if(!SourceStowPending&&ReceivePower(message))return;
            if(ReceiveCraft(message))return;if(ReceiveIntake(message))return;
            // A source drops frames while a native writer is active; the server does not check
            // this.
            if(!OnThread||IsDisposed||_busy||_bridge==null||message==null||(_authority==null&&_writerDepth!=0)||message.Peer!=_bridge.Peer||!PlayerInventoryWire.TryRead(message.Payload.Span,out var frame,out var state)||frame.MigrationId!=_baseline.Plan.Id||frame.Generation!=_baseline.Plan.Generation||frame.NetworkId!=_bridge.NetworkId||frame.Fingerprint!=_baseline.Fingerprint)return;
            if(!_bridge.IsGameplayActive&&frame.Kind!=PlayerInventoryMessage.Ready&&frame.Kind!=PlayerInventoryMessage.Armed)return;
            // _busy shuts out Pump and re-entry until the finally clears it along with _permit.
            _busy=true;
            try{
                if(!Current()){Fail("Inventory endpoint lost its exact bridge lifetime.");return;}
                if(_authority!=null){
                    // The server arms on each exact Ready and replies Armed every time, so a Ready
                    // resent after a lost Armed is answered again.
                    if(!IsFaulted&&frame==Handshake(PlayerInventoryMessage.Ready)){IsArmed=true;var reply=Handshake(PlayerInventoryMessage.Armed);Send(in reply,true);}
                    else if(!ReceiveServerGrant(in frame)&&!ReceiveServerStow(in frame)&&!ReceiveServerEquip(in frame)&&!ReceiveServerPerishable(in frame)&&!ReceiveNativeStowRequest(in frame)&&!ReceiveNativeEquipRequest(in frame)&&!IsFaulted&&_hasPending&&frame==_pending with{Kind=frame.Kind}&&(frame.Kind==PlayerInventoryMessage.Applied||frame.Kind==PlayerInventoryMessage.Unconfirmed)){
                        // Unconfirmed native removal cannot be safely replayed without a possible loss.
                        if(frame.Kind!=PlayerInventoryMessage.Applied){Fail("Native removal is unconfirmed; no refund or repeat is authorized.");return;}
                        // A completion must match the pending frame in every field but Kind. On
                        // success the receipt is recorded and the pending frame cleared; a refusal
                        // faults with the authority's detail.
                        if(!_authority.CompleteEnforcedRemoval(in frame,out var detail)){Fail(detail);return;}
                        LastCompletedTransaction=frame.Transaction;LastReceipt=new PlayerInventoryReceipt(frame.Transaction,frame.Key,frame.ItemId,frame.Quantity,false,true);_hasPending=false;Detail=detail;
                    }
                    return;
                }
                // The source arms only once: a repeated Armed returns early, and the first
                // requires the inventory to still equal the baseline.
                if(!IsFaulted&&frame==Handshake(PlayerInventoryMessage.Armed)){
                    if(IsArmed)return;
                    if(!Unchanged()){Fail("Retained inventory changed during the approval handshake.");return;}
                    IsArmed=true;Detail="Approved-baseline server bound; native mutations require exact server commands.";return;
                }
                if(ReceiveSourceGrant(in frame,state))return;
                if(ReceiveSourceStow(in frame))return;
                if(ReceiveSourceEquip(in frame))return;
                if(ReceiveSourcePerishable(in frame))return;
                if(ReceiveNativeStowRequest(in frame))return;
                if(ReceiveNativeEquipRequest(in frame))return;
                if(frame.Kind!=PlayerInventoryMessage.Remove)return;
                // A replay of a recent consumption asks only for the recorded reply.
                if(_lastReply.Kind==PlayerInventoryMessage.Applied||_lastReply.Kind==PlayerInventoryMessage.Unconfirmed){
                    // This runs before the transaction filter below, so a resent Remove for the
                    // last transaction gets the cached reply instead of being dropped.
                    if(frame==_lastReply with{Kind=PlayerInventoryMessage.Remove}){Send(in _lastReply,true);return;}
                }
                // A new removal needs an armed, unfaulted source with no intake, grant, stow or
                // equip in flight, and a transaction strictly above the last one received.
                if(IsFaulted||!IsArmed||_intakePending||_hasIncomingGrant||SourceStowPending||SourceEquipPending||frame.Transaction<=_lastReceived)return;
                // _lastReceived advances before applying, so this transaction is never applied
                // twice, even if the removal fails.
                if (InventoryFrozen)return;_lastReceived=frame.Transaction;
                // Unconfirmed is cached first, so a failing or throwing removal leaves that reply
                // for replays; only success replaces it with Applied.
                _lastReply=frame with{Kind=PlayerInventoryMessage.Unconfirmed};
                if(ApplyRemoval(in frame)){
                    _lastReply=frame with{Kind=PlayerInventoryMessage.Applied};LastCompletedTransaction=frame.Transaction;LastReceipt=new PlayerInventoryReceipt(frame.Transaction,frame.Key,frame.ItemId,frame.Quantity,false,true);
                }else Fail("Server removal could not be reconciled with exact native custody; writers remain guarded.");
                Send(in _lastReply,true);
            }catch(Exception ex){Fail("Inventory receive failed: "+ex.Message);}
            finally{_permit=false;_busy=false;}
        }
}
