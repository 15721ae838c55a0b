/*
 * Checks a game impact-effect prefab for the wood and hard-surface bullet sounds and keeps a
 * snapshot of it for local cloning. TryCapture walks from the impact manager singleton, through
 * its particle definitions, to the one prefab root, then down a fixed chain of named children to
 * the particle object used as Source. It then records every node of that object's graph. IsCurrent
 * repeats the same read and requires every reference and transform value to match the snapshot, so
 * a caller can recheck before each step that depends on it. IsSafeClone applies the same graph
 * rules to an instantiated copy.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Weapon;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Dortelio.Sons.Combat
{
    // Local-only wrapper graph. No Sons material or particle prefab mutation.
    internal sealed class StrictCombatImpactParticlePrefab
    {
        /// <summary>
        /// These route references are kept from capture so that IsCurrent can compare a fresh read
        /// against them by native pointer.
        /// </summary>
        private readonly BallisticImpactSound _sound;
        private readonly ImpactEffectManager _manager;
        private readonly Il2CppReferenceArray<ImpactEffectManager.ParticleTypeDefinition> _definitions;
        private readonly ImpactEffectManager.ParticleTypeDefinition _definition;
        private readonly Il2CppReferenceArray<GameObject> _prefabs;
        private readonly GameObject _root;
        private readonly Transform _rootTransform;
        /// <summary>
        /// Set only on the wood route, where an extra object sits between the prefab root and the
        /// source; null on the hard-surface route.
        /// </summary>
        private readonly Transform _intermediate;
        private readonly ProjectileImpactObject _impact;
        /// <summary>
        /// Snapshot in fixed order: index 0 is the source, followed by one entry per name in the
        /// matching child-name table.
        /// </summary>
        private readonly Node[] _nodes;

        private StrictCombatImpactParticlePrefab(
            BallisticImpactSound sound,
            ImpactEffectManager manager,
            Il2CppReferenceArray<ImpactEffectManager.ParticleTypeDefinition> definitions,
            ImpactEffectManager.ParticleTypeDefinition definition,
            Il2CppReferenceArray<GameObject> prefabs,
            GameObject root,
            Transform rootTransform,
            Transform intermediate,
            ProjectileImpactObject impact,
            Node[] nodes,
            Vector3 scale,
            float maximumDistance)
        {
            _sound = sound;
            _manager = manager;
            _definitions = definitions;
            _definition = definition;
            _prefabs = prefabs;
            _root = root;
            _rootTransform = rootTransform;
            _intermediate = intermediate;
            _impact = impact;
            _nodes = nodes;
            // Source comes from the first node, which TryReadGraph always fills on success.
            Source = nodes[0].Object;
            RootScale = scale;
            MaximumDistance = maximumDistance;
        }

        internal GameObject Source { get; }
        internal Vector3 RootScale { get; }
        internal float MaximumDistance { get; }

        internal static bool TryCapture(
            BallisticImpactSound sound,
            out StrictCombatImpactParticlePrefab capture)
        {
            // The out value is null on every false path. Any exception from the interop layer
            // counts as a failed capture and is not propagated.
            capture = null;
            try
            {
                if (!TryReadRoute(
                        sound,
                        out var manager,
                        out var definitions,
                        out var definition,
                        out var prefabs,
                        out var root,
                        out var rootTransform,
                        out var intermediate,
                        out var impact,
                        out var source,
                        out var scale,
                        out var distance) ||
                    !TryReadGraph(source, sound, false, out var nodes))
                {
                    return false;
                }

                var graph = new StrictCombatImpactParticlePrefab(
                    sound,
                    manager,
                    definitions,
                    definition,
                    prefabs,
                    root,
                    rootTransform,
                    intermediate,
                    impact,
                    nodes,
                    scale,
                    distance);
                // A second full read right after construction; the capture is handed out only if
                // both reads agree, so a prefab that changes between them is rejected.
                if (!graph.IsCurrent())
                {
                    return false;
                }

                capture = graph;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal bool IsCurrent()
        {
            try
            {
                // Re-reads the route from the stored sound and compares each reference by pointer.
                // The root scale and maximum distance must be bit-equal floats, with no tolerance.
                if (!TryReadRoute(_sound, out var manager, out var definitions,
                        out var definition, out var prefabs, out var root,
                        out var rootTransform, out var intermediate, out var impact,
                        out var source, out var scale, out var distance) ||
                    !Same(_manager, manager) ||
                    !Same(_definitions, definitions) ||
                    !Same(_definition, definition) ||
                    !Same(_prefabs, prefabs) ||
                    !Same(_root, root) ||
                    !Same(_rootTransform, rootTransform) ||
                    !Same(_impact, impact) ||
                    !Same(Source, source) ||
                    (_intermediate is null) != (intermediate is null) ||
                    _intermediate is not null && !Same(_intermediate, intermediate) ||
                    !Exact(scale, RootScale) || distance != MaximumDistance ||
                    !TryReadGraph(source, _sound, false, out var nodes))
                {
                    return false;
                }

                return Matches(nodes);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies only the structural rules of TryReadGraph, not identity with the snapshot,
        /// because every object in a clone is new.
        /// </summary>
        internal bool IsSafeClone(GameObject clone)
        {
            try
            {
                return TryReadGraph(clone, _sound, true, out _);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool Matches(Node[] nodes)
        {
            // Nodes are compared index by index. This relies on TryReadGraph storing them in the
            // order of the name table rather than hierarchy order.
            if (nodes.Length != _nodes.Length) return false;
            for (var index = 0; index < nodes.Length; index++)
            {
                var first = _nodes[index];
                var second = nodes[index];
                if (!Same(first.Object, second.Object) ||
                    !Same(first.Transform, second.Transform) ||
                    !Same(first.Particles, second.Particles) ||
                    !Same(first.Renderer, second.Renderer) ||
                    !Same(first.Material, second.Material) ||
                    (first.Mesh is null) != (second.Mesh is null) ||
                    first.Mesh is not null && !Same(first.Mesh, second.Mesh) ||
                    !Exact(first.Position, second.Position) ||
                    !Exact(first.Scale, second.Scale) ||
                    !Exact(first.Rotation, second.Rotation))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the path from a sound to its source object and fails at the first value outside
        /// the expected shape. All outputs are reset first, so a false result never leaves values
        /// from a partial read.
        /// </summary>
        private static bool TryReadRoute(
            BallisticImpactSound sound,
            out ImpactEffectManager manager,
            out Il2CppReferenceArray<ImpactEffectManager.ParticleTypeDefinition> definitions,
            out ImpactEffectManager.ParticleTypeDefinition definition,
            out Il2CppReferenceArray<GameObject> prefabs,
            out GameObject root,
            out Transform rootTransform,
            out Transform intermediate,
            out ProjectileImpactObject impact,
            out GameObject source,
            out Vector3 scale,
            out float distance)
        {
            manager = null;
            definitions = null;
            definition = null;
            prefabs = null;
            root = null;
            rootTransform = null;
            intermediate = null;
            impact = null;
            source = null;
            scale = default;
            distance = 0;

            bool wood;
            // Only these two sounds are supported; any other sound returns false before the
            // manager is touched.
            if (sound == BallisticImpactSound.Wood)
            {
                wood = true;
            }
            else if (sound == BallisticImpactSound.HardSurface)
            {
                wood = false;
            }
            else
            {
                return false;
            }

            // The same number is compared with both the definition type and the impact object's
            // replication type, so both must line up with the chosen sound.
            var type = wood ? 5 : 9;
            manager = ImpactEffectManager._instance;
            if (!Live(manager)) return false;
            distance = manager._maxActiveDistance;
            definitions = manager._particleTypeDefinitions;
            // The active distance must be finite and within (0, 100], and the definition table
            // must hold 1 to 32 entries.
            if (!float.IsFinite(distance) || distance <= 0 || distance > 100 ||
                !Live(definitions) || definitions.Length == 0 || definitions.Length > 32)
            {
                return false;
            }

            // Every entry must be live, including entries of other types. Exactly one entry may
            // carry the chosen type; a second match fails the read.
            for (var index = 0; index < definitions.Length; index++)
            {
                var item = definitions[index];
                if (!Live(item)) return false;
                if ((int)item._type != type)
                {
                    continue;
                }

                if (definition != null) return false;
                definition = item;
            }

            if (!Live(definition)) return false;
            prefabs = definition._prefabs;
            // The definition must list exactly one prefab, which becomes the root and must carry
            // the expected name.
            if (!Live(prefabs) || prefabs.Length != 1) return false;
            root = prefabs[0];
            if (!Live(root) || !Name(root, wood ? "HitWood" : "HitHardSurface")) return false;
            rootTransform = root.transform;
            impact = root.GetComponent<ProjectileImpactObject>();
            // The root's impact component must be enabled and must not align to velocity. It must
            // also name the expected audio event under an ordinal comparison.
            if (!Live(rootTransform) || !Live(impact) || !impact.enabled ||
                impact._alignToVelocity || (int)impact._impactReplicationType != type ||
                !string.Equals(impact._impactAudioEvent,
                    wood
                        ? "event:/SotF Events/Combat/Bullets/bullet_dirt_impact"
                        : "event:/SotF Events/Combat/Bullets/bullet_impact_generic",
                    StringComparison.Ordinal))
            {
                return false;
            }

            // Each scale axis must be finite and within (0, 4]. TryPresent later copies this value
            // onto its locally created root.
            scale = rootTransform.localScale;
            if (!PositiveScale(scale))
            {
                return false;
            }

            // The root must have a single child. For wood, that child is an intermediate with
            // identity local position, rotation and scale, and its single child is the source. For
            // hard surface, the first child is the source itself.
            var current = OnlyChild(rootTransform, wood ? "WoodProjectileImpactA" : "SparksImpact");
            if (!Live(current)) return false;
            if (wood)
            {
                intermediate = current;
                if (!Exact(current.localPosition, Vector3.zero) ||
                    !Exact(current.localRotation, Quaternion.identity) ||
                    !Exact(current.localScale, Vector3.one))
                {
                    return false;
                }

                current = OnlyChild(current, "SplintersA");
            }

            if (!Live(current)) return false;
            source = current.gameObject;
            return Live(source);
        }

        /// <summary>
        /// Builds the node array for a source: wood gives four nodes and hard surface three, the
        /// source plus one per name. When clone is true, the source may also carry the "(Clone)"
        /// suffix that Unity's Instantiate appends.
        /// </summary>
        private static bool TryReadGraph(
            GameObject source,
            BallisticImpactSound sound,
            bool clone,
            out Node[] nodes)
        {
            nodes = null;
            var wood = sound == BallisticImpactSound.Wood;
            var rootName = wood ? "SplintersA" : "SparksImpact";
            // Because && binds tighter than ||, the read fails when the object is not live, or
            // when its name differs and the clone suffix is either not allowed or also absent.
            if (!Live(source) || !Name(source, rootName) && (!clone || !Name(source, rootName + "(Clone)")))
            {
                return false;
            }

            var names = wood ? WoodChildNames : HardSurfaceChildNames;
            // Reading the source with names.Length as its required child count fixes its number of
            // children, which keeps every GetChild index below in range.
            if (!TryReadNode(source, names.Length, out var root))
            {
                return false;
            }

            nodes = new Node[names.Length + 1];
            nodes[0] = root;
            // Each name is searched across all children and must match exactly one of them. Every
            // child visited must be live and parented to the source.
            for (var index = 0; index < names.Length; index++)
            {
                Transform child = null;
                for (var current = 0; current < names.Length; current++)
                {
                    var transform = root.Transform.GetChild(current);
                    if (!Live(transform) || !Live(transform.gameObject) ||
                        !Same(transform.parent, root.Transform))
                    {
                        return false;
                    }

                    if (!Name(transform.gameObject, names[index])) continue;
                    if (child != null) return false;
                    child = transform;
                }

                // Children must be leaves that pass the node rules, and no object may appear twice
                // in the array.
                if (!Live(child) || !TryReadNode(child.gameObject, 0, out var node)) return false;
                for (var previous = 0; previous <= index; previous++)
                {
                    if (Same(nodes[previous].Object, node.Object)) return false;
                }

                nodes[index + 1] = node;
            }

            return true;
        }

        /// <summary>
        /// Accepts an active object with the given child count whose components are exactly one
        /// Transform, one ParticleSystem and one ParticleSystemRenderer. It records their
        /// references and the object's local transform values.
        /// </summary>
        private static bool TryReadNode(GameObject target, int children, out Node node)
        {
            node = null;
            if (!Live(target) || !target.activeSelf)
            {
                return false;
            }

            var components = target.GetComponents<Component>();
            if (!Live(components) || components.Length != 3)
            {
                return false;
            }

            Transform transform = null;
            ParticleSystem particles = null;
            ParticleSystemRenderer renderer = null;
            foreach (var component in components)
            {
                if (!Live(component) || !Same(component.gameObject, target))
                {
                    return false;
                }

                // Components are matched by their IL2CPP type full name, so any other type,
                // subclasses included, fails the read, and so does a repeated type.
                switch (component.GetIl2CppType().FullName)
                {
                    case "UnityEngine.Transform":
                        if (transform != null) return false;
                        transform = component.TryCast<Transform>();
                        break;
                    case "UnityEngine.ParticleSystem":
                        if (particles != null) return false;
                        particles = component.TryCast<ParticleSystem>();
                        break;
                    case "UnityEngine.ParticleSystemRenderer":
                        if (renderer != null) return false;
                        renderer = component.TryCast<ParticleSystemRenderer>();
                        break;
                    default:
                        return false;
                }
            }

            if (!Live(transform) || !Live(particles) || !Live(renderer) ||
                transform.childCount != children ||
                !StrictCombatParticleEffects.TryReadImpactSafety(particles, out var safe) || !safe)
            {
                return false;
            }

            // Main module limits are exactly 1000 max particles, a finite duration in (0, 5.01]
            // seconds, no start delay, normal simulation speed, and play on awake, so a clone
            // starts emitting when it becomes active.
            var main = particles.main;
            var duration = main.duration;
            if (main.maxParticles != 1000 || !float.IsFinite(duration) ||
                duration <= 0 || duration > 5.01f ||
                main.startDelayMultiplier != 0 || main.simulationSpeed != 1 || !main.playOnAwake)
            {
                return false;
            }

            // Exactly one shared material is required. A mesh is read and required only when the
            // renderer draws meshes; otherwise it stays null.
            var materials = renderer.sharedMaterials;
            if (!Live(materials) || materials.Length != 1 || !Live(materials[0]))
            {
                return false;
            }

            Mesh mesh = null;
            if (renderer.renderMode == ParticleSystemRenderMode.Mesh)
            {
                mesh = renderer.mesh;
                if (!Live(mesh)) return false;
            }

            // Local transform values are stored so that Matches can detect any later change, and
            // they must all be finite.
            var position = transform.localPosition;
            var localScale = transform.localScale;
            var rotation = transform.localRotation;
            if (!Finite(position) || !Finite(localScale) ||
                !float.IsFinite(rotation.x) || !float.IsFinite(rotation.y) ||
                !float.IsFinite(rotation.z) || !float.IsFinite(rotation.w))
            {
                return false;
            }

            node = new Node
            {
                Object = target,
                Transform = transform,
                Particles = particles,
                Renderer = renderer,
                Material = materials[0],
                Mesh = mesh,
                Position = position,
                Scale = localScale,
                Rotation = rotation
            };
            return true;
        }

        /// <summary>
        /// Returns the parent's single child only when that child is live, truly parented to it and
        /// carries the given name; otherwise it returns null, which callers test with Live.
        /// </summary>
        private static Transform OnlyChild(Transform parent, string name)
        {
            if (!Live(parent) || parent.childCount != 1) return null;
            var value = parent.GetChild(0);
            if (!Live(value) || !Live(value.gameObject) ||
                !Same(value.parent, parent) || !Name(value.gameObject, name))
            {
                return null;
            }

            return value;
        }

        private static bool Name(GameObject target, string name)
        {
            return string.Equals(target.name, name, StringComparison.Ordinal);
        }

        /// <summary>
        /// A wrapper counts as live when it is non-null, not collected, and holds a non-zero native
        /// pointer.
        /// </summary>
        private static bool Live(Il2CppObjectBase value)
        {
            return value != null && !value.WasCollected && value.Pointer != IntPtr.Zero;
        }

        /// <summary>
        /// Unity objects also need Unity's bool conversion to be true, which turns false once the
        /// native object is destroyed.
        /// </summary>
        private static bool Live(Object value)
        {
            return Live((Il2CppObjectBase)value) && value;
        }

        /// <summary>
        /// Identity is decided by native pointer, and two dead references are never the same.
        /// </summary>
        private static bool Same(Il2CppObjectBase first, Il2CppObjectBase second)
        {
            return Live(first) && Live(second) && first.Pointer == second.Pointer;
        }

        private static bool Same(Object first, Object second)
        {
            return Live(first) && Live(second) && first.Pointer == second.Pointer;
        }

        private static bool Finite(Vector3 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }

        /// <summary>
        /// Each axis must be finite and within (0, 4]; a zero or negative axis fails.
        /// </summary>
        private static bool PositiveScale(Vector3 value)
        {
            return Finite(value) && value.x > 0 && value.x <= 4 &&
                value.y > 0 && value.y <= 4 && value.z > 0 && value.z <= 4;
        }

        /// <summary>
        /// Component-wise float equality with no tolerance, so any change, however small, counts as
        /// a difference.
        /// </summary>
        private static bool Exact(Vector3 first, Vector3 second)
        {
            return first.x == second.x && first.y == second.y && first.z == second.z;
        }

        private static bool Exact(Quaternion first, Quaternion second)
        {
            return first.x == second.x && first.y == second.y &&
                first.z == second.z && first.w == second.w;
        }

        /// <summary>
        /// Child names in the order the node array stores them. Their count also fixes the source's
        /// required child count.
        /// </summary>
        private static readonly string[] WoodChildNames = { "SmokeA", "SmokeC", "ChipsA" };
        private static readonly string[] HardSurfaceChildNames =
        {
            "ShardsImpact", "GrenadeExplosionSmokeA"
        };

        /// <summary>
        /// Snapshot of one graph object: references for identity checks, plus local position, scale
        /// and rotation for exact comparison.
        /// </summary>
        private sealed class Node
        {
            internal GameObject Object;
            internal Transform Transform;
            internal ParticleSystem Particles;
            internal ParticleSystemRenderer Renderer;
            internal Material Material;
            internal Mesh Mesh;
            internal Vector3 Position;
            internal Vector3 Scale;
            internal Quaternion Rotation;
        }
    }
}
