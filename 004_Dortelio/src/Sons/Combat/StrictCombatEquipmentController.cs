/*
 * Captures one equipped item's ranged weapon controller, together with every player object it
 * depends on, then applies a fixed set of initialization writes under repeated consistency checks,
 * can play a one-shot equip sound, and finally removes its hit-react registration. TryCapture
 * builds an instance only when the reservation holds current ownership and the owner snapshot can
 * be read, and it records the frame and the snapshot revision. TryInitialize, ReferencesCurrent,
 * TryPlayEquipAudio and TryDetach each refuse to run off the capturing thread. Every check goes
 * through Require, which throws, and each of these methods turns that throw into a false return. A
 * failure after a write has been attempted calls Fail, which retires the reservation and the
 * source life. A failure before any write retires only this instance.
 */
using Bolt;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons.Combat
{
    /// <summary>
    /// Each instance is single use: initialization, equip audio and detach can each be attempted
    /// once, and a failed check leaves the instance retired.
    /// </summary>
    internal sealed class StrictCombatEquipmentController
    {
        private readonly StrictCombatPreparedEquipment _reservation;
        private readonly Action _requireOperation;
        /// <summary>
        /// Managed thread id at capture; every entry point compares the current thread id against
        /// it before doing anything.
        /// </summary>
        private readonly int _thread;
        private readonly global::Sons.Inventory.ItemInstance _item;
        private readonly global::Sons.Items.Core.ItemData _data;
        private readonly string _itemName;
        private readonly global::Sons.Weapon.RangedWeaponController _controller;
        private readonly Animator _animator;
        private readonly Animator _weaponAnimator;
        private readonly Animator _initialWeaponAnimator;
        private readonly PlayerAnimatorControl _control;
        private readonly Transform _root;
        private readonly Transform _camera;
        private readonly Transform _controllerTransform;
        private readonly PlayerStats _stats;
        private readonly PlayerInventory _inventory;
        private readonly FirstPersonCharacter _movement;
        private readonly BoltEntity _entity;
        private readonly Entity _attachment;
        private readonly IPlayerState _networkState;
        private readonly Il2CppSystem.Collections.Generic.List<IHitReactReceiver> _hitReceivers;
        private readonly IHitReactReceiver _hitReceiver;
        /// <summary>
        /// Number of times the controller already appeared in the stats hit-react list at capture
        /// (0 or 1); it decides whether TryInitialize adds the controller, and what count
        /// RequireCurrent expects until then.
        /// </summary>
        private readonly int _initialRegistrations;
        /// <summary>
        /// Camera reset coroutine seen at capture; TryInitialize stops it only if it was non-null.
        /// </summary>
        private readonly Coroutine _cameraReset;
        private readonly bool _hasFirstLook;
        private readonly bool _everyFirstLook;
        private readonly bool _forceFirstLook;
        private readonly bool _suppressRight;
        private readonly bool _suppressLeft;
        /// <summary>
        /// True when the item has a first-look and right-hand first-looks are not suppressed; only
        /// then are the saved player state and the seen-entry snapshot captured and re-checked.
        /// </summary>
        private readonly bool _requiresHistory;
        private readonly bool _hasVariant;
        private readonly bool _canBePlated;
        private readonly bool _isPlated;
        private readonly int _variantNumber;
        private readonly Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.ItemInstanceModule> _modules;
        /// <summary>
        /// Copy of the module list taken at capture, so RequireCurrent can detect reordering or
        /// replacement within the live list.
        /// </summary>
        private readonly global::Sons.Inventory.ItemInstanceModule[] _moduleEntries;
        private readonly global::Sons.Inventory.ItemPlatingItemInstanceModule _plating;
        private readonly global::Sons.Inventory.VisualVariantItemInstanceModule _variant;
        private readonly global::Sons.Player.PlayerState _savedState;
        private readonly global::Sons.Player.PlayerStateData _savedData;
        private readonly Il2CppSystem.Collections.Generic.List<global::Sons.Settings.PersistentValue> _savedEntries;
        /// <summary>
        /// Seen-entry snapshot; the name, type and value below are copied at capture so
        /// RequireSavedState can detect later edits to the entry.
        /// </summary>
        private readonly global::Sons.Settings.PersistentValue _seenEntry;
        private readonly string _seenKey;
        private readonly string _seenName;
        private readonly int _seenType;
        private readonly bool _seenValue;
        /// <summary>
        /// Set on the first TryInitialize call, before any work, so a throw partway through cannot
        /// lead to a second attempt.
        /// </summary>
        private bool _attempted;
        /// <summary>
        /// Set by Change before each write; the TryInitialize catch uses it to choose between Fail
        /// and a quiet retirement.
        /// </summary>
        private bool _mutationAttempted;
        /// <summary>
        /// These record writes this instance made, so RequireCurrent expects the written value
        /// instead of the value seen at capture.
        /// </summary>
        private bool _initializedWritten;
        private bool _weaponAnimatorWritten;
        /// <summary>
        /// Set before the hit-react Add, so TryDetach still tries to remove the controller even if
        /// the Add or its verification threw.
        /// </summary>
        private bool _registrationAttempted;
        private bool _registered;
        private bool _initialized;
        /// <summary>
        /// Set only by Fail; an uncertain instance blocks every entry point through RequireLife.
        /// </summary>
        private bool _uncertain;
        private bool _retired;
        private bool _detachAttempted;
        /// <summary>
        /// Frame number and owner snapshot revision that RequireFrame compares against; BeginFrame
        /// refreshes both at the start of each operation.
        /// </summary>
        private int _frame;
        private ulong _revision;
        private bool _equipAudioAttempted;
        private bool _equipAudioRequested;

        /// <summary>
        /// Reads every dependency from the reservation and LocalPlayer and throws through Require
        /// on any dead or inconsistent one. Frame and revision are not set here; TryCapture assigns
        /// them after construction.
        /// </summary>
        private StrictCombatEquipmentController(StrictCombatPreparedEquipment reservation, Action requireOperation)
        {
            _reservation = reservation;
            _requireOperation = requireOperation;
            _thread = Environment.CurrentManagedThreadId;
            _item = reservation.Source.Item;
            _data = _item._data;
            _controller = reservation.Controller;
            Require(Live(_controller) && Live(_data));
            _itemName = _data._name;
            _controllerTransform = _controller.transform;
            _animator = _controller._playerAnimator;
            _control = _controller._playerAnimatorControl;
            _root = _controller._playerRootTransform;
            _stats = reservation.Source.Life.Stats;
            _inventory = reservation.Source.Inventory;
            _camera = LocalPlayer._MainCamTr_k__BackingField;
            _movement = LocalPlayer._FpCharacter_k__BackingField;
            _entity = LocalPlayer._Entity_k__BackingField;
            Require(Live(_entity) && _entity.isAttached);
            _attachment = _entity._entity;
            _networkState = _entity.GetState<IPlayerState>();
            Require(Live(_control) && Live(_root) && Live(_stats));
            _cameraReset = _control._smoothResetCameraYPositionRoutine;
            _initialWeaponAnimator = _controller._weaponAnimator;
            // When the controller has no weapon animator, one found on the controller's own
            // GameObject is used; TryInitialize later writes it back only in this case.
            _weaponAnimator = (object)_initialWeaponAnimator == null
                ? _controllerTransform.GetComponent<Animator>()
                : _initialWeaponAnimator;
            _hitReceivers = _stats._hitReactReceivers;
            _hitReceiver = _controller.Cast<IHitReactReceiver>();
            // A count above 1 means duplicate registrations, which TryDetach cannot reduce to zero
            // with its single Remove, so capture is refused.
            _initialRegistrations = CountRegistrations();
            Require(_initialRegistrations <= 1);
            _hasFirstLook = _data._hasFirstLook;
            _everyFirstLook = _data._playFirstLookAtBeforeEveryEquip;
            _forceFirstLook = global::Sons.Weapon.HeldControllerBase._forceFirstLook;
            _suppressRight = _inventory._suppressRightHandFirstLookAts;
            _suppressLeft = _controller._shouldSuppressLeftHandFirstLook;
            _hasVariant = _data._hasVisualVariant;
            _canBePlated = _data._canBePlated;
            _modules = _item._modules;
            // The module count is capped at 32, and each module must be a valid wrapper.
            Require(Valid(_modules) && _modules.Count <= 32);
            _moduleEntries = new global::Sons.Inventory.ItemInstanceModule[_modules.Count];
            for (int index = 0; index < _moduleEntries.Length; index++)
            {
                global::Sons.Inventory.ItemInstanceModule module = _modules[index];
                Require(Valid(module));
                _moduleEntries[index] = module;
                var plating = module.TryCast<global::Sons.Inventory.ItemPlatingItemInstanceModule>();
                var variant = module.TryCast<global::Sons.Inventory.VisualVariantItemInstanceModule>();
                if ((object)plating != null)
                {
                    // A second plating module or a second variant module is rejected, so _plating
                    // and _variant refer to the single module of each kind.
                    Require((object)_plating == null);
                    _plating = plating;
                }
                if ((object)variant != null)
                {
                    Require((object)_variant == null);
                    _variant = variant;
                }
            }
            // When the item data claims plating or a visual variant, the matching module must be
            // present.
            Require((!_canBePlated || Valid(_plating)) && (!_hasVariant || Valid(_variant)));
            _isPlated = (object)_plating != null && _plating._isPlated;
            _variantNumber = (object)_variant == null ? 0 : _variant._variantNum;
            // The lookup key gets a suffix only when the item can be plated and is plated;
            // otherwise the base key is used unchanged.
            _seenKey = "seenFirstTimeEquip_00000355" + (_canBePlated && _isPlated ? "_Solafite" : "");

            _requiresHistory = _hasFirstLook && !_suppressRight;
            if (_requiresHistory)
            {
                // Forced or every-equip first-looks cannot be skipped by a saved seen flag, so
                // capture is refused in either case.
                Require(!_forceFirstLook && !_everyFirstLook);
                var states = _root.GetComponentsInChildren<global::Sons.Player.PlayerState>(false);
                // The false argument excludes inactive children, so exactly one active PlayerState
                // must exist under the player root.
                Require(Valid(states) && states.Length == 1);
                _savedState = states[0];
                Require(Live(_savedState));
                _savedData = _savedState._data;
                Require(Valid(_savedData));
                _savedEntries = _savedData._entries;
                // The entry may be absent; its name, type and value are copied only when it is
                // found, and RequireFirstLookSkipped then rejects an absent entry.
                _seenEntry = FindSeenEntry();
                if ((object)_seenEntry != null)
                {
                    _seenName = _seenEntry.Name;
                    _seenType = (int)_seenEntry.SettingType;
                    _seenValue = _seenEntry.BoolValue;
                }
            }
            // Construction fails unless equipping would skip the first-look animation, so the
            // controller is never captured for an equip that would play it.
            RequireFirstLookSkipped();
        }

        /// <summary>
        /// True only after a completed TryInitialize that has not since failed or been detached.
        /// </summary>
        internal bool IsInitialized => _initialized && !_retired && !_uncertain && !_detachAttempted;
        internal bool IsUncertain => _uncertain;
        internal bool IsEquipAudioRequested => _equipAudioRequested;

        /// <summary>
        /// Returns false instead of throwing for null arguments, lost ownership, an unreadable
        /// owner, or any failed check in the constructor or RequireCurrent.
        /// </summary>
        internal static bool TryCapture(
            StrictCombatPreparedEquipment reservation,
            Action requireOperation,
            out StrictCombatEquipmentController controller)
        {
            controller = null;
            try
            {
                if (reservation == null || requireOperation == null ||
                    !reservation.IsCurrentOwnership)
                {
                    return false;
                }
                int frame = Time.frameCount;
                StrictCombatBinding binding;
                StrictCombatSnapshot snapshot;
                if (!reservation.Source.Owner.TryRead(out binding, out snapshot))
                {
                    return false;
                }
                ulong revision = snapshot.Revision;
                // The operation callback runs, and ownership is checked again, before the
                // constructor reads any game object.
                requireOperation();
                Require(reservation.IsCurrentOwnership);
                var instance = new StrictCombatEquipmentController(reservation, requireOperation);
                // The constructor does not set the frame and revision; they are assigned here so
                // the RequireCurrent below compares against the values read at the top of this
                // call.
                instance._frame = frame;
                instance._revision = revision;
                instance.RequireCurrent();
                controller = instance;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One attempt only, on the capturing thread, and never after retirement or detach.
        /// </summary>
        internal bool TryInitialize()
        {
            if (Environment.CurrentManagedThreadId != _thread || _attempted || _retired || _detachAttempted)
            {
                return false;
            }
            _attempted = true;
            try
            {
                // BeginFrame adopts the current frame and revision; every later check in this call
                // requires that neither has changed.
                BeginFrame();
                RequireCurrent();
                Change(() =>
                {
                    // The flag is set right after the write, so the RequireCurrent at the end of
                    // Change expects _isInitialised to be true.
                    _controller._isInitialised = true;
                    _initializedWritten = true;
                });
                if (_canBePlated)
                {
                    Change(() =>
                    {
                        _networkState.RightHandItemPlatingState = _isPlated ? 1 : 0;
                        // Each network write is read back after the full check; a value the state
                        // does not keep makes Require throw, and the catch then calls Fail.
                        RequireCurrent();
                        Require(_networkState.RightHandItemPlatingState == (_isPlated ? 1 : 0));
                    });
                }
                if (_hasVariant)
                {
                    Change(() =>
                    {
                        _networkState.RightHandVisualVariantNum = _variantNumber;
                        RequireCurrent();
                        Require(_networkState.RightHandVisualVariantNum == _variantNumber);
                    });
                }
                // Registers only when the controller was absent at capture; setting _registered
                // makes RequireCurrent expect exactly one entry from then on.
                if (_initialRegistrations == 0)
                {
                    Change(() =>
                    {
                        _registrationAttempted = true;
                        _hitReceivers.Add(_hitReceiver);
                        _registered = true;
                        RequireCurrent();
                        Require(CountRegistrations() == 1);
                    });
                }

                if ((object)_cameraReset != null)
                {
                    Change(() => _control.StopCoroutine(_cameraReset));
                }
                // Zeroes only the camera's local y and keeps x and z; for example (0.1, 1.6, 0)
                // becomes (0.1, 0, 0). A non-finite component aborts before any write.
                Change(() =>
                {
                    Vector3 position = _camera.localPosition;
                    Require(float.IsFinite(position.x) && float.IsFinite(position.y) &&
                        float.IsFinite(position.z));
                    position.y = 0f;
                    _camera.localPosition = position;
                    RequireCurrent();
                    Require(_camera.localPosition == position);
                });
                if (_suppressLeft)
                {
                    Change(() =>
                    {
                        _inventory._suppressLeftHandFirstLookAts = true;
                        RequireCurrent();
                        Require(_inventory._suppressLeftHandFirstLookAts);
                    });
                }

                Change(() =>
                {
                    _networkState.ShowLoadedAmmo = false;
                    RequireCurrent();
                    Require(!_networkState.ShowLoadedAmmo);
                });
                // Stores the fallback animator found at capture only when the controller had none;
                // _weaponAnimatorWritten switches RequireCurrent to expect the stored one.
                if ((object)_initialWeaponAnimator == null)
                {
                    Change(() =>
                    {
                        _controller._weaponAnimator = _weaponAnimator;
                        _weaponAnimatorWritten = true;
                    });
                }
                // A final full check precedes setting _initialized, because RequireCurrent
                // performs its pre-initialization checks only while _initialized is false.
                RequireCurrent();
                _initialized = true;
                return true;
            }
            catch (Exception)
            {
                // Once any write was attempted, the game state may be partly changed, so the
                // reservation and source life are retired through Fail; before that, only this
                // instance is retired.
                if (_mutationAttempted)
                {
                    Fail();
                }
                else
                {
                    _retired = true;
                }
                return false;
            }
        }

        /// <summary>
        /// Re-anchors to the current frame and repeats the full check. A failure calls Fail because
        /// initialization writes have already been made.
        /// </summary>
        internal bool ReferencesCurrent()
        {
            if (!IsInitialized || Environment.CurrentManagedThreadId != _thread)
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
                Fail();
                return false;
            }
        }

        /// <summary>
        /// Runs at most once per instance. It sets the retirement flags first, which also blocks
        /// every other entry point from then on.
        /// </summary>
        internal bool TryDetach()
        {
            if (Environment.CurrentManagedThreadId != _thread || _detachAttempted)
            {
                return false;
            }
            _detachAttempted = true;
            _retired = true;
            _initialized = false;
            // With no registration attempted, there is nothing to undo, so detach succeeds at
            // once.
            if (!_registrationAttempted)
            {
                return true;
            }
            // RequireCurrent is not used here: with _retired and _detachAttempted already set,
            // RequireLife inside it would always throw. Only the receiver and the list identity
            // are checked instead.
            try
            {
                Require(Live(_stats) && Live(_controller) &&
                    Same(_controller, _hitReceiver) &&
                    Same(_stats._hitReactReceivers, _hitReceivers));
                int count = CountRegistrations();
                Require(count <= 1);
                // A count of 0, for example when the Add never took effect, is accepted, and
                // nothing is removed.
                if (count == 1)
                {
                    Require(_hitReceivers.Remove(_hitReceiver));
                }
                Require(Live(_stats) && Live(_controller) &&
                    Same(_controller, _hitReceiver) &&
                    Same(_stats._hitReactReceivers, _hitReceivers) &&
                    CountRegistrations() == 0);
                _registered = false;
                return true;
            }
            catch (Exception)
            {
                Fail();
                return false;
            }
        }

        /// <summary>
        /// Marks a mutation before running the write, so a throw from the write itself or from
        /// either surrounding check counts as a failure after mutation.
        /// </summary>
        private void Change(Action write)
        {
            RequireCurrent();
            _mutationAttempted = true;
            write();
            RequireCurrent();
        }

        /// <summary>
        /// Adopts the owner's current revision and frame, runs the operation callback, then
        /// confirms that neither changed during the callback.
        /// </summary>
        private void BeginFrame()
        {
            RequireLife();
            StrictCombatSnapshot snapshot;
            StrictCombatBinding binding;
            Require(_reservation.Source.Owner.TryRead(out binding, out snapshot));
            _revision = snapshot.Revision;
            _frame = Time.frameCount;
            _requireOperation();
            RequireFrame();
        }

        private void RequireLife()
        {
            Require(Environment.CurrentManagedThreadId == _thread && !_retired && !_uncertain &&
                !_detachAttempted && _reservation.IsCurrentOwnership);
        }

        /// <summary>
        /// Throws when the frame has advanced or the owner revision has moved since BeginFrame, so
        /// all checks of one operation must finish within a single frame.
        /// </summary>
        private void RequireFrame()
        {
            RequireLife();
            StrictCombatSnapshot snapshot;
            StrictCombatBinding binding;
            Require(Time.frameCount == _frame && _reservation.Source.Owner.TryRead(out binding, out snapshot) &&
                snapshot.Revision == _revision);
        }

        /// <summary>
        /// The operation callback runs between two frame checks, both here and at the end, so the
        /// callback cannot change ownership or revision unnoticed.
        /// </summary>
        private void RequireCurrent()
        {
            RequireFrame();
            _requireOperation();
            RequireFrame();
            var source = _reservation.Source;
            // Each cached reference must still be alive and must be the same native object
            // (compared by pointer) when reached through the controller, the reservation source
            // and LocalPlayer. The item data id must be 355. The registration count must be 1
            // after this instance's own Add, and the capture-time count otherwise.
            Require(Live(_stats) && Live(_controller) && Same(_controller, _reservation.Controller) &&
                Same(_controller._itemInstance, _item) && Same(source.Item, _item) &&
                Same(_item._data, _data) && Live(_data) && _data._id == 355 &&
                Same(_item._ItemObject_k__BackingField, _reservation.ItemObject) &&
                Live(_animator) && Same(_controller._playerAnimator, _animator) &&
                Same(source.Props._playerAnimator, _animator) &&
                Same(_stats._animator, _animator) && Same(LocalPlayer._Animator_k__BackingField, _animator) &&
                Live(_control) && Same(_controller._playerAnimatorControl, _control) &&
                Same(source.Props._playerAnimatorControl, _control) &&
                Same(LocalPlayer._AnimControl_k__BackingField, _control) &&
                Live(_root) && Same(_controller._playerRootTransform, _root) &&
                Same(source.Props._playerTransform, _root) && Same(LocalPlayer._Transform_k__BackingField, _root) &&
                Live(_stats) && Same(_stats, source.Life.Stats) && Same(LocalPlayer._Stats_k__BackingField, _stats) &&
                Live(_inventory) && Same(_inventory, source.Inventory) &&
                Same(_stats._inventory, _inventory) &&
                Same(LocalPlayer._Inventory_k__BackingField, _inventory) &&
                Same(source.Props, _inventory._InventoryProps_k__BackingField) && Live(_camera) &&
                Same(LocalPlayer._MainCamTr_k__BackingField, _camera) && Live(_movement) &&
                Same(LocalPlayer._FpCharacter_k__BackingField, _movement) &&
                Same(_movement.Stats, _stats) && Live(_entity) && Same(LocalPlayer._Entity_k__BackingField, _entity) &&
                _entity.isAttached && Same(_attachment, _entity._entity) &&
                Same(_networkState, _entity.GetState<IPlayerState>()) &&
                Same(_stats._hitReactReceivers, _hitReceivers) && Same(_hitReceiver, _controller) &&
                CountRegistrations() == (_registered ? 1 : _initialRegistrations) &&
                _controller._isInitialised == _initializedWritten &&
                Live(_controllerTransform) && Same(_controller.transform, _controllerTransform) &&
                SameOptional(_controller._weaponAnimator,
                    _weaponAnimatorWritten ? _weaponAnimator : _initialWeaponAnimator) &&
                ((object)_weaponAnimator == null || Live(_weaponAnimator)) &&
                ((object)_initialWeaponAnimator != null || SameOptional(
                    _controllerTransform.GetComponent<Animator>(), _weaponAnimator)) &&
                _data._hasFirstLook == _hasFirstLook &&
                _data._playFirstLookAtBeforeEveryEquip == _everyFirstLook &&
                _data._hasVisualVariant == _hasVariant && _data._canBePlated == _canBePlated &&
                _controller._shouldSuppressLeftHandFirstLook == _suppressLeft &&
                Same(_modules, _item._modules) && _modules.Count == _moduleEntries.Length);
            // The live module list must hold the captured modules in the same order, not just the
            // same number of them.
            for (int index = 0; index < _moduleEntries.Length; index++)
            {
                Require(Same(_moduleEntries[index], _modules[index]));
            }
            // Before initialization completes, the controller must be disabled with no first-look
            // running. The shared first-look flags, camera routine, plating and variant must all
            // match capture, and the first-look must still be skipped.
            if (!_initialized)
            {
                RequireSavedState();
                Require(!_controller.enabled && !_controller._firstLookIsRunning &&
                    global::Sons.Weapon.HeldControllerBase._forceFirstLook == _forceFirstLook &&
                    _inventory._suppressRightHandFirstLookAts == _suppressRight &&
                    SameOptional(_control._smoothResetCameraYPositionRoutine, _cameraReset) &&
                    ((object)_cameraReset == null || Valid(_cameraReset)) &&
                    ((object)_plating == null || _plating._isPlated == _isPlated) &&
                    ((object)_variant == null || _variant._variantNum == _variantNumber));
                RequireFirstLookSkipped();
            }
            _requireOperation();
            RequireFrame();
        }

        /// <summary>
        /// Re-checks the saved player state only when first-look history matters. The expected
        /// number of active states follows from whether one was captured.
        /// </summary>
        private void RequireSavedState()
        {
            if (!_requiresHistory)
            {
                return;
            }
            var states = _root.GetComponentsInChildren<global::Sons.Player.PlayerState>(false);
            Require(Valid(states) && states.Length == ((object)_savedState == null ? 0 : 1));
            if ((object)_savedState == null)
            {
                return;
            }
            // The state must still be active, sit under the player root, and hold the same data,
            // entries and seen entry.
            Require(Live(_savedState) && Same(states[0], _savedState) &&
                _savedState.gameObject.activeInHierarchy &&
                (Same(_savedState.transform, _root) ||
                    _savedState.transform.IsChildOf(_root)) &&
                Same(_savedData, _savedState._data) &&
                Same(_savedEntries, _savedData._entries) &&
                SameOptional(_seenEntry, FindSeenEntry()));
            if ((object)_seenEntry != null)
            {
                Require(_seenEntry.Name == _seenName && (int)_seenEntry.SettingType == _seenType &&
                    _seenEntry.BoolValue == _seenValue);
            }
        }

        /// <summary>
        /// Linear, case-insensitive scan that returns the first matching entry, or null when none
        /// matches. It is capped at 8192 entries.
        /// </summary>
        private global::Sons.Settings.PersistentValue FindSeenEntry()
        {
            Require(Valid(_savedEntries));
            global::Sons.Settings.PersistentValue match = null;
            int count = _savedEntries.Count;
            Require(count <= 8192);
            for (int index = 0; index < count; index++)
            {
                global::Sons.Settings.PersistentValue entry = _savedEntries[index];
                Require(Valid(entry));
                if (string.Equals(entry.Name, _seenKey, StringComparison.OrdinalIgnoreCase))
                {
                    match = entry;
                    break;
                }
            }
            // The list must not change length during the scan, and GetEntry must return the same
            // entry, or null when the scan found none.
            Require(_savedEntries.Count == count && SameOptional(match, _savedData.GetEntry(_seenKey)));
            return match;
        }

        /// <summary>
        /// Passes when the item has no first-look, or right-hand first-looks are suppressed, or
        /// neither is forced and the seen entry exists with type 0 and value true. For example,
        /// with a first-look and no suppression, a seen entry of type 0 and value false throws.
        /// </summary>
        private void RequireFirstLookSkipped()
        {
            Require(!_hasFirstLook || _suppressRight ||
                (!_forceFirstLook && !_everyFirstLook && Valid(_seenEntry) &&
                    _seenType == 0 && _seenValue));
        }

        /// <summary>
        /// Counts entries that point to the same native object as the controller. The list is
        /// capped at 512 entries and must not change length during the loop.
        /// </summary>
        private int CountRegistrations()
        {
            Require(Valid(_hitReceivers) && Valid(_hitReceiver));
            int count = 0;
            int registrations = _hitReceivers.Count;
            Require(registrations <= 512);
            for (int index = 0; index < registrations; index++)
            {
                if (Same(_hitReceiver, _hitReceivers[index]))
                {
                    count++;
                }
            }
            Require(_hitReceivers.Count == registrations);
            return count;
        }

        /// <summary>
        /// Marks this instance uncertain and retired, then retires the reservation and the source
        /// life. This is used only once a write or the sound call may have happened.
        /// </summary>
        private void Fail()
        {
            _uncertain = true;
            _retired = true;
            _reservation.Retire();
            _reservation.Source.Life.Retire();
        }

        /// <summary>
        /// Every failed condition becomes the same InvalidOperationException; callers catch
        /// Exception and return false.
        /// </summary>
        private static void Require(bool condition)
        {
            if (!condition)
            {
                throw new InvalidOperationException(
                    "The retained equipment controller is unavailable or changed.");
            }
        }

        /// <summary>
        /// The wrapper must be non-null, not collected, and point to a non-zero native object.
        /// </summary>
        private static bool Valid(Il2CppObjectBase value)
        {
            return (object)value != null && !value.WasCollected && value.Pointer != IntPtr.Zero;
        }
        /// <summary>
        /// Also applies Unity's bool conversion, which is false for destroyed objects.
        /// </summary>
        private static bool Live(UnityEngine.Object value)
        {
            return Valid(value) && value;
        }

        /// <summary>
        /// Compares native pointers, so two different managed wrappers around one native object
        /// count as the same. Either side being invalid gives false.
        /// </summary>
        private static bool Same(Il2CppObjectBase first, Il2CppObjectBase second)
        {
            return Valid(first) && Valid(second) && first.Pointer == second.Pointer;
        }

        /// <summary>
        /// Two nulls count as the same. A null on only one side is a mismatch; otherwise Same
        /// decides.
        /// </summary>
        private static bool SameOptional(Il2CppObjectBase first, Il2CppObjectBase second)
        {
            return (object)first != null ? Same(first, second) : (object)second == null;
        }

        /// <summary>
        /// Needs a completed initialization and runs only once.
        /// </summary>
        internal bool TryPlayEquipAudio()
        {
            if (Environment.CurrentManagedThreadId != _thread || !IsInitialized ||
                _equipAudioAttempted)
            {
                return false;
            }
            _equipAudioAttempted = true;
            // Failures before the play call just return false. After the call has been reached,
            // the sound may already be playing, so the catch calls Fail.
            bool started = false;
            try
            {
                BeginFrame();
                RequireEquipAudioCurrent();
                Vector3 position = _controllerTransform.position;
                Require(float.IsFinite(position.x) && float.IsFinite(position.y) &&
                    float.IsFinite(position.z));
                // The event path is formed by appending the item name cached at capture;
                // RequireEquipAudioCurrent confirms the data name still matches it.
                string eventName = "event:/SotF Events/player sounds/Inv/MouseOvers/mouseover_" +
                    _itemName;
                var arguments = Array.Empty<Il2CppSystem.Object>();
                RequireEquipAudioCurrent();
                started = true;
                FMODCommon.PlayOneshot(eventName, position, FMODCommon.NetworkRole.Auto, arguments);
                RequireEquipAudioCurrent();
                _equipAudioRequested = true;
                return true;
            }
            catch (Exception)
            {
                if (started)
                {
                    Fail();
                }
                return false;
            }
        }

        /// <summary>
        /// Adds an ordinal check that the item data's name still equals the cached name, then
        /// confirms the frame and revision again.
        /// </summary>
        private void RequireEquipAudioCurrent()
        {
            RequireCurrent();
            Require(string.Equals(_data._name, _itemName, StringComparison.Ordinal));
            RequireFrame();
        }
    }
}
