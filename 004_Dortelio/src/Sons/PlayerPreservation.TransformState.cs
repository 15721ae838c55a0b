/*
 * Serializes a player's networked transform bindings into a versioned binary payload and restores
 * them onto a replacement Bolt entity, with a matching settled-animation capture. Each pose is
 * stored as a path of sibling steps from an anchor: a named retained rig root, the player root, or
 * an attached external Bolt entity. On restore, external anchors are re-resolved through an
 * explicit id remap. Layouts, pointers and storage addresses are verified before raw IL2CPP memory
 * is read or written. Entry points pass through Enter, share the _busy flag cleared in their
 * finally blocks, and convert exceptions into detail text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Sons.Ai.Vail;
using Sons.Animation.Mae;
using Sons.Gameplay.GameSetup;
using Sons.Save;
using Sons.Weapon;
using SonsSdk;
using UnityEngine;

namespace Dortelio.Sons
{
    public static partial class PlayerPreservation
    {
        /// <summary>
        /// Restores a payload captured from expectedSourceNetworkId onto a different replacement
        /// entity of the same PlayerState type. Returns Rejected when nothing was written, Applied
        /// only after every binding and pose reads back exactly, and Unconfirmed when a failure
        /// occurs after writing began.
        /// </summary>
        public static BoltMigrationMutationResult TryRestoreTransformState(ControlPeer peer, BoltEntity replacement, ulong expectedSourceNetworkId, ReadOnlySpan<byte> payload, IReadOnlyDictionary<ulong, ulong> referenceRemaps, IReadOnlyDictionary<string, Transform> retainedRigRoots, out string detail)
        {
            detail = "Player transform restoration is unavailable or reentrant.";
            // Returning before the try block keeps the finally from clearing _busy when entry is
            // refused.
            if (!Enter()) return BoltMigrationMutationResult.Rejected;
            var candidateApplied = false;
            try
            {
                RequireContext(peer);
                // Decoding checks the magic, format version 2 and the embedded source id before
                // any entity state is touched. It also yields the PlayerState type id recorded at
                // capture.
                var data = DecodeTransformState(payload, expectedSourceNetworkId, out var stateType);
                var state = RequireState(replacement);
                var replacementId = replacement.networkId.PackedValue;
                // Restoring onto the source itself, or onto a state with a different type id, is
                // refused so that the decoded per-transform schema matches this state.
                Require(replacementId != expectedSourceNetworkId && ((NetworkObj_Meta)state.Meta).TypeId.Value == stateType, "Transform restore requires a distinct identity with the same PlayerState schema.");
                // All anchor resolution and binding lookups happen here, before any write, so
                // failures up to this point still report Rejected.
                var bindings = PrepareTransforms(replacement, data, referenceRemaps, retainedRigRoots);
                RequireCurrent(replacement, state, replacementId);

                // From here on, writes may be partial. Any later exception reports
                // Unconfirmed so the caller does not treat the replacement as untouched.
                candidateApplied = true;
                RestoreTransforms(state, data, bindings, referenceRemaps, retainedRigRoots);
                // Checked again after writing, because restoration must not be reported as applied
                // to an entity that stopped being current meanwhile.
                RequireCurrent(replacement, state, replacementId);
                // data.Length equals Transforms.Length by construction in DecodeTransformState, so
                // the bindings and names are indexed in the same order.
                for (var i = 0; i < data.Length; i++)
                {
                    RequireTransformBinding(state, bindings[i], data[i], Transforms[i].Name);
                    // Poses are compared with exact equality, so any engine-side adjustment after
                    // writing causes an Unconfirmed result rather than Applied.
                    VerifyRestoredPose(bindings[i].Simulate, data[i].Simulate);
                    VerifyRestoredPose(bindings[i].Render, data[i].Render);
                }
                detail = "Transform bindings, render seeds and first serialized pose/velocity were restored and read back.";
                return BoltMigrationMutationResult.Applied;
            }
            catch (Exception exception)
            {
                detail = Describe(exception);
                // Rejected means nothing was written. Unconfirmed means the replacement may
                // hold a mix of old and restored values.
                return candidateApplied ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Captures one TransformData per entry of Transforms, in table order. DecodeTransformState
        /// relies on that order and count, because the payload stores no element count.
        /// </summary>
        private static TransformData[] CaptureTransformState(BoltEntity entity, PlayerState state, IReadOnlyDictionary<string, Transform> retainedRigRoots)
        {
            ValidateRigRoots(retainedRigRoots);
            var data = new TransformData[Transforms.Length];
            for (var i = 0; i < data.Length; i++) data[i] = CaptureTransform(entity.transform, Transforms[i].Get(state), Transforms[i].Name, retainedRigRoots);
            return data;
        }
        private static byte[] EncodeTransformState(ulong id, int stateType, TransformData[] data)
        {
            using var stream = new MemoryStream();
            // The writer leaves the stream open and is disposed in its own block so its output is
            // flushed before the length check and ToArray.
            using (var writer = new BinaryWriter(stream, Utf8, true)) { writer.Write(TransformStateMagic); writer.Write(2u); writer.Write(id); writer.Write(stateType); foreach (var value in data) WriteTransform(writer, value); }
            Require(stream.Length <= MaximumPayloadBytes, "Transform payload exceeds its bound."); return stream.ToArray();
        }
        private static TransformData[] DecodeTransformState(ReadOnlySpan<byte> payload, ulong id, out int stateType)
        {
            // 20 bytes is the fixed header: 4 for the magic, 4 for the version, 8 for the id and 4
            // for the state type. A zero id is refused outright.
            Require(id != 0 && payload.Length >= 20 && payload.Length <= MaximumPayloadBytes, "Invalid transform payload size or identity.");
            using var stream = new MemoryStream(payload.ToArray(), false); using var reader = new BinaryReader(stream, Utf8, true);
            // The && chain stops reading at the first mismatch, so a wrong magic never causes the
            // id to be interpreted.
            Require(reader.ReadUInt32() == TransformStateMagic && reader.ReadUInt32() == 2 && reader.ReadUInt64() == id, "Transform payload version or source identity differs.");
            // The record count comes from the local Transforms table. A payload built with a
            // different table either runs out of data or fails the trailing-data check.
            stateType = reader.ReadInt32(); var data = new TransformData[Transforms.Length]; for (var i = 0; i < data.Length; i++) data[i] = ReadTransform(reader);
            Require(stream.Position == stream.Length, "Transform payload has trailing data."); return data;
        }
        /// <summary>
        /// A null map is accepted and means no retained roles. Otherwise at most 64 entries are
        /// allowed, each key must be non-empty and at most 4096 UTF-8 bytes, and each value must be
        /// a live Transform. HashSet.Add rejects two roles pointing at the same native object.
        /// </summary>
        private static void ValidateRigRoots(IReadOnlyDictionary<string, Transform> roots)
        {
            if (roots is null) return;
            Require(roots.Count <= 64, "Too many retained rig roles.");
            var pointers = new HashSet<IntPtr>();
            foreach (var pair in roots) Require(!string.IsNullOrEmpty(pair.Key) && Utf8.GetByteCount(pair.Key) <= 4096 && pair.Value is not null && !pair.Value.WasCollected && pair.Value && pointers.Add(pair.Value.Pointer), "Retained rig roles must name distinct live exact roots.");
        }
        /// <summary>
        /// Walks from target toward the scene root and stops at the first anchor found. Every
        /// Transform passed on the way is recorded as (sibling index, name). Example: hand under
        /// arm under retained root R collects [hand, arm], and Finish reverses this to [arm, hand],
        /// the order from anchor to target. A null target yields a null pose.
        /// </summary>
        private static PoseData CaptureAnchoredPose(Transform playerRoot, Transform target, string name, IReadOnlyDictionary<string, Transform> roots)
        {
            if (target == null) return null; ValidateRigRoots(roots);
            var reversed = new List<PathStep>();
            PoseData Finish(PoseAnchor anchor, ulong entityId, int prefabId, string role) { reversed.Reverse(); return new PoseData(reversed.ToArray(), target.position, target.rotation, target.localScale, target.localPosition, target.localRotation, anchor, entityId, prefabId, role); }
            for (var cursor = target; cursor is not null && !cursor.WasCollected && cursor; cursor = cursor.parent)
            {
                // Retained roles are tested before the player root and before BoltEntity
                // components. A Transform that is both a retained root and the player root is
                // therefore anchored by role.
                if (roots is not null) foreach (var retained in roots) if (Same(cursor, retained.Value)) return Finish(PoseAnchor.RetainedRig, 0, 0, retained.Key);
                if (Same(cursor, playerRoot)) return Finish(PoseAnchor.Player, 0, 0, null);
                var external = cursor.GetComponent<BoltEntity>();
                // An external anchor must be attached, have a non-zero id, and be the same native
                // object that BoltNetwork.FindEntity returns for that id. Otherwise the recorded
                // id could not be resolved back later.
                if (external != null) { Require(!external.WasCollected && external && external.isAttached && external.networkId.PackedValue != 0 && BoltNetwork.FindEntity(external.networkId)?.Pointer == external.Pointer, $"{name} external entity is not an exact live identity."); return Finish(PoseAnchor.Entity, external.networkId.PackedValue, external.prefabId.Value, null); }
                // Caps the recorded path at 64 steps below the anchor.
                Require(reversed.Count < 64, $"{name} hierarchy is too deep."); reversed.Add(new(cursor.GetSiblingIndex(), cursor.name));
            }
            // Reaching the top of the hierarchy without meeting any anchor is an error rather than
            // a path from the scene root.
            throw new InvalidOperationException($"{name} requires an explicit retained rig role or attached entity anchor.");
        }
        /// <summary>
        /// Picks the anchor Transform for a captured pose and resolves the stored path from it.
        /// Player-anchored poses start at playerRoot. Entity poses go through remaps and must land
        /// on the same prefab id. Retained-rig poses must find their role by ordinal key match.
        /// </summary>
        private static Transform ResolveAnchoredPose(Transform playerRoot, PoseData pose, string name, IReadOnlyDictionary<ulong, ulong> remaps, IReadOnlyDictionary<string, Transform> roots)
        {
            if (pose is null) return null; var anchor = playerRoot;
            if (pose.Anchor == PoseAnchor.Entity)
            {
                Require(remaps is not null && remaps.TryGetValue(pose.EntityId, out var mapped), $"{name} has no explicit external identity remap.");
                // A remap to zero is treated as discarding the entity, which an anchored pose
                // cannot allow.
                Require(remaps[pose.EntityId] != 0, $"{name} cannot discard an external transform anchor.");
                var target = ResolveEntity(remaps[pose.EntityId]); Require(target.prefabId.Value == pose.PrefabId, $"{name} external prefab identity changed.");
                anchor = target.transform;
            }
            else if (pose.Anchor == PoseAnchor.RetainedRig)
            {
                ValidateRigRoots(roots);
                Require(roots is not null, $"{name} retained rig roles are unavailable.");
                anchor = null;
                foreach (var retained in roots) if (string.Equals(retained.Key, pose.Role, StringComparison.Ordinal)) anchor = retained.Value;
                Require(anchor != null, $"{name} exact retained rig role is unavailable.");
            }
            // This also covers the Player case, where playerRoot itself must still be live.
            Require(anchor is not null && !anchor.WasCollected && anchor, $"{name} anchor is stale.");
            return ResolvePose(anchor, pose, name);
        }
        /// <summary>
        /// Counts target and all its ancestors. A root object's child has depth 2. Throws if any
        /// ancestor has been destroyed or the depth passes 256.
        /// </summary>
        private static int TransformDepth(Transform target)
        {
            var depth = 0;
            for (var cursor = target; cursor != null; cursor = cursor.parent) Require(!cursor.WasCollected && cursor && ++depth <= 256, "Transform hierarchy changed or is too deep.");
            return depth;
        }
        /// <summary>
        /// A null pose means the slot was unbound at capture, so the restored binding must also be
        /// empty. Vector3.Equals and Quaternion.Equals compare exactly, unlike Unity's approximate
        /// == operators.
        /// </summary>
        private static void VerifyRestoredPose(Transform target, PoseData pose)
        {
            if (pose is null) { Require(target == null, "An unbound transform acquired a target."); return; }
            Require(target is not null && !target.WasCollected && target && target.position.Equals(pose.Position) && target.rotation.Equals(pose.Rotation) && target.localScale.Equals(pose.Scale) && target.localPosition.Equals(pose.LocalPosition) && target.localRotation.Equals(pose.LocalRotation), "Transform pose readback differs; do not retry partial writes.");
        }
        /// <summary>
        /// Returns copies of data in which only entity-anchored poses have their EntityId replaced
        /// by its remapped value. The input array is left unchanged. A missing or zero mapping
        /// throws.
        /// </summary>
        private static TransformData[] RemapTransformReadback(TransformData[] data, IReadOnlyDictionary<ulong, ulong> remaps)
        {
            PoseData Remap(PoseData pose)
            {
                if (pose is null || pose.Anchor != PoseAnchor.Entity) return pose;
                Require(remaps is not null && remaps.TryGetValue(pose.EntityId, out var mapped) && remaps[pose.EntityId] != 0, "Transform readback requires the same explicit external identity mapping.");
                return pose with { EntityId = remaps[pose.EntityId] };
            }
            var output = new TransformData[data.Length];
            for (var i = 0; i < output.Length; i++) output[i] = data[i] with { Simulate = Remap(data[i].Simulate), Render = Remap(data[i].Render) };
            return output;
        }
        /// <summary>
        /// Writes a 4-byte length prefix followed by the bytes. ReadStateBytes reverses this.
        /// </summary>
        private static void WriteStateBytes(BinaryWriter writer, byte[] bytes)
        {
            Require(bytes is not null && bytes.Length <= MaximumPayloadBytes, "State schema exceeds its bound."); writer.Write(bytes.Length); writer.Write(bytes);
        }
        private static byte[] ReadStateBytes(BinaryReader reader)
        {
            // The length is checked against the bytes remaining, so ReadBytes cannot silently
            // return fewer bytes than the prefix claims.
            var length = reader.ReadInt32(); Require(length >= 0 && length <= MaximumPayloadBytes && length <= reader.BaseStream.Length - reader.BaseStream.Position, "State schema is truncated or exceeds its bound."); return reader.ReadBytes(length);
        }
        /// <summary>
        /// Finds the NetworkProperty_Transform for name by reading the state's native property
        /// descriptor array directly. It then proves the property belongs to this root state, has
        /// the exact native class, and that its storage reference slot holds the given
        /// NetworkTransform.
        /// </summary>
        private static unsafe NetworkProperty_Transform ReadTransformProperty(PlayerState state, string name, NetworkTransform network)
        {
            // Forces the type's static initialization to run before its native class pointer is
            // compared below.
            BoltProperties.RequireLayout(); RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Transform).TypeHandle);
            state.GetDynamicInternal(name, out var index);
            var properties = ((NetworkObj_Meta)state.Meta)?.Properties; var entries = state.RootObjects;
            Require(properties is not null && !properties.WasCollected && properties.Length <= MaximumElements && index >= 0 && index < properties.Length && entries is not null && !entries.WasCollected, $"{name} transform descriptor is unavailable.");
            // Descriptor entries are read as 32 bytes each after a 32-byte header. The owner index
            // is taken from +16 and the property pointer from +24. Example: index 5 gives Pointer
            // + 32 + 160 = Pointer + 192.
            var descriptor = properties.Pointer + 32 + 32 * index;
            var owner = *(int*)(descriptor + 16); var property = *(IntPtr*)(descriptor + 24);
            // Comparing native class pointers accepts only NetworkProperty_Transform itself, not a
            // subclass. The owner root entry and RootState must both be this same state.
            var exact = property != IntPtr.Zero && owner >= 0 && owner < entries.Count && entries[owner] is { } root && root.Pointer == state.Pointer && state.RootState is { } rootState && rootState.Pointer == state.Pointer && IL2CPP.il2cpp_object_get_class(property) == Il2CppClassPointerStore<NetworkProperty_Transform>.NativeClassPtr;
            Require(exact, $"{name} is not an exact root transform property."); var typed = Il2CppObjectPool.Get<NetworkProperty_Transform>(property);
            // The managed view must agree with the descriptor, both in its name and in its offset
            // relative to the state's property base.
            Require(typed.PropertyName == name && state.OffsetProperties + typed.OffsetProperties == index, $"{name} transform descriptor changed.");
            Require(typed.Space is TransformSpaces.World or TransformSpaces.Local, $"{name} transform space is unsupported.");
            // The slot at storage + 16 must point to the same NetworkTransform the caller obtained
            // through the getter.
            var storage = TransformStorage(state, typed); Require(network is not null && !network.WasCollected && *(IntPtr*)(storage + 16) == network.Pointer, $"{name} transform getter and storage binding disagree.");
            return typed;
        }
        /// <summary>
        /// Returns the address of the first of three consecutive 24-byte NetworkValue elements:
        /// position, rotation and velocity. Example: state.OffsetStorage 10 and
        /// property.OffsetStorage 3 give index 13 and address Pointer + 32 + 312. This requires
        /// Values.Length of at least 16.
        /// </summary>
        private static unsafe byte* TransformStorage(PlayerState state, NetworkProperty_Transform property)
        {
            var value = Il2CppClassPointerStore<NetworkValue>.NativeClassPtr;
            // Vector3 and Quaternion must share offset 16 and Object must sit at 32, or the fixed
            // arithmetic here and in ReseedTransformStorage would address the wrong bytes.
            foreach (var fieldName in new[] { "Vector3", "Quaternion" }) { var value3Field = IL2CPP.il2cpp_class_get_field_from_name(value, fieldName); Require(value3Field != IntPtr.Zero && IL2CPP.il2cpp_field_get_offset(value3Field) == 16, "Unsupported transform storage layout."); }
            var objectField = IL2CPP.il2cpp_class_get_field_from_name(value, "Object"); Require(objectField != IntPtr.Zero && IL2CPP.il2cpp_field_get_offset(objectField) == 32, "Unsupported transform reference storage layout.");
            // Position, rotation and velocity must stay in slots 0, 1 and 2, matching the +0, +24
            // and +48 writes.
            Require(NetworkProperty_Transform.POSITION == 0 && NetworkProperty_Transform.ROTATION == 1 && NetworkProperty_Transform.VELOCITY == 2, "Transform storage offsets changed.");
            var values = state.Storage?.Values; var index = (long)state.OffsetStorage + property.OffsetStorage;
            // index + 2 must be in range so the velocity slot is inside the array, not just the
            // first slot.
            Require(state.OffsetStorage >= 0 && property.OffsetStorage >= 0 && values is not null && !values.WasCollected && index + 2 < values.Length, "Transform storage is unavailable.");
            return (byte*)values.Pointer + 32 + 24 * index;
        }
        /// <summary>
        /// Seeds the single current storage frame with the restored simulation pose, in the
        /// property's space, with zero velocity, and reads the slots back.
        /// </summary>
        private static unsafe void ReseedTransformStorage(PlayerState state, TransformBinding binding, TransformData data, string name)
        {
            // Reseeding is only allowed while the replacement still has exactly one storage frame.
            // A null Simulate pose still passes these checks but leaves storage unchanged.
            RequireFreshTransformStorage(state);
            Require(state.Storage.Pointer == binding.Storage, $"{name} transform storage changed before reseeding.");
            if (data.Simulate is null) return;
            var storage = TransformStorage(state, binding.Property);
            // Local-space properties take the captured local values and world-space properties
            // take world values. ReadTransformProperty admits only these two spaces.
            var local = binding.Property.Space == TransformSpaces.Local;
            var position = local ? data.Simulate.LocalPosition : data.Simulate.Position;
            var rotation = local ? data.Simulate.LocalRotation : data.Simulate.Rotation;
            // Position, rotation and velocity are consecutive 24-byte slots.
            *(Vector3*)storage = position; *(Quaternion*)(storage + 24) = rotation; *(Vector3*)(storage + 48) = Vector3.zero;
            Require((*(Vector3*)storage).Equals(position) && (*(Quaternion*)(storage + 24)).Equals(rotation) && (*(Vector3*)(storage + 48)).Equals(Vector3.zero), $"{name} transform storage readback differs.");
        }
        /// <summary>
        /// Requires exactly one frame, which must be the current Storage object, and that storage's
        /// Root must be this state.
        /// </summary>
        private static void RequireFreshTransformStorage(PlayerState state)
        {
            var frames = state.Frames;
            Require(frames is not null && !frames.WasCollected && frames.count == 1 && frames.first?.Pointer == state.Storage?.Pointer && state.Storage is { } storage && storage.Root is { } owner && owner.Pointer == state.Pointer, "Transform reseeding requires the replacement's single current storage frame before publication.");
        }
        /// <summary>
        /// Re-derives the property from scratch and requires the same property object, the same
        /// storage object, and schema bytes identical to those captured at the source.
        /// </summary>
        private static void RequireTransformBinding(PlayerState state, TransformBinding binding, TransformData data, string name)
        {
            var entity = binding.Root.GetComponent<BoltEntity>(); RequireCurrent(entity, state, entity.networkId.PackedValue); RequireFreshTransformStorage(state);
            var property = ReadTransformProperty(state, name, binding.Network);
            Require(property.Pointer == binding.Property.Pointer && state.Storage.Pointer == binding.Storage && CaptureTransformSchema(property, binding.Network).AsSpan().SequenceEqual(data.Schema), $"{name} transform descriptor or storage changed during restoration.");
        }
        /// <summary>
        /// Only checked when a simulate Transform exists and extrapolation is enabled. The mode
        /// must find its velocity component on that exact Transform; mode 0 needs none.
        /// </summary>
        private static void RequireVelocitySource(NetworkProperty_Transform property, Transform simulate)
        {
            if (simulate == null || !property.Extrapolation.Enabled) return;
            switch (property.Extrapolation.VelocityMode)
            {
                case ExtrapolationVelocityModes.RIGIDBODY: Require(simulate.GetComponent<Rigidbody>() is not null, "Transform extrapolation requires its exact Rigidbody."); break;
                case ExtrapolationVelocityModes.RIGIDBODY2D: throw new InvalidOperationException("The native 3D player transform schema does not support Rigidbody2D extrapolation.");
                case ExtrapolationVelocityModes.CHARACTER_CONTROLLER: Require(simulate.GetComponent<CharacterController>() is not null, "Transform extrapolation requires its exact CharacterController."); break;
                case default(ExtrapolationVelocityModes): break;
                default: throw new InvalidOperationException("Unsupported transform velocity mode.");
            }
        }
        /// <summary>
        /// Serializes the transform settings in a fixed order that ValidateTransformSchema reads
        /// back field by field. A clamper is accepted only when it is null or the delegate cached
        /// in NetworkTransform.__c.__9__14_0, so only a flag is stored for it.
        /// </summary>
        private static byte[] CaptureTransformSchema(NetworkProperty_Transform property, NetworkTransform network)
        {
            var clamper = network.Clamper; var native = NetworkTransform.__c.__9__14_0;
            Require(clamper is null || (!clamper.WasCollected && native is not null && clamper.Pointer == native.Pointer), "Custom transform clamper delegates are not transferable.");
            using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream, Utf8, true);
            writer.Write(clamper is not null); writer.Write(property.PositionMask); writer.Write(property.RotationMask); writer.Write(property.PositionEnabled); writer.Write(property.RotationEnabled); writer.Write((int)property.Space);
            writer.Write(property.Interpolation.Enabled); WriteFloat(writer, property.Interpolation.SnapMagnitude); var extrapolation = property.Extrapolation;
            writer.Write(extrapolation.Enabled); writer.Write(extrapolation.MaxFrames); WriteFloat(writer, extrapolation.ErrorTolerance); WriteFloat(writer, extrapolation.SnapMagnitude); writer.Write((int)extrapolation.VelocityMode);
            WriteCompression(writer, property.PositionCompression); var rotation = property.RotationCompression; writer.Write(rotation.QuaternionMode); writer.Write(rotation.QuaternionStrictComparison); WriteCompression(writer, rotation.Euler); WriteCompression(writer, rotation.Quaternion);
            return stream.ToArray();
        }
        private static void WriteCompression(BinaryWriter writer, PropertyVectorCompressionSettings value) { writer.Write(value.StrictComparison); WriteCompression(writer, value.X); WriteCompression(writer, value.Y); WriteCompression(writer, value.Z); }
        /// <summary>
        /// One float setting is an int bit count followed by three floats. The vector form above
        /// writes a strict-comparison flag plus three such settings.
        /// </summary>
        private static void WriteCompression(BinaryWriter writer, PropertyFloatCompressionSettings value) { writer.Write(value._bits); WriteFloat(writer, value._pack); WriteFloat(writer, value._read); WriteFloat(writer, value._shift); }
        /// <summary>
        /// Parses a schema written by CaptureTransformSchema without keeping values. It rejects
        /// truncation (reads past the end throw), a space other than 0 or 1, an extrapolation mode
        /// outside 0–3, and leftover bytes.
        /// </summary>
        private static void ValidateTransformSchema(byte[] schema)
        {
            using var stream = new MemoryStream(schema, false); using var reader = new BinaryReader(stream, Utf8, true);
            void Compression() { reader.ReadInt32(); ReadFloat(reader); ReadFloat(reader); ReadFloat(reader); }
            void Vector() { ReadBoolean(reader); Compression(); Compression(); Compression(); }
            // Clamper flag, position mask, rotation mask.
            ReadBoolean(reader); reader.ReadInt32(); reader.ReadInt32();
            ReadBoolean(reader); ReadBoolean(reader); var space = reader.ReadInt32(); Require(space is 0 or 1, "Invalid transform space."); ReadBoolean(reader); ReadFloat(reader);
            // Extrapolation block: enabled, max frames, error tolerance, snap magnitude, velocity
            // mode, then the position compression vector.
            ReadBoolean(reader); reader.ReadInt32(); ReadFloat(reader); ReadFloat(reader); var mode = reader.ReadInt32(); Require(mode is >= 0 and <= 3, "Invalid extrapolation mode."); Vector();
            // Rotation block: quaternion mode, strict comparison, Euler vector, then one float
            // setting for the quaternion.
            ReadBoolean(reader); ReadBoolean(reader); Vector(); Compression();
            Require(stream.Position == stream.Length, "Transform schema contains trailing data.");
        }

        /// <summary>
        /// Captures without lifecycle checks, so the Animator's current speed is encoded as is.
        /// </summary>
        public static bool TryCaptureSettledAnimationState(ControlPeer peer, BoltEntity source, out byte[] payload, out string detail) => CaptureSettledAnimationState(peer, source, null, out payload, out detail);
        public static bool TryCaptureSettledAnimationState(ControlPeer peer, BoltEntity source, PlayerLifecycle lifecycle, out byte[] payload, out string detail)
        {
            // A null lifecycle is refused here so this overload never falls back to the unpaused
            // path.
            if (lifecycle is null) { payload = null; detail = "The exact paused retained lifecycle is required."; return false; }
            return CaptureSettledAnimationState(peer, source, lifecycle, out payload, out detail);
        }
        /// <summary>
        /// Captures Animator layers and parameters only if two consecutive captures encode
        /// identically while the entity, state, Animator and controller keep the same identity.
        /// With a lifecycle, the Animator must be paused at speed 0.
        /// </summary>
        private static bool CaptureSettledAnimationState(ControlPeer peer, BoltEntity source, PlayerLifecycle lifecycle, out byte[] payload, out string detail)
        {
            payload = null; detail = "Settled animation capture is unavailable or reentrant.";
            if (!Enter()) return false;
            try
            {
                // The Animator and its controller are captured once so later identity checks can
                // detect a swap during capture.
                RequireContext(peer); var state = RequireState(source); var id = source.networkId.PackedValue; var animator = RequireSettledAnimator(state); var controller = animator.runtimeAnimatorController;
                var data = CaptureAnimation(source, state, animator); var bytes = EncodeAnimation(data);
                RequireAnimationIdentity(source, state, id, animator, controller);
                // The second capture is a stability check. Any difference means the Animator was
                // not settled and the capture fails.
                Require(bytes.AsSpan().SequenceEqual(EncodeAnimation(CaptureAnimation(source, state, animator))), "Animator state changed during settled capture.");
                RequireAnimationIdentity(source, state, id, animator, controller);
                if (lifecycle is not null)
                {
                    // The source must be the lifecycle's original entity, and its Animator must
                    // still be stopped at speed 0.
                    Require(source.Pointer == lifecycle.OriginalEntity?.Pointer && lifecycle.IsPaused && animator.speed == 0f, "The exact retained Animator must still be lifecycle-paused.");
                    Require(lifecycle.TryReadResumeAnimatorSpeed(out var resumeSpeed) && float.IsFinite(resumeSpeed), "The paused Animator's original playback speed is unavailable.");
                    // Re-encodes with the saved resume speed so the payload does not carry the
                    // paused speed of 0.
                    bytes = EncodeAnimation(data with { Speed = resumeSpeed });
                    // Pause and identity are checked again after re-encoding, so a resume that
                    // happened meanwhile fails the capture.
                    Require(lifecycle.IsPaused, "The retained lifecycle changed during animation capture.");
                    RequireAnimationIdentity(source, state, id, animator, controller);
                }
                payload = bytes; detail = lifecycle is null ? "Captured settled Animator layers and parameters; meaningful-action and trigger drain remain caller-owned." : "Captured a paused retained Animator's settled layers and parameters with its exact original playback speed; actions and triggers remain caller-owned."; return true;
            }
            catch (Exception exception) { detail = Describe(exception); return false; }
            finally { _busy = false; }
        }
    }
}
