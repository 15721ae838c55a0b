/*
 * Captures the local player's held pistol and its native object graph once, then re-checks every
 * retained reference before each read or write. TryCapture builds a candidate from the live
 * inventory and keeps it only if HeldMatches accepts it within the same frame. Later calls from
 * the owning client go through IsHeldCurrent or IsHeldForStash. These combine CurrentOwner
 * (registered binding and snapshot agree), a pointer-identity chain and NativeContextCurrent
 * (equip, idle and life flags). CanReadInput and TryReadFireDirection only read, while
 * ProjectAmmunition writes the magazine count and PresentShot triggers flash, casing, animation
 * and audio. Both writers repeat currency checks around each step and retire barriers when a write
 * may have happened.
 */
namespace Dortelio.Sons.Combat;

using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Sons;
using System;
using System.Runtime.CompilerServices;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;

// Captures and holds exactly one live native pistol controller graph for the helper lifetime.
internal sealed class StrictCombatLocalWeapon
{
    /// <summary>
    /// Binding in force at capture; CurrentOwner and MatchesEquipmentBinding require later bindings
    /// to be the same as this one.
    /// </summary>
    private readonly StrictCombatBinding _binding;
    private readonly LocalPlayer _local;
    private readonly global::Sons.Inventory.ItemInstance _item;
    private readonly GameObject _itemObject;
    private readonly global::Sons.Inventory.RangedWeaponItemInstanceModule _module;
    private readonly global::Sons.Weapon.RangedWeapon.Ammo _ammo;
    private readonly Transform _camera;
    /// <summary>
    /// The slot arrays are kept so HeldMatches can tell when the inventory has swapped them out.
    /// The next-slot array is also scanned by NativeContextCurrent, where any non-null entry makes
    /// the context stale.
    /// </summary>
    private readonly Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _slots;
    private readonly Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _nextSlots;
    /// <summary>
    /// Native addresses of the twelve captured objects. Tuple equality in MatchesNativeObjects
    /// compares two captures by address rather than by interop wrapper identity.
    /// </summary>
    private readonly (nint, nint, nint, nint, nint, nint, nint,
        (nint, nint, nint, nint, nint)) _identity;
    /// <summary>
    /// Muzzle-flash instance observed after the last OnMuzzleFlash call; PresentShot refuses to
    /// continue when the controller's current instance differs from it.
    /// </summary>
    private global::Sons.Gameplay.MuzzleFlash? _presentedMuzzle;
    /// <summary>
    /// Particle instances spawned by earlier presentations. They are pruned of dead entries, capped
    /// at 32, and tolerated by StockMuzzle as extra children of the muzzle.
    /// </summary>
    private readonly System.Collections.Generic.List<GameObject> _presentedParticles = [];

    /// <summary>
    /// PresentShot requires the controller's configured audio event to equal this string exactly
    /// before it plays it.
    /// </summary>
    private const string PistolShotAudio =
        "event:/SotF Events/player sounds/Weapons/PistolTactical/PistolTacticalFire";

    /// <summary>
    /// Private, so TryCapture is the only way to create an instance. LocalPlayer statics are read
    /// here, so _identity records whatever was current at the moment of construction.
    /// </summary>
    private StrictCombatLocalWeapon(StrictCombatClient owner, StrictCombatLifeBarrier life,
        in StrictCombatBinding binding, PlayerInventory inventory, global::Sons.Inventory.ItemInstance item,
        GameObject itemObject, global::Sons.Weapon.RangedWeaponController controller, global::Sons.Weapon.RangedWeapon weapon,
        global::Sons.Inventory.RangedWeaponItemInstanceModule module, global::Sons.Weapon.RangedWeapon.Ammo ammo)
    {
        Owner = owner;
        Life = life;
        Inventory = inventory;
        Props = inventory._InventoryProps_k__BackingField;
        Controller = controller;
        Weapon = weapon;
        _binding = binding;
        _local = LocalPlayer._instance;
        _item = item;
        _itemObject = itemObject;
        _module = module;
        _ammo = ammo;
        _camera = LocalPlayer.MainCamTr;
        _slots = inventory._equipmentSlots;
        _nextSlots = inventory._equipmentSlotsNext;
        // Built last, after every field and Props are assigned, so each pointer comes from an
        // already-read reference.
        _identity = (_local.Pointer, inventory.Pointer, item.Pointer, itemObject.Pointer,
            controller.Pointer, weapon.Pointer, module.Pointer,
            (ammo.Pointer, _camera.Pointer, _slots.Pointer, _nextSlots.Pointer, Props.Pointer));
    }

    internal global::Sons.Inventory.ItemInstance Item => _item;
    internal GameObject ItemObject => _itemObject;
    internal global::Sons.Player.InventoryProps Props { get; }
    internal global::Sons.Inventory.RangedWeaponItemInstanceModule Module => _module;
    internal global::Sons.Weapon.RangedWeapon.Ammo Ammo => _ammo;
    internal PlayerInventory Inventory { get; }
    internal global::Sons.Weapon.RangedWeaponController Controller { get; }
    internal global::Sons.Weapon.RangedWeapon Weapon { get; }
    internal StrictCombatLifeBarrier Life { get; }
    internal StrictCombatClient Owner { get; }

    internal static bool TryCapture(StrictCombatClient owner, StrictCombatLifeBarrier life,
        in StrictCombatBinding binding, in StrictCombatSnapshot state,
        out StrictCombatLocalWeapon? capture)
    {
        capture = null;
        try
        {
            // Capture is refused unless this life barrier is the client's current native health
            // owner.
            if (owner == null || life == null || !owner.IsCurrentNativeHealthOwner(life))
            {
                return false;
            }
            // The starting frame is recorded so a capture whose checks straddle a frame boundary
            // is rejected at the end.
            int frame = UnityEngine.Time.frameCount;
            var inventory = LocalPlayer._Inventory_k__BackingField;
            if (!Live(inventory))
            {
                return false;
            }
            var item = inventory.RightHandItem;
            // Only item id 355 is accepted; HeldMatches and the weapon checks test the same id.
            if (!Live(item) || item._itemID != 355)
            {
                return false;
            }
            var itemObject = item._ItemObject_k__BackingField;
            global::Sons.Inventory.RangedWeaponItemInstanceModule module;
            // TryFindController demands exactly one compact-pistol controller. The item must also
            // expose a live ranged-weapon module.
            if (!Live(itemObject) || !TryFindController(itemObject, out var controller)
                || !item.TryGetModule<global::Sons.Inventory.RangedWeaponItemInstanceModule>(out module) || !Live(module))
            {
                return false;
            }
            // controller is non-null whenever TryFindController returned true, which is why the
            // null-forgiving operator is used here.
            var weapon = controller!._rangedWeapon;
            if (!Live(weapon) || !Live(weapon._ammo))
            {
                return false;
            }

            var candidate = new StrictCombatLocalWeapon(owner, life, in binding,
                inventory, item, itemObject, controller, weapon, module, weapon._ammo);
            // The candidate must pass the full HeldMatches chain with requireIdle true. The frame
            // must still be the starting frame; otherwise the candidate is discarded and capture
            // stays null.
            if (!candidate.IsHeldCurrent(in binding, in state) || frame != UnityEngine.Time.frameCount)
            {
                return false;
            }
            capture = candidate;
            return true;
        }
        catch (Exception)
        {
            // Any interop exception, for example from a collected native object, is reported as a
            // failed capture.
            return false;
        }
    }

    // Revalidates every retained reference and the stable stock pistol path.
    internal bool IsHeldCurrent(in StrictCombatBinding binding, in StrictCombatSnapshot state,
        bool requireIdle = true)
    {
        // Normal path: the snapshot must be Alive and Equipped (forStash false); idleness is
        // optional for callers.
        return HeldMatches(in binding, in state, requireIdle, false);
    }

    internal bool IsHeldForStash(in StrictCombatBinding binding, in StrictCombatSnapshot state)
    {
        // Stash path: accepts a Downed or Dead life stage and always requires attack idleness.
        return HeldMatches(in binding, in state, true, true);
    }

    private bool HeldMatches(in StrictCombatBinding binding, in StrictCombatSnapshot state,
        bool requireIdle, bool forStash)
    {
        try
        {
            // Owner agreement is checked both before and after the native chain, and the frame
            // must not change. A registry update or frame advance during the chain therefore fails
            // the call.
            if (!CurrentOwner(in binding, in state, forStash))
            {
                return false;
            }
            int frame = UnityEngine.Time.frameCount;
            GameObject? active;
            global::Sons.Weapon.RangedWeaponController? activeController;
            global::Sons.Inventory.RangedWeaponItemInstanceModule? activeModule;
            // Each Same fails if either side is dead or the addresses differ. Every retained
            // reference must still be what the player, stats, props, inventory, controller, module
            // and camera currently report. The props' instance table must map id 355 to the
            // captured item object. The ammo constants are the same ones ProjectAmmunition checks
            // before writing.
            if (!Same(_local, LocalPlayer._instance)
                || !Same(Inventory, LocalPlayer._Inventory_k__BackingField)
                || !Same(Inventory, Life.Stats._inventory)
                || !Same(Props, Inventory._InventoryProps_k__BackingField)
                || !Same(Inventory, Props._playerInventory)
                || !Same(Props._playerAnimator, Life.Stats._animator)
                || Props._gameObjectInstances == null
                || !Props._gameObjectInstances.TryGetValue(355, out active)
                || !Same(_itemObject, active)
                || !Same(_slots, Inventory._equipmentSlots)
                || !Same(_nextSlots, Inventory._equipmentSlotsNext)
                || !Same(_item, Inventory.RightHandItem)
                || _item._itemID != 355
                || !Same(_itemObject, _item._ItemObject_k__BackingField)
                || !_itemObject.activeInHierarchy
                || !TryFindController(_itemObject, out activeController)
                || !Same(Controller, activeController)
                || !Same(_item, Controller._itemInstance)
                || !Same(Weapon, Controller._rangedWeapon)
                || !_item.TryGetModule<global::Sons.Inventory.RangedWeaponItemInstanceModule>(out activeModule)
                || !Same(_module, activeModule)
                || !Same(Weapon, _module._rangedWeapon)
                || !Same(_ammo, _module._ammo)
                || !Same(_ammo, Weapon._ammo)
                || _ammo._type != 362
                || !_ammo._usesInternalAmmoStorage
                || _ammo._maxCount != 12
                || Weapon._weaponItemId != 355
                || !Weapon._isLocalPlayer
                || Weapon._controlledByAI
                || !Same(_camera, LocalPlayer.MainCamTr)
                || !NativeContextCurrent(requireIdle))
            {
                return false;
            }
            // Final owner re-check plus frame comparison; true only if nothing moved while the
            // chain ran.
            return CurrentOwner(in binding, in state, forStash)
                && frame == UnityEngine.Time.frameCount;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Reads only the standard focused-player fire and reload decisions.
    internal bool CanReadInput(StrictCombatAction action, in StrictCombatBinding binding,
        in StrictCombatSnapshot state)
    {
        try
        {
            // Any action other than Fire or Reload is never readable through this method.
            if (action != StrictCombatAction.Fire && action != StrictCombatAction.Reload)
            {
                return false;
            }
            if (!IsHeldCurrent(in binding, in state))
            {
                return false;
            }
            int frame = UnityEngine.Time.frameCount;
            if (action == StrictCombatAction.Fire)
            {
                // Fire is refused when the controller or inventory blocks ranged attacks, or
                // construction holds the primary interaction. It is also refused when the weapon
                // requires aiming and the player is not aiming.
                if (Controller._blockFiring || Inventory._blockRangedAttack_k__BackingField
                    || LocalPlayer.ConstructionBlockingPrimaryInteraction
                    || (Controller._mustAimToFire && !Controller.IsAiming))
                {
                    return false;
                }
            }
            else if (LocalPlayer.IsInMidAction)
            {
                // Reload is refused while the local player is mid-action; the fire gates do not
                // apply to it.
                return false;
            }
            // The held state is validated again after reading the gates, within the same frame, so
            // the gate values belong to a still-current capture.
            return IsHeldCurrent(in binding, in state)
                && frame == UnityEngine.Time.frameCount;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Reads and normalizes the exact stock camera forward, with no mutation of combat state.
    internal bool TryReadFireDirection(in StrictCombatBinding binding,
        in StrictCombatSnapshot state, out Vector3 direction)
    {
        // direction stays default on every failure path.
        direction = default;
        try
        {
            if (!CanReadInput(StrictCombatAction.Fire, in binding, in state))
            {
                return false;
            }
            int frame = UnityEngine.Time.frameCount;
            var forward = _camera.forward;
            // The squared length is summed in double to avoid float overflow and rounding on the
            // way to normalisation. For example, forward (0, 0, 2) gives 4, length 2, normalised
            // (0, 0, 1).
            double lengthSquared = (double)forward.x * forward.x + (double)forward.y * forward.y
                + (double)forward.z * forward.z;
            // A NaN or infinite component makes the sum non-finite, and a zero vector gives 0;
            // both are rejected.
            if (!double.IsFinite(lengthSquared) || lengthSquared <= 0)
            {
                return false;
            }
            double length = Math.Sqrt(lengthSquared);
            var normalized = new Vector3((float)(forward.x / length), (float)(forward.y / length),
                (float)(forward.z / length));
            // Fire readability is checked again and the frame compared, so the returned direction
            // comes from a frame in which firing was still allowed.
            if (!CanReadInput(StrictCombatAction.Fire, in binding, in state)
                || frame != UnityEngine.Time.frameCount)
            {
                return false;
            }
            direction = normalized;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Owner and Life are compared by reference; the native objects are compared by their recorded
    /// addresses.
    /// </summary>
    internal bool MatchesNativeObjects(StrictCombatLocalWeapon? other) =>
        other != null && Owner == other.Owner && Life == other.Life
        && _identity == other._identity;

    internal bool MatchesEquipmentBinding(in StrictCombatBinding binding) =>
        _binding.SameBinding(in binding);

    private bool CurrentOwner(in StrictCombatBinding binding, in StrictCombatSnapshot state,
        bool forStash)
    {
        // Generation 0 counts as unset, so a snapshot with it never matches. The snapshot's
        // generation must equal the barrier's, and the snapshot must own the pistol.
        if (!Owner.IsCurrentNativeHealthOwner(Life)
            || state.LifeGeneration == 0 || state.LifeGeneration != Life.LifeGeneration
            || !state.OwnsPistol)
        {
            return false;
        }
        // Stage compatibility depends on the path. For example, a Downed snapshot passes only for
        // stash, while an Alive snapshot passes only when not stashing and Equipped is set.
        bool compatibleStage = forStash
            ? state.LifeStage is StrictCombatLifeStage.Downed or StrictCombatLifeStage.Dead
            : state.LifeStage == StrictCombatLifeStage.Alive && state.Equipped;
        // The supplied binding must match both the captured one and the client's registered
        // binding. The registered snapshot must also agree on revision, generation and stage, and
        // must own the pistol.
        if (compatibleStage && _binding.SameBinding(in binding)
            && Owner.TryRead(out var registeredBinding, out var registered)
            && binding.SameBinding(in registeredBinding)
            && registered.Revision == state.Revision
            && registered.LifeGeneration == state.LifeGeneration
            && registered.LifeStage == state.LifeStage
            && registered.OwnsPistol)
        {
            // The non-stash path additionally requires the registered snapshot to report Equipped.
            return forStash || registered.Equipped;
        }
        return false;
    }

    // Stock equip, idle, and life state.
    private bool NativeContextCurrent(bool requireAttackIdle)
    {
        // Every flag here must show a settled stock equip: world view, equip complete, no throw,
        // quick-select, reload, unequip or stash in progress. The player must also be neither
        // dying, downed, respawning, healing nor dead.
        if (!Inventory.isActiveAndEnabled
            || Inventory._currentView != PlayerInventory.PlayerViews.World
            || Inventory._currentEquipState != PlayerInventory.HandEquipState.EquippingComplete
            || Inventory._equipSequenceRight != null || Inventory._IsThrowing_k__BackingField
            || Inventory._IsInQuickSelect_k__BackingField
            || !Controller.isActiveAndEnabled
            || !Weapon.isActiveAndEnabled
            || !Controller._isInitialised || Controller._isUnequipping || Controller._isStashing
            || Controller._isDropping || Controller._isEquippingPrevious || Controller._firstLookIsRunning
            || Controller._reloadDelay != null || Controller._reloadQueued || Controller._isReloading
            || (requireAttackIdle
                && Controller._attackState != global::Sons.Weapon.RangedWeaponController.AttackState.None)
            || Controller._isCharging || Controller._itemWasThrown
            || Controller._equipLeftHandWhenReloadIsDone || Controller._stashedLeftHandToFire
            || Life.Stats._dyingState != PlayerStats.DyingState.NotDying
            || Life.Stats._playerIsDowned || Life.Stats._respawning || Life.Stats._healing
            || Life.Stats._isHealing || Life.Vitals._hasDied)
        {
            return false;
        }
        // Any queued next-slot entry means an equip change is pending, so the context is not
        // current.
        for (int index = 0; index < _nextSlots.Length; index++)
        {
            if (_nextSlots[index] != null)
            {
                return false;
            }
        }
        // The controller must report itself as local; item idleness is consulted only when attack
        // idleness is required.
        return Controller.IsLocalPlayer() && (!requireAttackIdle || Controller.IsItemIdle());
    }

    // Requires exactly one stock compact-pistol controller.
    private static bool TryFindController(GameObject itemObject,
        out global::Sons.Weapon.RangedWeaponController? controller)
    {
        controller = null;
        // Inactive children are included, so a disabled second controller also makes the count
        // differ from one.
        var found = itemObject.GetComponentsInChildren<global::Sons.Weapon.RangedWeaponController>(true);
        if (!Live(found) || found.Length != 1)
        {
            return false;
        }
        var candidate = found[0];
        // TryCast yields null when the controller is not a compact pistol, which rejects other
        // ranged weapons.
        if (!Live(candidate) || candidate.TryCast<global::Sons.Weapon.CompactPistolWeaponController>() == null)
        {
            return false;
        }
        controller = candidate;
        return true;
    }

    /// <summary>
    /// An interop wrapper is live when it is non-null and its native object has not been collected.
    /// The Unity overload also applies Unity's bool conversion, which is false for destroyed
    /// objects.
    /// </summary>
    private static bool Live(Il2CppObjectBase? value) => value != null && !value.WasCollected;
    private static bool Live(UnityEngine.Object? value) =>
        value != null && !value.WasCollected && value;

    /// <summary>
    /// Two references are the same only when both are live and point at one native address; two
    /// null or dead references never match.
    /// </summary>
    private static bool Same(Il2CppObjectBase? first, Il2CppObjectBase? second) =>
        Live(first) && Live(second) && first!.Pointer == second!.Pointer;
    private static bool Same(UnityEngine.Object? first, UnityEngine.Object? second) =>
        Live(first) && Live(second) && first!.Pointer == second!.Pointer;

    internal StrictCombatAmmoProjectionStatus ProjectAmmunition(StrictCombatClient owner,
        StrictCombatWeaponBarrier barrier, in StrictCombatBinding binding,
        in StrictCombatSnapshot state, int frame)
    {
        bool changed = false;
        try
        {
            // The client must confirm this capture, barrier, binding, snapshot and frame are
            // current before anything is read.
            if (!owner.IsCurrentAmmoProjection(this, barrier, in binding, in state, frame))
            {
                return StrictCombatAmmoProjectionStatus.Unavailable;
            }
            // The requested magazine must lie in 0..12, and the ammo must still have the type,
            // internal storage and maximum that HeldMatches required.
            if (state.Magazine < 0 || state.Magazine > 12
                || !Live(_ammo) || _ammo._type != 362
                || !_ammo._usesInternalAmmoStorage
                || _ammo._maxCount != 12)
            {
                return StrictCombatAmmoProjectionStatus.UnsupportedContext;
            }
            // No write is needed when the count already matches. The result is AlreadyCurrent only
            // if the projection is still current afterwards.
            if (_ammo._currentCount == state.Magazine)
            {
                return owner.IsCurrentAmmoProjection(this, barrier, in binding, in state, frame)
                    ? StrictCombatAmmoProjectionStatus.AlreadyCurrent
                    : StrictCombatAmmoProjectionStatus.Unavailable;
            }
            if (!owner.IsCurrentAmmoProjection(this, barrier, in binding, in state, frame))
            {
                return StrictCombatAmmoProjectionStatus.Unavailable;
            }
            // changed is raised before the write, so an exception from this point on is treated as
            // a possible mutation rather than a plain failure.
            changed = true;
            _ammo._currentCount = state.Magazine;
            // If currency is lost right after the write, the effect is unknown, so both barriers
            // are retired.
            if (!owner.IsCurrentAmmoProjection(this, barrier, in binding, in state, frame))
            {
                return UncertainAmmunition(barrier);
            }
            // Reads the count back and re-checks currency; e.g. writing 7 and reading 7 while
            // still current yields Applied.
            if (_ammo._currentCount != state.Magazine
                || !owner.IsCurrentAmmoProjection(this, barrier, in binding, in state, frame))
            {
                return UncertainAmmunition(barrier);
            }
            return StrictCombatAmmoProjectionStatus.Applied;
        }
        catch (Exception)
        {
            // Exceptions before the write report Failed; after it they retire barriers through
            // UncertainAmmunition.
            return changed ? UncertainAmmunition(barrier) : StrictCombatAmmoProjectionStatus.Failed;
        }
    }

    private StrictCombatAmmoProjectionStatus UncertainAmmunition(StrictCombatWeaponBarrier barrier)
    {
        // Retiring both the weapon barrier and the life barrier stops further use of this capture
        // once the ammo count may be out of step.
        barrier.Retire();
        Life.Retire();
        return StrictCombatAmmoProjectionStatus.MutationUncertain;
    }

    // A captured shot can present exactly the stock muzzle and casing for one currently held pistol.
    internal StrictCombatShotPresentationStatus PresentShot(StrictCombatClient client,
        StrictCombatLocalShot shot, in StrictCombatBinding binding,
        in StrictCombatSnapshot state, int frame)
    {
        // Raised just before the first native effect call, so exceptions after it retire the shot
        // owner.
        bool mayHaveChanged = false;
        try
        {
            // The shot must belong to this capture and this client, and both shot currency and
            // held currency must hold before any effect reference is read.
            if (client != Owner || shot == null || shot.Owner.Capture != this
                || !client.IsCurrentShotPresentation(shot, in binding, in state, frame)
                || !IsHeldCurrent(in binding, in state))
            {
                return StrictCombatShotPresentationStatus.UnsupportedContext;
            }
            var pistol = Controller.TryCast<global::Sons.Weapon.CompactPistolWeaponController>();
            var animator = Controller._playerAnimator;
            var muzzle = Controller._muzzleFlashPrefab;
            var muzzleInstance = Controller._muzzleFlashInstance;
            // Particles of the existing muzzle instance are captured so later checks can tell
            // whether OnMuzzleFlash spawned new ones.
            GameObject? muzzleParticles = muzzleInstance is not null ? muzzleInstance._particlesInstance : null;
            var casing = Controller._ammoSpawn;
            var mount = Controller._ammoEmpty;
            var transform = Controller.transform;
            // The exact type name excludes subclasses of the compact pistol controller. Every
            // effect source must be live.
            if (!Live(pistol) || pistol.GetIl2CppType().FullName != "Sons.Weapon.CompactPistolWeaponController"
                || !Live(animator) || !Live(muzzle) || !Live(casing)
                || !Live(mount) || !Live(transform))
            {
                return StrictCombatShotPresentationStatus.UnsupportedContext;
            }
            // Destroyed particle instances are dropped first. After that, 32 live entries or a
            // muzzle instance this capture did not record refuse the shot.
            _presentedParticles.RemoveAll(particle => !Live(particle));
            if (_presentedParticles.Count >= 32
                || (muzzleInstance is not null && !Same(_presentedMuzzle, muzzleInstance)))
            {
                return StrictCombatShotPresentationStatus.UnsupportedContext;
            }
            var particles = muzzle._particlesPrefab;
            string audioEvent = Controller._gunShotAudioEvent;
            var muzzlePosition = transform.position;
            var casingVelocity = Controller._casingVelocity;
            var casingAngularVelocity = Controller._casingAngularVelocity;
            bool hasSuppressor = pistol.HasSuppressor();
            // Exact compares float components for strict equality, so the casing velocities must
            // equal these constants with no tolerance.
            if (!Finite(muzzlePosition)
                || !Exact(casingVelocity, new Vector3(-0.25f, 2f, -0.75f))
                || !Exact(casingAngularVelocity, new Vector3(0f, 1f, 3f))
                || audioEvent != PistolShotAudio)
            {
                return StrictCombatShotPresentationStatus.UnsupportedContext;
            }
            // Local copies are needed because a local function cannot capture in parameters.
            var acceptedBinding = binding;
            var acceptedState = state;
            // Throws instead of returning, so one catch turns a lost context into
            // UnsupportedContext before any effect and MutationUncertain after one. It re-verifies
            // the animator, prefabs, casing, mount, transforms, audio settings, suppressor state,
            // stock prefab structure and muzzle instance against what was captured.
            void RequireCurrent()
            {
                if (!client.IsCurrentShotPresentation(shot, in acceptedBinding, in acceptedState, frame)
                    || !Same(animator, Controller._playerAnimator)
                    || !Same(animator, LocalPlayer._Animator_k__BackingField)
                    || !Same(animator, Life.Stats._animator)
                    || !animator.isActiveAndEnabled || animator.layerCount <= 2
                    || !Same(muzzle, Controller._muzzleFlashPrefab)
                    || !Same(particles, muzzle._particlesPrefab)
                    || !Same(casing, Controller._ammoSpawn) || !Same(mount, Controller._ammoEmpty)
                    || !Same(transform, Controller.transform) || !mount.activeInHierarchy
                    || !Finite(transform.position) || !Finite(mount.transform.position)
                    || !Exact(casingVelocity, Controller._casingVelocity)
                    || !Exact(casingAngularVelocity, Controller._casingAngularVelocity)
                    || Controller._gunShotAudioEvent != audioEvent
                    || Controller._playFireAudio
                        != global::Sons.Weapon.RangedWeaponController.FireAudio.MuzzleLight
                    || pistol.HasSuppressor() != hasSuppressor
                    || !StockMuzzle(muzzle, particles)
                    || !StockCasing(casing)
                    || muzzle._particlesInstance is not null
                    || !SameOptionalMuzzle(muzzleInstance, Controller._muzzleFlashInstance,
                        particles, muzzleParticles, transform)
                    || !client.IsCurrentShotPresentation(shot, in acceptedBinding, in acceptedState, frame))
                {
                    throw new InvalidOperationException(
                        "The accepted shot lost its captured presentation context.");
                }
            }
            RequireCurrent();
            // Audio parameter pair: a name followed by a boxed value, 0.2 with a suppressor and 0
            // without. BitCast reinterprets the float as the interop Single so it can be boxed.
            var audioData = new Il2CppSystem.Object[]
            {
                (Il2CppSystem.String)"upgrade",
                Unsafe.BitCast<float, Il2CppSystem.Single>(hasSuppressor ? 0.2f : 0f).BoxIl2CppObject(),
            };
            RequireCurrent();
            // Last held-state check before the first effect call.
            if (!IsHeldCurrent(in binding, in state))
            {
                return StrictCombatShotPresentationStatus.UnsupportedContext;
            }
            mayHaveChanged = true;
            // May create or reuse the controller's muzzle instance; anything that differs
            // afterwards must be explained by the checks below.
            Controller.OnMuzzleFlash();
            var activeMuzzle = Controller._muzzleFlashInstance;
            // An existing instance must survive the flash; being replaced counts as a
            // post-mutation failure.
            if (muzzleInstance != null && !Same(muzzleInstance, activeMuzzle))
            {
                throw new InvalidOperationException("The muzzle instance changed during presentation.");
            }
            var activeParticles = activeMuzzle is not null ? activeMuzzle._particlesInstance : null;
            // Newly spawned particles must match the stock structure and are then recorded, so
            // later StockMuzzle checks accept them as muzzle children.
            if (Live(activeParticles) && !Same(activeParticles, muzzleParticles))
            {
                if (!StockParticles(activeParticles))
                {
                    throw new InvalidOperationException(
                        "The new muzzle particles do not match the captured effect.");
                }
                _presentedParticles.Add(activeParticles!);
            }
            // The captured instance and particles are moved to the post-flash state, so the next
            // RequireCurrent compares against what is now attached.
            _presentedMuzzle = activeMuzzle;
            muzzleInstance = activeMuzzle;
            muzzleParticles = activeParticles;
            RequireCurrent();
            // Casing, animation and audio run in this order, each followed by RequireCurrent, so a
            // context loss between them is detected before the next effect.
            Controller.SpawnCasing();
            RequireCurrent();
            pistol.PlayFireAnimNetwork();
            RequireCurrent();
            FMODCommon.PlayOneshot(audioEvent, muzzlePosition, FMODCommon.NetworkRole.Auto,
                audioData);
            RequireCurrent();
            return StrictCombatShotPresentationStatus.Presented;
        }
        catch (Exception)
        {
            if (!mayHaveChanged)
            {
                return StrictCombatShotPresentationStatus.UnsupportedContext;
            }
            // Something may already have been shown, so the shot's owner is retired and the caller
            // is told the outcome is uncertain.
            shot.Owner.Retire();
            return StrictCombatShotPresentationStatus.MutationUncertain;
        }
    }

    private bool SameOptionalMuzzle(global::Sons.Gameplay.MuzzleFlash? expected,
        global::Sons.Gameplay.MuzzleFlash? current, GameObject particles,
        GameObject? activeParticles, Transform controllerTransform)
    {
        if (expected is not null)
        {
            // An existing instance must still be the controller's, parented to the controller, and
            // stock apart from recorded presentation particles. Its particle reference must be
            // unchanged, and that particle, if live, must be one this capture recorded.
            return Same(expected, current) && Same(expected.transform.parent, controllerTransform)
                && StockMuzzle(expected, particles, allowPresentedParticles: true)
                && SameParticleReference(activeParticles, expected._particlesInstance)
                && (!Live(activeParticles) || IsPresentedParticle(activeParticles));
        }
        // With no captured instance, the controller must still have none.
        return current is null;
    }

    private bool StockMuzzle(global::Sons.Gameplay.MuzzleFlash? muzzle, GameObject? particles,
        bool allowPresentedParticles = false)
    {
        // The muzzle flash must keep its stock settings exactly: hidden temp visual, attached, no
        // linked destroy or auto fire, 5 s particle lifetime, 1 s detach, and only Transform plus
        // MuzzleFlash components.
        if (!Live(muzzle) || !Live(particles) || !Same(particles, muzzle!._particlesPrefab)
            || !muzzle._hideTempVisual
            || !muzzle._attached
            || muzzle._linkedDestroy
            || muzzle._autoFire
            || muzzle._particleLifetime != 5f
            || muzzle._detachAfter != 1f
            || !ComponentsMatch(muzzle.gameObject, MuzzleComponentTypes))
        {
            return false;
        }
        // The temporary visual must be a direct child of the muzzle.
        var temporary = muzzle._tempVisual;
        if (!Live(temporary) || !Same(temporary.transform.parent, muzzle.transform))
        {
            return false;
        }
        // Every muzzle child must be the temporary visual or, when allowed, a recorded
        // presentation particle; any other child fails.
        for (int index = 0; index < muzzle.transform.childCount; index++)
        {
            var child = muzzle.transform.GetChild(index).gameObject;
            if (!Same(child, temporary)
                && !(allowPresentedParticles && IsPresentedParticle(child)))
            {
                return false;
            }
        }
        if (allowPresentedParticles)
        {
            // Each live recorded particle must be unparented or parented to this muzzle and must
            // still be stock.
            foreach (var presented in _presentedParticles)
            {
                if (Live(presented))
                {
                    var presentedParent = presented.transform.parent;
                    if ((presentedParent != null && !Same(presentedParent, muzzle.transform))
                        || !StockParticles(presented))
                    {
                        return false;
                    }
                }
            }
        }
        // The temporary visual must carry only its mesh components and have no children, and the
        // prefab particles must themselves be stock.
        return ComponentsMatch(temporary, MuzzleVisualComponentTypes)
            && temporary.transform.childCount == 0 && StockParticles(particles);
    }

    private bool IsPresentedParticle(GameObject? particle)
    {
        foreach (var presented in _presentedParticles)
        {
            if (Same(particle, presented))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike Same, two nulls match here; a null and a non-null never match, and both non-null must
    /// be uncollected at one address.
    /// </summary>
    private static bool SameParticleReference(GameObject? first, GameObject? second) =>
        first is not null
            ? second is not null && !first.WasCollected && !second.WasCollected
                && first.Pointer == second.Pointer
            : second is null;

    private static bool StockParticles(GameObject? root)
    {
        // The particle root must have one child, exactly the root component roster, and a 1-second
        // stock DestroyAfter.
        if (!Live(root) || root!.transform.childCount != 1
            || !ComponentsMatch(root, ParticleRootComponentTypes)
            || !StockDestroy(root, 1f))
        {
            return false;
        }
        // The single offset child carries only a Transform and exactly three children.
        var offset = root.transform.GetChild(0);
        if (!ComponentsMatch(offset.gameObject, ParticleOffsetComponentTypes) || offset.childCount != 3)
        {
            return false;
        }
        var sideA = offset.Find("FireballSideA");
        var light = offset.Find("FireLight");
        var backLight = offset.Find("FireLightBack");
        // FireballSideA must hold five children, and the two light objects must be distinct stock
        // flash lights.
        if (!Live(sideA) || !Live(light) || !Live(backLight) || Same(light, backLight)
            || sideA.childCount != 5
            || !StockParticle(sideA.gameObject) || !StockFlashLight(light.gameObject)
            || !StockFlashLight(backLight.gameObject))
        {
            return false;
        }
        // All five named children must exist under FireballSideA with no children of their own.
        // Together with the count of five, no other children can be present.
        foreach (string name in MuzzleParticleNames)
        {
            var child = sideA.Find(name);
            if (!Live(child) || child.childCount != 0 || !StockParticle(child.gameObject))
            {
                return false;
            }
        }
        // The activator must fire on the local-player event without mirroring and target exactly
        // the two lights, in either order.
        var target = root.GetComponent<Endnight.Utilities.SetTargetsActive>()!;
        var targets = target._targets;
        return target._triggerEvent == Endnight.Utilities.SetTargetsActive.Events.LocalPlayer
            && !target._mirrorTrigger && Live(targets) && targets.Count == 2
            && ((Same(targets![0], light!.gameObject) && Same(targets[1], backLight!.gameObject))
                || (Same(targets[1], light.gameObject) && Same(targets[0], backLight.gameObject)));
    }

    private static bool StockParticle(GameObject target)
    {
        if (!ComponentsMatch(target, ParticleComponentTypes))
        {
            return false;
        }
        var particle = target.GetComponent<ParticleSystem>()!;
        // The roster must match, and the particle safety reader must both succeed and report the
        // system safe.
        return Live(particle) && StrictCombatParticleEffects.TryReadSafety(particle, out bool safe) && safe;
    }

    /// <summary>
    /// Flash lights must have no children, the stock component roster and a disable delay of
    /// exactly 0.15.
    /// </summary>
    private static bool StockFlashLight(GameObject target) =>
        target.transform.childCount == 0 && ComponentsMatch(target, FlashLightComponentTypes)
        && target.GetComponent<TheForest.Utils.DisableAfterDelay>()._delay == 0.15f;

    /// <summary>
    /// The casing must be childless, carry the casing roster and use a 10-second stock
    /// DestroyAfter.
    /// </summary>
    private static bool StockCasing(GameObject? casing) =>
        Live(casing) && casing!.transform.childCount == 0
        && ComponentsMatch(casing, CasingComponentTypes) && StockDestroy(casing, 10f);

    private static bool StockDestroy(GameObject target, float lifetime)
    {
        var destroy = target.GetComponent<global::Sons.Utilities.DestroyAfter>()!;
        // Any randomisation, distance rule, unscaled time, pooling or disable-triggered destroy
        // makes the object non-stock.
        return Live(destroy) && !destroy._randomizeDelayTime && destroy._destroyTime == lifetime
            && destroy._destroyDistance == 0f && !destroy._useUnscaledTime
            && !destroy._ignoreIfChildOfAttachedBoltEntity && !destroy._despawnFromPool
            && !destroy._destroyOnDisable && string.IsNullOrEmpty(destroy._poolName);
    }

    // Compares the exact native component roster, not only the length of a component array.
    private static bool ComponentsMatch(GameObject? target, params string[] types)
    {
        if (!Live(target))
        {
            return false;
        }
        var components = target!.GetComponents<Component>();
        // Lengths must match first. Each expected name must then occur exactly once, which for
        // unique names makes the roster an exact set. For example, Transform, MeshFilter,
        // MeshFilter against the three visual names fails because MeshRenderer counts 0.
        if (!Live(components) || components!.Length != types.Length)
        {
            return false;
        }
        foreach (string expected in types)
        {
            int count = 0;
            foreach (var component in components)
            {
                // Any dead component in the array fails the whole comparison.
                if (!Live(component))
                {
                    return false;
                }
                if (component.GetIl2CppType().FullName == expected)
                {
                    count++;
                }
            }
            if (count != 1)
            {
                return false;
            }
        }
        return true;
    }

    private static bool Finite(Vector3 value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    private static bool Exact(Vector3 first, Vector3 second) =>
        first.x == second.x && first.y == second.y && first.z == second.z;

    /// <summary>
    /// Expected component rosters, matched by full native type name through ComponentsMatch.
    /// </summary>
    private readonly static string[] MuzzleComponentTypes =
        { "UnityEngine.Transform", "Sons.Gameplay.MuzzleFlash" };
    private readonly static string[] MuzzleVisualComponentTypes =
        { "UnityEngine.Transform", "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer" };
    private readonly static string[] ParticleRootComponentTypes =
    {
        "UnityEngine.Transform", "Sons.Utilities.DestroyAfter",
        "Endnight.Utilities.SetTargetsActive",
    };
    private readonly static string[] ParticleOffsetComponentTypes = { "UnityEngine.Transform" };
    private readonly static string[] ParticleComponentTypes =
        { "UnityEngine.Transform", "UnityEngine.ParticleSystem", "UnityEngine.ParticleSystemRenderer" };
    private readonly static string[] FlashLightComponentTypes =
    {
        "UnityEngine.Transform", "UnityEngine.Light",
        "UnityEngine.Rendering.HighDefinition.HDAdditionalLightData",
        "TheForest.Utils.DisableAfterDelay",
    };
    private readonly static string[] CasingComponentTypes =
    {
        "UnityEngine.Transform", "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer",
        "UnityEngine.BoxCollider", "UnityEngine.Rigidbody", "Sons.Utilities.DestroyAfter",
    };

    /// <summary>
    /// Names of the five FireballSideA children that StockParticles requires to be stock particles.
    /// </summary>
    private readonly static string[] MuzzleParticleNames =
        { "FireballSideB", "FireballBackA", "FireballBackB", "SmokeA", "SmokeB" };
}
