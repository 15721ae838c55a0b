/*
 * Builds snapshots of a player's equipped pistol, of one transform on that pistol, and of a
 * collider's bounds, each of which can be checked again later against live game state; it also
 * supplies hand-written record members for EntityObservation. EquippedPistolCapture follows the
 * player's equipment down to a single RangedWeapon with item id 355 and pins every object it
 * passed through by native pointer and Unity instance id. WeaponTransformObservation builds on
 * that capture: it reads one transform's pose and several weapon flags, and it stays valid only
 * while the world, frame, binding, equipment and every recorded value are unchanged. Both
 * TryCapture methods end by running IsCurrent, so a successful capture has been read twice with
 * the same result. CollisionOverlapObservation filters a collider by layer mask and trigger
 * setting, then records its finite bounds together with any network entity attached to it.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using PathologicalGames;
using RedLoader;
using Sons.Gui;
using Sons.Input;
using Sons.Inventory;
using Sons.Multiplayer;
using Sons.Multiplayer.Client;
using Sons.Physics;
using Sons.Save;
using Sons.Weapon;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    #region Entities

    #region Observation

    private readonly partial record struct EntityObservation : IEquatable<EntityObservation>
    {
        /// <summary>
        /// Writes every positional member as "Name = value" separated by commas; returning true
        /// tells the record's synthesized ToString that members were written. A null uint? prints
        /// as an empty string.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("NetworkId = ");
            builder.Append(NetworkId.ToString());
            builder.Append(", PrefabId = ");
            builder.Append(PrefabId.ToString());
            builder.Append(", Position = ");
            builder.Append(Position.ToString());
            builder.Append(", Rotation = ");
            builder.Append(Rotation.ToString());
            builder.Append(", IsServerOwned = ");
            builder.Append(IsServerOwned.ToString());
            builder.Append(", SourceConnectionId = ");
            builder.Append(SourceConnectionId.ToString());
            builder.Append(", ControllerConnectionId = ");
            builder.Append(ControllerConnectionId.ToString());
            builder.Append(", SourceSession = ");
            builder.Append(SourceSession);
            builder.Append(", ControllerSession = ");
            builder.Append(ControllerSession);
            return true;
        }

        /// <summary>
        /// Folds the members in declaration order. Each step multiplies the running hash by the
        /// constant and adds the next member's default-comparer hash, and overflow wraps in
        /// unchecked arithmetic. Equals compares the same members with the same comparers, so equal
        /// observations always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // The first member's hash is the starting value, with no separate seed.
            int hash = EqualityComparer<ulong>.Default.GetHashCode(NetworkId);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(PrefabId);
            hash = hash * -1521134295 + EqualityComparer<System.Numerics.Vector3>.Default.GetHashCode(Position);
            hash = hash * -1521134295 + EqualityComparer<System.Numerics.Quaternion>.Default.GetHashCode(Rotation);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(IsServerOwned);
            hash = hash * -1521134295 + EqualityComparer<uint?>.Default.GetHashCode(SourceConnectionId);
            hash = hash * -1521134295 + EqualityComparer<uint?>.Default.GetHashCode(ControllerConnectionId);
            hash = hash * -1521134295 + EqualityComparer<ServerSession>.Default.GetHashCode(SourceSession);
            hash = hash * -1521134295 + EqualityComparer<ServerSession>.Default.GetHashCode(ControllerSession);
            return hash;
        }

        /// <summary>
        /// Member-wise equality over all nine members, using the default comparer for each type.
        /// Positions and rotations must match exactly, component by component, and the two sessions
        /// compare however ServerSession's default equality defines it.
        /// </summary>
        public bool Equals(EntityObservation other)
        {
            return EqualityComparer<ulong>.Default.Equals(NetworkId, other.NetworkId)
                && EqualityComparer<int>.Default.Equals(PrefabId, other.PrefabId)
                && EqualityComparer<System.Numerics.Vector3>.Default.Equals(Position, other.Position)
                && EqualityComparer<System.Numerics.Quaternion>.Default.Equals(Rotation, other.Rotation)
                && EqualityComparer<bool>.Default.Equals(IsServerOwned, other.IsServerOwned)
                && EqualityComparer<uint?>.Default.Equals(SourceConnectionId, other.SourceConnectionId)
                && EqualityComparer<uint?>.Default.Equals(ControllerConnectionId, other.ControllerConnectionId)
                && EqualityComparer<ServerSession>.Default.Equals(SourceSession, other.SourceSession)
                && EqualityComparer<ServerSession>.Default.Equals(ControllerSession, other.ControllerSession);
        }

        /// <summary>
        /// Yields the members in the same order as PrintMembers and Equals, so positional patterns
        /// and tuple deconstruction line up with the record's members.
        /// </summary>
        public void Deconstruct(
            out ulong NetworkId,
            out int PrefabId,
            out System.Numerics.Vector3 Position,
            out System.Numerics.Quaternion Rotation,
            out bool IsServerOwned,
            out uint? SourceConnectionId,
            out uint? ControllerConnectionId,
            out ServerSession SourceSession,
            out ServerSession ControllerSession)
        {
            NetworkId = this.NetworkId;
            PrefabId = this.PrefabId;
            Position = this.Position;
            Rotation = this.Rotation;
            IsServerOwned = this.IsServerOwned;
            SourceConnectionId = this.SourceConnectionId;
            ControllerConnectionId = this.ControllerConnectionId;
            SourceSession = this.SourceSession;
            ControllerSession = this.ControllerSession;
        }
    }

    #endregion

    #region Equipped Weapons

    /// <summary>
    /// Resolves a player binding to exactly one equipped RangedWeapon with item id 355, and
    /// remembers each object visited so that a later lookup can prove nothing changed. Instances
    /// come only from TryLookup, and IsCurrent repeats that whole lookup and compares the results
    /// member by member.
    /// </summary>
    private sealed class EquippedPistolCapture
    {
        private readonly PlayerHandle _binding;
        /// <summary>
        /// Eleven pinned objects, from the player entity to the checked weapon. Entries that belong
        /// to the branch not taken (local or remote) are stored as null.
        /// </summary>
        private readonly RetainedObject[] _chain;
        /// <summary>
        /// Each array keeps every element of a collection that was scanned, not just the chosen
        /// one, so IsCurrent also fails when a sibling is added, removed or replaced.
        /// </summary>
        private readonly RetainedObject[] _setups;
        private readonly RetainedObject[] _items;
        private readonly RetainedObject[] _modules;
        private readonly RetainedObject[] _weapons;

        private EquippedPistolCapture(
            PlayerHandle binding,
            RangedWeapon weapon,
            GameObject itemObject,
            RetainedObject[] chain,
            RetainedObject[] setups,
            RetainedObject[] items,
            RetainedObject[] modules,
            RetainedObject[] weapons)
        {
            _binding = binding;
            Weapon = weapon;
            ItemObject = itemObject;
            _chain = chain;
            _setups = setups;
            _items = items;
            _modules = modules;
            _weapons = weapons;
        }

        internal RangedWeapon Weapon { get; }
        internal GameObject ItemObject { get; }

        /// <summary>
        /// Wraps TryLookup and rejects its result unless an immediate second lookup gives identical
        /// members. Any exception thrown by the interop calls becomes Failed rather than
        /// propagating to the caller.
        /// </summary>
        internal static bool TryCapture(
            PlayerHandle binding,
            out EquippedPistolCapture? capture,
            out WeaponObservationStatus status)
        {
            capture = null;
            try
            {
                if (!TryLookup(binding, out EquippedPistolCapture? captured, out status)
                    || captured is null)
                {
                    return false;
                }
                // IsCurrent runs TryLookup again, so each successful capture walks the equipment
                // twice.
                if (!captured.IsCurrent())
                {
                    status = WeaponObservationStatus.ContextChanged;
                    return false;
                }
                capture = captured;
                status = WeaponObservationStatus.Success;
                return true;
            }
            catch (Exception)
            {
                status = WeaponObservationStatus.Failed;
                return false;
            }
        }

        /// <summary>
        /// True only if a fresh lookup succeeds and all five pinned arrays match element by
        /// element. Exceptions count as not current.
        /// </summary>
        internal bool IsCurrent()
        {
            try
            {
                return TryLookup(_binding, out EquippedPistolCapture? captured,
                        out _)
                    && captured is not null
                    && SameMembers(_chain, captured._chain)
                    && SameMembers(_setups, captured._setups)
                    && SameMembers(_items, captured._items)
                    && SameMembers(_modules, captured._modules)
                    && SameMembers(_weapons, captured._weapons);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Walks from the binding to the pistol, returning false at the first dead, missing or
        /// duplicated link. The status holds the reason for the most recent check: InvalidRequest
        /// for a null binding, BindingChanged when the attachment no longer matches, and
        /// EquipmentUnavailable after that until a WithinLimit call replaces it.
        /// </summary>
        private static bool TryLookup(
            PlayerHandle binding,
            out EquippedPistolCapture? capture,
            out WeaponObservationStatus status)
        {
            capture = null;
            status = WeaponObservationStatus.InvalidRequest;
            if (binding is null)
            {
                return false;
            }
            status = WeaponObservationStatus.BindingChanged;
            if (!MatchesPlayerAttachment(binding, binding.Player))
            {
                return false;
            }

            // MatchesPlayerAttachment has just accepted the binding, and both references are used
            // from here on.
            BoltEntity player = binding.Player!;
            Bolt.Entity attachment = binding.Attachment!;
            status = WeaponObservationStatus.EquipmentUnavailable;
            LocalPlayer? localObject = null;
            PlayerInventory? localInventory = null;
            CoopPlayerRemoteSetup? remoteSetup = null;
            Il2CppSystem.Collections.Generic.List<ItemInstance>? remoteItems = null;
            RetainedObject[] setups = Array.Empty<RetainedObject>();
            RetainedObject[] remoteItemObjects = Array.Empty<RetainedObject>();
            ItemInstance? item = null;
            // A local player is read from the static LocalPlayer singleton, and the item is
            // whatever is in its right hand.
            if (binding.IsLocalPlayer)
            {
                localObject = LocalPlayer._instance;
                localInventory = LocalPlayer._Inventory_k__BackingField;
                if (!Live(localObject) || !Live(localInventory))
                {
                    return false;
                }
                // Confirms the singleton's entity is the one the binding names, so a stale local
                // binding reports BindingChanged rather than reading another player's hand.
                if (!MatchesPlayerAttachment(
                    binding,
                    LocalPlayer.Entity))
                {
                    status = WeaponObservationStatus.BindingChanged;
                    return false;
                }
                item = localInventory!.RightHandItem;
                if (!Live(item) || item!._itemID != 355)
                {
                    return false;
                }
            }
            else
            {
                // A remote player is found through its CoopPlayerRemoteSetup children, inactive
                // ones included. Exactly one of them must point at the bound attachment.
                Il2CppArrayBase<CoopPlayerRemoteSetup> foundSetups =
                    player.GetComponentsInChildren<CoopPlayerRemoteSetup>(true);
                if (!Live(foundSetups))
                {
                    return false;
                }
                int setupCount = foundSetups.Length;
                // At most 32 setups. A larger count reports AmbiguousEquipment. In-range counts
                // leave TransformUnavailable as the status that any later early return reports.
                if (!WithinLimit(setupCount, 32, out status)
                    || !TryRetainMembers(setupCount,
                        index => foundSetups[index], out setups))
                {
                    return false;
                }
                foreach (RetainedObject retained in setups)
                {
                    if (retained.Value is not CoopPlayerRemoteSetup candidate
                        || candidate == null
                        || !MatchesPlayerAttachment(
                            binding,
                            candidate._entity))
                    {
                        continue;
                    }
                    // A second matching setup means the binding cannot be resolved uniquely.
                    if (remoteSetup != null)
                    {
                        status =
                            WeaponObservationStatus.AmbiguousEquipment;
                        return false;
                    }
                    remoteSetup = candidate;
                }
                if (remoteSetup == null)
                {
                    return false;
                }
                remoteItems =
                    remoteSetup._equippedItemInstances;
                if (!Live(remoteItems))
                {
                    return false;
                }
                // The remote setup's equipped item list is scanned in full. Exactly one entry may
                // carry id 355; zero entries gives false, and two gives AmbiguousEquipment.
                int itemCount = remoteItems.Count;
                if (!WithinLimit(itemCount,
                    32, out status)
                    || !TryRetainMembers(itemCount,
                        index => remoteItems[index],
                        out remoteItemObjects))
                {
                    return false;
                }
                foreach (RetainedObject retained in remoteItemObjects)
                {
                    if (retained.Value is not ItemInstance candidate
                        || candidate._itemID != 355)
                    {
                        continue;
                    }
                    if (item != null)
                    {
                        status =
                            WeaponObservationStatus.AmbiguousEquipment;
                        return false;
                    }
                    item = candidate;
                }
                if (item == null)
                {
                    return false;
                }
            }
            // Both branches converge here with a single item. Its item object and module list must
            // be live before the modules are scanned.
            GameObject itemObject = item._ItemObject_k__BackingField;
            Il2CppSystem.Collections.Generic.List<ItemInstanceModule>?
                moduleList = item._modules;
            if (!Live(itemObject) || !Live(moduleList))
            {
                return false;
            }
            int moduleCount = moduleList!.Count;
            if (!WithinLimit(moduleCount, 32, out status)
                || !TryRetainMembers(moduleCount, index => moduleList[index], out RetainedObject[] modules))
            {
                return false;
            }
            RangedWeaponItemInstanceModule? module = null;
            // Modules of any other type are skipped. A RangedWeaponItemInstanceModule that is dead
            // fails the lookup outright instead of being skipped, and two of them are ambiguous.
            foreach (RetainedObject retained in modules)
            {
                var candidate =
                    retained.Value?.TryCast<RangedWeaponItemInstanceModule>();
                if (candidate is null)
                {
                    continue;
                }
                if (!Live(candidate))
                {
                    return false;
                }
                if (module != null)
                {
                    status = WeaponObservationStatus.AmbiguousEquipment;
                    return false;
                }
                module = candidate;
            }
            if (module == null)
            {
                return false;
            }
            // The module's weapon must carry id 355, must not be AI-controlled, and must agree
            // with the binding on whether it belongs to the local player.
            RangedWeapon? checkedWeapon = module._rangedWeapon;
            if (!Live(checkedWeapon) || checkedWeapon!._weaponItemId != 355
                || checkedWeapon._controlledByAI
                || checkedWeapon._isLocalPlayer != binding.IsLocalPlayer)
            {
                return false;
            }

            // The item object's RangedWeapon children, inactive included, are limited to 8.
            // Exactly one with id 355 must be present and must be the very object the module
            // refers to.
            Il2CppArrayBase<RangedWeapon> foundWeapons =
                itemObject.GetComponentsInChildren<RangedWeapon>(true);
            if (!Live(foundWeapons))
            {
                return false;
            }
            int weaponCount = foundWeapons.Length;
            if (!WithinLimit(weaponCount, 8, out status)
                || !TryRetainMembers(weaponCount,
                    index => foundWeapons[index], out RetainedObject[] weapons))
            {
                return false;
            }
            RangedWeapon? pistol = null;
            foreach (RetainedObject retained in weapons)
            {
                if (retained.Value is not RangedWeapon candidate
                    || candidate == null
                    || candidate._weaponItemId != 355)
                {
                    continue;
                }
                if (pistol != null)
                {
                    status = WeaponObservationStatus.AmbiguousEquipment;
                    return false;
                }
                pistol = candidate;
            }
            // If no pistol was found, pistol is null and Live fails, so the lookup returns false.
            if (!SameUnityObject(checkedWeapon, pistol))
            {
                return false;
            }

            // Eleven entries in a fixed order. The null-forgiving operators leave remote-only or
            // local-only slots as real nulls, which RetainedObject records as null.
            Il2CppObjectBase[] chain =
            {
                player, attachment, localObject!, localInventory!, remoteSetup!,
                remoteItems!, item, itemObject, moduleList, module,
                checkedWeapon
            };
            if (!TryRetainMembers(chain.Length, index => chain[index],
                out RetainedObject[] retainedChain))
            {
                return false;
            }
            capture = new EquippedPistolCapture(
                binding,
                checkedWeapon,
                itemObject,
                retainedChain,
                setups,
                remoteItemObjects,
                modules,
                weapons);
            status = WeaponObservationStatus.Success;
            return true;
        }

        /// <summary>
        /// Accepts 0 through maximum inclusive; for example, 33 setups against 32 fails with
        /// AmbiguousEquipment. The status it sets replaces the caller's earlier one in both
        /// outcomes.
        /// </summary>
        private static bool WithinLimit(int count, int maximum,
            out WeaponObservationStatus status)
        {
            bool withinLimit = count >= 0 && count <= maximum;
            status = withinLimit
                ? WeaponObservationStatus.TransformUnavailable
                : WeaponObservationStatus.AmbiguousEquipment;
            return withinLimit;
        }

        /// <summary>
        /// Reads count elements through the delegate and pins each one. A null element is kept as a
        /// null entry, while a non-null element that has been collected, has a zero pointer, or is
        /// a destroyed Unity object fails the whole call.
        /// </summary>
        private static bool TryRetainMembers(
            int count,
            Func<int, Il2CppObjectBase?> read,
            out RetainedObject[] members)
        {
            members = count == 0
                ? Array.Empty<RetainedObject>()
                : new RetainedObject[count];
            for (int index = 0; index < count; index++)
            {
                Il2CppObjectBase? value = read(index);
                if (value is not null && !Live(value))
                {
                    return false;
                }
                if (value is UnityEngine.Object unityObject && !Live(unityObject))
                {
                    return false;
                }
                members[index] = new RetainedObject(value);
            }
            return true;
        }

        /// <summary>
        /// Arrays of different lengths never match. Otherwise each pair must satisfy
        /// RetainedObject.Matches in the same position, so reordering also counts as a change.
        /// </summary>
        private static bool SameMembers(
            RetainedObject[] before,
            RetainedObject[] after)
        {
            if (before.Length != after.Length)
            {
                return false;
            }
            for (int index = 0; index < before.Length; index++)
            {
                if (!before[index].Matches(after[index]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An interop wrapper counts as live when it is non-null, not collected, and still holds a
        /// native pointer.
        /// </summary>
        private static bool Live(Il2CppObjectBase? value)
        {
            return value is not null
                && !value.WasCollected
                && value.Pointer != IntPtr.Zero;
        }

        /// <summary>
        /// Adds Unity's own alive test, the implicit bool conversion, which is false for destroyed
        /// objects even when the wrapper and pointer are still valid.
        /// </summary>
        private static bool Live(UnityEngine.Object? value)
        {
            return value is not null
                && !((Il2CppObjectBase)value).WasCollected
                && ((Il2CppObjectBase)value).Pointer != IntPtr.Zero
                && value;
        }

        /// <summary>
        /// Both objects must be live, share the same native pointer, and report the same instance
        /// id. A null on either side gives false.
        /// </summary>
        private static bool SameUnityObject(
            UnityEngine.Object? before,
            UnityEngine.Object? after)
        {
            return Live(before) && Live(after)
                && ((Il2CppObjectBase)before!).Pointer ==
                    ((Il2CppObjectBase)after!).Pointer
                && before!.GetInstanceID() == after!.GetInstanceID();
        }

        /// <summary>
        /// Pins one object as it was when seen: the wrapper plus its pointer and, for Unity
        /// objects, its instance id, all copied at construction.
        /// </summary>
        private readonly struct RetainedObject
        {
            internal RetainedObject(Il2CppObjectBase? value)
            {
                Value = value;
                Pointer = value is null
                    ? IntPtr.Zero
                    : value.Pointer;
                UnityObject = value as UnityEngine.Object;
                InstanceId = UnityObject is null
                    ? 0
                    : UnityObject.GetInstanceID();
            }

            internal Il2CppObjectBase? Value { get; }
            private IntPtr Pointer { get; }
            private UnityEngine.Object? UnityObject { get; }
            private int InstanceId { get; }

            /// <summary>
            /// Two nulls match and a single null does not. Otherwise both wrappers must be live,
            /// each must still hold the pointer recorded for it, and those recorded pointers must
            /// be equal.
            /// </summary>
            internal bool Matches(RetainedObject other)
            {
                if (Value is null || other.Value is null)
                {
                    return Value is null && other.Value is null;
                }
                if (!Live(Value) || !Live(other.Value)
                    || Value.Pointer != Pointer
                    || other.Value.Pointer != other.Pointer
                    || Pointer != other.Pointer)
                {
                    return false;
                }
                // Unity and non-Unity entries never match each other. For Unity objects, the
                // recorded instance ids must be equal and each object must still report the id
                // recorded for it.
                if (UnityObject is null || other.UnityObject is null)
                {
                    return UnityObject is null && other.UnityObject is null;
                }
                return Live(UnityObject) && Live(other.UnityObject)
                    && InstanceId == other.InstanceId
                    && UnityObject.GetInstanceID() == InstanceId
                    && other.UnityObject.GetInstanceID() == other.InstanceId;
            }
        }
    }

    /// <summary>
    /// Snapshot of one pistol transform plus the weapon settings that affect spawning. It is tied
    /// to the world context and frame in which it was taken, and it is current only while every
    /// recorded value still reads the same.
    /// </summary>
    internal sealed class WeaponTransformObservation
    {
        private readonly EquippedPistolCapture _equipment;
        private readonly Transform _transform;
        /// <summary>
        /// The pointer and instance id pin the exact transform, so a transform replaced at the same
        /// position still fails MatchesTransform.
        /// </summary>
        private readonly IntPtr _transformPointer;
        private readonly int _transformInstanceId;

        /// <summary>
        /// Reads everything from live objects at construction. TryCapture validates the values
        /// afterwards, so this constructor must only be given a transform that has passed
        /// LiveBallisticObject.
        /// </summary>
        private WeaponTransformObservation(
            PlayerHandle binding,
            WeaponTransformSource source,
            WorldRecordContext world,
            int frame,
            EquippedPistolCapture equipment,
            Transform transform)
        {
            Binding = binding;
            Source = source;
            World = world;
            Frame = frame;
            _equipment = equipment;
            _transform = transform;
            _transformPointer = transform.Pointer;
            _transformInstanceId = transform.GetInstanceID();
            Vector3 rawPosition = transform.position;
            Quaternion rawRotation = transform.rotation;
            // Unity's vector and quaternion are copied component by component into System.Numerics
            // types.
            Position = new System.Numerics.Vector3(
                rawPosition.x, rawPosition.y, rawPosition.z);
            Rotation = new System.Numerics.Quaternion(
                rawRotation.x, rawRotation.y, rawRotation.z, rawRotation.w);
            ItemActive = equipment.ItemObject.activeInHierarchy;
            WeaponActive =
                equipment.Weapon.gameObject.activeInHierarchy;
            TransformActive = transform.gameObject.activeInHierarchy;
            RenderableIsLoaded =
                equipment.Weapon._renderableIsLoaded;
            UseVisualTransformForSpawn =
                equipment.Weapon._useVisualTransformForSpawn;
            TraceForwardOffset =
                equipment.Weapon._traceForwardOffset;
            // Both spawn points are pinned so that IsCurrent can tell if either is reassigned.
            _physicalSpawn = new SpawnPointReference(
                equipment.Weapon.physicalSpawnPoint);
            _projectilePhysicalSpawn = new SpawnPointReference(
                equipment.Weapon._projectilePhysicalSpawnPoint);
            // True only when both spawn-point fields refer to the same live transform at capture
            // time.
            PhysicalSpawnMatchesProjectilePoint =
                _physicalSpawn.SameLiveTransform(_projectilePhysicalSpawn);
        }

        internal PlayerHandle Binding { get; }
        internal WorldRecordContext World { get; }
        internal int Frame { get; }
        internal WeaponTransformSource Source { get; }
        internal System.Numerics.Vector3 Position { get; }
        internal System.Numerics.Quaternion Rotation { get; }
        internal bool ItemActive { get; }
        internal bool WeaponActive { get; }
        internal bool TransformActive { get; }
        internal bool RenderableIsLoaded { get; }
        internal bool UseVisualTransformForSpawn { get; }
        internal float TraceForwardOffset { get; }
        internal bool PhysicalSpawnMatchesProjectilePoint { get; }
        private readonly SpawnPointReference _physicalSpawn;
        private readonly SpawnPointReference _projectilePhysicalSpawn;

        /// <summary>
        /// Status moves through TransformUnavailable, InvalidTransform, InvalidLaunchOffset and
        /// ContextChanged as each check passes, so a failure reports the first check that failed.
        /// The equipment capture's own status passes through unchanged when that step fails.
        /// </summary>
        internal static bool TryCapture(
            PlayerHandle binding,
            WeaponTransformSource source,
            WorldRecordContext world,
            int frame,
            out WeaponTransformObservation? observation,
            out WeaponObservationStatus status)
        {
            observation = null;
            if (!EquippedPistolCapture.TryCapture(
                binding, out EquippedPistolCapture? equipment,
                out status) || equipment is null)
            {
                return false;
            }
            // An unknown source maps to null, which fails with TransformUnavailable.
            Transform? transform = SelectTransform(equipment.Weapon, source);
            status = WeaponObservationStatus.TransformUnavailable;
            if (!LiveBallisticObject(transform) ||
                transform!.Pointer == IntPtr.Zero)
            {
                return false;
            }
            WeaponTransformObservation? captured =
                new WeaponTransformObservation(
                    binding, source, world, frame, equipment, transform!);
            status = WeaponObservationStatus.InvalidTransform;
            System.Numerics.Quaternion rotation = captured.Rotation;
            // The squared norm is summed in double so that tiny or huge components neither
            // underflow nor overflow. For example, components of 1e-30 square to 1e-60, which is 0
            // in float but nonzero in double, so that rotation is accepted; only an exactly zero
            // quaternion is rejected.
            if (!Finite(captured.Position) ||
                !float.IsFinite(rotation.X) || !float.IsFinite(rotation.Y) ||
                !float.IsFinite(rotation.Z) || !float.IsFinite(rotation.W) ||
                ((double)rotation.X * rotation.X + (double)rotation.Y * rotation.Y +
                    (double)rotation.Z * rotation.Z + (double)rotation.W * rotation.W) == 0.0)
            {
                return false;
            }
            status = WeaponObservationStatus.InvalidLaunchOffset;
            // TraceForwardOffset is held to the same finiteness rule as the pose.
            if (!float.IsFinite(captured.TraceForwardOffset))
            {
                return false;
            }
            status = WeaponObservationStatus.ContextChanged;
            if (!captured.IsCurrent())
            {
                return false;
            }
            observation = captured;
            status = WeaponObservationStatus.Success;
            return true;
        }

        /// <summary>
        /// True only if the world context is the same object, the frame number is unchanged, the
        /// binding and equipment still resolve, and every recorded value compares exactly equal to
        /// a fresh read.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!TryWeaponObservationContext(out WorldRecordContext? current,
                    out int currentFrame, out _)
                || !ReferenceEquals(World, current)
                || Frame != currentFrame
                || !TryValidatePlayerBinding(Binding, out _)
                || !_equipment.IsCurrent()
                || !MatchesTransform(_transform)
                || !MatchesTransform(SelectTransform(_equipment.Weapon, Source)))
            {
                return false;
            }

            Vector3 rawPosition = _transform.position;
            Quaternion rawRotation = _transform.rotation;
            // Comparisons are exact float equality, so any movement or rotation, however small,
            // makes the observation stale. A NaN read also fails, because NaN never compares
            // equal.
            if (Position != new System.Numerics.Vector3(
                    rawPosition.x, rawPosition.y, rawPosition.z)
                || Rotation != new System.Numerics.Quaternion(
                    rawRotation.x, rawRotation.y,
                    rawRotation.z, rawRotation.w)
                || ItemActive != _equipment.ItemObject.activeInHierarchy
                || WeaponActive != _equipment.Weapon
                    .gameObject.activeInHierarchy
                || TransformActive != _transform.gameObject.activeInHierarchy
                || RenderableIsLoaded !=
                    _equipment.Weapon._renderableIsLoaded
                || UseVisualTransformForSpawn !=
                    _equipment.Weapon._useVisualTransformForSpawn
                || TraceForwardOffset !=
                    _equipment.Weapon._traceForwardOffset
                || !_physicalSpawn.Matches(
                    _equipment.Weapon.physicalSpawnPoint)
                || !_projectilePhysicalSpawn.Matches(
                    _equipment.Weapon._projectilePhysicalSpawnPoint))
            {
                return false;
            }

            // Binding and context are checked again after all the reads above, so the values were
            // confirmed within the same frame and world that the method started with.
            return TryValidatePlayerBinding(Binding, out _)
                && TryWeaponObservationContext(out current,
                    out currentFrame, out _)
                && ReferenceEquals(World, current)
                && Frame == currentFrame;
        }

        /// <summary>
        /// Same tests as the construction-time pinning: live, same native pointer, same instance
        /// id. A null transform fails.
        /// </summary>
        private bool MatchesTransform(Transform? transform)
        {
            return LiveBallisticObject(transform)
                && transform!.Pointer == _transformPointer
                && transform.GetInstanceID() == _transformInstanceId;
        }

        /// <summary>
        /// Maps each source to a weapon field. PhysicalSpawn reads _projectilePhysicalSpawnPoint,
        /// while BallisticSpawn reads physicalSpawnPoint.
        /// </summary>
        private static Transform? SelectTransform(
            RangedWeapon weapon, WeaponTransformSource source)
        {
            switch (source)
            {
                case WeaponTransformSource.Projectile:
                    return weapon._projectileTransform;
                case WeaponTransformSource.ProjectileVisual:
                    return weapon._projectileVisualTransform;
                case WeaponTransformSource.PhysicalSpawn:
                    return weapon._projectilePhysicalSpawnPoint;
                case WeaponTransformSource.Aim:
                    return weapon._aimTransform;
                case WeaponTransformSource.BallisticSpawn:
                    return weapon.physicalSpawnPoint;
                case WeaponTransformSource.VisualSpawn:
                    return weapon.visualSpawnPoint;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Pins an optional spawn-point transform. A null field is recorded as null, and a non-null
        /// field is pinned by pointer and instance id only if it was live when recorded.
        /// </summary>
        private readonly struct SpawnPointReference
        {
            private readonly Transform? _value;
            private readonly IntPtr _pointer;
            private readonly int _instanceId;

            internal SpawnPointReference(Transform? value)
            {
                _value = value;
                bool live = LiveBallisticObject(value);
                // A transform that was non-null but not live when recorded keeps a zero pointer,
                // and Matches then always fails for it.
                _pointer = live
                    ? value!.Pointer
                    : IntPtr.Zero;
                _instanceId = live
                    ? value!.GetInstanceID()
                    : 0;
            }

            /// <summary>
            /// A recorded null matches only a current null. Otherwise the recorded pointer must be
            /// nonzero, both transforms must be live, both must hold the recorded pointer, and both
            /// must report the recorded instance id.
            /// </summary>
            internal bool Matches(Transform? current)
            {
                if (_value is null)
                {
                    return current is null;
                }
                return _pointer != IntPtr.Zero
                    && LiveBallisticObject(_value)
                    && LiveBallisticObject(current)
                    && _value.Pointer == _pointer
                    && current!.Pointer == _pointer
                    && _value.GetInstanceID() == _instanceId
                    && current.GetInstanceID() == _instanceId;
            }

            /// <summary>
            /// True only when both references recorded the same nonzero pointer and instance id and
            /// each still matches its own recorded transform. Two null references therefore give
            /// false.
            /// </summary>
            internal bool SameLiveTransform(SpawnPointReference other)
            {
                return _pointer != IntPtr.Zero
                    && _pointer == other._pointer
                    && _instanceId == other._instanceId
                    && Matches(_value)
                    && other.Matches(other._value);
            }
        }
    }

    #endregion

    #region Collisions

    private sealed partial class CollisionOverlapObservation
    {
        /// <summary>
        /// The collider and its network entity references are kept alongside the value snapshot.
        /// </summary>
        private readonly Collider _collider;
        private readonly BoltEntity? _candidate;
        private readonly Bolt.Entity? _attachment;

        private CollisionOverlapObservation(
            Collider collider,
            BoltEntity? candidate,
            Bolt.Entity? attachment,
            ColliderOverlap snapshot)
        {
            _collider = collider;
            _candidate = candidate;
            _attachment = attachment;
            Snapshot = snapshot;
        }

        internal ColliderOverlap Snapshot { get; }

        /// <summary>
        /// Filters a collider and records its bounds. It returns false for a collider that fails
        /// LiveCollider, one whose layer is excluded by the mask, a trigger when triggers are
        /// ignored, or bounds that are not finite or have negative extents.
        /// </summary>
        internal static bool TryCapture(
            Collider collider,
            int layerMask,
            CollisionTriggers triggers,
            out CollisionOverlapObservation? observation)
        {
            observation = null;
            if (!LiveCollider(collider))
            {
                return false;
            }
            int layer = collider.gameObject.layer;
            bool isTrigger = collider.isTrigger;
            // The range test comes before the shift because C# masks an int shift count to 5 bits:
            // layer 32 would otherwise test bit 0. For layer 8 the mask must contain 1 << 8, which
            // is 256.
            if (layer < 0 || layer >= 32
                || (layerMask & (1 << layer)) == 0
                || (triggers == CollisionTriggers.Ignore && isTrigger))
            {
                return false;
            }

            // Bounds are read once and reused, so the center and extents checked here are the same
            // values stored in the snapshot.
            Bounds bounds = collider.bounds;
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            if (!Finite(center) || !Finite(extents)
                || extents.x < 0.0f || extents.y < 0.0f || extents.z < 0.0f)
            {
                return false;
            }

            // The attachment lookup runs only after the collider passes every filter. Its network
            // id, which may be null, goes into the snapshot, and the entity references go into the
            // observation.
            CaptureCollisionAttachment(
                collider,
                out BoltEntity? candidate,
                out Bolt.Entity? attachment,
                out ulong? networkId);
            ColliderOverlap snapshot =
                new(collider.GetInstanceID(), layer, isTrigger,
                    new System.Numerics.Vector3(center.x, center.y, center.z),
                    new System.Numerics.Vector3(extents.x, extents.y, extents.z),
                    networkId);
            observation = new CollisionOverlapObservation(
                collider,
                candidate,
                attachment,
                snapshot);
            return true;
        }
    }

    #endregion

    #endregion
}
