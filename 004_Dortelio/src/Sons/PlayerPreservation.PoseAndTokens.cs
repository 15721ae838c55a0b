/*
 * Captures, checks and restores a player entity's animator parameters and network transform poses,
 * and encodes item protocol tokens into a bounded binary form. Each pose is stored as a path of
 * sibling indices and names from the entity root. PrepareTransforms resolves those paths on the
 * replacement entity and checks schema and aliasing. RestoreTransforms then writes local poses
 * shallowest-first, re-verifies the hierarchy and rebinds and reseeds the network transforms. Item
 * tokens go through module JSON that is rewritten into a sorted form, so byte and string
 * comparisons work. TryCaptureTransformState is guarded by Enter and clears _busy on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Bolt;
using global::Sons.Inventory;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace Dortelio.Sons
{
    public static partial class PlayerPreservation
    {
        #region Animator and transform schemas

        /// <summary>
        /// Checks the entity is still current for this id, then that the Animator and controller
        /// are alive and initialized, that the Animator is the same native object the state points
        /// at, and that it still runs the bound controller. Called before and after each step of a
        /// write, so a swapped animator stops restoration instead of being written.
        /// </summary>
        private static void RequireAnimatorBinding(
            BoltEntity entity,
            PlayerState state,
            ulong id,
            AnimatorBinding binding)
        {
            RequireCurrent(entity, state, id);
            Require(
                binding != null
                && binding.Animator != null
                && !binding.Animator.WasCollected
                && binding.Animator
                && binding.Animator.isInitialized
                && binding.Controller != null
                && !binding.Controller.WasCollected
                && binding.Controller
                && state.Animator != null
                && state.Animator.Pointer == binding.Animator.Pointer
                && binding.Animator.runtimeAnimatorController != null
                && binding.Animator.runtimeAnimatorController.Pointer
                   == binding.Controller.Pointer,
                "The player animator or controller binding changed during restoration.");
        }

        /// <summary>
        /// Floats are returned as their raw IEEE bits so comparisons are exact; for example 1.0f
        /// reads as 1065353216. Booleans become 1 or 0, and any kind other than Float or Integer is
        /// read as a boolean.
        /// </summary>
        private static int ReadAnimatorScalar(Animator animator, Scalar field)
        {
            switch (field.Kind)
            {
                case ScalarKind.Float:
                    return BitConverter.SingleToInt32Bits(animator.GetFloat(field.Name));
                case ScalarKind.Integer:
                    return animator.GetInteger(field.Name);
                default:
                    return animator.GetBool(field.Name) ? 1 : 0;
            }
        }

        /// <summary>
        /// Walks the binding's scalars in order, and each one is fully written and verified before
        /// the next. Earlier scalars are therefore already changed when a later one fails, which is
        /// why the messages forbid retrying partial writes.
        /// </summary>
        private static void RestoreAnimatorScalars(
            BoltEntity entity,
            PlayerState state,
            ulong id,
            AnimatorBinding binding,
            int[] values)
        {
            foreach (AnimatorScalarBinding scalarBinding
                     in binding.Scalars)
            {
                // Both the schema entry and the expected value are indexed by ScalarIndex, not by
                // the binding's position, so values must follow the full Scalars layout.
                Scalar field = Scalars[scalarBinding.ScalarIndex];
                int expected = values[scalarBinding.ScalarIndex];
                RequireAnimatorBinding(entity, state, id, binding);
                // The native Mecanim property is looked up again each pass, and it must still be
                // the same object at the same storage offset that was recorded when the binding
                // was prepared.
                Bolt.NetworkProperty_Mecanim native = ReadAnimatorProperty(
                    state,
                    scalarBinding.PropertyIndex,
                    field,
                    true);
                Require(
                    native.Pointer == scalarBinding.Property.Pointer
                    && native.OffsetStorage == scalarBinding.StorageOffset,
                    field.Name + " native scalar binding changed during restoration.");
                // Only a parameter that differs is written. A retained client Animator must
                // already hold the value, and a parameter driven by an animation curve is refused
                // rather than set.
                if (ReadAnimatorScalar(binding.Animator, field) != expected)
                {
                    Require(
                        !IsRetainedClientAnimator(binding.Animator),
                        field.Name
                        + " differs on the retained client Animator; it must be preserved in place.");
                    Require(
                        !binding.Animator.IsParameterControlledByCurve(field.Name),
                        field.Name + " became curve-controlled during restoration.");
                    switch (field.Kind)
                    {
                        case ScalarKind.Float:
                            binding.Animator.SetFloat(
                                field.Name,
                                BitConverter.Int32BitsToSingle(expected));
                            break;
                        case ScalarKind.Integer:
                            binding.Animator.SetInteger(field.Name, expected);
                            break;
                        case ScalarKind.Boolean:
                            binding.Animator.SetBool(field.Name, expected != 0);
                            break;
                    }
                }
                // The binding is rechecked after the write, because the Set calls run on the live
                // Animator.
                RequireAnimatorBinding(entity, state, id, binding);
                Require(
                    ReadAnimatorScalar(binding.Animator, field) == expected,
                    field.Name
                    + " animator readback differs; do not retry partial writes.");
                // Runs the native property's post-simulate step with this state. The next check
                // requires field.Read(state) to equal the expected value, so the state is
                // confirmed to carry what the Animator now holds.
                native.OnSimulateAfter(state);
                RequireAnimatorBinding(entity, state, id, binding);
                Require(
                    field.Read(state) == expected,
                    field.Name
                    + " native animator pull differs; do not retry partial writes.");
            }
        }

        /// <summary>
        /// A check-only pass with no writes: every bound scalar must match on both the Animator and
        /// the network state.
        /// </summary>
        private static void VerifyAnimatorScalars(
            BoltEntity entity,
            PlayerState state,
            ulong id,
            AnimatorBinding binding,
            int[] values)
        {
            RequireAnimatorBinding(entity, state, id, binding);
            foreach (AnimatorScalarBinding scalarBinding
                     in binding.Scalars)
            {
                Scalar field = Scalars[scalarBinding.ScalarIndex];
                int expected = values[scalarBinding.ScalarIndex];
                Require(
                    ReadAnimatorScalar(binding.Animator, field) == expected
                    && field.Read(state) == expected,
                    field.Name
                    + " animator/state readback differs; do not retry partial writes.");
            }
        }

        /// <summary>
        /// Finds the owning entity's state from the root's BoltEntity and captures the Simulate and
        /// Render poses relative to that root. It also records the property's schema bytes, which
        /// PrepareTransforms later compares byte for byte.
        /// </summary>
        private static TransformData CaptureTransform(
            Transform root,
            NetworkTransform source,
            string name,
            IReadOnlyDictionary<string, Transform> retainedRigRoots = null)
        {
            Require(
                source != null && !source.WasCollected,
                name + " is missing.");
            BoltEntity owner = root.GetComponent<BoltEntity>();
            PlayerState state = RequireState(owner);
            NetworkProperty_Transform property = ReadTransformProperty(
                state,
                name,
                source);
            return new TransformData(
                CaptureAnchoredPose(
                    root,
                    source.Simulate,
                    $"{name}.Simulate",
                    retainedRigRoots),
                CaptureAnchoredPose(
                    root,
                    source.Render,
                    $"{name}.Render",
                    retainedRigRoots),
                CaptureTransformSchema(property, source));
        }

        /// <summary>
        /// Returns null for an unbound target. Otherwise it walks parents up to the root, recording
        /// each sibling index and name, then reverses the list so the path reads root-downward. For
        /// example, root/A(index 1)/B(index 0) gives [(1,"A"),(0,"B")]. The Player anchor with zero
        /// ids and a null role matches what ReadPose accepts for that anchor.
        /// </summary>
        private static PoseData CapturePose(
            Transform root,
            Transform target,
            string name)
        {
            if (target == null)
                return null;
            Require(
                !target.WasCollected && target,
                $"{name} binding is stale.");
            List<PathStep> reversed = new List<PathStep>();
            Transform walk = target;
            // Identity is compared by native pointer. A target equal to the root yields an empty
            // path.
            while (walk.Pointer != root.Pointer)
            {
                // The 64-step cap matches the depth limits in ResolvePose, WritePose and ReadPose.
                Require(reversed.Count < 64, $"{name} hierarchy is too deep.");
                Require(
                    walk.GetComponent<BoltEntity>() == null,
                    $"{name} crosses another entity's hierarchy.");
                reversed.Add(new PathStep(
                    walk.GetSiblingIndex(),
                    walk.name));
                walk = walk.parent;
                // A parent chain that ends before reaching the root means the target lies outside
                // this player, and capture stops.
                Require(
                    walk != null
                    && !walk.WasCollected
                    && walk,
                    $"{name} is bound outside the player hierarchy; external transform restoration is unsupported.");
            }
            reversed.Reverse();
            return new PoseData(
                reversed.ToArray(),
                target.position,
                target.rotation,
                target.localScale,
                target.localPosition,
                target.localRotation,
                PoseAnchor.Player,
                0,
                0,
                null);
        }

        /// <summary>
        /// Resolves every captured pose on the replacement and returns one binding per schema
        /// entry, in the same order as Transforms. It does not write any pose; it only fails if
        /// something will not line up.
        /// </summary>
        private static TransformBinding[] PrepareTransforms(
            BoltEntity replacement,
            TransformData[] data,
            IReadOnlyDictionary<ulong, ulong> referenceRemaps = null,
            IReadOnlyDictionary<string, Transform> retainedRigRoots = null)
        {
            // The captured array must match the live schema entry for entry, because each position
            // is paired with Transforms[index].
            Require(
                data.Length == Transforms.Length,
                "The player transform schema changed.");
            PlayerState state = RequireState(replacement);
            RequireFreshTransformStorage(state);
            TransformBinding[] result = new TransformBinding[data.Length];
            Transform root = replacement.transform;
            // Keyed by native pointer, this lets several entries, or a simulate and a render
            // target, share one Transform, provided they agree on its pose.
            Dictionary<IntPtr, PoseData> aliases = new Dictionary<nint, PoseData>();
            for (int index = 0; index < data.Length; index++)
            {
                Transform simulate = ResolveAnchoredPose(
                    root,
                    data[index].Simulate,
                    $"{Transforms[index].Name}.Simulate",
                    referenceRemaps,
                    retainedRigRoots);
                Transform render = ResolveAnchoredPose(
                    root,
                    data[index].Render,
                    $"{Transforms[index].Name}.Render",
                    referenceRemaps,
                    retainedRigRoots);
                // A render target is accepted only alongside a simulation target, the same rule
                // ReadTransform applies to decoded data.
                Require(
                    render == null || simulate != null,
                    $"{Transforms[index].Name} has a render binding without a simulation binding.");
                NetworkTransform network = Transforms[index].Get(state);
                NetworkProperty_Transform property =
                    ReadTransformProperty(
                        state,
                        Transforms[index].Name,
                        network);
                // Compression, space, mask and extrapolation settings are carried as raw schema
                // bytes and must match exactly.
                Require(
                    CaptureTransformSchema(
                        property,
                        network).AsSpan().SequenceEqual(
                            data[index].Schema),
                    $"{Transforms[index].Name} compression, space, masks or extrapolation schema changed.");
                // An unbound live slot is accepted. A bound slot must already point at the
                // resolved target, so preparation never replaces an existing binding.
                Require(
                    network.Simulate == null
                    || Same(network.Simulate, simulate),
                    $"{Transforms[index].Name} has a different live simulation binding.");
                Require(
                    network.Render == null
                    || Same(network.Render, render),
                    $"{Transforms[index].Name} has a different live render binding.");
                // Simulate is registered before Render, so a render target that aliases an earlier
                // simulate target is compared against that first pose.
                CheckAlias(
                    aliases,
                    simulate,
                    data[index].Simulate);
                CheckAlias(
                    aliases,
                    render,
                    data[index].Render);
                if (simulate != null)
                    TransformDepth(simulate);
                if (render != null)
                    TransformDepth(render);
                RequireVelocitySource(property, simulate);
                result[index] = new TransformBinding(
                    root,
                    simulate,
                    render,
                    property,
                    network,
                    state.Storage.Pointer);
            }
            return result;
        }

        /// <summary>
        /// The first pose seen for a target is recorded, and any later pose for the same target
        /// must match its five components exactly with Equals, not within a tolerance. A null
        /// target is ignored.
        /// </summary>
        private static void CheckAlias(
            Dictionary<IntPtr, PoseData> aliases,
            Transform target,
            PoseData pose)
        {
            if (target == null)
                return;
            if (aliases.TryGetValue(target.Pointer, out PoseData prior))
            {
                Require(
                    prior.Position.Equals(pose.Position)
                    && prior.Rotation.Equals(pose.Rotation)
                    && prior.Scale.Equals(pose.Scale)
                    && prior.LocalPosition.Equals(pose.LocalPosition)
                    && prior.LocalRotation.Equals(pose.LocalRotation),
                    "Shared player transform bindings carry inconsistent poses.");
                return;
            }
            aliases.Add(target.Pointer, pose);
        }

        /// <summary>
        /// A null current binding has nothing to preserve. Otherwise the source must exist and have
        /// the same path length, anchor, prefab id, role and every path step, so a restore cannot
        /// drop or redirect a binding that is already live.
        /// </summary>
        private static void RequireBindingCompatible(
            PoseData source,
            PoseData current,
            string name)
        {
            if (current == null)
                return;
            Require(
                source != null
                && source.Path.Length == current.Path.Length,
                $"{name} would discard an existing transform binding.");
            Require(
                source.Anchor == current.Anchor
                && source.PrefabId == current.PrefabId
                && source.Role == current.Role,
                $"{name} transform anchor schema changed.");
            for (int index = 0; index < current.Path.Length; index++)
                Require(
                    source.Path[index] == current.Path[index],
                    $"{name} would replace a different transform binding.");
        }

        #endregion
        #region Transform restore

        /// <summary>
        /// Follows the path down from the root by child index, and at each step requires the same
        /// name and no nested BoltEntity. An empty path resolves to the root itself, and a null
        /// pose resolves to null.
        /// </summary>
        private static Transform ResolvePose(
            Transform root,
            PoseData pose,
            string name)
        {
            if (pose == null)
                return null;
            Require(
                pose.Path.Length <= 64,
                $"{name} hierarchy is too deep.");
            // The world rotation must be unit length here too, even though only the path is used
            // to resolve the target.
            RequireRotation(pose.Rotation, false);
            Transform walk = root;
            foreach (PathStep step in pose.Path)
            {
                // Indices are bounds-checked before GetChild, so a shorter or reordered hierarchy
                // fails with a clear message.
                Require(
                    step.Index >= 0
                    && step.Index < walk.childCount,
                    $"{name} hierarchy does not match the replacement.");
                walk = walk.GetChild(step.Index);
                Require(
                    walk != null
                    && !walk.WasCollected
                    && walk
                    && walk.name == step.Name
                    && walk.GetComponent<BoltEntity>() == null,
                    $"{name} hierarchy does not match the replacement.");
            }
            return walk;
        }

        /// <summary>
        /// Runs in two passes. The first re-resolves every binding, checks it and queues each
        /// distinct target once; the second writes the poses, then re-verifies, rebinds and reseeds
        /// storage. Nothing is written until every binding has passed the first pass.
        /// </summary>
        private static void RestoreTransforms(
            PlayerState state,
            TransformData[] data,
            TransformBinding[] bindings,
            IReadOnlyDictionary<ulong, ulong> referenceRemaps = null,
            IReadOnlyDictionary<string, Transform> retainedRigRoots = null)
        {
            List<(Transform Target, PoseData Pose)> applications = new List<(Transform, PoseData)>();
            HashSet<IntPtr> applied = new HashSet<nint>();
            for (int index = 0; index < data.Length; index++)
            {
                TransformBinding live = bindings[index];
                Require(
                    Same(
                        ResolveAnchoredPose(
                            live.Root,
                            data[index].Simulate,
                            Transforms[index].Name,
                            referenceRemaps,
                            retainedRigRoots),
                        live.Simulate)
                    && Same(
                        ResolveAnchoredPose(
                            live.Root,
                            data[index].Render,
                            Transforms[index].Name,
                            referenceRemaps,
                            retainedRigRoots),
                        live.Render),
                    $"{Transforms[index].Name} binding changed before restoration.");
                RequireTransformBinding(
                    state,
                    live,
                    data[index],
                    Transforms[index].Name);
                // applied holds native pointers, so an aliased target is written only once, with
                // the pose of its first entry. CheckAlias has already required aliased poses to be
                // equal.
                if (live.Simulate != null
                    && applied.Add(live.Simulate.Pointer))
                    applications.Add((live.Simulate, data[index].Simulate));
                if (live.Render != null
                    && applied.Add(live.Render.Pointer))
                    applications.Add((live.Render, data[index].Render));
            }
            // Targets are written shallowest first by TransformDepth. List.Sort is not stable, so
            // targets at equal depth have no guaranteed order.
            applications.Sort((left, right)
                => TransformDepth(left.Target).CompareTo(
                    TransformDepth(right.Target)));
            foreach ((Transform target, PoseData pose) in applications)
            {
                // Only local scale, position and rotation are assigned; the captured world
                // position and rotation are not written directly.
                target.localScale = pose.Scale;
                target.localPosition = pose.LocalPosition;
                target.localRotation = pose.LocalRotation;
            }
            for (int index = 0; index < data.Length; index++)
            {
                TransformBinding live = bindings[index];
                RequireTransformBinding(
                    state,
                    live,
                    data[index],
                    Transforms[index].Name);
                // The hierarchy is resolved again after the writes, to confirm the pose changes
                // did not move or rename any bound transform.
                Require(
                    Same(
                        ResolveAnchoredPose(
                            live.Root,
                            data[index].Simulate,
                            Transforms[index].Name,
                            referenceRemaps,
                            retainedRigRoots),
                        live.Simulate)
                    && Same(
                        ResolveAnchoredPose(
                            live.Root,
                            data[index].Render,
                            Transforms[index].Name,
                            referenceRemaps,
                            retainedRigRoots),
                        live.Render),
                    $"{Transforms[index].Name} hierarchy changed during pose restoration.");
                VerifyRestoredPose(
                    live.Simulate,
                    data[index].Simulate);
                VerifyRestoredPose(
                    live.Render,
                    data[index].Render);
                NetworkTransform network = live.Network;
                // A bound entry is handed both targets, and render may be null. An entry with no
                // simulate target must still have no network binding at all.
                if (bindings[index].Simulate != null)
                    network.SetTransforms(
                        bindings[index].Simulate,
                        bindings[index].Render);
                else
                    Require(
                        network.Simulate == null
                        && network.Render == null,
                        $"{Transforms[index].Name} unexpectedly acquired a binding.");
                // Storage is reseeded only after the pose and binding for this entry are in place.
                ReseedTransformStorage(
                    state,
                    live,
                    data[index],
                    Transforms[index].Name);
            }
        }

        /// <summary>
        /// Compares native pointers, with null mapped to IntPtr.Zero, so two nulls count as the
        /// same and null never equals a live transform.
        /// </summary>
        private static bool Same(Transform left, Transform right)
            => (left == null ? IntPtr.Zero : left.Pointer)
               == (right == null ? IntPtr.Zero : right.Pointer);

        #endregion
        #region Framed state codec

        /// <summary>
        /// Field order is Simulate, Render, then schema bytes, and ReadTransform must read in
        /// exactly this order.
        /// </summary>
        private static void WriteTransform(
            BinaryWriter writer,
            TransformData data)
        {
            WritePose(writer, data.Simulate);
            WritePose(writer, data.Render);
            WriteStateBytes(writer, data.Schema);
        }

        private static TransformData ReadTransform(BinaryReader reader)
        {
            // C# evaluates arguments left to right, so the first ReadPose call fills Simulate and
            // the second fills Render, matching the write order.
            TransformData result = new TransformData(
                ReadPose(reader),
                ReadPose(reader),
                ReadStateBytes(reader));
            Require(
                result.Render == null
                || result.Simulate != null,
                "A render binding requires a simulation binding.");
            // Schema bytes are validated on decode, so malformed settings fail before any live
            // comparison.
            ValidateTransformSchema(result.Schema);
            return result;
        }

        /// <summary>
        /// Requires the squared length to be finite and within 0.0001 of 1; zero is accepted only
        /// when allowZero is set. For example, (0,0,0,1) gives 1 and passes, while (0,0,0,0.99)
        /// gives 0.9801 and fails. Every caller in this file passes false.
        /// </summary>
        private static void RequireRotation(
            Quaternion rotation,
            bool allowZero)
        {
            float length = rotation.x * rotation.x
                           + rotation.y * rotation.y
                           + rotation.z * rotation.z
                           + rotation.w * rotation.w;
            Require(
                float.IsFinite(length)
                && ((allowZero && length == 0f)
                    || Math.Abs(length - 1f) <= 0.0001f),
                "Player transform rotation must be unit length (or an unbound zero buffer).");
        }

        private static void WritePose(BinaryWriter writer, PoseData pose)
        {
            // A presence flag comes first, so a null pose takes a single byte.
            writer.Write(pose != null);
            if (pose == null)
                return;
            RequireRotation(pose.Rotation, false);
            Require(
                pose.Path.Length <= 64,
                "Player transform hierarchy is too deep.");
            // The layout is anchor, entity id, prefab id, role, step count, the steps, then
            // position, rotation, scale, local position and local rotation. ReadPose reads in the
            // same order.
            writer.Write((byte)pose.Anchor);
            writer.Write(pose.EntityId);
            writer.Write(pose.PrefabId);
            WriteString(writer, pose.Role);
            writer.Write(pose.Path.Length);
            foreach (PathStep step in pose.Path)
            {
                writer.Write(step.Index);
                WriteString(writer, step.Name);
            }
            WriteVector(writer, pose.Position);
            WriteRotation(writer, pose.Rotation);
            WriteVector(writer, pose.Scale);
            WriteVector(writer, pose.LocalPosition);
            RequireRotation(pose.LocalRotation, false);
            WriteRotation(writer, pose.LocalRotation);
        }

        private static PoseData ReadPose(BinaryReader reader)
        {
            if (!ReadBoolean(reader))
                return null;
            PoseAnchor anchor = (PoseAnchor)reader.ReadByte();
            ulong entityId = reader.ReadUInt64();
            int prefabId = reader.ReadInt32();
            string role = ReadString(reader);
            // Each anchor allows only one shape. Entity needs a nonzero entity id and no role, and
            // leaves the prefab id free. Player needs all ids zero and no role. RetainedRig needs
            // zero ids and a non-empty role. Any other anchor byte fails.
            Require(
                (anchor == PoseAnchor.Entity
                    && entityId != 0
                    && role == null)
                || (anchor == PoseAnchor.Player
                    && entityId == 0
                    && prefabId == 0
                    && role == null)
                || (anchor == PoseAnchor.RetainedRig
                    && entityId == 0
                    && prefabId == 0
                    && !string.IsNullOrEmpty(role)),
                "Player transform anchor is invalid.");
            int steps = reader.ReadInt32();
            Require(
                steps >= 0 && steps <= 64,
                "Player transform path length is unsupported.");
            // A lower bound on the bytes left is checked before the path array is allocated. For
            // example, 64 steps need at least 64*8+68 = 580 bytes remaining. Because steps is
            // capped at 64, the product cannot overflow.
            Require(
                steps * 8 + 68 <= reader.BaseStream.Length
                    - reader.BaseStream.Position,
                "Player transform pose is truncated.");
            PathStep[] path = new PathStep[steps];
            for (int index = 0; index < steps; index++)
            {
                int childIndex = reader.ReadInt32();
                string name = ReadString(reader);
                // Negative child indices and null names are rejected here. ResolvePose later
                // checks each index against the live child count.
                Require(
                    childIndex >= 0 && name != null,
                    "Player transform path is invalid.");
                path[index] = new PathStep(childIndex, name);
            }
            PoseData result = new PoseData(
                path,
                ReadVector(reader),
                ReadRotation(reader),
                ReadVector(reader),
                ReadVector(reader),
                ReadRotation(reader),
                anchor,
                entityId,
                prefabId,
                role);
            // Both rotations must be unit length after decoding, as WritePose required when
            // encoding.
            RequireRotation(result.Rotation, false);
            RequireRotation(result.LocalRotation, false);
            return result;
        }

        #endregion
        #region Item token snapshots

        /// <summary>
        /// Accepts only tokens whose native class is exactly ItemInstanceBoltDataToken. It then
        /// proves the item can be rebuilt from its id and canonical module JSON alone, by restoring
        /// a separate instance and capturing it again.
        /// </summary>
        private static ItemTokenData CaptureItemToken(
            IProtocolToken token,
            string field)
        {
            if (token == null)
                return null;
            Require(
                !token.WasCollected
                && IL2CPP.il2cpp_object_get_class(token.Pointer)
                   == Il2CppClassPointerStore<
                       global::Sons.Inventory
                           .ItemInstanceBoltDataToken>.NativeClassPtr,
                $"{field} has an unregistered protocol token type.");
            global::Sons.Inventory.ItemInstance item = token.Cast<
                global::Sons.Inventory.ItemInstanceBoltDataToken>().ItemInstance;
            Require(
                item != null && !item.WasCollected && item._itemID > 0,
                $"{field} has no live item instance.");
            string modules = CanonicalModules(
                PlayerInventoryBaseline.CaptureModules(item));
            global::Sons.Inventory.ItemInstance restored =
                PlayerInventoryBaseline.RestoreInstance(
                    item._itemID,
                    modules);
            // The rebuilt instance must have the same item id and the same canonical modules;
            // otherwise the stored data could not reproduce the token.
            Require(
                restored._itemID == item._itemID
                && CanonicalModules(
                    PlayerInventoryBaseline.CaptureModules(restored))
                   == modules,
                $"{field} cannot independently round-trip its item data.");
            return new ItemTokenData(item._itemID, modules);
        }

        /// <summary>
        /// Builds a new token around an instance rebuilt from the stored data. The result is run
        /// through CaptureItemToken, so it must pass the same checks as a live token and compare
        /// equal to the input.
        /// </summary>
        private static IProtocolToken RestoreItemToken(ItemTokenData data)
        {
            if (data == null)
                return null;
            global::Sons.Inventory.ItemInstance restored =
                PlayerInventoryBaseline.RestoreInstance(
                    data.ItemId,
                    data.Modules);
            IProtocolToken result =
                new global::Sons.Inventory.ItemInstanceBoltDataToken
                {
                    ItemInstance = restored
                }.Cast<IProtocolToken>();
            ItemTokenData verification = CaptureItemToken(
                result,
                "Restored item token");
            Require(
                verification == data,
                "Restored protocol token differs from its captured item data.");
            return result;
        }

        private static void WriteItemToken(
            BinaryWriter writer,
            ItemTokenData data)
        {
            // The discriminator is 0 for no token and 1 for a token; ReadItemToken rejects any
            // other value.
            writer.Write((byte)(data == null ? 0 : 1));
            if (data == null)
                return;
            Require(data.ItemId > 0, "Item token ID is invalid.");
            byte[] json = Utf8.GetBytes(
                CanonicalModules(data.Modules));
            // The bound covers the whole stream, including bytes already written, not just this
            // token. For example, at position 1000 a 200-byte module text reaches 1208, which is
            // within 65536.
            Require(
                writer.BaseStream.Position + 8 + json.Length
                <= 65536,
                "Item tokens exceed the player state payload bound.");
            writer.Write(data.ItemId);
            writer.Write(json.Length);
            writer.Write(json);
        }

        /// <summary>
        /// Returns null for discriminator 0. A present token must have a positive id and a length
        /// that is positive, within MaximumTokenModuleBytes and within the remaining stream.
        /// </summary>
        private static ItemTokenData ReadItemToken(
            BinaryReader reader)
        {
            byte discriminator = reader.ReadByte();
            if (discriminator == 0)
                return null;
            Require(
                discriminator == 1,
                "Item token discriminator is unsupported.");
            int itemId = reader.ReadInt32();
            int bytes = reader.ReadInt32();
            Require(
                itemId > 0
                && bytes > 0
                && bytes <= MaximumTokenModuleBytes
                && bytes <= reader.BaseStream.Length
                    - reader.BaseStream.Position,
                "Item token length or item ID is invalid.");
            string modules = Utf8.GetString(reader.ReadBytes(bytes));
            // Only text that is already canonical is accepted, so any other spelling of the same
            // JSON is rejected rather than normalized.
            Require(
                CanonicalModules(modules) == modules,
                "Item token module data is not canonical.");
            return new ItemTokenData(itemId, modules);
        }

        #endregion
        #region Canonical module data

        /// <summary>
        /// Rejects null or oversize input, then parses with a nesting limit of 32 and requires a
        /// root array of at most 32 entries. It rewrites the value through WriteCanonical and
        /// bounds the result again, because the rewritten text can be longer than the input.
        /// </summary>
        private static string CanonicalModules(string json)
        {
            Require(
                json != null
                && Utf8.GetByteCount(json) <= MaximumTokenModuleBytes,
                "Item token module data exceeds its bound.");
            using JsonDocument document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions
                {
                    MaxDepth = 32
                });
            Require(
                document.RootElement.ValueKind
                       == JsonValueKind.Array
                && document.RootElement.GetArrayLength()
                   <= 32,
                "Item token module data is malformed.");
            using MemoryStream stream = new MemoryStream();
            // Disposing the writer flushes it, which must happen before stream.Length is read
            // below.
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
            {
                WriteCanonical(document.RootElement, writer);
            }
            Require(
                stream.Length <= MaximumTokenModuleBytes,
                "Canonical item token module data exceeds its bound.");
            // GetBuffer can return an array longer than the content, so only the first
            // stream.Length bytes are decoded.
            return Utf8.GetString(
                stream.GetBuffer(),
                0,
                checked((int)stream.Length));
        }

        /// <summary>
        /// Objects are written with keys in ordinal order; for example {"b":1,"a":2} becomes
        /// {"a":2,"b":1}. Arrays keep their order, and primitive values are copied with WriteTo.
        /// </summary>
        private static void WriteCanonical(
            JsonElement element,
            Utf8JsonWriter writer)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                {
                    SortedDictionary<string, JsonElement> properties =
                        new SortedDictionary<string, JsonElement>(
                            StringComparer.Ordinal);
                    foreach (JsonProperty property
                             in element.EnumerateObject())
                        Require(
                            !property.Name.StartsWith('$')
                            && properties.TryAdd(
                                property.Name,
                                property.Value),
                            "Item token contains duplicate properties or type metadata.");
                    writer.WriteStartObject();
                    foreach (KeyValuePair<
                                 string,
                                 JsonElement> property in properties)
                    {
                        writer.WritePropertyName(property.Key);
                        WriteCanonical(property.Value, writer);
                    }
                    writer.WriteEndObject();
                    break;
                }
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (JsonElement child
                             in element.EnumerateArray())
                        WriteCanonical(child, writer);
                    writer.WriteEndArray();
                    break;
                default:
                    element.WriteTo(writer);
                    break;
            }
        }

        #endregion
        #region Retained-client codec
        /// <summary>
        /// Returns false with a detail message instead of throwing. Enter refuses reentrant use,
        /// and _busy is cleared only after Enter has succeeded.
        /// </summary>
        public static bool TryCaptureTransformState(
            ControlPeer peer,
            BoltEntity source,
            IReadOnlyDictionary<string, Transform> retainedRigRoots,
            out byte[] payload,
            out string detail)
        {
            payload = null;
            detail =
                "Player transform capture is unavailable or reentrant.";
            if (!Enter())
                return false;
            try
            {
                RequireContext(peer);
                PlayerState state = RequireState(source);
                ulong id = source.networkId.PackedValue;
                TransformData[] data = CaptureTransformState(
                    source,
                    state,
                    retainedRigRoots);
                byte[] first = EncodeTransformState(
                    id,
                    state.Meta.TypeId.Value,
                    data);
                RequireCurrent(source, state, id);
                // The state is captured and encoded a second time and must match the first payload
                // byte for byte; only the first encoding is returned.
                Require(
                    EncodeTransformState(
                        id,
                        state.Meta.TypeId.Value,
                        CaptureTransformState(
                            source,
                            state,
                            retainedRigRoots))
                    .AsSpan()
                    .SequenceEqual(first.AsSpan()),
                    "Player transform bindings changed during capture.");
                // The entity must still be current after both captures, so a payload is never
                // handed out for an entity that changed in between.
                RequireCurrent(source, state, id);
                payload = first;
                detail =
                    "Captured settled transform bindings and poses; meaningful-action drain remains caller-owned.";
                return true;
            }
            catch (Exception exception)
            {
                detail = Describe(exception);
                return false;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Decodes the payload against the expected source network id and discards the result.
        /// Success only means the bytes are well formed; it says nothing about live bindings.
        /// </summary>
        public static bool TryValidateTransformState(
            ReadOnlySpan<byte> payload,
            ulong expectedSourceNetworkId,
            out string detail)
        {
            try
            {
                DecodeTransformState(
                    payload,
                    expectedSourceNetworkId,
                    out _);
                detail =
                    "Transform payload is structurally valid; live bindings require restore preflight.";
                return true;
            }
            catch (Exception exception)
            {
                detail = Describe(exception);
                return false;
            }
        }
        #endregion
    }
}
