/*
 * Keeps the game's consumption layer-fade coroutines and several inventory custody checks under
 * the control of the single active PlayerInventoryEnforcement instance. Harmony prefixes and
 * finalizers on the FadeInLayer/FadeOutLayer factories record the exact iterator each one returns.
 * Prefixes on those iterators' MoveNext then let a step run only if it is that recorded iterator
 * at the expected phase and _writerDepth. Finalizers mark each fade as done and restore _busy and
 * _writerDepth. The remaining members validate craft and death receipts, freeze or hold the
 * inventory lifecycle queue, check held-only custody and pump compound equipment receipts, all
 * gated on OnThread, _authority and the armed, current state.
 */
using Il2CppSystem.Collections;
using Sons.Inventory;
using HarmonyLib;
using TheForest.Player.Actions;
using System;
using System.Reflection;
using TheForest.Items.Inventory;

namespace Dortelio.Sons
{
    public sealed partial class PlayerInventoryEnforcement : IDisposable
    {
        /// <summary>
        /// Each target is qualified with QualifyBoundary before it is patched, so a failed
        /// qualification stops the install before any hook is attached. Prefixes use Priority.First
        /// and finalizers Priority.Last, so they wrap every other patch on the same method.
        /// </summary>
        private static void InstallConsumptionFadeHooks(Harmony harmony)
        {
            // The two iterator classes are patched on their parameterless MoveNext, which is the
            // step run each time the coroutine advances.
            MethodInfo fadeIn = AccessTools.Method(
                typeof(PlayerConsumeItemAction._FadeInLayer_d__22), nameof(IEnumerator.MoveNext),
                Type.EmptyTypes);
            MethodInfo fadeOut = AccessTools.Method(
                typeof(PlayerConsumeItemAction._FadeOutLayer_d__21), nameof(IEnumerator.MoveNext),
                Type.EmptyTypes);
            // The factories take (float, int), which the prefixes receive as __0 (blend time) and
            // __1 (layer).
            MethodInfo fadeInFactory = AccessTools.Method(
                typeof(PlayerConsumeItemAction), nameof(PlayerConsumeItemAction.FadeInLayer),
                new Type[]{ typeof(float), typeof(int) });
            MethodInfo fadeOutFactory = AccessTools.Method(
                typeof(PlayerConsumeItemAction), nameof(PlayerConsumeItemAction.FadeOutLayer),
                new Type[]{ typeof(float), typeof(int) });
            // The tuple values and the final flag are passed through unchanged. The first two
            // calls give IEnumerator as the return type and true; the iterator calls give bool and
            // false.
            QualifyBoundary(fadeInFactory,
                (typeof(IEnumerator), 51037088, 96,
                 "4C6A72464FD7C1913EEE2A0DE12FC0DFE940C3BD7CB7B464DAA9D5900E1FF396"), true);
            QualifyBoundary(fadeOutFactory,
                (typeof(IEnumerator), 51036992, 96,
                 "AE1AF4AF8EC8D85656A4100FAEC2D09F37392C238B9D6A04AEB215286E630B6A"), true);
            QualifyBoundary(fadeIn,
                (typeof(bool), 51044512, 800,
                 "2215B741F90B0069CB8A652E70FC471E9920ECF50D20533A68F0DB1FAC572159"), false);
            QualifyBoundary(fadeOut,
                (typeof(bool), 51045376, 800,
                 "546A2216CB406D927FC3FE24F47A1766D58DD1B39237A01C81C8E9F3B8711FB5"), false);
            // Both iterator kinds share AfterConsumptionFade, which tells them apart through the
            // ConsumptionHookState kind that their own prefix records.
            harmony.Patch(fadeIn,
                prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                    nameof(BeforeConsumptionFadeIn)){ priority = HarmonyLib.Priority.First },
                finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                    nameof(AfterConsumptionFade)){ priority = HarmonyLib.Priority.Last });
            harmony.Patch(fadeOut,
                prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                    nameof(BeforeConsumptionFadeOut)){ priority = HarmonyLib.Priority.First },
                finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                    nameof(AfterConsumptionFade)){ priority = HarmonyLib.Priority.Last });
            // Factory prefixes only capture arguments and never skip the original. The finalizer
            // later checks the returned iterator against what was captured.
            harmony.Patch(fadeInFactory,
                prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                    nameof(BeforeConsumptionFadeInFactory)){ priority = HarmonyLib.Priority.First },
                finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                    nameof(AfterConsumptionFadeFactory)){ priority = HarmonyLib.Priority.Last });
            harmony.Patch(fadeOutFactory,
                prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                    nameof(BeforeConsumptionFadeOutFactory)){ priority = HarmonyLib.Priority.First },
                finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                    nameof(AfterConsumptionFadeFactory)){ priority = HarmonyLib.Priority.Last });
        }

        /// <summary>
        /// Harmony passes __state from this prefix to AfterConsumptionFadeFactory, so the captured
        /// blend time and layer reach the check on the returned iterator.
        /// </summary>
        private static void BeforeConsumptionFadeInFactory(
            float __0, int __1, out ConsumptionFadeFactoryState __state)
        {
            CaptureConsumptionFadeFactory(true, __0, __1, out __state);
        }

        private static void BeforeConsumptionFadeOutFactory(
            float __0, int __1, out ConsumptionFadeFactoryState __state)
        {
            CaptureConsumptionFadeFactory(false, __0, __1, out __state);
        }

        /// <summary>
        /// The state stays default, with a null Owner, unless a guard is active and in the matching
        /// phase. That makes the finalizer a no-op for fades that were not requested by a
        /// presentation.
        /// </summary>
        private static void CaptureConsumptionFadeFactory(
            bool fadeIn, float blendTime, int layer, out ConsumptionFadeFactoryState state)
        {
            state = default;
            PlayerInventoryEnforcement guard = _guard;
            // Fade-in is expected only while the presentation routine is active in phase 1.
            // Fade-out is expected only while the presentation clear is active.
            if (guard == null || (fadeIn
                    ? !guard._presentationRoutineActive || guard._presentationRoutinePhase != 1
                    : !guard._presentationClearActive)) return;
            state = new ConsumptionFadeFactoryState(guard, fadeIn, blendTime, layer);
        }

        /// <summary>
        /// The finalizer returns __exception unchanged, so a native exception still propagates. A
        /// rejected result only marks the presentation as failed.
        /// </summary>
        private static Exception AfterConsumptionFadeFactory(IEnumerator __result, bool __runOriginal,
            Exception __exception, ConsumptionFadeFactoryState __state)
        {
            PlayerInventoryEnforcement guard = __state.Owner;
            if (guard == null) return __exception;
            try
            {
                // TryCast yields null when the result is the other iterator type, so only the cast
                // that matches __state.FadeIn can pass.
                PlayerConsumeItemAction._FadeInLayer_d__22 side =
                    __result?.TryCast<PlayerConsumeItemAction._FadeInLayer_d__22>();
                PlayerConsumeItemAction._FadeOutLayer_d__21 clear =
                    __result?.TryCast<PlayerConsumeItemAction._FadeOutLayer_d__21>();
                // An accepted iterator has state 0, meaning it has not yet run. It must also carry
                // the captured layer and blend time, and no iterator may already be recorded for
                // that direction, so a second factory call is refused.
                bool construct = __state.FadeIn
                    ? side != null && side.__1__state == 0 &&
                      side.targetLayer == __state.Layer &&
                      side.blendTime == __state.BlendTime &&
                      guard._presentationFadeIn == null
                    : clear != null && clear.__1__state == 0 &&
                      clear.targetLayer == __state.Layer &&
                      clear.blendTime == __state.BlendTime &&
                      guard._presentationFadeOut == null;
                // It also requires that the original ran without throwing and the presentation is
                // still current. The layer must be 9, the blend time must equal the action's
                // _inventoryUpperBodyBlendTime, and _writerDepth must be 1 for fade-in or 2 for
                // fade-out.
                if (!__runOriginal || __exception != null || !construct ||
                    !guard.PresentationEffectsCurrent() ||
                    __state.Layer != 9 ||
                    __state.BlendTime !=
                        guard._consumptionPresentation.Action._inventoryUpperBodyBlendTime ||
                    _writerDepth != (__state.FadeIn ? 1 : 2))
                    throw new InvalidOperationException(
                        "Native fade factory did not return the exact receipt-owned iterator.");
                // The recorded iterator is what BeforeConsumptionFade compares pointers against on
                // every later MoveNext.
                if (__state.FadeIn) guard._presentationFadeIn = side;
                else guard._presentationFadeOut = clear;
            }
            catch (Exception exception) { guard.FailConsumptionPresentation(exception.Message); }
            // Returning the incoming exception (null on success) keeps Harmony from swallowing or
            // replacing what the native factory did.
            return __exception;
        }

        /// <summary>
        /// The iterator's state, target layer and blend time are read here, before the original
        /// MoveNext can change them.
        /// </summary>
        private static bool BeforeConsumptionFadeIn(PlayerConsumeItemAction._FadeInLayer_d__22 __instance,
            bool __runOriginal, ref bool __result, out ConsumptionHookState __state)
        {
            return BeforeConsumptionFade(__instance, __instance.__1__state, __instance.targetLayer,
                __instance.blendTime, true, __runOriginal, ref __result, out __state);
        }

        private static bool BeforeConsumptionFadeOut(PlayerConsumeItemAction._FadeOutLayer_d__21 __instance,
            bool __runOriginal, ref bool __result, out ConsumptionHookState __state)
        {
            return BeforeConsumptionFade(__instance, __instance.__1__state, __instance.targetLayer,
                __instance.blendTime, false, __runOriginal, ref __result, out __state);
        }

        /// <summary>
        /// If this returns false, Harmony skips the native MoveNext. Because result was set to
        /// false first, the coroutine then reports that it has finished, so any failed check stops
        /// the fade instead of letting it run unguarded.
        /// </summary>
        private static bool BeforeConsumptionFade(Il2CppSystem.Object routine, int phase,
            int layer, float blendTime, bool fadeIn, bool runOriginal, ref bool result,
            out ConsumptionHookState state)
        {
            var guard = EnterConsumption(fadeIn
                ? ConsumptionHook.FadeIn : ConsumptionHook.FadeOut, out state);
            // When no presentation is protected, the original runs untouched and result is left
            // for the native code to set.
            if (!ProtectsConsumptionPresentation(guard)) return true;
            // Set before any check so that every early return and the catch path end the
            // coroutine.
            result = false;
            try
            {
                // The fade must be animating, the routine object must still be alive, the layer
                // must be 9, and the blend time must match the action's upper-body blend time.
                if (!runOriginal || !state.Entered || guard == null ||
                    !guard.PresentationEffectsCurrent() ||
                    !guard._consumptionPresentation.Animate || routine == null ||
                    routine.WasCollected || layer != 9 ||
                    blendTime != guard._consumptionPresentation.Action
                        ._inventoryUpperBodyBlendTime) return false;
                Il2CppSystem.Object expected = fadeIn
                    ? guard._presentationFadeIn : guard._presentationFadeOut;
                // A fade that has already finished once is never allowed to step again.
                if (fadeIn ? guard._presentationFadeInDone : guard._presentationFadeOutDone)
                    return false;
                // Identity is compared by native pointer, so only the exact iterator recorded by
                // the factory finalizer can step.
                if (expected == null || expected.Pointer != routine.Pointer) return false;
                // The first step must come while the matching routine or clear is active, at phase
                // 0, with _writerDepth 2 for fade-in or 3 for fade-out. After the Started flag is
                // set, later steps need a nonzero phase and _writerDepth 1.
                if (!(fadeIn ? guard._presentationFadeInStarted
                        : guard._presentationFadeOutStarted))
                {
                    if (!(fadeIn ? guard._presentationRoutineActive &&
                                guard._presentationRoutinePhase == 1
                             : guard._presentationClearActive) ||
                        phase != 0 || _writerDepth != (fadeIn ? 2 : 3)) return false;
                    if (fadeIn) guard._presentationFadeInStarted = true;
                    else guard._presentationFadeOutStarted = true;
                }
                else if (phase == 0 || _writerDepth != 1) return false;
                // Admission updates state, so the finalizer knows to restore _busy and to check
                // the native return.
                AdmitConsumption(guard, ref state);
                return true;
            }
            catch (Exception exception)
            {
                // guard may be null here, because the null check above sits inside the same try.
                guard?.FailConsumptionPresentation(exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs last for every fade MoveNext, including ones whose prefix refused or let the
        /// original run unprotected. Cleanup depends only on the Admitted and Entered flags.
        /// </summary>
        private static Exception AfterConsumptionFade(bool __runOriginal, bool __result,
            Exception __exception, ConsumptionHookState __state)
        {
            PlayerInventoryEnforcement guard = __state.Owner;
            try
            {
                // Only admitted steps are checked. A step refused by the prefix was skipped on
                // purpose and needs no verification.
                if (__state.Admitted)
                {
                    if (!__runOriginal || __exception != null ||
                        !guard.PresentationEffectsCurrent())
                        throw new InvalidOperationException(
                            "Native consumption layer fade did not return normally.");
                    // A false MoveNext result means the iterator has ended, so the direction is
                    // marked done and BeforeConsumptionFade blocks any further steps.
                    if (!__result)
                    {
                        if (__state.Kind == ConsumptionHook.FadeIn)
                            guard._presentationFadeInDone = true;
                        else guard._presentationFadeOutDone = true;
                    }
                }
            }
            catch (Exception exception)
            {
                guard?.FailConsumptionPresentation(exception.Message);
            }
            finally
            {
                // The finally block restores _busy to the value saved at admission and gives back
                // the _writerDepth level taken at entry, even when the checks above threw.
                if (__state.Admitted) guard._busy = __state.Busy;
                if (__state.Entered) _writerDepth--;
            }
            // Returning __exception keeps a native exception from MoveNext visible to the caller.
            return __exception;
        }

        /// <summary>
        /// Valid only on the inventory thread of an instance that holds _authority. Anywhere else
        /// it throws instead of calling Fail.
        /// </summary>
        internal void FailCraftMutation(string detail)
        {
            if (!OnThread || _authority == null)
                throw new InvalidOperationException(
                    "Stop native crafting only on its server inventory thread.");
            Fail(detail);
        }

        /// <summary>
        /// With authority, or as the active guard protecting its own inventory, every module of the
        /// item is retained in _pausedModules, keyed by native pointer.
        /// </summary>
        internal void RetainUncertainCraftResult(ItemInstance item)
        {
            if (!OnThread || (_authority==null&&(_guard!=this||!ProtectsInventory(_inventory))) ||
                item == null || item.WasCollected || item._modules == null ||
                item._modules.WasCollected)
                throw new InvalidOperationException(
                    "Uncertain native craft result modules are unavailable.");
            // The item must have a live module list, and any null or collected module throws.
            // Modules already added stay in _pausedModules when that happens.
            foreach (ItemInstanceModule module in item._modules)
            {
                if (module == null || module.WasCollected)
                    throw new InvalidOperationException(
                        "Uncertain native craft module disappeared.");
                // TryAdd ignores a pointer that is already present, so retaining the same item
                // twice is harmless.
                _pausedModules.TryAdd(module.Pointer, module);
            }
            // Modules are unregistered only after all of them have been validated and retained,
            // and only when this instance holds authority.
            if (_authority != null)
                foreach (ItemInstanceModule module in item._modules)
                    UnregisterDetachedModule(module);
        }

        /// <summary>
        /// Returns false unless the command matches this instance's migration plan id and
        /// generation, the bridge network id and the baseline fingerprint, and the instance is
        /// armed, current and idle. Only Remove and GrantPrepare are accepted.
        /// </summary>
        internal bool TryReadCraftMutationReceipt(in PlayerInventoryFrame command,
            out bool completed, out string detail)
        {
            completed = false;
            detail = "Craft mutation has no exact current native receiver.";
            if (!OnThread || _busy || IsDisposed || IsFaulted || !IsArmed ||
                _authority == null || !Current() ||
                command.Kind is not (PlayerInventoryMessage.Remove or
                    PlayerInventoryMessage.GrantPrepare) || command.MigrationId != _baseline.Plan.Id ||
                command.Generation != _baseline.Plan.Generation ||
                command.NetworkId != _bridge.NetworkId ||
                command.Fingerprint != _baseline.Fingerprint) return false;
            // The command's transaction is not complete yet, so the answer depends on the pending
            // command.
            if (LastCompletedTransaction < command.Transaction)
            {
                // The pending command must equal the incoming one apart from Kind. A Remove
                // matches only a pending Remove, and a GrantPrepare matches a pending GrantPrepare
                // or GrantPoll. A match gives true with completed false.
                if (_hasPending && command with { Kind = _pending.Kind } == _pending &&
                    (command.Kind == PlayerInventoryMessage.Remove
                        ? _pending.Kind == PlayerInventoryMessage.Remove
                        : _pending.Kind is PlayerInventoryMessage.GrantPrepare
                            or PlayerInventoryMessage.GrantPoll))
                {
                    detail = "Exact native ingredient/result receipt pending; no second write is authorized.";
                    return true;
                }
                return false;
            }
            // Craft receipts must be applied. The grant flag is true for GrantPrepare and false
            // for Remove.
            var expected = new PlayerInventoryReceipt(
                command.Transaction, command.Key, command.ItemId, command.Quantity,
                command.Kind == PlayerInventoryMessage.GrantPrepare, true);
            // Any later transaction already completed, a new pending command or any differing
            // receipt field means the command was overtaken or rejected. Example: command
            // transaction 7 with LastCompletedTransaction 8 gives false.
            if (_hasPending || LastCompletedTransaction != command.Transaction ||
                LastReceipt != expected)
            {
                detail = "Craft mutation was rejected, overtaken, or differs from its exact native receipt.";
                return false;
            }
            completed = true;
            detail = "Exact native custody mutation acknowledged by the authenticated receiver.";
            return true;
        }

        /// <summary>
        /// The hold counts only until its IsCompleted becomes true.
        /// </summary>
        public bool HasInventoryLifecycleHold =>
            _inventoryLifecycleHold != null && !_inventoryLifecycleHold.IsCompleted;

        /// <summary>
        /// Same thread and authority rule as FailCraftMutation, applied to death custody.
        /// </summary>
        internal void FailDeathMutation(string detail)
        {
            if (!OnThread || _authority == null)
                throw new InvalidOperationException(
                    "Stop death custody only on its owning server inventory thread.");
            Fail(detail);
        }

        /// <summary>
        /// Follows the same matching rules as TryReadCraftMutationReceipt, except that the
        /// receipt's Applied flag may be false. It is reported through applied.
        /// </summary>
        internal bool TryReadDeathMutationReceipt(in PlayerInventoryFrame command,
            out bool completed, out bool applied, out string detail)
        {
            completed = applied = false;
            detail = "No exact live native inventory receiver matches the death command.";
            if (!OnThread || _busy || IsDisposed || IsFaulted || !IsArmed || _authority == null ||
                !Current() || command.Kind is not (PlayerInventoryMessage.Remove or
                    PlayerInventoryMessage.GrantPrepare) || command.MigrationId != _baseline.Plan.Id ||
                command.Generation != _baseline.Plan.Generation ||
                command.NetworkId != _bridge.NetworkId ||
                command.Fingerprint != _baseline.Fingerprint) return false;
            if (LastCompletedTransaction < command.Transaction)
            {
                if (_hasPending && command with { Kind = _pending.Kind } == _pending &&
                    (command.Kind == PlayerInventoryMessage.Remove
                        ? _pending.Kind == PlayerInventoryMessage.Remove
                        : _pending.Kind is PlayerInventoryMessage.GrantPrepare
                            or PlayerInventoryMessage.GrantPoll))
                {
                    detail = "Exact death mutation receipt pending; no second native write is authorized.";
                    return true;
                }
                return false;
            }
            // Completion requires no pending command, LastCompletedTransaction equal to the
            // command's transaction, and a receipt that is present.
            if (_hasPending || LastCompletedTransaction != command.Transaction ||
                LastReceipt is not { } receiptValue) return false;
            // The expected receipt copies Applied from the actual receipt, so only the other
            // fields are compared.
            var expected = new PlayerInventoryReceipt(
                command.Transaction, command.Key, command.ItemId, command.Quantity,
                command.Kind == PlayerInventoryMessage.GrantPrepare,
                receiptValue.Applied);
            // A Remove must have been applied. An unapplied GrantPrepare is still completed and
            // reports that restore capacity refused it.
            if (receiptValue != expected || command.Kind == PlayerInventoryMessage.Remove &&
                !receiptValue.Applied) return false;
            completed = true;
            applied = receiptValue.Applied;
            detail = applied
                ? "Exact native death custody mutation acknowledged."
                : "Native restore capacity refused before delivery.";
            return true;
        }

        /// <summary>
        /// Static query for native hooks. It is true only during an open hold with the load state
        /// at BeforeLoadCount, and only for a live object identical to the guarded inventory, its
        /// manager, the hold's action, or the hold's bag manager or pickup.
        /// </summary>
        internal static bool IsNativeInventoryLifecycleHeld(
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase instance)
        {
            PlayerInventoryEnforcement guard = _guard;
            InventoryLifecycleHold hold = guard?._inventoryLifecycleHold;
            return instance != null && !instance.WasCollected && hold != null &&
                !hold.IsCompleted && guard._load == SaveLifecycle.State.BeforeLoadCount &&
                (InventoryDeath.Same(instance, guard._inventory) ||
                 InventoryDeath.Same(instance, guard._manager) ||
                 InventoryDeath.Same(instance, hold._action) ||
                 hold._bag != null && (InventoryDeath.Same(instance, hold._bag.Manager) ||
                                       InventoryDeath.Same(instance, hold._bag.Pickup)));
        }

        /// <summary>
        /// A stow request that is still being prepared counts as idle only while nothing has been
        /// sent for it (_stowRequestSent == 0).
        /// </summary>
        private bool LifecycleQueueIdle =>
            !HasPendingCustody && !_grantReplyQueued && !_sourceStowAwaitingCommit &&
            !_nativeStowReserved && !_receivedStowRequest && !_permit &&
            !SourceStowPending && !SourceEquipPending && !_perishableUpdating &&
            !HasPendingNativeCraftRoute && (!_requestingStow || _stowRequestSent == 0);

        /// <summary>
        /// Requires _writerDepth 0 and an idle queue. It marks the instance busy, so pumps that
        /// check _busy stand still until ReleaseLifecycleQueue.
        /// </summary>
        internal bool TryHoldLifecycleQueue()
        {
            if (!OnThread || _writerDepth != 0 || IsDisposed || IsFaulted || !IsArmed ||
                !LifecycleQueueIdle || !Current()) return false;
            _busy = true;
            // An unsent stow request is dropped rather than left to be sent during the hold.
            if (_requestingStow)
            {
                _requestingStow = false;
                _nativeStowRequest = default;
            }
            return true;
        }

        /// <summary>
        /// Clears _busy without a count, so one release ends any number of successful holds.
        /// </summary>
        internal void ReleaseLifecycleQueue()
        {
            _busy = false;
        }

        /// <summary>
        /// Client-side only: it refuses when _authority is set, when this instance is not the
        /// active guard, or when a hold is already open.
        /// </summary>
        public bool TryFreezeInventoryLifecycle(InventoryDeathBoundary boundary,
            PlayerRetrieveDroppedInventoryAction bagAction,
            out InventoryLifecycleHold hold, out string detail)
        {
            hold = null;
            detail = "A current armed original client, idle transactions and held upstream lifecycle ingress are required.";
            // TryHoldLifecycleQueue comes last, so _busy is set only when every other condition
            // has passed.
            if (!OnThread || !InventoryDeath.Valid(boundary) || !Dortelio.Loader.GameBuild.IsRecognized ||
                _authority != null || _writerDepth != 0 || _guard != this ||
                HasInventoryLifecycleHold || !SourceLifetime() || !TryHoldLifecycleQueue())
                return false;
            // The hold is stored before Capture, so a capture failure still leaves the hold and
            // the busy queue in place. The caller gets false along with a non-null hold.
            hold = _inventoryLifecycleHold = new InventoryLifecycleHold(this, bagAction, boundary);
            try
            {
                hold.Capture();
                detail = Detail = "Client inventory transactions frozen; original inventory, serializer and separate bag data retained.";
                return true;
            }
            catch (Exception exception)
            {
                // The freeze is deliberately not undone here. detail and the Detail property both
                // carry the capture error.
                detail = Detail = "Inventory lifecycle capture is incomplete; freeze retained: " +
                                  exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Only an authoritative, live, unfaulted instance reports retaining a power module.
        /// </summary>
        internal bool RetainsPowerModule(VolumeContainerItemInstanceModule module)
            => OnThread && !IsDisposed && !IsFaulted && _authority != null &&
               RetainsModule(module);

        /// <summary>
        /// The retained held-only source must belong to the same plan and inventory. It must hold
        /// the native guard, have no pending custody or unowned forced callback, and no held call
        /// or observed held work may be in progress.
        /// </summary>
        internal static bool TryReadHeldOnlyBaselineCustody(BoltMigrationPlan plan,
            PlayerInventory inventory, out PlayerHeldOnlyAuthority.Snapshot snapshot,
            out string detail)
        {
            snapshot = null;
            detail = "Nonempty held custody needs the retained native source and its unchanged separately approved snapshot.";
            HeldOnlySource source = _heldOnlySource;
            // Inventory identity is compared by native pointer. Two null inventories compare
            // equal.
            if (source == null || source.Baseline.Plan != plan ||
                !source.Lifetime(false, true) || source.Inventory?.Pointer != inventory?.Pointer ||
                !source.IsNativeGuardHeld || source.HasPendingCustody ||
                source.HasUnownedForcedCallback || _heldCall != null ||
                HasObservedHeldOnlyWork(inventory, true))
                return false;
            try
            {
                PlayerHeldOnlyAuthority.Snapshot current;
                // Without a bridge, a snapshot is taken only while the inventory ingress is
                // fenced. With a bridge, the source must still be live on that side, and the
                // snapshot comes from the retained bridge.
                if (source.Bridge == null)
                {
                    if (!PlayerLifecycle.IsInventoryIngressFenced(inventory, out bool fenced) ||
                        !fenced ||
                        !PlayerHeldOnlyAuthority.Snapshot.TryCaptureGuarded(
                            plan, inventory, source.Controller, out current, out detail))
                        return false;
                }
                else if (!source.Lifetime(true, false) ||
                         !PlayerHeldOnlyAuthority.Snapshot.TryCaptureRetained(
                            source.Bridge, inventory, source.Controller, out current, out detail))
                    return false;
                // The fresh snapshot must equal the custody the source already settled, or the
                // baseline is refused.
                if (!source.MatchesSettledCustody(current)) return false;
                ItemInstance held = source.Controller._heldItemInstance;
                ItemInstanceManager definitions = inventory._itemInstanceManager;
                if (!HeldOnlySource.Live(definitions) || definitions._itemsMap == null ||
                    definitions._itemsMap.WasCollected || inventory._equipmentSlots == null ||
                    inventory._equipmentSlots.WasCollected) return false;
                // The held item must not appear in any equipment slot or among any unique
                // instances in the item map. That keeps held custody separate from ordinary
                // inventory.
                if (held != null)
                {
                    foreach (ItemInstance equipped in inventory._equipmentSlots)
                        if (equipped?.Pointer == held.Pointer) return false;
                    // Any missing or collected item entry makes the whole check fail rather than
                    // be skipped.
                    foreach (int id in definitions._itemsMap.Keys)
                    {
                        ItemInstanceManager.Items items = definitions._itemsMap[id];
                        if (items == null || items.WasCollected ||
                            items.UniqueInstances == null || items.UniqueInstances.WasCollected)
                            return false;
                        foreach (ItemInstance owned in items.UniqueInstances)
                            if (owned?.Pointer == held.Pointer) return false;
                    }
                }
                snapshot = current;
                detail = "Exact guarded native held representative, modules and raw count remain separate from ordinary inventory custody.";
                return true;
            }
            catch (Exception exception)
            {
                detail = "Held baseline custody unavailable: " + exception.Message;
                return false;
            }
        }

        internal static ulong HeldOnlyIntentSequence => _heldIntentSequence;

        /// <summary>
        /// A null intent makes the lifted comparison false, so this yields null. It also yields
        /// null for a stale source or an intent whose sequence is above through.
        /// </summary>
        internal static HeldOnlyIntent PeekHeldOnlyIntent(HeldOnlySource source, ulong through)
            => ReferenceEquals(source, _heldOnlySource) && _heldIntent?.Sequence <= through
                ? _heldIntent : null;

        /// <summary>
        /// Without a bound HeldOnlyRoute it returns false with the default detail. Otherwise the
        /// route's result and detail are passed through.
        /// </summary>
        internal bool TryRequestHeldOnlyForcedDrop(PlayerHeldOnlyAuthority.MutationKind kind,
            ulong transition, out string detail)
        {
            detail = "The concrete held route is not bound; retain the life/water transition.";
            return HeldOnlyRoute != null &&
                HeldOnlyRoute.TryRequestForcedDrop(kind, transition, out detail);
        }

        internal bool TryReadHeldOnlyForcedDropSettlement(
            PlayerHeldOnlyAuthority.MutationKind kind, ulong transition, out string detail)
        {
            detail = "The concrete held route is not bound; empty observation alone is not forced-drop settlement.";
            return HeldOnlyRoute != null &&
                HeldOnlyRoute.TryReadForcedDropSettlement(kind, transition, out detail);
        }

        /// <summary>
        /// Returns false, leaving the callback to native code, unless a forced-drop held call for
        /// this inventory is in progress. Once it applies, it always returns true, and any invalid
        /// callback faults the source.
        /// </summary>
        internal static bool TryHandleHeldOnlyPreviousEquipment(PlayerInventory inventory,
            bool left, bool option)
        {
            HeldOnlySource source = _heldOnlySource;
            if (source == null || source.Inventory?.Pointer != inventory?.Pointer ||
                !ReferenceEquals(_heldCall?.Source, source) || source.Command == null ||
                !PlayerHeldOnlyAuthority.IsForcedDrop(source.Command.Kind)) return false;
            try
            {
                // Left hand is bit 1 and right hand is bit 2 in _forcedCalls and
                // _forcedExpectedCalls.
                int bit = left ? 1 : 2;
                // The call must be a Remove under a ForcedDrop parent, going from count 1 to held
                // count 0. The hand must be expected and not yet seen. A right-hand call also
                // requires the left-hand bit to already match its expectation. Example: expected 3
                // with calls 0 faults on a right-first call.
                if (!source.Lifetime(true, true) || option ||
                    _heldCall.Kind != HeldHook.Remove ||
                    _heldCall.Parent?.Kind != HeldHook.ForcedDrop ||
                    _heldCall.BeforeCount != 1 ||
                    source.Controller._heldCount != 0 ||
                    (source._forcedExpectedCalls & bit) == 0 ||
                    (source._forcedCalls & bit) != 0 ||
                    (!left && (source._forcedCalls & 1) != (source._forcedExpectedCalls & 1) ||
                     !source.ForcedHandIdentitiesCurrent()))
                    throw new InvalidOperationException(
                        "Forced drop reached an unqualified previous-hand callback.");
                // Recording the bit refuses a second callback for the same hand.
                source._forcedCalls |= bit;
            }
            catch (Exception exception) { source.Fault(exception.Message); }
            return true;
        }

        /// <summary>
        /// Held-only custody blocks the queue unless equipment is being admitted here: with
        /// authority, at _writerDepth 0, and for a received equip request that matches the route's
        /// restore request.
        /// </summary>
        internal bool AllowsHeldOnlyQueue => HeldOnlyRoute?.HasPendingCustody != true ||
            _heldOnlyEquipAdmission && _authority != null && _writerDepth == 0 &&
            _receivedEquipRequest && HeldOnlyRoute.MatchesRestoreRequest(in _serverEquipRequest);

        /// <summary>
        /// Runs only on an authoritative, idle, current instance whose held route has pending
        /// custody.
        /// </summary>
        internal void PumpHeldOnlyEquipment()
        {
            if (!OnThread || _busy || IsDisposed || IsFaulted || _authority == null ||
                HeldOnlyRoute?.HasPendingCustody != true || !Current()) return;
            try
            {
                if (_receivedEquipRequest &&
                    HeldOnlyRoute.MatchesRestoreRequest(in _serverEquipRequest))
                {
                    // The admission flag is true only while ProcessNativeEquipRequest runs, which
                    // lets AllowsHeldOnlyQueue accept that request.
                    _heldOnlyEquipAdmission = true;
                    try { ProcessNativeEquipRequest(); }
                    finally { _heldOnlyEquipAdmission = false; }
                }
                // With nothing pending after processing, there is no receipt to wait for.
                if (!_hasPending) return;

                switch (_pending.Kind)
                {
                    case PlayerInventoryMessage.EquipHeld:
                    case PlayerInventoryMessage.EquipCommitted:
                        _busy = true;
                        long now = System.Diagnostics.Stopwatch.GetTimestamp();
                        // The timeout counts from _started, while retries count from _sent.
                        // Example: with _sent 0 the frame is sent at once, then again each time
                        // RetryTicks elapse.
                        if (now - _started >= TimeoutTicks)
                            throw new InvalidOperationException(
                                "Compound equipment receipt timed out; custody retained.");
                        if (_sent == 0 || now - _sent >= RetryTicks)
                            Send(_pending, true);
                        break;
                    // Any other pending kind fails the instance, because only equip receipts may
                    // be pumped under held custody.
                    default: throw new InvalidOperationException(
                        "Unrelated inventory command entered held compound custody.");
                }
            }
            catch (Exception exception) { Fail(exception.Message); }
            finally { _busy = false; }
        }
    }
}
