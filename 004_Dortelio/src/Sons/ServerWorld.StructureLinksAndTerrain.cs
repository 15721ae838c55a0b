/*
 * Reads live game state on the server and returns a snapshot only when two back-to-back captures
 * agree. The free-form structure reader checks the request and the caller's source, then captures
 * the selected structure, its neighbour array and its Supporting and SupportedBy direction arrays
 * twice. The two frames are compared by array pointer, length and element values, and the
 * structure database is checked for replacement at the end. The terrain reader reserves collision
 * reads and raises the shared _collisionReading flag, which its finally block clears. It then
 * resolves the terrain under a point and derives a unit normal and slope. The golf-cart reader
 * captures the occupant slots twice and rejects any difference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Bolt;
using Construction;
using UnityEngine;
using UnityEngine.SceneManagement;
using Sons.Ai.Vail;
using Sons.Animation.Mae;
using Sons.Gameplay;
using Sons.Gameplay.GameSetup;
using Sons.Item;
using Sons.Input;
using Sons.Save;
using Sons.StatSystem;
using Sons.Weapon;
using SonsSdk;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    // Authenticated free-form structure links must be one observation.

    public static bool TryReadFreeFormStructureLinks(
        FreeFormRequest request,
        ulong expectedSteamId,
        FreeFormSelectionKind selection,
        int maximumEntries,
        out FreeFormStructureLinksSnapshot? snapshot,
        out PlacementReadStatus status)
    {
        // The snapshot is cleared before the try block, so every failure return, including the
        // catch path, leaves it null.
        snapshot = null;
        try
        {
            status = CheckPlacementContext(request);
            if (status != PlacementReadStatus.Success) return false;
            // A zero Steam id is rejected, and maximumEntries must lie from 1 to
            // MaximumFreeFormStructureLinkEntries inclusive. For example, 0 fails here with
            // InvalidArgument.
            if (expectedSteamId == 0 || maximumEntries is < 1 or > MaximumFreeFormStructureLinkEntries)
            {
                status = PlacementReadStatus.InvalidArgument;
                return false;
            }
            // A failed receiver read is reported as Unavailable before the server-receiver test
            // runs. That way a read that could not be made is not reported as an invalid request.
            if (!request.ReceiverReadSucceeded)
            {
                status = PlacementReadStatus.Unavailable;
                return false;
            }
            if (!request.IsServerReceiver)
            {
                status = PlacementReadStatus.InvalidRequest;
                return false;
            }
            // Each selection kind maps to its requested selection and its own bit, from 1 << 1 (2)
            // for Target up to 1 << 6 (64) for Support4. An unlisted kind falls to the default
            // tuple, whose bit of 0 is rejected just below.
            var (requestedSelection, requestBit) = selection switch
            {
                FreeFormSelectionKind.Target => (request.RequestedTarget, 1 << 1),
                FreeFormSelectionKind.Editing => (request.RequestedEditing, 1 << 2),
                FreeFormSelectionKind.Support1 => (request.RequestedSupport1, 1 << 3),
                FreeFormSelectionKind.Support2 => (request.RequestedSupport2, 1 << 4),
                FreeFormSelectionKind.Support3 => (request.RequestedSupport3, 1 << 5),
                FreeFormSelectionKind.Support4 => (request.RequestedSupport4, 1 << 6),
                _ => default((FreeFormStructureSelection Selection, int SelectionBit)),
            };
            if (requestBit == 0)
            {
                status = PlacementReadStatus.InvalidArgument;
                return false;
            }
            // A non-null claim from CaptureRangeSource is treated as failure. So is a claimed
            // player network id that differs from the captured source's id.
            var claim = CaptureRangeSource(request.SourceSession, expectedSteamId, out var firstSource, out var firstConnection);
            if (claim.HasValue || request.ClaimedPlayerNetworkId != firstSource.PlayerNetworkId)
            {
                status = PlacementReadStatus.SourceUnavailable;
                return false;
            }
            // Every kind needs a positive type id. Only Target also needs a positive instance id,
            // so support and editing selections pass with an instance id of zero.
            if (requestedSelection.TypeId <= 0 || (selection == FreeFormSelectionKind.Target
                && requestedSelection.InstanceId <= 0))
            {
                status = PlacementReadStatus.SelectionAbsent;
                return false;
            }
            // The database must exist, must not be collected, and must still pass Unity's liveness
            // test, and no save or prefab load may be in progress. Its pointer is kept so that a
            // replacement during the read can be detected at the end.
            if (!RuntimeStructureDatabase.TryGetInstance(out var database) || database == null
                || database.WasCollected || !database || RuntimeStructureDatabase.IsLoadingSave
                || RuntimeStructureDatabase.IsLoadingPrefab)
            {
                status = PlacementReadStatus.Unavailable;
                return false;
            }
            var databasePointer = database.Pointer;
            // The selection's bit is tested against the request's flag mask. For example, Support2
            // gives bit 16, and a mask of 0x10 makes anticipatedStructures true.
            var anticipatedStructures = (request.RequestedAnticipatedStructuresFlags
                & requestBit) != 0;
            status = ServerWorld.CaptureFreeFormStructure(
                request,
                requestedSelection,
                anticipatedStructures,
                firstConnection,
                firstSource,
                out var firstSelection,
                out var firstStructure);
            if (status != PlacementReadStatus.Success) return false;
            // The first links frame is taken from the first captured structure, with each array
            // cut to maximumEntries.
            var firstLinks = ServerWorld.CaptureFreeFormStructureLinks(
                firstStructure,
                maximumEntries);
            // The source is captured a second time and must equal the first capture and still
            // match the claimed network id. A change between captures is reported as
            // SourceUnavailable.
            claim = CaptureRangeSource(request.SourceSession, expectedSteamId,
                out var secondSource, out var secondConnection);
            if (claim.HasValue || firstSource != secondSource
                || request.ClaimedPlayerNetworkId != secondSource.PlayerNetworkId)
            {
                status = PlacementReadStatus.SourceUnavailable;
                return false;
            }
            // The second structure capture uses the second connection and source, and its
            // selection must equal the first. Otherwise the read is FrameChanged.
            status = ServerWorld.CaptureFreeFormStructure(
                request,
                requestedSelection,
                anticipatedStructures,
                secondConnection,
                secondSource,
                out var secondSelection,
                out var secondStructure);
            if (status != PlacementReadStatus.Success) return false;
            if (firstSelection != secondSelection)
            {
                status = PlacementReadStatus.FrameChanged;
                return false;
            }
            var secondLinks = ServerWorld.CaptureFreeFormStructureLinks(
                secondStructure,
                maximumEntries);
            // Any difference in pointers, counts or slot values between the two link frames means
            // the structure changed during the read.
            if (!ServerWorld.SameFreeFormStructureLinks(firstLinks, secondLinks))
            {
                status = PlacementReadStatus.FrameChanged;
                return false;
            }
            // The placement context and database are checked again after both captures. A
            // different database pointer means the database was swapped mid-read, which is
            // reported as FrameChanged.
            status = CheckPlacementContext(request);
            if (status != PlacementReadStatus.Success) return false;
            if (!RuntimeStructureDatabase.TryGetInstance(out var databaseAfter)
                || databaseAfter == null || databaseAfter.WasCollected
                || !databaseAfter || RuntimeStructureDatabase.IsLoadingSave
                || RuntimeStructureDatabase.IsLoadingPrefab)
            {
                status = PlacementReadStatus.Unavailable;
                return false;
            }
            if (databaseAfter.Pointer != databasePointer)
            {
                status = PlacementReadStatus.FrameChanged;
                return false;
            }
            // The result is built from the first frame, which the comparison above proved equal to
            // the second. Each entry keeps its slot index, and unavailable becomes true if any
            // slot's neighbour was collected or destroyed.
            var links = firstLinks.Links.Length == 0
                ? Array.Empty<FreeFormStructureLinkSnapshot>()
                : new FreeFormStructureLinkSnapshot[firstLinks.Links.Length];
            var unavailable = false;
            for (var slot = 0; slot < links.Length; slot++)
            {
                var link = firstLinks.Links[slot];
                links[slot] = new(
                    slot,
                    link.Status,
                    link.StructureTypeId,
                    link.StructureInstanceId);
                unavailable |= link.Status == FreeFormStructureLinkReadStatus.Unavailable;
            }
            // LinkSlotCount carries the full array length even when fewer entries were read. For
            // example, 12 neighbours with maximumEntries 8 give a count of 12 and 8 entries.
            snapshot = new(
                selection,
                firstSelection.StructureTypeId,
                firstSelection.StructureInstanceId,
                anticipatedStructures,
                firstSource.PlayerNetworkId,
                firstLinks.LinkSlotCount,
                links,
                unavailable,
                new(firstLinks.Supporting.Count, firstLinks.Supporting.Values),
                new(firstLinks.SupportedBy.Count, firstLinks.SupportedBy.Values));
            status = PlacementReadStatus.Success;
            return true;
        }
        catch (Exception exception)
        {
            // Any exception becomes Failed and is reported, and the snapshot stays null.
            status = PlacementReadStatus.Failed;
            ReportFailure(exception);
            return false;
        }
    }

    /// <summary>
    /// Reads the structure's _structures array into a frame of pointer, length and per-slot values.
    /// A null or collected array leaves the pointer at zero, the count null and the links empty.
    /// Each slot is classed as Empty for null, Unavailable for a collected or destroyed neighbour,
    /// or Observed with its pointer, type id and instance id.
    /// </summary>
    private static FreeFormStructureLinksFrame CaptureFreeFormStructureLinks(
        Structure structure,
        int maximumEntries)
    {
        var collection = structure._structures;
        var collectionPointer = IntPtr.Zero;
        // A null count marks a missing array, which keeps it distinct from an array whose length
        // is 0.
        int? including = null;
        var links = Array.Empty<FreeFormStructureLinkFrame>();
        if (collection != null && !collection.WasCollected)
        {
            collectionPointer = collection.Pointer;
            including = collection.Length;
            // The allocation is capped at maximumEntries, so a long array is read only up to that
            // many slots.
            links = including.Value == 0
                ? Array.Empty<FreeFormStructureLinkFrame>()
                : new FreeFormStructureLinkFrame[Math.Min(
                    including.Value,
                    maximumEntries)];
            for (var slot = 0; slot < links.Length; slot++)
            {
                var neighbour = collection[slot];
                if (neighbour == null)
                {
                    links[slot] = new(
                        IntPtr.Zero,
                        FreeFormStructureLinkReadStatus.Empty,
                        null,
                        null);
                }
                else if (neighbour.WasCollected || !neighbour)
                {
                    links[slot] = new(
                        IntPtr.Zero,
                        FreeFormStructureLinkReadStatus.Unavailable,
                        null,
                        null);
                }
                else
                {
                    links[slot] = new(
                        neighbour.Pointer,
                        FreeFormStructureLinkReadStatus.Observed,
                        (int)neighbour.TypeID,
                        neighbour.InstanceID);
                }
            }
        }
        // The direction arrays are read under the same entry cap as the neighbour slots.
        var supporting = ServerWorld.CaptureFreeFormStructureDirections(
            structure.Supporting,
            maximumEntries);
        var supportedBy = ServerWorld.CaptureFreeFormStructureDirections(
            structure.SupportedBy,
            maximumEntries);

        return new(
            collectionPointer,
            including,
            links,
            supporting,
            supportedBy);
    }

    /// <summary>
    /// A null or collected direction array gives a zero pointer, a null count and no values.
    /// Otherwise each value is stored as an int, up to maximumEntries values.
    /// </summary>
    private static FreeFormStructureDirectionsFrame CaptureFreeFormStructureDirections(
        Il2CppStructArray<Directions> directions,
        int maximumEntries)
    {
        if (directions == null || directions.WasCollected)
        {
            return new(IntPtr.Zero, null, Array.Empty<int>());
        }
        var including = directions.Length;
        var values = including == 0
            ? Array.Empty<int>()
            : new int[Math.Min(including, maximumEntries)];
        for (var slot = 0; slot < values.Length; slot++)
        {
            values[slot] = (int)directions[slot];
        }

        // The count returned is the full array length, not the number of values copied.
        return new(directions.Pointer, including, values);
    }

    private static bool SameFreeFormStructureLinks(
        FreeFormStructureLinksFrame before,
        FreeFormStructureLinksFrame after)
    {
        // The array pointer is compared as well as the values. So an array reallocated with
        // identical contents still counts as a change.
        return before.LinksPointer == after.LinksPointer
            && before.LinkSlotCount == after.LinkSlotCount
            && before.Links.AsSpan().SequenceEqual(after.Links)
            && ServerWorld.SameFreeFormStructureDirections(before.Supporting, after.Supporting)
            && ServerWorld.SameFreeFormStructureDirections(
                before.SupportedBy,
                after.SupportedBy);
    }

    private static bool SameFreeFormStructureDirections(
        FreeFormStructureDirectionsFrame before,
        FreeFormStructureDirectionsFrame after)
    {
        // The pointer, the full count and the copied values must all match for two direction
        // frames to count as the same.
        return before.Pointer == after.Pointer
            && before.Count == after.Count
            && before.Values.AsSpan().SequenceEqual(after.Values);
    }

    public static bool TryReadTerrainSurface(
        System.Numerics.Vector3 position,
        out TerrainSurface? snapshot,
        out CollisionReadStatus status)
    {
        // entered records whether this call raised _collisionReading, so the finally block clears
        // only a flag this call set.
        snapshot = null;
        var entered = false;
        try
        {
            if (!TryCollisionContext(out var world, out var connectionCount, out status)) return false;
            // A non-finite query point is rejected before any collision reads are reserved.
            if (!Finite(position))
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }
            // Four collision reads are reserved up front. If any reservation fails, the call
            // returns with the status the reservation set, before the flag is raised.
            for (var read = 0; read < 4; read++)
                if (!ReserveCollisionRead(world, connectionCount, out status)) return false;
            _collisionReading = entered = true;
            // The first height observation supplies the terrain instance id that the surface
            // lookup must match.
            if (!TerrainHeightObservation.TryCapture(world, connectionCount, position,
                    out var first, out status)) return false;
            if (!TryResolveTerrainSurface(first.TerrainInstanceId, position,
                    out var terrain, out var data, out var x, out var z, out status)) return false;
            // The context is confirmed still current before the normal is read from the terrain
            // data.
            if (!CollisionContextCurrent(world, connectionCount))
                return CollisionChanged(out status);
            // x and z are the normalized 0–1 coordinates produced by TryResolveTerrainSurface,
            // which is the form GetInterpolatedNormal takes.
            var unityNormal = data.GetInterpolatedNormal(x, z);
            // A second height observation must match the first. The terrain must also still be
            // live with the same TerrainData, and the context unchanged; otherwise the result is
            // CollisionChanged.
            if (!TerrainHeightObservation.TryCapture(world, connectionCount, position,
                    out var second, out status)) return false;
            if (!first.Matches(second) || !LiveBallisticObject(terrain)
                || !SameBallisticObject(data, terrain.terrainData)
                || !CollisionContextCurrent(world, connectionCount))
                return CollisionChanged(out status);
            if (!TryCopyTerrainSurfaceNormal(unityNormal, out var normal, out var slope))
            {
                status = CollisionReadStatus.SurfaceUnavailable;
                return false;
            }

            // The snapshot records the world and connection count it was read under, along with
            // the first observation's terrain id.
            snapshot = new(
                world,
                connectionCount,
                position,
                first.TerrainInstanceId,
                normal,
                slope);
            status = CollisionReadStatus.Success;
            return true;
        }
        catch (Exception exception)
        {
            status = CollisionReadStatus.Failed;
            ReportFailure(exception);
            return false;
        }
        finally
        {
            // The flag is cleared on every exit path once it has been raised, including an
            // exception.
            if (entered) _collisionReading = false;
        }
    }

    private static bool TryResolveTerrainSurface(
        int terrainInstanceId,
        System.Numerics.Vector3 point,
        out Terrain? terrain,
        out TerrainData? data,
        out float x,
        out float z,
        out CollisionReadStatus status)
    {
        terrain = null;
        data = null;
        x = z = 0f;
        // SurfaceUnavailable is the preset status, returned only when Terrain.activeTerrains gives
        // null.
        status = CollisionReadStatus.SurfaceUnavailable;
        var terrains = Terrain.activeTerrains;
        if (terrains == null) return false;
        if (terrains.WasCollected)
        {
            status = CollisionReadStatus.UnsupportedProfile;
            return false;
        }
        var count = terrains.Length;
        // More active terrains than MaximumTerrainCandidates fails with BufferFull rather than
        // searching part of the list.
        if (count > MaximumTerrainCandidates)
        {
            status = CollisionReadStatus.BufferFull;
            return false;
        }
        for (var index = 0; index < count; index++)
        {
            var candidate = terrains[index];
            // Every candidate must be live and active, even one that is not the match. A single
            // bad terrain fails the whole lookup with UnsupportedProfile.
            if (!LiveBallisticObject(candidate) || !candidate.isActiveAndEnabled)
            {
                status = CollisionReadStatus.UnsupportedProfile;
                return false;
            }
            if (candidate.GetInstanceID() != terrainInstanceId) continue;
            // A second terrain with the same instance id makes the match ambiguous, so it is
            // rejected.
            if (terrain != null)
            {
                status = CollisionReadStatus.UnsupportedProfile;
                return false;
            }
            terrain = candidate;
        }
        // No matching terrain, or terrain data that is no longer live, means the scene moved on
        // since the height observation.
        if (terrain == null) return CollisionChanged(out status);
        data = terrain.terrainData;
        if (!LiveBallisticObject(data)) return CollisionChanged(out status);
        var origin = terrain.GetPosition();
        var size = data.size;
        // The size must be positive and finite, and the origin plus size must not overflow. The
        // point must lie within the terrain's X and Z extent, edges included.
        if (!Finite(origin) || !Finite(size) || size.x <= 0f || size.y <= 0f || size.z <= 0f
            || !float.IsFinite(origin.x + size.x) || !float.IsFinite(origin.z + size.z)
            || point.X < origin.x || point.X > origin.x + size.x
            || point.Z < origin.z || point.Z > origin.z + size.z)
            return CollisionChanged(out status);
        // The point is normalized in double precision, and the result is clamped against rounding.
        // For example, origin.x 100, size.x 1000 and point.X 350 give 0.25.
        x = (float)Math.Clamp(((double)point.X - origin.x) / size.x, 0d, 1d);
        z = (float)Math.Clamp(((double)point.Z - origin.z) / size.z, 0d, 1d);
        status = CollisionReadStatus.Success;
        return true;
    }

    // Copy the interpolated terrain normal into a unit normal and its slope in degrees.
    private static bool TryCopyTerrainSurfaceNormal(
        Vector3 value,
        out System.Numerics.Vector3 normal,
        out float slope)
    {
        normal = default;
        slope = 0f;
        // The length is computed in double precision. A non-finite or zero length cannot be
        // normalized and is rejected.
        if (!Finite(value)) return false;
        var length = Math.Sqrt((double)value.x * value.x
            + (double)value.y * value.y + (double)value.z * value.z);
        if (!double.IsFinite(length) || length <= 0d) return false;
        // Clamping y keeps Acos defined when rounding pushes the value slightly past ±1.
        var y = Math.Clamp(value.y / length, -1d, 1d);
        normal = new(
            (float)(value.x / length),
            (float)y,
            (float)(value.z / length));
        // Slope is the angle from straight up. For example, y = 1 gives 0 degrees, and the normal
        // (1, 1, 0) has length √2, so y ≈ 0.7071 and the slope is 45 degrees.
        slope = (float)(Math.Acos(y) * (180d / Math.PI));
        return Finite(normal) && float.IsFinite(slope);
    }

    /// <summary>
    /// Captures the cart's occupant slots twice, with the context checked before and after. A
    /// snapshot is returned only if both bindings and every slot value match. The second capture's
    /// entity is discarded, and the first is reported.
    /// </summary>
    public static bool TryReadGolfCartOccupants(
        ulong networkId,
        out GolfCartOccupantsSnapshot? snapshot,
        out WorldReadStatus status)
    {
        snapshot = null;
        try
        {
            status = CheckContext();
            if (status != WorldReadStatus.Success) return false;
            status = CaptureGolfCartOccupants(
                networkId,
                out var entity,
                out var first,
                out var firstSlots);
            if (status != WorldReadStatus.Success) return false;
            status = CaptureGolfCartOccupants(
                networkId,
                out _,
                out var second,
                out var secondSlots);
            if (status != WorldReadStatus.Success) return false;
            status = CheckContext();
            if (status != WorldReadStatus.Success) return false;
            // The bindings carry the array pointers and lengths, so a reallocated or resized slot
            // array counts as a change, as does any differing slot value.
            if (first != second || firstSlots.Length != secondSlots.Length)
            {
                status = WorldReadStatus.BindingChanged;
                return false;
            }
            for (var index = 0; index < firstSlots.Length; index++)
            {
                if (firstSlots[index] != secondSlots[index])
                {
                    status = WorldReadStatus.BindingChanged;
                    return false;
                }
            }
            // Each slot snapshot keeps its index and the first capture's values, which the loop
            // above proved equal to the second's.
            var values = new GolfCartOccupantSlotSnapshot[firstSlots.Length];
            for (var index = 0; index < values.Length; index++)
            {
                var slot = firstSlots[index];
                values[index] = new(
                    index,
                    slot.LocalConnected,
                    slot.HasLocalActor,
                    slot.NetworkId,
                    slot.ReferenceStatus);
            }
            snapshot = new(
                entity,
                first.Cart.SlotCount,
                first.LocalConnectionCount,
                first.LocalActorCount,
                values);
            // A truncated snapshot is still returned with true, but it is reported as Truncated.
            status = snapshot.IsTruncated
                ? WorldReadStatus.Truncated
                : WorldReadStatus.Success;
            return true;
        }
        catch (Exception exception)
        {
            status = WorldReadStatus.Failed;
            ReportFailure(exception);
            return false;
        }

    }

    /// <summary>
    /// Resolves the network id to a golf cart and checks that it is a Cart-kind binding with a live
    /// controller. The controller's entity must still have the bound pointer and the same network
    /// id. It then reads the per-slot local-connection flags, local actors and networked slot ids.
    /// </summary>
    private static WorldReadStatus CaptureGolfCartOccupants(
        ulong networkId,
        out EntitySnapshot entity,
        out GolfCartOccupantsBinding binding,
        out GolfCartOccupantSlotValues[] values)
    {
        binding = default;
        values = null!;
        var cartStatus = CaptureGolfCart(
            networkId,
            out entity,
            out var array,
            out var cartBinding);
        if (cartStatus != WorldReadStatus.Success) return cartStatus;
        if (cartBinding.Kind != GolfCartKind.Cart) return WorldReadStatus.VehicleUnavailable;
        // The controller is rebuilt from the component pointer recorded in the cart binding.
        var cart = new GolfCartController(cartBinding.ComponentPointer);
        if (!IsLiveVehicleComponent(cart)) return WorldReadStatus.VehicleUnavailable;
        var entityObject = ((EntityBehaviour)cart).entity;
        if (!IsLiveRangeEntity(entityObject)
            || entityObject.Pointer != cartBinding.Entity.EntityPointer
            || entityObject.networkId.PackedValue != networkId)
            return WorldReadStatus.BindingChanged;

        var isLocalConnected = cart._isLocalConnectedSlots;
        var localActors = cart._localConnectedActors;
        // A missing or collected array gives a null length and a zero pointer in the binding, so
        // its slots read as unknown rather than failing.
        int? isLocalConnectedLength = isLocalConnected != null && !isLocalConnected.WasCollected
            && isLocalConnected.Length >= 0
            ? isLocalConnected.Length : null;
        int? localActorsLength = localActors != null && !localActors.WasCollected
            && localActors.Length >= 0
            ? localActors.Length : null;
        binding = new(
            cartBinding,
            isLocalConnectedLength.HasValue ? isLocalConnected!.Pointer : IntPtr.Zero,
            isLocalConnectedLength,
            localActorsLength.HasValue ? localActors!.Pointer : IntPtr.Zero,
            localActorsLength);
        // The slot count is the largest of the three sources, capped at
        // MaximumGolfCartOccupantSlots. For example, SlotCount 4 with 2 connection flags and 6
        // actors gives 6 entries. Indexes 2 to 5 then have no connection flag, and indexes 4 and 5
        // have no network id.
        var count = Math.Max(cartBinding.SlotCount,
            Math.Max(isLocalConnectedLength ?? 0, localActorsLength ?? 0));
        values = new GolfCartOccupantSlotValues[Math.Min(count, MaximumGolfCartOccupantSlots)];
        for (var index = 0; index < values.Length; index++)
        {
            bool? localConnected = index < (isLocalConnectedLength ?? 0)
                ? isLocalConnected![index] : null;
            bool? hasLocalActor = null;
            var actorPointer = IntPtr.Zero;
            if (index < (localActorsLength ?? 0))
            {
                var actor = localActors![index];
                // A null actor gives false. A collected actor leaves hasLocalActor null and the
                // pointer zero. Otherwise the pointer is kept and liveness decides the value.
                if (actor is null) hasLocalActor = false;
                else if (!actor.WasCollected)
                {
                    actorPointer = actor.Pointer;
                    hasLocalActor = IsLiveVehicleComponent(actor);
                }
            }
            // Network ids are read only for indexes below the cart's SlotCount. Slots past it stay
            // null.
            var networkArrayValue = index < cartBinding.SlotCount
                ? array!.GetValueNetworkId(index).PackedValue : (ulong?)null;
            var status = GolfCartSlotReferenceStatus.Unavailable;
            var reference = default(VehicleEntityBinding);
            // A slot with no network value stays Unavailable, and a zero value is NoReference. A
            // nonzero id is Resolved only if the found Bolt entity can be captured as a vehicle
            // entity.
            if (networkArrayValue.HasValue)
            {
                status = GolfCartSlotReferenceStatus.NoReference;
                if (networkArrayValue.Value != 0)
                {
                    status = TryCaptureVehicleEntity(
                            BoltNetwork.FindEntity(new NetworkId(networkArrayValue.Value)),
                            networkArrayValue.Value,
                            out _,
                            out reference)
                        ? GolfCartSlotReferenceStatus.Resolved
                        : GolfCartSlotReferenceStatus.Unavailable;
                }
            }
            values[index] = new(
                localConnected,
                hasLocalActor,
                actorPointer,
                networkArrayValue,
                status,
                reference);
        }
        return WorldReadStatus.Success;
    }

    // -------------------------------------------------------------- Identity

    private static readonly Dictionary<ServerSession, PlayerIdentityMigration> PlayerIdentityReservations = new();

    private static readonly Dictionary<ServerSession, PlayerIdentityMigration> MigratedPlayerIdentities = new();

    private readonly partial record struct EntityObservation(
        ulong NetworkId,
        int PrefabId,
        System.Numerics.Vector3 Position,
        System.Numerics.Quaternion Rotation,
        bool IsServerOwned,
        uint? SourceConnectionId,
        uint? ControllerConnectionId,
        ServerSession SourceSession,
        ServerSession ControllerSession)
        : IEquatable<EntityObservation>
    {
        /// <summary>
        /// Copies all nine observed fields into an EntitySnapshot in declaration order.
        /// </summary>
        internal EntitySnapshot ToSnapshot() => new(
            NetworkId,
            PrefabId,
            Position,
            Rotation,
            IsServerOwned,
            SourceConnectionId,
            ControllerConnectionId,
            SourceSession,
            ControllerSession);
    }
    /// <summary>
    /// The static readonly field fixes only the array reference. Its MaximumWaterColliders elements
    /// can still be overwritten, and the class holds a single such buffer.
    /// </summary>
    private static readonly Bounds[] WaterBounds = new Bounds[MaximumWaterColliders];
}
