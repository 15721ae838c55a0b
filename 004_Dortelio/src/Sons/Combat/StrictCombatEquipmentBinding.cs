/*
 * Binds a prepared ranged-weapon reservation to the captured player by writing fifteen object
 * references into the item, controller, weapon and ranged module, and then setting the weapon's
 * local-player flag. TryCapture builds the binding and checks it once. TryBind does the writes
 * once, re-checking everything before and after each write. ReferencesCurrent later re-checks a
 * bound instance. Each check is pinned to the Unity frame and snapshot revision that BeginFrame
 * records, so BeginFrame must run in the same frame before RequireCurrent. If a check fails after
 * any write was attempted, the binding becomes uncertain, and both the reservation and the source
 * life are retired.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using global::Sons.Inventory;
using global::Sons.Weapon;

namespace Dortelio.Sons.Combat
{
    internal sealed class StrictCombatEquipmentBinding
    {
        private readonly StrictCombatPreparedEquipment _reservation;
        private readonly Action _requireOperation;
        private readonly ItemInstance _item;
        private readonly global::Sons.Items.Core.ItemData _data;
        private readonly RangedWeaponItemInstanceModule _module;
        private readonly RangedWeapon.Ammo _ammo;
        private readonly global::Sons.Player.InventoryProps _props;
        private readonly UnityEngine.Animator _animator;
        private readonly PlayerAnimatorControl _animation;
        private readonly global::Sons.Animation.AnimationEventReceiver _receiver;
        private readonly UnityEngine.Transform _root;
        private readonly UnityEngine.Transform _baseTransform;
        private readonly UnityEngine.GameObject _base;
        private readonly global::Sons.FieldOfView.FovManager _fov;
        private readonly global::Sons.Items.Core.ItemRenderable _renderer;
        private readonly WeaponMods _mods;
        private readonly Il2CppSystem.Collections.Generic.List<ItemInstanceModule> _modules;
        /// <summary>
        /// A copy of the item's module list taken at capture, so later checks catch entries that
        /// were replaced, reordered or removed.
        /// </summary>
        private readonly ItemInstanceModule[] _moduleEntries;
        private readonly Il2CppSystem.Collections.Generic.List<global::Sons.Items.Core.WeaponMod> _attachments;
        private readonly Il2CppSystem.Collections.Generic.List<WeaponMods.ModLink> _locations;
        /// <summary>
        /// This array and _attached hold the attachment locations and their attached mods as seen
        /// at capture; both stay null when the weapon has no WeaponMods component.
        /// </summary>
        private readonly WeaponMods.ModLink[] _links;
        private readonly global::Sons.Items.Core.WeaponMod[] _attached;
        /// <summary>
        /// This field and the next two are the ammo values read at capture; RequireCurrent throws
        /// if the module's current values differ.
        /// </summary>
        private readonly int _cachedAmmoType;
        private readonly int _cachedAmmoCount;
        private readonly global::Sons.Items.Core.ArrowUpgradeItemData.Type _cachedUpgrade;
        /// <summary>
        /// The value _isLocalPlayer must hold until TryBind writes it; after that write it must be
        /// true.
        /// </summary>
        private readonly bool _initialLocal;
        /// <summary>
        /// Each entry pairs a getter and a setter with the value read at construction (Before) and
        /// the value to write (After). The array order is the order in which the writes happen.
        /// </summary>
        private readonly (Func<Il2CppObjectBase> Read, Action Write, Il2CppObjectBase Before, Il2CppObjectBase After)[] _references;
        /// <summary>
        /// Counts the writes that have completed, so RequireCurrent knows which entries must
        /// already hold After.
        /// </summary>
        private int _written;
        /// <summary>
        /// This field and _revision are set by BeginFrame; any check in another frame, or against
        /// another snapshot revision, throws.
        /// </summary>
        private int _frame;
        private ulong _revision;
        private bool _attempted;
        /// <summary>
        /// Set just before each write, so a write that throws still counts as a possible change.
        /// </summary>
        private bool _mutationAttempted;
        private bool _localWritten;
        private bool _bound;
        private bool _uncertain;
        /// <summary>
        /// Throws when a component is missing, duplicated or inconsistent; TryCapture turns any
        /// throw into false.
        /// </summary>
        private StrictCombatEquipmentBinding(
            StrictCombatPreparedEquipment reservation,
            Action requireOperation)
        {
            _reservation = reservation;
            _requireOperation = requireOperation;
            var source = reservation.Source;
            _item = source.Item;
            _data = _item._data;
            _module = source.Module;
            _ammo = source.Ammo;
            _props = source.Props;
            _animator = _props._playerAnimator;
            _animation = _props._playerAnimatorControl;
            _receiver = _props._playerAnimEventReceiver;
            _root = _props._playerTransform;
            _base = _props._playerBase;
            _baseTransform = _base.transform;
            // Inactive children are included, and exactly one live manager must exist; zero or
            // several managers are rejected.
            var fovManagers = _animator.GetComponentsInChildren<global::Sons.FieldOfView.FovManager>(true);
            if (fovManagers == null || fovManagers.Length != 1 || !Live(fovManagers[0])) throw new InvalidOperationException("The captured player has no unique field-of-view manager.");
            _fov = fovManagers[0];
            var controller = reservation.Controller;
            var weapon = reservation.Weapon;
            _renderer = controller.GetComponent<global::Sons.Items.Core.ItemRenderable>();
            if (!Live(_renderer)) throw new InvalidOperationException("The prepared controller has no renderer.");
            var mods = weapon.GetComponentsInChildren<WeaponMods>(true);
            // Zero or one WeaponMods component is allowed. With zero, _mods is null, and all
            // attachment snapshots and checks are skipped.
            if (mods == null || mods.Length > 1) throw new InvalidOperationException("The prepared weapon has an unsupported attachment layout.");
            _mods = mods.Length == 0 ? null : mods[0];
            // If the weapon already caches a mods component, it must be the one found here.
            if (Live(weapon._weaponMods) && !Same(weapon._weaponMods, _mods)) throw new InvalidOperationException("The weapon's cached attachment component changed.");
            _attachments = _module._weaponMods;
            _modules = _item._modules;
            // The module count must be between 1 and 32, which also bounds the snapshot array.
            if (_modules == null || _modules.WasCollected || _modules.Count == 0 || _modules.Count > 32) throw new InvalidOperationException("The captured item modules are unavailable.");
            _moduleEntries = new ItemInstanceModule[_modules.Count];
            for (var index = 0; index < _moduleEntries.Length; index++) _moduleEntries[index] = _modules[index];
            if ((object)_mods != null)
            {
                if (!Live(_mods)) throw new InvalidOperationException("The attachment component is unavailable.");
                _locations = _mods._modLocations;
                if (_locations == null || _locations.WasCollected || _locations.Count > 32) throw new InvalidOperationException("The attachment locations are unavailable.");
                _links = new WeaponMods.ModLink[_locations.Count];
                _attached = new global::Sons.Items.Core.WeaponMod[_locations.Count];
                for (var index = 0; index < _links.Length; index++)
                {
                    _links[index] = _locations[index];
                    _attached[index] = _links[index].AttachedMod;
                }
            }
            _cachedAmmoType = _module._ammoType;
            _cachedAmmoCount = _module._ammoCount;
            _cachedUpgrade = _module._ammoUpgradeType;
            _initialLocal = weapon._isLocalPlayer;
            // Reference calls each getter immediately, so Before holds the value from before
            // binding. When _mods is null, both Before and After of the last entry can be null.
            _references = new (Func<Il2CppObjectBase>, Action, Il2CppObjectBase, Il2CppObjectBase)[]
            {
                Reference(() => _item._ItemObject_k__BackingField, () => _item._ItemObject_k__BackingField = reservation.ItemObject, reservation.ItemObject),
                Reference(() => _item._itemRenderable, () => _item._itemRenderable = _renderer, _renderer),
                Reference(() => controller._itemInstance, () => controller._itemInstance = _item, _item),
                Reference(() => controller._playerAnimator, () => controller._playerAnimator = _animator, _animator),
                Reference(() => controller._playerAnimatorControl, () => controller._playerAnimatorControl = _animation, _animation),
                Reference(() => controller._receiver, () => controller._receiver = _receiver, _receiver),
                Reference(() => controller._playerRootTransform, () => controller._playerRootTransform = _root, _root),
                Reference(() => controller._playerBaseTransform, () => controller._playerBaseTransform = _baseTransform, _baseTransform),
                Reference(() => controller._cameraFovManager, () => controller._cameraFovManager = _fov, _fov),
                Reference(() => controller._rangedWeapon, () => controller._rangedWeapon = weapon, weapon),
                Reference(() => weapon._ammo, () => weapon._ammo = _ammo, _ammo),
                Reference(() => weapon._itemData, () => weapon._itemData = _data, _data),
                Reference(() => weapon._weaponMods, () => weapon._weaponMods = _mods, _mods),
                Reference(() => _module._rangedWeapon, () => _module._rangedWeapon = weapon, weapon),
                Reference(() => _module._weaponModsComponent, () => _module._weaponModsComponent = _mods, _mods),
            };
        }
        /// <summary>
        /// Stays false once the binding is uncertain, even if binding had completed.
        /// </summary>
        internal bool IsBound => _bound && !_uncertain;
        internal bool IsUncertain => _uncertain;
        /// <summary>
        /// Returns false for null arguments, a stale preparation, a reservation that changed, or
        /// any exception, including one from requireOperation. On success, the candidate has passed
        /// a full check with requireInactive set.
        /// </summary>
        internal static bool TryCapture(
            StrictCombatPreparedEquipment reservation,
            Action requireOperation,
            out StrictCombatEquipmentBinding binding)
        {
            binding = null;
            try
            {
                if (reservation == null || requireOperation == null || !reservation.IsCurrentPreparation)
                    return false;
                requireOperation();
                if (!reservation.IsUnchangedBeforeBinding()) return false;
                var candidate = new StrictCombatEquipmentBinding(
                    reservation,
                    requireOperation);
                candidate.BeginFrame();
                candidate.RequireCurrent(true);
                binding = candidate;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        internal bool TryBind()
        {
            // Runs at most once: _attempted is set before any write, so a failed attempt cannot be
            // retried.
            if (_attempted || _uncertain ||
                !_reservation.Source.Owner.IsCurrentNativeHealthOwner(_reservation.Source.Life))
                return false;
            _attempted = true;
            try
            {
                BeginFrame();
                for (var index = 0; index < _references.Length; index++)
                {
                    RequireCurrent(true);
                    _mutationAttempted = true;
                    _references[index].Write();
                    // Incremented only after Write returns, so the check that follows expects this
                    // entry to hold After.
                    _written++;
                    RequireCurrent(true);
                }
                RequireCurrent(true);
                _mutationAttempted = true;
                // The local-player flag is written last, after all references. _localWritten then
                // makes RequireCurrent expect true.
                _reservation.Weapon._isLocalPlayer = true;
                _localWritten = true;
                RequireCurrent(true);
                _bound = true;
                return true;
            }
            catch (Exception)
            {
                // A failure before the first write changes nothing and just returns false. After a
                // write, state may be half-bound, so the binding is marked uncertain and both
                // lives are retired.
                if (_mutationAttempted)
                {
                    _uncertain = true;
                    _reservation.Retire();
                    _reservation.Source.Life.Retire();
                }
                return false;
            }
        }
        internal bool ReferencesCurrent()
        {
            // Refreshes the frame and revision, then checks with requireInactive false, so a
            // controller that has since initialised still counts as current.
            if (!IsBound) return false;
            try
            {
                BeginFrame();
                RequireCurrent(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Records the frame and revision that the RequireCurrent calls in the same frame compare
        /// against; it throws if the accepted state cannot be read.
        /// </summary>
        private void BeginFrame()
        {
            if (!_reservation.Source.Owner.IsCurrentNativeHealthOwner(_reservation.Source.Life))
                throw new InvalidOperationException("The equipment life is not current on this thread.");
            _requireOperation();
            if (!_reservation.Source.Owner.TryRead(
                    out _,
                    out var snapshot))
                throw new InvalidOperationException("Accepted equipment state is unavailable.");
            _revision = snapshot.Revision;
            _frame = UnityEngine.Time.frameCount;
        }
        private void RequireCurrent(bool requireInactive)
        {
            if (!_reservation.Source.Owner.IsCurrentNativeHealthOwner(_reservation.Source.Life))
                throw new InvalidOperationException("The equipment life is not current on this thread.");
            _requireOperation();
            var source = _reservation.Source;
            // Identity is compared by native pointer through Same. The fixed ids and the ammo
            // limit of 12 must match exactly, and the module's attachment list must be empty. For
            // the local flag: with _initialLocal false, false is expected before the flag is
            // written and true after it.
            if (_uncertain || !_reservation.IsCurrentOwnership ||
                UnityEngine.Time.frameCount != _frame ||
                !source.Owner.TryRead(out _, out var snapshot) ||
                snapshot.Revision != _revision ||
                !Live(_reservation.Controller) || !Live(_reservation.Weapon) ||
                !Same(_item, source.Item) || !Same(_data, _item._data) ||
                _data._id != 355 ||
                !Same(_props, source.Inventory._InventoryProps_k__BackingField) ||
                !Same(source.Inventory, _props._playerInventory) ||
                !Live(_animator) || !Same(_animator, _props._playerAnimator) ||
                !Same(_animator, source.Life.Stats._animator) ||
                !Live(_animation) || !Same(_animation, _props._playerAnimatorControl) ||
                !Live(_receiver) || !Same(_receiver, _props._playerAnimEventReceiver) ||
                !Live(_root) || !Same(_root, _props._playerTransform) ||
                !Live(_base) || !Same(_base, _props._playerBase) ||
                !Same(_baseTransform, _base.transform) ||
                !Live(_fov) || !Live(_renderer) ||
                !Same(_renderer, _reservation.Controller.GetComponent<global::Sons.Items.Core.ItemRenderable>()) ||
                !Same(_modules, _item._modules) || _modules.Count != _moduleEntries.Length ||
                !Same(_attachments, _module._weaponMods) || _attachments.Count != 0 ||
                _module._ammoType != _cachedAmmoType ||
                _module._ammoCount != _cachedAmmoCount ||
                _module._ammoUpgradeType != _cachedUpgrade ||
                !Same(_ammo, _module._ammo) || _ammo._type != 362 ||
                !_ammo._usesInternalAmmoStorage || _ammo._maxCount != 12 ||
                _reservation.Weapon._isLocalPlayer != (_localWritten || _initialLocal) ||
                !Live(_reservation.Stage.Root) || !Live(_reservation.ItemObject) ||
                !Same(
                    _reservation.ItemObject.transform.parent,
                    _reservation.Stage.Root.transform))
                throw new InvalidOperationException("The captured equipment references changed.");
            // During capture and binding, the stage and transfer must still be current and the
            // controller must not be initialised yet.
            if (requireInactive &&
                (!_reservation.Stage.IsCurrent() ||
                 !_reservation.Transfer.IsCurrentTaken() ||
                 _reservation.Controller._isInitialised))
                throw new InvalidOperationException("Equipment preparation is no longer inactive.");
            // The ranged module must appear exactly once in the captured list; for example, two
            // entries with the same pointer give 2 and throw.
            var moduleMatches = 0;
            for (var index = 0; index < _moduleEntries.Length; index++)
            {
                if (!Same(_moduleEntries[index], _modules[index]))
                    throw new InvalidOperationException("The captured item module list changed.");
                if (Same(_moduleEntries[index], _module)) moduleMatches++;
            }
            if (moduleMatches != 1)
                throw new InvalidOperationException("The ranged module is not uniquely registered.");
            if ((object)_mods != null)
            {
                if (!Live(_mods) || !Same(_locations, _mods._modLocations) ||
                    _locations.Count != _links.Length)
                    throw new InvalidOperationException("The captured attachment locations changed.");
                // Each location must be unchanged, its attached mod must match the snapshot (null
                // matches null), and that mod must not be live.
                for (var index = 0; index < _links.Length; index++)
                {
                    if (!Same(_links[index], _locations[index]) ||
                        !SameOptional(_attached[index], _links[index].AttachedMod) ||
                        Live(_links[index].AttachedMod))
                        throw new InvalidOperationException("The prepared weapon has an active or changed attachment.");
                }
            }
            // Checked again before reading the references, because the checks above touch many
            // native objects.
            _requireOperation();
            // Example: with _written == 3, entries 0 to 2 must read their After value and entries
            // 3 onward their Before value.
            for (var index = 0; index < _references.Length; index++)
            {
                if (!SameOptional(
                        _references[index].Read(),
                        index < _written ? _references[index].After : _references[index].Before))
                    throw new InvalidOperationException("An equipment reference changed during binding.");
            }
            // A final frame, ownership and revision check catches changes made while this pass was
            // running.
            if (UnityEngine.Time.frameCount != _frame || !_reservation.IsCurrentOwnership ||
                !source.Owner.TryRead(out _, out snapshot) ||
                snapshot.Revision != _revision)
                throw new InvalidOperationException("Accepted equipment state changed during binding.");
        }
        private static (
            Func<Il2CppObjectBase> Read,
            Action Write,
            Il2CppObjectBase Before,
            Il2CppObjectBase After) Reference(
            Func<Il2CppObjectBase> read,
            Action write,
            Il2CppObjectBase after)
        {
            return (read, write, read(), after);
        }
        /// <summary>
        /// True only for a non-null wrapper that is not collected and that Unity's boolean
        /// conversion still reports as existing.
        /// </summary>
        private static bool Live(UnityEngine.Object value)
        {
            return (object)value != null && !value.WasCollected && value;
        }
        /// <summary>
        /// Compares native pointers; false if either side is null or collected, so two nulls are
        /// not Same.
        /// </summary>
        private static bool Same(Il2CppObjectBase first, Il2CppObjectBase second)
        {
            return first != null && second != null && !first.WasCollected &&
                !second.WasCollected && first.Pointer == second.Pointer;
        }
        private static bool SameOptional(Il2CppObjectBase first, Il2CppObjectBase second)
        {
            // Null matches only null; otherwise both sides must be Same.
            return first == null ? second == null : Same(first, second);
        }
    }
}
