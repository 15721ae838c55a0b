/*
 * Reads server-side snapshots of a connected player's state and movement, of one networked pickup,
 * and of the actors in the AI manager's active list. Each reader is a Try method that returns
 * false with a status instead of throwing. Each one checks the context, resolves native objects
 * and copies their fields into managed locals. It then resolves the same objects again and
 * compares native pointers, ids and, where recorded, the frame count, so a snapshot is returned
 * only when its source did not change under it. Exceptions are caught, passed to ReportFailure and
 * reported as Failed, and small helpers map the shared WorldReadStatus into each reader's status
 * enum and test whether Il2Cpp wrappers are still backed by live native objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using Sons;
using Sons.Ai.Vail;
using Sons.Gameplay.GameSetup;
using Sons.Inventory;
using Sons.Multiplayer;
using UnityEngine;
using PathologicalGames;
using BoltPickup = global::Sons.Gameplay.PickUp;

namespace Dortelio.Sons
{
    public static partial class ServerWorld
    {
        /// <summary>
        /// A candidate matches only when it passes IsLiveRangeEntity, wraps the same native pointer
        /// as the expected entity and still carries the same packed network id, so a wrapper over
        /// the same address with a different id is rejected.
        /// </summary>
        private static bool MatchesVehicleEntity(BoltEntity candidate, BoltEntity expected)
        {
            if (IsLiveRangeEntity(candidate) && candidate.Pointer == expected.Pointer)
                return candidate.networkId.PackedValue == expected.networkId.PackedValue;
            return false;
        }

        /// <summary>
        /// Builds a PlayerStateSnapshot for the session's player entity. Fields are copied in one
        /// pass. Then the connection, entity, state object and held-items array are resolved again
        /// and must be the same native objects as in the first pass. Any difference yields
        /// BindingChanged, EntityUnavailable or PlayerStateUnavailable and no snapshot.
        /// </summary>
        public static bool TryReadPlayerState(ServerSession session, out PlayerStateSnapshot snapshot, out WorldReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckContext();
                if (status != WorldReadStatus.Success) return false;
                // The session hooks must be installed before a connection lookup is attempted;
                // without them the result is Unavailable.
                if (!ServerSessions.HooksInstalled) { status = WorldReadStatus.Unavailable; return false; }

                var connection = ServerSessions.ResolveCurrent(session);
                if (connection is null)
                {
                    // A connection that cannot be resolved is reported as BindingChanged while
                    // hooks are installed, and as Unavailable if they are no longer installed at
                    // this point.
                    status = ServerSessions.HooksInstalled ? WorldReadStatus.BindingChanged : WorldReadStatus.Unavailable;
                    return false;
                }
                var entity = MultiplayerUtilities.GetEntityFromBoltConnectionForServer(connection);
                // MatchesPlayerSession gates the first-pass entity; the same check is run again on
                // the second resolution below.
                if (!MatchesPlayerSession(entity, connection, session)) { status = WorldReadStatus.EntityUnavailable; return false; }
                // The packed id is kept so the second pass can confirm that the entity still has
                // the same network identity.
                ulong networkId = entity.networkId.PackedValue;
                var state = entity.GetState<IPlayerState>();
                // A missing or collected state object or held-items array is reported as
                // PlayerStateUnavailable before anything is copied.
                if (state is null || state.WasCollected) { status = WorldReadStatus.PlayerStateUnavailable; return false; }
                var heldItems = state.HeldItems;
                if (heldItems is null || heldItems.WasCollected) { status = WorldReadStatus.PlayerStateUnavailable; return false; }

                // Held items are copied into a managed array sized from the native length, which
                // the second pass compares again.
                var heldItemIds = new int[heldItems.Length];
                for (int index = 0; index < heldItemIds.Length; index++)
                    heldItemIds[index] = heldItems[index];
                // Scalar fields are copied into locals so the snapshot is built only from values
                // read before the recheck.
                int rightHandItemId = state.RightHandHeldItemId;
                int heldOnlyItemId = state.HeldOnlyItemId;
                int heldOnlyItemCount = state.HeldOnlyItemCount;
                int dying = state.Dying;
                // The native armour array is kept only for the identity check below; the copied
                // count and ids are what go into the snapshot.
                var armour = CopyPlayerStateArmour(state, out int armourCount, out int[] armourIds);
                bool goldArmorPlated = state.IsGoldArmorPlated;
                int currentView = state.CurrentView;
                int tiedUpState = state.TiedUpState;

                // Second pass: the connection is resolved again and must be the same native
                // pointer with the session's ConnectionId, so the values copied above belong to
                // the connection that is still current.
                var currentConnection = ServerSessions.ResolveCurrent(session);
                if (connection.WasCollected || currentConnection is null || currentConnection.WasCollected ||
                    currentConnection.Pointer != connection.Pointer ||
                    currentConnection.ConnectionId != session.ConnectionId)
                {
                    status = ServerSessions.HooksInstalled ? WorldReadStatus.BindingChanged : WorldReadStatus.Unavailable;
                    return false;
                }
                var currentEntity = MultiplayerUtilities.GetEntityFromBoltConnectionForServer(currentConnection);
                // The original entity must still be alive, and the freshly resolved one must be
                // the same native object with the same packed network id.
                if (entity.WasCollected || !entity ||
                    !MatchesPlayerSession(currentEntity, currentConnection, session) ||
                    currentEntity.Pointer != entity.Pointer ||
                    currentEntity.networkId.PackedValue != networkId)
                {
                    status = WorldReadStatus.EntityUnavailable;
                    return false;
                }
                // The state object and the held-items array must also be the same native
                // instances, and the array must keep its length; otherwise heldItemIds could
                // describe a replaced array.
                var currentState = currentEntity.GetState<IPlayerState>();
                if (state.WasCollected || currentState is null || currentState.WasCollected ||
                    currentState.Pointer != state.Pointer)
                {
                    status = WorldReadStatus.PlayerStateUnavailable;
                    return false;
                }
                var currentHeldItems = currentState.HeldItems;
                if (heldItems.WasCollected || currentHeldItems is null || currentHeldItems.WasCollected ||
                    currentHeldItems.Pointer != heldItems.Pointer ||
                    currentHeldItems.Length != heldItemIds.Length)
                {
                    status = WorldReadStatus.PlayerStateUnavailable;
                    return false;
                }
                // An armour mismatch does not fail the read. It drops the armour data, so the
                // snapshot reports no armour, a count of 0 and no ids, while the other fields stay
                // valid.
                if (armour is not null && !SamePlayerStateArmour(currentState, armour, armourCount))
                {
                    armour = null;
                    armourCount = 0;
                    armourIds = Array.Empty<int>();
                }
                // The armour flag is true only when the armour array was read and survived the
                // recheck.
                snapshot = new PlayerStateSnapshot(
                    session,
                    networkId,
                    heldItemIds,
                    rightHandItemId,
                    heldOnlyItemId,
                    heldOnlyItemCount,
                    dying,
                    armour is not null,
                    armourCount,
                    armourIds,
                    goldArmorPlated,
                    currentView,
                    tiedUpState);
                status = WorldReadStatus.Success;
                return true;
            }
            catch (Exception ex)
            {
                status = WorldReadStatus.Failed;
                ReportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Copies PlayerArmourIds and returns the native array for later comparison. It returns
        /// null when the array is absent or collected, reports a negative length, or throws. At
        /// most 32 ids are copied while count holds the full length: a length of 40 gives 32 ids
        /// and a count of 40. A length of 0 gives an empty array and a count of 0, and the array is
        /// still returned.
        /// </summary>
        private static NetworkArray_Integer CopyPlayerStateArmour(IPlayerState state, out int count, out int[] ids)
        {
            count = 0;
            ids = Array.Empty<int>();
            try
            {
                var armour = state.PlayerArmourIds;
                if (armour is null || armour.WasCollected) return null;
                int length = armour.Length;
                if (length < 0) return null;
                var copy = length == 0 ? Array.Empty<int>() : new int[Math.Min(length, 32)];
                for (int index = 0; index < copy.Length; index++)
                    copy[index] = armour[index];
                count = length;
                ids = copy;
                return armour;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Casts a raw view value to PlayerView only when it lies between -1 and 12 inclusive, so
        /// 12 is cast and 13 returns null; values inside that range are cast without checking for a
        /// matching named member.
        /// </summary>
        internal static PlayerView? KnownPlayerView(int value)
        {
            if (value < -1 || value > 12) return null;
            return (PlayerView)value;
        }

        /// <summary>
        /// True only when the state still exposes the same native armour array, neither wrapper is
        /// collected, and its length still equals the count copied earlier; any exception counts as
        /// a mismatch.
        /// </summary>
        private static bool SamePlayerStateArmour(IPlayerState state, NetworkArray_Integer armour, int count)
        {
            try
            {
                var current = state.PlayerArmourIds;
                return !armour.WasCollected &&
                       current is not null &&
                       !current.WasCollected &&
                       current.Pointer == armour.Pointer &&
                       current.Length == count;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a movement snapshot for a bound player. The binding is validated before and after
        /// the state fields are copied, and the state object must stay the same native instance.
        /// The world record must still be current and the Unity frame must not have advanced, so
        /// all values come from one frame.
        /// </summary>
        public static bool TryReadPlayerMovement(PlayerHandle binding, out PlayerMovementSnapshot snapshot, out PlayerMovementReadStatus status)
        {
            snapshot = null;
            try
            {
                if (!TryValidatePlayerBinding(binding, out WorldReadStatus bindingStatus))
                {
                    status = PlayerMovementStatus(bindingStatus);
                    return false;
                }
                // The world record context is captured here and stored in the snapshot; its
                // IsCurrent flag is checked after the copy.
                if (!WorldRecords.TryGetCurrent(out WorldRecordContext world, out _))
                {
                    status = PlayerMovementReadStatus.WorldUnavailable;
                    return false;
                }
                // The frame number is recorded before any field is read. A different frame at the
                // end means the fields may span two frames, and the read is rejected with
                // ContextChanged.
                int frame = Time.frameCount;
                var state = binding.Player.GetState<IPlayerState>();
                if (state is null || state.WasCollected)
                {
                    status = PlayerMovementReadStatus.PlayerStateUnavailable;
                    return false;
                }
                float horizontalSpeed = state.hSpeed;
                float verticalSpeed = state.vSpeed;
                float overallSpeed = state.overallSpeed;
                float crouch = state.crouch;
                float climbSpeed = state.climbSpeed;
                float inWaterBlend = state.inWaterBlend;
                bool inWater = state.inWater;
                int caveMask = state.caveMask;
                bool drivingGolfCart = state.DrivingGolfCart;
                bool passengerGolfCart = state.PassengerGolfCart;
                bool onRaft = state.onRaft;
                bool zipLineAttached = state.zipLineAttach;
                bool inMidAction = state.IsInMidAction;
                bool inMenus = state.InMenus;

                // The binding is validated a second time after all fields are copied, so a binding
                // that ended mid-read returns its mapped status instead of a snapshot.
                if (!TryValidatePlayerBinding(binding, out bindingStatus))
                {
                    status = PlayerMovementStatus(bindingStatus);
                    return false;
                }
                var currentState = binding.Player.GetState<IPlayerState>();
                if (state.WasCollected || currentState is null || currentState.WasCollected ||
                    currentState.Pointer != state.Pointer)
                {
                    status = PlayerMovementReadStatus.PlayerStateUnavailable;
                    return false;
                }
                if (!world.IsCurrent || Time.frameCount != frame)
                {
                    status = PlayerMovementReadStatus.ContextChanged;
                    return false;
                }
                // Finiteness is checked last, only on values already confirmed to belong to the
                // same state and frame; NaN or infinity in any of the six floats yields
                // NonFiniteValues.
                if (!float.IsFinite(horizontalSpeed) || !float.IsFinite(verticalSpeed) ||
                    !float.IsFinite(overallSpeed) || !float.IsFinite(crouch) ||
                    !float.IsFinite(climbSpeed) || !float.IsFinite(inWaterBlend))
                {
                    status = PlayerMovementReadStatus.NonFiniteValues;
                    return false;
                }
                snapshot = new PlayerMovementSnapshot(
                    binding,
                    world,
                    frame,
                    horizontalSpeed,
                    verticalSpeed,
                    overallSpeed,
                    crouch,
                    climbSpeed,
                    inWaterBlend,
                    inWater,
                    zipLineAttached,
                    inMidAction,
                    inMenus,
                    caveMask,
                    drivingGolfCart,
                    passengerGolfCart,
                    onRaft);
                status = PlayerMovementReadStatus.Success;
                return true;
            }
            catch (Exception ex)
            {
                // On an exception the binding is passed to RetireEndedPlayerBinding before the
                // failure is reported, which the other readers here do not do.
                RetireEndedPlayerBinding(binding);
                status = PlayerMovementReadStatus.Failed;
                ReportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Narrows WorldReadStatus to the movement status enum; every value without its own case,
        /// such as EntityUnavailable, becomes Unavailable.
        /// </summary>
        private static PlayerMovementReadStatus PlayerMovementStatus(WorldReadStatus status)
        {
            switch (status)
            {
                case WorldReadStatus.Success: return PlayerMovementReadStatus.Success;
                case WorldReadStatus.WrongThread: return PlayerMovementReadStatus.WrongThread;
                case WorldReadStatus.NotServer: return PlayerMovementReadStatus.NotServer;
                case WorldReadStatus.BindingChanged: return PlayerMovementReadStatus.BindingChanged;
                case WorldReadStatus.Failed: return PlayerMovementReadStatus.Failed;
                default: return PlayerMovementReadStatus.Unavailable;
            }
        }

        /// <summary>
        /// True only when the player entity is alive and attached and its source is the same native
        /// connection, with the same ConnectionId, as the one given.
        /// </summary>
        private static bool MatchesPlayerSource(BoltEntity player, BoltConnection connection)
        {
            if (connection is null || connection.WasCollected ||
                player is null || player.WasCollected || !player || !player.isAttached)
                return false;
            var source = player.source;
            return source is not null &&
                   !source.WasCollected &&
                   source.Pointer == connection.Pointer &&
                   source.ConnectionId == connection.ConnectionId;
        }

        /// <summary>
        /// Reads a pickup by packed network id. The entity must be attached and owned by this
        /// server, and its hierarchy must resolve to exactly one pickup. That is the one
        /// GetComponentInChildren returns, or the only pickup when that call returns nothing. After
        /// the fields are copied, the entity, primary pickup and item instance are resolved again
        /// and compared by native pointer within the same frame.
        /// </summary>
        public static bool TryReadPickup(ulong networkId, out PickupSnapshot snapshot, out PickupReadStatus status)
        {
            snapshot = null;
            try
            {
                // The context is checked before the lookup and again just before the snapshot is
                // built.
                status = CheckPickupContext();
                if (status != PickupReadStatus.Success) return false;

                // Id 0 is never looked up and ends as EntityUnavailable.
                var entity = networkId == 0ul ? null : BoltNetwork.FindEntity(new NetworkId(networkId));
                if (!PickupLive(entity)) { status = PickupReadStatus.EntityUnavailable; return false; }
                if (!entity.isAttached) { status = PickupReadStatus.NotAttached; return false; }
                // The found entity's packed id must equal the requested one; otherwise it is
                // reported as EntityUnavailable.
                if (entity.networkId.PackedValue != networkId) { status = PickupReadStatus.EntityUnavailable; return false; }
                // Only entities this server owns are read; any other entity reports
                // NotServerOwned.
                if (!entity.isOwner) { status = PickupReadStatus.NotServerOwned; return false; }

                int frame = Time.frameCount;
                int prefabId = entity.prefabId.Value;
                var root = entity.gameObject;
                if (!PickupLive(root)) { status = PickupReadStatus.EntityUnavailable; return false; }
                // The true argument includes inactive children, so disabled pickups count toward
                // pickupCount and the hierarchy limit.
                var pickups = root.GetComponentsInChildren<BoltPickup>(true);
                if (pickups is null || pickups.WasCollected || pickups.Length == 0)
                {
                    status = PickupReadStatus.PickupUnavailable;
                    return false;
                }
                int pickupCount = pickups.Length;
                // A hierarchy with more than MaximumPickupHierarchyEntries pickups is rejected as
                // ambiguous before any entry is inspected.
                if (pickupCount > MaximumPickupHierarchyEntries) { status = PickupReadStatus.AmbiguousHierarchy; return false; }
                // Without the include-inactive flag this returns a pickup on an active object,
                // which becomes the primary; it is null when every pickup is inactive.
                var primary = root.GetComponentInChildren<BoltPickup>();
                // A primary that exists but is no longer live is treated as a changed context.
                if (primary is not null && !PickupLive(primary)) { status = PickupReadStatus.ContextChanged; return false; }

                BoltPickup pickup = null;
                int activeCount = 0;
                // Every pickup in the list must still be live. The loop counts the active ones and
                // selects the entry whose native pointer equals the primary's.
                for (int index = 0; index < pickupCount; index++)
                {
                    var candidate = pickups[index];
                    if (!PickupLive(candidate)) { status = PickupReadStatus.ContextChanged; return false; }
                    if (candidate.gameObject.activeInHierarchy) activeCount++;
                    if (primary is not null && PickupSame(candidate, primary)) pickup = candidate;
                }
                bool matchedPrimary = pickup is not null;
                // A primary that is not in the full list means the hierarchy changed and gives
                // ContextChanged. With no primary, only a single pickup is accepted, so two
                // inactive pickups give AmbiguousHierarchy.
                if (pickup is null)
                {
                    if (primary is not null) { status = PickupReadStatus.ContextChanged; return false; }
                    if (pickupCount != 1) { status = PickupReadStatus.AmbiguousHierarchy; return false; }
                    pickup = pickups[0];
                }

                string typeName = pickup.GetIl2CppType().FullName;
                // Only the exact type name counts as Ordinary. Any subclass is reported as
                // Derived.
                var kind = typeName == "Sons.Gameplay.PickUp" ? PickupKind.Ordinary : PickupKind.Derived;
                int itemId = pickup._itemId;
                var itemInstance = pickup._ItemInstance_k__BackingField;
                int? instanceItemId = null;
                int? moduleCount = null;
                // Item instance fields are optional: instanceItemId and moduleCount stay null when
                // the instance or its module list has no live native object.
                if (PickupNative(itemInstance))
                {
                    instanceItemId = itemInstance._itemID;
                    var modules = itemInstance._modules;
                    moduleCount = PickupNative(modules) ? modules.Count : (int?)null;
                }
                var amount = pickup._amount;
                int? amountMin = PickupNative(amount) ? amount._min : (int?)null;
                int? amountMax = PickupNative(amount) ? amount._max : (int?)null;
                int amountToAdd = pickup._amountToAdd;
                // The bundle count comes from a component on the entity root, not on the chosen
                // pickup, and is null when that component is absent or not live.
                var dynamicPickup = root.GetComponent<CoopDynamicPickUp>();
                int? bundleCount = PickupLive(dynamicPickup) ? dynamicPickup._bundleCount : (int?)null;
                bool infinite = pickup._infinite;
                var additionalItems = pickup._additionalItems;
                // A null additional-items list counts as zero entries, while a collected wrapper
                // means the object changed and rejects the read.
                if (additionalItems is not null && additionalItems.WasCollected)
                {
                    status = PickupReadStatus.ContextChanged;
                    return false;
                }
                int additionalItemCount = additionalItems is null ? 0 : additionalItems.Count;
                // True when any of the three spawn references is set or spider spawning is
                // enabled.
                bool spawnsOnPickup = pickup._spawnOnPickup != null ||
                                      pickup._spawnAfterPickupPrefab != null ||
                                      pickup._spawnAfterPickupPrefab2 != null ||
                                      pickup._spawnSpiders;
                int remainingNotCollected = pickup._remainingItemCountNotCollected;
                bool pendingDestroy = pickup._pendingDestroyThroughBolt;
                bool beingDestroyed = pickup._isBeingDestroyed;
                bool collected = pickup._isCollected;
                bool used = pickup._Used_k__BackingField;
                bool activeInHierarchy = pickup.gameObject.activeInHierarchy;
                var destroyTarget = pickup._destroyTarget;
                // Pool membership is tested on the destroy target when it is live, falling back to
                // the pickup's own game object.
                bool pooled = IsPooledPickup(PickupLive(destroyTarget) ? destroyTarget : pickup.gameObject);
                // The catalog lookup uses the prefab id and is separate from the pickup's own item
                // id; it is null when the catalog yields no entry.
                int? catalogItemId = ItemCatalog.TryReadPrefabItemId(prefabId, out int prefabItemId, out _)
                    ? prefabItemId
                    : (int?)null;

                // Revalidation requires several things. The entity must still be live, attached,
                // owned and findable as the same native object under the same id, and the chosen
                // pickup must be live. The primary and the item instance must be the same native
                // objects, or both still null, and the frame must be unchanged.
                if (!PickupLive(entity) || !entity.isAttached ||
                    entity.networkId.PackedValue != networkId || !entity.isOwner ||
                    !PickupSame(BoltNetwork.FindEntity(new NetworkId(networkId)), entity) ||
                    !PickupLive(pickup) ||
                    !PickupSameOptional(root.GetComponentInChildren<BoltPickup>(), primary) ||
                    !PickupSameOptional(pickup._ItemInstance_k__BackingField, itemInstance) ||
                    Time.frameCount != frame)
                {
                    status = PickupReadStatus.ContextChanged;
                    return false;
                }
                // Checking the context again means a snapshot is not returned if the context
                // stopped being valid during the read.
                status = CheckPickupContext();
                if (status != PickupReadStatus.Success) return false;
                snapshot = new PickupSnapshot(
                    networkId,
                    prefabId,
                    true,
                    typeName,
                    kind,
                    activeCount,
                    pickupCount,
                    matchedPrimary,
                    itemId,
                    catalogItemId,
                    itemInstance is not null,
                    instanceItemId,
                    moduleCount,
                    amountMin,
                    amountMax,
                    amountToAdd,
                    bundleCount,
                    infinite,
                    additionalItemCount,
                    spawnsOnPickup,
                    remainingNotCollected,
                    pendingDestroy,
                    beingDestroyed,
                    collected,
                    used,
                    activeInHierarchy,
                    pooled,
                    frame);
                return true;
            }
            catch (Exception ex)
            {
                status = PickupReadStatus.Failed;
                ReportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Maps the shared context status into the pickup status enum; every WorldReadStatus other
        /// than the three listed becomes Unavailable.
        /// </summary>
        private static PickupReadStatus CheckPickupContext()
        {
            switch (CheckContext())
            {
                case WorldReadStatus.Success: return PickupReadStatus.Success;
                case WorldReadStatus.WrongThread: return PickupReadStatus.WrongThread;
                case WorldReadStatus.NotServer: return PickupReadStatus.NotServer;
                default: return PickupReadStatus.Unavailable;
            }
        }

        /// <summary>
        /// True only when the pool registry exists, holds a pool under the exact key used here, and
        /// that pool reports the target's transform as spawned.
        /// </summary>
        private static bool IsPooledPickup(GameObject target)
        {
            var pools = PoolManager.Pools;
            return pools is not null &&
                   !pools.WasCollected &&
                   pools.TryGetValue("PickUps", out SpawnPool pool) &&
                   PickupNative(pool) &&
                   PickupLive(target) &&
                   pool.IsSpawned(target.transform);
        }

        /// <summary>
        /// A wrapper counts as native when it exists, has not been collected and still holds a
        /// non-zero pointer.
        /// </summary>
        private static bool PickupNative(Il2CppObjectBase value)
        {
            return value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero;
        }

        /// <summary>
        /// On top of the native check, this applies Unity's bool conversion, which is false for
        /// destroyed objects.
        /// </summary>
        private static bool PickupLive(UnityEngine.Object value)
        {
            return PickupNative(value) && value;
        }

        /// <summary>
        /// Identity is decided by native pointer, and a null or collected wrapper is never the same
        /// as anything.
        /// </summary>
        private static bool PickupSame(Il2CppObjectBase left, Il2CppObjectBase right)
        {
            return PickupNative(left) && PickupNative(right) && left.Pointer == right.Pointer;
        }

        /// <summary>
        /// Works like PickupSame, except that two nulls also match, so a reference that was absent
        /// on the first read must still be absent, and one that was present must still be the same
        /// object.
        /// </summary>
        private static bool PickupSameOptional(Il2CppObjectBase left, Il2CppObjectBase right)
        {
            if (left is not null) return PickupSame(left, right);
            return right is null;
        }

        /// <summary>
        /// Exposes the loader's player-limit patch state unchanged.
        /// </summary>
        public static PlayerLimitPatchState PlayerLimitPatch => Dortelio.Loader.PlayerLimitPatch.State;

        /// <summary>
        /// Lists active actors with no position filter; the null center disables the radius test,
        /// so the 0 radius is ignored.
        /// </summary>
        public static bool TryReadActiveNpcs(
            out ActiveNpcSnapshot snapshot,
            out ActiveNpcReadStatus status,
            int maximumResults = 128,
            int? actorTypeId = null)
        {
            return CaptureActiveNpcs(null, 0f, maximumResults, actorTypeId, out snapshot, out status);
        }

        /// <summary>
        /// Same as TryReadActiveNpcs, but keeps only actors within radius of center, boundary
        /// included.
        /// </summary>
        public static bool TryReadActiveNpcsInRadius(
            System.Numerics.Vector3 center,
            float radius,
            out ActiveNpcSnapshot snapshot,
            out ActiveNpcReadStatus status,
            int maximumResults = 128,
            int? actorTypeId = null)
        {
            return CaptureActiveNpcs(center, radius, maximumResults, actorTypeId, out snapshot, out status);
        }

        /// <summary>
        /// Walks the AI manager's active-actor list once, up to MaximumActiveNpcEntries entries. It
        /// stores at most maximumResults observations but keeps counting every match. The manager,
        /// list, count and list version are captured first and must be unchanged after the walk, so
        /// a list that changed during the scan yields BindingChanged rather than a mixed snapshot.
        /// </summary>
        private static bool CaptureActiveNpcs(
            System.Numerics.Vector3? center,
            float radius,
            int maximumResults,
            int? actorTypeId,
            out ActiveNpcSnapshot snapshot,
            out ActiveNpcReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckActiveNpcContext();
                if (status != ActiveNpcReadStatus.Success) return false;
                // maximumResults must lie between 1 and MaximumActiveNpcEntries. Center and radius
                // are checked only for radius queries, where a non-finite center or a negative,
                // NaN or infinite radius is rejected.
                if (maximumResults < 1 ||
                    maximumResults > MaximumActiveNpcEntries ||
                    center.HasValue && (!Finite(center.Value) || !float.IsFinite(radius) || radius < 0f))
                {
                    status = ActiveNpcReadStatus.InvalidQuery;
                    return false;
                }

                var manager = VailActorManager._instance;
                if (manager == null || manager.WasCollected || !manager) { status = ActiveNpcReadStatus.Unavailable; return false; }
                var active = manager._activeActors;
                if (active == null || active.WasCollected) { status = ActiveNpcReadStatus.Unavailable; return false; }
                // The version is saved so that a change to the list during the walk is detected at
                // the end, even when the count ends up equal.
                int count = active.Count; int version = active._version;
                if (count < 0) { status = ActiveNpcReadStatus.Unavailable; return false; }
                // Only the first MaximumActiveNpcEntries entries are examined; both count and
                // inspect go into the snapshot, so the number of skipped entries stays visible.
                int inspect = Math.Min(count, MaximumActiveNpcEntries);
                var items = new List<ActiveNpcObservation>(Math.Min(inspect, maximumResults));
                // Instance ids already recorded; a second list entry for the same actor is skipped
                // without counting as a match or as invalid.
                var seen = new HashSet<int>();
                int invalid = 0, matching = 0;
                // Compare squared distances in one double operation stream to
                // avoid allocating a Vector3 subtraction for every actor.
                var squaredRadius = (double)radius * radius;
                for (int i = 0; i < inspect; i++)
                {
                    var actor = active[i];
                    // Dead or collected entries are counted as invalid and skipped, while inactive
                    // actors are skipped without being counted.
                    if (actor == null || actor.WasCollected || !actor) { invalid++; continue; }
                    if (!actor.isActiveAndEnabled) continue;
                    int actorId = (int)actor._id;
                    // The type filter runs before the transform is read, so actors of other types
                    // are never checked for a valid transform or position.
                    if (actorTypeId.HasValue && actorTypeId.Value != actorId) continue;
                    var transform = actor.transform;
                    if (transform == null || transform.WasCollected || !transform) { invalid++; continue; }
                    int instanceId = actor.GetInstanceID();
                    var position = transform.position;
                    // A non-finite position counts as invalid, and the actor is left out.
                    if (!Finite(position)) { invalid++; continue; }

                    // isActiveAndEnabled reaches into Unity while the actor
                    // remains live. Revalidate Il2Cpp pointers and Unity's
                    // destroyed-object badge before treating any field copied
                    // so far as evidence about the same actor.
                    if (actor.WasCollected || !(bool)actor ||
                        !actor.isActiveAndEnabled ||
                        actor.GetInstanceID() != instanceId ||
                        (int)actor._id != actorId ||
                        transform.WasCollected || !(bool)transform)
                    {
                        status = ActiveNpcReadStatus.BindingChanged;
                        return false;
                    }
                    // The actor's transform is fetched again and must be the same native object
                    // whose position was read; otherwise the position could belong to a replaced
                    // transform.
                    var currentTransform = actor.transform;
                    if (currentTransform == null || currentTransform.WasCollected ||
                        !(bool)currentTransform || currentTransform.Pointer != transform.Pointer)
                    {
                        status = ActiveNpcReadStatus.BindingChanged;
                        return false;
                    }

                    // Deduplication happens after revalidation, so a duplicate entry still has to
                    // pass the checks above.
                    if (!seen.Add(instanceId)) continue;
                    if (center.HasValue)
                    {
                        double dx = (double)position.x - center.Value.X;
                        double dy = (double)position.y - center.Value.Y;
                        double dz = (double)position.z - center.Value.Z;
                        // With center (0,0,0) and radius 10, squaredRadius is 100. An actor at
                        // (6,8,0) gives 36+64+0=100 and is kept, while one at (6,8,1) gives 101
                        // and is skipped.
                        if (dx * dx + dy * dy + dz * dz > squaredRadius) continue;
                    }
                    // matching keeps counting after items reaches maximumResults, so the snapshot
                    // carries the full number of matches alongside the stored observations.
                    matching++;
                    if (items.Count < maximumResults)
                        items.Add(new ActiveNpcObservation(
                            instanceId,
                            actorId,
                            new System.Numerics.Vector3(position.x, position.y, position.z)));
                }
                // After the walk, the manager singleton, its active list, the list count and its
                // version must all equal what was captured before; any change yields
                // BindingChanged.
                var currentManager = VailActorManager._instance;
                if (manager.WasCollected || !manager || currentManager == null ||
                    currentManager.WasCollected || !currentManager ||
                    currentManager.Pointer != manager.Pointer || active.WasCollected)
                {
                    status = ActiveNpcReadStatus.BindingChanged;
                    return false;
                }
                var currentActive = currentManager._activeActors;
                if (currentActive == null || currentActive.WasCollected ||
                    currentActive.Pointer != active.Pointer ||
                    currentActive.Count != count || currentActive._version != version)
                {
                    status = ActiveNpcReadStatus.BindingChanged;
                    return false;
                }
                // The context is checked again, so no snapshot is returned if it became invalid
                // during the walk.
                status = CheckActiveNpcContext();
                if (status != ActiveNpcReadStatus.Success) return false;
                snapshot = new ActiveNpcSnapshot(items, count, inspect, matching, invalid);
                // Invalid entries take precedence over truncation, so a result that is both
                // reports Incomplete. Both statuses still return true with a snapshot.
                status = invalid != 0
                    ? ActiveNpcReadStatus.Incomplete
                    : snapshot.IsTruncated ? ActiveNpcReadStatus.Truncated : ActiveNpcReadStatus.Success;
                return true;
            }
            catch (Exception ex)
            {
                status = ActiveNpcReadStatus.Failed;
                ReportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Same narrowing as CheckPickupContext, into the NPC status enum; every other
        /// WorldReadStatus becomes Unavailable.
        /// </summary>
        private static ActiveNpcReadStatus CheckActiveNpcContext()
        {
            switch (CheckContext())
            {
                case WorldReadStatus.Success: return ActiveNpcReadStatus.Success;
                case WorldReadStatus.WrongThread: return ActiveNpcReadStatus.WrongThread;
                case WorldReadStatus.NotServer: return ActiveNpcReadStatus.NotServer;
                default: return ActiveNpcReadStatus.Unavailable;
            }
        }
    }
}
