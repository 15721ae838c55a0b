/*
 * Gates the native held-only item controller with Harmony hooks so that, while a controller is
 * protected, its native writers run only when they match the mutation the tracked source expects.
 * InstallHeldOnlyHooks checks every target method before it patches any of them. Each prefix asks
 * BeginHeld whether the call may proceed. BeginHeld pushes a HeldCall onto the static _heldCall
 * chain, and the finalizers pop it. Refused calls are recorded through CaptureHeldIntent. Native
 * drop spawning is replaced by capturing the drop geometry into the source's Drops, and
 * AfterHeldRoutine checks each coroutine step against its expected phase, faulting the source on
 * any mismatch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Dortelio.Loader;
using BuildInfo = Dortelio.Loader.GameBuild;
using TheForest.Utils;

namespace Dortelio.Sons
{
    public sealed partial class PlayerInventoryEnforcement : IDisposable
    {
        /// <summary>
        /// Finalizer shared by the three MoveNext hooks. It validates the step that just ran, then
        /// always restores _heldCall to the parent call. It returns __exception unchanged, so a
        /// native exception still propagates to the caller.
        /// </summary>
        private static Exception AfterHeldRoutine(
            bool __runOriginal, bool __result, Exception __exception, HeldCall __state)
        {
            // A null state means the prefix pushed no HeldCall, so there is nothing to validate or
            // pop.
            if (__state == null) { return __exception; }
            HeldRoutine routine = __state.Routine;
            try
            {
                HeldOnlySource source = routine.Source;
                // A skipped MoveNext, where another prefix returned false, counts as a failure
                // just like a thrown exception.
                if (!__runOriginal || __exception != null)
                {
                    throw new InvalidOperationException("Native held-only coroutine did not return normally.");
                }

                if (source != null)
                {
                    // Lifetime is checked again here because a coroutine step can run several
                    // frames after the command started.
                    if (!source.Lifetime(true, true))
                    {
                        throw new InvalidOperationException("Delayed held-only source lifetime changed.");
                    }

                    // The coroutine's own held-item local must still be the same native object as
                    // routine.Outgoing, and its identity and baseline state must be unchanged.
                    // Once the routine finishes (__result false), BeforeHeldSpawn must already
                    // have captured the drop.
                    if (routine.Kind == HeldHook.SpawnRoutine)
                    {
                        var locals = ((TheForest.Items.Special.HeldOnlyItemController.
                            _SpawnDropItemDelayed_d__39)routine.Instance)._heldItemInstance_5__2;
                        if (locals?.Pointer != routine.Outgoing?.Pointer ||
                            !routine.OutgoingIdentity.Matches(routine.Outgoing) ||
                            !PlayerInventoryBaseline.MatchesInstance(routine.OutgoingState, routine.Outgoing) ||
                            (!__result && !routine.SpawnCaptured))
                        {
                            throw new InvalidOperationException(
                                "Native outgoing representative or delayed drop receipt is missing.");
                        }
                    }

                    // A finished renderer routine must leave its target alive and inactive.
                    if (!__result && routine.Kind == HeldHook.RendererRoutine &&
                        (!HeldOnlySource.Live(routine.Target) || routine.Target.activeSelf))
                    {
                        throw new InvalidOperationException("Native held renderer did not deactivate.");
                    }
                    // A lift may finish only after it has stepped through phase 3 on both the
                    // routine and the source, with the target still alive and active.
                    if (!__result && routine.Kind == HeldHook.LiftRoutine &&
                        (routine.Phase != 3 || source.MidActionPhases != 3 ||
                         !HeldOnlySource.Live(routine.Target) || !routine.Target.activeSelf))
                    {
                        throw new InvalidOperationException("Native lift did not finish its original animation/mid-action path.");
                    }
                }

                if (__result)
                {
                    // A yield sets the next expected phase. Example: a lift yielding at Phase 1
                    // expects 2 next, while a lift yielding at Phase 3 throws. Other kinds may
                    // yield only from Phase 0, which gives NextPhase 1.
                    routine.NextPhase = routine.Kind == HeldHook.LiftRoutine ? routine.Phase + 1 : 1;
                    if (routine.Phase >= (routine.Kind == HeldHook.LiftRoutine ? 3 : 1))
                    {
                        throw new InvalidOperationException("Native held-only routine yielded outside its matched phase graph.");
                    }
                }
                else
                {
                    // On completion the routine is marked done and dropped from HeldRoutines,
                    // which is keyed by the enumerator's native pointer.
                    routine.Done = true;
                    HeldRoutines.Remove(routine.Instance.Pointer);
                }
            }
            catch (Exception exception)
            {
                // Faults go to the routine's source. A routine with no source sets the global
                // _heldObservationFailed flag instead.
                if (routine.Source != null) { routine.Source.Fault(exception.Message); }
                else { _heldObservationFailed = true; }
            }
            finally
            {
                // This runs even after a fault, so Running is cleared and the nesting chain stays
                // balanced.
                routine.Running = false;
                _heldCall = __state.Parent;
            }
            return __exception;
        }

        /// <summary>
        /// Prefix for SpawnHeldItemDrop. Unprotected controllers run natively. For protected ones
        /// the native spawn never runs (this always returns false): a matching call records a
        /// NativeDropEffect for the source instead.
        /// </summary>
        private static bool BeforeHeldSpawn(
            TheForest.Items.Special.HeldOnlyItemController __instance,
            GameObject __0, int __1, global::Sons.Inventory.ItemInstance __2)
        {
            if (!ProtectedHeld(__instance)) { return true; }
            var source = _heldOnlySource; var routine = _heldCall?.Routine;
            try
            {
                // Every expectation must hold: a live source owns the current call, the spawn
                // routine is at phase 1 and has not captured yet, the controller matches, no
                // target object is passed, the item id equals the command's Before id, and the
                // item is the routine's outgoing instance. A mismatch skips silently, without a
                // fault.
                if (source == null || !source.Lifetime(true, true) || _heldCall.Source != source ||
                    routine == null || routine.Kind != HeldHook.SpawnRoutine ||
                    routine.Phase != 1 || routine.SpawnCaptured ||
                    __instance.Pointer != source.Controller.Pointer ||
                    __0 != null || __1 != source.Command.Before.State.ItemId ||
                    __2?.Pointer != routine.Outgoing?.Pointer ||
                    !routine.OutgoingIdentity.Matches(__2))
                {
                    return false;
                }
                var drop = __instance.GetHeldItem();
                var effect = __instance.GetControlledItem(__1);
                // This picks the renderer slot. If the id is the held one, _heldCount is clamped
                // to 0..1, so a count of 2 gives slot 1; otherwise slot 0 is used.
                int active = Math.Clamp(
                    __1 == __instance._heldItemId ? __instance._heldCount : 0, 0, 1);
                // A missing drop component, held array or live renderer at the chosen slot throws,
                // which faults the source below.
                if (drop == null || effect?._held == null || active >= effect._held.Length ||
                    !HeldOnlySource.Live(effect._held[active]))
                {
                    throw new InvalidOperationException("Native drop renderer is unavailable.");
                }

                // The drop starts at the held renderer's transform, which is also kept as the
                // audio anchor.
                Transform spawn = effect._held[active].transform;
                Transform prefab = effect.GetItemCache().PickupPrefab;
                // The pickup prefab must carry a live BoltEntity, because its prefabId is stored
                // in the captured effect.
                var entity = HeldOnlySource.Live(prefab)
                    ? prefab.GetComponent<BoltEntity>() : null;
                if (!HeldOnlySource.Live(entity))
                { throw new InvalidOperationException("Native drop prefab identity is unavailable."); }
                // With _useDropOffset set, the controller's spawn offset is moved from
                // player-local space into world space; otherwise the renderer position is used.
                // Either way, _dropPositionOffset is added afterwards.
                Vector3 position = (drop._useDropOffset
                    ? LocalPlayer.Transform.TransformPoint(__instance._dropSpawnOffset)
                    : spawn.position) + drop._dropPositionOffset;
                Quaternion rotation = spawn.rotation;
                // A random per-axis Euler offset between the min and max bounds is applied only in
                // the drop-offset mode. The fixed _dropRotationOffset is then applied in both
                // modes.
                if (drop._useDropOffset)
                { rotation *= Quaternion.Euler(RandomRange(
                    __instance._dropSpawnRotationOffsetMin,
                    __instance._dropSpawnRotationOffsetMax)); }
                rotation *= drop._dropRotationOffset;
                // Example: a camera forward of (0,0,1), _logDropUpForce 0.5 and _logDropForce 10
                // give a force of (0,5,10).
                Vector3 force = (source.Camera.forward + Vector3.up *
                    __instance._logDropUpForce) * __instance._logDropForce;
                // Torque is a random vector scaled by the same drop force, then each component is
                // clamped to ±512.
                Vector3 torque = RandomRange(__instance._logDropTorqueMin,
                    __instance._logDropTorqueMax) * __instance._logDropForce;
                torque = new Vector3(
                    Math.Clamp(torque.x, -512f, 512f),
                    Math.Clamp(torque.y, -512f, 512f),
                    Math.Clamp(torque.z, -512f, 512f));
                // Any NaN or infinity in position, force, torque or rotation rejects the capture.
                if (!FiniteHeld(position) || !FiniteHeld(force) || !FiniteHeld(torque) ||
                    !float.IsFinite(rotation.x) || !float.IsFinite(rotation.y) ||
                    !float.IsFinite(rotation.z) || !float.IsFinite(rotation.w))
                { throw new InvalidOperationException("Native drop geometry is not finite."); }
                // The effect overwrites the entry at the routine's DropIndex in the source's
                // Drops.
                source.Drops[routine.DropIndex] = new PlayerHeldOnlyAuthority.NativeDropEffect(
                    routine.DropIndex, __2, entity.prefabId.Value, position, rotation,
                    force, torque) { AudioTransform = spawn };
                // AfterHeldRoutine requires this flag when the spawn routine finishes, and the
                // check above refuses a second capture.
                routine.SpawnCaptured = true;
            }
            catch (Exception exception) { source?.Fault(exception.Message); }
            return false;
        }

        /// <summary>
        /// Picks each axis independently between the matching components of minimum and maximum.
        /// </summary>
        private static Vector3 RandomRange(Vector3 minimum, Vector3 maximum) =>
            new Vector3(UnityEngine.Random.Range(minimum.x, maximum.x),
                UnityEngine.Random.Range(minimum.y, maximum.y),
                UnityEngine.Random.Range(minimum.z, maximum.z));
        private static bool FiniteHeld(Vector3 value)
        { return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z); }

        /// <summary>
        /// Patches the held-only controller and its three enumerators. The attempt flag is set
        /// before any check, so an install that was skipped or failed is never retried.
        /// </summary>
        internal static void InstallHeldOnlyHooks(
            HarmonySupportSnapshot support, Action<string> warning)
        {
            if (_heldHooksAttempted) { return; }
            _heldHooksAttempted = true;
            // Installation goes ahead only when the support snapshot allows patches, the build is
            // recognized, no Bolt network is running and no local player object is live yet.
            if (support?.SafeForHarmonyPatches != true || !BuildInfo.IsRecognized ||
                BoltNetwork.isRunning || HeldOnlySource.Live(LocalPlayer.GameObject))
            { return; }
            Harmony harmony = null;
            try
            {
                // BeginHeld later refuses protected calls that arrive on any other thread than
                // this one.
                _heldHookThread = Environment.CurrentManagedThreadId;
                var type = typeof(TheForest.Items.Special.HeldOnlyItemController);
                var targets = new List<(MethodInfo Original, string Prefix, string Finalizer)>();
                // Resolves a declared method by its exact parameter types, checks the return type,
                // and asserts the body identity. Any failure throws before a single patch is
                // applied, because all patching happens after every Add.
                void Add(Type declaring, string name, Type[] args, Type result,
                    uint token, int body, string fingerprint, string before, string after)
                {
                    MethodInfo candidate = AccessTools.DeclaredMethod(declaring, name, args);
                    if (candidate == null || candidate.ReturnType != result)
                    { throw new InvalidOperationException("Held-only method is absent."); }
                    NativeBodyIdentity.AssertEntry(
                        candidate,
                        new NativeBodyIdentity.Expected(token, body, fingerprint));
                    targets.Add((candidate, before, after));
                }
                Add(type, nameof(TheForest.Items.Special.HeldOnlyItemController.Lift),
                    new[] { typeof(int), typeof(global::Sons.Inventory.ItemInstance) }, typeof(bool),
                    0x30D50D0, 1520,
                    "E61268995D3B23705B603815F808B9D36F7673155A47DBFEBB151D730B3165F6",
                    nameof(BeforeHeldLift), nameof(AfterHeldBoolean));
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.PutDown),
                    new[] {
                        typeof(bool), typeof(bool), typeof(bool), typeof(GameObject),
                        typeof(int), typeof(float)
                    }, typeof(bool), 0x30D5C50, 432,
                    "5D9726EAA762433F0A33871C159B94E3369B2B96D50BF1B70238749A27B5F244",
                    nameof(BeforeHeldPutDown), nameof(AfterHeldBoolean));
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.RemoveHeldItem),
                    new[] { typeof(bool), typeof(bool) }, typeof(void), 0x30D5750, 592,
                    "523F661AA197384434CD3E9F83AF9239FC36D5F3104A903B45D671A7D9CA3835",
                    nameof(BeforeHeldRemove), nameof(AfterHeldVoid));
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.DropAll),
                    Type.EmptyTypes, typeof(void), 0x30D5A50, 512,
                    "AF0EF22286282D6B4AD4C69ED61E2E9E2A81E023265FA2E85C728F95A999C1FA",
                    nameof(BeforeHeldDropAll), nameof(AfterHeldVoid));
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.SetInfiniteItemsHackSetting),
                    new[] { typeof(bool) }, typeof(void), 0x30D7430, 16,
                    "B13302ACBD05ABB55827074296CB9CF483D8BB75B6D9ED82B19A8D662593DB49",
                    nameof(BeforeHeldInfinite), nameof(AfterHeldVoid));
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.SetPlaceFullLoadHackSetting),
                    new[] { typeof(bool) }, typeof(void), 0x30D7440, 16,
                    "59AAEFB42060B3F74929DD4D2F7D25597C5C76E6D8291207176E7C6C61E5C634",
                    nameof(BeforeHeldFullLoad), nameof(AfterHeldVoid));
                // These writers get only BlockHeldWriter, with no finalizer, because they are
                // skipped outright while the controller is protected.
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.UpdateBoltEntity),
                    Type.EmptyTypes, typeof(void), 0x30D7140, 448,
                    "6BC4CC4B64CE1757096D989639B1A7B900051A0EA0F2A217B4CCBFB4D1D5549E",
                    nameof(BlockHeldWriter), null);
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.InitSettings),
                    Type.EmptyTypes, typeof(void), 0x30D79D0, 256,
                    "B572548887943133C62863D94B67777D07587B15DC874CD27D93D07F9D4753B0",
                    nameof(BlockHeldWriter), null);
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.Sons_Save_ISaveGameSerializer_TheForest_Items_Special_HeldOnlyItemController_HeldOnlyItemSaveData__OnDeserialize),
                    new[] { typeof(TheForest.Items.Special.HeldOnlyItemController.HeldOnlyItemSaveData) },
                    typeof(void), 0x30D7730, 672,
                    "EF252818640F4D764CE0BBDD87A0192C919BDA10D944EA38B958369CA2CB0B43",
                    nameof(BlockHeldWriter), null);
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.IKnockDownReceiver_OnKnockDownStarted),
                    Type.EmptyTypes, typeof(void), 0x30D7450, 480,
                    "50353D82A381E11D83BEB21EFAAC59883C36E1ED72D2A40CE40ABCA8A534C7AD",
                    nameof(BeforeHeldForcedDrop), nameof(AfterHeldVoid));
                // The two coroutine factories are blocked for protected controllers and return a
                // null enumerator.
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.DelaySetActive),
                    new[] { typeof(GameObject), typeof(bool), typeof(float), typeof(bool) },
                    typeof(Il2CppSystem.Collections.IEnumerator), 0x30D59A0,
                    IntakeFragmentBody,
                    "06EE2A4F9FBDAC9CD81FE550EF478CC29AAFC9F0CC125764B588FF019CC4A1FE",
                    nameof(BlockHeldFactory), null);
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.SpawnDropItemDelayed),
                    new[] { typeof(GameObject), typeof(float), typeof(int) },
                    typeof(Il2CppSystem.Collections.IEnumerator), 0x30D5E00, 288,
                    "0513E2AE3582B8E3884C260BBF357E220B26F5EB951282CBC02D8CC3FA83A085",
                    nameof(BlockHeldFactory), null);
                // The native drop spawn is replaced by BeforeHeldSpawn, which never lets it run
                // for protected controllers.
                Add(type,
                    nameof(TheForest.Items.Special.HeldOnlyItemController.SpawnHeldItemDrop),
                    new[] {
                        typeof(GameObject), typeof(int), typeof(global::Sons.Inventory.ItemInstance)
                    }, typeof(void), 0x30D5F20, 4640,
                    "F91D2D2D66065FB3DB504AB2F1B81D6B9E981D63DE57808C4FFBE5B68EB2D09A",
                    nameof(BeforeHeldSpawn), null);
                // The MoveNext methods of the lift, renderer and spawn coroutines share
                // AfterHeldRoutine as their finalizer.
                Add(typeof(TheForest.Items.Special.HeldOnlyItemController.__c__DisplayClass32_0.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique),
                    nameof(TheForest.Items.Special.HeldOnlyItemController.__c__DisplayClass32_0.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique.MoveNext),
                    Type.EmptyTypes, typeof(bool), 0x30D8510, 1600,
                    "2A809E82D7E39AE507900A3BD85B8A5DA0228BC6D8E13862AC07E05B8F04C238",
                    nameof(BeforeHeldLiftRoutine), nameof(AfterHeldRoutine));
                Add(typeof(TheForest.Items.Special.HeldOnlyItemController._DelaySetActive_d__36),
                    nameof(TheForest.Items.Special.HeldOnlyItemController._DelaySetActive_d__36.MoveNext),
                    Type.EmptyTypes, typeof(bool), 0x30D8B90, 416,
                    "9E5A60D5695837B3477C4419CCFD23FA961267833D487BA3B892326E21E36AAF",
                    nameof(BeforeHeldRendererRoutine), nameof(AfterHeldRoutine));
                Add(typeof(TheForest.Items.Special.HeldOnlyItemController._SpawnDropItemDelayed_d__39),
                    nameof(TheForest.Items.Special.HeldOnlyItemController._SpawnDropItemDelayed_d__39.MoveNext),
                    Type.EmptyTypes, typeof(bool), 0x30D8D70, 528,
                    "4878113CCBE24F238159865EA58753781F6A9EA5C4293991384A26B4810714E9",
                    nameof(BeforeHeldSpawnRoutine), nameof(AfterHeldRoutine));

                // Prefixes use Priority.First so their decision comes before other prefixes.
                // Finalizers use Priority.Last so they see the final outcome.
                harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-player-held-only-authority");
                foreach (var target in targets)
                {
                    harmony.Patch(target.Original,
                        prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement), target.Prefix)
                        { priority = Priority.First },
                        finalizer: target.Finalizer == null ? null :
                            new HarmonyMethod(typeof(PlayerInventoryEnforcement), target.Finalizer)
                            { priority = Priority.Last });
                }
                // This flag is set only after every patch has succeeded.
                _heldHooksInstalled = true;
            }
            catch (Exception exception)
            {
                string rollback = "";
                // The rollback is given the Harmony instance, which is still null if the failure
                // happened during the checks. A rollback failure is appended to the warning rather
                // than thrown.
                try { RollbackInventoryHooks(harmony); }
                catch (Exception rollbackException) { rollback = " Rollback unconfirmed: " + rollbackException.Message; }
                warning?.Invoke("Held-only native gates unavailable: " +
                    exception.Message + rollback);
            }
        }

        /// <summary>
        /// A controller is protected when a source guard is registered for its pointer, or when its
        /// player's inventory ingress is fenced.
        /// </summary>
        private static bool ProtectedHeld(TheForest.Items.Special.HeldOnlyItemController controller)
        {
            if (controller == null) { return false; }
            return HeldSourceGuards.ContainsKey(controller.Pointer) ||
                   PlayerLifecycle.IsInventoryIngressFenced(controller._player, out _);
        }

        /// <summary>
        /// Returning false skips the native writer while the controller is protected.
        /// </summary>
        private static bool BlockHeldWriter(
            TheForest.Items.Special.HeldOnlyItemController __instance)
        { return !ProtectedHeld(__instance); }

        private static bool BlockHeldFactory(
            TheForest.Items.Special.HeldOnlyItemController __instance,
            ref Il2CppSystem.Collections.IEnumerator __result)
        {
            if (!ProtectedHeld(__instance)) { return true; }
            __result = null;
            return false;
        }

        /// <summary>
        /// Decides whether a native held-only call may run. On success it pushes a HeldCall whose
        /// Parent is the previous _heldCall. The prefix hands that call back through __state so a
        /// finalizer can restore the parent.
        /// </summary>
        private static bool BeginHeld(
            TheForest.Items.Special.HeldOnlyItemController controller, HeldHook kind,
            bool runOriginal, bool arguments, out HeldCall call)
        {
            call = null;
            // If an earlier prefix already skipped the original, it stays skipped and nothing is
            // pushed.
            if (!runOriginal) { return false; }
            bool protectedController = ProtectedHeld(controller);
            // Calls from another thread fault the source when the controller is protected and are
            // refused; unprotected calls pass.
            if (Environment.CurrentManagedThreadId != _heldHookThread)
            {
                if (protectedController)
                { _heldOnlySource?.Fault("Held-only writer entered off its game thread."); }
                return !protectedController;
            }
            HeldOnlySource changingPlayer = HeldSourceGuards.TryGetValue(controller.Pointer,
                out var trackedSource)? trackedSource : null;
            // An entry call is the outermost call (no current _heldCall) made while the guarding
            // source still holds its entry permit.
            bool entry = changingPlayer != null && changingPlayer.EntryPermit && _heldCall == null;
            if (protectedController)
            {
                if (changingPlayer == null)
                {
                    // A controller that is fenced but unguarded accepts only calls nested inside a
                    // call on the same controller.
                    if (_heldCall?.Controller?.Pointer != controller.Pointer) { return false; }
                }
                else if (!changingPlayer.Lifetime(true, true) ||
                         changingPlayer.Command == null || !arguments)
                {
                    // A guarded call is refused if the source is dead, has no command, or the
                    // hook's arguments do not match the command.
                    return false;
                }
            }
            if (changingPlayer != null)
            {
                if (entry)
                {
                    // The hook kind must match the command kind. Both Infinite and FullLoad map to
                    // Settings, and ForcedDrop accepts any kind that IsForcedDrop recognizes.
                    var expected = changingPlayer.Command.Kind;
                    if (!(kind == HeldHook.Lift &&
                            expected == PlayerHeldOnlyAuthority.MutationKind.Lift) &&
                        !(kind == HeldHook.PutDown &&
                            expected == PlayerHeldOnlyAuthority.MutationKind.PutDown) &&
                        !(kind == HeldHook.Remove &&
                            expected == PlayerHeldOnlyAuthority.MutationKind.Remove) &&
                        !(kind == HeldHook.DropAll &&
                            expected == PlayerHeldOnlyAuthority.MutationKind.DropAll) &&
                        !(kind == HeldHook.ForcedDrop &&
                            PlayerHeldOnlyAuthority.IsForcedDrop(expected)) &&
                        !((kind == HeldHook.Infinite || kind == HeldHook.FullLoad) &&
                            expected == PlayerHeldOnlyAuthority.MutationKind.Settings))
                    { return false; }
                    // Clearing the permit lets exactly one outermost native call through per
                    // permit.
                    changingPlayer.EntryPermit = false;
                }
                else if (kind == HeldHook.Remove &&
                         _heldCall?.Source == changingPlayer &&
                         (_heldCall.Kind == HeldHook.PutDown ||
                          _heldCall.Kind == HeldHook.DropAll ||
                          _heldCall.Kind == HeldHook.ForcedDrop) &&
                         changingPlayer.RemovalCount <
                         (changingPlayer.Command.Kind == PlayerHeldOnlyAuthority.
                              MutationKind.DropAll || PlayerHeldOnlyAuthority.IsForcedDrop(
                           changingPlayer.Command.Kind)
                             ? changingPlayer.Command.Before.State.Count : 1))
                { }
                else
                {
                    // Only one non-entry call is allowed: a Remove nested directly in a PutDown,
                    // DropAll or ForcedDrop of the same source, up to a limit on RemovalCount. The
                    // limit is the Before count for DropAll and forced drops and 1 otherwise; for
                    // example, a DropAll of 3 allows removals while RemovalCount is 0, 1 or 2.
                    return false;
                }
            }
            // BeforeCount records the held count before the native call runs.
            call = new HeldCall {
                Parent = _heldCall, Controller = controller, Source = changingPlayer,
                Kind = kind, Entry = entry, BeforeCount = controller._heldCount };
            _heldCall = call;
            return true;
        }

        /// <summary>
        /// For a lift, the arguments must match the command's After item id and be the source's
        /// LiftItem with a matching identity. A refused lift returns false natively and is recorded
        /// as intent.
        /// </summary>
        private static bool BeforeHeldLift(
            TheForest.Items.Special.HeldOnlyItemController __instance, int __0,
            global::Sons.Inventory.ItemInstance __1, bool __runOriginal, ref bool __result,
            out HeldCall __state)
        {
            HeldOnlySource source = _heldOnlySource;
            bool run = BeginHeld(__instance, HeldHook.Lift, __runOriginal,
                source?.Command != null && __0 == source.Command.After.State.ItemId &&
                __1?.Pointer == source.LiftItem?.Pointer &&
                source.LiftIdentity?.Matches(__1) == true, out __state);
            if (!run)
            {
                __result = false;
                CaptureHeldIntent(__instance, PlayerHeldOnlyAuthority.MutationKind.Lift,
                    __0, __1, false, false, false, null, -1f, null, null, false);
            }
            return run;
        }
        private static bool BeforeHeldPutDown(
            TheForest.Items.Special.HeldOnlyItemController __instance, bool __0,
            bool __1, bool __2, GameObject __3, int __4, float __5,
            bool __runOriginal, ref bool __result, out HeldCall __state)
        {
            // The expected PutDown shape is a false first flag, a drop flag equal to the command's
            // Drop, a false third flag, no target object, and -1 for both the int and the float.
            bool run = BeginHeld(__instance, HeldHook.PutDown, __runOriginal,
                !__0 && __1 == _heldOnlySource?.Command?.Drop && !__2 &&
                __3 == null && __4 == -1 && __5 == -1f, out __state);
            if (!run)
            {
                __result = false;
                CaptureHeldIntent(__instance, PlayerHeldOnlyAuthority.MutationKind.PutDown,
                    __4, null, __1, __0, __2, __3, __5, null, null, false);
            }
            return run;
        }
        private static bool BeforeHeldRemove(
            TheForest.Items.Special.HeldOnlyItemController __instance, bool __0, bool __1,
            bool __runOriginal, out HeldCall __state)
        {
            // The first Remove flag must be true exactly when this call is nested in a ForcedDrop
            // on the same controller.
            bool forced = _heldCall?.Kind == HeldHook.ForcedDrop &&
                _heldCall.Controller?.Pointer == __instance.Pointer;
            bool run = BeginHeld(__instance, HeldHook.Remove, __runOriginal,
                __0 == forced && __1 == _heldOnlySource?.Command?.Drop, out __state);
            if (!run)
            {
                CaptureHeldIntent(__instance, PlayerHeldOnlyAuthority.MutationKind.Remove,
                    __instance._heldItemId, null, __1, false, __0, null, -1f, null, null,
                    false);
            }
            return run;
        }
        private static bool BeforeHeldDropAll(
            TheForest.Items.Special.HeldOnlyItemController __instance,
            bool __runOriginal, out HeldCall __state)
        {
            // DropAll has no arguments, so the argument check always passes.
            bool run = BeginHeld(__instance, HeldHook.DropAll, __runOriginal, true, out __state);
            if (!run) { CaptureHeldIntent(__instance, PlayerHeldOnlyAuthority.MutationKind.DropAll,
                __instance._heldItemId, null, true, false, false, null, -1f, null, null, false); }
            return run;
        }
        private static bool BeforeHeldForcedDrop(
            TheForest.Items.Special.HeldOnlyItemController __instance,
            bool __runOriginal, out HeldCall __state)
        {
            bool run = BeginHeld(__instance, HeldHook.ForcedDrop, __runOriginal,
                _heldOnlySource?.Command is { } command &&
                PlayerHeldOnlyAuthority.IsForcedDrop(command.Kind), out __state);
            // A refused forced drop on a protected controller is reported to the source as
            // unowned, instead of being recorded as intent.
            if (!run && ProtectedHeld(__instance))
            { _heldOnlySource?.NoteUnownedForcedCallback(__instance); }
            return run;
        }
        private static bool BeforeHeldInfinite(
            TheForest.Items.Special.HeldOnlyItemController __instance, bool __0,
            bool __runOriginal, out HeldCall __state)
        {
            // The flag must equal the InfiniteHack value in the command's After state. A refusal
            // records a Settings intent carrying the requested flag.
            bool run = BeginHeld(__instance, HeldHook.Infinite, __runOriginal,
                __0 == _heldOnlySource?.Command?.After.State.InfiniteHack, out __state);
            if (!run) { CaptureHeldIntent(__instance,
                PlayerHeldOnlyAuthority.MutationKind.Settings, __instance._heldItemId,
                null, false, false, false, null, -1f, __0, null, false); }
            return run;
        }
    }
}
