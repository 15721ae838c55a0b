/*
 * Drives the retained local player rig through the game's own zipline ride and exit on a
 * non-server client. It applies server records for entry, exit and exit motion to the native
 * action, controller and hook objects. The Harmony prefixes and postfixes here let those native
 * methods run only while this instance is applying an approved transition. Entry holds the hook
 * disabled and kinematic so ZiplineLateUpdate can place it from received poses. Exit releases the
 * hook, lets the native exit callback and exit-velocity iterator run, and feeds them the newest
 * server motion until the iterator ends, when exit state is cleared. Install patches ground-mode
 * methods first, then native modes in a separate Harmony instance.
 */
using System;
using System.Reflection;
using RedLoader;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Dortelio.Loader;
using Sons.Animation.Mae;
using Sons.Gameplay;
using Sons.Gui;
using Sons.Gameplay.ZipLines;
using Bolt;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Dortelio.Sons;

public sealed partial class PlayerClientMovement : IDisposable
{
    #region FIELDS
    /// <summary>
    /// Thread that built the instance. Static hooks and DisposeZipline compare the current thread
    /// against it, so zipline state is only touched from that thread.
    /// </summary>
    readonly int _thread = Environment.CurrentManagedThreadId;
    double _fixedTime = double.NaN;
    /// <summary>
    /// -1 cannot equal a Unity frame count, which starts at 0, so it reads as no frame recorded
    /// yet.
    /// </summary>
    int _runPressFrame = -1;
    int _climbAnimationFrame = -1;
    /// <summary>
    /// Collider buffer of 64 slots, allocated once with the instance and reused.
    /// </summary>
    readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> _overlaps = new(64);
    readonly NativePrediction[] _nativePredictions = new NativePrediction[128];
    /// <summary>
    /// Private constructor. The history is keyed by the plan's id and generation plus the bridge's
    /// network id.
    /// </summary>
    PlayerClientMovement(PlayerBridge bridge, RetainedRig rig, PlayerClientCorrectionLimits limits, Func<bool> groundModeAllowed)
    {
        _bridge = bridge;
        _rig = rig;
        _limits = limits;
        _groundModeAllowed = groundModeAllowed;
        _history = new(bridge.Plan.Id, bridge.Plan.Generation, bridge.NetworkId);
    }
    #endregion
    #region ZIPLINE MODES
    /// <summary>
    /// Every precondition must hold or the method throws before any native object is changed:
    /// client side only; the rig is the local player's transform, base and rigidbody; the action is
    /// not already riding; the mode is supported; the controller allows a grab; and the record,
    /// binding and action agree on the connected height offset.
    /// </summary>
    void ApplyZiplineEntry(ZiplineBinding binding, PlayerZiplineRecord record)
    {
        if (_bridge.IsServer || !Same(LocalPlayer.Transform, _rig.Root.transform) ||
            !Same(LocalPlayer.PlayerBase, _rig.Root) || !Same(LocalPlayer.Rigidbody, _rig.Body) ||
            binding.Action.IsOnZipLine || !SupportedMode() ||
            !binding.Controller.PlayerCanGrabZipLine() ||
            record.ConnectedHeightOffset != binding.ConnectedHeightOffset ||
            binding.Action._connectedHeightOffset != binding.ConnectedHeightOffset)
            throw new InvalidOperationException("Zipline entry is not on the original source rig.");
        binding.Identity = record.Identity;
        binding.Controller.ShowUI(false);
        Transform connection = binding.Controller._connectionPoint;
        Vector3 connectionPosition = connection.position;
        Quaternion connectionRotation = connection.rotation;
        // The shared connection point is moved to the server's rider pose only for the
        // EnterZipLineMode call, and finally restores it even if the call throws. Example:
        // position (10,20,30), identity rotation, rider local (0,-2,0) and offset 1.5 put it at
        // (10,16.5,30).
        try
        {
            connection.SetPositionAndRotation(record.Position + record.Rotation *
                record.RiderLocalPosition - Vector3.up * binding.ConnectedHeightOffset,
                record.Rotation * record.RiderLocalRotation);
            binding.Action.EnterZipLineMode(connection, binding.Controller);
        }
        finally { connection.SetPositionAndRotation(connectionPosition, connectionRotation); }
        // The record's identity picks which anchor is the destination, so both peers ride toward
        // the same end.
        ZipLineAnchor destination = record.Identity.DestinationIsAnchorA ?
            binding.Controller._anchorA : binding.Controller._anchorB;
        binding.Hook = binding.Controller.CreateAndAttachToHook(_rig.Root.transform, destination,
            false, true, 0f);
        // A fresh hook must be alive, with a rigidbody and an unattached entity, and must have no
        // OnDetached handler yet. Otherwise the exit callback would not belong to this binding.
        if (!Alive(binding.Hook) || !Alive(binding.Hook._rigidbody) ||
            !Alive(binding.Hook.entity) || binding.Hook.entity.isAttached ||
            binding.Hook.OnDetached != null)
            throw new InvalidOperationException(
                "Native source hook creation or callback custody changed.");
        // IsRetainedZiplineParent compares this id, so a destroyed and recreated hook is not
        // accepted as the parent.
        binding.HookInstance = binding.Hook.GetInstanceID();
        // A disabled, kinematic hook is moved only by ApplyZiplinePose, which throws unless the
        // hook is in exactly this state.
        binding.Hook.enabled = false;
        binding.Hook._rigidbody.isKinematic = true;
        // Builds an Il2Cpp Action<ZiplineHook> bound to this action's ExitZipLineMode. It then
        // checks the target pointer and method name, so the hook's detach calls back into exactly
        // this action.
        var method = binding.Action.GetIl2CppType().GetMethod("ExitZipLineMode");
        binding.Detached = Il2CppSystem.Delegate.CreateDelegate(
            Il2CppType.Of<Il2CppSystem.Action<ZiplineHook>>(), binding.Action,
            method).Cast<Il2CppSystem.Action<ZiplineHook>>();
        if ((nint?)binding.Detached?.Target?.Pointer != binding.Action.Pointer ||
            binding.Detached.Method?.Name != "ExitZipLineMode")
            throw new InvalidOperationException(
                "Native source exit callback could not bind the exact action.");
        binding.Hook.OnDetached = binding.Detached;
        binding.DetachRequested = binding.Hook.OnDetachRequested?.Pointer ??
            IntPtr.Zero;
        // The rider keeps the server's local offset under the hook, and the hook itself is then
        // placed at the record's world pose.
        binding.LocalPosition = record.RiderLocalPosition;
        binding.LocalRotation = record.RiderLocalRotation;
        _rig.Root.transform.localPosition = binding.LocalPosition;
        _rig.Root.transform.localRotation = binding.LocalRotation;
        ApplyZiplinePose(binding, record.Position, record.Rotation);
    }
    void ApplyZiplineExit(ZiplineBinding binding, PlayerZiplineRecord record)
    {
        // Only the binding that owns both this rig and the record's identity may exit.
        if (!binding.Matches(_rig, binding.Key) || binding.Identity != record.Identity)
            throw new InvalidOperationException(
                "Zipline exit does not own this exact source/server hook pair.");
        // Exit state is reset before the native detach. The check after DetachRiderFromHook needs
        // AfterZiplineExit to have set _ziplineExitCallback during that call.
        _ziplineExitReceipt = record;
        _ziplineExitCallback = _ziplineExitCompleted = false;
        _ziplineExitRoutine = null;
        _ziplineExitMotionSequence = _ziplineExitForceSequence = 0;
        _ziplineLatestExitMotion = null;
        // The proposal is kept so ZiplineLateUpdate can keep reading exit motion after _transition
        // is cleared.
        _ziplineExitProposal = _transition.Proposal;
        ZiplineHook hook = binding.Hook;
        // The hook gets the server's reached flag and velocity, and becomes dynamic, before the
        // native detach reads them. BeforeZiplineExitVelocity later requires the iterator's exit
        // velocity to equal record.Velocity exactly.
        hook.HasReachedDestination = record.ReachedDestination;
        hook._rigidbody.isKinematic = false;
        hook._rigidbody.velocity = record.Velocity;
        binding.Controller.DetachRiderFromHook(_rig.Root.transform);
        // After detach, the callback must have fired, the action must be off the zipline and the
        // root must be unparented. Only then is the body snapped to the server pose.
        if (_ziplineExitCallback == false || binding.Action.IsOnZipLine ||
            _rig.Root.transform.parent != null)
            throw new InvalidOperationException(
                "Native zipline detach did not complete its original source callback.");
        _rig.Body.position = record.Position;
        _rig.Body.rotation = record.Rotation;
    }
    void ApplyZiplineExitMotion(NativeActionTransition transition)
    {
        // Older and duplicate motion records are ignored. For example, with 4 already applied, a
        // record with sequence 4 returns and 5 is applied.
        if (!_bridge.TryReadZiplineExitMotion(transition.Proposal, out var record) ||
            record.MotionSequence <= _ziplineExitMotionSequence) return;
        // The motion must belong to the same exit identity and exit sequence as the receipt and
        // still target a detached, non-kinematic body. Any mismatch stops the session instead of
        // moving the body.
        if (!this._ziplineExitReceipt.HasValue ||
            record.Identity != this._ziplineExitReceipt.Value.Identity ||
            record.ExitSequence != this._ziplineExitReceipt.Value.ExitSequence ||
            !RetainedTargetCurrent(true) || _rig.Root.transform.parent != null ||
            _rig.Body.isKinematic)
        { Stop("Zipline exit projection lost its exact detached source body."); return; }
        _rig.Body.position = record.Position;
        _rig.Body.rotation = record.Rotation;
        _rig.Body.velocity = record.Velocity;
        _rig.Root.transform.SetPositionAndRotation(record.Position, record.Rotation);
        _ziplineExitMotionSequence = record.MotionSequence;
        // Kept for BeforeZiplineExitVelocity, which copies its exit-force values into the native
        // iterator.
        _ziplineLatestExitMotion = record;
    }
    /// <summary>
    /// True only after the approved exit callback has fired and the retained exit-velocity iterator
    /// still belongs to this action, and once the bridge has committed ground mode for the
    /// receipt's exit sequence. It lets the iterator keep running after the exit transition object
    /// has gone.
    /// </summary>
    static bool IsRetainedZiplineExit(FirstPersonCharacter character)
    {
        var owner = _active;
        return owner != null && !owner._disposed && owner._ziplineEnabled &&
            Environment.CurrentManagedThreadId == owner._thread &&
            Same(character, owner._rig.Character) &&
            owner._zipline != null && owner._ziplineExitReceipt.HasValue &&
            owner._zipline.Identity == owner._ziplineExitReceipt.Value.Identity &&
            owner._ziplineExitCallback && owner._ziplineExitRoutine != null &&
            !owner._ziplineExitRoutine.WasCollected &&
            Same(owner._ziplineExitRoutine.__4__this, owner._zipline.Action) &&
            owner.OwnsAction(owner._zipline.Action) && !owner._zipline.Action.IsOnZipLine &&
            owner._bridge.IsCommittedMovementMode(PlayerClientMovement.NativeModeKey.Ground(
                owner._ziplineExitReceipt.Value.ExitSequence));
    }
    void ZiplineLateUpdate()
    {
        // A disposed instance tears down zipline hooks on its next late update.
        if (_disposed) { DisposeZipline(); return; }
        if (!_ziplineEnabled || !_activated || _zipline == null ||
            Time.inFixedTimeStep || CartMigrationHeld)
            return;
        try
        {
            // Exit phase with no transition pending: only the newest motion is kept, and once the
            // iterator reports completion every zipline and exit field is cleared together.
            if (_ziplineExitReceipt.HasValue && _transition == null)
            {
                if (_bridge.TryReadZiplineExitMotion(_ziplineExitProposal, out var motion) &&
                    (!_ziplineLatestExitMotion.HasValue ||
                     _ziplineLatestExitMotion.Value.MotionSequence < motion.MotionSequence))
                    _ziplineLatestExitMotion = motion;
                if (_ziplineExitCompleted)
                { _zipline = null; _ziplineLatestExitMotion = _ziplineExitReceipt = null;
                    _ziplineExitRoutine = null; _ziplineExitProposal = default;
                    _ziplineExitCallback = _ziplineExitCompleted = false;
                    _ziplineExitMotionSequence = _ziplineExitForceSequence = 0; }
                return;
            }
            // Riding phase runs only when no transition is pending and the native mode is still
            // this binding.
            if (_transition != null || _nativeMode?.Zipline != _zipline) return;
            if (!Current(true)) { Stop("Zipline source hook/action lifetime changed."); return; }
            // A terminal for this identity from the server turns into a queued exit instead of
            // further pose updates.
            if (_bridge.HasZiplineTerminal(_zipline.Identity)) { QueueZiplineExit(); return; }
            ReceiveNativeState();
            // Re-checked after ReceiveNativeState so a session ended during it is not touched
            // further.
            if (_disposed) return;
            var state = _nativeState;
            if (state.Motion.Sequence != 0)
            {
                // The received state is consumed once. It must match the binding key and a
                // prediction still held for its input sequence, or the session stops.
                _nativeState = default;
                if (state.Key != _zipline.Key ||
                    FindNativePrediction(state.Motion.InputSequence) < 0)
                { Stop("Zipline pose lost its exact sent-input correlation."); return; }
                ApplyZiplinePose(_zipline, state.Motion.Position, state.Motion.Rotation);
                RetireNativePredictions(state.Motion);
            }
            // While riding, a prediction is recorded with zero input at the hook's current pose on
            // each late update that gets this far.
            NativeInput input = CaptureNativeInput(Vector2.zero, false, false, false, 0);
            RecordNativePrediction(input, _zipline.Hook.transform.position,
                _zipline.Hook.transform.rotation, Vector3.zero);
        }
        catch (Exception exception)
        { Stop("Zipline source projection failed (" + exception.GetType().Name + ")."); }
    }
    /// <summary>
    /// Writes both the rigidbody and the transform, so the hook's transform matches the new pose
    /// without waiting for a physics sync. Non-finite positions, non-unit rotations or a hook that
    /// is not held disabled and kinematic throw.
    /// </summary>
    static void ApplyZiplinePose(ZiplineBinding binding, Vector3 position, Quaternion rotation)
    {
        if (!Finite(position) || !UnitRotation(rotation) || !Alive(binding.Hook) ||
            binding.Hook.enabled || !Alive(binding.Hook._rigidbody) ||
            !binding.Hook._rigidbody.isKinematic)
            throw new InvalidOperationException("Zipline projection lost its held native source hook.");
        binding.Hook._rigidbody.position = position;
        binding.Hook._rigidbody.rotation = rotation;
        binding.Hook.transform.SetPositionAndRotation(position, rotation);
    }
    /// <summary>
    /// Static test for whether a parent transform is the retained hook carrying the retained root.
    /// The stored instance id must match, and the hook must still name the root as its rider.
    /// </summary>
    static bool IsRetainedZiplineParent(Transform root, Transform parent)
    {
        var owner = _active;
        var binding = owner?._zipline;
        return owner != null && !owner._disposed &&
            Environment.CurrentManagedThreadId == owner._thread &&
            owner._ziplineEnabled && binding != null &&
            Same(root, owner._rig.Root.transform) && Alive(binding.Hook) &&
            binding.Hook.GetInstanceID() == binding.HookInstance &&
            Same(parent, binding.Hook.transform) &&
            Same(binding.Hook.RiderTransform, root);
    }
    void DisposeZipline()
    {
        // Clearing _ziplineEnabled first makes a second call return early, whether it comes from
        // Retired or from the late update.
        if (!_ziplineEnabled || Environment.CurrentManagedThreadId != _thread) return;
        _ziplineEnabled = false;
        GlobalEvents.OnLateUpdate.Unsubscribe(ZiplineLateUpdate);
        _bridge.Retired -= DisposeZipline;
        if (_zipline == null) return;
        try
        {
            // The hook and the body are left kinematic so nothing keeps simulating after the
            // session stops.
            if (Alive(_zipline.Hook))
            {
                _zipline.Hook.enabled = false;
                if (Alive(_zipline.Hook._rigidbody)) _zipline.Hook._rigidbody.isKinematic = true;
            }
            if (Alive(_rig.Body)) _rig.Body.isKinematic = true;
        }
        catch (Exception)
        {
            // Source-object teardown is safe to ignore during transition cleanup.
        }
    }
    /// <summary>
    /// Each patch uses Priority.Last so these prefixes run after others and see their
    /// __runOriginal. Any missing or static target throws, which fails the caller's installation.
    /// </summary>
    static void InstallZiplineActions(Harmony harmony)
    {
        PatchSource(typeof(ZipLineController),
            "OnActivateZipLine", new[] { typeof(InputAction.CallbackContext) },
            prefix: nameof(BeforeZiplineActivation));
        PatchSource(typeof(PlayerZipLineAction), "EnterZipLineMode",
            new[] { typeof(Transform), typeof(ZipLineController) },
            prefix: nameof(BeforeZiplineEntry));
        PatchSource(typeof(PlayerZipLineAction), "DetachFromZipLine",
            new[] { typeof(InputAction.CallbackContext) },
            prefix: nameof(BeforeZiplineDetachInput));
        PatchSource(typeof(ZipLineController), "DetachRiderFromHook", new[] { typeof(Transform) },
            prefix: nameof(BeforeZiplineControllerDetach));
        PatchSource(typeof(PlayerZipLineAction), "ExitZipLineMode",
            new[] { typeof(ZiplineHook) }, prefix: nameof(BeforeZiplineExit),
            postfix: nameof(AfterZiplineExit));
        PatchSource(typeof(ZiplineHook), "LateUpdate", Type.EmptyTypes,
            prefix: nameof(BeforeSourceZiplineLate));
        // The exit-velocity coroutine's MoveNext must be an instance method returning bool,
        // because the postfix reads its result as the iterator's completion.
        var routine = AccessTools.DeclaredMethod(
            typeof(PlayerZipLineAction._PreserveExitVelocity_d__17), "MoveNext", Type.EmptyTypes);
        if (routine == null || routine.ReturnType != typeof(bool) || routine.IsStatic)
            throw new MissingMethodException("Native zipline exit-velocity completion is unavailable.");
        harmony.Patch(routine,
            prefix: new HarmonyMethod(typeof(PlayerClientMovement),
                nameof(BeforeZiplineExitVelocity)) { priority = Priority.Last },
            postfix: new HarmonyMethod(typeof(PlayerClientMovement),
                nameof(AfterZiplineExitVelocity)) { priority = Priority.Last });

        // Resolves a declared instance method by its exact argument types and patches it. A
        // postfix is added only when one is named.
        void PatchSource(Type type, string name, Type[] arguments, string prefix, string postfix = null)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, arguments);
            if (method == null || method.IsStatic)
                throw new MissingMethodException(type.FullName, name);
            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(PlayerClientMovement), prefix) { priority = Priority.Last },
                postfix: postfix == null ? null :
                    new HarmonyMethod(typeof(PlayerClientMovement), postfix) { priority = Priority.Last });
        }
    }
    /// <summary>
    /// Returns the active instance only while it is activated with zipline enabled, is not the
    /// server, and runs on the hook thread with the rig as the local player. Null means the hooks
    /// leave native code unchanged.
    /// </summary>
    static PlayerClientMovement ZiplineSource()
    {
        var owner = _active;
        return owner != null && !owner._disposed && owner._activated &&
            owner._ziplineEnabled && !owner._bridge.IsServer &&
            Environment.CurrentManagedThreadId == _hookThread &&
            Same(LocalPlayer.Transform, owner._rig.Root.transform) ? owner : null;
    }
    static bool BeforeZiplineActivation(ZipLineController __instance, bool __runOriginal)
    {
        // A false __runOriginal means an earlier prefix already skipped the method, so it stays
        // skipped.
        if (!__runOriginal) return false;
        var owner = ZiplineSource();
        if (owner == null) return true;
        if (owner.CartMigrationHeld) return false;
        try
        {
            // With an item held in hand, native activation runs normally. Otherwise the grab
            // becomes a queued entry request and the native grab is suppressed, also when capture
            // fails.
            if (LocalPlayer.Inventory.HeldOnlyItemController is not null) return true;
            owner.QueueZiplineEntry(__instance);
        }
        catch (Exception exception)
        { owner.Stop("Zipline input capture failed (" + exception.GetType().Name + ")."); }
        return false;
    }
    static bool BeforeZiplineEntry(PlayerZipLineAction __instance, Transform __0,
        ZipLineController __1, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        var owner = ZiplineSource();
        if (owner == null || !owner.OwnsAction(__instance)) return true;
        // EnterZipLineMode on an owned action runs only during this instance's applied entry for
        // the same action and controller. Even then, it runs only with the controller's connection
        // point as ApplyZiplineEntry passes it.
        if (!owner.CartMigrationHeld && owner._applyingZipline &&
            owner._transition?.Entering == true && Same(owner._zipline?.Action, __instance) &&
            Same(owner._zipline?.Controller, __1))
            return Same(__0, __1._connectionPoint);
        return false;
    }
    static bool BeforeZiplineDetachInput(PlayerZipLineAction __instance,
        InputAction.CallbackContext __0, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        var owner = ZiplineSource();
        if (owner == null || !owner.OwnsAction(__instance)) return true;
        if (owner.CartMigrationHeld) return false;
        // Only the performed phase of the input requests an exit. Native detach on an owned action
        // is always suppressed.
        try { if (__0.performed && Same(owner._zipline?.Action, __instance)) owner.QueueZiplineExit(); }
        catch (Exception exception)
        { owner.Stop("Zipline detach capture failed (" + exception.GetType().Name + ")."); }
        return false;
    }
    static bool BeforeZiplineControllerDetach(ZipLineController __instance,
        Transform __0, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        var owner = ZiplineSource();
        if (owner == null || !Same(__0, owner._rig.Root.transform)) return true;
        // For this rig, detach from a different controller is suppressed outright.
        if (owner.CartMigrationHeld || !Same(__instance, owner._zipline?.Controller))
            return false;
        // The native detach passes only while ApplyZiplineExit is running with a receipt.
        if (owner._applyingZipline && owner._transition?.Entering == false &&
            owner._ziplineExitReceipt.HasValue)
            return true;
        // Native auto-cancel/source misuse is not accepted as a server exit.
        owner.QueueZiplineExit();
        return false;
    }
    static bool BeforeZiplineExit(PlayerZipLineAction __instance, ZiplineHook __0,
        bool __runOriginal)
    {
        if (!__runOriginal) return false;
        var owner = ZiplineSource();
        if (owner == null || !owner.OwnsAction(__instance)) return true;
        // ExitZipLineMode may run once per exit, during the applied exit for the same action, hook
        // and identity. A second call or any other call stops the session.
        if (!owner.CartMigrationHeld && owner._applyingZipline &&
            owner._transition?.Entering == false && Same(owner._zipline?.Action, __instance) &&
            Same(owner._zipline?.Hook, __0) &&
            owner._ziplineExitReceipt?.Identity == owner._zipline.Identity &&
            !owner._ziplineExitCallback)
            return true;
        owner.Stop("Zipline exit callback arrived outside its exact approved source detach.");
        return false;
    }
    static void AfterZiplineExit(PlayerZipLineAction __instance, ZiplineHook __0,
        bool __runOriginal)
    {
        var owner = ZiplineSource();
        // Postfixes run even when the original was skipped, so the callback counts only if it ran
        // and the action left the zipline.
        if (owner == null || !owner._applyingZipline || !Same(owner._zipline?.Action, __instance) ||
            !Same(owner._zipline?.Hook, __0)) return;
        if (!__runOriginal || __instance.IsOnZipLine)
        { owner.Stop("The approved native zipline callback did not finish."); return; }
        owner._ziplineExitCallback = true;
    }
    static bool BeforeSourceZiplineLate(ZiplineHook __instance, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        var owner = ZiplineSource();
        // The native hook LateUpdate is skipped for the retained hook only, so it cannot move the
        // hook away from the server pose. Other hooks run.
        return owner == null || !Same(owner._zipline?.Hook, __instance);
    }
    static bool BeforeZiplineExitVelocity(
        PlayerZipLineAction._PreserveExitVelocity_d__17 __instance, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        var owner = ZiplineSource();
        if (owner == null || !Same(__instance.__4__this, owner._zipline?.Action)) return true;
        // The iterator may start or continue only with a receipt. It also needs an exit transition
        // in progress or a retained exit that IsRetainedZiplineExit confirms.
        if (!owner._ziplineExitReceipt.HasValue ||
            owner._transition?.Entering != false && !IsRetainedZiplineExit(owner._rig.Character))
        { owner.Stop("Zipline exit velocity started outside its approved source transaction."); return false; }
        // The first call is accepted only while applying the exit and with an exit velocity
        // exactly equal to the receipt. That iterator is then the only one allowed.
        if (owner._ziplineExitRoutine == null)
        {
            if (!owner._applyingZipline || !Exact(__instance.exitVelocity,
                    owner._ziplineExitReceipt.Value.Velocity))
            { owner.Stop("Zipline exit velocity does not match the authenticated server receipt."); return false; }
            owner._ziplineExitRoutine = __instance;
        }
        if (owner._ziplineExitRoutine.Pointer != __instance.Pointer)
        { owner.Stop("A second zipline exit iterator attempted to replace the retained callback."); return false; }
        // Each newer motion is applied at most once. Its elapsed time never moves the iterator
        // backwards: with the iterator at 0.3, an active force at 0.5 sets 0.5, but 0.2 leaves it
        // unchanged. The sequence is still recorded in both cases.
        if (__instance.__1__state == 1 && owner._ziplineLatestExitMotion.HasValue &&
            owner._ziplineLatestExitMotion.Value.MotionSequence > owner._ziplineExitForceSequence)
        {
            var motion = owner._ziplineLatestExitMotion.Value;
            if (!motion.ExitForceActive || motion.ExitElapsed >= __instance._t_5__2)
            {
                // An inactive force sets the iterator's time to 1.
                __instance._t_5__2 = motion.ExitForceActive ? motion.ExitElapsed : 1;
                __instance._force_5__3 = motion.ExitMultiplier;
                __instance.__4__this._exitForce = motion.ExitForce;
            }
            owner._ziplineExitForceSequence = motion.MotionSequence;
        }
        return true;
    }
    static void AfterZiplineExitVelocity(
        PlayerZipLineAction._PreserveExitVelocity_d__17 __instance, bool __result,
        bool __runOriginal)
    {
        var owner = ZiplineSource();
        if (owner == null || owner._ziplineExitRoutine?.Pointer != __instance.Pointer) return;
        if (!__runOriginal) { owner.Stop("The native zipline exit iterator was suppressed."); return; }
        // A false MoveNext means the iterator finished. ZiplineLateUpdate then clears the exit
        // state.
        if (!__result) owner._ziplineExitCompleted = true;
    }
    #endregion
    #region PUBLIC API
    public bool IsDisposed => _disposed;
    public bool TryEnableSwimming(out string detail)
    {
        // The detail starts as guidance for the failure case and is replaced only on success.
        detail = "Enable swimming outside a physics step while the exact retained rig is on dry ground.";
        // Refused off the owner thread, when disposed or blocked, inside or awaiting physics, or
        // when the rig is not current. An activated session must also be in ground mode.
        if (Environment.CurrentManagedThreadId != _thread || _disposed ||
            LifeMovementBlocked || _insideFixed || _awaitingPhysics ||
            Time.inFixedTimeStep || !RetainedTargetCurrent(true) ||
            (_activated && (!Current(false) || !_rig.GroundMode())))
            return false;
        _swimmingAllowed = true;
        detail = "Native swimming prediction and mode-aware history enabled; server simulation remains authoritative.";
        return true;
    }
    /// <summary>
    /// Prepared and active are exclusive, and both are false once disposed.
    /// </summary>
    public bool IsPrepared => !_disposed && !_activated;
    public bool IsActive => !_disposed && _activated;
    public string StopReason { get; private set; }
    #endregion
    #region INSTALL
    internal static void Install(HarmonySupportSnapshot support, Action<string> warning)
    {
        // The flag is set before any work, so a failed install is never retried.
        if (_installAttempted) return;
        _installAttempted = true;
        if (support?.SafeForHarmonyPatches != true || !GameBuild.IsRecognized) return;
        Harmony ground = null;
        try
        {
            // The hook thread is recorded first. ZiplineSource compares against it from every
            // hook.
            _hookThread = Environment.CurrentManagedThreadId;
            ground = new("com.solmerel.sotf.endnightloader.sons-player-client-movement");
            MethodInfo fixedUpdate = AccessTools.DeclaredMethod(
                typeof(FirstPersonCharacter), nameof(FirstPersonCharacter.FixedUpdate), Type.EmptyTypes);
            MethodInfo targetVelocity = AccessTools.DeclaredMethod(
                typeof(FirstPersonCharacter), nameof(FirstPersonCharacter.GetTargetVelocity), Type.EmptyTypes);
            MethodInfo jump = AccessTools.DeclaredMethod(typeof(FirstPersonCharacter),
                nameof(FirstPersonCharacter.OnJumpInput), new[] { typeof(bool) });
            MethodInfo swimmingJump = AccessTools.DeclaredMethod(
                typeof(FirstPersonCharacter), "HandleSwimmingJumpInput",
                new[] { typeof(bool) });
            // All four FirstPersonCharacter methods must exist as instance methods with the
            // expected return types before anything is patched.
            if (fixedUpdate == null || fixedUpdate.IsStatic ||
                fixedUpdate.ReturnType != typeof(void) || targetVelocity == null ||
                targetVelocity.IsStatic || targetVelocity.ReturnType != typeof(Vector3) ||
                jump == null || jump.IsStatic || jump.ReturnType != typeof(void) ||
                swimmingJump == null || swimmingJump.IsStatic ||
                swimmingJump.ReturnType != typeof(void))
                throw new MissingMethodException("Recognized FPC sampling methods are unavailable.");
            ground.Patch(fixedUpdate, prefix: new(typeof(PlayerClientMovement),
                nameof(BeforeFixed)) { priority = Priority.Last },
                postfix: new(typeof(PlayerClientMovement), nameof(AfterFixed)) { priority = Priority.Last });
            ground.Patch(targetVelocity, postfix: new(typeof(PlayerClientMovement),
                nameof(AfterTargetVelocity)) { priority = Priority.Last });
            ground.Patch(jump, postfix: new(typeof(PlayerClientMovement),
                nameof(AfterJumpInput)) { priority = Priority.Last });
            ground.Patch(swimmingJump, prefix: new(typeof(PlayerClientMovement),
                nameof(BeforeSwimmingJump)) { priority = Priority.Last },
                postfix: new(typeof(PlayerClientMovement), nameof(AfterSwimmingJump)) { priority = Priority.Last });
            InstallRunInput(ground);
            _installed = true;
        }
        catch (Exception exception)
        {
            // Errors while unpatching are swallowed so the warning is still reported.
            try { ground?.UnpatchSelf(); } catch (Exception) { }
            warning?.Invoke("Retained player movement hooks unavailable (" + exception.GetType().Name + ").");
        }
        // Native modes are attempted only after the ground patches succeed.
        if (!_installed) return;

        // Native modes have a second, independent transaction. A failed installation
        // leaves the enforced ground mode available rather than disabling movement.
        Harmony natives = null;
        try
        {
            natives = new("com.solmerel.sotf.endnightloader.sons-player-client-native-movement");
            InstallNativeModes(natives);
        }
        catch (Exception exception)
        {
            // Only the native-mode flag is cleared, so the ground patches stay installed.
            _nativeModesInstalled = false;
            try { natives?.UnpatchSelf(); } catch (Exception) { }
            warning?.Invoke("Retained native-mode movement hooks unavailable (" +
                exception.GetType().Name + ").");
        }
    }
    #endregion
}
