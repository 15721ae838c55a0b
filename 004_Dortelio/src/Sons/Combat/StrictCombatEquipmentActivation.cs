/*
 * Runs one activation of a prepared weapon clone as a strict state machine that works on a single
 * thread. TryCapture checks that the reservation is untouched and hands it to the weapon hooks.
 * TryActivate disables the controller, then activates the root and then the clone; the enable and
 * load callbacks fired meanwhile must open and close brackets in a fixed order through
 * TryEnterEnable/EndEnable and TryEnterLoad/EndLoad. After that, TryEnableController and
 * TryEnterUpdate/EndUpdate gate normal running, and Retire, TryRelease and IsReferenceReleased
 * tear the activation down. Nearly every step calls RequireCurrent, and a mismatch makes Fail mark
 * the activation uncertain and retire both the reservation and the source life.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Weapon;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Dortelio.Sons.Combat;

/// <summary>
/// Its state flags only move forward: each of activation, controller enable, disable and release
/// can be tried once, and once the activation is uncertain it stays that way.
/// </summary>
internal sealed class StrictCombatEquipmentActivation
{
    private readonly StrictCombatPreparedEquipment _reservation;
    private readonly Action _requireOperation;
    private readonly Func<bool> _canRelease;
    /// <summary>
    /// Managed thread id at capture; every entry point compares it through OnThread before touching
    /// state.
    /// </summary>
    private readonly int _thread;
    private readonly GameObject _root;
    private readonly GameObject _clone;
    private readonly Transform _parent;
    /// <summary>
    /// Controller enabled state at capture; RequireCurrent expects the controller to keep this
    /// value until TryActivate disables it.
    /// </summary>
    private readonly bool _controllerWasEnabled;
    /// <summary>
    /// Handle and operation of the renderer's instantiate operation, taken on first sight by
    /// RetainOperation; _version is the handle version at that moment.
    /// </summary>
    private AsyncOperationHandle<GameObject> _handle;
    private AsyncOperationBase<GameObject> _operation;
    /// <summary>
    /// Result object read just before Addressables.Release, so IsReferenceReleased can later
    /// confirm it was destroyed.
    /// </summary>
    private GameObject _releasedResult;
    private int _version;
    private int _frame;
    /// <summary>
    /// Nesting depths of the enable and load brackets: a derived enter moves 0 to 1, then the
    /// nested base enter moves 1 to 2, and each End call steps back down.
    /// </summary>
    private int _enableDepth;
    private int _loadDepth;
    /// <summary>
    /// Owner snapshot revision recorded by BeginFrame; RequireCurrent fails if it differs.
    /// </summary>
    private ulong _revision;
    private bool _activateAttempted;
    private bool _controllerDisabled;
    private bool _rootActive;
    private bool _cloneActive;
    private bool _activating;
    private bool _activated;
    private bool _derivedEnableSeen;
    private bool _baseEnableSeen;
    private bool _retiring;
    private bool _releaseAttempted;
    private bool _releaseReturned;
    private bool _releaseUncertain;
    private bool _uncertain;
    private bool _enableControllerAttempted;
    private bool _controllerEnabled;
    private bool _updating;
    private bool _disableAttempted;

    private StrictCombatEquipmentActivation(
        StrictCombatPreparedEquipment reservation,
        Action requireOperation,
        Func<bool> canRelease)
    {
        _reservation = reservation;
        _requireOperation = requireOperation;
        _canRelease = canRelease;
        _thread = Environment.CurrentManagedThreadId;
        _root = reservation.Stage.Root;
        _clone = reservation.ItemObject;
        // The root's parent is captured so that RequireCurrent can detect the root being
        // reparented.
        _parent = _root.transform.parent;
        Renderer = reservation.Controller.GetComponent<global::Sons.Items.Core.ItemRenderable>();
        _controllerWasEnabled = reservation.Controller.enabled;
    }

    internal global::Sons.Items.Core.ItemRenderable Renderer { get; }
    internal RangedWeaponController Controller => _reservation.Controller;
    internal bool IsActive => _activated && !_retiring && !_uncertain;
    internal bool IsRetiring => _retiring;
    internal bool IsUncertain => _uncertain;
    internal bool ReleaseAttempted => _releaseAttempted;

    /// <summary>
    /// Returns false with a null activation on any rejected or thrown check.
    /// </summary>
    internal static bool TryCapture(
        StrictCombatPreparedEquipment reservation,
        Action requireOperation,
        Func<bool> canRelease,
        out StrictCombatEquipmentActivation activation)
    {
        activation = null;
        try
        {
            if (reservation == null || requireOperation == null || canRelease == null ||
                !reservation.IsCurrentPreparation || !reservation.Stage.IsCurrent())
            {
                return false;
            }

            requireOperation();
            var candidate = new StrictCombatEquipmentActivation(
                reservation, requireOperation, canRelease);
            candidate.BeginFrame();
            candidate.RequireCurrent();
            // Only an untouched preparation is accepted: controller and renderer enabled, no
            // instantiate operation or cached loaded object yet, and controller not initialised.
            if (!candidate._controllerWasEnabled || !candidate.Renderer.enabled ||
                candidate.ReadOperation(out _, out _) != null ||
                candidate.Renderer._cachedLoadedObject is not null ||
                reservation.Controller._isInitialised)
            {
                return false;
            }

            // The candidate goes to the weapon hooks only after every check has passed; if the
            // hooks decline, nothing is returned.
            if (!StrictCombatWeaponHooks.TryOwnEquipmentActivation(candidate))
            {
                return false;
            }
            activation = candidate;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Only one attempt is allowed; a failure after it starts calls Fail, so the activation cannot
    /// be retried.
    /// </summary>
    internal bool TryActivate()
    {
        if (!OnThread || _activateAttempted || _retiring || _uncertain)
        {
            return false;
        }

        try
        {
            BeginFrame();
            RequireCurrent();
            // Set before the first change, so the catch block knows state may have been altered.
            _activateAttempted = true;
            _reservation.Controller.enabled = false;
            // This flag makes RequireCurrent expect the controller to be disabled from here on.
            _controllerDisabled = true;
            RequireCurrent();
            // Flags are set before SetActive because callbacks fired inside SetActive run
            // RequireCurrent, which compares activeSelf and activeInHierarchy with these flags.
            _rootActive = true;
            _root.SetActive(true);
            RequireCurrent();
            _cloneActive = true;
            // TryEnterEnable accepts calls only while this is true, that is, only during the
            // clone's SetActive.
            _activating = true;
            try
            {
                _clone.SetActive(true);
            }
            finally
            {
                _activating = false;
            }
            RequireCurrent();
            // Both the derived and the base enable callbacks must have run, and every enable and
            // load bracket must be closed again.
            Require(_derivedEnableSeen && _baseEnableSeen && _enableDepth == 0 && _loadDepth == 0);
            // By now the renderer must have started its instantiate operation, and this activation
            // takes ownership of it.
            RetainOperation(required: true);
            RequireCurrent();
            _activated = true;
            return true;
        }
        catch (Exception)
        {
            if (_activateAttempted)
            {
                Fail();
            }
            return false;
        }
    }

    /// <summary>
    /// One attempt; the controller must have been initialised during activation, and the handoff
    /// must be committed for this reservation before and after enabling.
    /// </summary>
    internal bool TryEnableController(StrictCombatEquipmentHandoff handoff)
    {
        if (!OnThread || !IsActive || _enableControllerAttempted || handoff == null)
        {
            return false;
        }

        try
        {
            BeginFrame();
            RequireCurrent();
            Require(handoff.IsCommittedFor(_reservation) && handoff.ReferencesCurrent() &&
                    _reservation.Controller._isInitialised);
            _enableControllerAttempted = true;
            // Set before enabling so that RequireCurrent, which runs next, expects enabled ==
            // true.
            _controllerEnabled = true;
            _reservation.Controller.enabled = true;
            RequireCurrent();
            Require(handoff.IsCommittedFor(_reservation) && handoff.ReferencesCurrent());
            return true;
        }
        catch (Exception)
        {
            if (_enableControllerAttempted)
            {
                Fail();
            }
            return false;
        }
    }

    /// <summary>
    /// Refused while any bracket is open. Retiring is marked first and is sticky; a second call
    /// does not disable again and only reports whether the controller is gone or disabled.
    /// </summary>
    internal bool Retire()
    {
        if (!OnThread || _enableDepth != 0 || _loadDepth != 0 || _activating || _updating)
        {
            return false;
        }
        _retiring = true;
        _reservation.Retire();
        try
        {
            if (_disableAttempted)
            {
                return !Live(Controller) || !Controller.enabled;
            }
            _disableAttempted = true;
            if (Live(Controller))
            {
                // Before disabling, the controller must still sit on the clone or one of its
                // children.
                Require(Live(_clone) && (Same(Controller.transform, _clone.transform) ||
                                         Controller.transform.IsChildOf(_clone.transform)));
                Controller.enabled = false;
                Require(!Controller.enabled);
            }
            return true;
        }
        catch (Exception)
        {
            // Unlike Fail, this path does not retire the source life.
            _uncertain = true;
            return false;
        }
    }

    /// <summary>
    /// Needs Retire first and no open bracket. A disabled or destroyed controller and a true
    /// _canRelease are checked before the single attempt is used up, so returning false on them
    /// allows a later retry.
    /// </summary>
    internal bool TryRelease()
    {
        if (!OnThread || !_retiring || _releaseAttempted || _enableDepth != 0 ||
            _loadDepth != 0 || _activating || _updating)
        {
            return false;
        }
        try
        {
            if (Live(Controller) && Controller.enabled)
            {
                return false;
            }
            if (!_canRelease()) return false;
            _releaseAttempted = true;
            RequireRendererIdentity();
            // An operation must exist only if the base enable ran, since only then was one
            // expected to have been created.
            RetainOperation(_baseEnableSeen);
            if (Live(Renderer))
            {
                // The renderer's own cleanup runs first, and identity is checked again because
                // that cleanup may change the object.
                Renderer.OnDestroy();
                RequireRendererIdentity();
            }
            if (_operation != null)
            {
                RequireRetainedOperation();
                // The result is read before Release, because afterwards the operation may be
                // reused.
                _releasedResult = _operation._Result_k__BackingField;
                Addressables.Release(_handle);
            }
            if (Live(Renderer))
            {
                RequireRendererIdentity();
                // The cached object is cleared and the renderer disabled, and each change is read
                // back to confirm it took effect.
                Renderer._cachedLoadedObject = null;
                Require(Renderer._cachedLoadedObject is null);
                Renderer.enabled = false;
                Require(!Renderer.enabled);
            }
            _releaseReturned = true;
            return true;
        }
        catch (Exception)
        {
            // A failure after the attempt began leaves IsReferenceReleased permanently false.
            if (_releaseAttempted) _releaseUncertain = true;
            _uncertain = true;
            _reservation.Retire();
            return false;
        }
    }

    /// <summary>
    /// True only after a clean TryRelease. If the operation is still alive at the retained version,
    /// it is treated as still held; otherwise the released result must be destroyed and the
    /// renderer destroyed or disabled.
    /// </summary>
    internal bool IsReferenceReleased
    {
        get
        {
            if (!OnThread || !_releaseReturned || _releaseUncertain)
            {
                return false;
            }
            try
            {
                if (_operation != null && !_operation.WasCollected &&
                    _operation.m_Version == _version)
                {
                    return false;
                }
                return !Live(_releasedResult) && (!Live(Renderer) || !Renderer.enabled);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Starts a fresh frame baseline, so a true result holds only for the current frame; any
    /// failure calls Fail.
    /// </summary>
    internal bool ReferencesCurrent()
    {
        if (!OnThread || !IsActive || _enableDepth != 0 || _loadDepth != 0)
        {
            return false;
        }
        try
        {
            BeginFrame();
            RequireCurrent();
            RequireRetainedOperation();
            return true;
        }
        catch (Exception)
        {
            Fail();
            return false;
        }
    }

    /// <summary>
    /// Expects a fixed order: the derived call at depth 0, then the base call nested inside it at
    /// depth 1. Any other sequence, or a call outside clone activation, calls Fail.
    /// </summary>
    internal bool TryEnterEnable(bool derived)
    {
        if (!OnThread || _retiring || _uncertain)
        {
            return false;
        }
        try
        {
            Require(_activating && _activateAttempted && !_activated);
            RequireCurrent();
            if (derived)
            {
                Require(!_derivedEnableSeen && _enableDepth == 0);
                _derivedEnableSeen = true;
            }
            else
            {
                Require(_derivedEnableSeen && !_baseEnableSeen && _enableDepth == 1);
                _baseEnableSeen = true;
            }
            _enableDepth++;
            return true;
        }
        catch (Exception)
        {
            Fail();
            return false;
        }
    }

    /// <summary>
    /// The depth is always decremented in finally, even when a callback error or a stale context
    /// triggers Fail; a call with no open bracket fails without touching the depth.
    /// </summary>
    internal void EndEnable(Exception error)
    {
        if (!OnThread || _enableDepth <= 0)
        {
            Fail();
            return;
        }
        try
        {
            if (error != null)
            {
                throw new InvalidOperationException("Equipment activation failed.", error);
            }
            RequireCurrent();
        }
        catch (Exception)
        {
            Fail();
        }
        finally
        {
            _enableDepth--;
        }
    }

    internal bool TryEnterLoad(AsyncOperationHandle<GameObject> handle, bool derived)
    {
        if (!OnThread || _retiring || _uncertain)
        {
            return false;
        }
        try
        {
            // Loads are accepted during activation and after it.
            Require(_activating || _activated);
            // A new frame baseline is taken only for an outermost load outside any enable bracket;
            // nested calls keep the baseline of the bracket that encloses them.
            if (_loadDepth == 0 && _enableDepth == 0)
            {
                BeginFrame();
            }
            RequireCurrent();
            // Same nesting rule as enable: derived at depth 0, base at depth 1.
            Require(derived ? _loadDepth == 0 : _loadDepth == 1);
            // Unity 6 can assign a Load* operation after OnEnable but before
            // the typed constructor returns. Treat only a first retained
            // operation as owned by this activation; ordinary changes to a
            // retained operation still fail.
            RetainOperation(required: true);
            // The handle passed in must refer to the retained operation at the retained version.
            Require(handle != null && !handle.WasCollected &&
                    Same(handle.m_InternalOp, _operation) && handle.m_Version == _version);
            RequireRetainedOperation();
            // The operation must have finished successfully with a live result before the load
            // bracket opens.
            Require(_operation.m_Status == AsyncOperationStatus.Succeeded &&
                    Live(_operation._Result_k__BackingField));
            _loadDepth++;
            return true;
        }
        catch (Exception)
        {
            Fail();
            return false;
        }
    }

    /// <summary>
    /// Closes a load bracket in the same way as EndEnable, and also requires the retained operation
    /// to be unchanged.
    /// </summary>
    internal void EndLoad(Exception error)
    {
        if (!OnThread || _loadDepth <= 0)
        {
            Fail();
            return;
        }
        try
        {
            if (error != null)
            {
                throw new InvalidOperationException("Equipment rendering failed.", error);
            }
            RequireCurrent();
            RequireRetainedOperation();
        }
        catch (Exception)
        {
            Fail();
        }
        finally
        {
            _loadDepth--;
        }
    }

    /// <summary>
    /// Calling this while not retiring counts as a context failure.
    /// </summary>
    internal void SuppressNativeCleanup()
    {
        if (!_retiring)
        {
            Fail();
        }
    }

    /// <summary>
    /// Allowed only when the controller was enabled here, the reservation has been adopted, and no
    /// other bracket or update is open; updates never nest.
    /// </summary>
    internal bool TryEnterUpdate()
    {
        if (!OnThread || !IsActive || !_controllerEnabled || !_reservation.IsAdopted ||
            _updating || _activating || _enableDepth != 0 || _loadDepth != 0)
        {
            return false;
        }
        try
        {
            BeginFrame();
            RequireCurrent();
            RequireRetainedOperation();
            _updating = true;
            return true;
        }
        catch (Exception)
        {
            Fail();
            return false;
        }
    }

    internal void EndUpdate(Exception error)
    {
        if (!OnThread || !_updating)
        {
            Fail();
            return;
        }
        try
        {
            if (error != null)
            {
                throw new InvalidOperationException(
                    "Equipment controller update failed.", error);
            }
            RequireCurrent();
            RequireRetainedOperation();
        }
        catch (Exception)
        {
            Fail();
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Records the frame number and owner revision that later RequireCurrent calls must match, so a
    /// check sequence cannot span frames.
    /// </summary>
    private void BeginFrame()
    {
        Require(OnThread && !_retiring && !_uncertain && _reservation.IsCurrentOwnership);
        _requireOperation();
        Require(_reservation.Source.Owner.TryRead(
            out _, out var snapshot));
        _revision = snapshot.Revision;
        _frame = Time.frameCount;
    }

    /// <summary>
    /// Runs the ownership, frame and revision checks both before and after the object checks, so a
    /// change made during those checks is still caught.
    /// </summary>
    private void RequireCurrent()
    {
        Require(OnThread && !_retiring && !_uncertain && _reservation.IsCurrentOwnership);
        _requireOperation();
        Require(Time.frameCount == _frame &&
                _reservation.Source.Owner.TryRead(
                    out _, out var snapshot) &&
                snapshot.Revision == _revision);
        RequireRendererIdentity();
        // Expected states come from the flags. Before activation the root and clone must be
        // inactive; after root activation the clone must be active in its own setting but not in
        // the hierarchy. The controller must match its captured state until disabled, then stay
        // disabled until TryEnableController sets it.
        Require(Live(Renderer) && Renderer.enabled && Live(_root) && Live(_clone) &&
                Live(_parent) && Same(_root, _reservation.Stage.Root) &&
                Same(_clone, _reservation.ItemObject) &&
                Same(_clone.transform.parent, _root.transform) &&
                Same(_root.transform.parent, _parent) &&
                _root.activeSelf == _rootActive &&
                _clone.activeSelf == _cloneActive &&
                _root.activeInHierarchy == _rootActive &&
                _clone.activeInHierarchy == (_rootActive && _cloneActive) &&
                Live(_reservation.Controller) &&
                _reservation.Controller.enabled ==
                    (_controllerEnabled || (!_controllerDisabled && _controllerWasEnabled)) &&
                Same(_reservation.Controller._itemInstance, _reservation.Source.Item) &&
                Same(_reservation.Controller._rangedWeapon, _reservation.Weapon) &&
                Same(_reservation.Weapon._ammo, _reservation.Source.Ammo));
        _requireOperation();
        Require(_reservation.IsCurrentOwnership && Time.frameCount == _frame &&
                _reservation.Source.Owner.TryRead(
                    out _, out snapshot) &&
                snapshot.Revision == _revision);
    }

    /// <summary>
    /// A collected wrapper always throws. A destroyed renderer passes with no further checks; a
    /// live one must still be the controller's own component on the same GameObject.
    /// </summary>
    private void RequireRendererIdentity()
    {
        Require(Renderer is not null && !Renderer.WasCollected);
        if (!Live(Renderer))
        {
            return;
        }
        Require(Live(_reservation.Controller) &&
                Same(Renderer, _reservation.Controller
                    .GetComponent<global::Sons.Items.Core.ItemRenderable>()) &&
                Same(Renderer.gameObject, _reservation.Controller.gameObject));
    }

    /// <summary>
    /// Returns null when there is no live renderer, no handle, or no native operation. A version
    /// mismatch or zero reference count throws instead of returning null.
    /// </summary>
    private AsyncOperationBase<GameObject> ReadOperation(
        out AsyncOperationHandle<GameObject> handle, out int version)
    {
        handle = null;
        version = 0;
        if (!Live(Renderer))
        {
            return null;
        }
        handle = Renderer._instantiateAsyncOperationHandle;
        if (handle == null || handle.WasCollected)
        {
            return null;
        }
        var operation = handle.m_InternalOp;
        if (operation == null || operation.WasCollected ||
            operation.Pointer == IntPtr.Zero)
        {
            return null;
        }
        version = handle.m_Version;
        Require(operation.m_Version == version && operation.m_referenceCount > 0);
        return operation;
    }

    /// <summary>
    /// The first operation seen is kept. Later calls require the same operation and version, unless
    /// the renderer has been destroyed. When required is true, an operation must already exist.
    /// </summary>
    private void RetainOperation(bool required)
    {
        var observed = ReadOperation(out var handle, out var version);
        if (_operation == null)
        {
            Require(!required || observed != null);
            if (observed == null) return;
            _operation = observed;
            _handle = handle;
            _version = version;
            return;
        }
        Require(!Live(Renderer) || (Same(observed, _operation) && version == _version));
        RequireRetainedOperation();
    }

    /// <summary>
    /// The retained operation must be alive with the same version and a positive reference count,
    /// and the retained handle must still point to it.
    /// </summary>
    private void RequireRetainedOperation()
    {
        Require(_operation != null && !_operation.WasCollected &&
                _operation.m_Version == _version && _operation.m_referenceCount > 0 &&
                _handle != null && !_handle.WasCollected &&
                Same(_handle.m_InternalOp, _operation) && _handle.m_Version == _version);
    }

    private bool OnThread => Environment.CurrentManagedThreadId == _thread;

    /// <summary>
    /// Sticky: the activation becomes retiring and uncertain, and retiring the reservation also
    /// retires any adopted barrier and the source life.
    /// </summary>
    private void Fail()
    {
        _uncertain = true;
        _retiring = true;
        _reservation.Retire();
        _reservation.Source.Life.Retire();
    }

    private static void Require(bool value)
    {
        if (!value)
        {
            throw new InvalidOperationException(
                "The equipment activation context changed.");
        }
    }

    /// <summary>
    /// Requires a non-null, uncollected wrapper whose Unity object has not been destroyed.
    /// </summary>
    private static bool Live(Object value) =>
        value is not null && !value.WasCollected && value;

    /// <summary>
    /// Compares native pointers, so two different wrappers of the same native object count as the
    /// same; null or collected inputs, including two nulls, give false.
    /// </summary>
    private static bool Same(Il2CppObjectBase first, Il2CppObjectBase second) =>
        first != null && second != null && !first.WasCollected && !second.WasCollected &&
        first.Pointer == second.Pointer;
}
