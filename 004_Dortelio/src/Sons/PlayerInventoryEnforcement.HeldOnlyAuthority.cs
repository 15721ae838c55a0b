/*
 * Arbitrates the local player's native equipment and held-only item actions against a
 * server-approved authority. RefreshEquipmentIntent grades a pending equip or stow intent by
 * comparing the recorded source frame with the intent's frame and with the last receipt.
 * TryCaptureHeldOnlySource stores one static HeldOnlySource for the inventory's held-only
 * controller and registers it in HeldSourceGuards by controller pointer. Each Before…Routine
 * prefix sends one native enumerator step through BeginHeldRoutine, which finds or creates a
 * HeldRoutine keyed by instance pointer and chains a new HeldCall onto _heldCall. All of this
 * requires installed hooks and the hook thread, and a mismatch either faults the source or sets
 * _heldObservationFailed.
 */
namespace Dortelio.Sons;

using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Hook;
using Endnight.Utilities;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RedLoader;
using SonsSdk;
using TheForest.Items;
using TheForest.Items.Special;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;

/// <summary>
/// One route from native player custody to the exact held-only authority.
/// HeldOnlyRoute is a per-client object; lifecycle and held-only endpoints
/// remain separately owned and are never promoted, retargeted, or copied here.
/// </summary>
public sealed partial class PlayerInventoryEnforcement : IDisposable
{
    // Non-capture endpoints may retain their encounter's captured source
    // without receiving the process-global compatibility promotion.
    private HeldOnlySource _retainedHeldOnlySource;

    /// <summary>
    /// Checks run in a fixed order: an exact matching receipt wins first, then endpoint and item
    /// validity, then the native requesting and reserved flags decide Accepted, Refused or no
    /// change.
    /// </summary>
    private void RefreshEquipmentIntent(EquipmentIntent intent)
    {
        // Off the owning thread, or once the intent is terminal, the intent is left exactly as it
        // is.
        if (!OnThread || intent.Terminal) return;
        var frame = intent.RequestFrame;
        var current = intent.IsStow ? _nativeStowRequest : _nativeEquipRequest;
        var source = intent.IsStow ? _sourceStowFrame : _sourceEquipFrame;
        // Exact needs a transaction strictly above ReceiptFloor and every frame field equal. With
        // floor 5, a source at transaction 5 is stale even if all other fields match.
        var exact = source.Transaction > intent.ReceiptFloor && source.MigrationId == frame.MigrationId &&
            source.Generation == frame.Generation && source.NetworkId == frame.NetworkId &&
            source.Fingerprint == frame.Fingerprint && source.Key == frame.Key &&
            source.ItemId == frame.ItemId && source.Quantity == frame.Quantity &&
            source.BeforeQuantity == frame.BeforeQuantity && source.ModuleFingerprint == frame.ModuleFingerprint &&
            source.EquipmentOptions == frame.EquipmentOptions;
        PlayerInventoryReceipt receipt;
        // A valid exact receipt is final even if an unrelated live-ingress barrier
        // runs first; never replace confirmed equipment settlement with an
        // unknown-outcome diagnostic for other work.
        if (exact && LastReceipt is { } last)
        {
            receipt = last;
            // The receipt must carry the same transaction, instance key and item, quantity exactly
            // 1, not be a grant, and match the intent's direction. Otherwise control falls through
            // to the checks below instead of settling.
            if (receipt.Transaction == source.Transaction && receipt.InstanceKey == intent.InstanceKey &&
                receipt.ItemId == intent.ItemId && receipt.Quantity == 1 && !receipt.IsGrant &&
                (intent.IsStow ? receipt.IsEquipmentStow : receipt.IsEquipmentEquip))
            {
                intent.Receipt = receipt;
                // Applied alone decides between Settled and Refused. Both outcomes end the method.
                intent.StateValue = receipt.Applied ? EquipmentIntentState.Settled : EquipmentIntentState.Refused;
                intent.Detail = receipt.Applied
                    ? "Exact native custody and server equipment publication settled."
                    : "Equipment was refused before the reserved native mutation.";
                return;
            }
        }
        // Any loss of endpoint validity, guard identity or currency, a collected or changed item,
        // or a native request that no longer equals the intent's frame makes the outcome
        // Unconfirmed. The endpoint's own Detail is appended.
        if (IsDisposed || IsFaulted || !ReferenceEquals(_guard, this) || !Current() ||
            intent.Item is null || intent.Item.WasCollected || intent.Item._itemID != intent.ItemId ||
            current != frame)
        {
            intent.StateValue = EquipmentIntentState.Unconfirmed;
            intent.Detail = "Equipment settlement is unconfirmed; no local retry or compensation is authorized. " + Detail;
            return;
        }
        var requesting = intent.IsStow ? _requestingStow : _requestingEquip;
        var reserved = intent.IsStow ? _nativeStowReserved : _nativeEquipReserved;
        // An exact source with nothing requesting, reserved or pending means the operation
        // finished without a matching receipt, so it is not reported as Accepted.
        if (exact && !requesting && !reserved && !(intent.IsStow ? SourceStowPending : SourceEquipPending))
        {
            intent.StateValue = EquipmentIntentState.Unconfirmed;
            intent.Detail = "The equipment operation ended without a retained matching settlement receipt.";
            return;
        }
        // The intent is Accepted while an exact source is still in flight, or when a reservation
        // exists after the request phase has ended.
        if (exact || (reserved && !requesting))
        {
            intent.StateValue = EquipmentIntentState.Accepted;
            intent.Detail = "Server accepted this exact equipment intent; settlement is pending.";
            return;
        }
        // Only reached with no exact source and no reservation. While a request is still running,
        // the state is left for a later refresh.
        if (!requesting)
        {
            intent.StateValue = EquipmentIntentState.Refused;
            intent.Detail = "Server declined this exact equipment request without changing custody.";
        }
    }

    /// <summary>The exact approved held authority retained by this native endpoint.</summary>
    internal PlayerHeldOnlyAuthority HeldOnlyAuthority => _heldOnlyAuthority;
    /// <summary>The retained authority's captured native custody source, when present.</summary>
    internal HeldOnlySource RetainedHeldOnlySource => _retainedHeldOnlySource;
    /// <summary>The held-only route bound to this endpoint; the route sets it once.</summary>
    internal PlayerHeldOnlyRoute HeldOnlyRoute { get; set; }

    /// <summary>Compatibility checkpoint for a transferred authority object.</summary>
    internal bool TryBindHeldOnlyAuthority(PlayerBridge bridge, PlayerHeldOnlyAuthority authority, out string detail)
    {
        // This default text stays for every early false return below, except when TryRead runs and
        // writes its own detail.
        detail = "An already approved held authority and this exact prepared server inventory endpoint are required.";
        if (!OnThread || IsDisposed || IsFaulted || !ReferenceEquals(_bridge, bridge) ||
            bridge?.IsServer != true || _authority?.HasAcceptedBaseline != true || !Current() ||
            authority is null || authority.Plan != _baseline.Plan ||
            !authority.TryRead(bridge, out _, out detail)) return false;
        // Binding the same authority object again succeeds and only rewrites detail. A different
        // object is refused, so an endpoint keeps at most one authority.
        if (_heldOnlyAuthority is not null && !ReferenceEquals(_heldOnlyAuthority, authority))
        {
            detail = "This inventory endpoint already retains a different held authority.";
            return false;
        }
        _heldOnlyAuthority = authority;
        detail = "Exact approved held authority retained; available while prepared/held and later idle gameplay.";
        return true;
    }

    /// <summary>
    /// True only while a native held-only operation may still produce custody or
    /// has already captured such a source outside the synchronous call stack.
    /// The held authority's exact item/amount in-flight records and forced-drop
    /// suppression are included, but this never waits for a server response,
    /// completion interval, or persisted publication.
    /// </summary>
    public bool HasPendingHeldOnlyCustody =>
        HeldOnlyRoute?.HasPendingCustody == true || HeldOnlyRoute?.HasPendingForcedDrop == true ||
        ReferenceEquals(_heldOnlySource?.InventoryOwner, this) &&
        (_heldOnlySource.HasPendingCustody || _heldOnlySource.HasUnownedForcedCallback);

    /// <summary>
    /// Preconditions: hooks are installed, the call is on the hook thread, no held call is active,
    /// and HasObservedHeldOnlyWork finds nothing for this inventory.
    /// </summary>
    public static bool TryCaptureHeldOnlySource(
        BoltMigrationPlan plan, PlayerLifecycle lifecycle, PlayerInventory inventory,
        out HeldOnlySource source, out string detail)
    {
        source = null;
        detail = "Held-only hooks must precede source creation, and native actions must drain before capture.";
        // HasObservedHeldOnlyWork also reports work when hooks are missing or observation has
        // failed, so capture is blocked in those cases too.
        if (!_heldHooksInstalled || Environment.CurrentManagedThreadId != _heldHookThread ||
            _heldCall is not null || HasObservedHeldOnlyWork(inventory)) return false;
        try
        {
            // A previous source from the same load count whose root is still live blocks
            // replacement. A source from an earlier load count, or with a dead root, may be
            // replaced.
            if (_heldOnlySource is { } existing && existing.Load == SaveLifecycle.State.BeforeLoadCount &&
                HeldOnlySource.Live(_heldOnlySource.Root)) return false;
            // Capture also requires a successful snapshot, that the inventory is
            // LocalPlayer.Inventory by pointer, and a live main camera.
            if (!PlayerHeldOnlyAuthority.Snapshot.TryCaptureSource(plan, lifecycle, inventory,
                    out var snapshot, out detail) ||
                (LocalPlayer.Inventory is not { } localInventory ||
                 localInventory.Pointer != inventory.Pointer ||
                 !HeldOnlySource.Live(LocalPlayer.MainCam)))
            {
                return false;
            }
            var controller = inventory.HeldOnlyItemController.TryCast<HeldOnlyItemController>();
            // The guard registry is keyed by controller pointer. A controller still listed there
            // cannot be captured again.
            if (HeldSourceGuards.ContainsKey(controller.Pointer))
            {
                detail = "This native controller still has a retained held-only lifetime guard.";
                return false;
            }
            var candidate = new HeldOnlySource(inventory, controller, snapshot);
            // If the candidate fails its lifetime check, the previous source and intent stay
            // untouched.
            if (!candidate.Lifetime(false, true)) return false;
            // The old source is disposed only after the candidate qualifies. The candidate is then
            // registered and published as the static source.
            _heldOnlySource?.Dispose();
            _heldIntent = null;
            HeldSourceGuards.Add(controller.Pointer, candidate);
            _heldOnlySource = source = candidate;
            detail = "Exact held-only controller captured under the lifecycle freeze; native write fence retained.";
            return true;
        }
        catch (Exception e) { detail = "Held-only source capture rejected: " + e.Message; return false; }
    }

    /// <summary>
    /// Returns false when the write does not belong to the active lift call of the current source.
    /// It returns true when it does, whether the gain was recorded or the source was faulted.
    /// </summary>
    internal static bool TryCaptureHeldOnlyStrength(Vitals vitals, float gain)
    {
        var source = _heldOnlySource;
        if (source is null || source.Command?.Kind != PlayerHeldOnlyAuthority.MutationKind.Lift ||
            vitals == null || vitals.Pointer != source.Vitals.Pointer ||
            !ReferenceEquals(_heldCall?.Source, source)) return false;
        // Only the first finite, non-negative gain inside a Lift call is kept. A second write, a
        // NaN or a negative gain faults the source instead.
        if (!source.Lifetime(true, true) || _heldCall.Kind != HeldHook.Lift ||
            source.StrengthSeen || !float.IsFinite(gain) || gain < 0f)
            source.Fault("Unqualified native lift strength write.");
        else
        {
            source.StrengthSeen = true;
            source.Strength = gain;
        }
        return true;
    }

    /// <summary>
    /// Returns true only for a mid-action write made inside the current source's lift routine.
    /// Every such write is either applied or faults the source.
    /// </summary>
    internal static bool TryHandleHeldOnlyMidAction(FirstPersonCharacter character, bool value)
    {
        var source = _heldOnlySource;
        if (source is null || !ReferenceEquals(_heldCall?.Source, source) ||
            _heldCall.Routine?.Kind != HeldHook.LiftRoutine) return false;
        var routine = _heldCall.Routine;
        // Phase bits: true while the routine is at phase 0 gives bit 1, and false while it is at
        // phase 3 gives bit 2. Any other combination gives 0 and faults.
        var phase = value && routine.Phase == 0 ? 1 : !value && routine.Phase == 3 ? 2 : 0;
        // Each bit is accepted once through the MidActionPhases mask. A second true at phase 0
        // finds bit 1 already set and faults.
        if (!source.Lifetime(true, true) || character is null ||
            character.Pointer != source.Character.Pointer || phase is 0 ||
            (source.MidActionPhases & phase) is not 0)
            source.Fault("Unqualified held-only mid-action phase.");
        else
        {
            source.MidActionPhases |= phase;
            // FPC is not a recipient while prepared; it may receive gameplay
            // input only after the original lift exit releases mid-action.
            character._isInMidAction = value;
        }
        return true;
    }

    /// <summary>
    /// Errs toward reporting work: it returns true whenever hooks are absent, observation has
    /// failed or the caller is off the hook thread.
    /// </summary>
    internal static bool HasObservedHeldOnlyWork(PlayerInventory inventory, bool includeForcedRequests = true)
    {
        if (!_heldHooksInstalled || _heldObservationFailed ||
            Environment.CurrentManagedThreadId != _heldHookThread) return true;
        // It then checks, in order, the active call's controller player, any unfinished routine
        // for this inventory, and finally the source's own pending state.
        if (_heldCall?.Controller?._player?.Pointer == inventory?.Pointer) return true;
        foreach (var routine in HeldRoutines.Values)
            if (!routine.Done && routine.Controller?._player?.Pointer == inventory?.Pointer) return true;
        // A source bound to another inventory adds nothing, so the answer is false once no call or
        // routine matches.
        if (_heldOnlySource?.Inventory?.Pointer != inventory?.Pointer) return false;
        return _heldOnlySource.HasPendingCustody || (includeForcedRequests &&
            (_heldOnlySource.HasUnownedForcedCallback ||
             _heldOnlySource.InventoryOwner?.HeldOnlyRoute?.HasPendingForcedDrop == true));
    }

    /// <summary>
    /// Lookup order is the current source's controller, then each guarded source's controller, then
    /// the local inventory's controller. It returns null if none of them holds the target.
    /// </summary>
    private static HeldOnlyItemController RendererOwner(GameObject target)
    {
        if (!HeldOnlySource.Live(target)) return null;
        // Prefer each source's original carrier. A copied source from
        // a prior prefab can share child GameObjects with the current one.
        var original = _heldOnlySource?.Controller;
        if (HasRenderer(original, target)) return original;
        foreach (var source in HeldSourceGuards.Values)
            if (HasRenderer(source.Controller, target)) return source.Controller;
        // Outside a captured boundary, the inventory still owns only one
        // controller. Never synthesize ownership from the independent
        // prefab-level HeldOnlyItemControllers array.
        original = LocalPlayer.Inventory?.HeldOnlyItemController?.TryCast<HeldOnlyItemController>();
        return HasRenderer(original, target) ? original : null;
    }

    /// <summary>
    /// Scans each held-only item entry's _held list and compares pointers with the target. A dead
    /// controller or missing item list yields false.
    /// </summary>
    private static bool HasRenderer(HeldOnlyItemController controller, GameObject target)
    {
        if (!HeldOnlySource.Live(controller) || controller._heldOnlyItems is null) return false;
        foreach (var data in controller._heldOnlyItems)
            if (data?._held is not null)
                foreach (var go in data._held)
                    if (go?.Pointer == target.Pointer) return true;
        return false;
    }

    /// <summary>
    /// The return value tells the prefix whether the original step may run. When true on the hook
    /// thread, call is the new HeldCall that now sits at the top of _heldCall.
    /// </summary>
    private static bool BeginHeldRoutine(Il2CppObjectBase instance, HeldOnlyItemController controller,
        HeldHook kind, int phase, GameObject target, float delay, bool runOriginal, out HeldCall call)
    {
        call = null;
        if (!runOriginal || instance is null || instance.WasCollected) return false;
        // A captured controller retains a static claim even after the wrapper
        // demotes itself. A fresh controller has no claim and must not inherit
        // the previous slot merely because its wrapper still reports true.
        var protectedHeld = ProtectedHeld(controller);
        // Off the hook thread nothing is recorded. Unprotected controllers run and protected ones
        // are blocked.
        if (Environment.CurrentManagedThreadId != _heldHookThread) return !protectedHeld;
        HeldOnlySource active = null;
        // active is the guarded source for this controller, or null if the controller was never
        // captured.
        if (controller != null) HeldSourceGuards.TryGetValue(controller.Pointer, out active);
        try
        {
            HeldRoutine routine;
            if (!HeldRoutines.TryGetValue(instance.Pointer, out routine))
            {
                // A nonzero phase with no recorded routine is a resumed step whose start was never
                // observed.
                if (phase != 0)
                {
                    // A saved continuation outlived its observed activation.
                    // Never promote a different enumerator into this encounter.
                    if (protectedHeld) active?.Fault("Unobserved delayed held-only writer.");
                    else _heldObservationFailed = true;
                    return !protectedHeld;
                }
                if (active is not null)
                {
                    // With a source, a first step needs a live lifetime, a command, and an active
                    // _heldCall of that same source. A routine therefore starts only inside a
                    // hooked outer call.
                    if (!active.Lifetime(true, true) || active.Command is null ||
                        !ReferenceEquals(_heldCall?.Source, active)) return false;
                    switch (kind)
                    {
                        case HeldHook.LiftRoutine:
                            // A lift routine is allowed only under a Lift call, with a single
                            // After state entry, no earlier routines, and the current held
                            // GameObject as its target.
                            if (_heldCall.Kind != HeldHook.Lift ||
                                active.Command.After.State.Count != 1 || active.Routines.Count is not 0 ||
                                target?.Pointer != controller.GetCurrentHeldGo()?.Pointer) return false;
                            break;
                        case HeldHook.RendererRoutine:
                            // A renderer routine is allowed once per Remove call, marked through
                            // CreatedDelay. Its delay must equal the item's drop spawn delay when
                            // the command drops, and 0 otherwise.
                            if (_heldCall.Kind != HeldHook.Remove || _heldCall.CreatedDelay ||
                                target?.Pointer != controller.GetCurrentHeldGo()?.Pointer ||
                                delay != (active.Command.Drop ? controller.GetHeldItem()._dropSpawnDelay : 0f))
                                return false;
                            _heldCall.CreatedDelay = true;
                            break;
                        case HeldHook.SpawnRoutine:
                            // A spawn routine needs a put-down, drop-all or forced-drop call and
                            // fewer starts than DropCount. With DropCount 2, a third spawn routine
                            // is refused.
                            if (_heldCall.Kind is not (HeldHook.PutDown or HeldHook.DropAll or HeldHook.ForcedDrop) ||
                                active.DropStarts >= active.Command.DropCount ||
                                delay != controller.GetHeldItem()._dropSpawnDelay) return false;
                            break;
                        default: break;
                    }
                }
                // A detached controller is not inventory custody. Its common
                // native hand animation may run without a captured source,
                // unlike the inventory's later carrier work handled below.
                else if (protectedHeld && PlayerLifecycle.IsInventoryIngressFenced(controller._player, out var blocked) && blocked)
                    return false;
                routine = new HeldRoutine { Instance = instance, Controller = controller, Source = active,
                    Kind = kind, NextPhase = 0, Target = target, Delay = delay };
                // Capture the exact replaced Any item before the first drop
                // instruction. A later mutation is not retroactive evidence.
                if (active is not null && kind == HeldHook.SpawnRoutine)
                {
                    routine.Outgoing = controller._heldItemInstance;
                    routine.OutgoingIdentity = new PlayerHeldOnlyAuthority.RepresentativeIdentity(routine.Outgoing);
                    routine.OutgoingState = new PlayerInventoryBaseline.Entry
                    {
                        ItemId = routine.Outgoing._itemID, Modules = PlayerInventoryBaseline.CaptureModules(routine.Outgoing),
                        ModuleState = PlayerInventoryBaseline.CaptureModuleState(routine.Outgoing)
                    };
                    // DropIndex takes the current DropStarts before it is incremented, and Drops
                    // gains a null slot at that same index.
                    routine.DropIndex = active.DropStarts++;
                    active.Drops.Add(null);
                }
                HeldRoutines.Add(instance.Pointer, routine);
                if (active is not null) active.Routines.Add(routine);
            }
            // Every step, new or resumed, must match the recorded kind, controller, target, delay
            // and exact next phase, and the routine must be neither done nor running.
            if (routine.Done || routine.Running || routine.Kind != kind ||
                controller?.Pointer != routine.Controller?.Pointer ||
                routine.Instance.WasCollected || routine.NextPhase != phase ||
                target?.Pointer != routine.Target?.Pointer || routine.Delay != delay) return false;
            // A sourced routine resumes only under the same live source with a command. Inside
            // another held call it may only start at phase 0.
            if (routine.Source is not null &&
                (!ReferenceEquals(active, routine.Source) || !active.Lifetime(true, true) ||
                 active.Command is null || (_heldCall is not null && phase != 0))) return false;
            routine.Phase = phase;
            routine.Running = true;
            call = new HeldCall { Parent = _heldCall, Source = active, Controller = controller,
                Kind = kind, Routine = routine };
            // The previous call stays reachable through Parent while this call becomes the active
            // one.
            _heldCall = call;
            return true;
        }
        catch (Exception e)
        {
            // An exception faults the source. Without a source it sets the observation failure,
            // which makes HasObservedHeldOnlyWork report work.
            active?.Fault(e.Message);
            if (active is null) _heldObservationFailed = true;
            return false;
        }
    }

    // Generated iterator methods keep DisplayClass fields, not Il2Cpp ref args,
    // in most call shapes. Recover the original owner from the hooked instance
    // before child animation/destruction side effects can execute.
    private static bool BeforeHeldLiftRoutine(
        HeldOnlyItemController.__c__DisplayClass32_0.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique __instance,
        bool __runOriginal, ref bool __result, out HeldCall __state)
    {
        __state = null;
        // The owning controller is reached through the nested __4__this fields. A null instance
        // makes BeginHeldRoutine return false, so the step is skipped.
        var begin = BeginHeldRoutine(__instance,
            __instance?.__4__this?.__4__this, HeldHook.LiftRoutine,
            __instance?.__1__state ?? -1, __instance?.currentHeld, 0f,
            __runOriginal, out __state);
        // Setting __result to false while skipping the original makes this MoveNext report that
        // the enumerator has finished.
        if (!begin) __result = false;
        return begin;
    }

    private static bool BeforeHeldRendererRoutine(
        HeldOnlyItemController._DelaySetActive_d__36 __instance, bool __runOriginal,
        ref bool __result, out HeldCall __state)
    {
        __state = null;
        // A recorded routine keeps its original controller. Otherwise the owner is found from the
        // target GameObject.
        var owner = __instance is not null && HeldRoutines.TryGetValue(__instance.Pointer, out var active)
            ? active.Controller : RendererOwner(__instance?.target);
        // A target that no held-only controller owns is not held custody, so it runs unobserved.
        if (owner == null) return true;
        // Real manager entry is the authority for whether owned input reaches
        // say/target/active. An enumerator created outside that exact entry
        // has no capture or baseline; never infer either from a shared graph.
        if (ProtectedHeld(owner) && (__instance.activeValue ||
            !float.IsFinite(__instance.delay) || __instance.delay < 0f)) { __result = false; return false; }
        var begin = BeginHeldRoutine(__instance, owner,
            HeldHook.RendererRoutine, __instance.__1__state,
            __instance.target, __instance.delay, __runOriginal, out __state);
        if (!begin) __result = false;
        return begin;
    }

    private static bool BeforeHeldSpawnRoutine(
        HeldOnlyItemController._SpawnDropItemDelayed_d__39 __instance, bool __runOriginal,
        ref bool __result, out HeldCall __state)
    {
        __state = null;
        var controller = __instance?.__4__this;
        // For a protected controller, a pre-spawned item, an item id that differs from the held
        // id, or a bad delay is refused before recording.
        if (ProtectedHeld(controller) && (__instance.preSpawned != null ||
            __instance.itemId != controller._heldItemId || !float.IsFinite(__instance.delay) || __instance.delay < 0f))
        { __result = false; return false; }
        // Spawn routines carry no target, and their delay must later match the item's drop spawn
        // delay.
        var begin = BeginHeldRoutine(__instance, controller,
            HeldHook.SpawnRoutine, __instance?.__1__state ?? -1, null, __instance?.delay ?? 0f,
            __runOriginal, out __state);
        if (!begin) __result = false;
        return begin;
    }
}
