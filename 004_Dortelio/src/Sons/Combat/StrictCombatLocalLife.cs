/*
 * Drives the local player's native down, get-up and respawn presentation from life snapshots that
 * the barrier's owner supplies, so the native body follows that owner's life stage. Advance runs a
 * per-frame phase machine. A Downed or Dead snapshot first prepares an EquipmentStash, then
 * BeginDowned writes the downed state, and the stash moves any held pistol back into inventory
 * through EquipmentCleanup. An Alive snapshot walks through get-up, a delay, a wait on an
 * animation tag and a layer-weight blend. Every native write goes through a Change wrapper that
 * re-proves the captured frame, binding, revision, generation and player component identities
 * before and after the write. Any failure retires the barrier.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Dortelio.Sons.Combat
{
    // Native life writes remain Body-owned. The held pistol is written only
    // through its own owned local equipment Body.
    internal sealed class StrictCombatLocalLife
    {
        /// <summary>
        /// Advance moves Alive to Downed on a Downed or Dead snapshot. From Downed, an Alive
        /// snapshot goes to GetUpDelay for 1 s, then to GetUpTag until animator layer 4 leaves the
        /// get-up tag or 5 s pass, then to Blend until layer 6 reaches weight 1, and then back to
        /// Alive.
        /// </summary>
        private enum Phase { Alive, Downed, GetUpDelay, GetUpTag, Blend }

        /// <summary>
        /// Captures the inventory, its three slot arrays, the item and object maps and the item in
        /// right-hand slot 0 at construction. Execute then unequips that item and stores it back in
        /// the inventory one step at a time, re-checking every captured reference and progress flag
        /// around each write.
        /// </summary>
        private sealed class EquipmentStash
        {
            private readonly StrictCombatLocalLife _life;
            /// <summary>
            /// Life generation at capture. RequireCurrent throws as soon as the barrier's
            /// generation differs, so a stash never outlives the life it was built for.
            /// </summary>
            private readonly ulong _generation;
            private readonly PlayerInventory _inventory;
            private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _slots;
            private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _next;
            private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _previous;
            private readonly global::Sons.Inventory.ItemInstanceManager _manager;
            private readonly Il2CppSystem.Collections.Generic.Dictionary<int, global::Sons.Inventory.ItemInstanceManager.Items> _items;
            private readonly Il2CppSystem.Collections.Generic.Dictionary<int, GameObject> _objects;
            private readonly global::Sons.Inventory.ItemInstance _item;
            private readonly global::Sons.Items.Core.ItemData _data;
            private readonly GameObject _object;
            private readonly StrictCombatLocalWeapon _weapon;
            private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Sons.Items.Core.StatEffect> _effects;
            /// <summary>
            /// Element-by-element copy of the equipped effects. RequireCurrent compares each native
            /// element against it, and Execute iterates it, so the effects applied are exactly the
            /// ones that were checked.
            /// </summary>
            private readonly global::Sons.Items.Core.StatEffect[] _copiedEffects;
            private readonly EquipmentCleanup _cleanup;
            /// <summary>
            /// Set once by ReserveCleanup. Execute refuses to run without it, and a second
            /// ReserveCleanup call throws.
            /// </summary>
            private bool _reserved;
            /// <summary>
            /// Makes Execute single-use, even when it throws partway through.
            /// </summary>
            private bool _attempted;
            /// <summary>
            /// The progress flags from here to _returned are each set at the step that changes the
            /// matching native state. RequireCurrent uses them to switch from checking the original
            /// state to checking the state after that step.
            /// </summary>
            private bool _destroyed;
            private bool _removed;
            private bool _cleared;
            private bool _returned;
            /// <summary>
            /// The three flags from here mirror the controller flags that Execute writes.
            /// RequireCurrent compares the controller to these values, not to constants, so its
            /// check holds both before and after those writes.
            /// </summary>
            private bool _unequipping;
            private bool _stashing;
            private bool _instantDestroy;

            internal global::Sons.Player.InventoryProps Props { get; }
            /// <summary>
            /// Non-null only once the final inventory step has begun. _returned is set inside that
            /// step, before AddItem is called.
            /// </summary>
            internal StrictCombatLocalWeapon ReturnedSource => _returned ? _weapon : null;

            internal EquipmentStash(StrictCombatLocalLife life)
            {
                // No equipped pistol leaves an empty stash. Later capability
                // failures leave the native objects untouched.
                _life = life;
                // Every container is captured even when the hand turns out to be empty, because
                // RequireCurrent checks their identities in both cases.
                _generation = life._barrier.LifeGeneration;
                _inventory = life._inventory;
                Props = _inventory._InventoryProps_k__BackingField;
                _slots = _inventory._equipmentSlots;
                _next = _inventory._equipmentSlotsNext;
                _previous = _inventory._equipmentSlotsPrevious;
                _manager = _inventory._itemInstanceManager;
                _items = _manager._itemsMap;
                _objects = Props._gameObjectInstances;
                // Slot 0 is the held item. RequireCurrent separately requires slot 1 to be empty
                // and every next-slot entry to be null.
                _item = _slots[0];
                if (_item == null) return;
                _data = _item._data;
                _object = _item._ItemObject_k__BackingField;
                // The barrier's owner must already own a weapon record for this exact item.
                // Otherwise construction throws, and TryPrepareEquipmentStash reports failure.
                if (!life._barrier.Owner.TryReadWeaponForStash(
                        life._barrier,
                        _inventory,
                        _item,
                        out StrictCombatLocalWeapon source))
                    throw new InvalidOperationException("The held pistol has no current weapon owner.");
                _weapon = source;
                // Records the controller's instant-destroy flag as it is now, so checks pass
                // before Execute forces it to true.
                _instantDestroy = _weapon.Controller._isInstantDestroy;
                if (_object.GetComponentInChildren<weaponInfo>() != null)
                    throw new InvalidOperationException("The held pistol has legacy collider behavior.");
                _effects = _data._equippedStatEffect;
                if (_effects == null || _effects.WasCollected)
                    throw new InvalidOperationException("Equipped stat effects are unavailable.");
                // A zero-length effect array gives an empty copy, and Execute then applies no
                // effects.
                _copiedEffects = new global::Sons.Items.Core.StatEffect[_effects.Length];
                for (int index = 0; index < _effects.Length; index++)
                    _copiedEffects[index] = _effects[index];
                // Built last and only for a held pistol. The cleanup constructor runs its own
                // RequireCurrent and rejects a controller registered twice as a hit receiver.
                _cleanup = new EquipmentCleanup(life, _weapon);
            }

            internal void ReserveCleanup()
            {
                // Stage every subscription removal; the inventory move has not
                // run yet. Failure before it leaves ownership in the wrapper.
                RequireCurrent();
                // With an empty hand, this only reserves and installs no hook. With a pistol, the
                // weapon hooks must accept suppressing that weapon's own cleanup first.
                if (_reserved || _item != null &&
                    !StrictCombatWeaponHooks.TrySuppressCleanup(_weapon))
                    throw new InvalidOperationException("The pistol cleanup could not be owned.");
                _reserved = true;
            }

            /// <summary>
            /// Runs once, after ReserveCleanup, from BeginDowned. The order is: raise the stash
            /// event, record the previous slot, unlight, remove the captured effects, set the
            /// controller's unequip flags, run the equipment cleanup, destroy the held object,
            /// remove its registration, clear slot 0, raise unequipped, and store the item again.
            /// </summary>
            internal void Execute()
            {
                // The caller validates the owned pose seam before this stage.
                if (!_reserved || _attempted)
                    throw new InvalidOperationException("Equipment stashing is not available.");
                RequireCurrent();
                _attempted = true;
                // Raised even for an empty hand. The empty-hand path ends right after it.
                Il2CppSystem.Action stashEvent = _inventory.OnStashHeldItems;
                if (stashEvent != null) Change(() => stashEvent.Invoke());
                if (_item == null) return;

                // Stores the item in the previous-slot array before any unequip write, while slot
                // 0 still holds it.
                Change(() => _previous[0] = _item);
                Il2CppSystem.Action<bool> litEvent = _inventory.OnRightHandItemLit;
                if (litEvent != null) Change(() => litEvent.Invoke(false));
                // One Change per effect, each passed with false, using the captured copy checked
                // in RequireCurrent.
                foreach (global::Sons.Items.Core.StatEffect effect in _copiedEffects)
                    Change(() => TheForest.Items.Utils.ItemUtils.ApplyEffectsToPlayerStats(effect, false));
                global::Sons.Weapon.RangedWeaponController controller = _weapon.Controller;
                // Each controller flag is written in the same lambda as its local mirror. This
                // keeps the RequireCurrent that runs after the write in agreement with the
                // controller.
                Change(() => { controller._isUnequipping = true; _unequipping = true; });
                Change(() => { controller._isStashing = true; _stashing = true; });
                Change(() => controller._isDropping = false);
                Change(() => controller._isEquippingPrevious = false);
                Change(() => { controller._isInstantDestroy = true; _instantDestroy = true; });
                Change(() => controller.UnequipStartedHook());
                Change(() => TheForest.Utils.Items.ItemAnimatorHashHelper.ApplyAnimVars(_data, false, _life._animator, null));
                Change(() => _life._animator.SetFloat(global::Sons.Animation.AnimationHashes.LeftHandWidePoseBlendHash, 0f));

                // Each cleanup write is routed through this stash's Change. It is therefore
                // checked against the stash's state and, through the stash's RequireCurrent,
                // against the cleanup's state too.
                _cleanup.Execute(change => Change(change));
                // _destroyed is set before Destroy, so later checks stop reading the held object
                // and its controller.
                Change(() => { _destroyed = true; UnityEngine.Object.Destroy(_object); });
                Change(() => {
                    // The object map must still hold key 355. A missing key throws inside Change,
                    // and the caller's catch retires the barrier.
                    if (!_objects.Remove(355))
                        throw new InvalidOperationException("The held object disappeared.");
                    _removed = true;
                });
                Il2CppSystem.Action<int, bool> removedEvent = Props.OnHeldItemRemoved;
                if (removedEvent != null) Change(() => removedEvent.Invoke(355, false));
                // Once _cleared is set, RequireCurrent requires slot 0 to be empty instead of
                // holding the captured item.
                Change(() => { _slots[0] = null; _cleared = true; });
                var unequippedEvent = _inventory.OnItemUnequippedEvent;
                if (unequippedEvent != null)
                    Change(() => unequippedEvent.Invoke(_item, 355));
                // _returned is set before AddItem. The check that follows then requires the item
                // map entry for 355 to hold exactly this one unique instance, and a false return
                // throws.
                Change(() => {
                    _returned = true;
                    // This is the exposed, final native storage attempt.
                    if (!_inventory.AddItem(
                            355,
                            1,
                            true,
                            true,
                            _item))
                        throw new InvalidOperationException("The pistol was not returned to inventory.");
                });
                // Final proof of the stored state after the last Change.
                RequireCurrent();
            }

            /// <summary>
            /// Stash-level checks surround the life-level Change. The life-level Change marks the
            /// operation as written and runs its own context check around the action.
            /// </summary>
            private void Change(Action action)
            {
                RequireCurrent();
                _life.Change(action);
                RequireCurrent();
            }

            /// <summary>
            /// The life context is checked first. Then the captured containers must be the same
            /// native objects, the hand must be idle with no throw, quick select, wide-blend
            /// coroutine or pending next slot, slot 1 must be empty, and the item-specific rules
            /// must match the current progress flags.
            /// </summary>
            internal void RequireCurrent()
            {
                _life.RequireCurrent();
                // Every type is proven without constructing a native,
                // collectible Unity value.
                if (_life._barrier.LifeGeneration != _generation ||
                    !Same(Props, _inventory._InventoryProps_k__BackingField) ||
                    !Same(_inventory, Props._playerInventory) ||
                    !Same(_life._animator, Props._playerAnimator) ||
                    Props._leftHandWideBlendCoroutine != null ||
                    !Same(_slots, _inventory._equipmentSlots) ||
                    !Same(_next, _inventory._equipmentSlotsNext) ||
                    !Same(_previous, _inventory._equipmentSlotsPrevious) ||
                    _slots.Length <= 1 ||
                    _previous.Length <= 0 ||
                    _slots[1] != null ||
                    _inventory._currentEquipState != PlayerInventory.HandEquipState.Idle ||
                    _inventory._equipSequenceRight != null ||
                    _inventory._IsThrowing_k__BackingField ||
                    _inventory._IsInQuickSelect_k__BackingField ||
                    !Same(_manager, _inventory._itemInstanceManager) ||
                    !Same(_items, _manager._itemsMap) ||
                    !Same(_objects, Props._gameObjectInstances))
                    throw new InvalidOperationException("Equipment ownership changed during stashing.");
                for (int index = 0; index < _next.Length; index++)
                    if (_next[index] != null) throw new InvalidOperationException("Another equipment operation started.");

                global::Sons.Inventory.ItemInstance current = _slots[0];
                // An empty stash only requires slot 0 to stay empty.
                if (_item == null)
                {
                    if (current != null)
                        throw new InvalidOperationException("The empty hand changed.");
                    _life.RequireCurrent();
                    return;
                }

                // Before _cleared, slot 0 must still be the captured item. After it, slot 0 must
                // be empty. The item's capture rules must also still hold: ID 355, right-hand
                // slot, unique instances, storable, a maximum of at least 1, ownership of item
                // 402, and an unchanged effect array.
                if ((_cleared ? current != null : !Same(_item, current)) ||
                    _item._itemID != 355 ||
                    !Same(_data, _item._data) ||
                    _data._id != 355 ||
                    _data._equipmentSlot != global::Sons.Items.Core.EquipmentSlot.Right ||
                    !_data._eachInstanceIsUnique ||
                    _data._alwaysDropOnUnequip ||
                    _data._canNotBeStored ||
                    _data._maxAmount < 1 ||
                    !_inventory.Owns(402, null) ||
                    !Same(_effects, _data._equippedStatEffect) ||
                    _effects.Length != _copiedEffects.Length)
                    throw new InvalidOperationException("The pistol cannot be stored under its captured rules.");
                for (int index = 0; index < _copiedEffects.Length; index++)
                    if (!Same(_effects[index], _copiedEffects[index]))
                        throw new InvalidOperationException("Equipped stat effects changed.");
                // Object and controller state is checked only until Destroy is issued. The
                // controller flags must equal the mirrors, and no reload, charge, throw or
                // first-look action may be running.
                if (!_destroyed)
                {
                    if (!Same(_object, _item._ItemObject_k__BackingField) ||
                        !Same(_weapon.Controller, _object.GetComponentInChildren<global::Sons.Weapon.CompactPistolWeaponController>()) ||
                        !Same(_item, _weapon.Controller._itemInstance) ||
                        !Same(_weapon.Weapon, _weapon.Controller._rangedWeapon) ||
                        !Same(_weapon.Weapon, _weapon.Module._rangedWeapon) ||
                        !Same(_weapon.Ammo, _weapon.Module._ammo) ||
                        !Same(_weapon.Ammo, _weapon.Weapon._ammo) ||
                        !_weapon.Controller._isInitialised ||
                        _weapon.Controller._firstLookIsRunning ||
                        _weapon.Controller._isUnequipping != _unequipping ||
                        _weapon.Controller._isStashing != _stashing ||
                        _weapon.Controller._isDropping ||
                        _weapon.Controller._isEquippingPrevious ||
                        _weapon.Controller._isInstantDestroy != _instantDestroy ||
                        _weapon.Controller._reloadDelay != null ||
                        _weapon.Controller._reloadQueued ||
                        _weapon.Controller._isReloading ||
                        _weapon.Controller._isCharging ||
                        _weapon.Controller._itemWasThrown)
                        throw new InvalidOperationException("The held pistol changed.");
                    _cleanup.RequireCurrent();
                }
                // Before removal, key 355 must map to the same native object, compared by pointer
                // alone. After removal, the key must be absent.
                bool registered = _objects.TryGetValue(355, out GameObject registeredObject);
                if (_removed ? registered :
                    !registered || !PointerSame(_object, registeredObject))
                    throw new InvalidOperationException("The held-object registration changed.");
                // Before the return, an entry for 355 may be absent or must be completely empty.
                // After it, the entry must hold a count of 1 and exactly this instance.
                bool stored = _items.TryGetValue(355, out global::Sons.Inventory.ItemInstanceManager.Items collection);
                if (_returned)
                {
                    if (!stored || collection == null ||
                        collection.WasCollected ||
                        collection.Count != 1 ||
                        collection.UniqueInstances == null ||
                        collection.UniqueInstances.WasCollected ||
                        collection.UniqueInstances.Count != 1 ||
                        !Same(_item, collection.UniqueInstances[0]))
                        throw new InvalidOperationException("The exact pistol transfer could not be confirmed.");
                }
                else if (stored && (collection == null ||
                    collection.WasCollected ||
                    collection.Count != 0 ||
                    collection.UniqueInstances == null ||
                    collection.UniqueInstances.WasCollected ||
                    collection.UniqueInstances.Count != 0))
                    throw new InvalidOperationException("Inventory changed before the pistol transfer.");
                _life.RequireCurrent();
            }

            /// <summary>
            /// Compares native pointers only, without the collection and Unity liveness tests that
            /// Same applies.
            /// </summary>
            private static bool PointerSame(
                Il2CppObjectBase first, Il2CppObjectBase second) =>
                first != null && second != null &&
                first.Pointer == second.Pointer;
        }

        /// <summary>
        /// Captures the controller's animator hooks, input actions, hit-react registration, aim
        /// stimuli, reload tutorial and swap-ammo prompt. Execute resets them in a fixed order
        /// through a write delegate supplied by the caller, and RequireCurrent proves none of them
        /// has been swapped in the meantime.
        /// </summary>
        private sealed class EquipmentCleanup
        {
            private readonly StrictCombatLocalLife _life;
            private readonly StrictCombatLocalWeapon _weapon;
            private readonly global::Sons.Weapon.RangedWeaponController _controller;
            private readonly Animator _animator;
            private readonly PlayerAnimatorControl _animation;
            private readonly global::Sons.Animation.AnimationEventReceiver _receiver;
            private readonly global::Sons.Input.SonsInputMapping _mapping;
            private readonly InputActionMap _defaultMap;
            private readonly InputAction _reload;
            private readonly InputAction _secondary;
            private readonly Il2CppSystem.Collections.Generic.List<IHitReactReceiver> _hitReceivers;
            private readonly IHitReactReceiver _hitReceiver;
            private readonly GameObject _aimStimuli;
            private readonly HudGui _hud;
            private readonly PlayerTutorials _tutorials;
            private readonly GameObject _reloading;
            private readonly global::Sons.Gui.UiManager _ui;
            private readonly Il2CppSystem.Collections.Generic.List<global::Sons.Gui.UiElement> _elements;
            private readonly global::Sons.Gui.UiElement _swapAmmo;
            private readonly GameObject _swapTarget;
            /// <summary>
            /// Registration count found at construction, either 0 or 1. Together with _removed it
            /// gives the count RequireCurrent expects.
            /// </summary>
            private readonly bool _registered;
            private bool _attempted;
            private bool _removed;

            internal EquipmentCleanup(
                StrictCombatLocalLife life,
                StrictCombatLocalWeapon weapon)
            {
                // Construction is side-effect free and proves first occurrence.
                _life = life;
                _weapon = weapon;
                _controller = weapon.Controller;
                _animator = _controller._playerAnimator;
                _animation = _controller._playerAnimatorControl;
                _receiver = _controller._receiver;
                // Input mapping and its actions are read once, so RequireCurrent can later detect
                // a replaced mapping.
                _mapping = global::Sons.Input.InputSystem._sonsInputMapping;
                _defaultMap = _mapping.m_default;
                _reload = _mapping.m_default_Reload;
                _secondary = _mapping.m_default_SecondaryAction;
                _hitReceivers = life._stats._hitReactReceivers;
                // The same controller, viewed through the interface that the hit-react list
                // stores.
                _hitReceiver = _controller.Cast<IHitReactReceiver>();
                // More than one entry throws. Zero entries is accepted, and Execute then expects
                // Remove to return false.
                int registrations = CountHitRegistrations();
                if (registrations > 1)
                    throw new InvalidOperationException("The held controller has duplicate hit-react registrations.");
                _registered = registrations == 1;
                _aimStimuli = life._stimuli._playerAimStimuli;
                // HUD and UI are optional. When a parent is null, its children stay null, and
                // RequireCurrent then requires the current instance to be null as well.
                _hud = HudGui._instance;
                if (_hud != null)
                {
                    _tutorials = _hud._tutorials;
                    if (_tutorials != null) _reloading = _tutorials._reloading;
                }
                _ui = global::Sons.Gui.UiManager._instance;
                if (_ui != null)
                {
                    _elements = _ui._elements;
                    _swapAmmo = _ui.FindElement("screen.swapAmmo", null);
                    if (_swapAmmo != null) _swapTarget = _swapAmmo._target;
                }
                RequireCurrent();
            }

            /// <summary>
            /// Checks the life context first, then every captured source against its current value.
            /// It ends with the life context again, because the checks between can call into native
            /// code.
            /// </summary>
            internal void RequireCurrent()
            {
                _life.RequireCurrent();
                // Native local singletons are compared without boxing or
                // constructing the collectible Unity wrapper.
                if (!Same(_controller, _weapon.Controller) ||
                    !Same(_animator, _controller._playerAnimator) ||
                    !Same(_animator, _life._animator) ||
                    !Same(_animation, _controller._playerAnimatorControl) ||
                    !Same(_animation, _life._animation) ||
                    !Same(_receiver, _controller._receiver) ||
                    _controller._firstLookIsRunning ||
                    _controller._itemWasThrown ||
                    !Same(_mapping, global::Sons.Input.InputSystem._sonsInputMapping) ||
                    !Same(_defaultMap, _mapping.m_default) ||
                    !Same(_reload, _mapping.m_default_Reload) ||
                    !Same(_secondary, _mapping.m_default_SecondaryAction) ||
                    !Same(_hitReceivers, _life._stats._hitReactReceivers) ||
                    !Same(_hitReceiver, _controller) ||
                    CountHitRegistrations() != (_registered && !_removed ? 1 : 0) ||
                    !SameOptional(_aimStimuli, _life._stimuli._playerAimStimuli) ||
                    !SameOptional(_hud, HudGui._instance) ||
                    !SameOptional(_ui, global::Sons.Gui.UiManager._instance))
                    throw new InvalidOperationException("Equipment cleanup lost its captured sources.");
                // Tutorial identities are checked only under a captured HUD. The reload object is
                // checked only under captured tutorials.
                if (_hud != null && (!SameOptional(_tutorials, _hud._tutorials) ||
                    _tutorials != null && !SameOptional(_reloading, _tutorials._reloading)))
                    throw new InvalidOperationException("The captured reload tutorial changed.");
                if (_ui != null)
                {
                    if (!Same(_elements, _ui._elements))
                        throw new InvalidOperationException("The captured UI registrations changed.");
                    global::Sons.Gui.UiElement current = _ui.FindElement("screen.swapAmmo", null);
                    // When no prompt was captured, the lookup must still find none. Otherwise it
                    // must find the same element with the same target.
                    if (_swapAmmo == null ? current != null : !Same(_swapAmmo, current) ||
                        !SameOptional(_swapTarget, _swapAmmo._target))
                        throw new InvalidOperationException("The captured ammunition prompt changed.");
                }
                _life.RequireCurrent();
            }

            /// <summary>
            /// Single use, even if a write throws. Each reset goes through the caller's change
            /// delegate. Hit-react removal comes last, and _removed is set before the count check
            /// so that later checks expect zero.
            /// </summary>
            internal void Execute(Action<Action> change)
            {
                RequireCurrent();
                if (_attempted)
                    throw new InvalidOperationException("Equipment cleanup was already attempted.");
                _attempted = true;
                change(() => _controller.UnregisterEvents());
                change(() => _animator.SetBool(global::Sons.Animation.AnimationHashes.EmptyWeaponHash, false));
                change(() => _animator.SetBool(global::Sons.Animation.AnimationHashes.attackHash, false));
                change(() => _animator.SetBool(global::Sons.Animation.AnimationHashes.drawBowBoolHash, false));
                change(() => _controller.SetIsReloading(false));
                change(() => _controller.SetClampedSpine(false));
                if (_swapTarget != null) change(() => _swapTarget.SetActive(false));
                if (_reloading != null) change(() => _reloading.SetActive(false));
                // The inventory's left-hand first-look suppression is cleared only when this
                // controller requests suppression.
                if (_controller._shouldSuppressLeftHandFirstLook)
                    change(() => _life._inventory._suppressLeftHandFirstLookAts = false);
                if (_aimStimuli != null) change(() => _life._stimuli.DisableAimStimuli());
                change(() => global::Sons.Input.InputSystem.SetRangedWeaponAimingState(false));
                change(() => _controller.StopAllCoroutines());
                change(() => {
                    // If the controller was registered, Remove must return true. If it was not,
                    // Remove must return false. In both cases no copy may remain.
                    bool removed = _hitReceivers.Remove(_hitReceiver);
                    _removed = true;
                    if (removed != _registered || CountHitRegistrations() != 0)
                        throw new InvalidOperationException("The held controller's hit-react removal could not be confirmed.");
                });
            }

            /// <summary>
            /// Linear scan that counts entries which are the same native object as the captured
            /// receiver.
            /// </summary>
            private int CountHitRegistrations()
            {
                int count = 0;
                for (int index = 0; index < _hitReceivers.Count; index++)
                    if (Same(_hitReceiver, _hitReceivers[index])) count++;
                return count;
            }

            /// <summary>
            /// Checked with `is not null`, so a captured object that has since been destroyed still
            /// goes through Same and fails there. A null capture requires a null current value.
            /// </summary>
            private static bool SameOptional(UnityEngine.Object captured, UnityEngine.Object current) =>
                captured is not null ? Same(captured, current) : current is null;
        }

        /// <summary>
        /// Source of the owner, life generation, stats, vitals and respawn timer. Retire is called
        /// on it after any failure.
        /// </summary>
        private readonly StrictCombatLifeBarrier _barrier;
        private readonly PlayerStats _stats;
        private readonly PlayerInventory _inventory;
        private readonly PlayerAnimatorControl _animation;
        private readonly Animator _animator;
        private readonly FirstPersonCharacter _movement;
        private readonly SimpleMouseRotator _bodyRotation;
        private readonly SimpleMouseRotator _cameraRotation;
        private readonly camFollowHead _camera;
        private readonly global::Sons.Ai.Vail.StimuliTypes.PlayerStimuli _stimuli;
        private readonly Rigidbody _rigidbody;
        private readonly BoltEntity _entity;
        private readonly IPlayerState _networkState;
        private readonly Il2CppReferenceArray<global::Sons.Animation.ILayerBehaviourActivator> _reviveLayers;
        private Phase _phase;
        private StrictCombatBinding _binding;
        /// <summary>
        /// Last accepted snapshot. RequireCurrent requires the owner's current revision and
        /// generation to equal it.
        /// </summary>
        private StrictCombatSnapshot _accepted;
        /// <summary>
        /// Frame of the current operation. RequireCurrent throws once Time.frameCount differs, so
        /// each operation must finish within one frame.
        /// </summary>
        private int _frame;
        private float _now;
        /// <summary>
        /// Last accepted Time.time. Advance rejects time that moves backwards or is not finite.
        /// </summary>
        private float _lastTime;
        /// <summary>
        /// Time the current phase began. The 0.5 s, 1 s and 5 s thresholds are measured from it.
        /// </summary>
        private float _started;
        private float _blend;
        /// <summary>
        /// -1 lets the first blend step run in the frame that enters Blend. Afterwards the blend
        /// advances at most once per frame.
        /// </summary>
        private int _blendFrame = -1;
        /// <summary>
        /// Set when projection applied or any Change started. It decides between MutationUncertain
        /// and Unavailable on failure, and between Presented and AlreadyCurrent on success.
        /// </summary>
        private bool _wrote;
        /// <summary>
        /// True between BeginGetUp's registration of the revive layers and their unregistration in
        /// FinishGetUp or BeginDowned.
        /// </summary>
        private bool _layersRegistered;
        private bool _deathBoolCleared;
        private bool _controlsRepeated;
        /// <summary>
        /// Captured only after a placement succeeds. CanCompleteRespawn requires these to still
        /// match the player's current objects.
        /// </summary>
        private Transform _respawnTransform;
        private Transform _respawnForceTarget;
        private Transform _respawnForceTransform;
        private Rigidbody _respawnRigidbody;
        private ForceLocalPosZero _respawnForce;
        /// <summary>
        /// Generation of the life placed by PlaceRespawn, and 0 before any placement.
        /// CanCompleteRespawn requires it to equal the barrier's current generation.
        /// </summary>
        private ulong _placedLife;
        /// <summary>
        /// Null until TryPrepareEquipmentStash succeeds. It is replaced on each new preparation.
        /// </summary>
        private EquipmentStash _equipmentStash;

        internal bool CanCompleteRespawn(
            in StrictCombatBinding binding,
            in StrictCombatSnapshot state)
        {
            // Read-only post-continuation authority proof. Submit no action.
            try
            {
                // Every proof below must finish in the frame it started, or the result is false.
                int frame = Time.frameCount;
                // Requires a placement for the current generation, a downed pose with controls
                // already disabled twice, no swim, knockdown or landing handling, the same
                // transform, rigidbody and force component as at placement, and an owner snapshot
                // that is still the caller's revision and generation.
                return _placedLife != 0UL &&
                    _placedLife == _barrier.LifeGeneration &&
                    _phase == Phase.Downed &&
                    _controlsRepeated &&
                    ControlsCurrent() && DownedMatches() &&
                    !_movement._isAnimControllerSwimming &&
                    _animation._knockdownTime <= 0f &&
                    !_movement._activeHandlingLanded &&
                    Same(_respawnTransform,
                        TheForest.Utils.LocalPlayer._Transform_k__BackingField) &&
                    Same(_respawnRigidbody,
                        TheForest.Utils.LocalPlayer._Rigidbody_k__BackingField) &&
                    Same(_respawnRigidbody, _rigidbody) &&
                    Same(_respawnForce, _animation._forceLocalPosZero) &&
                    Same(_respawnForceTarget, _respawnForce.target) &&
                    Same(_respawnForceTransform, _respawnForce.tr) &&
                    _barrier.Owner.TryRead(out StrictCombatBinding currentBinding,
                        out StrictCombatSnapshot currentState) &&
                    currentBinding.SameBinding(in binding) &&
                    currentState.Revision == state.Revision &&
                    currentState.LifeGeneration == state.LifeGeneration &&
                    frame == Time.frameCount;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sequence used by the respawn path: CanPlaceRespawn, then PlaceRespawn, then
        /// CanCompleteRespawn.
        /// </summary>
        internal bool CanPlaceRespawn(
            in StrictCombatBinding binding,
            in StrictCombatSnapshot state)
        {
            // Read-only proof. Dead is treated as revive pose, not armored Body
            // witness. Timer/player count and measured controls also remain
            // owned by the respawn coordinator.
            try
            {
                int frame = Time.frameCount;
                // Besides Downed with controls disabled twice, the snapshot must be Dead with a
                // nonzero generation that equals both the accepted and the barrier generation, and
                // the owner must still report that same Dead revision.
                return _phase == Phase.Downed &&
                    _controlsRepeated &&
                    state.LifeStage == StrictCombatLifeStage.Dead &&
                    state.LifeGeneration != 0UL &&
                    _accepted.LifeGeneration == state.LifeGeneration &&
                    _barrier.LifeGeneration == state.LifeGeneration &&
                    ControlsCurrent() && DownedMatches() &&
                    !_movement._isAnimControllerSwimming &&
                    _animation._knockdownTime <= 0f &&
                    !_movement._activeHandlingLanded &&
                    _barrier.Owner.TryRead(out StrictCombatBinding currentBinding,
                        out StrictCombatSnapshot currentState) &&
                    currentBinding.SameBinding(in binding) &&
                    currentState.Revision == state.Revision &&
                    currentState.LifeGeneration == state.LifeGeneration &&
                    currentState.LifeStage == StrictCombatLifeStage.Dead &&
                    frame == Time.frameCount;
            }
            catch (Exception) { return false; }
        }

        internal StrictCombatRespawnPlacement PlaceRespawn(
            in StrictCombatBinding binding,
            in StrictCombatSnapshot state,
            in StrictCombatRespawnOffer offer)
        {
            // FirstPersonCharacter.TeleportTo only schedules movement, so this
            // uses the native exact/reset respawn path and observes the
            // player's normal Transform. Only that final Unity call may throw
            // after landing, reported as Uncertain. Before it, no native write.
            bool native = false;
            try
            {
                if (!CanPlaceRespawn(in binding, in state) || !offer.IsValid)
                    return StrictCombatRespawnPlacement.Rejected;
                // Adopts the caller's binding and snapshot and the current frame, so
                // RequireCurrent proves against them for the rest of this call.
                _binding = binding;
                _accepted = state;
                _frame = Time.frameCount;
                RequireCurrent();
                Transform transform = TheForest.Utils.LocalPlayer._Transform_k__BackingField;
                Rigidbody rigidbody = TheForest.Utils.LocalPlayer._Rigidbody_k__BackingField;
                ForceLocalPosZero force = _animation._forceLocalPosZero;
                if (!Same(transform, transform) || !Same(rigidbody, _rigidbody) ||
                    !Same(force, force))
                    return StrictCombatRespawnPlacement.Rejected;
                Transform forceTarget = force.target;
                Transform forceTransform = force.tr;
                // Combines the full life check with CanPlaceRespawn and the identities of the
                // transform, rigidbody and force component captured just above.
                void RequireRespawnCurrent()
                {
                    RequireCurrent();
                    if (!CanPlaceRespawn(in _binding, in _accepted) ||
                        !Same(transform,
                            TheForest.Utils.LocalPlayer._Transform_k__BackingField) ||
                        !Same(rigidbody,
                            TheForest.Utils.LocalPlayer._Rigidbody_k__BackingField) ||
                        !Same(rigidbody, _rigidbody) ||
                        !Same(force, _animation._forceLocalPosZero) ||
                        !Same(forceTarget, force.target) ||
                        !Same(forceTransform, force.tr))
                        throw new InvalidOperationException("The respawn placement lost its captured context.");
                    RequireCurrent();
                }
                // Converts the offer's components into Unity types.
                var position = new UnityEngine.Vector3(
                    offer.Position.X, offer.Position.Y, offer.Position.Z);
                var rotation = new UnityEngine.Quaternion(
                    offer.Rotation.X, offer.Rotation.Y,
                    offer.Rotation.Z, offer.Rotation.W);
                RequireRespawnCurrent();
                native = true;
                TheForest.Utils.LocalPlayer.TeleportToForPlayerSpawn(position, rotation);
                RequireRespawnCurrent();
                UnityEngine.Vector3 observed = transform.position;
                RequireRespawnCurrent();
                // Accepts a squared distance of up to 1, which is a distance of one unit. For
                // example, an offset of (0.5, 0.5, 0.5) gives 0.75 and passes, while (0.6, 0.6,
                // 0.6) gives 1.08 and throws.
                double dx = observed.x - position.x;
                double dy = observed.y - position.y;
                double dz = observed.z - position.z;
                if (!float.IsFinite(observed.x) || !float.IsFinite(observed.y) ||
                    !float.IsFinite(observed.z) ||
                    dx * dx + dy * dy + dz * dz > 1d)
                    throw new InvalidOperationException("The respawn placement could not be observed at its destination.");

                // These are stored only after the observed position is accepted. _placedLife is
                // set last, and that is what enables CanCompleteRespawn.
                _respawnTransform = transform;
                _respawnRigidbody = rigidbody;
                _respawnForce = force;
                _respawnForceTarget = forceTarget;
                _respawnForceTransform = forceTransform;
                _placedLife = state.LifeGeneration;
                return StrictCombatRespawnPlacement.Placed;
            }
            catch (Exception)
            {
                if (!native)
                    return StrictCombatRespawnPlacement.Rejected;
                _barrier.Retire();
                return StrictCombatRespawnPlacement.Uncertain;
            }
        }

        /// <summary>
        /// Reads every player component without validating it. TryCapture validates the result
        /// through ControlsCurrent and its state checks.
        /// </summary>
        private StrictCombatLocalLife(StrictCombatLifeBarrier barrier)
        {
            _barrier = barrier;
            _stats = barrier.Stats;
            _inventory = TheForest.Utils.LocalPlayer._Inventory_k__BackingField;
            _animation = TheForest.Utils.LocalPlayer._AnimControl_k__BackingField;
            _animator = TheForest.Utils.LocalPlayer._Animator_k__BackingField;
            _movement = TheForest.Utils.LocalPlayer._FpCharacter_k__BackingField;
            _bodyRotation = TheForest.Utils.LocalPlayer._MainRotator_k__BackingField;
            _cameraRotation = TheForest.Utils.LocalPlayer._CamRotator_k__BackingField;
            _camera = TheForest.Utils.LocalPlayer._CamFollowHead_k__BackingField;
            _stimuli = TheForest.Utils.LocalPlayer._PlayerStimuli_k__BackingField;
            _entity = TheForest.Utils.LocalPlayer.Entity;
            _networkState = _entity.GetState<IPlayerState>();
            // ControlsCurrent later also requires this rigidbody to be the movement component's
            // rigidbody.
            _rigidbody = _animation.controller;
            _reviveLayers = _stats._getupLayerBehaviourActivators;
            _lastTime = Time.time;
        }

        internal bool OwnedBy(StrictCombatLifeBarrier barrier) => ReferenceEquals(_barrier, barrier);

        // Refuse an already transitioning heart instead of fighting the
        // native handoff during capture.
        internal static bool TryCapture(
            StrictCombatLifeBarrier barrier,
            out StrictCombatLocalLife life)
        {
            // Requires that the barrier holds native health, that all component identities agree,
            // that time is finite, and that the player is alive, not downed, not healing and not
            // respawning. The animator must have more than 6 layers, because layer 6 is blended,
            // and the revive activators must be live, all within one frame. Any exception yields
            // false with a null life.
            life = null;
            try
            {
                if (!barrier.Owner.IsCurrentNativeHealthOwner(barrier)) return false;
                int frame = Time.frameCount;
                var value = new StrictCombatLocalLife(barrier);
                if (!value.ControlsCurrent() ||
                    !float.IsFinite(value._lastTime) ||
                    value._stats._dyingState != PlayerStats.DyingState.Alive ||
                    value._stats._playerIsDowned ||
                    value._stats._healing ||
                    value._stats._isHealing ||
                    value._stats._respawning ||
                    value._animator.layerCount <= 6 ||
                    value._reviveLayers == null ||
                    value._reviveLayers.WasCollected ||
                    frame != Time.frameCount) return false;
                life = value;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Called per frame with the owner's current binding and snapshot. Each call starts a new
        /// proof frame and clears _wrote. Early statuses return without retiring, and only thrown
        /// exceptions retire the barrier.
        /// </summary>
        internal StrictCombatLocalLifeStatus Advance(
            in StrictCombatBinding binding,
            in StrictCombatSnapshot state)
        {
            _binding = binding;
            _accepted = state;
            _frame = Time.frameCount;
            _now = Time.time;
            _wrote = false;
            try
            {
                RequireCurrent();
                // An empty exception message is enough here, because the catch only looks at
                // _wrote.
                if (!float.IsFinite(_now) || _now < _lastTime)
                    throw new InvalidOperationException();
                _lastTime = _now;

                // Applied counts as a write. AlreadyCurrent continues. MutationUncertain is passed
                // on, and any other projection status returns Unavailable without touching the
                // pose.
                StrictCombatHealthProjectionStatus projection =
                    _barrier.Owner.ProjectLocalHealth();
                if (projection == StrictCombatHealthProjectionStatus.Applied)
                    _wrote = true;
                else if (projection != StrictCombatHealthProjectionStatus.AlreadyCurrent)
                    return projection == StrictCombatHealthProjectionStatus.MutationUncertain
                        ? StrictCombatLocalLifeStatus.MutationUncertain
                        : StrictCombatLocalLifeStatus.Unavailable;

                // Re-read after projection. Healing controls are exclusive
                // with the multiplayer disable gate; no heal start is made.
                RequireCurrent();
                StrictCombatLifeStage stage = state.LifeStage;
                bool down = stage == StrictCombatLifeStage.Downed ||
                    stage == StrictCombatLifeStage.Dead;
                // Swimming, an active knockdown or landing handling blocks every down step and
                // every recovery step. An alive player in the Alive phase skips this check.
                if ((down || _phase != Phase.Alive) &&
                    (_movement._isAnimControllerSwimming ||
                     _animation._knockdownTime > 0f ||
                     _movement._activeHandlingLanded))
                    return StrictCombatLocalLifeStatus.UnsupportedContext;
                // An empty right hand remains a live blend, but Down must
                // never begin while an item action owns the hand.
                if (down && _phase == Phase.Alive && _animation.doingFullBodyAction)
                    return StrictCombatLocalLifeStatus.UnsupportedContext;
                // Prepared on every down transition from a non-Downed phase, including one that
                // interrupts get-up. On failure, nothing of the downed pose is written.
                if (down && _phase != Phase.Downed && !TryPrepareEquipmentStash())
                    return StrictCombatLocalLifeStatus.UnsupportedContext;

                if (down)
                {
                    if (_phase != Phase.Downed)
                    {
                        BeginDowned();
                        _phase = Phase.Downed;
                        _started = _now;
                        _deathBoolCleared = _controlsRepeated = false;
                    }
                    // For example, with a phase start at 10.0 s, the death bool is cleared on the
                    // first frame at or after 10.5 s, and controls are disabled again at or after
                    // 11.0 s.
                    if (!_deathBoolCleared && _now - _started >= 0.5f)
                    {
                        // Native optional/delayed death-bool write.
                        Change(() => _animator.SetBool(
                            global::Sons.Animation.AnimationHashes.deathBoolHash, false));
                        _deathBoolCleared = true;
                    }
                    if (!_controlsRepeated && _now - _started >= 1f)
                    {
                        DisableControls();
                        // These two native delayed calls are gated on the
                        // local player's current controls.
                        Change(() => _camera.SetFollowAnim(true));
                        Change(() => _animator.ResetTrigger(
                            global::Sons.Animation.AnimationHashes.knockBackTriggerHash));
                        _controlsRepeated = true;
                    }
                    // No success result until both armed native observations
                    // have been measured against their owned barriers.
                    RequireCurrent();
                    // Every down frame must observe the full downed state, and any mismatch
                    // retires the barrier.
                    if (!DownedMatches()) throw new InvalidOperationException();
                    RequireCurrent();
                    // Dead asks for respawn even before the one-second control repeat has run.
                    if (state.LifeStage == StrictCombatLifeStage.Dead) return StrictCombatLocalLifeStatus.RespawnRequired;
                    // Downed reports Pending until the control repeat is done. After that it
                    // reports Presented if this frame wrote, otherwise AlreadyCurrent.
                    return !_controlsRepeated ? StrictCombatLocalLifeStatus.Pending :
                        _wrote ? StrictCombatLocalLifeStatus.Presented :
                        StrictCombatLocalLifeStatus.AlreadyCurrent;
                }

                // Any stage other than Alive, Downed or Dead is refused.
                if (state.LifeStage != StrictCombatLifeStage.Alive)
                    return StrictCombatLocalLifeStatus.UnsupportedContext;
                if (_phase == Phase.Downed)
                {
                    BeginGetUp();
                    _phase = Phase.GetUpDelay;
                    _started = _now;
                }
                // The one-second delay counts from BeginGetUp.
                if (_phase == Phase.GetUpDelay && _now - _started >= 1f)
                {
                    _phase = Phase.GetUpTag;
                    _started = _now;
                }
                if (_phase == Phase.GetUpTag)
                {
                    // Waits for layer 4 to leave the get-up tag, but no longer than 5 s after
                    // entering GetUpTag.
                    bool ready = _now - _started >= 5f;
                    if (!ready)
                    {
                        ready = _animator.GetCurrentAnimatorStateInfo(4).tagHash !=
                            global::Sons.Animation.AnimationHashes.getupHash;
                        RequireCurrent();
                    }
                    if (ready)
                    {
                        FinishGetUp();
                        _phase = Phase.Blend;
                        // The blend starts from the current weight clamped to 0 to 1, so a partly
                        // weighted layer does not drop back to 0.
                        _blend = Mathf.Clamp01(_animator.GetLayerWeight(6));
                        RequireCurrent();
                        _blendFrame = -1;
                    }
                }
                if (_phase == Phase.Blend && _blendFrame != _frame)
                {
                    float delta = Time.deltaTime;
                    if (!float.IsFinite(delta) || delta < 0f || !float.IsFinite(_blend))
                        throw new InvalidOperationException();
                    // Rises at 2 per second, so a blend from 0 takes 0.5 s. For example, at 60 fps
                    // each step adds about 0.033, and a start at 0.4 finishes in about 0.3 s.
                    _blend += 2.0f * delta;
                    Change(() => _animator.SetLayerWeight(6, Mathf.Clamp01(_blend)));
                    _blendFrame = _frame;
                    if (_blend >= 1f)
                    {
                        // Completion requires the full alive state and a layer weight of exactly 1
                        // read back.
                        if (!AliveMatches() || _animator.GetLayerWeight(6) != 1f)
                            throw new InvalidOperationException();
                        RequireCurrent();
                        _phase = Phase.Alive;
                    }
                }
                RequireCurrent();
                // Pending for every phase except Alive. Otherwise Presented or AlreadyCurrent,
                // depending on _wrote.
                return _phase != Phase.Alive ? StrictCombatLocalLifeStatus.Pending :
                    _wrote ? StrictCombatLocalLifeStatus.Presented :
                    StrictCombatLocalLifeStatus.AlreadyCurrent;
            }
            catch (Exception)
            {
                // A native method called below may have run to completion
                // before a later Unity proxy getter failed. Do not submit
                // another local life operation from this instance.
                _barrier.Retire();
                return _wrote ? StrictCombatLocalLifeStatus.MutationUncertain :
                    StrictCombatLocalLifeStatus.Unavailable;
            }
        }

        /// <summary>
        /// _wrote is set before the action runs, so an action that throws still reports
        /// MutationUncertain.
        /// </summary>
        private void Change(System.Action action)
        {
            RequireCurrent();
            _wrote = true;
            action();
            RequireCurrent();
        }

        /// <summary>
        /// Throws unless the call is in the same frame, the player components are unchanged, and
        /// the owner still reports the accepted binding, revision and generation.
        /// </summary>
        private void RequireCurrent()
        {
            if (Time.frameCount != _frame ||
                !ControlsCurrent() ||
                !_barrier.Owner.TryRead(out StrictCombatBinding binding,
                    out StrictCombatSnapshot state) ||
                !binding.SameBinding(in _binding) ||
                state.Revision != _accepted.Revision ||
                state.LifeGeneration != _accepted.LifeGeneration)
                throw new InvalidOperationException("The local life operation lost its captured context.");
        }

        /// <summary>
        /// Requires the barrier to still own native health. Every captured component must be the
        /// same native object as the player's current one, and, where stats, animation or movement
        /// also reference a component, as theirs too. The respawn timer must also be unchanged.
        /// </summary>
        private bool ControlsCurrent() =>
            _barrier.Owner.IsCurrentNativeHealthOwner(_barrier) &&
            Same(_inventory, TheForest.Utils.LocalPlayer._Inventory_k__BackingField) &&
            Same(_inventory, _stats._inventory) &&
            Same(_animation, TheForest.Utils.LocalPlayer._AnimControl_k__BackingField) &&
            Same(_animator, TheForest.Utils.LocalPlayer._Animator_k__BackingField) &&
            Same(_animator, _stats._animator) &&
            Same(_animator, _animation._animator) &&
            Same(_movement, TheForest.Utils.LocalPlayer._FpCharacter_k__BackingField) &&
            Same(_bodyRotation, TheForest.Utils.LocalPlayer._MainRotator_k__BackingField) &&
            Same(_cameraRotation, TheForest.Utils.LocalPlayer._CamRotator_k__BackingField) &&
            Same(_camera, TheForest.Utils.LocalPlayer._CamFollowHead_k__BackingField) &&
            Same(_camera, _stats._cameraFollow) &&
            Same(_stimuli, TheForest.Utils.LocalPlayer._PlayerStimuli_k__BackingField) &&
            Same(_rigidbody, _animation.controller) &&
            Same(_rigidbody, _movement._rigidbody) &&
            Same(_entity, TheForest.Utils.LocalPlayer.Entity) &&
            Same(_networkState, _entity.GetState<IPlayerState>()) &&
            Same(_reviveLayers, _stats._getupLayerBehaviourActivators) &&
            TimerUnchanged();

        /// <summary>
        /// With a captured timer, stats must hold the same timer and its GameObject must be
        /// inactive. Without one, stats must hold none.
        /// </summary>
        private bool TimerUnchanged()
        {
            global::Sons.Multiplayer.MultiplayerRespawnTimer timer = _stats._mpRespawnTimerGui;
            return _barrier.Timer is not null ? Same(_barrier.Timer, timer) &&
                !_barrier.Timer.gameObject.activeInHierarchy : timer is null;
        }

        /// <summary>
        /// The state BeginDowned and DisableControls produce: dying and downed flags set locally
        /// and on the network, vitals marked as died, no healing, empty hands, and the inventory,
        /// movement and both rotators disabled.
        /// </summary>
        private bool DownedMatches() =>
            _stats._dyingState == PlayerStats.DyingState.Dying &&
            _networkState.Dying == 1 && _stats._playerIsDowned &&
            _barrier.Vitals._hasDied && !_stats._healing &&
            _inventory.RightHandItem == null && _inventory.LeftHandItem == null &&
            !_inventory.enabled && !_movement.enabled &&
            !_bodyRotation.enabled && !_cameraRotation.enabled;

        /// <summary>
        /// The state FinishGetUp produces. It does not check hand contents.
        /// </summary>
        private bool AliveMatches() =>
            _stats._dyingState == PlayerStats.DyingState.Alive &&
            _networkState.Dying == 0 && !_stats._playerIsDowned &&
            !_barrier.Vitals._hasDied && !_stats._healing &&
            _inventory.enabled && _movement.enabled &&
            _bodyRotation.enabled && _cameraRotation.enabled;

        /// <summary>
        /// Both values must be non-null, not collected, and the same native pointer. The Unity
        /// overload also requires both objects to still exist on the Unity side.
        /// </summary>
        private static bool Same(Il2CppObjectBase first, Il2CppObjectBase second)
            => first != null && second != null && !first.WasCollected &&
               !second.WasCollected && first.Pointer == second.Pointer;
        private static bool Same(UnityEngine.Object first, UnityEngine.Object second)
            => first != null && second != null && !first.WasCollected &&
               !second.WasCollected && first && second &&
               first.Pointer == second.Pointer;

        /// <summary>
        /// Runs only after TryPrepareEquipmentStash has succeeded. Cleanup is reserved before the
        /// first write, so a refusal there leaves nothing written. The inventory is closed and
        /// disabled before the stash moves the pistol, and controls are disabled after the movement
        /// and camera resets.
        /// </summary>
        private void BeginDowned()
        {
            _equipmentStash.ReserveCleanup();
            Change(() => _animation.StopCoroutine("smoothEnableLayerNew"));
            Change(() => _animation.StopCoroutine("smoothDisableLayerNew"));
            // Drops revive layers still registered from an interrupted get-up.
            if (_layersRegistered)
            {
                Change(() => _animation.UnregisterLayerBehaviourActivators(_reviveLayers));
                _layersRegistered = false;
            }
            Change(() => _rigidbody.velocity = Vector3.zero);
            Il2CppSystem.Action interrupted = _animation.OnActionInterrupted;
            if (interrupted != null) Change(() => interrupted.Invoke());
            Change(() => _inventory.Close(true));
            Change(() => _inventory.enabled = false);
            // Throws from the stash propagate to Advance, which retires the barrier and reports
            // MutationUncertain, because earlier Changes have already set _wrote.
            _equipmentStash.Execute();
            Change(() => _movement.SetIsInMidAction(true));
            Change(() => _movement.SetAnimatorJumpBool(false));
            Change(() => _movement.StopCoroutine("startJumpTimer"));
            Change(() => _movement._jumpTimerIsRunning = false);
            Change(() => _movement._isJumping = false);
            Change(() => _movement.fallShakeBlock = false);
            // The step helper is re-enabled only when it was off.
            if (!_movement._stepHelperEnabled)
            {
                Change(() => _movement._stepHelperEnabled = true);
                Change(() => _movement.UpdateStepHelperEnabled());
            }
            Change(() => _movement.CancelInvoke("EnableAnimatorJumpBoolAfterDelay"));
            // Jump type and the jump bool are reset only while no jump cooldown is active.
            if (!_movement.jumpCoolDown)
            {
                Change(() => _animator.SetInteger(
                    global::Sons.Animation.AnimationHashes.jumpTypeHash, 0));
                Change(() => _movement.SetAnimatorJumpBool(false));
            }
            Change(() => _movement.ClearFallDamageFlag());
            Change(() => _movement._landingVelocityY = 0f);
            Change(() => _cameraRotation._originalRotation = Quaternion.identity);
            // Zeroes only the x and y target angles and keeps z.
            Change(() => {
                Vector3 angles = _cameraRotation._targetAngles;
                angles.x = angles.y = 0f;
                _cameraRotation._targetAngles = angles;
            });
            DisableControls();
            Change(() => _movement.resetPhysicMaterial());
            Change(() => global::Sons.Gui.UiManager.SetShowTutorialsUi(false));
            Change(() => _animator.SetBool(
                global::Sons.Animation.AnimationHashes.stickBlockHash, false));
            Change(() => _animator.SetFloat(
                global::Sons.Animation.AnimationHashes.TwoArmBlockHash, 0f));
            Change(() => _animator.SetFloat(
                global::Sons.Animation.AnimationHashes.singleArmBlockHash, 0f));
            // These flags, together with the Dying value below, are exactly what DownedMatches
            // reads.
            Change(() => _stats._playerIsDowned = true);
            Change(() => _stats._healing = false);
            Change(() => _barrier.Vitals._hasDied = true);
            Change(() => _animator.SetBool(
                global::Sons.Animation.AnimationHashes.injuredBoolHash, true));
            Change(() => _animator.SetBool(
                global::Sons.Animation.AnimationHashes.deathBoolHash, true));
            Change(() => _animator.SetBool(
                global::Sons.Animation.AnimationHashes.firstDeathHash, true));
            Change(() => _camera.SetFollowAnim(true));
            Change(() => global::Sons.Gui.UiManager.SetShowHud(false));
            Change(() => global::Sons.Gui.UiManager.SetShowInWorldUi(false));
            // The remaining public wrapper, enum and local networking calls.
            Change(() => _stats.StopDyingMpAudio());
            Change(() => _stats._dyingState = PlayerStats.DyingState.Dying);
            Change(() => _networkState.Dying = 1);
            Change(() => _stimuli.SetAlive(false));
            Change(() => _stimuli.SetDowned(true));
        }

        /// <summary>
        /// Reverses the downed flags and restores the HUD, but leaves controls disabled until
        /// FinishGetUp. doingFullBodyAction and _healing are held true while the get-up runs.
        /// </summary>
        private void BeginGetUp()
        {
            Change(() => _stats._dyingState = PlayerStats.DyingState.Alive);
            Change(() => _networkState.Dying = 0);
            Change(() => _stimuli.SetDowned(false));
            Change(() => _stimuli.SetAlive(true));
            Change(() => _movement.SetIsInMidAction(false));
            Change(() => _stats._playerDeathCount = 0);
            Change(() => _barrier.Vitals._hasDied = false);
            Change(() => _camera.SetFollowAnim(true));
            Change(() => _animator.SetBool(
                global::Sons.Animation.AnimationHashes.injuredBoolHash, false));
            Change(() => _animator.SetBool(
                global::Sons.Animation.AnimationHashes.deathBoolHash, false));
            Change(() => _animation.doingFullBodyAction = true);
            // Register the revive layer behaviours before the delayed native
            // get-up observation; FinishGetUp unregisters this same collection.
            Change(() => _animation.RegisterLayerBehaviourActivators(_reviveLayers));
            _layersRegistered = true;
            Change(() => _stats.StopDyingMpAudio());
            Change(() => _stats._playerIsDowned = false);
            Change(() => _inventory.SetCurrentView(PlayerInventory.PlayerViews.World));
            Change(() => global::Sons.Gui.UiManager.SetShowHud(true));
            Change(() => global::Sons.Gui.UiManager.SetShowInWorldUi(true));
            Change(() => _stats._healing = true);
        }

        /// <summary>
        /// Unregisters the revive layers registered by BeginGetUp, then re-enables the inventory,
        /// rotators and movement, clears the get-up flags and unlocks the player and view.
        /// </summary>
        private void FinishGetUp()
        {
            if (_layersRegistered)
            {
                Change(() => _animation.UnregisterLayerBehaviourActivators(_reviveLayers));
                _layersRegistered = false;
            }
            Change(() => _inventory.enabled = true);
            Change(() => _bodyRotation.enabled = true);
            Change(() => _cameraRotation.enabled = true);
            Change(() => _movement.enabled = true);
            Change(() => _camera.InstantUnlockInPlace(false));
            Change(() => _movement.DisableMovementSlow());
            Change(() => _animation._spineBendEnabled = true);
            Change(() => _animation.StopCoroutine("smoothDisableLayerNew"));
            Change(() => _animation.doingFullBodyAction = false);
            Change(() => _movement.SetIsInMidAction(false));
            Change(() => _animation.SetPlayerLocked(false));
            Change(() => _movement.UnLockView());
            Change(() => global::Sons.Gui.UiManager.SetShowTutorialsUi(true));
            Change(() => _stats._healing = false);
            // Movement is unlocked only when the inventory is in the World view at this point.
            if (_inventory._currentView == PlayerInventory.PlayerViews.World)
                Change(() => _movement._movementLocked = false);
        }

        /// <summary>
        /// Called once on entering Downed and again one second later. _controlsRepeated records
        /// that second call.
        /// </summary>
        private void DisableControls()
        {
            Change(() => _movement.enabled = false);
            Change(() => _bodyRotation.enabled = false);
            Change(() => _cameraRotation.enabled = false);
        }

        internal bool IsReadyForEquipment()
        {
            // Body states only. Merely holding equipment must not disqualify
            // this coordinated life instance.
            try
            {
                // Requires the Alive phase with the full alive state. The owner must report Alive
                // for the barrier's generation with the pistol owned, and the state is proven
                // again before the same frame ends.
                if (!ControlsCurrent() || _phase != Phase.Alive || !AliveMatches())
                    return false;
                int frame = Time.frameCount;
                bool owner = _barrier.Owner.TryRead(out StrictCombatBinding binding,
                    out StrictCombatSnapshot state) &&
                    state.LifeStage == StrictCombatLifeStage.Alive &&
                    state.LifeGeneration == _barrier.LifeGeneration &&
                    state.OwnsPistol;
                return owner && frame == Time.frameCount && ControlsCurrent() && AliveMatches();
            }
            catch (Exception) { return false; }
        }

        internal bool TryReadStashedEquipment(out StrictCombatLocalWeapon source)
        {
            // No held weapon after revival is valid. A pistol moved here for
            // Downed is still stored and can never be read as unarmed.
            source = null;
            if (!IsReadyForEquipment()) return false;
            // Only a stash that reached its final inventory step exposes a weapon. That weapon
            // must also belong to this barrier.
            source = _equipmentStash?.ReturnedSource;
            return source != null && ReferenceEquals(source.Life, _barrier);
        }

        private bool TryPrepareEquipmentStash()
        {
            // No pistol is an exact empty state; none of these writes run.
            _equipmentStash = null;
            try
            {
                RequireCurrent();
                var stash = new EquipmentStash(this);
                stash.RequireCurrent();
                // The equipment pose must be owned before the stash is kept. A refusal returns
                // false with no stash stored.
                if (!StrictCombatLifeHooks.TryOwnEquipmentPose(
                        _barrier, _inventory, stash.Props, _animator))
                    return false;
                // No setup or staged subscription removal has been made. The
                // intentional equip pose records restoration here.
                stash.RequireCurrent();
                _equipmentStash = stash;
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
