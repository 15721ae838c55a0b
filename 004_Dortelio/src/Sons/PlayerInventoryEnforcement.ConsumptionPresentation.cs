/*
 * Enforces a single, verified run of the game's native consumption action for an item whose
 * inventory effect has already been applied by this class. Harmony prefixes on the action's entry,
 * routine steps, stat, completion, edible, clear, interrupt and mid-action calls admit only the
 * exact expected call, at the expected nesting depth and in the expected order. Each admitted
 * prefix pairs with a finalizer that checks the phase's result and restores the shared `_busy` and
 * `_writerDepth` state. PumpConsumptionPresentation polls until every required phase has finished
 * and the visuals have settled. It then sends a ConsumeApplied reply; any mismatch fails the
 * presentation and the reply becomes ConsumeUnconfirmed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Player;
using Steamworks;
using TheForest.Player.Actions;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : IDisposable
{
    /// <summary>
    /// Identifies which native phase a hook guards, so the shared finalizer knows which checks to
    /// run and which active flag to clear. Numbering starts at 1, so a default state never matches
    /// a real kind.
    /// </summary>
    private enum ConsumptionHook
    {
        Entry = 1,
        Routine,
        Stats,
        Complete,
        Edible,
        Clear,
        Interrupt,
        FadeIn,
        FadeOut
    }

    /// <summary>
    /// Passed from each prefix to its finalizer through Harmony's `__state`. Entered records
    /// whether EnterWriter raised `_writerDepth`, so the finalizer can lower it. Admitted records
    /// whether the phase was accepted, and Busy keeps the previous `_busy` value for restoring.
    /// </summary>
    private struct ConsumptionHookState(bool enteredWriter, PlayerInventoryEnforcement owner, ConsumptionHook kind, bool admitted, bool busy)
    {
        public bool Entered = enteredWriter;
        public PlayerInventoryEnforcement Owner = owner;
        public ConsumptionHook Kind = kind;
        public bool Admitted = admitted;
        public bool Busy = busy;
    }

    /// <summary>
    /// Polled while a presentation is pending. It returns quietly until every phase has finished,
    /// and only then confirms the effects and sends ConsumeApplied. A thrown check is caught, which
    /// fails the presentation and sends the reply as unconfirmed.
    /// </summary>
    private void PumpConsumptionPresentation()
    {
        if (!HasPendingConsumptionPresentation || IsFaulted || IsDisposed) return;
        try
        {
            if (!PresentationLifetime() || !_consumptionPresentation.NativeIdentityCurrent())
                throw new InvalidOperationException("Consumption presentation lost its exact retained lifetime.");
            // Completion, edible and stats are always required. Animated presentations also need
            // the routine, the clear and both fades. Any active flag, or a nonzero writer depth,
            // means native code is still on the stack, so the method waits for a later pump.
            if (!_presentationCompleteDone || !_presentationEdibleDone || !_presentationStatsSeen ||
                (_consumptionPresentation.Animate && (!_presentationRoutineDone || !_presentationCleared ||
                 !_presentationFadeInDone || !_presentationFadeOutDone)) ||
                _presentationEntryActive || _presentationRoutineActive || _presentationCompleteActive ||
                _presentationEdibleActive || _presentationClearActive || _writerDepth != 0) return;
            if (!_consumptionPresentation.IsVisuallySettled()) return;
            // The native consumed counter must have risen by exactly one. For example, with
            // `_intakeCount` at 4, only a count of 5 confirms the presentation; 4 or 6 throws.
            if (!Unchanged() || !ConsumedStatsCurrent() ||
                _intakeCounters.GetConsumed(_presentationFrame.Action.ItemId) != _intakeCount + 1)
                throw new InvalidOperationException("Native consumption completion changed authoritative custody or effects.");
            _consumptionPresentation.ReleaseObserver();
            _intakeReply = _presentationFrame.WithKind(PlayerInventoryMessage.ConsumeApplied);
            Detail = "Native intake callback, counter, prop cleanup and animation completed once.";
            SendIntake(_intakeReply);
        }
        catch (Exception ex) { FailConsumptionPresentation(ex.Message); SendIntake(_intakeReply); }
    }

    /// <summary>
    /// Every condition must hold for the whole presentation. The retained frame must equal the
    /// pending intake command re-kinded as ConsumeProject, which ties this presentation to that
    /// exact command.
    /// </summary>
    private bool PresentationLifetime() =>
        OnThread && !IsDisposed && !IsFaulted && IsArmed && !InventoryFrozen && _authority == null &&
        _intakePending && _presentationStarted && !_presentationInterrupted && Current() &&
        _consumptionPresentation != null && _consumptionPresentation.ContextCurrent() &&
        _presentationFrame == _intakeCommand.WithKind(PlayerInventoryMessage.ConsumeProject);

    private bool PresentationEffectsCurrent() =>
        PresentationLifetime() && _consumptionPresentation.NativeIdentityCurrent() && ConsumedStatsCurrent();

    /// <summary>
    /// Decides when the stats and completion callbacks are legal. An animated run allows them only
    /// inside routine step 3 after the clear has finished. A non-animated run allows them only
    /// while the entry call itself is executing.
    /// </summary>
    private bool PresentationEffectPhase() =>
        _consumptionPresentation.Animate
            ? _presentationRoutineActive && _presentationRoutinePhase == 3 && _presentationCleared
            : _presentationEntryActive;

    /// <summary>
    /// The reply is downgraded to ConsumeUnconfirmed only when a presentation actually started for
    /// a pending intake. Fail is then always called.
    /// </summary>
    private void FailConsumptionPresentation(string detail)
    {
        if (_presentationStarted && _intakePending)
            _intakeReply = _presentationFrame.WithKind(PlayerInventoryMessage.ConsumeUnconfirmed);
        Fail("Native consumption remains unconfirmed: " + detail);
    }

    /// <summary>
    /// A started presentation that has not reached ConsumeApplied is marked interrupted, so
    /// PresentationLifetime turns false and no later hook is admitted. An exception from Retire is
    /// appended to Detail rather than propagated.
    /// </summary>
    private void RetireConsumptionPresentation()
    {
        _presentationEntryPermit = false;
        var unconfirmed = _presentationStarted && _intakeReply.Action.Kind != PlayerInventoryMessage.ConsumeApplied;
        if (unconfirmed)
        {
            _presentationInterrupted = true;
            if (_intakePending)
                _intakeReply = _presentationFrame.WithKind(PlayerInventoryMessage.ConsumeUnconfirmed);
        }
        try { _consumptionPresentation?.Retire(unconfirmed); }
        catch (Exception ex) { Detail += " Native consumption retirement is unconfirmed: " + ex.Message; }
    }

    /// <summary>
    /// Returns false for any module other than the presented volume while the edible callback runs,
    /// leaving those debits untouched. For the presented volume it always returns true. Only the
    /// first debit is accepted: it must be nested exactly one level inside the edible callback,
    /// match the frame's portion, and be expected. Anything else fails the presentation.
    /// </summary>
    private bool SuppressPresentedVolumeDebit(VolumeContainerItemInstanceModule module, float amount, bool runOriginal)
    {
        var isPresented = _presentationEdibleActive && module?.Pointer == _consumptionPresentation?.Volume?.Pointer;
        if (!isPresented) return false;
        if (!runOriginal || _presentationEmptySeen || !_presentationExpectsEmpty ||
            _writerDepth != _presentationEdibleDepth + 1 || !PresentationEffectsCurrent() ||
            amount != _presentationFrame.Debit.Portion ||
            !InventoryConsumption.ConfirmsVolumeDebit(_intakeItem, _presentationFrame.Debit))
            FailConsumptionPresentation("Edible callback attempted an unexpected second volume debit.");
        else _presentationEmptySeen = true;
        return true;
    }

    /// <summary>
    /// Refuses to drop a started but unconfirmed presentation, so it cannot be silently forgotten.
    /// Otherwise it releases the observer and resets every presentation flag and reference, so a
    /// new presentation starts clean.
    /// </summary>
    private void ReleaseConsumptionPresentation()
    {
        if (_presentationStarted && _intakeReply.Action.Kind != PlayerInventoryMessage.ConsumeApplied)
            throw new InvalidOperationException("Unconfirmed consumption cannot release its native attempt.");
        _consumptionPresentation?.ReleaseObserver();
        _consumptionPresentation = null;
        _presentationFrame = default;
        _presentationRoutine = null;
        _presentationFadeIn = _presentationFadeOut = null;
        _presentationFadeInDone = _presentationFadeOutDone = _presentationFadeInStarted = _presentationFadeOutStarted = false;
        _presentationStarted = _presentationEntryPermit = _presentationEntryActive = false;
        _presentationRoutineActive = _presentationRoutineDone = _presentationStatsSeen = false;
        _presentationCompleteActive = _presentationCompleteDone = _presentationEdibleActive = _presentationEdibleDone = false;
        _presentationClearActive = _presentationCleared = _presentationEmptySeen = _presentationExpectsEmpty =
            _presentationInterrupted = false;
        _presentationInterruptActive = false;
        _presentationMidActionPhases = 0;
    }

    /// <summary>
    /// Looks up the routine step, clear, interrupt and mid-action methods, and passes each to
    /// QualifyBoundary with fixed expected values before patching. Prefixes use priority 800 and
    /// finalizers priority 0. The routine gets its own finalizer because it must inspect the
    /// boolean result. The installed flag is set only after every patch call returns.
    /// </summary>
    private static void InstallConsumptionPresentationHooks(Harmony harmony)
    {
        var routine = AccessTools.Method(typeof(PlayerConsumeItemAction._ConsumeItemRoutine_d__16), "MoveNext", Type.EmptyTypes);
        var completionMethod = AccessTools.Method(typeof(PlayerConsumeItemAction), "ClearPlayerState", Type.EmptyTypes);
        var interrupt = AccessTools.Method(typeof(PlayerConsumeItemAction), "OnInterrupted", Type.EmptyTypes);
        var mid = AccessTools.Method(typeof(FirstPersonCharacter), "SetIsInMidAction",
            new[] { typeof(bool) });
        QualifyBoundary(routine, (typeof(bool), 0x030AD6E0, 0x980, "E6E1453A56375FA57F7AB069F06ECF2ACE480AAA5FB9139EDE6BFC73F806EACF"));
        QualifyBoundary(completionMethod, (typeof(void), 0x030AB850, 0x8F0, "9B78AF5BFCAFE6770E24A655D4CFAC1A08BF40F2876B8D2888B722C902E9D0C9"));
        QualifyBoundary(interrupt, (typeof(void), 0x030AB7D0, 0x70, "28128DB420218F513332A0C37EF290643DB9A535031613A0D20A58F499077D04"));
        QualifyBoundary(mid, (typeof(void), 0x02F7CE70, 0x190, "53BEC25FB29B64EB90571424D7EA0CF817A63382961D5138BE3FD4001677BEFE"));
        harmony.Patch(routine,
            prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement), nameof(BeforeConsumptionRoutine)) { priority = 800 },
            finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement), nameof(AfterConsumptionRoutine)) { priority = 0 });
        harmony.Patch(completionMethod,
            prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement), nameof(BeforeConsumptionClear)) { priority = 800 },
            finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement), nameof(AfterConsumptionPresentation)) { priority = 0 });
        harmony.Patch(interrupt,
            prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement), nameof(BeforeConsumptionInterrupted)) { priority = 800 },
            finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement), nameof(AfterConsumptionPresentation)) { priority = 0 });
        harmony.Patch(mid, prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement), nameof(BeforeConsumptionMidAction)) { priority = 800 });
        InstallConsumptionFadeHooks(harmony);
        _consumptionPresentationHooksInstalled = true;
    }

    /// <summary>
    /// Raises the writer depth through EnterWriter and captures the current guard owner and its
    /// `_busy` value. Every hook calls this first, so its finalizer can undo both changes.
    /// </summary>
    private static PlayerInventoryEnforcement EnterConsumption(ConsumptionHook kind, out ConsumptionHookState state)
    {
        EnterWriter(out bool entered);
        var owner = _guard;
        state = new(entered, owner, kind, false, owner?._busy == true);
        return owner;
    }

    /// <summary>
    /// Matches on the native pointer, not the managed wrapper, and rejects wrappers whose native
    /// object has been collected.
    /// </summary>
    private static bool MatchesConsumptionAction(PlayerInventoryEnforcement owner, PlayerConsumeItemAction action) =>
        owner?._consumptionPresentation is not null && action != null && !action.WasCollected &&
        action.Pointer == owner._consumptionPresentation.Action.Pointer;
    /// <summary>
    /// When false, hooks let the native call run unmodified. This happens when the local inventory
    /// isn't protected and no presentation has started.
    /// </summary>
    private static bool ProtectsConsumptionPresentation(PlayerInventoryEnforcement owner) =>
        ProtectsInventory(LocalPlayer.Inventory) || owner?._presentationStarted == true;

    private static void AdmitConsumption(PlayerInventoryEnforcement owner, ref ConsumptionHookState state)
    {
        state.Admitted = true;
        owner._busy = true;
    }

    /// <summary>
    /// Returning false skips native ConsumeItem. The call is admitted only as the outermost writer
    /// (depth 1), with a one-shot entry permit, and with the item, animate flag and callback
    /// retained for this presentation.
    /// </summary>
    private static bool BeforeConsumptionEntry(
        PlayerConsumeItemAction __instance, ItemInstance __0, bool __1,
        PlayerConsumeItemAction.OnConsumeComplete __2, bool __runOriginal, out ConsumptionHookState __state)
    {
        var owner = EnterConsumption(ConsumptionHook.Entry, out __state);
        if (!ProtectsConsumptionPresentation(owner)) return true;
        try
        {
            if (!__runOriginal || !__state.Entered || !MatchesConsumptionAction(owner, __instance) ||
                !owner.PresentationLifetime() || !owner._presentationEntryPermit || owner._presentationEntryActive ||
                _writerDepth != 1 || __0?.Pointer != owner._intakeItem?.Pointer ||
                __1 != owner._consumptionPresentation.Animate ||
                __2?.Pointer != owner._consumptionPresentation.Callback.Pointer)
                return false;
            // The permit is consumed here, so a second ConsumeItem call on the same presentation
            // is refused.
            owner._presentationEntryPermit = false;
            owner._presentationEntryActive = true;
            AdmitConsumption(owner, ref __state);
        }
        catch (Exception ex) { owner?.FailConsumptionPresentation(ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// Always returns false, so native stat application never runs; the effects were already
    /// applied elsewhere. The call is only recorded, once, and must be nested at depth 2 inside the
    /// entry or the routine.
    /// </summary>
    private static bool BeforeConsumptionStats(PlayerConsumeItemAction __instance, ItemInstance __0,
        bool __runOriginal, out ConsumptionHookState __state)
    {
        var owner = EnterConsumption(ConsumptionHook.Stats, out __state);
        if (!ProtectsConsumptionPresentation(owner)) return true;
        try
        {
            if (__runOriginal && __state.Entered && MatchesConsumptionAction(owner, __instance) &&
                owner.PresentationEffectsCurrent() && owner.PresentationEffectPhase() &&
                !owner._presentationStatsSeen && __0?.Pointer == owner._intakeItem?.Pointer && _writerDepth == 2)
            {
                owner._presentationStatsSeen = true;
                AdmitConsumption(owner, ref __state);
            }
        }
        catch (Exception ex) { owner?.FailConsumptionPresentation(ex.Message); }
        return false;
    }

    /// <summary>
    /// The counter must still equal `_intakeCount` before native completion runs. The depth is
    /// stored so the edible callback can require being nested exactly one level deeper.
    /// </summary>
    private static bool BeforeConsumptionComplete(PlayerConsumeItemAction __instance,
        bool __runOriginal, out ConsumptionHookState __state)
    {
        var owner = EnterConsumption(ConsumptionHook.Complete, out __state);
        if (!ProtectsConsumptionPresentation(owner)) return true;
        try
        {
            if (!__runOriginal || !__state.Entered || !MatchesConsumptionAction(owner, __instance) ||
                !owner.PresentationEffectsCurrent() || !owner.PresentationEffectPhase() ||
                !owner._presentationStatsSeen || owner._presentationCompleteActive || owner._presentationCompleteDone ||
                _writerDepth != 2 ||
                owner._intakeCounters.GetConsumed(owner._presentationFrame.Action.ItemId) != owner._intakeCount) return false;
            owner._presentationCompleteActive = true;
            owner._presentationCompleteDepth = _writerDepth;
            AdmitConsumption(owner, ref __state);
        }
        catch (Exception ex) { owner?.FailConsumptionPresentation(ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// Accepted only for the retained edible item while completion is active, one depth below it. A
    /// presented volume that is not yet empty is expected to be debited exactly once; the debit
    /// hook checks this.
    /// </summary>
    private static bool BeforeConsumptionEdibleComplete(InventoryEdibleItem __instance,
        bool __runOriginal, out ConsumptionHookState __state)
    {
        var owner = EnterConsumption(ConsumptionHook.Edible, out __state);
        if (!ProtectsConsumptionPresentation(owner)) return true;
        try
        {
            if (__runOriginal && __state.Entered && owner is not null && owner.PresentationEffectsCurrent() &&
                __instance?.Pointer == owner._intakeEdible?.Pointer && owner._presentationCompleteActive &&
                !owner._presentationEdibleActive && !owner._presentationEdibleDone &&
                _writerDepth == owner._presentationCompleteDepth + 1)
            {
                owner._presentationExpectsEmpty = owner._consumptionPresentation.Volume is not null &&
                    !owner._consumptionPresentation.Volume.IsEmpty;
                owner._presentationEdibleActive = true;
                owner._presentationEdibleDepth = _writerDepth;
                AdmitConsumption(owner, ref __state);
            }
            else return false;
        }
        catch (Exception ex) { owner?.FailConsumptionPresentation(ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// Runs on each step of the consumption routine. `__result` starts false, so any refusal also
    /// ends the iteration.
    /// </summary>
    private static bool BeforeConsumptionRoutine(
        PlayerConsumeItemAction._ConsumeItemRoutine_d__16 __instance, bool __runOriginal, ref bool __result,
        out ConsumptionHookState __state)
    {
        var owner = EnterConsumption(ConsumptionHook.Routine, out __state);
        if (!ProtectsConsumptionPresentation(owner)) return true;
        __result = false;
        try
        {
            if (!__runOriginal || !__state.Entered || __instance is null || __instance.WasCollected ||
                !MatchesConsumptionAction(owner, __instance.__4__this) || !owner.PresentationEffectsCurrent() ||
                !owner._consumptionPresentation.Animate || owner._presentationRoutineActive ||
                owner._presentationRoutineDone) return false;
            // The first step must be state 0, nested at depth 2 inside the entry call, and binds
            // the routine instance. Later steps must be that same instance running as the
            // outermost writer.
            if (owner._presentationRoutine is null)
            {
                if (!owner._presentationEntryActive || __instance.__1__state != 0 || _writerDepth != 2)
                    return false;
                owner._presentationRoutine = __instance;
            }
            else if (owner._presentationRoutine.Pointer != __instance.Pointer || _writerDepth != 1)
                return false;
            // Step 3 is held back until the prop is initialized and the fade-in has finished.
            // Returning true without running the native step keeps the routine alive, so step 3 is
            // retried on a later step.
            if (__instance.__1__state == 3 &&
                (!owner._consumptionPresentation.PropInitialized || !owner._presentationFadeInDone))
            {
                __result = true;
                return false;
            }
            owner._presentationRoutinePhase = __instance.__1__state;
            owner._presentationRoutineActive = true;
            AdmitConsumption(owner, ref __state);
        }
        catch (Exception ex) { owner?.FailConsumptionPresentation(ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// Clear is admitted while an interrupt is active, or once during routine step 3 before the
    /// clear has completed.
    /// </summary>
    private static bool BeforeConsumptionClear(PlayerConsumeItemAction __instance,
        bool __runOriginal, out ConsumptionHookState __state)
    {
        var owner = EnterConsumption(ConsumptionHook.Clear, out __state);
        if (!ProtectsConsumptionPresentation(owner)) return true;
        try
        {
            if (!__runOriginal || !__state.Entered || !MatchesConsumptionAction(owner, __instance) ||
                !owner.PresentationEffectsCurrent() || owner._presentationClearActive || (!owner._presentationInterruptActive &&
                (!owner._presentationRoutineActive ||
                 owner._presentationRoutinePhase != 3 || owner._presentationCleared))) return false;
            owner._presentationClearActive = true;
            AdmitConsumption(owner, ref __state);
        }
        catch (Exception ex) { owner?.FailConsumptionPresentation(ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// An interrupt is refused after completion has finished. An admitted interrupt always fails
    /// the presentation in the finalizer.
    /// </summary>
    private static bool BeforeConsumptionInterrupted(PlayerConsumeItemAction __instance,
        bool __runOriginal, out ConsumptionHookState __state)
    {
        var owner = EnterConsumption(ConsumptionHook.Interrupt, out __state);
        if (!ProtectsConsumptionPresentation(owner)) return true;
        try
        {
            if (!__runOriginal || !__state.Entered || !MatchesConsumptionAction(owner, __instance) ||
                !owner.PresentationEffectsCurrent() || owner._presentationInterruptActive ||
                owner._presentationCompleteDone) return false;
            owner._presentationInterruptActive = true;
            AdmitConsumption(owner, ref __state);
        }
        catch (Exception ex) { owner?.FailConsumptionPresentation(ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// The life and held-item handlers get first claim. After that, the native setter runs normally
    /// unless a presentation hook is active. In that case this method always returns false and
    /// writes the flag itself.
    /// </summary>
    private static bool BeforeConsumptionMidAction(FirstPersonCharacter __instance, bool __0, bool __runOriginal)
    {
        if (__runOriginal && PlayerLifePresentation.TryHandleNativeLifeMidAction(__instance, __0))
            return false;
        if (__runOriginal && TryHandleHeldOnlyMidAction(__instance, __0)) return false;
        var owner = _guard;
        if (owner?._consumptionPresentation is null ||
            (!owner._presentationEntryActive && !owner._presentationRoutineActive &&
             !owner._presentationClearActive && !owner._presentationCompleteActive &&
             !owner._presentationEdibleActive && !owner._presentationInterruptActive)) return true;
        try
        {
            if (!__runOriginal || !owner.PresentationLifetime() ||
                __instance?.Pointer != owner._consumptionPresentation.Character.Pointer)
                throw new InvalidOperationException("Native mid-action lost its exact source character.");
            int phase;
            // Each accepted transition gets its own bit. Set-true calls: 1 during entry, 2 during
            // routine step 1. Set-false calls: 16 during edible, 4 during clear at depth 2, 8
            // during completion. Depth checks keep nested calls from being credited to the wrong
            // phase.
            if (__0) phase = !owner._consumptionPresentation.Animate || _writerDepth != 1 ? 0 :
                    owner._presentationRoutineActive && owner._presentationRoutinePhase == 1 ? 2 :
                    owner._presentationEntryActive ? 1 : 0;
            else phase = owner._presentationEdibleActive && _writerDepth == owner._presentationEdibleDepth ? 16 :
                    owner._presentationClearActive && _writerDepth == 2 ? 4 :
                    owner._presentationCompleteActive && _writerDepth == owner._presentationCompleteDepth ? 8 : 0;
            // Each bit may be claimed once. For example, after entry (1) and routine step 1 (2)
            // the mask is 3, and a second set-true during entry fails.
            if (phase == 0 || (owner._presentationMidActionPhases & phase) != 0)
                owner.FailConsumptionPresentation("Unexpected or repeated native mid-action phase.");
            else
            {
                owner._presentationMidActionPhases |= phase;
                __instance._isInMidAction = __0;
            }
        }
        catch (Exception ex) { owner.FailConsumptionPresentation(ex.Message); }
        return false;
    }

    /// <summary>
    /// Returns the original exception unchanged. A false result means the routine finished, which
    /// is legal only after step 4 with completion and edible done. The finally block always undoes
    /// the depth increment from EnterConsumption, even for unadmitted calls.
    /// </summary>
    private static Exception AfterConsumptionRoutine(bool __runOriginal, bool __result, Exception __exception, ConsumptionHookState __state)
    {
        var owner = __state.Owner;
        try
        {
            if (__state.Admitted)
            {
                if (!__runOriginal || __exception is not null || !owner.PresentationEffectsCurrent())
                    throw new InvalidOperationException("Native consumption routine did not return normally.");
                // Routine step 1 must have produced its set-true mid-action transition (bit 2).
                if (owner._presentationRoutinePhase == 1 && (owner._presentationMidActionPhases & 2) == 0)
                    throw new InvalidOperationException("Native consumption animation did not enter its mid-action phase.");
                if (!__result)
                {
                    if (owner._presentationRoutinePhase != 4 || !owner._presentationCompleteDone ||
                        !owner._presentationEdibleDone)
                        throw new InvalidOperationException("Consumption routine ended without its native completion callbacks.");
                    owner._presentationRoutineDone = true;
                }
            }
        }
        catch (Exception ex) { owner?.FailConsumptionPresentation(ex.Message); }
        finally
        {
            if (__state.Admitted)
            {
                owner._presentationRoutineActive = false;
                owner._busy = __state.Busy;
            }
            if (__state.Entered) _writerDepth--;
        }
        return __exception;
    }

    /// <summary>
    /// Shared finalizer for the non-routine phases. Stats is exempt from the `__runOriginal` check
    /// because its own prefix always skips the native call.
    /// </summary>
    private static Exception AfterConsumptionPresentation(bool __runOriginal, Exception __exception, ConsumptionHookState __state)
    {
        var owner = __state.Owner;
        try
        {
            if (__state.Admitted)
            {
                if (__exception is not null || (__state.Kind != ConsumptionHook.Stats && !__runOriginal) ||
                    !owner.PresentationEffectsCurrent())
                    throw new InvalidOperationException("Native consumption phase did not return normally.");
                switch (__state.Kind)
                {
                    // An animated entry must have bound the routine and set mid-action. A
                    // non-animated entry must have finished completion within the same call.
                    case ConsumptionHook.Entry:
                        if (owner._consumptionPresentation.Animate ? owner._presentationRoutine is null :
                            !owner._presentationCompleteDone) throw new InvalidOperationException("ConsumeItem did not start its native routine or immediate completion.");
                        if (owner._consumptionPresentation.Animate && (owner._presentationMidActionPhases & 1) == 0)
                            throw new InvalidOperationException("Native consumption did not enter its mid-action phase.");
                        break;
                    case ConsumptionHook.Clear:
                        if ((owner._presentationMidActionPhases & 4) == 0)
                            throw new InvalidOperationException("Native consumption cleanup did not clear mid-action.");
                        // A clear run during an interrupt does not count as the routine's own
                        // cleanup.
                        if (!owner._presentationInterruptActive) owner._presentationCleared = true;
                        break;
                    case ConsumptionHook.Edible:
                        if (owner._presentationEmptySeen != owner._presentationExpectsEmpty ||
                            (owner._presentationMidActionPhases & 16) == 0)
                            throw new InvalidOperationException("Native edible callback did not confirm its exact already-debited portion.");
                        owner._presentationEdibleDone = true;
                        break;
                    case ConsumptionHook.Complete:
                        if (!owner._presentationEdibleDone || (owner._presentationMidActionPhases & 8) == 0 ||
                            owner._intakeCounters.GetConsumed(owner._presentationFrame.Action.ItemId) != owner._intakeCount + 1)
                            throw new InvalidOperationException("Native consumed callback/counter did not complete exactly once.");
                        owner._presentationCompleteDone = true;
                        break;
                    // Interrupt is admitted only to observe it. The presentation is always failed,
                    // and no ACK or replay is allowed afterward.
                    case ConsumptionHook.Interrupt:
                        owner._presentationInterrupted = true;
                        owner.FailConsumptionPresentation("Native action was interrupted; no completion ACK or replay is authorized.");
                        break;
                }
            }
        }
        catch (Exception ex) { owner?.FailConsumptionPresentation(ex.Message); }
        finally
        {
            // Active flags are cleared and `_busy` restored even when a check threw, so a failed
            // phase doesn't block later hooks.
            if (__state.Admitted)
            {
                switch (__state.Kind)
                {
                    case ConsumptionHook.Entry: owner._presentationEntryActive = false; break;
                    case ConsumptionHook.Complete: owner._presentationCompleteActive = false; break;
                    case ConsumptionHook.Edible: owner._presentationEdibleActive = false; break;
                    case ConsumptionHook.Clear: owner._presentationClearActive = false; break;
                    case ConsumptionHook.Interrupt: owner._presentationInterruptActive = false; break;
                }
                owner._busy = __state.Busy;
            }
            if (__state.Entered) _writerDepth--;
        }
        return __exception;
    }
}
