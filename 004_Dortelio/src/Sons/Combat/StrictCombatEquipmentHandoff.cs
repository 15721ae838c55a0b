/*
 * Equips a prepared held item into the local player's native inventory, props and animator in
 * separate checked steps, and can undo those steps. TryCapture builds an instance that records the
 * native references, stat effects, event delegates and animator parameter layout it will touch.
 * Callers then run TryRegisterObject, TryApplyPose, optionally TryAdvancePose, then
 * TryNotifyInitialized and TryCommit; each step requires the previous one's flag and can be tried
 * only once. Every step goes through Execute, which stamps the owner snapshot revision and frame
 * count and re-checks all captured references before and after each native change. TryCancel
 * reverses whatever completed, under its own checks, and can be tried once.
 */
using System;

namespace Dortelio.Sons.Combat;

/// <summary>
/// One instance serves one reservation; IsCommittedFor compares the reservation by reference, so a
/// different reservation object never matches.
/// </summary>
internal sealed class StrictCombatEquipmentHandoff
{
    private readonly StrictCombatPreparedEquipment _reservation;
    /// <summary>
    /// Called many times inside the forward checks; any exception it throws aborts the current step
    /// exactly like a failed check.
    /// </summary>
    private readonly Action _requireOperation;
    private readonly TheForest.Items.Inventory.PlayerInventory _inventory;
    private readonly global::Sons.Player.InventoryProps _props;
    private readonly global::Sons.Inventory.ItemInstance _item;
    private readonly global::Sons.Items.Core.ItemData _data;
    private readonly UnityEngine.GameObject _object;
    private readonly UnityEngine.Animator _animator;
    private readonly PlayerStats _stats;
    /// <summary>
    /// Life generation at construction; cancellation requires the live generation and the
    /// snapshot's generation to equal it and to be nonzero.
    /// </summary>
    private readonly ulong _life;
    private readonly global::Sons.Player.InventoryProps.PropDefinition _definition;
    private readonly UnityEngine.Transform _locator;
    private readonly UnityEngine.Transform _parent;
    private readonly Il2CppSystem.Collections.Generic.List<global::Sons.Player.InventoryProps.PropDefinition> _definitions;
    private readonly Il2CppSystem.Collections.Generic.Dictionary<int, UnityEngine.GameObject> _objects;
    private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _slots;
    /// <summary>
    /// Pending equipment slots; every entry must stay null, otherwise another equip is treated as
    /// having started.
    /// </summary>
    private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _next;
    private readonly global::Sons.Inventory.ItemInstanceManager _manager;
    private readonly Il2CppSystem.Collections.Generic.Dictionary<int, global::Sons.Inventory.ItemInstanceManager.Items> _items;
    /// <summary>
    /// Item-manager entry for item 355; both its Count and its UniqueInstances count must stay zero
    /// for the whole handoff.
    /// </summary>
    private readonly global::Sons.Inventory.ItemInstanceManager.Items _entry;
    private readonly Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.ItemInstance> _stored;
    private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Items.Core.StatEffect> _effects;
    /// <summary>
    /// Own copy of the effect array taken at construction, so commit and cancel apply and remove
    /// the same objects; each element is re-compared with the native array on every check.
    /// </summary>
    private readonly global::Sons.Items.Core.StatEffect[] _copiedEffects;
    /// <summary>
    /// The four event delegates may be null; SameOptional requires a captured null to stay null and
    /// a captured delegate to stay the same object.
    /// </summary>
    private readonly Il2CppSystem.Action<UnityEngine.GameObject, global::Sons.Player.InventoryProps.PropDefinition, global::Sons.Inventory.ItemInstance> _initialized;
    private readonly UnityEngine.Events.UnityEvent<global::Sons.Inventory.ItemInstance, int> _equipped;
    private readonly Il2CppSystem.Action<int, bool> _removed;
    private readonly UnityEngine.Events.UnityEvent<global::Sons.Inventory.ItemInstance, int> _unequipped;
    private readonly float _poseTarget;
    private readonly float _poseSpeed;
    /// <summary>
    /// Frame count and snapshot revision stamped by BeginFrame; checks fail if either differs, so
    /// one step must finish within the frame it started in.
    /// </summary>
    private int _frame;
    /// <summary>
    /// -1 matches no frame, so the first TryAdvancePose always writes the blend.
    /// </summary>
    private int _lastPoseFrame = -1;
    private ulong _revision;
    /// <summary>
    /// Each "attempted" flag is set before its native change and each result flag after it; Execute
    /// and TryCancel use the attempted flags to decide whether a failure left native state half
    /// changed.
    /// </summary>
    private bool _registerAttempted;
    private bool _registered;
    private bool _poseAttempted;
    private bool _poseApplied;
    private bool _notifyAttempted;
    private bool _notified;
    private bool _commitAttempted;
    private bool _slotWritten;
    private bool _committed;
    /// <summary>
    /// Set while Execute or TryCancel runs; the public steps refuse to start while it is set, which
    /// blocks re-entry from events invoked during a step.
    /// </summary>
    private bool _mutating;
    /// <summary>
    /// Never cleared once set; it hides all progress properties and blocks cancellation.
    /// </summary>
    private bool _uncertain;
    private bool _cancelAttempted;
    private bool _cancelMutationAttempted;
    private bool _cancelled;
    /// <summary>
    /// Result of the last CaptureCancellationPose; TryCapture and TryApplyPose refuse to continue
    /// without it.
    /// </summary>
    private bool _poseReversible;
    private bool _poseReversed;
    private bool _widePoseCleared;
    /// <summary>
    /// Value the wide-pose parameter is expected to hold; refreshed at capture and after every
    /// blend write so the cancellation pose check compares against what this class last wrote.
    /// </summary>
    private float _ownedWidePose;
    private UnityEngine.RuntimeAnimatorController? _poseController;
    /// <summary>
    /// Pose layout recorded by CaptureCancellationPose and compared again by
    /// RequireCancellationPose before any reversal.
    /// </summary>
    private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::Sons.Items.Core.AnimatorVariables> _poseVariables;
    private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> _animationHashes;
    private global::Sons.Items.Core.AnimatorVariables[] _copiedPoseVariables = [];
    private int[] _poseVariableHashes = [];
    private (int hash, UnityEngine.AnimatorControllerParameterType type)[] _poseParameters = [];

    /// <summary>
    /// Throws if the prop definition, the item-manager entry or the effect array is unavailable;
    /// TryCapture turns that into a false result.
    /// </summary>
    private StrictCombatEquipmentHandoff(
        StrictCombatPreparedEquipment reservation,
        Action requireOperation)
    {
        _reservation = reservation;
        _requireOperation = requireOperation;
        _inventory = reservation.Source.Inventory;
        _props = reservation.Source.Props;
        _item = reservation.Source.Item;
        _data = _item._data;
        _object = reservation.ItemObject;
        _animator = _props._playerAnimator;
        _stats = reservation.Source.Life.Stats;
        _life = reservation.Source.Life.LifeGeneration;
        // Must be assigned before FindDefinition runs, because that method reads this field.
        _definitions = _props._propDefinitions;
        _definition = FindDefinition()
            ?? throw new InvalidOperationException(
                "The pistol has no held definition.");
        _locator = _definition._heldLocator;
        _parent = _locator.parent;
        _objects = _props._gameObjectInstances;
        _slots = _inventory._equipmentSlots;
        _next = _inventory._equipmentSlotsNext;
        _manager = _inventory._itemInstanceManager;
        _items = _manager._itemsMap;
        if (!_items.TryGetValue(355, out _entry))
        {
            throw new InvalidOperationException(
                "The transferred pistol storage entry is unavailable.");
        }

        _stored = _entry.UniqueInstances;
        _effects = _data._equippedStatEffect;
        // An effect array longer than 32 is refused, which also caps the per-check comparison
        // loop.
        if (_effects == null || _effects.WasCollected
            || _effects.Length > 32)
        {
            throw new InvalidOperationException(
                "The pistol's equipped effects are unavailable.");
        }

        _copiedEffects =
            new global::Sons.Items.Core.StatEffect[_effects.Length];
        for (var index = 0; index < _copiedEffects.Length; index++)
        {
            _copiedEffects[index] = _effects[index];
        }

        _initialized = _props.OnHeldItemInitialized;
        _equipped = _inventory.OnItemEquippedEvent;
        _removed = _props.OnHeldItemRemoved;
        _unequipped = _inventory.OnItemUnequippedEvent;
        _poseTarget = _data._leftHandWidePoseBlend;
        _poseSpeed = _props._leftHandWidePoseBlendSpeedMultiplier;
    }

    /// <summary>
    /// These progress properties go false once any cancellation is attempted, even a failed one, so
    /// callers cannot keep stepping forward after that.
    /// </summary>
    internal bool IsRegistered =>
        _registered
        && !_uncertain
        && !_cancelAttempted;

    internal bool IsPoseApplied =>
        _poseApplied
        && !_uncertain
        && !_cancelAttempted;

    internal bool IsInitializedNotificationComplete =>
        _notified
        && !_uncertain
        && !_cancelAttempted;

    internal bool IsCommitted =>
        _committed
        && !_uncertain
        && !_cancelAttempted;

    internal bool IsUncertain => _uncertain;

    internal bool IsCommittedFor(
        StrictCombatPreparedEquipment reservation) =>
        ReferenceEquals(_reservation, reservation)
        && IsCommitted;

    /// <summary>
    /// Returns true and a handoff only if the reservation is current, its transfer is still taken,
    /// the frame stamp and full reference check pass and the animator layout can be reversed; any
    /// exception yields false with handoff null.
    /// </summary>
    internal static bool TryCapture(
        StrictCombatPreparedEquipment? reservation,
        Action? requireOperation,
        out StrictCombatEquipmentHandoff? handoff)
    {
        handoff = null;
        try
        {
            if (reservation is null
                || requireOperation is null
                || !reservation.IsCurrentPreparation)
            {
                return false;
            }

            requireOperation();
            if (!reservation.Transfer.IsCurrentTaken())
            {
                return false;
            }

            var result = new StrictCombatEquipmentHandoff(
                reservation,
                requireOperation);
            // BeginFrame must precede RequireCurrent, which compares against the frame and
            // revision this sets.
            result.BeginFrame();
            result.RequireCurrent();
            result.CaptureCancellationPose();
            if (!result._poseReversible)
            {
                return false;
            }

            result.RequireCurrent();
            handoff = result;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The attempted flag is set inside Execute only after the opening checks pass, so a refusal
    /// before that point does not count as a native change.
    /// </summary>
    internal bool TryRegisterObject()
    {
        if (_registerAttempted || _cancelAttempted || _mutating
            || !OnCurrentOwner())
        {
            return false;
        }

        return Execute(() =>
        {
            _registerAttempted = true;
            Change(() =>
            {
                // Dictionary.Add throws on an existing key, but the reference check has already
                // required that item 355 is absent while unregistered.
                _objects.Add(355, _object);
                _registered = true;
            });
        });
    }

    /// <summary>
    /// The layout is captured again in the same frame as the change so cancellation compares
    /// against the layout present just before ApplyAnimVars ran.
    /// </summary>
    internal bool TryApplyPose()
    {
        if (!IsRegistered || _poseAttempted || _mutating
            || !OnCurrentOwner())
        {
            return false;
        }

        return Execute(() =>
        {
            CaptureCancellationPose();
            if (!_poseReversible)
            {
                throw new InvalidOperationException(
                    "The equipment pose cannot be safely cancelled.");
            }

            _poseAttempted = true;
            // With true, the later cancellation check expects every pose-variable parameter at 1
            // or true, the held-item integer at 355 and the held-item float at 355.
            Change(() => TheForest.Utils.Items.ItemAnimatorHashHelper
                .ApplyAnimVars(
                    _data,
                    true,
                    _animator,
                    default(Il2CppSystem.Nullable<
                        global::Sons.Items.Core.EquipmentSlot>)));
            _poseApplied = true;
        });
    }

    /// <summary>
    /// The return value says whether the step ran; settled is true only when it ran and the blend
    /// is within 0.01 of the target, e.g. target 1 and current 0.995 settles while 0.98 does not.
    /// </summary>
    internal bool TryAdvancePose(out bool settled)
    {
        settled = false;
        if (!IsPoseApplied || _mutating || !OnCurrentOwner())
        {
            return false;
        }

        var result = false;
        var executed = Execute(() =>
        {
            // Writes at most once per frame, so calling this several times in one frame damps the
            // blend only once.
            if (_lastPoseFrame != _frame)
            {
                var elapsed = UnityEngine.Time.deltaTime;
                // deltaTime is scaled by the props speed multiplier; a negative or non-finite
                // result aborts the step.
                var scaled = elapsed * _poseSpeed;
                if (!float.IsFinite(elapsed) || elapsed < 0
                    || !float.IsFinite(scaled) || scaled < 0)
                {
                    throw new InvalidOperationException(
                        "The equipment pose clock is unavailable.");
                }

                Change(() =>
                {
                    // Unity's damped SetFloat with a 0.5 damp time moves the value part of the way
                    // toward the target per call, hence the repeated calls until settled.
                    _animator.SetFloat(
                        global::Sons.Animation.AnimationHashes
                            .LeftHandWidePoseBlendHash,
                        _poseTarget,
                        0.5f,
                        scaled);
                    _ownedWidePose = _animator.GetFloat(
                        global::Sons.Animation.AnimationHashes
                            .LeftHandWidePoseBlendHash);
                });
                _lastPoseFrame = _frame;
            }

            var current = _animator.GetFloat(
                global::Sons.Animation.AnimationHashes
                    .LeftHandWidePoseBlendHash);
            RequireCurrent();
            if (!float.IsFinite(current))
            {
                throw new InvalidOperationException(
                    "The equipment pose is unavailable.");
            }

            result = Math.Abs(current - _poseTarget) < 0.01f;
        });

        settled = executed && result;
        return executed;
    }

    /// <summary>
    /// The step fails unless the reservation's controller reports itself initialised; a null
    /// captured delegate still counts as notified.
    /// </summary>
    internal bool TryNotifyInitialized()
    {
        if (!IsPoseApplied || _notifyAttempted || _mutating
            || !OnCurrentOwner())
        {
            return false;
        }

        return Execute(() =>
        {
            if (!_reservation.Controller._isInitialised)
            {
                throw new InvalidOperationException(
                    "The equipment controller is not initialized.");
            }

            _notifyAttempted = true;
            if (_initialized != null)
            {
                Change(() => _initialized.Invoke(_object, _definition, _item));
            }

            _notified = true;
        });
    }

    /// <summary>
    /// Requires the item object to be active in the hierarchy, then writes slot 0, applies each
    /// copied effect and raises the equipped event, each in its own Change so checks run between
    /// them.
    /// </summary>
    internal bool TryCommit()
    {
        if (!IsInitializedNotificationComplete || _commitAttempted
            || _mutating || !OnCurrentOwner())
        {
            return false;
        }

        return Execute(() =>
        {
            if (!_object.activeInHierarchy
                || !_reservation.Controller._isInitialised)
            {
                throw new InvalidOperationException(
                    "The prepared equipment is not active and initialized.");
            }

            _commitAttempted = true;
            Change(() =>
            {
                // After this flag is set the reference check expects slot 0 to hold the item
                // instead of null.
                _slots[0] = _item;
                _slotWritten = true;
            });
            foreach (var effect in _copiedEffects)
            {
                Change(() => TheForest.Items.Utils.ItemUtils
                    .ApplyEffectsToPlayerStats(effect, true));
            }

            if (_equipped != null)
            {
                Change(() => _equipped.Invoke(_item, 355));
            }

            _committed = true;
        });
    }

    /// <summary>
    /// Non-mutating check that the handoff could still step; BeginFrame re-stamps the revision, so
    /// it re-baselines rather than detecting changes since the last step.
    /// </summary>
    internal bool ReferencesCurrent()
    {
        if (_uncertain || _cancelAttempted || _mutating
            || !OnCurrentOwner())
        {
            return false;
        }

        try
        {
            BeginFrame();
            RequireCurrent();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one forward step; on any exception, if any step has ever been attempted, the handoff
    /// becomes uncertain and both the reservation and its life are retired.
    /// </summary>
    private bool Execute(Action action)
    {
        _mutating = true;
        try
        {
            BeginFrame();
            RequireCurrent();
            action();
            RequireCurrent();
            return true;
        }
        catch (Exception)
        {
            // The flags persist, so after registration has been attempted even a later step that
            // fails its opening checks retires everything.
            if (_registerAttempted || _poseAttempted || _notifyAttempted
                || _commitAttempted)
            {
                _uncertain = true;
                _reservation.Retire();
                _reservation.Source.Life.Retire();
            }

            return false;
        }
        finally
        {
            _mutating = false;
        }
    }

    /// <summary>
    /// Brackets a single native change with full checks so a mismatch is caught right before and
    /// right after it.
    /// </summary>
    private void Change(Action action)
    {
        RequireCurrent();
        action();
        RequireCurrent();
    }

    private bool OnCurrentOwner() =>
        _reservation.Source.Owner.IsCurrentNativeHealthOwner(
            _reservation.Source.Life);

    /// <summary>
    /// Order matters: ownership, then the operation callback, then the snapshot read whose revision
    /// becomes the baseline for RequireCurrent.
    /// </summary>
    private void BeginFrame()
    {
        if (!OnCurrentOwner())
        {
            throw new InvalidOperationException(
                "The equipment life is not current.");
        }

        _requireOperation();
        if (!_reservation.Source.Owner.TryRead(
            out var binding,
            out var snapshot))
        {
            throw new InvalidOperationException(
                "Accepted equipment state is unavailable.");
        }

        _revision = snapshot.Revision;
        _frame = UnityEngine.Time.frameCount;
    }

    /// <summary>
    /// The ownership, frame and revision checks are repeated after the reference sweep so a change
    /// during the sweep itself is also caught.
    /// </summary>
    private void RequireCurrent()
    {
        if (!OnCurrentOwner())
        {
            throw new InvalidOperationException(
                "The equipment life is not current.");
        }

        _requireOperation();
        // Rejects once cancellation has been attempted, which is why the cancellation path uses
        // RequireCancellation instead.
        if (_uncertain || _cancelAttempted
            || !_reservation.IsCurrentOwnership
            || UnityEngine.Time.frameCount != _frame
            || !_reservation.Source.Owner.TryRead(
                out var binding,
                out var snapshot)
            || snapshot.Revision != _revision)
        {
            throw new InvalidOperationException(
                "Accepted equipment state changed during handoff.");
        }

        RequireCapturedReferences();
        _requireOperation();
        if (!_reservation.IsCurrentOwnership
            || UnityEngine.Time.frameCount != _frame
            || !_reservation.Source.Owner.TryRead(
                out binding,
                out snapshot)
            || snapshot.Revision != _revision)
        {
            throw new InvalidOperationException(
                "Accepted equipment state changed during handoff.");
        }
    }

    /// <summary>
    /// Every captured object must be live and pointer-identical to its current native source, and
    /// the inventory must sit in the inventory view with an equipped object and no equip sequence,
    /// throw, quick select or blend coroutine in progress.
    /// </summary>
    private void RequireCapturedReferences()
    {
        if (!Live(_inventory)
            || !Same(_inventory, TheForest.Utils.LocalPlayer._Inventory_k__BackingField)
            || !Live(_stats)
            || !Same(_stats, _reservation.Source.Life.Stats)
            || !Same(_stats, TheForest.Utils.LocalPlayer._Stats_k__BackingField)
            || !Same(_inventory, _reservation.Source.Life.Stats._inventory)
            || !Live(_props)
            || !Same(
                _props,
                _inventory._InventoryProps_k__BackingField)
            || !Same(_inventory, _props._playerInventory)
            || !Live(_animator)
            || !Same(_animator, _props._playerAnimator)
            || !Same(
                _animator,
                _reservation.Source.Life.Stats._animator)
            || !Same(
                _animator,
                TheForest.Utils.LocalPlayer._Animator_k__BackingField)
            || !_inventory.isActiveAndEnabled
            || _inventory._currentView != TheForest.Items.Inventory
                .PlayerInventory.PlayerViews.Inventory
            || _inventory._currentEquipState != TheForest.Items.Inventory
                .PlayerInventory.HandEquipState.EquippedObject
            || _inventory._equipSequenceRight != null
            || _inventory._IsThrowing_k__BackingField
            || _inventory._IsInQuickSelect_k__BackingField
            || _props._leftHandWideBlendCoroutine != null
            || !Same(_item, _reservation.Source.Item)
            || !Same(_data, _item._data)
            || _item._itemID != 355 || _data._id != 355
            || _data._equipmentSlot != global::Sons.Items.Core
                .EquipmentSlot.Primary
            || !Live(_object) || !Same(_object, _reservation.ItemObject)
            || !Same(_object, _item._ItemObject_k__BackingField)
            || !Live(_reservation.Stage.Root)
            || !Same(
                _object.transform.parent,
                _reservation.Stage.Root.transform)
            || !Live(_locator) || !Same(_locator, _definition._heldLocator)
            || !Live(_parent) || !Same(_parent, _locator.parent)
            || !Same(
                _parent,
                _reservation.Stage.Root.transform.parent)
            || !Same(_definitions, _props._propDefinitions)
            || !Same(_definition, FindDefinition())
            || !Same(_slots, _inventory._equipmentSlots)
            || !Same(_next, _inventory._equipmentSlotsNext)
            || _slots.Length <= 1 || _next.Length <= 1
            || _slots[1] != null
            || (_slotWritten ? !Same(_item, _slots[0]) : _slots[0] != null)
            || !Same(_objects, _props._gameObjectInstances)
            || !Same(_manager, _inventory._itemInstanceManager)
            || !Same(_items, _manager._itemsMap)
            || !_items.TryGetValue(355, out var entry)
            || !Same(_entry, entry)
            || !Same(_stored, _entry.UniqueInstances)
            || _entry.Count != 0 || _stored.Count != 0
            || !Same(_effects, _data._equippedStatEffect)
            || _effects.Length != _copiedEffects.Length
            || !SameOptional(_initialized, _props.OnHeldItemInitialized)
            || !SameOptional(_equipped, _inventory.OnItemEquippedEvent)
            || !SameOptional(_removed, _props.OnHeldItemRemoved)
            || !SameOptional(_unequipped, _inventory.OnItemUnequippedEvent)
            || !float.IsFinite(_poseTarget)
            || !float.IsFinite(_poseSpeed) || _poseSpeed < 0
            || _data._leftHandWidePoseBlend != _poseTarget
            || _props._leftHandWidePoseBlendSpeedMultiplier != _poseSpeed)
        {
            throw new InvalidOperationException(
                "The captured equipment handoff changed.");
        }

        // The registered object for item 355 must be present and identical while registered, and
        // absent otherwise.
        var objectFound = _objects.TryGetValue(355, out var registered);
        if (_registered
            ? !objectFound || !Same(_object, registered)
            : objectFound)
        {
            throw new InvalidOperationException(
                "The held-object registration changed.");
        }

        for (var index = 0; index < _next.Length; index++)
        {
            if (_next[index] != null)
            {
                throw new InvalidOperationException(
                    "Another equip operation started.");
            }
        }

        for (var index = 0; index < _copiedEffects.Length; index++)
        {
            if (!Same(_copiedEffects[index], _effects[index]))
            {
                throw new InvalidOperationException(
                    "The equipped effects changed.");
            }
        }
    }

    /// <summary>
    /// Returns the first definition for item 355, or null when none exists; a null or collected
    /// entry before the match throws, and more than 1024 entries is refused.
    /// </summary>
    private global::Sons.Player.InventoryProps.PropDefinition? FindDefinition()
    {
        if (_definitions == null || _definitions.WasCollected
            || _definitions.Count > 1024)
        {
            throw new InvalidOperationException(
                "Held definitions are unavailable.");
        }

        for (var index = 0; index < _definitions.Count; index++)
        {
            var definition = _definitions[index];
            if (definition == null || definition.WasCollected)
            {
                throw new InvalidOperationException(
                    "A held definition is unavailable.");
            }

            if (definition._itemId == 355)
            {
                return definition;
            }
        }

        return null;
    }

    /// <summary>
    /// Unity's bool conversion is false for destroyed objects, so this needs a wrapper that is
    /// non-null, not collected and not destroyed.
    /// </summary>
    private static bool Live(UnityEngine.Object? value) =>
        value is not null
        && !value.WasCollected
        && (bool)value;

    /// <summary>
    /// Identity is the native pointer; two nulls are not the same, so a missing reference always
    /// fails.
    /// </summary>
    private static bool Same(
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? first,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? second) =>
        first is not null
        && second is not null
        && !first.WasCollected
        && !second.WasCollected
        && first.Pointer == second.Pointer;

    /// <summary>
    /// Lets a captured null match only a current null.
    /// </summary>
    private static bool SameOptional(
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? first,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? second)
    {
        return first is not null
            ? Same(first, second)
            : second is null;
    }

    internal bool IsCancelled => _cancelled && !_uncertain;

    /// <summary>
    /// Returns true again if already cancelled; otherwise allows a single attempt, and reports
    /// through uncertain whether native state may be left partly changed.
    /// </summary>
    internal bool TryCancel(Action requireCancellation, out bool uncertain)
    {
        uncertain = _uncertain;
        if (_cancelled)
        {
            return !_uncertain;
        }

        if (_cancelAttempted || _mutating || requireCancellation is null)
        {
            return false;
        }

        _cancelAttempted = true;
        // An uncertain handoff or an unfinished commit is abandoned without touching native state.
        if (_uncertain || _commitAttempted && !_committed)
        {
            _uncertain = true;
            uncertain = true;
            return false;
        }

        _mutating = true;
        try
        {
            RequireCancellationLife();
            requireCancellation();
            RequireCancellationLife();
            if (!_reservation.Source.Owner.TryRead(
                out _,
                out var snapshot))
            {
                throw new InvalidOperationException(
                    "Accepted equipment state is unavailable.");
            }

            // Re-stamps revision and frame so the cancellation checks compare against state at the
            // start of the cancel.
            _revision = snapshot.Revision;
            _frame = UnityEngine.Time.frameCount;
            RequireCancellation(requireCancellation);
            if (_poseApplied && !_poseReversible)
            {
                _uncertain = true;
                uncertain = true;
                return false;
            }

            // Reversal runs in roughly the reverse order of the forward steps: effects, pose
            // variables, wide blend, object registration, removed event, slot 0, unequipped event;
            // e.g. after registration alone only the removal and the removed event run.
            if (_committed)
            {
                foreach (var effect in _copiedEffects)
                {
                    CancelChange(requireCancellation, () =>
                        TheForest.Items.Utils.ItemUtils
                            .ApplyEffectsToPlayerStats(effect, false));
                }
            }

            if (_poseApplied)
            {
                CancelChange(requireCancellation, () =>
                {
                    TheForest.Utils.Items.ItemAnimatorHashHelper
                        .ApplyAnimVars(
                            _data,
                            false,
                            _animator,
                            default(Il2CppSystem.Nullable<
                                global::Sons.Items.Core.EquipmentSlot>));
                    // After this flag, the pose check expects pose variables at 0 or false and the
                    // held-item integer at -1.
                    _poseReversed = true;
                });
                CancelChange(requireCancellation, () =>
                {
                    _animator.SetFloat(
                        global::Sons.Animation.AnimationHashes
                            .LeftHandWidePoseBlendHash,
                        0f);
                    _widePoseCleared = true;
                });
            }

            if (_registered)
            {
                CancelChange(requireCancellation, () =>
                {
                    // Removes only if the registered object is still the captured one; otherwise
                    // the step throws and the handoff becomes uncertain.
                    if (!_objects.TryGetValue(
                            355,
                            out var registered)
                        || !Same(_object, registered)
                        || !_objects.Remove(355))
                    {
                        throw new InvalidOperationException(
                            "The captured held object could not be removed.");
                    }

                    _registered = false;
                });
                if (_removed != null)
                {
                    CancelChange(requireCancellation, () =>
                        _removed.Invoke(355, false));
                }
            }

            if (_slotWritten)
            {
                CancelChange(requireCancellation, () =>
                {
                    if (!Same(_item, _slots[0]))
                    {
                        throw new InvalidOperationException(
                            "The captured equipped item changed.");
                    }

                    _slots[0] = null!;
                    _slotWritten = false;
                });
            }

            if (_committed && _unequipped != null)
            {
                CancelChange(requireCancellation, () =>
                    _unequipped.Invoke(_item, 355));
            }

            RequireCancellation(requireCancellation);

            _cancelled = true;
            return true;
        }
        catch (Exception)
        {
            // Retirement happens only if a reversal action had begun; a failure in the opening
            // checks leaves the handoff not uncertain but still not retryable.
            if (_cancelMutationAttempted)
            {
                _uncertain = true;
                _reservation.Retire();
                _reservation.Source.Life.Retire();
            }

            uncertain = _uncertain;
            return false;
        }
        finally
        {
            _mutating = false;
        }
    }

    /// <summary>
    /// The flag is set before the action so an exception thrown by the action itself also counts as
    /// a possible partial change.
    /// </summary>
    private void CancelChange(
        Action requireCancellation,
        Action action)
    {
        RequireCancellation(requireCancellation);
        _cancelMutationAttempted = true;
        action();
        RequireCancellation(requireCancellation);
    }

    /// <summary>
    /// Requires the same nonzero life generation, a matching equipment binding, and a snapshot that
    /// owns the item and is Alive, Downed or Dead.
    /// </summary>
    private void RequireCancellationLife()
    {
        var source = _reservation.Source;
        if (!OnCurrentOwner()
            || source.Life.LifeGeneration != _life
            || _life == 0
            || !source.Owner.TryRead(
                out var binding,
                out var snapshot)
            || !source.MatchesEquipmentBinding(binding)
            || snapshot.LifeGeneration != _life
            || !snapshot.OwnsPistol
            || snapshot.LifeStage
                is not StrictCombatLifeStage.Alive
                and not StrictCombatLifeStage.Downed
                and not StrictCombatLifeStage.Dead)
        {
            throw new InvalidOperationException(
                "The captured equipment life is unavailable for cancellation.");
        }
    }

    /// <summary>
    /// Mirrors RequireCurrent for cancellation without rejecting on the cancel flag, and
    /// additionally requires the native player not be downed, dying, healing, respawning or dead.
    /// </summary>
    private void RequireCancellation(Action requireCancellation)
    {
        RequireCancellationLife();
        requireCancellation();
        RequireCancellationLife();
        if (_uncertain
            || UnityEngine.Time.frameCount != _frame
            || !_reservation.Source.Owner.TryRead(
                out _,
                out var snapshot)
            || snapshot.Revision != _revision)
        {
            throw new InvalidOperationException(
                "Accepted equipment state changed during cancellation.");
        }

        RequireCapturedReferences();
        if (_stats._playerIsDowned
            || _stats._dyingState != PlayerStats.DyingState.NotDying
            || _stats._healing || _stats._isHealing || _stats._respawning
            || _reservation.Source.Life.Vitals._hasDied)
        {
            throw new InvalidOperationException(
                "Native life presentation already changed.");
        }

        // The animator pose is checked only when a pose was applied.
        if (_poseApplied && _poseReversible)
        {
            RequireCancellationPose();
        }

        requireCancellation();
        RequireCancellationLife();
        if (UnityEngine.Time.frameCount != _frame
            || !_reservation.Source.Owner.TryRead(
                out _,
                out snapshot)
            || snapshot.Revision != _revision)
        {
            throw new InvalidOperationException(
                "Accepted equipment state changed during cancellation.");
        }
    }

    /// <summary>
    /// Records the animator controller, the item's pose variables with their hashes, and each
    /// parameter's hash and type, then decides whether the pose can be reversed.
    /// </summary>
    private void CaptureCancellationPose()
    {
        _poseController = _animator.runtimeAnimatorController;
        _poseVariables = _data._equippedAnimVars;
        _animationHashes = TheForest.Utils.Items.ItemAnimatorHashHelper._hashes;
        var parameters = _animator.parameters;
        // Caps of 128 pose variables and 1024 parameters bound the loops here and in
        // RequireCancellationPose.
        if (!Live(_poseController) || _poseVariables == null
            || _poseVariables.WasCollected || _poseVariables.Length > 128
            || _animationHashes == null || _animationHashes.WasCollected
            || parameters == null || parameters.WasCollected
            || parameters.Length > 1024)
        {
            throw new InvalidOperationException(
                "The captured equipment pose layout is unavailable.");
        }

        _copiedPoseVariables = new global::Sons.Items.Core
            .AnimatorVariables[_poseVariables.Length];
        _poseVariableHashes = new int[_poseVariables.Length];
        for (var index = 0; index < _poseVariables.Length; index++)
        {
            var variable = _poseVariables[index];
            // Each pose variable's enum value indexes the helper's hash table; a value outside
            // that table throws.
            var enumeratedIndex = (int)variable;
            if (enumeratedIndex < 0
                || enumeratedIndex >= _animationHashes.Length)
            {
                throw new InvalidOperationException(
                    "An equipment pose variable is unavailable.");
            }

            _copiedPoseVariables[index] = variable;
            _poseVariableHashes[index] = _animationHashes[enumeratedIndex];
        }

        _poseParameters = new (
            int hash,
            UnityEngine.AnimatorControllerParameterType type)[parameters.Length];
        _poseReversible = true;
        var heldItemParameters = 0;
        var floatParameters = 0;
        var blendParameters = 0;
        for (var index = 0; index < parameters.Length; index++)
        {
            var parameter = parameters[index];
            if (parameter == null || parameter.WasCollected)
            {
                throw new InvalidOperationException(
                    "An equipment animator parameter is unavailable.");
            }

            var hash = parameter.nameHash;
            var type = parameter.type;
            _poseParameters[index] = (hash, type);

            if (hash == global::Sons.Animation.AnimationHashes
                .RightHandHeldItemIdHash)
            {
                heldItemParameters++;
                if (type != UnityEngine.AnimatorControllerParameterType.Int)
                {
                    _poseReversible = false;
                }
            }

            if (hash == global::Sons.Animation.AnimationHashes
                .RightHandHeldItemIdFloatHash)
            {
                floatParameters++;
                if (type != UnityEngine.AnimatorControllerParameterType.Float)
                {
                    _poseReversible = false;
                }
            }

            if (hash == global::Sons.Animation.AnimationHashes
                .LeftHandWidePoseBlendHash)
            {
                blendParameters++;
                if (type != UnityEngine.AnimatorControllerParameterType.Float)
                {
                    _poseReversible = false;
                }
            }

            // Pose variables must map only to Float, Int or Bool parameters and never to the three
            // parameters handled separately; a pose variable with no matching parameter is not
            // rejected.
            foreach (var poseHash in _poseVariableHashes)
            {
                if (poseHash != hash)
                {
                    continue;
                }

                switch (type)
                {
                    case UnityEngine.AnimatorControllerParameterType.Float:
                    case UnityEngine.AnimatorControllerParameterType.Int:
                    case UnityEngine.AnimatorControllerParameterType.Bool:
                        if (hash == global::Sons.Animation.AnimationHashes
                            .RightHandHeldItemIdHash
                            || hash == global::Sons.Animation.AnimationHashes
                            .RightHandHeldItemIdFloatHash
                            || hash == global::Sons.Animation.AnimationHashes
                            .LeftHandWidePoseBlendHash)
                        {
                            _poseReversible = false;
                        }

                        break;
                    default:
                        _poseReversible = false;
                        break;
                }
            }
        }

        _ownedWidePose = _animator.GetFloat(
            global::Sons.Animation.AnimationHashes
                .LeftHandWidePoseBlendHash);
        // Exactly one parameter of each special hash is required; for example, two wide-blend
        // parameters give a count of 2 and make the pose irreversible.
        _poseReversible = _poseReversible
            && heldItemParameters == 1
            && floatParameters == 1
            && blendParameters == 1
            && float.IsFinite(_ownedWidePose);
    }

    /// <summary>
    /// Compares the live layout with the captured one entry by entry, then checks that each owned
    /// parameter holds the value expected for the current reversal stage.
    /// </summary>
    private void RequireCancellationPose()
    {
        var parameters = _animator.parameters;
        if (!Same(_poseController, _animator.runtimeAnimatorController)
            || !Same(_poseVariables, _data._equippedAnimVars)
            || !Same(
                _animationHashes,
                TheForest.Utils.Items.ItemAnimatorHashHelper._hashes)
            || _poseVariables.Length != _copiedPoseVariables.Length
            || parameters == null || parameters.WasCollected
            || parameters.Length != _poseParameters.Length)
        {
            throw new InvalidOperationException(
                "The captured equipment pose layout changed.");
        }

        for (var index = 0; index < _copiedPoseVariables.Length; index++)
        {
            if (_poseVariables[index] != _copiedPoseVariables[index]
                || _animationHashes[
                    (int)_copiedPoseVariables[index]] != _poseVariableHashes[index])
            {
                throw new InvalidOperationException(
                    "The captured equipment pose variables changed.");
            }
        }

        for (var index = 0; index < _poseParameters.Length; index++)
        {
            var parameter = parameters[index];
            var expected = _poseParameters[index];
            if (parameter == null || parameter.WasCollected
                || parameter.nameHash != expected.hash
                || parameter.type != expected.type)
            {
                throw new InvalidOperationException(
                    "The captured animator parameters changed.");
            }

            foreach (var hash in _poseVariableHashes)
            {
                if (hash != expected.hash)
                {
                    continue;
                }

                // Before reversal each pose parameter must read 1, 1 or true; after ApplyAnimVars
                // with false it must read 0, 0 or false.
                var expectedOwned = !_poseReversed;
                var owned = expected.type switch
                {
                    UnityEngine.AnimatorControllerParameterType.Float =>
                        _animator.GetFloat(hash) == (expectedOwned ? 1f : 0f),
                    UnityEngine.AnimatorControllerParameterType.Int =>
                        _animator.GetInteger(hash) == (expectedOwned ? 1 : 0),
                    UnityEngine.AnimatorControllerParameterType.Bool =>
                        _animator.GetBool(hash) == expectedOwned,
                    _ => false,
                };
                if (!owned)
                {
                    throw new InvalidOperationException(
                        "The owned equipment pose changed.");
                }
            }
        }

        // The held-item float must read 355 at every stage; the wide blend must equal the last
        // owned value until it is cleared to 0.
        if (_animator.GetInteger(
                global::Sons.Animation.AnimationHashes
                    .RightHandHeldItemIdHash)
                != (_poseReversed ? -1 : 355)
            || _animator.GetFloat(
                global::Sons.Animation.AnimationHashes
                    .RightHandHeldItemIdFloatHash)
                != 355f
            || _animator.GetFloat(
                global::Sons.Animation.AnimationHashes
                    .LeftHandWidePoseBlendHash)
                != (_widePoseCleared ? 0f : _ownedWidePose))
        {
            throw new InvalidOperationException(
                "The owned held-item pose changed.");
        }
    }
}
