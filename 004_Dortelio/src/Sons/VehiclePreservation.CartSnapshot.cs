/*
 * Captures a golf cart's state as a versioned record, turns it into bounded canonical JSON, and
 * rebuilds and checks that record on a replacement cart. The record holds the shared body and save
 * values, four seat occupants identified by network id and prefab id, five network-transform seeds
 * and the radio state. On decode, the bytes are parsed, validated and re-encoded, and the result
 * must match the input byte for byte. Restore runs in order: PrepareCartNetworkSeeds resolves each
 * recorded transform path on the new cart and records the storage pointer it saw.
 * RestoreCartNetworkSeeds then binds those transforms and writes pose and velocity straight into
 * the state's single unpublished storage frame. RequireCartNetworkSeeds reads the result back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Bolt;
using Sons.Ai.Vail;
using UnityEngine;

namespace Dortelio.Sons
{
    public static partial class VehiclePreservation
    {
        /// <summary>
        /// Adds cart-only data to the shared Capture values: seats, transform seeds and radio. The
        /// version field is written as 1, which ValidateCartSnapshot requires.
        /// </summary>
        private static CartSnapshotData CaptureCartSnapshotData(Binding binding)
        {
            VehicleValues common = Capture(binding);
            // Seats are read only when none of these three blockers is set, so occupants with
            // unresolved references or opaque state never reach the record.
            Require((common.Blockers & (VehiclePreservationBlockers.UnresolvedReference | VehiclePreservationBlockers.LocalConnectionUnavailable | VehiclePreservationBlockers.OpaqueSaveData)) == 0,
                "Unresolved occupants or opaque cart state cannot be serialized.");
            // Slot 0 is the driver slot. Each seat stores kind, network id, prefab id, actor
            // unique id, driver network id and driver prefab id, in that order, with zero wherever
            // a field does not apply.
            CartSeatIdentity[] seats = new CartSeatIdentity[4]; for (int index = 0; index < 4; index++)
            {
                // A packed network id of zero marks the slot as empty.
                ulong linked = binding.CartState.ConnectedSlots.GetValueNetworkId(index).PackedValue;
                if (linked == 0) { seats[index] = new(CartSeatKind.Empty, 0, 0, 0, 0, 0); continue; }
                BoltEntity entity = RequireCartEndpoint(linked);
                // Any occupant in slot 0 must be a second golf-cart entity (the ghost). The
                // ghost's own slot 0 must hold a player, and its slots 1 to 3 must be empty. Both
                // the ghost and its driver are recorded so ResolveCartSeats can check the pair
                // again, which means a player sitting directly in slot 0 is rejected.
                if (index == 0) { Require(entity.TryFindState<IGolfCartState>(out var ghost) && ghost.ConnectedSlots.Length == 4, "Driver slot must name a retained GolfCart ghost."); ulong driver = ghost.ConnectedSlots.GetValueNetworkId(0).PackedValue; BoltEntity driverEntity = RequireCartEndpoint(driver); Require(driverEntity.TryFindState<IPlayerState>(out _), "Ghost driver is not a player."); for (int i = 1; i < 4; i++) Require(ghost.ConnectedSlots.GetValueNetworkId(i).PackedValue == 0, "Ghost passenger slot is occupied."); seats[index] = new(CartSeatKind.DriverGhost, linked, entity.prefabId.Value, 0, driver, driverEntity.prefabId.Value); continue; }
                // In slots 1 to 3, an occupant with player state is identified only by its network
                // id and prefab.
                if (entity.TryFindState<IPlayerState>(out _)) { seats[index] = new(CartSeatKind.Player, linked, entity.prefabId.Value, 0, 0, 0); continue; }
                // Any other occupant is treated as an actor. For the same index, the locally
                // connected actor takes precedence over the external one.
                VailActor actor = binding.Cart._localConnectedActors[index] ?? binding.Cart._externalVailActors[index];
                // The actor must be bound to exactly this Bolt entity, compared by native pointer,
                // and must have a positive UniqueId, as validation later requires for actor seats.
                Require((Live(actor) && actor._actorNetworked?._entity?.Pointer == entity.Pointer && actor.UniqueId > 0), "Actor slot lacks its exact stable Vail identity.");
                seats[index] = new(CartSeatKind.VailActor, linked, entity.prefabId.Value, actor.UniqueId, 0, 0);
            }
            GolfCartValues cart = common.GolfCart;
            // Radio values come from the cached occupants when OccupantsFor returns them, and
            // otherwise from a fresh capture. Wheel RPMs and audio parameters are copied into new
            // arrays.
            return new(1, binding.Id, binding.Prefab, binding.StateType, common.Body, common.WorldItemSave, cart.Velocity, cart.SteeringWheelRotation, cart.Power,
                cart.WheelRpms.ToArray(), cart.AudioParameters.ToArray(), cart.Drive, seats, CaptureCartNetworkSeeds(binding), OccupantsFor(binding.Cart)?.RadioValues ?? CartOccupants.CaptureRadio(binding));
        }

        /// <summary>
        /// Turns a packed id into a live, attached entity whose own network id matches the id
        /// exactly. An id of zero never resolves, so it fails.
        /// </summary>
        private static BoltEntity RequireCartEndpoint(ulong id)
        {
            BoltEntity entity = id == 0 ? null : BoltNetwork.FindEntity(new(id));
            Require(Live(entity) && entity.isAttached && entity.networkId.PackedValue == id, "Exact occupant network identity is unavailable.");
            return entity;
        }
        /// <summary>
        /// Inverse of seat capture: finds each non-empty seat's entity again and checks that its
        /// prefab and role still match the record. Empty seats stay null at the same index of the
        /// returned array.
        /// </summary>
        private static BoltEntity[] ResolveCartSeats(CartSeatIdentity[] seats)
        {
            BoltEntity[] entities = new BoltEntity[4]; for (int index = 0; index < 4; index++)
            {
                CartSeatIdentity seat = seats[index];
                if (seat.Kind == CartSeatKind.Empty) continue;
                BoltEntity entity = entities[index] = RequireCartEndpoint(seat.NetworkId);
                Require(entity.prefabId.Value == seat.PrefabId, "Occupant prefab changed.");
                if (seat.Kind == CartSeatKind.DriverGhost)
                {
                    BoltEntity driver = RequireCartEndpoint(seat.DriverNetworkId);
                    // The ghost must still name the recorded driver in its slot 0, and that driver
                    // must keep the recorded prefab and player state.
                    Require(entity.TryFindState<IGolfCartState>(out IGolfCartState ghost) && ghost.ConnectedSlots.Length == 4 &&
                        ghost.ConnectedSlots.GetValueNetworkId(0).PackedValue == seat.DriverNetworkId &&
                        driver.prefabId.Value == seat.DriverPrefabId && driver.TryFindState<IPlayerState>(out _), "Ghost/driver relationship changed.");
                    for (int i = 1; i < 4; i++) Require(ghost.ConnectedSlots.GetValueNetworkId(i).PackedValue == 0, "Retained driver ghost acquired an unexpected passenger.");
                }
                else if (seat.Kind == CartSeatKind.Player)
                    Require(entity.TryFindState<IPlayerState>(out _), "Player occupant changed schema.");
                else
                {
                    // Capture read the actor from the cart's actor arrays, but restore searches
                    // the entity's hierarchy, inactive children included. The actor is then
                    // matched by UniqueId and entity pointer.
                    VailActor actor = entity.GetComponentInChildren<VailActor>(true);
                    Require(Live(actor) && actor.UniqueId == seat.ActorUniqueId && actor._actorNetworked?._entity?.Pointer == entity.Pointer, "The stable actor ID does not match the exact retained native actor.");
                }
            }
            return entities;
        }
        private static byte[] EncodeCartSnapshot(CartSnapshotData data)
        {
            // Validation runs before serialization, so an invalid record is never encoded.
            // CartSnapshotLimit caps the encoded size.
            ValidateCartSnapshot(data); byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(data, CartSnapshotJson);
            Require(bytes.Length <= CartSnapshotLimit, "Cart snapshot exceeds its byte bound.");
            return bytes;
        }
        private static CartSnapshotData DecodeCartSnapshot(ReadOnlySpan<byte> bytes, ulong expectedId)
        {
            // Size and expected id are checked before any parsing, so empty or oversized payloads
            // are rejected without deserializing.
            Require(expectedId != 0 && bytes.Length is > 0 and <= CartSnapshotLimit, "Invalid cart payload size or identity.");
            CartSnapshotData data = JsonSerializer.Deserialize<CartSnapshotData>(bytes, CartSnapshotJson);
            // Re-encoding and comparing bytes accepts only the serializer's own output for this
            // data. Reordered, duplicated or extra fields, or different whitespace, change the
            // bytes and fail. EncodeCartSnapshot also validates and checks the size limit a second
            // time.
            ValidateCartSnapshot(data); Require(data.OriginalNetworkId == expectedId && bytes.SequenceEqual(EncodeCartSnapshot(data)),
                "Cart payload identity or canonical schema differs (duplicate/omitted/unknown fields are rejected).");
            return data;
        }
        private static void ValidateCartSnapshot(CartSnapshotData data)
        {
            // Accepts nearly unit quaternions. For example, (0,0,0,1) has squared length 1 and
            // passes, while an all-zero quaternion gives 0 and fails.
            static bool ValidRotation(System.Numerics.Quaternion value) => value.LengthSquared() is > 0.99f and < 1.01f;
            // Structural bounds: exactly 4 wheel RPMs, 4 seats and 5 transforms, at most 64 audio
            // parameters and a name of at most 256 characters. The state type id and version must
            // equal fixed values, and opaque save data is refused.
            Require(data is not null && data.Version == 1 && data.OriginalNetworkId != 0 && data.StateTypeId == 233 && data.PrefabId > 0 &&
                data.Body is not null && data.Drive is not null && data.Save is not null && !data.Save.HasOpaqueData &&
                data.Save.ObjectNameId is { Length: <= 256 } && data.Save.ItemId > 0 && data.WheelRpms?.Length == 4 &&
                data.AudioParameters is { Length: <= 64 } && data.Seats?.Length == 4 && data.Transforms?.Length == 5 &&
                data.Radio is not null && data.Radio.Volume >= 0, "Cart snapshot schema is incomplete or exceeds its bound.");
            // Rigidbody plausibility: positive mass, inertia components and solver iterations,
            // non-negative drag and limits, and defined enum values. Constraints may only use bits
            // inside the mask 0x7e.
            Require(data.Body.Mass > 0 && data.Body.Drag >= 0 && data.Body.AngularDrag >= 0 && ValidRotation(data.Body.Rotation) &&
                ValidRotation(data.Body.InertiaTensorRotation) && data.Body.InertiaTensor.X > 0 && data.Body.InertiaTensor.Y > 0 &&
                data.Body.InertiaTensor.Z > 0 && data.Body.MaxDepenetrationVelocity >= 0 && data.Body.SleepThreshold >= 0 &&
                data.Body.MaxAngularVelocity >= 0 && data.Body.MaxLinearVelocity >= 0 && data.Body.SolverIterations > 0 &&
                data.Body.SolverVelocityIterations > 0 && Enum.IsDefined(typeof(CollisionDetectionMode), data.Body.CollisionDetectionMode) &&
                Enum.IsDefined(typeof(RigidbodyInterpolation), data.Body.Interpolation) && (data.Body.Constraints & ~0x7e) == 0,
                "Cart Rigidbody policy is invalid.");
            // When no radio is present, every playback, volume and UI field must be off or zero.
            Require(data.Radio.Present || (!data.Radio.IsOn && data.Radio.TrackHash == 0 && data.Radio.Volume == 0 && !data.Radio.ContinuousPlayback && !data.Radio.ScreenActive && !data.Radio.ControlsActive && !data.Radio.UiActive),
                "An absent radio contains live playback state.");
            // authorities collects every seat and ghost-driver network id, so no entity appears
            // twice. actors collects actor unique ids, so one actor cannot fill two seats.
            HashSet<ulong> authorities = []; HashSet<int> actors = [];
            for (int index = 0; index < 4; index++)
            {
                CartSeatIdentity seat = data.Seats[index]; Require(seat is not null && Enum.IsDefined(seat.Kind), "Unknown cart seat kind.");
                if (seat.Kind == CartSeatKind.Empty) { Require(seat.NetworkId == 0 && seat.PrefabId == 0 && seat.ActorUniqueId == 0 && seat.DriverNetworkId == 0 && seat.DriverPrefabId == 0, "Empty seat has nonempty identity data."); continue; }
                // A non-empty slot 0 must be DriverGhost, and DriverGhost is allowed only in slot
                // 0. No seat may reuse the cart's own network id.
                Require(seat.NetworkId != 0 && seat.NetworkId != data.OriginalNetworkId && authorities.Add(seat.NetworkId) && seat.PrefabId > 0 && (index == 0) == (seat.Kind == CartSeatKind.DriverGhost), "Seat identity, uniqueness or driver role is invalid.");
                // The ghost's driver also joins authorities, so the driver must differ from every
                // seat occupant.
                if (seat.Kind == CartSeatKind.DriverGhost)
                    Require(seat.ActorUniqueId == 0 && seat.DriverNetworkId != 0 && seat.DriverNetworkId != data.OriginalNetworkId && authorities.Add(seat.DriverNetworkId) && seat.DriverPrefabId > 0, "Ghost driver identity is invalid.");
                else Require(seat.DriverNetworkId == 0 && seat.DriverPrefabId == 0 && (seat.Kind == CartSeatKind.VailActor ? seat.ActorUniqueId > 0 && actors.Add(seat.ActorUniqueId) : seat.ActorUniqueId == 0), "Actor/player role data is invalid.");
            }
            ValidateCartNetworkSeeds(data.Transforms);
        }
        /// <summary>
        /// Body transform first, then the four wheels. This index order matches CartTransformNames
        /// and every five-element seed and binding array.
        /// </summary>
        private static NetworkTransform[] CartNetworks(GolfCartState state) => [state.Transform, state.FrontLeftWheel, state.FrontRightWheel, state.BackLeftWheel, state.BackRightWheel];
        /// <summary>
        /// For each network transform, records its name, descriptor schema bytes, the simulate and
        /// render poses as paths under the entity root, and its extrapolation velocity.
        /// </summary>
        private static CartNetworkSeed[] CaptureCartNetworkSeeds(Binding binding)
        {
            var networks = CartNetworks(binding.CartState); var data = new CartNetworkSeed[5];
            for (int index = 0; index < 5; index++)
            {
                NetworkProperty_Transform property = CartTransformProperty(binding.CartState, CartTransformNames[index], networks[index]);
                Transform node = networks[index].Simulate; RequireCartVelocitySource(property, node);
                // Velocity is computed only when a simulate node exists and extrapolation is
                // enabled; otherwise it is zero.
                Vector3 velocity = node is not null && property.Extrapolation.Enabled ? property.CalculateVelocity(networks[index], property.GetPosition(node)) : Vector3.zero;
                CartSeedPose pose = CaptureCartSeedPose(node, binding.Entity.transform);
                CartSeedPose render = CaptureCartSeedPose(networks[index].Render, binding.Entity.transform);
                // A render transform without a simulator is rejected, because the render seed is
                // derived from the simulator's pose.
                Require(!(render is not null && pose is null), "Cart render transform has no authoritative simulator.");
                // The render pose keeps its own path, names and scale but takes the simulator's
                // position and rotation. RequireCartNetworkSeeds later expects the render
                // transform and its buffers at that pose.
                if (render is not null) render = render with { Position = pose.Position, Rotation = pose.Rotation };
                data[index] = new(CartTransformNames[index], CartTransformSchema(property, networks[index]), pose, render, V(velocity));
            }
            return data;
        }
        /// <summary>
        /// A null node gives a null pose. Otherwise it records the sibling-index and name path from
        /// the root down to the node, plus world position, world rotation and local scale.
        /// </summary>
        private static CartSeedPose CaptureCartSeedPose(Transform node, Transform root)
        {
            if (node is null) return null;
            Require(Live(node) && node.IsChildOf(root), "A cart network transform refers outside its native hierarchy.");
            var indices = new List<int>(); var names = new List<string>();
            // Walks parents up to the root, comparing native pointers, with depth capped at 64. A
            // node equal to the root gives an empty path.
            for (Transform current = node; current.Pointer != root.Pointer; current = current.parent)
            {
                Require(Live(current.parent) && indices.Count < 64, "Cart network transform path is invalid.");
                indices.Add(current.GetSiblingIndex()); names.Add(current.name);
            }
            // Reversed so that element 0 is a direct child of the root, matching the downward walk
            // in ResolveCartSeedPose.
            indices.Reverse(); names.Reverse();
            return new(indices.ToArray(), names.ToArray(), V(node.position), Q(node.rotation), V(node.localScale));
        }
        /// <summary>
        /// Walks recorded sibling indices down from the replacement root, and each step's name must
        /// match. For example, Indices [2,0] with Names ["A","B"] requires GetChild(2) to be "A"
        /// and its child 0 to be "B". An empty path returns the root itself.
        /// </summary>
        private static Transform ResolveCartSeedPose(CartSeedPose pose, Transform root)
        {
            if (pose == null) return null;
            for (int index = 0; index < pose.Indices.Length; index++)
            {
                Require(pose.Indices[index] < root.childCount, "Replacement cart transform path is absent."); root = root.GetChild(pose.Indices[index]);
                Require(Live(root) && root.name == pose.Names[index], "Replacement cart transform path differs.");
            }
            return root;
        }
        /// <summary>
        /// First restore step: validates the seeds and the fresh storage, and requires each
        /// descriptor's schema bytes to equal the captured ones. It then resolves the paths on the
        /// new cart and keeps the storage pointer so RestoreCartNetworkSeeds can detect a storage
        /// change.
        /// </summary>
        private static CartSeedBinding[] PrepareCartNetworkSeeds(Binding binding, CartNetworkSeed[] data)
        {
            ValidateCartNetworkSeeds(data); RequireFreshCartStorage(binding.CartState); var networks = CartNetworks(binding.CartState); var bindings = new CartSeedBinding[5];
            for (int index = 0; index < 5; index++)
            {
                NetworkProperty_Transform property = CartTransformProperty(binding.CartState, data[index].Name, networks[index]);
                Require(data[index].Schema.AsSpan().SequenceEqual(CartTransformSchema(property, networks[index])), "Replacement cart transform descriptor/compression differs.");
                Transform simulate = ResolveCartSeedPose(data[index].Simulate, binding.Entity.transform), render = ResolveCartSeedPose(data[index].Render, binding.Entity.transform);
                // A transform the new cart already has bound must be the same native object that
                // the recorded path resolves to.
                Require((networks[index].Simulate is null || PtrEquals(networks[index].Simulate, simulate)) && (networks[index].Render is null || PtrEquals(networks[index].Render, render)), "Replacement has an unrelated native network-transform binding.");
                RequireCartVelocitySource(property, simulate);
                bindings[index] = new(networks[index], property, simulate, render, binding.CartState.Storage.Pointer);
            }
            return bindings;
        }
        /// <summary>
        /// Compares native pointers; two nulls count as equal.
        /// </summary>
        private static bool PtrEquals(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase left, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase right) => left?.Pointer == right?.Pointer;
        /// <summary>
        /// Readback after restore. Resolved transforms must be the ones bound, their poses must
        /// equal the record exactly, and both slots of each render double buffer must hold the rest
        /// value.
        /// </summary>
        private static void RequireCartNetworkSeeds(Binding binding, CartNetworkSeed[] data)
        {
            void Check(Transform node, CartSeedPose pose) { if (pose == null) return; Require(Live(node) && V(node.position) == pose.Position && Q(node.rotation) == pose.Rotation && V(node.localScale) == pose.Scale, "Authoritative cart pose readback differs."); }
            var networks = CartNetworks(binding.CartState);
            for (int index = 0; index < 5; index++)
            {
                Transform simulate = ResolveCartSeedPose(data[index].Simulate, binding.Entity.transform), render = ResolveCartSeedPose(data[index].Render, binding.Entity.transform);
                Require(PtrEquals(networks[index].Simulate, simulate) && PtrEquals(networks[index].Render, render), "Fresh cart transform binding changed.");
                Check(simulate, data[index].Simulate); Check(render, data[index].Render);
                DoubleBuffer<Vector3> position = networks[index].RenderDoubleBufferPosition;
                DoubleBuffer<Quaternion> rotation = networks[index].RenderDoubleBufferRotation;
                // With a render transform, the buffers must rest at the simulator's pose. Without
                // one, they must hold zero position and identity rotation.
                Vector3 restPosition = render is null ? Vector3.zero : simulate.position; Quaternion restRotation = render is null ? Quaternion.identity : simulate.rotation;
                Require(position is not null && rotation is not null && position.Previous.Equals(restPosition) && position.Current.Equals(restPosition) && rotation.Previous.Equals(restRotation) && rotation.Current.Equals(restRotation),
                    "Fresh cart render seed changed.");
            }
        }
        private static unsafe void RestoreCartNetworkSeeds(Binding binding, CartNetworkSeed[] data, CartSeedBinding[] seeds)
        {
            // Seeds land only on the storage frame PrepareCartNetworkSeeds bound, while it is still
            // the new lifetime's single unpublished frame.
            Require(data is { Length: 5 } && seeds is { Length: 5 }, "Cart transform seeds were not prepared."); RequireFreshCartStorage(binding.CartState); var networks = CartNetworks(binding.CartState);
            for (int index = 0; index < 5; index++)
            {
                CartSeedBinding seed = seeds[index];
                // Both the network object and the storage frame must be the same ones
                // PrepareCartNetworkSeeds recorded; otherwise seeding stops.
                Require(PtrEquals(seed.Network, networks[index]) && seed.Storage == binding.CartState.Storage.Pointer, "Fresh cart transform binding changed before seeding.");
                ApplySeedPose(seed.Simulate, data[index].Simulate); ApplySeedPose(seed.Render, data[index].Render);
                // With no simulator the transform stays unbound and its storage keeps its defaults.
                if (seed.Simulate is null) continue;
                // Simulate and render are bound before storage is written, so both refer to the
                // same transforms.
                seed.Network.SetTransforms(seed.Simulate, seed.Render);
                // Position, rotation and velocity are written in the property's own space.
                bool local = seed.Property.Space == TransformSpaces.Local; byte* storage = CartTransformStorage(binding.CartState, seed.Property);
                *(Vector3*)storage = local ? seed.Simulate.localPosition : seed.Simulate.position;
                *(Quaternion*)(storage + 24) = local ? seed.Simulate.localRotation : seed.Simulate.rotation;
                *(Vector3*)(storage + 48) = U(data[index].Velocity);
            }
        }
        /// <summary>
        /// Checks seed arrays without a live cart. Both snapshot validation and
        /// PrepareCartNetworkSeeds rely on it.
        /// </summary>
        private static void ValidateCartNetworkSeeds(CartNetworkSeed[] data)
        {
            Require(data is { Length: 5 }, "Cart requires exactly five transform seeds.");
            // Keyed by the joined index path, so [2,0] becomes "2/0". Poses that share a path,
            // such as simulate and render on one transform, must carry identical values and names.
            var paths = new Dictionary<string, CartSeedPose>();
            void Validate(CartSeedPose pose)
            {
                if (pose == null) return;
                Require(pose.Indices is { Length: <= 64 } && pose.Indices.Length == pose.Names?.Length && pose.Rotation.LengthSquared() is > 0.99f and < 1.01f,
                    "Cart transform path or quaternion is invalid.");
                // Each index must lie in 0 to MaximumArrayLength, and each name must be at most
                // 256 characters.
                for (int index = 0; index < pose.Indices.Length; index++) Require(pose.Indices[index] is >= 0 and < MaximumArrayLength && pose.Names[index] is { Length: <= 256 }, "Cart transform path exceeds its bound.");
                string key = string.Join("/", pose.Indices);
                if (paths.TryGetValue(key, out CartSeedPose existing)) Require(existing.Position == pose.Position && existing.Rotation == pose.Rotation && existing.Scale == pose.Scale && Equal(existing.Names, pose.Names), "A cart transform path has conflicting seed values.");
                else paths.Add(key, pose);
            }
            for (int index = 0; index < 5; index++)
            {
                // The name at each position must equal the matching CartTransformNames entry,
                // which fixes the order. A render pose requires a simulate pose.
                CartNetworkSeed seed = data[index]; Require(seed is not null && seed.Name == CartTransformNames[index] && seed.Schema is { Length: > 0 and <= 512 } && (seed.Render == null || seed.Simulate != null), "Cart transform seed schema is invalid.");
                Validate(seed.Simulate);
                Validate(seed.Render);
            }
        }
        /// <summary>
        /// The state must have exactly one frame, that frame must be Storage, and Storage's Root
        /// must be this state. Seeds are written straight into that frame.
        /// </summary>
        private static void RequireFreshCartStorage(GolfCartState state)
        {
            Require(state.Frames is not null && state.Frames.count == 1 && state.Frames.first?.Pointer == state.Storage?.Pointer && state.Storage?.Root?.Pointer == state.Pointer,
                "Cart reseeding requires the new lifetime's single unpublished storage frame.");
        }
        /// <summary>
        /// Does nothing when there is no simulator or extrapolation is off. Otherwise it accepts
        /// only position-derived velocity, or a Rigidbody copy when the simulate node has a live
        /// Rigidbody.
        /// </summary>
        private static void RequireCartVelocitySource(NetworkProperty_Transform property, Transform simulate)
        {
            if (simulate is null || !property.Extrapolation.Enabled) return;
            Require(property.Extrapolation.VelocityMode == ExtrapolationVelocityModes.CalculateFromPosition || (property.Extrapolation.VelocityMode == ExtrapolationVelocityModes.CopyFromRigidbody && Live(simulate.GetComponent<Rigidbody>())),
                "Cart transform has an unsupported external velocity source.");
        }
        /// <summary>
        /// Finds the property's offset by name, reads the root index and object handle from the
        /// native descriptor array, and requires an exact NetworkProperty_Transform owned by this
        /// root state before wrapping it.
        /// </summary>
        private static unsafe NetworkProperty_Transform CartTransformProperty(GolfCartState state, string name, NetworkTransform network)
        {
            // The layout check and class constructor run before any raw descriptor reads.
            BoltProperties.RequireLayout(); RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Transform).TypeHandle); state.GetDynamicInternal(name, out int offset);
            var infos = state.Meta?.Properties; var roots = state.RootObjects;
            // The offset is bounds-checked against the descriptor array before it is used as an
            // index into raw memory.
            Require(infos != null && infos.Length <= MaximumArrayLength && offset >= 0 && offset < infos.Length && roots != null, "Cart transform descriptor is unavailable.");
            byte* descriptor = (byte*)infos.Pointer + 32 + (32L * offset); int rootIndex = *(int*)(descriptor + 16); IntPtr handle = *(IntPtr*)(descriptor + 24);
            Require(handle != IntPtr.Zero && rootIndex >= 0 && rootIndex < roots.Count && roots[rootIndex]?.Pointer == state.Pointer && state.RootState?.Pointer == state.Pointer &&
                Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(handle) == Il2CppInterop.Runtime.Il2CppClassPointerStore<NetworkProperty_Transform>.NativeClassPtr, "Cart transform is not an exact root-state descriptor.");
            NetworkProperty_Transform property = Il2CppInterop.Runtime.Runtime.Il2CppObjectPool.Get<NetworkProperty_Transform>(handle);
            // The state's base offset plus the property's own offset must equal the looked-up
            // offset. Space is limited to World or Local, the only two cases
            // RestoreCartNetworkSeeds handles.
            Require(property.PropertyName == name && state.OffsetProperties + property.OffsetProperties == offset && (property.Space == TransformSpaces.World || property.Space == TransformSpaces.Local), "Cart transform descriptor differs.");
            // The storage block must point back at this exact, uncollected NetworkTransform.
            byte* storage = CartTransformStorage(state, property); Require(network is not null && !network.WasCollected && *(IntPtr*)(storage + 16) == network.Pointer, "Cart transform getter and storage object differ.");
            return property;
        }
    }
}
