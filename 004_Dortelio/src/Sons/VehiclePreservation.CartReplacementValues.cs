/*
 * Captures a cart's transform tree, vehicle values and network-transform bindings from one entity,
 * then checks, writes and reads them back on a replacement entity.
 * CartReplacementValues.CaptureFrom builds the snapshot. RequireSourceUnchanged recaptures the
 * source to confirm nothing drifted since reservation. ValidateReplacement preflights the target
 * and returns its node array, which Restore writes local poses into before it restores cart, body
 * and network seeds and finishes with the RequireRestored readback. Every stage ends with a
 * Require on binding.Matches() and VehiclePreservation._reentered, so the intended order is
 * capture, validate, then restore on the same nodes. The records carry the captured values with
 * member-wise equality.
 */
using System.Collections.Generic;
using Bolt;
using Il2CppInterop.Runtime.InteropTypes;
using System.Numerics;
using System.Reflection;
using UnityEngine;
namespace Dortelio.Sons;
/// <summary>
/// All writes required to move complete cart and body state into one replacement vehicle.
/// Capture, transfer and restoration return or observably repair Sons authority instead
/// of treating imperfect writable state as proof of a good handoff.
/// </summary>
public static partial class VehiclePreservation
{
    private sealed partial record CartTransformValues : System.IEquatable<VehiclePreservation.CartTransformValues>
    {
        /// <summary>
        /// Folds each member's hash into a running value, multiplying by -1521134295 before adding
        /// the next one, so member order affects the result; it uses the same members that Equals
        /// compares.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Simulate)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Render)) * -1521134295 + EqualityComparer<System.Numerics.Vector3>.Default.GetHashCode(PreviousPosition)) * -1521134295 + EqualityComparer<System.Numerics.Vector3>.Default.GetHashCode(CurrentPosition)) * -1521134295 + EqualityComparer<System.Numerics.Quaternion>.Default.GetHashCode(PreviousRotation)) * -1521134295 + EqualityComparer<System.Numerics.Quaternion>.Default.GetHashCode(CurrentRotation);
        }

        /// <summary>
        /// Two instances are equal only when both native binding indices and all four buffered pose
        /// values match exactly. The `Equal(_transforms, ...)` checks in RequireSourceUnchanged
        /// depend on this comparison.
        /// </summary>
        public bool Equals(VehiclePreservation.CartTransformValues other)
        {
            return (object)this == other || (object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(Simulate, other.Simulate) && EqualityComparer<int>.Default.Equals(Render, other.Render) && EqualityComparer<System.Numerics.Vector3>.Default.Equals(PreviousPosition, other.PreviousPosition) && EqualityComparer<System.Numerics.Vector3>.Default.Equals(CurrentPosition, other.CurrentPosition) && EqualityComparer<System.Numerics.Quaternion>.Default.Equals(PreviousRotation, other.PreviousRotation) && EqualityComparer<System.Numerics.Quaternion>.Default.Equals(CurrentRotation, other.CurrentRotation);
        }

        /// <summary>
        /// A `with` expression on this record copies all six values through this constructor.
        /// </summary>
        private CartTransformValues(VehiclePreservation.CartTransformValues original)
        {
            Simulate = original.Simulate;
            Render = original.Render;
            PreviousPosition = original.PreviousPosition;
            CurrentPosition = original.CurrentPosition;
            PreviousRotation = original.PreviousRotation;
            CurrentRotation = original.CurrentRotation;
        }

        /// <summary>
        /// Output order is Simulate, Render, previous and current position, then previous and
        /// current rotation, matching positional deconstruction.
        /// </summary>
        public void Deconstruct(out int Simulate, out int Render, out System.Numerics.Vector3 PreviousPosition, out System.Numerics.Vector3 CurrentPosition, out System.Numerics.Quaternion PreviousRotation, out System.Numerics.Quaternion CurrentRotation)
        {
            Simulate = this.Simulate;
            Render = this.Render;
            PreviousPosition = this.PreviousPosition;
            CurrentPosition = this.CurrentPosition;
            PreviousRotation = this.PreviousRotation;
            CurrentRotation = this.CurrentRotation;
        }
    }

    /// <summary>
    /// Snapshot of one cart. The hierarchy poses and the transform values are index-aligned with
    /// the node array produced by ReadHierarchy, so index i in each refers to the same Transform.
    /// </summary>
    private sealed class CartReplacementValues
    {
        /// <summary>
        /// Vehicle-level values from VehiclePreservation.Capture. These include ids, save identity,
        /// blockers, references, network poses, cart and body state.
        /// </summary>
        private readonly VehicleValues _values;

        /// <summary>
        /// One pose per captured node in depth-first pre-order. Index 0 is the root.
        /// </summary>
        private readonly VehiclePreservation.CartHierarchyPose[] _hierarchy;

        /// <summary>
        /// One entry per cart NetworkTransform. Simulate and Render are indices into the hierarchy,
        /// or -1 when unbound.
        /// </summary>
        private readonly VehiclePreservation.CartTransformValues[] _transforms;

        /// <summary>
        /// Network seeds captured last in CaptureFrom. They are prepared and later restored onto
        /// the replacement.
        /// </summary>
        private readonly VehiclePreservation.CartNetworkSeed[] _freshSeeds;

        private CartReplacementValues(VehicleValues values, VehiclePreservation.CartHierarchyPose[] hierarchy, VehiclePreservation.CartTransformValues[] transforms, VehiclePreservation.CartNetworkSeed[] freshSeeds)
        {
            _values = values;
            _hierarchy = hierarchy;
            _transforms = transforms;
            _freshSeeds = freshSeeds;
        }

        /// <summary>
        /// Exposes the blockers recorded at capture time. RequireSourceUnchanged tolerates a change
        /// in only the LocalConnectionObserved flag.
        /// </summary>
        internal VehiclePreservationBlockers Blockers => _values.Blockers;

        /// <summary>
        /// Reads the hierarchy before Capture so the unparented, inactive-root precondition is
        /// checked first. The transforms need the node array from that read to resolve their
        /// bindings. The final Matches/_reentered check rejects a snapshot if the cart changed
        /// while the three reads ran.
        /// </summary>
        internal static VehiclePreservation.CartReplacementValues CaptureFrom(VehiclePreservation.Binding binding)
        {
            VehiclePreservation.RequireSaveHandoffCart(binding);
            VehiclePreservation.CartHierarchyPose[] hierarchy = CartReplacementValues.ReadHierarchy(binding, out UnityEngine.Transform[] nodes);
            VehicleValues values = VehiclePreservation.Capture(binding);
            VehiclePreservation.CartTransformValues[] transforms = CartReplacementValues.ReadTransforms(binding, nodes);
            VehiclePreservation.Require(binding.Matches() && !VehiclePreservation._reentered, "Cart changed while capturing replacement values.");
            return new VehiclePreservation.CartReplacementValues(values, hierarchy, transforms, VehiclePreservation.CaptureCartNetworkSeeds(binding));
        }

        internal void RequireSourceUnchanged(VehiclePreservation.Binding source)
        {
            // Takes a complete fresh snapshot of the source and compares it with this one.
            VehiclePreservation.CartReplacementValues current = VehiclePreservation.CartReplacementValues.CaptureFrom(source);
            // Rebuilding the fresh save identity with this snapshot's SaveActive makes the save
            // comparison ignore that one flag.
            VehicleSaveIdentity expectedSave = current._values.WorldItemSave;
            // The only differences tolerated are these. SaveActive may differ. Blockers may differ
            // only in the LocalConnectionObserved flag, and only while the occupants still match the
            // restored references. References may differ only under that same occupant match.
            // Poses, hierarchy and transform bindings must be exactly equal.
            VehiclePreservation.Require(VehiclePreservation.SameWritable(_values, current._values) && _values.NetworkId == current._values.NetworkId && _values.PrefabId == current._values.PrefabId && _values.StateTypeId == current._values.StateTypeId && _values.WorldItemSave == (expectedSave with { SaveActive = _values.WorldItemSave.SaveActive }) && (_values.Blockers == current._values.Blockers || ((_values.Blockers ^ current._values.Blockers) & ~VehiclePreservationBlockers.LocalConnectionObserved) == 0 && (VehiclePreservation.OccupantsFor(source.Cart)?.MatchesRestoredReferences(source) ?? false)) && (VehiclePreservation.Equal(_values.References, current._values.References) || (VehiclePreservation.OccupantsFor(source.Cart)?.MatchesRestoredReferences(source) ?? false)) && VehiclePreservation.Equal(_values.NetworkPoses, current._values.NetworkPoses) && VehiclePreservation.Equal(_hierarchy, current._hierarchy) && VehiclePreservation.Equal(_transforms, current._transforms), "Captured cart values, references or transform bindings changed after reservation.");
        }

        /// <summary>
        /// Preflight for Restore. It returns the target's node array, which Restore expects to be
        /// index-aligned with _hierarchy. It runs PrepareCartNetworkSeeds here only as a check and
        /// discards the result.
        /// </summary>
        internal UnityEngine.Transform[] ValidateReplacement(VehiclePreservation.Binding target)
        {
            VehiclePreservation.RequireSaveHandoffCart(target);
            // The target must be owned locally and carry a different network id than the source,
            // with the same prefab and state type.
            VehiclePreservation.Require(target.Entity.isOwner && target.Id != _values.NetworkId && target.Prefab == _values.PrefabId && target.StateType == _values.StateTypeId, "Replacement must be a new owned cart of the captured prefab and state type.");
            VehiclePreservation.ValidateRestoreShape(target, _values);
            VehiclePreservation.CartHierarchyPose[] hierarchy = CartReplacementValues.ReadHierarchy(target, out UnityEngine.Transform[] nodes);
            VehiclePreservation.Require(hierarchy.Length == _hierarchy.Length, "Cart replacement hierarchy size differs.");
            for (int index = 0; index < hierarchy.Length; index++)
            {
                VehiclePreservation.CartHierarchyPose expected = _hierarchy[index];
                VehiclePreservation.CartHierarchyPose actual = hierarchy[index];
                // Parent index and sibling index must match at every node. Names are compared
                // everywhere except the root, so only the root may be named differently.
                VehiclePreservation.Require(actual.Parent == expected.Parent && actual.Sibling == expected.Sibling && (index == 0 || actual.Name == expected.Name), "Cart replacement hierarchy differs.");
            }
            VehiclePreservation.CartTransformValues[] transforms = CartReplacementValues.ReadTransforms(target, nodes);
            for (int index = 0; index < transforms.Length; index++)
            {
                VehiclePreservation.CartTransformValues actual = transforms[index];
                VehiclePreservation.CartTransformValues expected = _transforms[index];
                // A target transform with -1 has no binding yet and is accepted. A bound one must
                // point at the same hierarchy index as in the capture. Example: captured
                // Simulate=3; a target value of -1 or 3 passes, but 5 fails.
                VehiclePreservation.Require((actual.Simulate == -1 || actual.Simulate == expected.Simulate) && (actual.Render == -1 || actual.Render == expected.Render), "Cart replacement has a different native transform binding.");
            }
            // Rechecked after all reads, so a target that changed during the preflight is rejected
            // before any write happens.
            VehiclePreservation.Require(target.Matches() && !VehiclePreservation._reentered, "Replacement changed during value preflight.");
            VehiclePreservation.PrepareCartNetworkSeeds(target, _freshSeeds);
            return nodes;
        }

        /// <summary>
        /// Expects nodes from ValidateReplacement on the same target. It writes the hierarchy poses
        /// first, then cart and body state, then the network seeds, and verifies everything through
        /// RequireRestored.
        /// </summary>
        internal void Restore(VehiclePreservation.Binding target, UnityEngine.Transform[] nodes)
        {
            // Seeds are prepared again here because the binding returned now is what
            // RestoreCartNetworkSeeds needs after the cart and body writes.
            VehiclePreservation.CartSeedBinding[] seedBinding = VehiclePreservation.PrepareCartNetworkSeeds(target, _freshSeeds);
            for (int index = 0; index < nodes.Length; index++)
            {
                nodes[index].localPosition = VehiclePreservation.U(_hierarchy[index].Position);
                nodes[index].localRotation = VehiclePreservation.U(_hierarchy[index].Rotation);
                nodes[index].localScale = VehiclePreservation.U(_hierarchy[index].Scale);
                // The root's active flag is left untouched. ReadHierarchy requires an explicitly
                // inactive root, so activating it would make the RequireRestored recapture fail.
                if (index != 0)
                {
                    nodes[index].gameObject.SetActive(_hierarchy[index].Active);
                }
            }
            VehiclePreservation.RestoreCart(target.Cart, target.CartState, _values.GolfCart);
            VehiclePreservation.RestoreBody(target.Body, _values.Body);
            VehiclePreservation.Require(target.Matches() && !VehiclePreservation._reentered, "Replacement changed during cart/body restoration.");
            // Network seeds are restored only after the Matches/_reentered check passes on the
            // written cart and body.
            VehiclePreservation.RestoreCartNetworkSeeds(target, _freshSeeds, seedBinding);
            RequireRestored(target);
        }

        /// <summary>
        /// Reads the target back in full and fails instead of retrying ("do not replay
        /// restoration"). References may differ only when occupants match the restored references.
        /// </summary>
        internal void RequireRestored(VehiclePreservation.Binding target)
        {
            VehiclePreservation.CartReplacementValues current = VehiclePreservation.CartReplacementValues.CaptureFrom(target);
            VehiclePreservation.Require(target.Entity.isOwner && target.Id != _values.NetworkId && target.Prefab == _values.PrefabId && target.StateType == _values.StateTypeId && VehiclePreservation.SameWritable(_values, current._values) && (VehiclePreservation.Equal(_values.References, current._values.References) || (VehiclePreservation.OccupantsFor(target.Cart)?.MatchesRestoredReferences(target) ?? false)) && _transforms.Length == current._transforms.Length, "Replacement cart/body/network-transform readback differs; do not replay restoration.");
            for (int index = 0; index < _transforms.Length; index++)
            {
                // Both binding indices of every network transform must equal the captured ones
                // exactly; -1 is no longer tolerated at this point.
                VehiclePreservation.Require(_transforms[index].Simulate == current._transforms[index].Simulate && _transforms[index].Render == current._transforms[index].Render, "Replacement cart transform binding differs.");
            }
            VehiclePreservation.RequireCartNetworkSeeds(target, _freshSeeds);
            VehiclePreservation.Require(current._hierarchy.Length == _hierarchy.Length, "Replacement hierarchy changed during restore.");
            for (int index = 0; index < _hierarchy.Length; index++)
            {
                VehiclePreservation.CartHierarchyPose actual = current._hierarchy[index];
                // The root name was never required to match during validation, so the captured
                // name is copied in before comparing.
                if (index == 0)
                {
                    actual = actual with { Name = _hierarchy[index].Name };
                }
                // A node that any network transform simulates or renders takes the captured
                // position and rotation before the comparison, so only its scale, active flag,
                // parent, sibling and name are checked. Example: a node at index 2 that is some
                // transform's Render skips the pose check, while an unbound node must match its
                // local position and rotation exactly.
                foreach (VehiclePreservation.CartTransformValues binding in _transforms)
                {
                    if (binding.Simulate == index || binding.Render == index)
                    {
                        actual = actual with { Position = _hierarchy[index].Position, Rotation = _hierarchy[index].Rotation };
                        break;
                    }
                }
                VehiclePreservation.Require(actual == _hierarchy[index], "Replacement hierarchy/pose readback differs.");
            }
        }

        /// <summary>
        /// Walks the tree depth-first in pre-order and returns the poses with an index-aligned node
        /// array. Example: a root with children A and B, where A has one child A1, yields the order
        /// root, A, A1, B with parents -1, 0, 1, 0.
        /// </summary>
        private static VehiclePreservation.CartHierarchyPose[] ReadHierarchy(VehiclePreservation.Binding binding, out UnityEngine.Transform[] nodes)
        {
            UnityEngine.Transform root = binding.Entity.transform;
            // Capture and readback both require the entity root to be live, unparented and
            // inactive in itself.
            VehiclePreservation.Require(VehiclePreservation.Live(root) && (UnityEngine.Object)root.parent == (UnityEngine.Object)null && !root.gameObject.activeSelf, "Cart replacement values require an unparented, explicitly inactive root.");
            System.Collections.Generic.List<UnityEngine.Transform> objects = new System.Collections.Generic.List<UnityEngine.Transform>();
            System.Collections.Generic.List<VehiclePreservation.CartHierarchyPose> poses = new System.Collections.Generic.List<VehiclePreservation.CartHierarchyPose>();

            void Read(UnityEngine.Transform node, int parent, int depth)
            {
                // Nesting deeper than 64 or more nodes than MaximumArrayLength makes the capture
                // fail instead of producing a partial tree.
                VehiclePreservation.Require(VehiclePreservation.Live(node) && depth <= 64 && objects.Count < VehiclePreservation.MaximumArrayLength, "Cart hierarchy is unavailable or exceeds the supported bound.");
                int index = objects.Count;
                objects.Add(node);
                // The root records sibling 0 and parent -1. Other nodes record GetSiblingIndex,
                // which still counts any skipped children.
                poses.Add(new VehiclePreservation.CartHierarchyPose(parent, parent < 0 ? 0 : node.GetSiblingIndex(), ((UnityEngine.Object)node).name, node.gameObject.activeSelf, VehiclePreservation.V(node.localPosition), VehiclePreservation.Q(node.localRotation), VehiclePreservation.V(node.localScale)));
                int count = node.childCount;
                for (int i = 0; i < count; i++)
                {
                    UnityEngine.Transform child = node.GetChild(i);
                    // A child that the cart's occupants report as a retained IK node is skipped
                    // along with its whole subtree. With no occupants the null result differs from
                    // true, so the child is read.
                    if (VehiclePreservation.OccupantsFor(binding.Cart)?.IsRetainedIkNode(child) != true)
                        Read(child, index, depth + 1);
                }
                // childCount is compared with the value read before recursion, so adding or
                // removing a direct child during the walk fails the capture.
                VehiclePreservation.Require(node.childCount == count, "Cart hierarchy changed during capture.");
            }

            Read(root, -1, 0);
            nodes = objects.ToArray();
            return poses.ToArray();
        }

        private static VehiclePreservation.CartTransformValues[] ReadTransforms(VehiclePreservation.Binding binding, UnityEngine.Transform[] nodes)
        {
            // Maps each node's native object pointer to its hierarchy index. Dictionary.Add throws
            // if the same native object appears twice.
            System.Collections.Generic.Dictionary<nint, int> indices = new System.Collections.Generic.Dictionary<nint, int>();
            for (int index = 0; index < nodes.Length; index++)
                indices.Add((nint)((Il2CppObjectBase)nodes[index]).Pointer, index);
            int Index(UnityEngine.Transform node)
            {
                // A null reference maps to -1, meaning unbound. A non-null node outside the
                // captured tree fails the Require.
                if (node is null)
                    return -1;
                int found = -1;
                VehiclePreservation.Require(VehiclePreservation.Live(node) && indices.TryGetValue((nint)((Il2CppObjectBase)node).Pointer, out found), "Cart network transform references an unavailable or external hierarchy.");
                return found;
            }
            Bolt.NetworkTransform[] transforms = VehiclePreservation.CartNetworks(binding.CartState);
            VehiclePreservation.CartTransformValues[] values = new VehiclePreservation.CartTransformValues[transforms.Length];
            for (int index = 0; index < transforms.Length; index++)
            {
                Bolt.NetworkTransform transform = transforms[index];
                // Each network transform must exist and must not be collected. Its clamper must be
                // null or the same native object as Bolt.NetworkTransform.__c.__9__14_0.
                VehiclePreservation.Require(transform is not null && !transform.WasCollected && (transform.Clamper == null || transform.Clamper.Pointer == Bolt.NetworkTransform.__c.__9__14_0?.Pointer), "Missing cart network transform or unsupported transform-clamper callback.");
                Bolt.DoubleBuffer<UnityEngine.Vector3> positions = transform.RenderDoubleBufferPosition;
                Bolt.DoubleBuffer<UnityEngine.Quaternion> rotations = transform.RenderDoubleBufferRotation;
                VehiclePreservation.Require(positions is not null && rotations is not null, "Missing cart network render buffers.");
                int simulate = Index(transform.Simulate);
                int render = Index(transform.Render);
                // A render binding is accepted only when a simulate binding is also present.
                // Simulate alone, or neither, is allowed.
                VehiclePreservation.Require(render < 0 || !(simulate < 0), "Cart render transform has no simulation binding.");
                values[index] = new VehiclePreservation.CartTransformValues(simulate, render, VehiclePreservation.V(positions.Previous), VehiclePreservation.V(positions.Current), VehiclePreservation.Q(rotations.Previous), VehiclePreservation.Q(rotations.Current));
            }
            return values;
        }
    }

    /// <summary>
    /// Positional record holding a cart snapshot with its ids, body, save identity, motion, drive,
    /// seats, network seeds and radio values.
    /// </summary>
    private sealed record CartSnapshotData : System.IEquatable<VehiclePreservation.CartSnapshotData>
    {
        public CartSnapshotData(int Version, ulong OriginalNetworkId, int PrefabId, int StateTypeId, VehicleBodyValues Body, VehicleSaveIdentity Save, System.Numerics.Vector3 Velocity, float Steering, float Power, float[] WheelRpms, float[] AudioParameters, GolfCartDriveValues Drive, CartSeatIdentity[] Seats, VehiclePreservation.CartNetworkSeed[] Transforms, CartRadioValues Radio)
        {
            this.Version = Version;
            this.OriginalNetworkId = OriginalNetworkId;
            this.PrefabId = PrefabId;
            this.StateTypeId = StateTypeId;
            this.Body = Body;
            this.Save = Save;
            this.Velocity = Velocity;
            this.Steering = Steering;
            this.Power = Power;
            this.WheelRpms = WheelRpms;
            this.AudioParameters = AudioParameters;
            this.Drive = Drive;
            this.Seats = Seats;
            this.Transforms = Transforms;
            this.Radio = Radio;
        }

        /// <summary>
        /// Equals compares this value, so only instances of this same record type can be equal.
        /// </summary>
        private System.Type EqualityContract
        {
            get
            {
                return typeof(VehiclePreservation.CartSnapshotData);
            }
        }

        public int Version { get; init; }
        public ulong OriginalNetworkId { get; init; }
        public int PrefabId { get; init; }
        public int StateTypeId { get; init; }
        public VehicleBodyValues Body { get; init; }
        public VehicleSaveIdentity Save { get; init; }
        public System.Numerics.Vector3 Velocity { get; init; }
        public float Steering { get; init; }
        public float Power { get; init; }
        public float[] WheelRpms { get; init; }
        public float[] AudioParameters { get; init; }
        public GolfCartDriveValues Drive { get; init; }
        public CartSeatIdentity[] Seats { get; init; }
        public VehiclePreservation.CartNetworkSeed[] Transforms { get; init; }
        public CartRadioValues Radio { get; init; }

        /// <summary>
        /// Produces "CartSnapshotData { ... }", with the member text written by PrintMembers.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("CartSnapshotData");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Checks stack depth before formatting nested values. The array members go through
        /// Append(object), which writes the array's ToString text, not its elements.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Version = ");
            builder.Append(Version.ToString());
            builder.Append(", OriginalNetworkId = ");
            builder.Append(OriginalNetworkId.ToString());
            builder.Append(", PrefabId = ");
            builder.Append(PrefabId.ToString());
            builder.Append(", StateTypeId = ");
            builder.Append(StateTypeId.ToString());
            builder.Append(", Body = ");
            builder.Append((object)Body);
            builder.Append(", Save = ");
            builder.Append((object)Save);
            builder.Append(", Velocity = ");
            builder.Append(Velocity.ToString());
            builder.Append(", Steering = ");
            builder.Append(Steering.ToString());
            builder.Append(", Power = ");
            builder.Append(Power.ToString());
            builder.Append(", WheelRpms = ");
            builder.Append((object)WheelRpms);
            builder.Append(", AudioParameters = ");
            builder.Append((object)AudioParameters);
            builder.Append(", Drive = ");
            builder.Append((object)Drive);
            builder.Append(", Seats = ");
            builder.Append((object)Seats);
            builder.Append(", Transforms = ");
            builder.Append((object)Transforms);
            builder.Append(", Radio = ");
            builder.Append((object)Radio);
            return true;
        }

        /// <summary>
        /// Combines every member with the same -1521134295 step as Equals uses. The array members
        /// hash by reference.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((((((((((EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Version)) * -1521134295 + EqualityComparer<ulong>.Default.GetHashCode(OriginalNetworkId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(PrefabId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(StateTypeId)) * -1521134295 + EqualityComparer<VehicleBodyValues>.Default.GetHashCode(Body)) * -1521134295 + EqualityComparer<VehicleSaveIdentity>.Default.GetHashCode(Save)) * -1521134295 + EqualityComparer<System.Numerics.Vector3>.Default.GetHashCode(Velocity)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(Steering)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(Power)) * -1521134295 + EqualityComparer<float[]>.Default.GetHashCode(WheelRpms)) * -1521134295 + EqualityComparer<float[]>.Default.GetHashCode(AudioParameters)) * -1521134295 + EqualityComparer<GolfCartDriveValues>.Default.GetHashCode(Drive)) * -1521134295 + EqualityComparer<CartSeatIdentity[]>.Default.GetHashCode(Seats)) * -1521134295 + EqualityComparer<VehiclePreservation.CartNetworkSeed[]>.Default.GetHashCode(Transforms)) * -1521134295 + EqualityComparer<CartRadioValues>.Default.GetHashCode(Radio);
        }

        /// <summary>
        /// The float[] and seat/seed array members compare by reference under EqualityComparer's
        /// default. Two snapshots holding equal but separate arrays are therefore not equal.
        /// </summary>
        public bool Equals(VehiclePreservation.CartSnapshotData other)
        {
            return (object)this == other || (object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(Version, other.Version) && EqualityComparer<ulong>.Default.Equals(OriginalNetworkId, other.OriginalNetworkId) && EqualityComparer<int>.Default.Equals(PrefabId, other.PrefabId) && EqualityComparer<int>.Default.Equals(StateTypeId, other.StateTypeId) && EqualityComparer<VehicleBodyValues>.Default.Equals(Body, other.Body) && EqualityComparer<VehicleSaveIdentity>.Default.Equals(Save, other.Save) && EqualityComparer<System.Numerics.Vector3>.Default.Equals(Velocity, other.Velocity) && EqualityComparer<float>.Default.Equals(Steering, other.Steering) && EqualityComparer<float>.Default.Equals(Power, other.Power) && EqualityComparer<float[]>.Default.Equals(WheelRpms, other.WheelRpms) && EqualityComparer<float[]>.Default.Equals(AudioParameters, other.AudioParameters) && EqualityComparer<GolfCartDriveValues>.Default.Equals(Drive, other.Drive) && EqualityComparer<CartSeatIdentity[]>.Default.Equals(Seats, other.Seats) && EqualityComparer<VehiclePreservation.CartNetworkSeed[]>.Default.Equals(Transforms, other.Transforms) && EqualityComparer<CartRadioValues>.Default.Equals(Radio, other.Radio);
        }

        /// <summary>
        /// A `with` expression copies through here. Array members are shared with the original, not
        /// duplicated.
        /// </summary>
        private CartSnapshotData(VehiclePreservation.CartSnapshotData original)
        {
            Version = original.Version;
            OriginalNetworkId = original.OriginalNetworkId;
            PrefabId = original.PrefabId;
            StateTypeId = original.StateTypeId;
            Body = original.Body;
            Save = original.Save;
            Velocity = original.Velocity;
            Steering = original.Steering;
            Power = original.Power;
            WheelRpms = original.WheelRpms;
            AudioParameters = original.AudioParameters;
            Drive = original.Drive;
            Seats = original.Seats;
            Transforms = original.Transforms;
            Radio = original.Radio;
        }

        /// <summary>
        /// Output order matches the positional constructor, from Version through Radio.
        /// </summary>
        public void Deconstruct(out int Version, out ulong OriginalNetworkId, out int PrefabId, out int StateTypeId, out VehicleBodyValues Body, out VehicleSaveIdentity Save, out System.Numerics.Vector3 Velocity, out float Steering, out float Power, out float[] WheelRpms, out float[] AudioParameters, out GolfCartDriveValues Drive, out CartSeatIdentity[] Seats, out VehiclePreservation.CartNetworkSeed[] Transforms, out CartRadioValues Radio)
        {
            Version = this.Version;
            OriginalNetworkId = this.OriginalNetworkId;
            PrefabId = this.PrefabId;
            StateTypeId = this.StateTypeId;
            Body = this.Body;
            Save = this.Save;
            Velocity = this.Velocity;
            Steering = this.Steering;
            Power = this.Power;
            WheelRpms = this.WheelRpms;
            AudioParameters = this.AudioParameters;
            Drive = this.Drive;
            Seats = this.Seats;
            Transforms = this.Transforms;
            Radio = this.Radio;
        }
    }

    private sealed partial record CartSeedPose : System.IEquatable<VehiclePreservation.CartSeedPose>
    {
        /// <summary>
        /// Backing store for Indices, set by the constructor or an init.
        /// </summary>
        private readonly int[] _indices;

        /// <summary>
        /// Backing store for Names, set by the constructor or an init.
        /// </summary>
        private readonly string[] _names;

        /// <summary>
        /// Position, rotation and scale of the seed pose, set only by the constructor.
        /// </summary>
        private readonly System.Numerics.Vector3 _position;

        private readonly System.Numerics.Quaternion _rotation;

        private readonly System.Numerics.Vector3 _scale;

        public CartSeedPose(int[] Indices, string[] Names, System.Numerics.Vector3 Position, System.Numerics.Quaternion Rotation, System.Numerics.Vector3 Scale)
        {
            this._indices = Indices;
            this._names = Names;
            this._position = Position;
            this._rotation = Rotation;
            this._scale = Scale;
        }

        /// <summary>
        /// Equality between seed poses is limited to this exact record type.
        /// </summary>
        private System.Type EqualityContract
        {
            get
            {
                return typeof(VehiclePreservation.CartSeedPose);
            }
        }

        /// <summary>
        /// Init-only. The stored array reference is returned as is.
        /// </summary>
        public int[] Indices
        {
            get
            {
                return _indices;
            }
            init
            {
                _indices = value;
            }
        }

        /// <summary>
        /// Init-only. The stored array reference is returned as is.
        /// </summary>
        public string[] Names
        {
            get
            {
                return _names;
            }
            init
            {
                _names = value;
            }
        }
    }
}
