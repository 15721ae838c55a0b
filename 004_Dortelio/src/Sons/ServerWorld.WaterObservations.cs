/*
 * Captures snapshots of live game state and later checks whether each snapshot still matches the
 * objects it was read from. The snapshots cover a collider's overlap candidate, a remote player's
 * waterline, the ocean's Gerstner wave inputs and a selected terrain. Capture records the objects
 * read, plus their native pointers, instance IDs and float bit patterns. IsCurrent then re-reads
 * the live objects and requires exact equality. The player and ocean observations are tied to a
 * WorldRecordContext and frame. Their validation calls CollisionContextCurrent before and after
 * the comparisons, so a snapshot taken for one context or frame reports stale in another.
 */
using System;
using System.Numerics;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UdpKit;
using UnityEngine;
using Sons.Gameplay.DayCycle;
using Sons.Gameplay.GameSetup;
using Sons.Multiplayer;
using Sons.Multiplayer.Client;
using Sons.Save;
using Sons.Weather;
using Sons.Events;
using Sons.Wind;
using Crest;
using System.Collections.Concurrent;
using Sons.Areas;
using Sons.Atmosphere;
using Sons.Environment;
using Sons.Physics;
using Sons.Ai;
using RedLoader;
using Vector3 = System.Numerics.Vector3;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    private sealed partial class CollisionOverlapObservation
    {
        /// <summary>
        /// True only when the collider is the same instance with the same layer and trigger flag,
        /// its world bounds are unchanged, and its collision ancestor and attachment match what
        /// Snapshot recorded.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!LiveCollider(_collider) ||
                _collider.GetInstanceID() != Snapshot.ColliderInstanceId ||
                _collider.gameObject.layer != Snapshot.ColliderLayer ||
                _collider.isTrigger != Snapshot.IsTrigger)
            {
                return false;
            }

            // Unity bounds are converted to System.Numerics vectors because Snapshot stores them
            // that way. Vector3.Equals is exact per component, so any movement or resize, however
            // small, makes the snapshot stale.
            var bounds = _collider.bounds;
            if (!Snapshot.BoundsCenter.Equals(new Vector3(bounds.center.x, bounds.center.y, bounds.center.z)) ||
                !Snapshot.BoundsExtents.Equals(new Vector3(bounds.extents.x, bounds.extents.y, bounds.extents.z)))
            {
                return false;
            }

            var currentCandidate = CollisionAncestor(_collider);
            // A snapshot taken with no candidate stays current only while the collider still has
            // no live, attached ancestor. An ancestor that has appeared or attached since then
            // invalidates it.
            if (_candidate == null)
            {
                return currentCandidate == null ||
                    currentCandidate.WasCollected ||
                    !currentCandidate ||
                    !currentCandidate.isAttached;
            }

            // With a captured candidate, the current ancestor must be the same native object
            // (compared by pointer), still attached, and the captured attachment must still be
            // held.
            if (currentCandidate == null ||
                currentCandidate.WasCollected ||
                !currentCandidate ||
                !currentCandidate.isAttached ||
                _candidate.WasCollected ||
                !_candidate ||
                currentCandidate.Pointer != _candidate.Pointer ||
                _attachment == null ||
                _attachment.WasCollected)
            {
                return false;
            }

            // The attachment is compared by native pointer, and the candidate's packed network id
            // against the recorded one. The `?? 0UL` only keeps the comparison valid when nothing
            // was recorded, and the HasValue test then rejects that case. For example, a recorded
            // null with a packed value of 0 passes the equality but returns false.
            var currentAttachment = currentCandidate._entity;
            return currentAttachment != null &&
                !currentAttachment.WasCollected &&
                currentAttachment.Pointer == _attachment.Pointer &&
                currentCandidate.networkId.PackedValue == (Snapshot.CandidateNetworkId ?? 0UL) &&
                Snapshot.CandidateNetworkId.HasValue;
        }
    }

    /// <summary>
    /// Records, for a remote player, the chain of components from the remote setup to the root
    /// BoltEntity, plus a waterline point whose Y is the root height plus the animator control's
    /// under-water offset.
    /// </summary>
    internal sealed class PlayerWaterlineObservation
    {
        /// <summary>
        /// Caps how many CoopPlayerRemoteSetup components TryLookup scans. A player hierarchy with
        /// more than this reports LimitReached.
        /// </summary>
        private const int MaximumSetups = 32;
        private readonly Component[] _chain;
        /// <summary>
        /// Parallel to _chain: entry i holds chain[i]'s native pointer at construction, so a later
        /// lookup that returns a replaced object at the same slot is detected.
        /// </summary>
        private readonly IntPtr[] _pointers;
        private readonly int[] _instanceIds;
        /// <summary>
        /// Bit pattern of the offset, compared exactly in IsCurrent; unlike ==, it also tells 0
        /// from -0.
        /// </summary>
        private readonly int _offsetBits;
        private PlayerWaterlineObservation(
            PlayerHandle binding,
            WorldRecordContext world,
            int frame,
            Component[] chain,
            Vector3 rootPosition,
            float offset,
            Vector3 position,
            bool enabled)
        {
            Binding = binding;
            World = world;
            Frame = frame;
            _chain = chain;
            _pointers = new IntPtr[chain.Length];
            _instanceIds = new int[chain.Length];
            for (var index = 0; index < chain.Length; index++)
            {
                _pointers[index] = chain[index].Pointer;
                _instanceIds[index] = chain[index].GetInstanceID();
            }

            RootPosition = rootPosition;
            VerticalOffset = offset;
            _offsetBits = BitConverter.SingleToInt32Bits(offset);
            Position = position;
            ControllerEnabled = enabled;
        }

        internal PlayerHandle Binding { get; }
        internal WorldRecordContext World { get; }
        internal int Frame { get; }
        internal Vector3 RootPosition { get; }
        internal float VerticalOffset { get; }
        internal Vector3 Position { get; }
        internal bool ControllerEnabled { get; }

        /// <summary>
        /// Each failing return carries the status set before that stage. BindingChanged covers
        /// attachment mismatch; UnsupportedProfile covers the local player, ambiguous or inactive
        /// components and broken links. LimitReached, PlayerMismatch and InvalidQuery cover their
        /// own stages, and Success is set only when an observation is built.
        /// </summary>
        internal static bool TryLookup(
            PlayerHandle binding,
            WorldRecordContext world,
            int frame,
            out PlayerWaterlineObservation observation,
            out CollisionReadStatus status)
        {
            observation = null;
            status = CollisionReadStatus.BindingChanged;
            if (!MatchesPlayerAttachment(binding, binding.Player))
            {
                return false;
            }

            status = CollisionReadStatus.UnsupportedProfile;
            if (binding.IsLocalPlayer)
            {
                return false;
            }

            // Inactive setups are included, and any non-live entry aborts the whole lookup rather
            // than being skipped.
            var setups = binding.Player.GetComponentsInChildren<CoopPlayerRemoteSetup>(true);
            if (setups == null || setups.WasCollected)
            {
                return false;
            }

            if (setups.Length > MaximumSetups)
            {
                status = CollisionReadStatus.LimitReached;
                return false;
            }

            CoopPlayerRemoteSetup setup = null;
            // Exactly one setup may belong to this binding. A second match returns false as
            // ambiguous, and no match leaves setup null for Active to check.
            for (var index = 0; index < setups.Length; index++)
            {
                var candidate = setups[index];
                if (!LiveBallisticObject(candidate))
                {
                    return false;
                }

                if (!MatchesPlayerAttachment(binding, candidate._entity))
                {
                    continue;
                }

                if (setup != null)
                {
                    return false;
                }

                setup = candidate;
            }

            if (!Active(setup))
            {
                return false;
            }

            var animator = setup._playerAnimator;
            if (!Active(animator))
            {
                return false;
            }

            // The animator's GameObject must carry exactly one PlayerAnimatorControl, and that
            // control must point back to the same animator; zero or several controls fail.
            var animatorControls = animator.gameObject.GetComponents<PlayerAnimatorControl>();
            if (animatorControls == null || animatorControls.WasCollected || animatorControls.Length != 1)
            {
                return false;
            }

            var animatorControl = animatorControls[0];
            if (!Active(animatorControl) || !SameBallisticObject(animatorControl._animator, animator))
            {
                return false;
            }

            // Cross-links are checked both ways: the control's cached _transform must be its own
            // transform, and rootTr must be that transform's hierarchy root.
            var animatorTransform = animatorControl._transform;
            var root = animatorControl.rootTr;
            if (!Active(animatorTransform) ||
                !Active(root) ||
                !SameBallisticObject(animatorTransform, animatorControl.transform) ||
                !SameBallisticObject(root, animatorTransform.root))
            {
                return false;
            }

            // The root must hold the player's own BoltEntity, which is reported as PlayerMismatch
            // rather than UnsupportedProfile.
            var rootEntity = root.GetComponent<BoltEntity>();
            if (!Active(rootEntity) || !MatchesPlayerAttachment(binding, rootEntity))
            {
                status = CollisionReadStatus.PlayerMismatch;
                return false;
            }

            // For example, root y = 10 and offset = -1.5 give waterline 8.5 and Position (x, 8.5,
            // z). The sum is checked separately because two large finite floats can add to
            // infinity.
            var rootPosition = root.position;
            var offset = animatorControl._underWaterOffset;
            var waterline = rootPosition.y + offset;
            if (!Finite(rootPosition) || !float.IsFinite(offset) || !float.IsFinite(waterline))
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }

            // The order of this chain is fixed: IsCurrent compares it index by index against a
            // fresh lookup, so both must build it the same way.
            var chain = new Component[]
            {
                setup,
                animator,
                animatorControl,
                animatorTransform,
                root,
                rootEntity
            };
            observation = new PlayerWaterlineObservation(
                binding,
                world,
                frame,
                chain,
                new Vector3(rootPosition.x, rootPosition.y, rootPosition.z),
                offset,
                new Vector3(rootPosition.x, waterline, rootPosition.z),
                animatorControl.enabled);
            status = CollisionReadStatus.Success;
            return true;
        }

        /// <summary>
        /// Reruns TryLookup in full and compares the fresh result link by link and value by value
        /// with this snapshot. The context and binding are checked again after the comparisons, so
        /// success requires them to hold at both ends of the read.
        /// </summary>
        internal bool IsCurrent(out CollisionReadStatus status)
        {
            status = CollisionReadStatus.StaleHit;
            if (!CollisionContextCurrent(World, Frame))
            {
                return false;
            }

            if (!TryValidatePlayerBinding(Binding, out var bindingStatus))
            {
                return CollisionBindingFailed(bindingStatus, out status);
            }

            // On failure, the status from the fresh lookup is passed out unchanged.
            if (!TryLookup(Binding, World, Frame, out var current, out status))
            {
                return false;
            }

            status = CollisionReadStatus.HitChanged;
            // Each link must still be active and the same object as the fresh lookup's link at
            // that index, with the same pointer and instance ID as recorded. Any difference
            // reports HitChanged.
            for (var index = 0; index < _chain.Length; index++)
            {
                if (!Active(_chain[index]) ||
                    !SameBallisticObject(_chain[index], current._chain[index]) ||
                    _chain[index].Pointer != _pointers[index] ||
                    current._pointers[index] != _pointers[index] ||
                    _chain[index].GetInstanceID() != _instanceIds[index] ||
                    current._instanceIds[index] != _instanceIds[index])
                {
                    return false;
                }
            }

            // The offset is compared by bits, and both positions with exact Vector3 equality; a
            // toggled controller enabled flag also counts as a change.
            if (_offsetBits != current._offsetBits ||
                !RootPosition.Equals(current.RootPosition) ||
                !Position.Equals(current.Position) ||
                ControllerEnabled != current.ControllerEnabled)
            {
                return false;
            }

            if (!TryValidatePlayerBinding(Binding, out var finalBindingStatus))
            {
                return CollisionBindingFailed(finalBindingStatus, out status);
            }

            if (!CollisionContextCurrent(World, Frame))
            {
                status = CollisionReadStatus.StaleHit;
                return false;
            }

            status = CollisionReadStatus.Success;
            return true;
        }

        /// <summary>
        /// Requires a live component with a non-zero native pointer whose GameObject is also live
        /// and active in the hierarchy.
        /// </summary>
        private static bool Active(Component component)
        {
            if (!LiveBallisticObject(component) || component.Pointer == IntPtr.Zero)
            {
                return false;
            }

            var gameObject = component.gameObject;
            return LiveBallisticObject(gameObject) && gameObject.activeInHierarchy;
        }
    }

    /// <summary>
    /// Captures the inputs of the ocean's Gerstner wave provider. These are the renderer, its root,
    /// the spectrum, the four parallel wave arrays, the time source, the current time and the sea
    /// level taken from the root's Y. IsCurrent confirms that none of them has been replaced or
    /// changed.
    /// </summary>
    internal sealed class OceanHeightObservation
    {
        private readonly OceanRenderer _ocean;
        private readonly Transform _root;
        private readonly OceanWaveSpectrum _spectrum;
        /// <summary>
        /// The arrays are held as references. Their identity is checked later by pointer and
        /// length, and their element values are only re-validated by ValidWaves.
        /// </summary>
        private readonly Il2CppStructArray<float> _wavelengths;
        private readonly Il2CppStructArray<float> _amplitudes;
        private readonly Il2CppStructArray<float> _angles;
        private readonly Il2CppStructArray<float> _phases;
        private readonly int _oceanId;
        private readonly int _providerId;
        private readonly int _rootId;
        private readonly int _gravityBits;
        private readonly int _timeBits;
        private readonly int _seaLevelBits;
        /// <summary>
        /// Native pointer of whichever time provider object was in use at capture, either the
        /// custom one or the default.
        /// </summary>
        private readonly IntPtr _timeProvider;

        private OceanHeightObservation(
            WorldRecordContext world,
            int frame,
            OceanRenderer ocean,
            ShapeGerstnerBatched provider,
            Transform root,
            OceanWaveSpectrum spectrum,
            Il2CppStructArray<float> wavelengths,
            Il2CppStructArray<float> amplitudes,
            Il2CppStructArray<float> angles,
            Il2CppStructArray<float> phases,
            IntPtr timeProvider,
            float time,
            float seaLevel)
        {
            World = world;
            Frame = frame;
            _ocean = ocean;
            Provider = provider;
            _root = root;
            _spectrum = spectrum;
            _wavelengths = wavelengths;
            _amplitudes = amplitudes;
            _angles = angles;
            _phases = phases;
            _oceanId = ocean.GetInstanceID();
            _providerId = provider.GetInstanceID();
            _rootId = root.GetInstanceID();
            _gravityBits = BitConverter.SingleToInt32Bits(spectrum._gravityScale);
            _timeProvider = timeProvider;
            SampleTime = time;
            SeaLevel = seaLevel;
            _timeBits = BitConverter.SingleToInt32Bits(time);
            _seaLevelBits = BitConverter.SingleToInt32Bits(seaLevel);
        }

        internal WorldRecordContext World { get; }
        internal int Frame { get; }
        internal ShapeGerstnerBatched Provider { get; }
        internal float SampleTime { get; }
        internal float SeaLevel { get; }

        /// <summary>
        /// Reads the ocean singleton and requires its collision provider to be exactly
        /// ShapeGerstnerBatched with valid wave data and a time source. The constructed observation
        /// is checked at once with IsCurrent. The observation is assigned even when that final
        /// check returns false, so only the return value signals success.
        /// </summary>
        internal static bool TryCapture(WorldRecordContext world, int frame, out OceanHeightObservation observation)
        {
            observation = null;
            var ocean = OceanRenderer._Instance_k__BackingField;
            if (!LiveBallisticObject(ocean) || !ocean.isActiveAndEnabled)
            {
                return false;
            }

            var provider = ocean._CollisionProvider_k__BackingField;
            if (!ExactGerstner(provider))
            {
                return false;
            }

            // ExactGerstner has already matched the native class exactly, so this cast only gives
            // typed access; a subclass would have been rejected before this point.
            var gerstner = provider.TryCast<ShapeGerstnerBatched>();
            var root = ocean.Root;
            if (!LiveBallisticObject(gerstner) || !gerstner.isActiveAndEnabled || !LiveBallisticObject(root))
            {
                return false;
            }

            var spectrum = gerstner._spectrum;
            var wavelengths = gerstner._wavelengths;
            var amplitudes = gerstner._amplitudes;
            var angles = gerstner._angleDegs;
            var phases = gerstner._phases;
            if (!ValidWaves(spectrum, wavelengths, amplitudes, angles, phases) ||
                !TryGetTimeProvider(ocean, out var timeProvider))
            {
                return false;
            }

            var time = ocean.CurrentTime;
            var seaLevel = root.position.y;
            if (!float.IsFinite(time) || !float.IsFinite(seaLevel))
            {
                return false;
            }

            observation = new OceanHeightObservation(
                world,
                frame,
                ocean,
                gerstner,
                root,
                spectrum,
                wavelengths,
                amplitudes,
                angles,
                phases,
                timeProvider,
                time,
                seaLevel);
            return observation.IsCurrent();
        }

        internal bool IsCurrent()
        {
            // Each captured object must still be the live singleton, provider, root and spectrum
            // in use, with unchanged instance IDs.
            if (!CollisionContextCurrent(World, Frame) ||
                !SameBallisticObject(_ocean, OceanRenderer._Instance_k__BackingField) ||
                !_ocean.isActiveAndEnabled ||
                _ocean.GetInstanceID() != _oceanId ||
                !LiveBallisticObject(Provider) ||
                !Provider.isActiveAndEnabled ||
                Provider.GetInstanceID() != _providerId ||
                !SameBallisticObject(_root, _ocean.Root) ||
                _root.GetInstanceID() != _rootId ||
                !SameBallisticObject(_spectrum, Provider._spectrum))
            {
                return false;
            }

            // The provider is re-read from the ocean rather than trusted from Provider, so a
            // swapped collision provider is caught by the pointer comparison.
            var currentProvider = _ocean._CollisionProvider_k__BackingField;
            // Time and sea level are compared by bit pattern, so any change in CurrentTime or in
            // the root's height makes the observation stale.
            if (!ExactGerstner(currentProvider) ||
                currentProvider.Pointer != Provider.Pointer ||
                !SameArray(_wavelengths, Provider._wavelengths) ||
                !SameArray(_amplitudes, Provider._amplitudes) ||
                !SameArray(_angles, Provider._angleDegs) ||
                !SameArray(_phases, Provider._phases) ||
                !ValidWaves(_spectrum, _wavelengths, _amplitudes, _angles, _phases) ||
                BitConverter.SingleToInt32Bits(_spectrum._gravityScale) != _gravityBits ||
                !TryGetTimeProvider(_ocean, out var timeProvider) ||
                timeProvider != _timeProvider ||
                BitConverter.SingleToInt32Bits(_ocean.CurrentTime) != _timeBits ||
                BitConverter.SingleToInt32Bits(_root.position.y) != _seaLevelBits)
            {
                return false;
            }

            return CollisionContextCurrent(World, Frame);
        }

        /// <summary>
        /// Compares the object's IL2CPP native class pointer with ShapeGerstnerBatched's, which
        /// accepts that exact class and not a derived one.
        /// </summary>
        private static bool ExactGerstner(ICollProvider provider)
        {
            return provider != null &&
                !provider.WasCollected &&
                IL2CPP.il2cpp_object_get_class(provider.Pointer) ==
                Il2CppClassPointerStore<ShapeGerstnerBatched>.NativeClassPtr;
        }

        /// <summary>
        /// Prefers _timeProvider when it is live and otherwise falls back to _timeProviderDefault.
        /// Returns false if the chosen object is null, collected or has a zero pointer.
        /// </summary>
        private static bool TryGetTimeProvider(OceanRenderer ocean, out IntPtr pointer)
        {
            pointer = 0;
            var provider = LiveBallisticObject(ocean._timeProvider)
                ? (Il2CppObjectBase)ocean._timeProvider
                : ocean._timeProviderDefault;
            if (provider == null || provider.WasCollected)
            {
                return false;
            }

            pointer = provider.Pointer;
            return (nuint)pointer > 0U;
        }

        /// <summary>
        /// Two arrays count as the same when both are live and share one native pointer and length;
        /// their contents are not compared.
        /// </summary>
        private static bool SameArray(Il2CppStructArray<float> first, Il2CppStructArray<float> second)
        {
            return first != null &&
                second != null &&
                !first.WasCollected &&
                !second.WasCollected &&
                first.Pointer == second.Pointer &&
                first.Length == second.Length;
        }

        /// <summary>
        /// Requires a live spectrum with a finite, non-negative gravity scale and four live arrays
        /// of equal length, with that length between 1 and MaximumOceanWaveComponents. The
        /// amplitudes' length sets the count: amplitudes of length 4 with phases of length 3 fail.
        /// </summary>
        private static bool ValidWaves(
            OceanWaveSpectrum spectrum,
            Il2CppStructArray<float> wavelengths,
            Il2CppStructArray<float> amplitudes,
            Il2CppStructArray<float> angles,
            Il2CppStructArray<float> phases)
        {
            if (!LiveBallisticObject(spectrum) ||
                !float.IsFinite(spectrum._gravityScale) ||
                spectrum._gravityScale < 0f ||
                wavelengths == null ||
                wavelengths.WasCollected ||
                amplitudes == null ||
                amplitudes.WasCollected ||
                angles == null ||
                angles.WasCollected ||
                phases == null ||
                phases.WasCollected)
            {
                return false;
            }

            var count = amplitudes.Length;
            if (count <= 0 ||
                count > MaximumOceanWaveComponents ||
                wavelengths.Length != count ||
                angles.Length != count ||
                phases.Length != count)
            {
                return false;
            }

            for (var index = 0; index < count; index++)
            {
                // Each wavelength must be finite and strictly positive, while amplitudes, angles
                // and phases need only be finite, so zero or negative values pass for those.
                if (!float.IsFinite(wavelengths[index]) ||
                    wavelengths[index] <= 0f ||
                    !float.IsFinite(amplitudes[index]) ||
                    !float.IsFinite(angles[index]) ||
                    !float.IsFinite(phases[index]))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// A readonly record struct, so two candidates are equal only when every field, including Tag
    /// and Bounds, is equal.
    /// </summary>
    internal readonly record struct WaterCoverageCandidate(
        int InstanceId,
        IntPtr Pointer,
        int Layer,
        string Tag,
        bool IsTrigger,
        bool IsOcean,
        bool AcceptedTag,
        bool ContainsPoint,
        Bounds Bounds);

    internal sealed partial class TerrainHeightObservation
    {
        private readonly TerrainCandidate[] _candidates;
        /// <summary>
        /// The terrain that SampleHeight, TryAbsoluteHeight and TerrainInstanceId all read from.
        /// </summary>
        private readonly TerrainCandidate _selected;

        private TerrainHeightObservation(
            WorldRecordContext world,
            int frame,
            TerrainCandidate[] candidates,
            TerrainCandidate selected)
        {
            World = world;
            Frame = frame;
            _candidates = candidates;
            _selected = selected;
        }

        internal WorldRecordContext World { get; }
        internal int Frame { get; }
        internal int TerrainInstanceId => _selected.TerrainId;

        /// <summary>
        /// Converts the position to a Unity vector and passes it straight to the selected terrain's
        /// SampleHeight, with no finiteness or range check here.
        /// </summary>
        internal float SampleHeight(Vector3 position)
        {
            return _selected.Terrain.SampleHeight(new UnityEngine.Vector3(position.X, position.Y, position.Z));
        }

        /// <summary>
        /// Adds the terrain's Y position to a relative height, accepting it only when it is finite
        /// and within 0 to Size.y. For example, a terrain at y = -20 with Size.y = 100 turns 35
        /// into 15 and returns true. An input of 120 still writes 100 to height but returns false.
        /// </summary>
        internal bool TryAbsoluteHeight(float relative, out float height)
        {
            height = relative + _selected.Position.y;
            return float.IsFinite(relative) &&
                relative >= 0f &&
                relative <= _selected.Size.y &&
                float.IsFinite(height);
        }
    }
}
