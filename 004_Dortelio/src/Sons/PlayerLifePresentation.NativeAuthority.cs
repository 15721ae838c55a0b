/*
 * Gates a fixed set of native player death, heal, coroutine and equipment methods with Harmony
 * prefixes and finalizers, so they run only as steps of the one retained life ticket. Install
 * patches every target once. Most prefixes find the owning instance by native pointer, re-run
 * RequireCurrent, check the call-graph rules and push a frame onto _calls with Enter; the matching
 * finalizer checks outcomes and numbers, then pops the frame with Leave. Death invokes that the
 * game schedules are queued in _delayed and replayed by PumpDelayed. Coroutine iterators are
 * recorded as NativeWorker so only that exact iterator may step, and any refusal latches a failure
 * through Fail.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using Environment = System.Environment;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using global::Sons.Events;
using global::Sons.Inventory;
using global::Sons.Items.Core;
using global::Sons.Multiplayer;
using global::Sons.Player.Stats;
using global::Sons.StatSystem;
using global::TheForest.Items.Inventory;
using UnityEngine;
using global::TheForest.Items.Special;
using global::TheForest.Utils;

namespace Dortelio.Sons;

internal sealed partial class PlayerLifePresentation {
    /// <summary>
    /// True only when no held-only custody is pending, a route is bound, the retained source is
    /// alive and a fresh retained snapshot from bridge, inventory and held controller matches that
    /// source. TryPrepare refuses to bind without it.
    /// </summary>
    private bool HeldCustodySettled() {
        var source = _source.RetainedHeldOnlySource;
        return !_source.HasPendingHeldOnlyCustody && _source.HeldOnlyRoute != null &&
            source != null && source.Lifetime(true, false) &&
            PlayerHeldOnlyAuthority.Snapshot.TryCaptureRetained(
                _bridge, _inventory, _held, out var settled, out _) &&
            source.MatchesSettledCustody(settled);
    }

    /// <summary>
    /// TryBegin and TryPump wait on this, and RequireCurrent throws while a started or downed life
    /// sees it turn false.
    /// </summary>
    private bool HeldCustodyEmpty() =>
        !_source.HasPendingHeldOnlyCustody && _held._heldCount == 0;

    /// <summary>
    /// Refusals return false; RequireCurrent and RequireAlive throw instead when the actor is no
    /// longer bound or not idle and alive. An instance whose _lifeGeneration is still 0 (no ticket
    /// yet) is compared as generation 1, so the first life's callers pass 1.
    /// </summary>
    internal bool CanPrepareForcedDrop(
        ulong lifeGeneration, PlayerHeldOnlyAuthority.MutationKind kind,
        ulong transition) {
        // && binds tighter than ||, so the sequence test applies only to KnockDownDrop: with
        // CompletedSequence 4 only transition 5 is accepted, while other forced-drop kinds skip
        // the sequence check.
        if (IsDisposed || FailureReason != null || _pending || _downed ||
            NativeCallbackActive ||
            lifeGeneration != (_lifeGeneration == 0UL ? 1UL : _lifeGeneration) ||
            !PlayerHeldOnlyAuthority.IsForcedDrop(kind) ||
            kind == PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop &&
            transition != CompletedSequence + 1UL)
            return false;
        RequireCurrent(); RequireAlive(); return true;
    }
}

internal sealed partial class PlayerLifePresentation {
    /// <summary>
    /// Non-finite readings throw rather than compare, because a NaN comparison would quietly report
    /// no damage. Only a strictly greater velocity counts: velocity 12 against threshold 10 is
    /// damaging, and 10 against 10 is not. TryBegin waits on a damaging landing, and TryPump throws
    /// if one appears after stowing.
    /// </summary>
    private bool HasDamagingLanding() {
        float velocity = _character._landingVelocityY;
        float threshold = _character._fallDamageVelocity;
        if (!float.IsFinite(velocity) || !float.IsFinite(threshold))
            throw new InvalidOperationException(
                "Native landing velocity or threshold is invalid.");
        return _character._allowFallDamage && velocity > threshold;
    }

    /// <summary>
    /// The native down-phase control state: inventory, character and both rotators disabled, with
    /// no heal, respawn or final-death flag. midAction selects the expected mid-action flag, which
    /// TryValidateRig passes as true before the respawn prompt or before get-up finalization.
    /// </summary>
    private bool DownControlsMatch(bool midAction) =>
        !_inventory.enabled && !_character.enabled && !_bodyRotation.enabled &&
        !_cameraRotation.enabled && _character._isInMidAction == midAction &&
        !_stats._isHealing && !_stats._respawning && !_stats._doFinalDeath;

    /// <summary>
    /// Every term must hold for an idle living actor. The animator needs more than 6 layers because
    /// get-up later drives layer 6. The last term throws only when the respawn timer GUI is live
    /// and active in the hierarchy.
    /// </summary>
    private void RequireAlive() {
        if (_stats._dyingState != PlayerStats.DyingState.Alive || _vitals._hasDied ||
            _stats._playerIsDowned || _stats._healing || _stats._isHealing ||
            _stats._respawning || _stats._doFinalDeath || _animator.layerCount <= 6 ||
            _stats._getupLayerBehaviourActivators == null ||
            Live(_stats._mpRespawnTimerGui) && _stats._mpRespawnTimerGui.gameObject.activeInHierarchy)
            throw new InvalidOperationException("Original actor is not at an idle alive life boundary.");
    }

    /// <summary>
    /// The settled state once KillPlayerWithRespawnPrompt has run: Downed dying state, died and
    /// downed flags set, no heal, respawn or final death, controls disabled and not mid-action.
    /// </summary>
    private bool DownedMatches() =>
        _stats._dyingState == PlayerStats.DyingState.Downed && _vitals._hasDied &&
        _stats._playerIsDowned && !_stats._healing && !_stats._isHealing &&
        !_stats._respawning && !_stats._doFinalDeath && DownControlsMatch(false);

    /// <summary>
    /// The mirror of DownedMatches: Alive state, no died or downed flags, and all four controls
    /// enabled.
    /// </summary>
    private bool AliveMatches() =>
        _stats._dyingState == PlayerStats.DyingState.Alive && !_vitals._hasDied &&
        !_stats._playerIsDowned && !_stats._healing && !_stats._isHealing &&
        !_stats._respawning && !_stats._doFinalDeath && _inventory.enabled &&
        _character.enabled && _bodyRotation.enabled && _cameraRotation.enabled &&
        !_character._isInMidAction;

    /// <summary>
    /// Expected target is min(lowHealthThreshold + 1, healthMax - sickness), and Health must equal
    /// it clamped into the health range. For example, threshold 20, max 100 and sickness 10 give
    /// min(21, 90) = 21; with sickness 95 the target becomes min(21, 5) = 5. Both comparisons are
    /// exact float equality, so the ticket must carry the same arithmetic result.
    /// </summary>
    private bool MatchesNativeHealNumbers(in PlayerLifeFrame ticket) {
        float expected = MathF.Min(
            _vitals._lowHealthThreshold + 1f, _vitals._health._max - _vitals._sickness._currentValue);
        float clamped = Mathf.Clamp(
            expected, _vitals._health._min, _vitals._health._max);
        return ticket.Health == clamped && ticket.TargetHealth == expected;
    }

    /// <summary>
    /// ??= keeps the first reason, so later failures never overwrite it. Clearing _delayed stops
    /// any queued native invoke from replaying. It returns false so callers can write return
    /// Fail(...).
    /// </summary>
    private bool Fail(string detail, out string result) {
        FailureReason ??= detail; _delayed.Clear(); result = FailureReason; return false;
    }

    /// <summary>
    /// Must run on the constructing thread, and only the first call acts. Bumping _epoch makes
    /// every retained DelayedCall and NativeWorker stale, so the worker and replay checks refuse
    /// them. Native cleanup runs only when the stats object is still live and has the instance id
    /// captured at construction (index 0 is _stats). Errors are latched into FailureReason instead
    /// of thrown.
    /// </summary>
    public void Dispose() {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Retire native life on its game thread.");
        if (IsDisposed) return;
        IsDisposed = true; _delayed.Clear(); _epoch++; _bridge.Retired -= Dispose;
        try {
            if (Live(_stats) && _stats.GetInstanceID() == _instanceIds[0]) {
                foreach (string method in DeathInvokes) _stats.CancelInvoke(method);
                if (_audioWorker != null) _stats.StopDyingMpAudio();
                if (_resetWorker != null) _stats.StopCoroutine("ResetPlayerFromHeal");
            }
        }
        catch (Exception exception) {
            FailureReason ??= "Native life retirement could not stop its retained worker: " + exception.Message;
        }
    }

    /// <summary>
    /// Checks the managed wrapper for null, the interop collection flag, and then Unity's implicit
    /// bool, which is false for a destroyed native object.
    /// </summary>
    private static bool Live(UnityEngine.Object value) =>
        value != null && !value.WasCollected && value;
    /// <summary>
    /// Compares native identity by pointer instead of wrapper references; two dead or null values
    /// are never the same.
    /// </summary>
    private static bool Same(UnityEngine.Object left, UnityEngine.Object right) =>
        Live(left) && Live(right) && left.Pointer == right.Pointer;

    /// <summary>
    /// The attempt flag is set before any check, so a refused or failed install is never retried
    /// and _installed stays false, which makes TryPrepare refuse. Install proceeds only with
    /// Harmony support reported, a recognized game build and a Windows x64 process. It records the
    /// hook thread that TryPrepare later requires.
    /// </summary>
    internal static void Install(HarmonySupportSnapshot support, Action<string> warning) {
        if (_installAttempted) return;
        _installAttempted = true; Harmony harmony = null;
        try {
            if (support?.SafeForHarmonyPatches != true ||
                !GameBuild.IsRecognized || !OperatingSystem.IsWindows() ||
                RuntimeInformation.ProcessArchitecture != Architecture.X64) return;
            _hookThread = Environment.CurrentManagedThreadId;
            var targets = new List<(MethodInfo Method, string Prefix, string Finalizer)>();
            // Each name is resolved through Qualify, stored in StatsMethods so PumpDelayed can
            // invoke a queued name by reflection, and patched with the shared
            // BeforeLifeStats/AfterLifeStats pair. Dictionary.Add throws on a repeated name, which
            // aborts the whole install.
            void Stats(string name, int rva, Type[] args) {
                var m = Qualify(typeof(PlayerStats), name, rva, typeof(void), false, args);
                StatsMethods.Add(name, m);
                targets.Add((m, nameof(BeforeLifeStats), nameof(AfterLifeStats)));
            }
            // For targets with their own prefix; a null finalizer name installs no finalizer.
            void Patch(Type type, string name, int rva, Type returns, bool isStatic,
                       string prefix, string finalizer, params Type[] args) =>
                targets.Add((Qualify(
                    type, name, rva, returns, isStatic, args), prefix, finalizer));
            // PlayerStats methods of the death and heal call graph; the order and arguments each
            // may run with are enforced in CanEnter.
            Stats("CheckDeath", 0x03114BF0,
                  new[] { typeof(DeathType) });
            Stats("StartDeathRoutine", 0x03119B90,
                  new[] { typeof(DeathType) });
            Stats("DoBasicDeath", 0x0311AD50, new[] { typeof(bool) });
            Stats("CheckFirstDeathRoutine", 0x03118FD0, Type.EmptyTypes);
            Stats("CheckFirstDeathOption", 0x03118FE0, new[] { typeof(bool) });
            Stats("KillPlayer", 0x0311B250, Type.EmptyTypes);
            Stats("KillPlayerWithRespawnPrompt", 0x0311B270,
                  new[] { typeof(bool) });
            Stats("resetInjuredBool", 0x03115020, Type.EmptyTypes);
            Stats("disablePlayerControl", 0x03114E50, Type.EmptyTypes);
            Stats("ResetHit", 0x03115E00, Type.EmptyTypes);
            Stats("HealedMp", 0x0311BCD0, new[] { typeof(bool) });
            Stats("SetDyingState", 0x0311C950,
                  new[] { typeof(PlayerStats.DyingState) });
            Stats("StopBurning", 0x03115780, Type.EmptyTypes);
            Stats("SetOnFireState", 0x03115A40, new[] { typeof(bool) });
            Stats("StartResetFromHeal", 0x0311C160, Type.EmptyTypes);
            Stats("FinalizeResetFromHeal", 0x0311C3B0, Type.EmptyTypes);
            Stats("MultiplayerRespawn", 0x0311B790, Type.EmptyTypes);
            Stats("FirstDeathRoutine", 0x031190B0, Type.EmptyTypes);
            Stats("OnDeathMarkerRequestResponse", 0x03119640,
                  new[] { typeof(DeathMarkerRequest) });
            Stats("StartDrownWakeup", 0x03119AC0, Type.EmptyTypes);
            Stats("InstantRespawnRoutine", 0x03118DD0, Type.EmptyTypes);
            Stats("FinalizeKillPlayer", 0x0311B8D0, Type.EmptyTypes);
            Stats("EndDeathRoutine", 0x031198F0, Type.EmptyTypes);
            Stats("EndSwimmingDeathRoutine", 0x03119990, Type.EmptyTypes);
            Stats("CheckFirstDeathRoutineNoPrompt", 0x03118FC0, Type.EmptyTypes);
            Stats("QuickKillPlayer", 0x0311B260, Type.EmptyTypes);
            Stats("SetFinalDeath", 0x0311C8F0, Type.EmptyTypes);
            // Lets BeforeLifePlayerState blank the player-state lookup during dying-state and
            // fire-state frames.
            Patch(typeof(PlayerStats), nameof(PlayerStats.TryGetPlayerState),
                  0x031187D0, typeof(bool), false, nameof(BeforeLifePlayerState),
                  null, typeof(IPlayerState).MakeByRefType());
            Patch(typeof(global::Sons.Gameplay.PlayerEffects),
                  nameof(global::Sons.Gameplay.PlayerEffects.ToggleBurningFx), 0x03367180,
                  typeof(void), false, nameof(BeforeBurningFx),
                  nameof(AfterBurningFx), typeof(bool));
            Patch(typeof(global::Sons.Gameplay.PlayerEffects),
                  nameof(global::Sons.Gameplay.PlayerEffects.DisableFireObject), 0x02CA2530,
                  typeof(void), false, nameof(BeforeDisableFire),
                  nameof(AfterDisableFire), Type.EmptyTypes);
            // SetHealth writes are counted and skipped while a life frame is active.
            Patch(typeof(Vitals), nameof(Vitals.SetHealth), 0x032A4900,
                  typeof(void), false, nameof(BeforeLifeHealth), null, typeof(float));
            // Static InvokeDelayed, through which death steps are captured into _delayed instead
            // of being scheduled.
            Patch(typeof(MonoBehaviour), nameof(MonoBehaviour.InvokeDelayed), 0x044F1700,
                  typeof(void), true, nameof(BeforeLifeInvoke), null,
                  typeof(MonoBehaviour), typeof(string), typeof(float), typeof(float));
            // Captures the death audio iterator when StartDeathRoutine starts it.
            Patch(typeof(MonoBehaviour), nameof(MonoBehaviour.StartCoroutine), 0x044F11A0,
                  typeof(Coroutine), false,
                  nameof(BeforeLifeCoroutine), null, typeof(Il2CppSystem.Collections.IEnumerator));
            // The reset iterator factory and the MoveNext steps of the reset, audio and layer
            // iterators are recorded and gated as NativeWorker entries.
            Patch(typeof(PlayerStats), nameof(PlayerStats.ResetPlayerFromHeal), 0x0311C0D0,
                  typeof(Il2CppSystem.Collections.IEnumerator), false,
                  nameof(BeforeResetFactory), nameof(AfterResetFactory), Type.EmptyTypes);
            Patch(typeof(PlayerStats._ResetPlayerFromHeal_d__264), nameof(PlayerStats._ResetPlayerFromHeal_d__264.MoveNext),
                  0x032A23C0, typeof(bool), false,
                  nameof(BeforeResetWorker), nameof(AfterLifeWorker), Type.EmptyTypes);
            Patch(typeof(PlayerStats._DyingMpAudio_d__248), nameof(PlayerStats._DyingMpAudio_d__248.MoveNext),
                  0x032A17F0, typeof(bool), false,
                  nameof(BeforeAudioWorker), nameof(AfterLifeWorker), Type.EmptyTypes);
            Patch(typeof(PlayerAnimatorControl),
                  nameof(PlayerAnimatorControl.smoothEnableLayerNew), 0x035B0660,
                  typeof(Il2CppSystem.Collections.IEnumerator), false,
                  nameof(BeforeLayerFactory), nameof(AfterLayerFactory), typeof(int));
            Patch(typeof(PlayerAnimatorControl._smoothEnableLayerNew_d__286),
                  nameof(PlayerAnimatorControl._smoothEnableLayerNew_d__286.MoveNext), 0x035C1160, typeof(bool), false,
                  nameof(BeforeLayerWorker), nameof(AfterLifeWorker), Type.EmptyTypes);
            // Respawn worker steps and the respawn timer's DoRespawn are refused outright for an
            // owned actor.
            Patch(typeof(PlayerStats._MultiplayerRespawnWorker_d__260), nameof(PlayerStats._MultiplayerRespawnWorker_d__260.MoveNext),
                  0x032A1A50, typeof(bool), false,
                  nameof(BeforeRespawnWorker),
                  null, Type.EmptyTypes);
            Patch(typeof(MultiplayerRespawnTimer), nameof(MultiplayerRespawnTimer.DoRespawn),
                  0x02E53C10, typeof(void), false,
                  nameof(BeforeLifeRespawnTimer), null, Type.EmptyTypes);
            // Inventory entry points that the death and get-up graph may call; BeforeLifeInventory
            // skips or records them.
            Patch(typeof(PlayerInventory), nameof(PlayerInventory.MemorizeEquippedSlot),
                  0x030EB520, typeof(void), false, nameof(BeforeLifeInventory),
                  null, typeof(global::Sons.Items.Core.EquipmentSlot));
            Patch(typeof(PlayerInventory), nameof(PlayerInventory.UnequipItemAtSlot), 0x030EABF0,
                  typeof(void), false, nameof(BeforeLifeInventory),
                  null, typeof(global::Sons.Items.Core.EquipmentSlot), typeof(bool),
                  typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool));
            Patch(typeof(PlayerInventory), nameof(PlayerInventory.StashRightHandItem),
                  0x030EBD30, typeof(void), false, nameof(BeforeLifeInventory),
                  null, typeof(bool), typeof(bool), typeof(bool));
            Patch(typeof(PlayerInventory), nameof(PlayerInventory.StashHeldItems), 0x030EBED0,
                  typeof(void), false, nameof(BeforeLifeInventory),
                  null, typeof(bool), typeof(bool));
            Patch(typeof(PlayerInventory), nameof(PlayerInventory.EquipPreviousLeftHandItem),
                  0x030EB710, typeof(void), false,
                  nameof(BeforeLifeInventory), null, typeof(bool));
            Patch(typeof(PlayerInventory), nameof(PlayerInventory.EquipPreviousRightHandItem),
                  0x030EB810, typeof(void), false,
                  nameof(BeforeLifeInventory), null, typeof(bool));
            // Priority 900 puts these prefixes ahead of Harmony's named priorities, and finalizers
            // at Priority.Last run after other finalizers, so they see the final outcome.
            harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-player-life-presentation");
            foreach (var target in targets)
                harmony.Patch(target.Method,
                              prefix: new HarmonyMethod(typeof(PlayerLifePresentation), target.Prefix) { priority = 900 },
                              finalizer: target.Finalizer == null ? null :
                                  new HarmonyMethod(typeof(PlayerLifePresentation), target.Finalizer) { priority = Priority.Last });
            _installed = true;
        }
        catch (Exception exception) {
            // A failure mid-loop can leave some targets patched; UnpatchSelf removes every patch
            // under this Harmony id, and its own errors are swallowed so the warning reports the
            // original exception.
            try { harmony?.UnpatchSelf(); } catch (Exception) { }
            warning?.Invoke("Source native life presentation unavailable: " + exception.Message);
        }
    }

    /// <summary>
    /// Only reorders arguments for PlayerLifecycle.QualifyNative, which takes isStatic before the
    /// return type.
    /// </summary>
    private static MethodInfo Qualify(
        Type type, string name, int rva, Type returns, bool isStatic, params Type[] args) =>
        PlayerLifecycle.QualifyNative(type, name, rva, isStatic, returns, args);

    /// <summary>
    /// The first loop matches on pointer across all owners, disposed ones included. Otherwise any
    /// non-disposed owner bound to the current local stats claims the call, and the prefixes'
    /// Same(owner._stats, __instance) test then refuses such a foreign stats object. A null result
    /// lets the original run untouched.
    /// </summary>
    private static PlayerLifePresentation FindStats(PlayerStats stats) {
        if (stats == null || stats.WasCollected) return null;
        foreach (var owner in Owners) if (owner._stats.Pointer == stats.Pointer) return owner;
        foreach (var owner in Owners) if (!owner.IsDisposed && Same(owner._stats, LocalPlayer.Stats)) return owner;
        return null;
    }

    /// <summary>
    /// Admits a name only while a projected ticket is pending. At top level (no frame) only the
    /// name InvokeNative put in _entry may enter. Nested, the name must be the one the innermost
    /// frame calls: for example StartDeathRoutine only inside CheckDeath, SetDyingState inside
    /// HealedMp or KillPlayerWithRespawnPrompt, and the reset start and finalize only inside a
    /// ResetWorker frame.
    /// </summary>
    private bool CanEnter(string name, object[] args) {
        if (!_pending || !_projected || !Same(_stats, LocalPlayer.Stats)) return false;
        string call = Call;
        bool entry = call == null ? _entry == name : name switch {
            nameof(PlayerStats.StartDeathRoutine) => call == nameof(PlayerStats.CheckDeath),
            nameof(PlayerStats.DoBasicDeath) => call == nameof(PlayerStats.StartDeathRoutine),
            nameof(PlayerStats.CheckFirstDeathOption) => call == nameof(PlayerStats.CheckFirstDeathRoutine),
            nameof(PlayerStats.KillPlayerWithRespawnPrompt) => call == nameof(PlayerStats.KillPlayer),
            nameof(PlayerStats.SetDyingState) => call == nameof(PlayerStats.HealedMp) ||
                call == nameof(PlayerStats.KillPlayerWithRespawnPrompt),
            nameof(PlayerStats.StopBurning) => call == nameof(PlayerStats.KillPlayerWithRespawnPrompt),
            nameof(PlayerStats.SetOnFireState) => call == nameof(PlayerStats.StopBurning),
            nameof(PlayerStats.StartResetFromHeal) or nameof(PlayerStats.FinalizeResetFromHeal) => call == "ResetWorker",
            _ => false,
        };
        // Each name may enter once per ticket. The single exception is a second StopBurning called
        // from KillPlayerWithRespawnPrompt after the first one already executed the fire stop as
        // the only prior stop call.
        if (!entry || _seen.Contains(name) &&
            (name != nameof(PlayerStats.StopBurning) ||
             !_burnExecuted || _burnStopCalls != 1 ||
             call != nameof(PlayerStats.KillPlayerWithRespawnPrompt)))
            return false;
        // Argument rules: the death type must equal the ticket's, DoBasicDeath and
        // CheckFirstDeathOption need true, and HealedMp, KillPlayerWithRespawnPrompt and
        // SetOnFireState need false. SetDyingState must request Downed for a StartDeath ticket and
        // Alive otherwise; names without a rule accept any arguments.
        return name switch {
            nameof(PlayerStats.CheckDeath) or nameof(PlayerStats.StartDeathRoutine) =>
                args.Length == 1 && (DeathType)args[0] == _ticket.DeathType,
            nameof(PlayerStats.DoBasicDeath) or nameof(PlayerStats.CheckFirstDeathOption) =>
                args.Length == 1 && (bool)args[0],
            nameof(PlayerStats.HealedMp) or nameof(PlayerStats.KillPlayerWithRespawnPrompt) or nameof(PlayerStats.SetOnFireState) =>
                args.Length == 1 && !(bool)args[0],
            nameof(PlayerStats.SetDyingState) =>
                args.Length == 1 &&
                (PlayerStats.DyingState)args[0] == (_ticket.Action ==
                PlayerLifeSourceAction.StartDeath
                    ? PlayerStats.DyingState.Downed
                    : PlayerStats.DyingState.Alive),
            _ => true,
        };
    }

    /// <summary>
    /// Depth is the stack size before the push, so Leave expects exactly Depth + 1 entries with
    /// this call on top.
    /// </summary>
    private HookState Enter(string call) {
        var state = new HookState(this, call, _calls.Count); _calls.Add(call); return state;
    }

    /// <summary>
    /// Passed from prefix to finalizer through Harmony's __state. The default value (null Owner)
    /// marks an unclaimed call, and finalizers then return the exception untouched.
    /// </summary>
    private readonly record struct HookState(
        PlayerLifePresentation Owner, string Call, int Depth);

    /// <summary>
    /// Due is in Time.time units. Epoch and Ticket taken at scheduling let PumpDelayed detect an
    /// entry that outlived its ticket.
    /// </summary>
    private readonly record struct DelayedCall(
        string Method, float Due, ulong Epoch, PlayerLifeFrame Ticket);

    /// <summary>
    /// Identifies one exact iterator object; MoveNext hooks compare its pointer, epoch and ticket
    /// before allowing a step.
    /// </summary>
    private sealed record NativeWorker(
        Il2CppObjectBase Routine, ulong Epoch, PlayerLifeFrame Ticket);

    /// <summary>
    /// One hand's snapshot at death start. Stow and Restore keep the submitted intents, so later
    /// pumps poll them instead of submitting again.
    /// </summary>
    private sealed class Hand {
        internal ItemInstance Item;
        internal int ItemId;
        internal EquipmentSlot Slot;
        internal PlayerInventoryEnforcement.EquipmentIntent Stow;
        internal PlayerInventoryEnforcement.EquipmentIntent Restore;
    }

    /// <summary>
    /// Unclaimed stats run normally, and SetOnFireState outside a StopBurning frame passes through
    /// so ordinary ignition is untouched. Any refusal returns false, which skips the native method;
    /// InvokeNative then finds the name missing from _seen and reports it as suppressed. Exceptions
    /// latch the failure and also skip the original.
    /// </summary>
    private static bool BeforeLifeStats(PlayerStats __instance, MethodBase __originalMethod, object[] __args,
                                        bool __runOriginal, out HookState __state) {
        __state = default;
        var owner = FindStats(__instance);
        if (owner == null) return true;
        if (__originalMethod.Name == nameof(PlayerStats.SetOnFireState) &&
            owner.Call != nameof(PlayerStats.StopBurning))
            return true;
        try {
            owner.RequireCurrent();
            if (!__runOriginal || !Same(owner._stats, __instance) ||
                !owner.CanEnter(__originalMethod.Name, __args)) return false;
            __state = owner.Enter(__originalMethod.Name);
            owner._seen.Add(__originalMethod.Name);
            if (__originalMethod.Name == nameof(PlayerStats.StopBurning))
                owner.BeforeNativeBurning();
            if (__originalMethod.Name == nameof(PlayerStats.SetOnFireState))
                if (++owner._burnStateCalls != 1)
                    throw new InvalidOperationException(
                        "Native life repeated its burning state callback.");
            return true;
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); return false; }
    }

    /// <summary>
    /// Runs even when the original threw. It fails if another prefix skipped the original, the
    /// original threw, or the innermost frame is no longer this one. After that, the numbers must
    /// be untouched, or for SetOnFireState must match the ticket and burn receipt. Leave always
    /// runs in finally, and the original exception is returned so Harmony rethrows it unchanged.
    /// </summary>
    private static Exception AfterLifeStats(
        bool __runOriginal, Exception __exception, HookState __state) {
        var owner = __state.Owner; if (owner == null) return __exception;
        try {
            owner.RequireCurrent();
            if (!__runOriginal || __exception != null || owner.Call != __state.Call)
                throw new InvalidOperationException("Native life callback failed, was suppressed or changed unowned numbers: " + __state.Call);
            if (__state.Call == nameof(PlayerStats.StopBurning))
                owner.AfterNativeBurning();
            if (__state.Call == nameof(PlayerStats.SetOnFireState)
                    ? !owner._projection.LifeBurningNumbersCurrent(
                        owner, in owner._ticket, in owner._burnReceipt)
                    : !owner._projection.SourceNumbersCurrent())
                throw new InvalidOperationException("Native life callback changed unowned numbers: " + __state.Call);
            // Finalization must already have created this epoch's layer worker through
            // BeforeLayerFactory; the _finalized flag it sets is awaited by TryPump and
            // AfterLifeWorker.
            if (__state.Call == nameof(PlayerStats.FinalizeResetFromHeal)) {
                if (owner._layerWorker is not { } layer || layer.Epoch != owner._epoch)
                    throw new InvalidOperationException("Native get-up did not retain its actual layer blend.");
                owner._finalized = true;
            }
            // The prompt must leave a live, active respawn timer and no pending poison or fire
            // hits. The timer is retained so BeforeLifeRespawnTimer can refuse it later.
            if (__state.Call == nameof(PlayerStats.KillPlayerWithRespawnPrompt)) {
                var timer = owner._stats._mpRespawnTimerGui;
                if (!Live(timer) || !timer.gameObject.activeInHierarchy ||
                    owner._stats.IsInvoking(nameof(PlayerStats.HitPoison)) ||
                    owner._stats.IsInvoking(nameof(PlayerStats.HitFire)))
                    throw new InvalidOperationException("Native downed prompt did not retain its actual timer.");
                owner._timer = timer;
            }
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); }
        finally { owner.Leave(__state); }
        return __exception;
    }

    /// <summary>
    /// On a mismatch the whole stack is cleared, so NativeCallbackActive turns false and Call reads
    /// null after the latched failure.
    /// </summary>
    private void Leave(HookState state) {
        if (_calls.Count != state.Depth + 1 || Call != state.Call) {
            Fail("Native life callback scope became unbalanced.", out _); _calls.Clear(); return;
        }
        _calls.RemoveAt(_calls.Count - 1);
    }

    /// <summary>
    /// True means the character belongs to an owner with an active frame, so the write is claimed
    /// here. Only StartDeathRoutine and HealedMp may write true, and only FinalizeResetFromHeal and
    /// KillPlayerWithRespawnPrompt may write false. Each applied write is counted, and TryPump
    /// expects two per ticket. A refused write is not applied, latches failure and still returns
    /// true.
    /// </summary>
    internal static bool TryHandleNativeLifeMidAction(FirstPersonCharacter character, bool value) {
        foreach (var owner in Owners) {
            if (character == null || character.WasCollected || character.Pointer != owner._character.Pointer || owner.Call == null) continue;
            try {
                owner.RequireCurrent();
                bool applicable = owner.Call is nameof(PlayerStats.StartDeathRoutine)
                    or nameof(PlayerStats.HealedMp) ||
                    owner.Call is nameof(PlayerStats.FinalizeResetFromHeal)
                    or nameof(PlayerStats.KillPlayerWithRespawnPrompt);
                if (!applicable || value != (owner.Call is nameof(PlayerStats.StartDeathRoutine)
                        or nameof(PlayerStats.HealedMp)))
                    throw new InvalidOperationException("Unexpected native life mid-action write.");
                character._isInMidAction = value; owner._midActionCalls++;
            }
            catch (Exception exception) { owner.Fail(exception.Message, out _); }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Inside a dying-state or fire-state frame the lookup always reports no state and skips the
    /// original, even after a failure. Each kind of lookup may happen once per ticket, counted in
    /// _dyingWrites or _burnPublications.
    /// </summary>
    private static bool BeforeLifePlayerState(PlayerStats __instance, ref IPlayerState __0, ref bool __result) {
        var owner = FindStats(__instance);
        if (owner == null || owner.Call is not (nameof(PlayerStats.SetDyingState)
                or nameof(PlayerStats.SetOnFireState))) return true;
        try {
            owner.RequireCurrent();
            bool burning = owner.Call == nameof(PlayerStats.SetOnFireState);
            if (!Same(owner._stats, __instance) ||
                (!burning ? ++owner._dyingWrites : ++owner._burnPublications) != 1)
                throw new InvalidOperationException("Unexpected native life Bolt write boundary.");
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); }
        __0 = null; __result = false; return false;
    }

    /// <summary>
    /// Claims SetHealth on an owner's vitals whenever a frame is active, and never lets the write
    /// through. Only HealedMp may call it: the first value must be exactly 28 and the second
    /// lowHealthThreshold + 1, and a third call fails. TryPump then requires exactly two.
    /// </summary>
    private static bool BeforeLifeHealth(Vitals __instance, float __0) {
        foreach (var owner in Owners) {
            if (__instance == null || __instance.WasCollected || owner._vitals.Pointer != __instance.Pointer || owner.Call == null) continue;
            try {
                owner.RequireCurrent();
                if (owner.Call != nameof(PlayerStats.HealedMp) || !float.IsFinite(__0) ||
                    ++owner._healthSetters > 2 || owner._healthSetters == 1 && __0 != 28f ||
                    owner._healthSetters == 2 && __0 != owner._vitals._lowHealthThreshold + 1f)
                    throw new InvalidOperationException("Unexpected numeric writer inside native life.");
            }
            catch (Exception exception) { owner.Fail(exception.Message, out _); }
            return false;
        }
        return true;
    }

    /// <summary>
    /// TryBegin calls this before bumping the epoch, so no invoke from an earlier life can fire
    /// under the new ticket.
    /// </summary>
    private void CancelDeathInvokes() { RequireCurrent(); foreach (string method in DeathInvokes) _stats.CancelInvoke(method); _delayed.Clear(); }

    /// <summary>
    /// Claims only invokes aimed at an owner's stats for a name in DeathInvokes, and then always
    /// skips Unity's scheduling. StartDeathRoutine may queue the three reset steps, DoBasicDeath
    /// only CheckFirstDeathRoutine with a 2 delay, and CheckFirstDeathOption only KillPlayer with a
    /// 1 delay. Delays must be finite within 0..10, the last float must be 0, and a name may be
    /// queued only once. DoBasicDeath at time 50 therefore queues CheckFirstDeathRoutine due at 52.
    /// </summary>
    private static bool BeforeLifeInvoke(MonoBehaviour __0, string __1, float __2, float __3) {
        PlayerLifePresentation owner = null;
        foreach (var candidate in Owners)
            if (__0 != null && !__0.WasCollected && __0.Pointer == candidate._stats.Pointer) { owner = candidate; break; }
        if (owner == null || Array.IndexOf(DeathInvokes, __1) < 0) return true;
        try {
            owner.RequireCurrent();
            bool owned = owner.Call switch {
                nameof(PlayerStats.StartDeathRoutine) => __1 is "resetInjuredBool" or "disablePlayerControl" or "ResetHit",
                nameof(PlayerStats.DoBasicDeath) => __1 == "CheckFirstDeathRoutine",
                nameof(PlayerStats.CheckFirstDeathOption) => __1 == "KillPlayer",
                _ => false,
            };
            if (!owner._pending || !owned || !float.IsFinite(__2) || __2 < 0f || __2 > 10f || __3 != 0f)
                throw new InvalidOperationException("Unowned native life scheduling request: " + __1);
            if (__1 == "CheckFirstDeathRoutine" && __2 != 2f || __1 == "KillPlayer" && __2 != 1f)
                throw new InvalidOperationException("Native death scheduling changed its qualified two-stage delay.");
            foreach (var delayed in owner._delayed)
                if (delayed.Method == __1) throw new InvalidOperationException("Duplicate native life invoke: " + __1);
            owner._delayed.Add(new DelayedCall(__1, Time.time + __2, owner._epoch, owner._ticket));
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); }
        return false;
    }

    /// <summary>
    /// Each pass takes the earliest due entry (the first one on ties) and stops at the first one
    /// not yet due. A queued KillPlayer also waits for BurningPromptReady. The entry is removed
    /// before invoking, and replayed calls may queue further entries that the loop rescans. At 52
    /// CheckFirstDeathRoutine runs and queues KillPlayer due 53, so the loop returns until then.
    /// </summary>
    private void PumpDelayed() {
        while (_delayed.Count != 0) {
            int index = 0; for (int i = 1; i < _delayed.Count; i++) if (_delayed[i].Due < _delayed[index].Due) index = i;
            var call = _delayed[index]; if (Time.time < call.Due) return;
            if (call.Method == nameof(PlayerStats.KillPlayer) && !BurningPromptReady()) return;
            _delayed.RemoveAt(index); RequireCurrent();
            if (call.Epoch != _epoch || call.Ticket != _ticket || !_pending)
                throw new InvalidOperationException("Native life invoke outlived its source ticket.");
            InvokeNative(call.Method, () => StatsMethods[call.Method].Invoke(_stats, null));
        }
    }
}

internal sealed partial class PlayerLifePresentation {
    /// <summary>
    /// Claims StartCoroutine on an owner's stats only during StartDeathRoutine. The routine must be
    /// this stats' death audio iterator with its state field still 0, and only one may start per
    /// epoch. It is recorded as _audioWorker before the start proceeds, and a refusal latches
    /// failure and skips the start.
    /// </summary>
    private static bool BeforeLifeCoroutine(MonoBehaviour __instance, Il2CppSystem.Collections.IEnumerator __0) {
        foreach (var owner in Owners) {
            if (__instance != null && !__instance.WasCollected && __instance.Pointer == owner._stats.Pointer &&
                owner.Call == nameof(PlayerStats.StartDeathRoutine))
                try {
                    owner.RequireCurrent();
                    if (__0?.TryCast<PlayerStats._DyingMpAudio_d__248>() is not
                            { } routine || routine.WasCollected ||
                        routine.__1__state != 0 || !Same(routine.__4__this, owner._stats) ||
                        owner._audioWorker?.Epoch == owner._epoch)
                        throw new InvalidOperationException(
                            "Death did not start its exact native audio iterator.");
                    owner._audioWorker = new(routine, owner._epoch, owner._ticket);
                    return true;
                }
                catch (Exception exception) { owner.Fail(exception.Message, out _); return false; }
        }
        return true;
    }

    /// <summary>
    /// The reset iterator factory may run only inside HealedMp and once per epoch; other calls on a
    /// claimed stats are skipped. It pushes a ResetFactory frame for AfterResetFactory.
    /// </summary>
    private static bool BeforeResetFactory(
        PlayerStats __instance, out HookState __state) {
        __state = default; var owner = FindStats(__instance);
        if (owner == null) return true;
        try {
            owner.RequireCurrent();
            if (!Same(owner._stats, __instance) ||
                owner.Call != nameof(PlayerStats.HealedMp) ||
                owner._resetWorker?.Epoch == owner._epoch)
                return false;
            __state = owner.Enter("ResetFactory"); return true;
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); return false; }
    }

    /// <summary>
    /// The factory must return a fresh reset iterator (state 0) bound to the owner's stats, which
    /// is then the only reset iterator EnterWorker lets step.
    /// </summary>
    private static Exception AfterResetFactory(
        Il2CppSystem.Collections.IEnumerator __result, bool __runOriginal,
        Exception __exception, HookState __state) {
        var owner = __state.Owner;
        if (owner == null) return __exception;
        try {
            owner.RequireCurrent();
            if (!__runOriginal || __exception != null ||
                __result?.TryCast<PlayerStats._ResetPlayerFromHeal_d__264>() is not
                    { } routine || routine.WasCollected || routine.__1__state != 0 ||
                !Same(routine.__4__this, owner._stats))
                throw new InvalidOperationException(
                    "HealedMp did not create its actual native reset worker.");
            owner._resetWorker = new(routine, owner._epoch, owner._ticket);
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); }
        finally { owner.Leave(__state); }
        return __exception;
    }

    /// <summary>
    /// Any exception, such as reading the stats reference from a stale iterator, ends the step as
    /// finished without running the original.
    /// </summary>
    private static bool BeforeResetWorker(
        PlayerStats._ResetPlayerFromHeal_d__264 __instance,
        bool __runOriginal, ref bool __result, out HookState __state) {
        __state = default;
        try {
            return EnterWorker(__instance, __instance.__4__this, false,
                               __runOriginal, ref __result, out __state);
        }
        catch (Exception) { __result = false; return false; }
    }

    private static bool BeforeAudioWorker(
        PlayerStats._DyingMpAudio_d__248 __instance, bool __runOriginal,
        ref bool __result, out HookState __state) {
        __state = default;
        try {
            return EnterWorker(__instance, __instance.__4__this, true,
                               __runOriginal, ref __result, out __state);
        }
        catch (Exception) { __result = false; return false; }
    }

    /// <summary>
    /// Unclaimed stats step normally. For a claimed one, result is preset to false, so a refused
    /// step reports the iterator as finished. The step must match the recorded worker's pointer,
    /// the current epoch and ticket. Audio steps require a StartDeath ticket; reset steps also need
    /// the ticket pending and the reset not yet finished.
    /// </summary>
    private static bool EnterWorker(
        Il2CppObjectBase routine, PlayerStats stats, bool audio,
        bool runOriginal, ref bool result, out HookState state) {
        state = default; var owner = FindStats(stats);
        if (owner == null) return true;
        result = false;
        try {
            owner.RequireCurrent();
            var worker = audio ? owner._audioWorker : owner._resetWorker;
            if (!runOriginal || !Same(owner._stats, stats) || routine == null ||
                routine.WasCollected || worker == null || worker.Routine.WasCollected ||
                worker.Routine.Pointer != routine.Pointer || worker.Epoch != owner._epoch ||
                worker.Ticket != owner._ticket ||
                (audio ? owner._ticket.Action != PlayerLifeSourceAction.StartDeath
                       : !owner._pending || owner._resetFinished ||
                         owner._ticket.Action !=
                             PlayerLifeSourceAction.ResetFromHeal)) return false;
            // The first step runs during StartCoroutine inside its starting call, so nesting is
            // allowed there; the pushed ResetWorker frame is what CanEnter uses to admit the reset
            // start and finalize calls.
            if (owner.Call != null && owner.Call != (audio
                    ? nameof(PlayerStats.StartDeathRoutine)
                    : nameof(PlayerStats.HealedMp)))
                throw new InvalidOperationException("Native life worker reentered an unrelated callback.");
            state = owner.Enter(audio ? "AudioWorker" : "ResetWorker"); return true;
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); return false; }
    }

    /// <summary>
    /// Shared by audio, reset and layer steps: every step must leave the projected numbers
    /// untouched. A false result marks the iterator as ended, which sets the completion flags that
    /// TryPump waits for.
    /// </summary>
    private static Exception AfterLifeWorker(
        bool __runOriginal, bool __result, Exception __exception, HookState __state) {
        var owner = __state.Owner;
        if (owner == null) return __exception;
        try {
            owner.RequireCurrent();
            if (!__runOriginal || __exception != null || !owner._projection.SourceNumbersCurrent())
                throw new InvalidOperationException("Native life worker failed or changed unowned numbers.");
            if (__state.Call == "ResetWorker" && !__result) {
                if (!owner._finalized || !owner._seen.Contains(nameof(PlayerStats.StartResetFromHeal)))
                    throw new InvalidOperationException("Reset iterator ended without native start/reset finalization.");
                owner._resetFinished = true;
            }
            // The layer iterator must end with layer 6 at weight exactly 1.
            if (__state.Call == "LayerWorker" && !__result) {
                if (owner._animator.GetLayerWeight(6) != 1f)
                    throw new InvalidOperationException("Native get-up layer did not reach its completed weight.");
                owner._layerFinished = true;
            }
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); }
        finally { owner.Leave(__state); }
        return __exception;
    }

    /// <summary>
    /// smoothEnableLayerNew on the owner's animation control is claimed only during
    /// FinalizeResetFromHeal. It must target layer 6 and may run once per epoch, and _layerFinished
    /// is reset so TryPump waits for the new worker.
    /// </summary>
    private static bool BeforeLayerFactory(
        PlayerAnimatorControl __instance, int __0, out HookState __state) {
        __state = default;
        foreach (var owner in Owners)
            if (Same(owner._animation, __instance) && owner.Call == nameof(PlayerStats.FinalizeResetFromHeal))
                try {
                    owner.RequireCurrent(); if (__0 != 6 || owner._layerWorker?.Epoch == owner._epoch)
                        throw new InvalidOperationException("Unexpected native get-up layer factory.");
                    __state = owner.Enter("LayerFactory"); owner._layerFinished = false; return true;
                }
                catch (Exception exception) { owner.Fail(exception.Message, out _); return false; }
        return true;
    }

    /// <summary>
    /// The worker is also added to _layerWorkers, which keeps every recorded layer iterator so
    /// BeforeLayerWorker can still recognize and stop older ones.
    /// </summary>
    private static Exception AfterLayerFactory(
        Il2CppSystem.Collections.IEnumerator __result, bool __runOriginal,
        Exception __exception, HookState __state) {
        var owner = __state.Owner; if (owner == null) return __exception;
        try {
            owner.RequireCurrent();
            if (!__runOriginal || __exception != null ||
                __result?.TryCast<PlayerAnimatorControl._smoothEnableLayerNew_d__286>() is not { } routine ||
                routine.WasCollected || routine.__1__state != 0 || routine.l != 6 ||
                !Same(routine.__4__this, owner._animation))
                throw new InvalidOperationException("Native finalization did not create its exact layer worker.");
            owner._layerWorker = new(routine, owner._epoch, owner._ticket); owner._layerWorkers.Add(owner._layerWorker);
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); }
        finally { owner.Leave(__state); }
        return __exception;
    }

    /// <summary>
    /// Iterators recorded by no owner run normally. A recorded one from an older epoch or ticket,
    /// one already finished, or one with the wrong layer or animation ends immediately as finished.
    /// </summary>
    private static bool BeforeLayerWorker(
        PlayerAnimatorControl._smoothEnableLayerNew_d__286 __instance,
        bool __runOriginal, ref bool __result, out HookState __state) {
        __state = default;
        foreach (var owner in Owners) {
            NativeWorker owned = null;
            if (__instance != null && !__instance.WasCollected)
                for (int i = 0; i < owner._layerWorkers.Count; i++) {
                    var worker = owner._layerWorkers[i]; if (worker.Routine.Pointer != __instance.Pointer) continue; owned = worker; break;
                }
            if (__instance == null || __instance.WasCollected ||
                owned?.Routine.Pointer != __instance.Pointer) continue;
            __result = false;
            try {
                owner.RequireCurrent();
                if (!__runOriginal || owned.Epoch != owner._epoch ||
                    owned.Ticket != owner._ticket || owner._layerFinished ||
                    __instance.l != 6 || !Same(__instance.__4__this, owner._animation))
                    return false;
                if (owner.Call != null && owner.Call != nameof(PlayerStats.FinalizeResetFromHeal))
                    throw new InvalidOperationException("Native get-up layer reentered an unrelated callback.");
                __state = owner.Enter("LayerWorker"); return true;
            }
            catch (Exception exception) { owner.Fail(exception.Message, out _); return false; }
        }
        return true;
    }

    /// <summary>
    /// Any respawn worker step on an owned stats is stopped as finished and latches failure;
    /// TryBegin likewise refuses Respawn tickets.
    /// </summary>
    private static bool BeforeRespawnWorker(
        PlayerStats._MultiplayerRespawnWorker_d__260 __instance, ref bool __result) {
        try {
            var owner = FindStats(__instance.__4__this);
            if (owner == null) return true;
            __result = false; owner.Fail("A native respawn worker has no authoritative new-life ticket.", out _);
            return false;
        }
        catch (Exception) { __result = false; return false; }
    }

    /// <summary>
    /// DoRespawn on either the retained prompt timer or the owner's current timer GUI is skipped
    /// and latches failure.
    /// </summary>
    private static bool BeforeLifeRespawnTimer(MultiplayerRespawnTimer __instance) {
        foreach (var owner in Owners) {
            if (__instance == null || __instance.WasCollected ||
                (owner._timer?.Pointer != __instance.Pointer &&
                 (!Live(owner._stats) || owner._stats._mpRespawnTimerGui?.Pointer != __instance.Pointer)))
                continue;
            owner.Fail("Native respawn input/timeout requires authoritative final-death and new-actor ownership.", out _);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Each held item must still exist and its data must support a held stow; an empty hand is kept
    /// as a null item with id 0. The pending hand slots must already be empty, and the restore
    /// bitmask is reset.
    /// </summary>
    private void CaptureHands() {
        static Hand Capture(ItemInstance item, EquipmentSlot slot) {
            if (item != null && (item.WasCollected || !PlayerInventoryEnforcement.SupportsHeldStow(item.Data)))
                throw new InvalidOperationException("Native death equipment has no supported exact stow receipt.");
            return new() { Item = item, ItemId = item?._itemID ?? 0, Slot = slot };
        }
        RequireNextHandsEmpty();
        _hands = new[] {
            Capture(_inventory.LeftHandItem, EquipmentSlot.LeftHand),
            Capture(_inventory.RightHandItem, EquipmentSlot.RightHand)
        };
        _restoreCalls = 0;
    }

    /// <summary>
    /// Restore requires both EquipPrevious requests recorded (bits 1 and 2, so 3). Hands run left
    /// then right, and the loop returns at the first unsettled intent, so the right hand is
    /// requested only after the left settles. Deferred submissions and Pending or Accepted states
    /// return false for a retry on a later pump, while every other outcome throws.
    /// </summary>
    private bool PumpHands(bool stow, out string detail) {
        detail = "Life equipment waits for its exact server transaction.";
        RequireCurrent(); if (!stow && _restoreCalls != 3)
            throw new InvalidOperationException("Finalize did not request both native hand restorations.");
        foreach (var hand in _hands) {
            var drawn = hand.Slot == EquipmentSlot.LeftHand ? _inventory.LeftHandItem : _inventory.RightHandItem;
            if (hand.Item == null) {
                if (drawn != null) throw new InvalidOperationException("An empty life hand gained unowned equipment.");
                continue;
            }
            if (hand.Item.WasCollected || hand.Item._itemID != hand.ItemId)
                throw new InvalidOperationException("The retained life equipment instance expired.");
            var intent = stow ? hand.Stow : hand.Restore;
            if (intent == null) {
                RequireNextHandsEmpty();
                // A stow needs the captured item still in hand; a restore needs the hand still
                // empty before its request.
                if (stow ? !SameItem(drawn, hand.Item) : drawn != null)
                    throw new InvalidOperationException("Life hand changed before its exact equipment request.");
                var submission = stow
                    ? PlayerInventoryEnforcement.RequestEquipmentStow(
                        _inventory, hand.Item, out intent, out detail)
                    : PlayerInventoryEnforcement.RequestEquipmentEquip(
                        _inventory, hand.Item, hand.ItemId, out intent, out detail);
                if (submission == EquipmentIntentSubmission.Deferred) return false;
                if (submission != EquipmentIntentSubmission.Submitted ||
                    intent == null)
                    throw new InvalidOperationException("Life equipment was not submitted to authority: " + detail);
                if (stow) hand.Stow = intent; else hand.Restore = intent;
            }
            // Pending and Accepted keep the pump waiting. A settled receipt must match owner,
            // direction, slot and item, and the actual hand must agree with it.
            switch (intent.ReadState()) {
                case EquipmentIntentState.Pending:
                case EquipmentIntentState.Accepted:
                    detail = intent.Detail; return false;
                case EquipmentIntentState.Settled:
                    if (intent.Owner != (object)_source || intent.IsStow != stow ||
                        intent.Slot != hand.Slot || !SameItem(intent.Item, hand.Item) ||
                        intent.Receipt is not { Applied: true })
                        throw new InvalidOperationException("Life equipment receipt changed its exact instance or slot.");
                    // The hand is read again because settlement may have changed it since the
                    // first read.
                    drawn = hand.Slot == EquipmentSlot.LeftHand ? _inventory.LeftHandItem : _inventory.RightHandItem;
                    if (stow ? drawn != null : !SameItem(drawn, hand.Item))
                        throw new InvalidOperationException("Life equipment receipt disagrees with the actual native hand.");
                    break;
                default:
                    throw new InvalidOperationException("Life equipment settlement is unconfirmed: " + intent.Detail);
            }
        }
        RequireNextHandsEmpty(); return true;
    }

    /// <summary>
    /// The inventory's pending slot array must be live with 6 entries and its first two entries
    /// empty.
    /// </summary>
    private void RequireNextHandsEmpty() {
        var next = _inventory._equipmentSlotsNext;
        if (next == null || next.WasCollected || next.Length != 6 || next[0] != null || next[1] != null)
            throw new InvalidOperationException("Life equipment has an unsettled native hand sequence.");
    }

    private void RequireEmptyHands() {
        RequireNextHandsEmpty();
        if (_inventory.LeftHandItem != null || _inventory.RightHandItem != null)
            throw new InvalidOperationException("Native death/get-up requires the receipt-stowed hands.");
    }

    /// <summary>
    /// Two nulls are not the same item, so callers must check empty hands separately.
    /// </summary>
    private static bool SameItem(ItemInstance left, ItemInstance right) =>
        left != null && right != null && !left.WasCollected && !right.WasCollected && left.Pointer == right.Pointer;

    /// <summary>
    /// EquipPrevious calls are first offered to held-only enforcement, which may consume them
    /// whatever the life state. Without an active frame, calls run normally. Inside
    /// FinalizeResetFromHeal each EquipPrevious side is recorded once as a bit and skipped, and
    /// PumpHands(false) performs the restore later. Inside the death frames only memorize, unequip
    /// and stash are allowed, and they are skipped because hands were already stowed.
    /// </summary>
    private static bool BeforeLifeInventory(
        PlayerInventory __instance, MethodBase __originalMethod, object[] __args) {
        string name = __originalMethod.Name;
        if ((name == nameof(PlayerInventory.EquipPreviousLeftHandItem) ||
             name == nameof(PlayerInventory.EquipPreviousRightHandItem)) &&
            PlayerInventoryEnforcement.TryHandleHeldOnlyPreviousEquipment(
                __instance, name == nameof(PlayerInventory.EquipPreviousLeftHandItem),
                (bool)__args[0])) return false;
        var owner = FindInventory(__instance);
        if (owner == null || owner.Call == null) return true;
        try {
            owner.RequireCurrent();
            if (owner.Call == nameof(PlayerStats.FinalizeResetFromHeal)) {
                int requested = name == nameof(PlayerInventory.EquipPreviousLeftHandItem)
                    ? 1 : name == nameof(PlayerInventory.EquipPreviousRightHandItem) ? 2 : 0;
                if (requested == 0 || (owner._restoreCalls & requested) != 0)
                    throw new InvalidOperationException("Unexpected native get-up equipment request.");
                owner.RequireEmptyHands(); owner._restoreCalls |= requested; return false;
            }
            if (owner.Call is nameof(PlayerStats.StartDeathRoutine)
                    or nameof(PlayerStats.KillPlayerWithRespawnPrompt)) {
                if (name != nameof(PlayerInventory.MemorizeEquippedSlot) &&
                    name != nameof(PlayerInventory.UnequipItemAtSlot) &&
                    name != nameof(PlayerInventory.StashRightHandItem))
                    throw new InvalidOperationException("Unexpected equipment call inside the native death callback graph.");
                owner.RequireEmptyHands(); return false;
            }
            throw new InvalidOperationException("An external native life callback attempted equipment mutation.");
        }
        catch (Exception exception) { owner.Fail(exception.Message, out _); return false; }
    }

    /// <summary>
    /// Matches by inventory pointer across all owners, disposed ones included.
    /// </summary>
    private static PlayerLifePresentation FindInventory(
        PlayerInventory inventory) {
        foreach (var owner in Owners)
            if (inventory != null && !inventory.WasCollected &&
                owner._inventory.Pointer == inventory.Pointer) return owner;
        return null;
    }
}
