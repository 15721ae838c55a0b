/*
 * Reads free-form building placement requests and blueprint crafting state from live game objects
 * and turns them into detached snapshots, or into a status that says why no snapshot was made.
 * Each public Try method checks the context first. It then captures a frame of the objects
 * involved: pointers and ids of the proxy, player, structure, parent and transform, plus the
 * values read from them. It captures that frame a second time and accepts the result only when
 * both captures and the player binding agree, so a change between the reads gives FrameChanged or
 * BindingChanged instead of a mixed snapshot. The private Capture methods do the lookups and
 * liveness checks. Every public method maps a thrown exception to Failed and reports it through
 * ReportFailure.
 */
using Bolt;
using Construction;
using Construction.Multiplayer;
using Endnight.Utilities;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Crafting.Structures;
using Sons.Input;
using Sons.Inventory;
using Sons.Inventory.Structures;
using Sons.Weapon;
using Sons.Weapon.Projectile;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dortelio.Sons
{
    public static partial class ServerWorld
    {
        /// <summary>
        /// Converts the request's position, axis and look-at point into world space when they are
        /// relative to a target structure or to a pickup's owning entity. It returns them with the
        /// frame identity and the bound player's network id. The conversion uses the transform from
        /// the first capture; the second capture only confirms that the binding and the frame did
        /// not change in the meantime.
        /// </summary>
        public static bool TryResolveFreeFormGeometry(
            FreeFormRequest request,
            ulong expectedSteamId,
            out FreeFormGeometrySnapshot snapshot,
            out PlacementReadStatus status)
        {
            // Assigned before the try so the out parameter is set on every return path, including
            // the catch.
            snapshot = null;
            try
            {
                // Any non-Success status from the context check is returned unchanged before
                // anything else is read.
                status = CheckPlacementContext(request);
                if (status != PlacementReadStatus.Success) return false;
                // A zero Steam id is rejected as an argument error rather than as a source
                // failure.
                if (expectedSteamId == 0UL)
                {
                    status = PlacementReadStatus.InvalidArgument;
                    return false;
                }

                System.Numerics.Vector3 position = request.RequestedPosition;
                System.Numerics.Vector3 axis = request.RequestedAxis;
                System.Numerics.Vector3 lookAt = request.RequestedLookAtPosition;
                // Raw request values are checked before any transform, so a NaN or infinity never
                // reaches TransformPoint.
                if (!IsFiniteFreeFormGeometry(position, axis, lookAt))
                {
                    status = PlacementReadStatus.NonFinitePose;
                    return false;
                }

                // A result with a value from CaptureRangeSource is treated as failure. Otherwise
                // it yields the range binding and the Bolt connection that the frame capture uses
                // for player matching.
                if (CaptureRangeSource(request.SourceSession,
                        expectedSteamId, out RangeBinding first, out BoltConnection connection).HasValue)
                {
                    status = PlacementReadStatus.SourceUnavailable;
                    return false;
                }

                status = CaptureFreeFormFrame(request, connection, first,
                    out Transform transform, out FreeFormGeometryFrame firstFrame);
                if (status != PlacementReadStatus.Success) return false;

                // Only the target-structure and pickup-owner paths set Transform. With no target
                // or pickup, or with no owning entity found, the request's coordinates are kept as
                // given.
                if (firstFrame.Transform.HasValue)
                {
                    // TransformPoint applies position, rotation and scale, while
                    // TransformDirection applies rotation only, so the axis stays a direction.
                    // Example: for an unrotated object at (10,0,0) with scale 1, local point
                    // (1,2,3) becomes (11,2,3) and axis (0,1,0) stays (0,1,0).
                    UnityEngine.Vector3 worldPosition = transform.TransformPoint(
                        new UnityEngine.Vector3(position.X, position.Y, position.Z));
                    UnityEngine.Vector3 worldAxis = transform.TransformDirection(
                        new UnityEngine.Vector3(axis.X, axis.Y, axis.Z));
                    UnityEngine.Vector3 worldLookAt = transform.TransformPoint(
                        new UnityEngine.Vector3(lookAt.X, lookAt.Y, lookAt.Z));
                    position = new System.Numerics.Vector3(worldPosition.x, worldPosition.y, worldPosition.z);
                    axis = new System.Numerics.Vector3(worldAxis.x, worldAxis.y, worldAxis.z);
                    lookAt = new System.Numerics.Vector3(worldLookAt.x, worldLookAt.y, worldLookAt.z);
                }

                // The second binding must equal the first, so a session that rebound between the
                // reads fails here. The connection variable is replaced by the one from this
                // capture.
                if (CaptureRangeSource(request.SourceSession,
                        expectedSteamId, out RangeBinding second, out connection).HasValue
                    || first != second)
                {
                    status = PlacementReadStatus.SourceUnavailable;
                    return false;
                }

                status = CaptureFreeFormFrame(request, connection, second,
                    out _, out FreeFormGeometryFrame secondFrame);
                if (status != PlacementReadStatus.Success) return false;

                // Frames hold the pointers and ids of every object touched. Any difference means
                // something was replaced or moved between captures, and the world values computed
                // above could mix two states.
                if (firstFrame != secondFrame)
                {
                    status = PlacementReadStatus.FrameChanged;
                    return false;
                }

                // Checked again because a finite local value can become infinite after scaling;
                // for example, a coordinate of 3e38 under a scale of 2 overflows float range.
                if (!IsFiniteFreeFormGeometry(position, axis, lookAt))
                {
                    status = PlacementReadStatus.NonFinitePose;
                    return false;
                }

                // Frame identity is taken from the first capture, which by now equals the second.
                snapshot = new FreeFormGeometrySnapshot(
                    position,
                    axis,
                    lookAt,
                    firstFrame.Kind,
                    firstFrame.StructureTypeId,
                    firstFrame.StructureInstanceId,
                    firstFrame.ParentNetworkId,
                    first.PlayerNetworkId);
                status = PlacementReadStatus.Success;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is reported and mapped to Failed, with the snapshot left null.
                status = PlacementReadStatus.Failed;
                ReportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the coordinate frame for a geometry request: a target structure when both its
        /// type id and instance id are positive; otherwise a pickup's parent when a pickup network
        /// id is given; otherwise an empty frame that holds only the proxy pointer. transform
        /// receives the Unity transform used for conversion, and frame records what the caller
        /// compares across two captures.
        /// </summary>
        private static PlacementReadStatus CaptureFreeFormFrame(
            FreeFormRequest request,
            BoltConnection connection,
            RangeBinding source,
            out Transform transform,
            out FreeFormGeometryFrame frame)
        {
            transform = null;
            frame = default;

            FreeFormSystemNetworkProxyBase proxy = request.DispatchProxy;
            // Rejects a missing wrapper, a collected native object, and an object that fails its
            // own boolean conversion.
            if (proxy is null || proxy.WasCollected || !proxy)
                return PlacementReadStatus.Unavailable;

            frame = new FreeFormGeometryFrame { ProxyPointer = proxy.Pointer };
            FreeFormStructureSelection target = request.RequestedTarget;

            // Both ids must be positive. A request with only one of them set falls through to the
            // pickup path.
            if (target.TypeId > 0 && target.InstanceId > 0)
            {
                Structure structure;
                int instanceId = target.InstanceId;
                // Bit 2 of the flags marks the target as anticipated; the same bit is used for
                // Target in TryResolveFreeFormStructure.
                bool anticipated = (request.RequestedAnticipatedStructuresFlags & 2) != 0;

                if (anticipated)
                {
                    // The player entity is taken from the connection's UserData and must match the
                    // binding's pointer and network id, so an anticipated lookup uses only the
                    // player the session was bound to.
                    Il2CppSystem.Object userData = connection.UserData;
                    BoltEntity player = userData is null || userData.WasCollected
                        ? null
                        : userData.TryCast<BoltEntity>();
                    if (!MatchesPlayerSource(player, connection)
                        || player.Pointer != source.PlayerPointer
                        || player.networkId.PackedValue != source.PlayerNetworkId)
                        return PlacementReadStatus.SourceUnavailable;

                    // Anticipated structures are looked up in the player's network animation
                    // rather than in the world database. The animation and anticipation pointers
                    // are saved in the frame, so replacing either between captures shows as a
                    // frame change.
                    FreeFormPlayerNetworkAnimation animation;
                    if (!proxy.TryGetPlayerNetworkAnimation(player, out animation)
                        || animation is null || animation.WasCollected || !animation)
                        return PlacementReadStatus.PredictionUnavailable;

                    RemotelyAnticipatedStructures anticipation =
                        animation.RemotelyAnticipatedStructures;
                    if (anticipation is null || anticipation.WasCollected)
                        return PlacementReadStatus.PredictionUnavailable;

                    frame.AnimationPointer = animation.Pointer;
                    frame.AnticipationPointer = anticipation.Pointer;
                    if (!anticipation.TryFindAnticipatedStructure(instanceId, target.TypeId,
                            out structure))
                        return PlacementReadStatus.PredictionUnavailable;
                }
                else
                {
                    // instanceId is passed by ref, so the database lookup and the later instance
                    // check use whatever value the proxy leaves in it. A destroyed or outdated
                    // structure for the requested database version yields StaleStructure.
                    if (proxy.IsDestroyedOrOutdatedStructure(
                            request.RequestedDatabaseVersion,
                            target.TypeId,
                            ref instanceId))
                        return PlacementReadStatus.StaleStructure;
                    if (!RuntimeStructureDatabase.TryGetStructure(target.TypeId, instanceId,
                            out structure))
                        return PlacementReadStatus.TargetUnavailable;
                }

                // Type must match the request in both modes. The instance id is compared only for
                // database lookups, so anticipated entries are checked by type alone.
                if (structure is null || structure.WasCollected || !structure
                    || structure.TypeID != target.TypeId
                    || (!anticipated && structure.InstanceID != (uint)instanceId))
                    return PlacementReadStatus.TargetUnavailable;

                transform = structure.transform;
                // The structure pointer is passed together with its transform, and a failed
                // transform capture's status is returned as is.
                PlacementReadStatus transformStatus = CapturePlacementTransform(
                    structure.Pointer, transform, out PlacementTransformFrame targetTransform);
                if (transformStatus != PlacementReadStatus.Success)
                    return transformStatus;

                frame.Kind = FreeFormCoordinateFrame.TargetStructure;
                frame.StructureTypeId = (int)structure.TypeID;
                frame.StructureInstanceId = structure.InstanceID;
                frame.Transform = targetTransform;
                return PlacementReadStatus.Success;
            }

            // With no target and no pickup, the frame stays empty apart from the proxy pointer, so
            // the caller keeps the coordinates unconverted.
            if (request.RequestedPickupNetworkId == 0UL)
                return PlacementReadStatus.Success;

            BoltEntity pickup = BoltNetwork.FindEntity(
                new NetworkId(request.RequestedPickupNetworkId));
            // The entity returned by FindEntity is checked against the requested packed id, so an
            // entity with a different id is refused.
            if (!IsLiveRangeEntity(pickup)
                || pickup.networkId.PackedValue != request.RequestedPickupNetworkId)
                return PlacementReadStatus.TargetUnavailable;

            Transform parent = pickup.transform;
            if (parent is null || parent.WasCollected || !parent)
                return PlacementReadStatus.ParentUnavailable;

            frame.PickupPointer = pickup.Pointer;
            frame.PickupTransformPointer = parent.Pointer;

            // A nesting parent provider on the pickup redirects to another parent transform. Its
            // pointer is kept in the frame, so swapping the provider changes the frame.
            if (parent.TryGetComponent(out INestingParentProvider provider))
            {
                if (provider is null || provider.WasCollected)
                    return PlacementReadStatus.ParentUnavailable;
                frame.ProviderPointer = provider.Pointer;
                parent = provider.GetParentTransform();
                if (parent is null || parent.WasCollected || !parent)
                    return PlacementReadStatus.ParentUnavailable;
            }

            frame.TargetTransformPointer = parent.Pointer;
            // When no BoltEntity is found above the parent, success is returned without a Kind or
            // Transform, so the coordinates are left untransformed.
            if (!parent.gameObject.TryGetComponentInParent(out BoltEntity ownerProvider))
                return PlacementReadStatus.Success;

            if (!IsLiveRangeEntity(ownerProvider))
                return PlacementReadStatus.ParentUnavailable;

            // A zero packed id is refused before the registry lookup.
            ulong packedOwner = ownerProvider.networkId.PackedValue;
            if (packedOwner == 0UL)
                return PlacementReadStatus.ParentUnavailable;

            // The entity found in the hierarchy must be the same object the network registry
            // returns for its id, compared by both pointer and id.
            BoltEntity owner = BoltNetwork.FindEntity(new NetworkId(packedOwner));
            if (!IsLiveRangeEntity(owner)
                || owner.Pointer != ownerProvider.Pointer
                || owner.networkId.PackedValue != packedOwner)
                return PlacementReadStatus.ParentUnavailable;

            // Local coordinates are taken relative to the owning entity's transform, not the
            // pickup's or the provider's parent.
            transform = ownerProvider.transform;
            PlacementReadStatus ownerStatus = CapturePlacementTransform(
                ownerProvider.Pointer, transform, out PlacementTransformFrame ownerTransform);
            if (ownerStatus != PlacementReadStatus.Success)
                return ownerStatus;

            frame.Kind = FreeFormCoordinateFrame.PickupParent;
            frame.ParentNetworkId = packedOwner;
            frame.Transform = ownerTransform;
            return PlacementReadStatus.Success;
        }

        /// <summary>
        /// True only when all three vectors pass Finite.
        /// </summary>
        private static bool IsFiniteFreeFormGeometry(
            System.Numerics.Vector3 position,
            System.Numerics.Vector3 axis,
            System.Numerics.Vector3 lookAt)
        {
            return Finite(position) && Finite(axis) && Finite(lookAt);
        }

        /// <summary>
        /// Resolves one of six structure slots of a request (target, editing or one of four
        /// supports) and returns its type, instance id, world position, anticipated flag and player
        /// network id. Unlike geometry resolution, it requires a successful receiver read, a server
        /// receiver, and a claimed player network id equal to the bound one on both captures.
        /// </summary>
        public static bool TryResolveFreeFormStructure(
            FreeFormRequest request,
            ulong expectedSteamId,
            FreeFormSelectionKind selection,
            out FreeFormStructureSnapshot snapshot,
            out PlacementReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckPlacementContext(request);
                if (status != PlacementReadStatus.Success) return false;
                if (expectedSteamId == 0UL)
                {
                    status = PlacementReadStatus.InvalidArgument;
                    return false;
                }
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

                (FreeFormStructureSelection requested, int flag) = selection switch
                {
                    FreeFormSelectionKind.Target => (request.RequestedTarget, 2),
                    FreeFormSelectionKind.Editing => (request.RequestedEditing, 4),
                    FreeFormSelectionKind.Support1 => (request.RequestedSupport1, 8),
                    FreeFormSelectionKind.Support2 => (request.RequestedSupport2, 16),
                    FreeFormSelectionKind.Support3 => (request.RequestedSupport3, 32),
                    FreeFormSelectionKind.Support4 => (request.RequestedSupport4, 64),
                    _ => (default(FreeFormStructureSelection), 0),
                };
                // The switch above maps each selection to its slot and anticipated bit: Target 2,
                // Editing 4, Support1 8, up to Support4 64. An unknown enum value gets flag 0 and
                // is rejected.
                if (flag == 0)
                {
                    status = PlacementReadStatus.InvalidArgument;
                    return false;
                }

                // The request's claimed player network id must equal the one bound to the session.
                if (CaptureRangeSource(request.SourceSession,
                        expectedSteamId, out RangeBinding first, out BoltConnection connection).HasValue
                    || request.ClaimedPlayerNetworkId != first.PlayerNetworkId)
                {
                    status = PlacementReadStatus.SourceUnavailable;
                    return false;
                }

                // && binds tighter than ||, so any slot with a type id of zero or less is absent,
                // but only Target also needs a positive instance id. For example, Editing with
                // type 5 and instance 0 passes this check and is looked up with instance 0.
                if (requested.TypeId <= 0 || selection == FreeFormSelectionKind.Target
                    && requested.InstanceId <= 0)
                {
                    status = PlacementReadStatus.SelectionAbsent;
                    return false;
                }

                // Example: flags 10 (2 plus 8) mark Target and Support1 as anticipated, so Editing
                // with those flags is read from the database.
                bool anticipated = (request.RequestedAnticipatedStructuresFlags & flag) != 0;
                status = CaptureFreeFormStructure(request, requested, anticipated, connection,
                    first, out FreeFormStructureFrame firstFrame);
                if (status != PlacementReadStatus.Success) return false;

                // Re-checked after the first capture, so a rebinding or a changed claimed id
                // between the reads is caught.
                if (CaptureRangeSource(request.SourceSession,
                        expectedSteamId, out RangeBinding second, out connection).HasValue
                    || first != second
                    || request.ClaimedPlayerNetworkId != second.PlayerNetworkId)
                {
                    status = PlacementReadStatus.SourceUnavailable;
                    return false;
                }

                status = CaptureFreeFormStructure(request, requested, anticipated, connection,
                    second, out FreeFormStructureFrame secondFrame);
                if (status != PlacementReadStatus.Success) return false;

                if (firstFrame != secondFrame)
                {
                    status = PlacementReadStatus.FrameChanged;
                    return false;
                }

                snapshot = new FreeFormStructureSnapshot(selection,
                    firstFrame.StructureTypeId,
                    firstFrame.StructureInstanceId,
                    firstFrame.Position,
                    anticipated,
                    first.PlayerNetworkId);
                status = PlacementReadStatus.Success;
                return true;
            }
            catch (Exception ex)
            {
                status = PlacementReadStatus.Failed;
                ReportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Overload for callers that need only the frame; the resolved Structure is discarded.
        /// </summary>
        private static PlacementReadStatus CaptureFreeFormStructure(
            FreeFormRequest request,
            FreeFormStructureSelection requested,
            bool anticipated,
            BoltConnection connection,
            RangeBinding source,
            out FreeFormStructureFrame frame)
        {
            return CaptureFreeFormStructure(
                request,
                requested,
                anticipated,
                connection,
                source,
                out frame,
                out _);
        }

        /// <summary>
        /// Resolves a child of the target structure's element root by index. It returns the child's
        /// position, rotation and matrix along with the structure identity and the root's child
        /// count. The preconditions match TryResolveFreeFormStructure, with the slot fixed to
        /// Target and its anticipated bit at 2.
        /// </summary>
        public static bool TryResolveFreeFormTargetElement(
            FreeFormRequest request,
            ulong expectedSteamId,
            out FreeFormTargetElementSnapshot snapshot,
            out PlacementReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckPlacementContext(request);
                if (status != PlacementReadStatus.Success) return false;
                if (expectedSteamId == 0UL)
                {
                    status = PlacementReadStatus.InvalidArgument;
                    return false;
                }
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

                if (CaptureRangeSource(request.SourceSession,
                        expectedSteamId, out RangeBinding first, out BoltConnection connection).HasValue
                    || request.ClaimedPlayerNetworkId != first.PlayerNetworkId)
                {
                    status = PlacementReadStatus.SourceUnavailable;
                    return false;
                }

                FreeFormStructureSelection requested = request.RequestedTarget;
                int elementIndex = request.RequestedTargetElementIndex;
                // Negative indexes are rejected here. The upper bound depends on the live child
                // count and is checked in CaptureFreeFormTargetElement.
                if (requested.TypeId <= 0 || requested.InstanceId <= 0
                    || elementIndex < 0)
                {
                    status = PlacementReadStatus.SelectionAbsent;
                    return false;
                }

                bool anticipated = (request.RequestedAnticipatedStructuresFlags & 2) != 0;
                status = CaptureFreeFormTargetElement(
                    request,
                    requested,
                    anticipated,
                    connection,
                    first,
                    elementIndex,
                    out FreeFormTargetElementFrame firstFrame);
                if (status != PlacementReadStatus.Success) return false;

                if (CaptureRangeSource(request.SourceSession,
                        expectedSteamId, out RangeBinding second, out connection).HasValue
                    || first != second
                    || request.ClaimedPlayerNetworkId != second.PlayerNetworkId)
                {
                    status = PlacementReadStatus.SourceUnavailable;
                    return false;
                }

                status = CaptureFreeFormTargetElement(
                    request,
                    requested,
                    anticipated,
                    connection,
                    second,
                    elementIndex,
                    out FreeFormTargetElementFrame secondFrame);
                if (status != PlacementReadStatus.Success) return false;

                if (firstFrame != secondFrame)
                {
                    status = PlacementReadStatus.FrameChanged;
                    return false;
                }

                // The snapshot receives the transposed matrix, with rows and columns swapped,
                // while rotation and position are passed unchanged.
                snapshot = new FreeFormTargetElementSnapshot(
                    firstFrame.Structure.StructureTypeId,
                    firstFrame.Structure.StructureInstanceId,
                    elementIndex,
                    firstFrame.RootChildCount,
                    firstFrame.Position,
                    firstFrame.Transform.Rotation,
                    System.Numerics.Matrix4x4.Transpose(firstFrame.Transform.Matrix),
                    anticipated,
                    first.PlayerNetworkId);
                status = PlacementReadStatus.Success;
                return true;
            }
            catch (Exception ex)
            {
                status = PlacementReadStatus.Failed;
                ReportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Captures the structure frame first, then the child of ElementRoot at elementIndex, and
        /// returns the first non-Success status in that chain.
        /// </summary>
        private static PlacementReadStatus CaptureFreeFormTargetElement(
            FreeFormRequest request,
            FreeFormStructureSelection requested,
            bool anticipated,
            BoltConnection connection,
            RangeBinding source,
            int elementIndex,
            out FreeFormTargetElementFrame frame)
        {
            frame = default;

            PlacementReadStatus structureStatus = CaptureFreeFormStructure(
                request,
                requested,
                anticipated,
                connection,
                source,
                out FreeFormStructureFrame structure,
                out Structure typedStructure);
            if (structureStatus != PlacementReadStatus.Success) return structureStatus;

            Transform elementRoot = typedStructure.ElementRoot;
            if (elementRoot is null || elementRoot.WasCollected || !elementRoot)
                return PlacementReadStatus.TargetUnavailable;

            // The child count is stored in the frame, so adding or removing elements between
            // captures can change the frame. Example: with 3 children, indexes 0 to 2 resolve and
            // index 3 yields SelectionAbsent.
            int childCount = elementRoot.childCount;
            if (elementIndex >= childCount)
                return PlacementReadStatus.SelectionAbsent;

            Transform element = elementRoot.GetChild(elementIndex);
            if (element is null || element.WasCollected || !element)
                return PlacementReadStatus.TargetUnavailable;

            // The element root's pointer is passed as the owner for the element's transform
            // capture.
            PlacementReadStatus elementStatus = CapturePlacementTransform(
                elementRoot.Pointer,
                element,
                out PlacementTransformFrame elementTransform);
            if (elementStatus != PlacementReadStatus.Success) return elementStatus;

            UnityEngine.Vector3 position = element.position;
            System.Numerics.Vector3 floatPosition = new(position.x, position.y, position.z);
            // Both the world position and the captured rotation must be finite.
            if (!IsFinitePlacementPose(floatPosition, elementTransform.Rotation))
                return PlacementReadStatus.NonFinitePose;

            frame = new FreeFormTargetElementFrame(
                structure,
                childCount,
                elementTransform,
                floatPosition);
            return PlacementReadStatus.Success;
        }

        /// <summary>
        /// Resolves a requested structure either through the bound player's anticipated structures
        /// or through the runtime structure database. It checks that the structure is live and of
        /// the requested type, then records its transform and world position. Player matching and
        /// the ref instance id follow the target branch of CaptureFreeFormFrame, and the Structure
        /// is also returned for element lookups.
        /// </summary>
        private static PlacementReadStatus CaptureFreeFormStructure(
            FreeFormRequest request,
            FreeFormStructureSelection requested,
            bool anticipated,
            BoltConnection connection,
            RangeBinding source,
            out FreeFormStructureFrame frame,
            out Structure structure)
        {
            frame = default;
            structure = null;

            FreeFormSystemNetworkProxyBase proxy = request.DispatchProxy;
            if (proxy is null || proxy.WasCollected || !proxy)
                return PlacementReadStatus.Unavailable;

            // The proxy pointer is recorded first, so a replaced proxy changes the frame even when
            // nothing else does.
            frame = new FreeFormStructureFrame { ProxyPointer = proxy.Pointer };
            int instanceId = requested.InstanceId;

            if (anticipated)
            {
                Il2CppSystem.Object userData = connection.UserData;
                BoltEntity player = userData is null || userData.WasCollected
                    ? null
                    : userData.TryCast<BoltEntity>();
                // The player from the connection must be the one held in the range binding, by
                // both pointer and network id.
                if (!MatchesPlayerSource(player, connection)
                    || player.Pointer != source.PlayerPointer
                    || player.networkId.PackedValue != source.PlayerNetworkId)
                    return PlacementReadStatus.SourceUnavailable;

                if (!proxy.TryGetPlayerNetworkAnimation(player,
                        out FreeFormPlayerNetworkAnimation animation)
                    || animation is null || animation.WasCollected || !animation)
                    return PlacementReadStatus.PredictionUnavailable;

                RemotelyAnticipatedStructures anticipation =
                    animation.RemotelyAnticipatedStructures;
                if (anticipation is null || anticipation.WasCollected)
                    return PlacementReadStatus.PredictionUnavailable;

                frame.AnimationPointer = animation.Pointer;
                frame.AnticipationPointer = anticipation.Pointer;
                if (!anticipation.TryFindAnticipatedStructure(instanceId, requested.TypeId,
                        out structure))
                    return PlacementReadStatus.PredictionUnavailable;
            }
            else
            {
                // instanceId may be rewritten by the proxy, and the lookup and the instance check
                // below use the rewritten value.
                if (proxy.IsDestroyedOrOutdatedStructure(
                        request.RequestedDatabaseVersion,
                        requested.TypeId,
                        ref instanceId))
                    return PlacementReadStatus.StaleStructure;
                if (!RuntimeStructureDatabase.TryGetStructure(requested.TypeId, instanceId,
                        out structure))
                    return PlacementReadStatus.TargetUnavailable;
            }

            if (structure is null || structure.WasCollected || !structure)
                return PlacementReadStatus.TargetUnavailable;

            // TypeID is a ushort compared against the request's int id, so a requested id above
            // 65535 can never match.
            ushort typeId = structure.TypeID;
            uint structureInstanceId = structure.InstanceID;
            if (typeId != requested.TypeId
                || (!anticipated && structureInstanceId != (uint)instanceId))
                return PlacementReadStatus.TargetUnavailable;

            Transform transform = structure.transform;
            PlacementReadStatus transformStatus = CapturePlacementTransform(
                structure.Pointer, transform, out PlacementTransformFrame structureTransform);
            if (transformStatus != PlacementReadStatus.Success)
                return transformStatus;

            // The world position is read from the transform and must be finite before the frame is
            // filled.
            UnityEngine.Vector3 position = transform.position;
            System.Numerics.Vector3 floatPosition = new(position.x, position.y, position.z);
            if (!Finite(floatPosition))
                return PlacementReadStatus.NonFinitePose;

            frame.StructureTypeId = typeId;
            frame.StructureInstanceId = structureInstanceId;
            frame.Transform = structureTransform;
            frame.Position = floatPosition;
            return PlacementReadStatus.Success;
        }

        /// <summary>
        /// Reads a blueprint's recipe id, state flags and per-ingredient counts for the given
        /// network id. Ingredients are read from the first link list. The binding and every
        /// ingredient are then read again from the second capture, and any difference yields
        /// BindingChanged.
        /// </summary>
        public static bool TryReadBlueprintProgress(
            ulong networkId,
            out BlueprintProgressSnapshot snapshot,
            out WorldReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckContext();
                if (status != WorldReadStatus.Success) return false;

                status = CaptureBlueprintProgress(
                    networkId,
                    out Il2CppSystem.Collections.Generic.List<StructureCraftingNode.CraftingIngredientLink> first,
                    out BlueprintProgressBinding firstBinding);
                if (status != WorldReadStatus.Success) return false;

                // The array size comes from the binding's link count. A negative count makes the
                // allocation throw, and the catch turns that into Failed.
                var firstReads = new BlueprintIngredientRead[firstBinding.LinkCount];
                for (int i = 0; i < firstReads.Length; ++i)
                {
                    // An ingredient that cannot be read makes the whole blueprint unavailable
                    // rather than producing a partial list.
                    if (!TryReadBlueprintIngredient(first[i], out firstReads[i]))
                    {
                        status = WorldReadStatus.BlueprintUnavailable;
                        return false;
                    }
                }

                status = CaptureBlueprintProgress(
                    networkId,
                    out Il2CppSystem.Collections.Generic.List<StructureCraftingNode.CraftingIngredientLink> second,
                    out BlueprintProgressBinding secondBinding);
                if (status != WorldReadStatus.Success) return false;
                // Recipe, state flags and link count must be identical across the two captures
                // before the ingredients are compared.
                if (firstBinding != secondBinding)
                {
                    status = WorldReadStatus.BindingChanged;
                    return false;
                }

                for (int i = 0; i < firstReads.Length; ++i)
                {
                    // Each read from the second list is compared with the first read at the same
                    // index.
                    if (!TryReadBlueprintIngredient(second[i], out BlueprintIngredientRead read)
                        || firstReads[i] != read)
                    {
                        status = WorldReadStatus.BindingChanged;
                        return false;
                    }
                }

                // Snapshots are built from the first reads, which equal the second ones at this
                // point.
                var ingredients = new BlueprintIngredientSnapshot[firstReads.Length];
                for (int i = 0; i < firstReads.Length; ++i)
                {
                    BlueprintIngredientRead read = firstReads[i];
                    ingredients[i] = new BlueprintIngredientSnapshot(
                        read.ItemId,
                        read.DeclaredCount,
                        read.DisabledCount,
                        read.AppliedCount,
                        read.TotalCount,
                        read.RemainingCount);
                }

                snapshot = new BlueprintProgressSnapshot(
                    networkId,
                    firstBinding.RecipeId,
                    firstBinding.IsActive,
                    firstBinding.IsPendingDestroy,
                    firstBinding.HasRuntimeIngredients,
                    ingredients);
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
        /// Reads both the recipe's declared ingredients and the blueprint's runtime ingredient
        /// links, each capped at MaximumBlueprintRequirementEntries. It returns the counts plus a
        /// summary from SummarizeBlueprintRequirements. The recipe list is guarded by pointer,
        /// version and count between the two captures, and the context is checked again before the
        /// snapshot is built.
        /// </summary>
        public static bool TryReadBlueprintRequirements(
            ulong networkId,
            out BlueprintRequirementsSnapshot snapshot,
            out WorldReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckContext();
                if (status != WorldReadStatus.Success) return false;

                status = CaptureBlueprintProgress(
                    networkId,
                    out Il2CppSystem.Collections.Generic.List<StructureCraftingNode.CraftingIngredientLink> first,
                    out BlueprintProgressBinding firstBinding,
                    out StructureRecipe firstRecipe);
                if (status != WorldReadStatus.Success) return false;

                var firstRecipeIngredients = firstRecipe._ingredients;
                // Negative counts are rejected explicitly before they are used as array sizes.
                if (firstRecipeIngredients == null || firstRecipeIngredients.WasCollected
                    || firstBinding.LinkCount < 0 || firstRecipeIngredients.Count < 0)
                {
                    status = WorldReadStatus.BlueprintUnavailable;
                    return false;
                }

                int recipeCount = firstRecipeIngredients.Count;
                // The list's _version is kept with its count and pointer; List<T> changes its
                // version on modification, so an edit between the captures is seen even if the
                // count stays the same.
                int recipeVersion = firstRecipeIngredients._version;
                // Both reads are capped. If a list holds more entries than the cap, only the first
                // cap entries are read and compared, while the snapshot still reports the full
                // count beside the read count.
                int recipeReadCount = Math.Min(recipeCount, MaximumBlueprintRequirementEntries);
                int runtimeCount = Math.Min(firstBinding.LinkCount, MaximumBlueprintRequirementEntries);
                var firstRecipeReads = new BlueprintRecipeIngredientRead[recipeReadCount];
                var firstRuntimeReads = new BlueprintIngredientRead[runtimeCount];
                for (int i = 0; i < firstRecipeReads.Length; ++i)
                {
                    if (!TryReadBlueprintRecipeIngredient(
                            firstRecipeIngredients[i],
                            out firstRecipeReads[i]))
                    {
                        status = WorldReadStatus.BlueprintUnavailable;
                        return false;
                    }
                }

                for (int i = 0; i < firstRuntimeReads.Length; ++i)
                {
                    if (!TryReadBlueprintIngredient(
                            first[i],
                            out firstRuntimeReads[i]))
                    {
                        status = WorldReadStatus.BlueprintUnavailable;
                        return false;
                    }
                }

                status = CaptureBlueprintProgress(
                    networkId,
                    out Il2CppSystem.Collections.Generic.List<StructureCraftingNode.CraftingIngredientLink> second,
                    out BlueprintProgressBinding secondBinding,
                    out StructureRecipe secondRecipe);
                if (status != WorldReadStatus.Success) return false;

                var secondRecipeIngredients = secondRecipe._ingredients;
                // The second recipe list must be the same object, with the same version and count,
                // and the binding must be unchanged.
                if (firstBinding != secondBinding || secondRecipeIngredients == null
                    || secondRecipeIngredients.WasCollected
                    || secondRecipeIngredients.Pointer != firstRecipeIngredients.Pointer
                    || secondRecipeIngredients._version != recipeVersion
                    || secondRecipeIngredients.Count != recipeCount)
                {
                    status = WorldReadStatus.BindingChanged;
                    return false;
                }

                for (int i = 0; i < firstRecipeReads.Length; ++i)
                {
                    if (!TryReadBlueprintRecipeIngredient(
                            secondRecipeIngredients[i],
                            out BlueprintRecipeIngredientRead read)
                        || firstRecipeReads[i] != read)
                    {
                        status = WorldReadStatus.BindingChanged;
                        return false;
                    }
                }

                for (int i = 0; i < firstRuntimeReads.Length; ++i)
                {
                    if (!TryReadBlueprintIngredient(
                            second[i],
                            out BlueprintIngredientRead read)
                        || firstRuntimeReads[i] != read)
                    {
                        status = WorldReadStatus.BindingChanged;
                        return false;
                    }
                }

                // The context is checked once more after all reads, so losing the context during
                // them gives a failure instead of a snapshot.
                status = CheckContext();
                if (status != WorldReadStatus.Success) return false;

                // Both the full counts and the read counts are passed, so consumers can tell when
                // the cap cut a list short.
                snapshot = new BlueprintRequirementsSnapshot(
                    networkId,
                    firstBinding.RecipeId,
                    firstBinding.IsActive,
                    firstBinding.IsPendingDestroy,
                    firstBinding.HasRuntimeIngredients,
                    recipeCount,
                    firstRecipeReads.Length,
                    firstBinding.LinkCount,
                    firstRuntimeReads.Length,
                    SummarizeBlueprintRequirements(
                        firstRecipeReads,
                        firstRuntimeReads));
                // status already holds Success from the last context check.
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
        /// Copies one recipe ingredient's pointer, item id, count and disabled count into a value
        /// that can be compared between captures; returns false for a null or collected ingredient.
        /// Keeping the pointer means an ingredient replaced by another with equal values still
        /// compares as different.
        /// </summary>
        private static bool TryReadBlueprintRecipeIngredient(
            StructureCraftingRecipeIngredient ingredient,
            out BlueprintRecipeIngredientRead result)
        {
            result = default;
            if (ingredient == null || ingredient.WasCollected)
                return false;

            result = new BlueprintRecipeIngredientRead(
                ingredient.Pointer,
                ingredient.ItemId,
                ingredient.Count,
                ingredient._DisabledCount_k__BackingField);
            return true;
        }
    }
}
