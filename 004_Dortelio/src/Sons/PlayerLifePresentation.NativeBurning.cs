/*
 * Extends a burning StartDeath ticket so native StopBurning happens only at the server-timed point
 * of a retained burn receipt. TryAcceptBurning stores the commit, BurningPromptReady holds back
 * the KillPlayer replay, and PumpBurningExpiry calls StopBurning itself for an Expired cause.
 * BeforeNativeBurning and AfterNativeBurning check and complete the numbers. The ToggleBurningFx
 * and DisableFireObject hooks take the effect's delayed shutdown out of Unity's invoke queue, and
 * PumpBurningTail replays it 2 seconds later, possibly after the ticket has completed.
 */
using System;
using System.Reflection;
using Environment = System.Environment;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using global::Sons.Events;
using global::Sons.Gameplay;
using global::Sons.Player.Stats;
using UnityEngine;

namespace Dortelio.Sons;

internal sealed partial class PlayerLifePresentation {
    /// <summary>
    /// Retained from TryAcceptBurning; TryReadBurningCompletion returns a copy of it as the
    /// acknowledgement.
    /// </summary>
    private PlayerLifeBurnFrame _burnReceipt;
    private bool _burnRequired;
    private bool _burnReceived;
    /// <summary>
    /// Set only by AfterNativeBurning once the fire stop fully completed.
    /// </summary>
    private bool _burnExecuted;
    /// <summary>
    /// Per-ticket callback counters; AfterNativeBurning requires each of the state, publication and
    /// effect counts to be exactly 1, and BeforeNativeBurning requires the first stop call.
    /// </summary>
    private int _burnStopCalls;
    private int _burnStateCalls;
    private int _burnPublications;
    private int _burnFxCalls;
    /// <summary>
    /// Time.time when CheckDeath was invoked; receipt Elapsed values are measured from it.
    /// </summary>
    private float _nativeDeathStartedAt;
    private float _burnTimeBefore;
    private PlayerEffects _burnEffects;
    private GameObject _burnObject;
    /// <summary>
    /// Instance ids taken at death start; an object id of 0 records that no fire object existed,
    /// and then none may appear later.
    /// </summary>
    private int _burnEffectsId;
    private int _burnObjectId;
    /// <summary>
    /// A retained effect shutdown still waiting; while set, a new burning death is refused and
    /// TryPump keeps running.
    /// </summary>
    private bool _burnFxPending;
    /// <summary>
    /// True only while PumpBurningTail calls DisableFireObject, so BeforeDisableFire can tell that
    /// call apart from any other.
    /// </summary>
    private bool _burnFxEntry;
    private float _burnFxDue;
    private PlayerLifeFrame _burnFxTicket;

    internal bool HasPendingForcedWork { get; set; }
    /// <summary>
    /// The fire tail can outlive _pending, so this stays true until the delayed effect shutdown has
    /// run.
    /// </summary>
    internal bool HasPendingNativeWork =>
        _pending || _burnFxPending || HasPendingForcedWork;

    /// <summary>
    /// Bit 4 of the value flags must agree with the native fire flag. A non-burning death retains
    /// nothing. A burning one needs no unfinished tail and a live effects receiver with no
    /// DisableFireObject already queued, and records their instance ids.
    /// </summary>
    private void RequireBurningStart(
        in PlayerLifeFrame ticket, in PlayerLifeValuesFrame values) {
        bool burning = (values.Values.Flags & 4u) != 0;
        if (_stats._isOnFire != burning || !float.IsFinite(ticket.BurnTime))
            throw new InvalidOperationException(
                "Death burning does not match the retained source effect.");
        if (!burning) return;
        if (_burnFxPending)
            throw new InvalidOperationException(
                "A new fire cannot replace an unfinished native fire tail.");
        _burnEffects = _stats._playerEffects;
        _burnObject = _burnEffects?._onFireEffect;
        if (!Live(_burnEffects) || _burnEffects.IsInvoking(
                nameof(PlayerEffects.DisableFireObject)))
            throw new InvalidOperationException(
                "Burning death requires its actual source effect receiver without an older disable invoke.");
        _burnEffectsId = _burnEffects.GetInstanceID();
        _burnObjectId = Live(_burnObject) ? _burnObject.GetInstanceID() : 0;
    }

    /// <summary>
    /// Only a StartDeath ticket whose flags carry bit 4 requires the burning path; every per-ticket
    /// burn counter and receipt is reset.
    /// </summary>
    private void BeginBurningPresentation() {
        _burnRequired = _ticket.Action == PlayerLifeSourceAction.StartDeath &&
            (_values.Values.Flags & 4u) != 0;
        _burnReceipt = default; _burnReceived = false; _burnExecuted = false;
        _burnStopCalls = _burnStateCalls = _burnPublications = _burnFxCalls = 0;
    }

    /// <summary>
    /// Refusals return false without latching. A second delivery must equal the first, and a
    /// differing one latches failure. Accepting only stores the receipt and never runs StopBurning.
    /// </summary>
    internal bool TryAcceptBurning(
        in PlayerLifeBurnFrame receipt, out string detail) {
        detail = "Burning delivery requires the exact pending native death action.";
        if (IsDisposed || FailureReason != null ||
            Environment.CurrentManagedThreadId != _thread || !_pending ||
            !_burnRequired ||
            receipt.Kind != PlayerLifeBurnMessage.Commit ||
            !receipt.MatchesCommand(in _ticket)) return false;
        if (_burnReceived && _burnReceipt != receipt)
            return Fail("A retained burning commit changed.", out detail);
        _burnReceipt = receipt; _burnReceived = true;
        detail = "Exact server burning boundary retained; no native completion inferred.";
        return true;
    }

    /// <summary>
    /// Available only after the fire stop executed and this ticket's sequence completed.
    /// </summary>
    internal bool TryReadBurningCompletion(out PlayerLifeBurnFrame receipt) {
        receipt = default;
        if (!_burnRequired || !_burnExecuted || CompletedSequence != _ticket.Sequence)
            return false;
        var value = _burnReceipt;
        value = value with { Kind = PlayerLifeBurnMessage.Acknowledgement };
        receipt = value;
        return true;
    }

    /// <summary>
    /// Without a burn requirement it is always ready. Otherwise the receipt must have arrived, and
    /// either StopBurning already ran, or the cause is DeathPrompt and the receipt's Elapsed has
    /// passed. With death at 100 and Elapsed 3.5, KillPlayer, due at 103, waits until 103.5.
    /// </summary>
    private bool BurningPromptReady() =>
        !_burnRequired || _burnReceived &&
        (_burnExecuted || _burnReceipt.Cause == PlayerLifeBurnCause.DeathPrompt &&
         Time.time - _nativeDeathStartedAt >= _burnReceipt.Elapsed);

    /// <summary>
    /// For an Expired cause the direct StopBurning call happens here once Elapsed has passed; for
    /// DeathPrompt the prompt's own call performs it instead.
    /// </summary>
    private void PumpBurningExpiry() {
        if (!_burnRequired || !_nativeStarted || !_burnReceived || _burnExecuted ||
            _burnReceipt.Cause != PlayerLifeBurnCause.Expired ||
            Time.time - _nativeDeathStartedAt < _burnReceipt.Elapsed) return;
        InvokeNative(nameof(PlayerStats.StopBurning), _stats.StopBurning);
    }

    /// <summary>
    /// The effects receiver must still be the stats' current one with the same id. If there was no
    /// fire object, none may appear; otherwise the same object must remain with the same id.
    /// </summary>
    private void RequireBurningEffects() {
        RequireCurrent();
        if (!Same(_burnEffects, _stats._playerEffects) ||
            _burnEffects.GetInstanceID() != _burnEffectsId ||
            (_burnObjectId == 0
                ? Live(_burnEffects._onFireEffect)
                : !Same(_burnObject, _burnEffects._onFireEffect) ||
                  _burnObject.GetInstanceID() != _burnObjectId))
            throw new InvalidOperationException(
                "Native burning lost its retained source effect identity.");
    }

    /// <summary>
    /// Records the call and the prior burn time. When no burn is owned, or it already ran, the fire
    /// must be off. Otherwise the receipt and matching fire state must be present, this must be the
    /// first stop call, and Elapsed must have passed. The direct-entry flag must be true exactly
    /// for an Expired cause. The receipt's pre-stop burn time is then written before the native
    /// method runs.
    /// </summary>
    private void BeforeNativeBurning() {
        if (!_projection.SourceNumbersCurrent())
            throw new InvalidOperationException(
                "Native burning lost its exact projected numeric boundary.");
        _burnStopCalls++;
        _burnTimeBefore = _stats._burnTime;
        if (!_burnRequired || _burnExecuted) {
            if (_stats._isOnFire)
                throw new InvalidOperationException(
                    "An unowned ignition reached native death cleanup.");
            return;
        }
        RequireBurningEffects();
        bool promptCall = _calls.Count == 1 && _entry == nameof(PlayerStats.StopBurning);
        if (!_burnReceived || !_stats._isOnFire ||
            _stats._burnTime != _ticket.BurnTime || _burnStopCalls != 1 ||
            promptCall != (_burnReceipt.Cause == PlayerLifeBurnCause.Expired) ||
            Time.time - _nativeDeathStartedAt < _burnReceipt.Elapsed)
            throw new InvalidOperationException(
                "Native burning does not match its exact server-timed stop receipt.");
        _stats._burnTime = _burnReceipt.BurnTimeBefore;
    }

    /// <summary>
    /// Without an owned burn, the fire must stay off and the burn time unchanged. Otherwise the
    /// fire must be off with burn time 0 and one state, publication and effect callback each. A
    /// tail must be pending exactly when a fire object existed, with no HitFire queued, and the
    /// projection must accept the burn completion before the stop counts as executed.
    /// </summary>
    private void AfterNativeBurning() {
        if (!_burnRequired || _burnExecuted) {
            if (_stats._isOnFire || _stats._burnTime != _burnTimeBefore)
                throw new InvalidOperationException(
                    "An inactive native fire cleanup changed numeric storage.");
            return;
        }
        RequireBurningEffects();
        if (_stats._isOnFire || _stats._burnTime != 0f || _burnStateCalls != 1 ||
            _burnPublications != 1 || _burnFxCalls != 1 ||
            _burnFxPending != (_burnObjectId != 0) ||
            _stats.IsInvoking("HitFire") ||
            !_projection.TryCompleteLifeBurning(this, in _ticket, in _burnReceipt))
            throw new InvalidOperationException(
                "Native StopBurning did not complete its exact state, effect and numeric receipt.");
        _burnExecuted = true;
    }

    /// <summary>
    /// Matches the retained effects pointer across all owners, disposed ones included.
    /// </summary>
    private static PlayerLifePresentation FindBurningEffects(PlayerEffects effects) {
        if (effects == null || effects.WasCollected) return null;
        foreach (var owner in Owners)
            if (owner._burnEffects?.Pointer == effects.Pointer) return owner;
        return null;
    }

    /// <summary>
    /// Claims only the false toggle made inside SetOnFireState for an owned, received and not yet
    /// executed burn, once per ticket, and pushes a BurningFx frame for AfterBurningFx.
    /// </summary>
    private static bool BeforeBurningFx(
        PlayerEffects __instance, bool __0, bool __runOriginal,
        out HookState __state) {
        __state = default;
        var owner = FindBurningEffects(__instance);
        if (owner == null) return true;
        // Ordinary isolated ignition belongs to another continuously owned
        // player generation. Only this retained death action may claim it.
        if (owner.Call != nameof(PlayerStats.SetOnFireState)) return true;
        try {
            owner.RequireBurningEffects();
            if (!__runOriginal || __0 ||
                owner.Call != nameof(PlayerStats.SetOnFireState) ||
                !owner._burnRequired || !owner._burnReceived || owner._burnExecuted ||
                ++owner._burnFxCalls != 1)
                throw new InvalidOperationException(
                    "Unowned native fire effect callback during retained life.");
            __state = owner.Enter("BurningFx");
            return true;
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); return false; }
    }

    /// <summary>
    /// The native toggle must have queued DisableFireObject exactly when a fire object existed.
    /// That invoke is then cancelled and owned here: the tail gets the current ticket and a due
    /// time 2 seconds ahead, for PumpBurningTail to replay.
    /// </summary>
    private static Exception AfterBurningFx(
        bool __runOriginal, Exception __exception, HookState __state) {
        var owner = __state.Owner;
        if (owner == null) return __exception;
        try {
            owner.RequireBurningEffects();
            if (!__runOriginal || __exception != null || owner._burnFxPending ||
                owner._burnEffects.IsInvoking(nameof(PlayerEffects.DisableFireObject)) !=
                    (owner._burnObjectId != 0))
                throw new InvalidOperationException(
                    "Native burning did not retain its actual delayed effect shutdown.");
            if (owner._burnObjectId == 0) return __exception;
            owner._burnEffects.CancelInvoke(nameof(PlayerEffects.DisableFireObject));
            if (owner._burnEffects.IsInvoking(nameof(PlayerEffects.DisableFireObject)))
                throw new InvalidOperationException("The native fire tail could not be retained exclusively.");
            owner._burnFxTicket = owner._ticket;
            owner._burnFxDue = Time.time + 2f;
            owner._burnFxPending = true;
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); }
        finally { owner.Leave(__state); }
        return __exception;
    }

    /// <summary>
    /// After the call, AfterDisableFire must have cleared the pending flag, or the tail counts as
    /// failed. The entry flag is cleared in finally so no later call inherits it.
    /// </summary>
    private void PumpBurningTail() {
        if (!_burnFxPending || Time.time < _burnFxDue) return;
        RequireBurningEffects();
        _burnFxEntry = true;
        try { _burnEffects.DisableFireObject(); }
        finally { _burnFxEntry = false; }
        if (_burnFxPending)
            throw new InvalidOperationException("The retained native fire tail did not complete.");
    }

    /// <summary>
    /// An owner with no pending tail lets ordinary calls run. For a disposed owner
    /// RequireBurningEffects throws, so the call is skipped. Otherwise only the pump's own entry
    /// runs, with no active frame, the tail's migration id and life generation still current, its
    /// sequence not newer than the ticket's, and the due time reached.
    /// </summary>
    private static bool BeforeDisableFire(
        PlayerEffects __instance, bool __runOriginal, out HookState __state) {
        __state = default;
        var owner = FindBurningEffects(__instance);
        if (owner == null) return true;
        if (!owner._burnFxPending && !owner.IsDisposed) return true;
        try {
            owner.RequireBurningEffects();
            if (!__runOriginal || !owner._burnFxEntry ||
                !owner._burnFxPending || owner.NativeCallbackActive ||
                owner._burnFxTicket.MigrationId != owner._bridge.Plan.Id ||
                owner._burnFxTicket.LifeGeneration != owner._lifeGeneration ||
                owner._burnFxTicket.Sequence > owner._ticket.Sequence ||
                Time.time < owner._burnFxDue)
                return false;
            __state = owner.Enter("DisableFire"); return true;
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); return false; }
    }

    /// <summary>
    /// The fire object must end inactive and the projected numbers untouched before the tail is
    /// cleared.
    /// </summary>
    private static Exception AfterDisableFire(
        bool __runOriginal, Exception __exception, HookState __state) {
        var owner = __state.Owner;
        if (owner == null) return __exception;
        try {
            owner.RequireBurningEffects();
            if (!__runOriginal || __exception != null ||
                owner._burnObject.activeSelf || !owner._projection.SourceNumbersCurrent())
                throw new InvalidOperationException(
                    "Native fire tail failed its retained effect/numeric readback.");
            owner._burnFxPending = false;
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); }
        finally { owner.Leave(__state); }
        return __exception;
    }
}
