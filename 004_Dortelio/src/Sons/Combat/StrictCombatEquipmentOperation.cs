/*
 * Runs one local weapon's equipment change as a single-thread transaction that callers poll
 * through Advance. The first pass prepares everything: it captures and takes the item, builds a
 * staged prefab, reserves equipment and captures helper objects. Later passes wait for the
 * renderer to load, then for a coherent pose, and then commit and ask the owner to adopt this
 * operation. Every step rechecks through RequireOperation that the owner, life generation,
 * inventory and slots are unchanged, and any failed check throws; Advance catches it and switches
 * to cancellation. Cancellation is also polled: it detaches and releases the helpers, reverses the
 * inventory, returns the item and destroys the staged root, using flags so finished steps are not
 * repeated.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Inventory;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons.Combat;

// One restartable/cancellable transaction owns immutable source state, the
// reserved clone, every event listener and release capability. Cancellation
// reverses into terminal Returned or MutationUncertain.
internal sealed class StrictCombatEquipmentOperation
{
    /// <summary>
    /// Phases move forward in declaration order; RequestCancellation can jump from any unfinished
    /// phase to Cancelling, and only AdvanceCancellation reaches Finished.
    /// </summary>
    private enum Phase
    {
        Preparing, Loading, Settling, Committing, Active, Cancelling, Finished
    }

    /// <summary>
    /// The binding and life generation are captured at construction and compared on every
    /// RequireOperation, so a rebind or respawn invalidates the transaction.
    /// </summary>
    private readonly StrictCombatBinding _binding;
    private readonly ulong _life;
    /// <summary>
    /// The creating thread; Advance and RequestCancellation do nothing useful on any other thread.
    /// </summary>
    private readonly int _thread;
    private Phase _phase;
    private StrictCombatEquipmentTransfer _transfer;
    private StrictCombatEquipmentPrefab _stage;
    private StrictCombatPreparedEquipment _reservation;
    private StrictCombatEquipmentBinding _references;
    private StrictCombatEquipmentHandoff _handoff;
    private StrictCombatEquipmentActivation _activation;
    private StrictCombatEquipmentRenderer _renderer;
    private StrictCombatEquipmentAppearance _appearance;
    private StrictCombatEquipmentAnimation _animation;
    private StrictCombatEquipmentController _controller;
    private StrictCombatEquipmentEvents _events;
    /// <summary>
    /// Object produced by the renderer; cancellation requires it to sit under the stage root, and
    /// the operation cannot reach Finished while it is still live.
    /// </summary>
    private GameObject _loaded;
    /// <summary>
    /// _started makes Prepare run once; _executing guards Advance against re-entry and also blocks
    /// CanDispatch while a step is running.
    /// </summary>
    private bool _started, _executing, _uncertain, _returned;
    /// <summary>
    /// Progress flags for AdvanceCancellation, so a step that succeeded is skipped when
    /// cancellation is polled again.
    /// </summary>
    private bool _eventsDetached, _animationDetachAttempted;
    private bool _controllerDetached, _inventoryCancelled, _returnAttempted;
    /// <summary>
    /// Once set, _cleanupFailed makes every later cancellation pass report MutationUncertain.
    /// </summary>
    private bool _destroyAttempted, _cleanupFailed;

    internal StrictCombatEquipmentOperation(
        StrictCombatLocalWeapon source,
        in StrictCombatBinding binding,
        in StrictCombatSnapshot accepted)
    {
        Source = source ?? throw new System.ArgumentNullException(nameof(source));
        _binding = binding;
        _life = accepted.LifeGeneration;
        _thread = Environment.CurrentManagedThreadId;
    }

    internal StrictCombatLocalWeapon Source { get; }
    internal StrictCombatPreparedEquipment Reservation => _reservation;
    /// <summary>
    /// Uncertainty overrides the phase, so an Active operation with uncertain mutations is not
    /// reported as active.
    /// </summary>
    internal bool IsActive => _phase == Phase.Active && !_uncertain;
    internal bool IsFinished => _phase == Phase.Finished;
    internal bool IsReturned => IsFinished && _returned && !_uncertain;
    internal bool IsUncertain => _uncertain;
    internal bool RequiresCleanup => _phase == Phase.Cancelling;
    internal bool IsExecuting => _executing;
    /// <summary>
    /// True only inside Advance after the phase is set to Committing and before it becomes Active,
    /// which is the window around Source.Owner.TryAdoptEquipment.
    /// </summary>
    internal bool CanAdopt => _executing && _phase == Phase.Committing && !_uncertain;
    /// <summary>
    /// Uncertainty always wins; otherwise, for example, an unfinished Loading operation reports
    /// Pending, and a Finished one reports Returned only if the item came back.
    /// </summary>
    internal StrictCombatEquipmentStatus Status => _uncertain
        ? StrictCombatEquipmentStatus.MutationUncertain
        : !IsFinished
            ? IsActive
                ? StrictCombatEquipmentStatus.Equipped
                : _phase == Phase.Cancelling
                    ? StrictCombatEquipmentStatus.Cancelling
                    : StrictCombatEquipmentStatus.Pending
            : IsReturned
                ? StrictCombatEquipmentStatus.Returned
                : StrictCombatEquipmentStatus.MutationUncertain;

    /// <summary>
    /// Only marks the phase; the actual cleanup runs on the next Advance. This lets it be called
    /// safely from the catch block and from helper callbacks.
    /// </summary>
    internal void RequestCancellation()
    {
        if (Environment.CurrentManagedThreadId != _thread || IsFinished) return;
        _phase = Phase.Cancelling;
        // Invalidate only this operation's private reference owner.
        _reservation?.Retire();
    }

    internal StrictCombatEquipmentStatus Advance()
    {
        if (Environment.CurrentManagedThreadId != _thread)
            return StrictCombatEquipmentStatus.WrongThread;
        if (_executing)
            return StrictCombatEquipmentStatus.Busy;
        if (IsFinished)
            return Status;

        // Set before any work so that a helper callback that re-enters Advance gets Busy instead
        // of running a step twice.
        _executing = true;
        try
        {
            // Cancellation skips RequireOperation here because its own checks accept Downed or
            // Dead life stages.
            if (_phase == Phase.Cancelling)
                return AdvanceCancellation();
            RequireOperation();
            if (!_started)
            {
                _started = true;
                Prepare();
            }

            // While the renderer reports Pending, the operation returns Pending and is polled
            // again. Any status other than Ready throws and leads to cancellation.
            if (_phase == Phase.Loading)
            {
                StrictCombatEquipmentRendererStatus rendererStatus = _renderer.Read(out _loaded);
                if (rendererStatus == StrictCombatEquipmentRendererStatus.Pending)
                    return Status;
                Require(rendererStatus == StrictCombatEquipmentRendererStatus.Ready);
                InitializePresentation();
                _phase = Phase.Settling;
            }

            if (_phase == Phase.Settling)
            {
                RequirePreparation();
                // A pose that is not yet coherent is not a failure; the operation stays in
                // Settling until a later poll.
                Require(_handoff.TryAdvancePose(out bool coherent));
                if (!coherent)
                    return Status;
                // Committing is set before notify and commit so that RequireOperation accepts
                // Source.Item in the right-hand slot and so that CanAdopt is true during adoption.
                _phase = Phase.Committing;
                Require(_handoff.TryNotifyInitialized() && _handoff.TryCommit());
                Require(_activation.TryEnableController(_handoff));
                Require(Source.Owner.TryAdoptEquipment(this));
                _phase = Phase.Active;
            }

            // This also runs on every poll of an Active operation, so stale helper references
            // found later still end in cancellation.
            RequirePreparation();
            return Status;
        }
        catch (Exception)
        {
            // Collects uncertainty from every helper that was already created; a plain failed
            // check with no uncertain helper still cancels, but may later report Returned.
            _uncertain = _uncertain
                         || (_transfer != null && _transfer.IsUncertain)
                         || (_stage != null && _stage.IsUncertain)
                         || (_references != null && _references.IsUncertain)
                           || (_handoff != null && _handoff.IsUncertain)
                         || (_activation != null && _activation.IsUncertain)
                         || (_appearance != null && _appearance.IsUncertain)
                         || (_animation != null && _animation.IsUncertain)
                         || (_controller != null && _controller.IsUncertain)
                         || (_events != null && _events.IsUncertain);
            RequestCancellation();
            return Status;
        }
        finally
        {
            _executing = false;
        }
    }

    /// <summary>
    /// The order matters: the transfer is captured, and the stage is created before Take. If stage
    /// creation fails, Require throws before the item is taken.
    /// </summary>
    private void Prepare()
    {
        RequireOperation();
        Require(Source.Owner.TryRead(out StrictCombatBinding sourceBinding,
            out StrictCombatSnapshot sourceSnapshot));
        Require(StrictCombatEquipmentTransfer.TryCapture(Source, RequireOperation,
            in sourceBinding, in sourceSnapshot, out _transfer));
        var data = Source.Item._data;
        // The definition's held locator and its parent must be live, because the staged prefab is
        // created under that parent.
        var definition = Source.Props.GetPropDefinitionForItem(355, null);
        Require(definition != null && !definition.WasCollected && Live(definition._heldLocator));
        Transform parent = definition._heldLocator.parent;
        Require(Live(parent));
        Require(StrictCombatEquipmentPrefab.TryCreate(data, definition, parent, RequireOperation,
            out _stage));
        Require(_transfer.Take() == StrictCombatEquipmentTransferResult.Taken);

        Require(StrictCombatWeaponHooks.TryReserveEquipment(Source, _stage, _transfer,
            out _reservation));
        Require(StrictCombatEquipmentBinding.TryCapture(_reservation, RequireOperation,
                out _references)
            && _references.TryBind());
        Require(StrictCombatEquipmentHandoff.TryCapture(_reservation, RequireOperation,
            out _handoff));
        Require(StrictCombatEquipmentActivation.TryCapture(_reservation, RequireOperation,
            CanReleaseRenderer, out _activation));
        // The renderer is created but not read here; Advance reads it in the Loading phase.
        _renderer = new StrictCombatEquipmentRenderer(_reservation, RequireOperation);
        Require(_handoff.TryRegisterObject() && _handoff.TryApplyPose());
        Require(_activation.TryActivate());
        // Activation has just started loading, so the next step is to wait for the renderer.
        _phase = Phase.Loading;
    }

    /// <summary>
    /// This runs once, after the renderer is Ready, because appearance and animation capture it.
    /// Events get RequestCancellation so input failures can abort the transaction.
    /// </summary>
    private void InitializePresentation()
    {
        RequireOperation();
        Require(StrictCombatEquipmentController.TryCapture(_reservation, RequireOperation,
            out _controller));
        Require(StrictCombatEquipmentAppearance.TryCapture(_reservation, _renderer,
            RequireOperation, out _appearance) && _appearance.Apply());
        Require(StrictCombatEquipmentAnimation.TryCapture(_reservation, _renderer,
            RequireOperation,
            CanAnimate, out _animation) && _animation.TryLink());
        Require(_controller.TryInitialize());
        var input = global::Sons.Input.InputSystem._sonsInputMapping;
        Require(input != null && !input.WasCollected && input.m_default != null);
        _events = new StrictCombatEquipmentEvents(_reservation.Controller,
            Source.Props._playerAnimEventReceiver, input.m_default_Reload,
            input.m_default_SecondaryAction, RequireOperation, CanDispatch,
            RequestCancellation);
        Require(_events.TryRegister() && _controller.TryPlayEquipAudio());
    }

    /// <summary>
    /// This lets the animation helper ask before acting. It is refused outside Settling through
    /// Active, and a failed validation cancels instead of throwing into the caller.
    /// </summary>
    private bool CanAnimate()
    {
        if (_phase != Phase.Settling && _phase != Phase.Committing && _phase != Phase.Active)
            return false;
        try
        {
            RequireOperation();
            return true;
        }
        catch (Exception)
        {
            RequestCancellation();
            return false;
        }
    }

    /// <summary>
    /// Input events are dispatched only while Active, outside Advance, and while the owner still
    /// holds this instance as its adopted equipment.
    /// </summary>
    private bool CanDispatch()
    {
        if (!IsActive || _executing)
            return false;
        try
        {
            RequireOperation();
            return Source.Owner.IsAdoptedEquipmentCurrent(this);
        }
        catch (Exception)
        {
            RequestCancellation();
            return false;
        }
    }

    /// <summary>
    /// Every helper must still be bound and current; this is called only after
    /// InitializePresentation has created them all.
    /// </summary>
    private void RequirePreparation()
    {
        RequireOperation();
        Require(_references.IsBound && _references.ReferencesCurrent()
                                   && _activation.ReferencesCurrent()
                                   && _handoff.ReferencesCurrent()
                                   && _controller.IsInitialized
                                   && _controller.ReferencesCurrent()
                                   && _appearance.IsApplied && _appearance.ReferencesCurrent()
                                   && _animation.IsLinked && _animation.ReferencesCurrent()
                                   && _events.IsRegistered);
    }

    /// <summary>
    /// This is also handed to each helper as a callback, so they revalidate with the same rules
    /// after their own asynchronous steps.
    /// </summary>
    private void RequireOperation()
    {
        Require(Environment.CurrentManagedThreadId == _thread
                && _phase != Phase.Finished
                && Source.Owner.IsEquipmentOperationCurrent(this)
                && Source.Owner.IsCurrentNativeHealthOwner(Source.Life));
        // Revalidate the retained inventory identity after every
        // asynchronous boundary.
        Require(Source.Owner.TryRead(out StrictCombatBinding currentBinding,
                    out StrictCombatSnapshot current)
                && currentBinding.SameBinding(in _binding)
                && current.LifeGeneration == _life
                && Source.Life.LifeGeneration == _life
                && current.OwnsPistol);
        // Outside cancellation the character must be Alive and equipped with no uncertainty.
        // Cancellation also accepts Downed and Dead, so cleanup can finish after death.
        if (_phase != Phase.Cancelling)
            Require(!_uncertain
                    && current.LifeStage == StrictCombatLifeStage.Alive
                    && current.Equipped);
        else
            Require(current.LifeStage == StrictCombatLifeStage.Alive
                    || current.LifeStage == StrictCombatLifeStage.Downed
                    || current.LifeStage == StrictCombatLifeStage.Dead);
        // The inventory must be the same native object that the local player, the life stats and
        // the props all refer to, be in the right-hand view, and have no equip sequence, throw or
        // quick-select in progress.
        PlayerInventory inventory = Source.Inventory;
        Require(Live(inventory)
                && Same(inventory, LocalPlayer._Inventory_k__BackingField)
                && Same(inventory, Source.Life.Stats._inventory)
                && Same(Source.Props, inventory._InventoryProps_k__BackingField)
                && inventory.isActiveAndEnabled
                && inventory._currentView == PlayerInventory.PlayerViews.RightHand
                && inventory._currentEquipState == PlayerInventory.HandEquipState.Equipped
                && inventory._equipSequenceRight == null
                && !inventory._IsThrowing_k__BackingField
                && !inventory._IsInQuickSelect_k__BackingField);

        Il2CppReferenceArray<ItemInstance> equipment = inventory._equipmentSlots;
        Il2CppReferenceArray<ItemInstance> queued = inventory._equipmentSlotsNext;
        // Slot 1 must be empty, and the queued array may have at most 32 entries, all of them
        // null.
        Require(equipment != null && !equipment.WasCollected && equipment.Length > 1
                && queued != null && !queued.WasCollected && queued.Length <= 32
                && equipment[1] == null);
        // An empty right hand passes in any phase; an occupied one passes only from Committing
        // onward, and only when it holds Source.Item.
        ItemInstance rightHand = equipment[0];
        Require(rightHand == null
                || ((_phase == Phase.Committing || _phase == Phase.Active
                                               || _phase == Phase.Cancelling)
                    && Same(rightHand, Source.Item)));
        foreach (ItemInstance other in queued)
            Require(other == null);
    }

    private StrictCombatEquipmentStatus AdvanceCancellation()
    {
        // Detaching while a helper is dispatching a callback is deferred to a later poll.
        if ((_events != null && _events.IsDispatching)
            || (_animation != null && _animation.IsDispatching))
            return Status;
        try
        {
            if (_activation != null)
            {
                // A false result leaves the phase as Cancelling and returns, so Retire is tried
                // again on the next Advance.
                if (!_activation.Retire())
                {
                    _uncertain = _uncertain || _activation.IsUncertain;
                    return Status;
                }
            }
            else
            {
                _reservation?.Retire();
            }

            if (!_eventsDetached)
            {
                _eventsDetached = _events == null || _events.TryDetach();
                if (!_eventsDetached)
                    _cleanupFailed = true;
            }

            if (!_animationDetachAttempted)
            {
                _animationDetachAttempted = true;
                if (_animation != null && !_animation.TryDetach())
                    _cleanupFailed = true;
            }

            if (!_controllerDetached)
            {
                _controllerDetached = _controller == null || _controller.TryDetach();
                if (!_controllerDetached)
                    _cleanupFailed = true;
            }

            if (_cleanupFailed)
            {
                _uncertain = true;
                return StrictCombatEquipmentStatus.MutationUncertain;
            }
            // If the animation has not finished detaching, the operation waits here before
            // releasing the renderer, which CanReleaseRenderer also checks.
            if (_animation != null && !_animation.IsDetached)
                return Status;

            if (_activation != null)
            {
                if (!_activation.ReleaseAttempted && !_activation.TryRelease())
                {
                    _uncertain = _uncertain || _activation.IsUncertain;
                    return Status;
                }
                // Release can be pending; the inventory is not reversed until the reference is
                // reported released.
                if (!_activation.IsReferenceReleased)
                    return Status;
            }

            if (!_inventoryCancelled)
            {
                // Native identity is removed/verified before reverse inventory.
                if (_handoff != null && !_handoff.TryCancel(RequireOperation,
                        out bool inventoryIndeterminate))
                {
                    _uncertain = true;
                    // Marking the return as attempted skips the return block, so _returned stays
                    // false after a failed handoff cancel.
                    _returnAttempted = true; // never fabricate Returned
                }
                _inventoryCancelled = true;
            }

            if (!_returnAttempted)
            {
                _returnAttempted = true;
                // If the item was taken, only a Returned result counts. If it was never taken, the
                // result counts as returned unless the transfer is uncertain; with no transfer at
                // all, it counts as returned.
                _returned = _transfer != null && _transfer.IsTaken
                    ? _transfer.ReturnForCancellation() ==
                      StrictCombatEquipmentTransferResult.Returned
                    : _transfer == null || !_transfer.IsUncertain;
                if (!_returned)
                    _uncertain = true;
            }

            if (!_destroyAttempted)
            {
                _destroyAttempted = true;
                if (_stage != null && Live(_stage.Root))
                {
                    // Clone and loaded object must hang under the root before it is destroyed;
                    // otherwise Require throws and the outer catch marks the operation uncertain.
                    if (Live(_stage.Clone))
                        Require(Same(_stage.Clone.transform.parent, _stage.Root.transform));
                    if (Live(_loaded))
                        Require(_loaded.transform.IsChildOf(_stage.Root.transform));
                    // Unity destroys the object later in the frame, so the liveness check below
                    // may defer Finished to a later poll.
                    UnityEngine.Object.Destroy(_stage.Root);
                }
            }

            // A destroyed-but-still-live Unity object is not cleanup success.
            if ((_stage != null && (Live(_stage.Root) || Live(_stage.Clone))) || Live(_loaded))
                return Status;
            _phase = Phase.Finished;
            return Status;
        }
        catch (Exception)
        {
            _uncertain = true;
            return StrictCombatEquipmentStatus.MutationUncertain;
        }
    }

    /// <summary>
    /// Passed to activation so that the renderer reference can be released only after events,
    /// controller and animation have detached during cancellation.
    /// </summary>
    private bool CanReleaseRenderer()
    {
        return _phase == Phase.Cancelling
               && _eventsDetached
               && _controllerDetached
               && !_cleanupFailed
               && (_animation == null || _animation.IsDetached);
    }

    /// <summary>
    /// Requires a non-null wrapper, no collection of the wrapper, and Unity's truth test that the
    /// native object still exists.
    /// </summary>
    private static bool Live(UnityEngine.Object value)
    {
        return value != null && !value.WasCollected && value;
    }

    /// <summary>
    /// Compares native pointers, so two different wrappers around the same native object count as
    /// the same.
    /// </summary>
    private static bool Same(Il2CppObjectBase first, Il2CppObjectBase second)
    {
        return first != null && second != null && !first.WasCollected && !second.WasCollected
               && first.Pointer == second.Pointer;
    }

    /// <summary>
    /// Every failed check throws the same exception type, and the callers treat it as a signal to
    /// cancel.
    /// </summary>
    private static void Require(bool value)
    {
        if (!value)
            throw new InvalidOperationException("The owned equipment transaction changed.");
    }
}
