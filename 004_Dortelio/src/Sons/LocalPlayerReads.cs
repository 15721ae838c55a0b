/*
 * Reads the local player's location and vitals on demand as validated snapshots, and captures
 * movement speed defaults through a Harmony prefix on FirstPersonCharacter.Awake. Each Try method
 * first checks manager readiness, then confirms that the world and player objects are live and
 * point at each other, and reads all values within one frame. Afterwards it re-checks the
 * session's world event count, the frame number, object identities and the scene handle, so a read
 * that straddles a world change returns ContextChanged instead of a snapshot. Any exception
 * becomes Failed. The movement hook is installed at most once and records its thread, and both the
 * prefix and TryReadMovementDefaults act only on that thread.
 */
using System;
using System.Threading;
using UnityEngine;
using TheForest.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using Sons.StatSystem;
using Il2CppStat = Sons.StatSystem.Stat;

namespace Dortelio.Sons
{
    public static class LocalPlayerReads
    {
        // Bounds the work of scanning the live registered-stat collection.
        public const int MaximumRegisteredStats = 64;

        /// <summary>
        /// A 0/1 flag flipped with Interlocked.Exchange, so at most one call ever attempts the
        /// install, even across threads and even when that attempt fails.
        /// </summary>
        private static int _movementDefaultsAttempted;
        /// <summary>
        /// Managed thread id stored only after patching succeeds. A value of 0 means no hook is
        /// installed, and readers compare against this id before using _movementDefaults.
        /// </summary>
        private static int _movementDefaultsThread;
        /// <summary>
        /// Starts null and is filled by the prefix whenever an Awake passes validation, so a later
        /// Awake replaces an earlier value.
        /// </summary>
        private static PlayerMovementDefaults? _movementDefaults;

        public static bool TryReadLocation(out LocalPlayerLocationSnapshot snapshot,
            out LocalPlayerReadStatus status)
        {
            // The snapshot stays null on every failure path, so callers must check the return
            // value rather than the status alone.
            snapshot = null;
            try
            {
                // Readiness is checked here and again just before the snapshot is built, so a
                // manager state change during the read also rejects it.
                status = CheckReadiness();
                if (status != LocalPlayerReadStatus.Success)
                    return false;

                var session = GameRuntime.State;
                if (!session.IsInWorld || !LocalPlayer.IsInWorld)
                {
                    status = LocalPlayerReadStatus.WorldUnavailable;
                    return false;
                }

                // The static backing field and the instance's _transform must be the same native
                // object (same Pointer). Otherwise the player is treated as unavailable.
                var instance = LocalPlayer._instance;
                var typedTransform = LocalPlayer._Transform_k__BackingField;
                if (!ObjectIsLive(instance) || !ObjectIsLive(typedTransform) ||
                    !ObjectsMatch(instance._transform, typedTransform))
                {
                    status = LocalPlayerReadStatus.PlayerUnavailable;
                    return false;
                }

                // The player's scene must be valid and loaded, and the transform's game object
                // must sit in the same scene handle.
                var scene = instance.gameObject.scene;
                if (!scene.IsValid() || !scene.isLoaded ||
                    typedTransform.gameObject.scene.handle != scene.handle)
                {
                    status = LocalPlayerReadStatus.WorldUnavailable;
                    return false;
                }

                // The frame number is taken before the reads and compared afterwards, so position,
                // forward and the caves flag all come from one frame.
                var frame = Time.frameCount;
                var position = typedTransform.position;
                var forward = typedTransform.forward;
                var caves = LocalPlayer.IsInCaves;
                // NaN or infinity in any component of position or forward rejects the read as
                // InvalidState instead of publishing it.
                if (!float.IsFinite(position.x) || !float.IsFinite(position.y) ||
                    !float.IsFinite(position.z) || !float.IsFinite(forward.x) ||
                    !float.IsFinite(forward.y) || !float.IsFinite(forward.z))
                {
                    status = LocalPlayerReadStatus.InvalidState;
                    return false;
                }

                // A second session read catches changes during the read. For example, a
                // WorldEventCount of 5 before and 6 after gives ContextChanged even though
                // IsInWorld is still true.
                var afterSession = GameRuntime.State;
                if (!afterSession.IsInWorld ||
                    afterSession.WorldEventCount != session.WorldEventCount ||
                    !LocalPlayer.IsInWorld ||
                    frame != Time.frameCount ||
                    !ObjectsMatch(instance, LocalPlayer._instance) ||
                    !ObjectsMatch(typedTransform, LocalPlayer._Transform_k__BackingField) ||
                    !ObjectsMatch(instance._transform, typedTransform))
                {
                    status = LocalPlayerReadStatus.ContextChanged;
                    return false;
                }

                // The scene must still be valid and loaded under the same handle, and the
                // transform must still be in it.
                var afterScene = instance.gameObject.scene;
                if (!afterScene.IsValid() || !afterScene.isLoaded ||
                    afterScene.handle != scene.handle ||
                    typedTransform.gameObject.scene.handle != scene.handle)
                {
                    status = LocalPlayerReadStatus.ContextChanged;
                    return false;
                }

                status = CheckReadiness();
                if (status != LocalPlayerReadStatus.Success)
                    return false;

                // The snapshot's wall-clock time is set in its constructor. Frame is the Unity
                // frame captured above.
                snapshot = new LocalPlayerLocationSnapshot(frame, position, forward, caves);
                return true;
            }
            catch (Exception)
            {
                // Any exception thrown during the reads, including interop failures, is reported
                // as Failed with a null snapshot.
                status = LocalPlayerReadStatus.Failed;
                return false;
            }
        }

        public static bool TryReadVitals(out LocalPlayerVitalsSnapshot snapshot,
            out LocalPlayerReadStatus status)
        {
            snapshot = null;
            try
            {
                status = CheckReadiness();
                if (status != LocalPlayerReadStatus.Success)
                    return false;

                var session = GameRuntime.State;
                if (!session.IsInWorld || !LocalPlayer.IsInWorld)
                {
                    status = LocalPlayerReadStatus.WorldUnavailable;
                    return false;
                }

                var instance = LocalPlayer._instance;
                // Stats and vitals are taken from the static backing fields, and below they must
                // agree with the instance's own fields and with stats._vitals.
                var stats = LocalPlayer._Stats_k__BackingField;
                var vitals = LocalPlayer._Vitals_k__BackingField;
                if (!ObjectIsLive(instance) || !ObjectIsLive(stats) || !ObjectIsLive(vitals) ||
                    !ObjectsMatch(instance._stats, stats) ||
                    !ObjectsMatch(instance._vitals, vitals) ||
                    !ObjectsMatch(stats._vitals, vitals))
                {
                    status = LocalPlayerReadStatus.PlayerUnavailable;
                    return false;
                }
                var scene = instance.gameObject.scene;
                if (!scene.IsValid() || !scene.isLoaded)
                {
                    status = LocalPlayerReadStatus.WorldUnavailable;
                    return false;
                }

                var frame = Time.frameCount;
                // The stats manager comes from vitals and is later used to confirm that the six
                // stats are registered with it.
                var manager = vitals._statsManager;
                if (!ObjectIsLive(manager))
                {
                    status = LocalPlayerReadStatus.StatsUnavailable;
                    return false;
                }

                // The order here fixes the meaning of each index: 0 health, 1 vitality, 2 stamina,
                // 3 hydration, 4 fullness, 5 rested. The snapshot constructor, the identity
                // re-checks and the bits of the registration mask all rely on it.
                var expectedStats = new Il2CppStat[]
                {
                    vitals._health, vitals._vitality, vitals._stamina,
                    vitals._hydration, vitals._fullness, vitals._rested
                };
                var values = new LocalVitalSnapshot[expectedStats.Length];
                for (var index = 0; index < expectedStats.Length; index++)
                {
                    var stat = expectedStats[index];
                    if (!ObjectIsLive(stat))
                    {
                        status = LocalPlayerReadStatus.StatsUnavailable;
                        return false;
                    }
                    var current = stat._currentValue;
                    var minimum = stat._min;
                    var maximum = stat._max;
                    // Only finiteness and min <= max are enforced. For example, min 0 and max 100
                    // passes, while min 10 and max 5 fails as InvalidState. Current is not
                    // required to lie between them.
                    if (!float.IsFinite(current) || !float.IsFinite(minimum) ||
                        !float.IsFinite(maximum) || minimum > maximum)
                    {
                        status = LocalPlayerReadStatus.InvalidState;
                        return false;
                    }
                    values[index] = new LocalVitalSnapshot(current, minimum, maximum);
                }

                // The dying state is stored as a raw int, and LocalPlayerVitalsSnapshot.LifeState
                // maps it later.
                var lifeState = (int)stats._dyingState;
                var hasDied = vitals._hasDied;
                var downed = stats._playerIsDowned;
                var respawning = stats._respawning;
                var seated = stats._isSeated;
                var onFire = stats._isOnFire;
                var cold = vitals._isCold;
                var freezing = stats._IsFreezing_k__BackingField;
                // Runs after all values and flags are read, so a registration problem discards the
                // whole read. On failure, status carries StatsUnavailable, StatLimitExceeded or
                // ContextChanged from the validator.
                if (!TryValidateRegisteredStats(manager, expectedStats, out status))
                    return false;

                var afterSession = GameRuntime.State;
                if (!afterSession.IsInWorld ||
                    afterSession.WorldEventCount != session.WorldEventCount ||
                    !LocalPlayer.IsInWorld ||
                    frame != Time.frameCount)
                {
                    status = LocalPlayerReadStatus.ContextChanged;
                    return false;
                }
                // Every object read from is compared by native pointer with its current source, so
                // a swapped stats, vitals, manager or individual stat object during the read is
                // reported as ContextChanged.
                if (!ObjectsMatch(instance, LocalPlayer._instance) ||
                    !ObjectsMatch(stats, LocalPlayer._Stats_k__BackingField) ||
                    !ObjectsMatch(vitals, LocalPlayer._Vitals_k__BackingField) ||
                    !ObjectsMatch(instance._stats, stats) ||
                    !ObjectsMatch(instance._vitals, vitals) ||
                    !ObjectsMatch(stats._vitals, vitals) ||
                    !ObjectsMatch(manager, vitals._statsManager) ||
                    !ObjectsMatch(expectedStats[0], vitals._health) ||
                    !ObjectsMatch(expectedStats[1], vitals._vitality) ||
                    !ObjectsMatch(expectedStats[2], vitals._stamina) ||
                    !ObjectsMatch(expectedStats[3], vitals._hydration) ||
                    !ObjectsMatch(expectedStats[4], vitals._fullness) ||
                    !ObjectsMatch(expectedStats[5], vitals._rested))
                {
                    status = LocalPlayerReadStatus.ContextChanged;
                    return false;
                }
                // Only the player's scene handle is re-checked here, since vitals reads do not
                // involve the transform.
                var afterScene = instance.gameObject.scene;
                if (!afterScene.IsValid() || !afterScene.isLoaded ||
                    afterScene.handle != scene.handle)
                {
                    status = LocalPlayerReadStatus.ContextChanged;
                    return false;
                }

                status = CheckReadiness();
                if (status != LocalPlayerReadStatus.Success)
                    return false;
                snapshot = new LocalPlayerVitalsSnapshot(
                    frame, values[0], values[1], values[2], values[3],
                    values[4], values[5], lifeState, hasDied, downed,
                    respawning, seated, onFire, cold, freezing);
                return true;
            }
            catch (Exception)
            {
                status = LocalPlayerReadStatus.Failed;
                return false;
            }
        }

        /// <summary>
        /// Maps the manager readiness result onto this class's status values, and any unlisted
        /// result becomes Failed.
        /// </summary>
        private static LocalPlayerReadStatus CheckReadiness()
        {
            switch (GameManagers.Instance.GetReadiness())
            {
                case ManagerAccessStatus.Ready:
                    return LocalPlayerReadStatus.Success;
                case ManagerAccessStatus.Unavailable:
                    return LocalPlayerReadStatus.Unavailable;
                case ManagerAccessStatus.WrongThread:
                    return LocalPlayerReadStatus.WrongThread;
                case ManagerAccessStatus.WorldUnavailable:
                    return LocalPlayerReadStatus.WorldUnavailable;
                case ManagerAccessStatus.RootUnavailable:
                    return LocalPlayerReadStatus.ManagerRootUnavailable;
                default:
                    return LocalPlayerReadStatus.Failed;
            }
        }


        /// <summary>
        /// Confirms that each expected stat appears in the manager's registered collection. Status
        /// starts as StatsUnavailable, so each early false return carries that value unless it is
        /// overwritten.
        /// </summary>
        private static bool TryValidateRegisteredStats(StatsManager manager,
            Il2CppStat[] expected, out LocalPlayerReadStatus status)
        {
            status = LocalPlayerReadStatus.StatsUnavailable;
            if (!ObjectIsLive(manager))
                return false;
            var collection = manager._stats;
            if (!ObjectIsLive(collection))
                return false;
            var count = collection.Count;
            // A count above 64 is rejected before any element is touched, which bounds the scan of
            // the live collection.
            if (count > MaximumRegisteredStats)
            {
                status = LocalPlayerReadStatus.StatLimitExceeded;
                return false;
            }

            // Bit i is set when expected[i] is found. With six stats the full mask is (1 << 6) - 1
            // = 63, binary 111111. A stat registered twice only sets its bit again. Because the
            // mask is an int, this holds for up to 31 expected stats.
            var expectedMask = 0;
            for (var index = 0; index < count; index++)
            {
                var registered = collection[index];
                // Null entries are skipped, but a non-null entry whose object was collected fails
                // the whole check.
                if ((object)registered == null)
                    continue;
                if (!ObjectIsLive(registered))
                    return false;
                for (var expectedIndex = 0; expectedIndex < expected.Length;
                    expectedIndex++)
                {
                    if (ObjectsMatch(registered, expected[expectedIndex]))
                        expectedMask |= 1 << expectedIndex;
                }
            }

            // Any expected stat missing from the collection leaves its bit clear and returns false
            // with StatsUnavailable.
            if (expectedMask != (1 << expected.Length) - 1)
                return false;
            // If the manager's collection was replaced, or its count changed while it was being
            // scanned, the result is ContextChanged rather than a pass.
            if (!ObjectsMatch(collection, manager._stats) || collection.Count != count)
            {
                status = LocalPlayerReadStatus.ContextChanged;
                return false;
            }

            status = LocalPlayerReadStatus.Success;
            return true;
        }

        private static bool ObjectIsLive(Il2CppObjectBase value)
        {
            // Live means the wrapper is non-null and interop has not marked it collected.
            return value != null && !value.WasCollected;
        }

        private static bool ObjectIsLive(UnityEngine.Object value)
        {
            // The cast to object avoids Unity's overloaded null check for the first test.
            // WasCollected then catches freed wrappers, and the final Unity != null also treats
            // destroyed objects as dead.
            return (object)value != null && !((Il2CppObjectBase)value).WasCollected && value != null;
        }

        private static bool ObjectsMatch(Il2CppObjectBase first, Il2CppObjectBase second)
        {
            // Identity is compared by native Pointer, so two separate managed wrappers of one
            // native object match. Both must be live, so a dead object never matches even itself.
            return ObjectIsLive(first) && ObjectIsLive(second) &&
                first.Pointer == second.Pointer;
        }

        private static bool ObjectsMatch(UnityEngine.Object first, UnityEngine.Object second)
        {
            return ObjectIsLive(first) && ObjectIsLive(second) &&
                ((Il2CppObjectBase)first).Pointer == ((Il2CppObjectBase)second).Pointer;
        }

        public static bool TryReadMovementDefaults(out PlayerMovementDefaults defaults,
            out LocalPlayerReadStatus status)
        {
            defaults = default;
            // Volatile.Read pairs with the Volatile.Write made after patching, so the thread id is
            // seen only once the hook is in place.
            var readThread = Volatile.Read(ref _movementDefaultsThread);
            if (readThread == 0 || Environment.CurrentManagedThreadId != readThread)
            {
                // A thread id of 0 means the hook was never installed and gives Unavailable. A
                // call from any other thread gives WrongThread.
                status = readThread == 0
                    ? LocalPlayerReadStatus.Unavailable
                    : LocalPlayerReadStatus.WrongThread;
                return false;
            }

            // The hook is installed, but no Awake has yet produced valid values.
            if (!_movementDefaults.HasValue)
            {
                status = LocalPlayerReadStatus.PlayerUnavailable;
                return false;
            }
            defaults = _movementDefaults.Value;
            status = LocalPlayerReadStatus.Success;
            return true;
        }

        internal static void InstallMovementDefaults(HarmonySupportSnapshot support,
            Action<string> warning)
        {
            // Exchange returns the old value, so every call after the first returns here, and a
            // failed or skipped first attempt is never retried.
            if (Interlocked.Exchange(ref _movementDefaultsAttempted, 1) != 0)
                return;
            // Needs a support snapshot reporting SafeForHarmonyPatches as true (a null support
            // counts as false) and a recognized game build. Returning here still uses up the
            // single attempt.
            if (support?.SafeForHarmonyPatches != true || !GameBuild.IsRecognized)
                return;

            Harmony harmony = null;
            try
            {
                var constructor = PlayerLifecycle.QualifyNative(typeof(FirstPersonCharacter),
                    "Awake", 49797520, false, typeof(void), Array.Empty<Type>());
                harmony = new Harmony(
                    "com.example.sotf.endnightloader.sons-movement-defaults");
                // The prefix runs with Priority.First, ahead of other prefixes and before Awake's
                // body, so it sees the character's field values at that point.
                harmony.Patch(constructor,
                    prefix: new HarmonyMethod(typeof(LocalPlayerReads),
                        nameof(BeforeCharacterAwake)) { priority = Priority.First });
                // Recorded only after Patch succeeds. If Patch throws, the id stays 0 and
                // TryReadMovementDefaults keeps reporting Unavailable.
                Volatile.Write(ref _movementDefaultsThread,
                    Environment.CurrentManagedThreadId);
            }
            catch (Exception exception)
            {
                // Removes anything this Harmony id patched and ignores errors from doing so. The
                // warning names only the exception type.
                try { harmony?.UnpatchSelf(); } catch (Exception) { }
                warning?.Invoke("Player movement defaults hook unavailable (" +
                    exception.GetType().Name + ").");
            }
        }

        private static void BeforeCharacterAwake(FirstPersonCharacter __instance)
        {
            // Awake calls on any thread other than the installing one are ignored and leave
            // _movementDefaults unchanged.
            if (Environment.CurrentManagedThreadId != _movementDefaultsThread)
                return;
            var candidate = new PlayerMovementDefaults(
                __instance._walkSpeed,
                __instance._runSpeed,
                __instance._strafeSpeed,
                __instance._crouchSpeed,
                __instance._swimSpeed,
                __instance._maxSwimVelocity,
                __instance._swimSpeedMultiplier,
                __instance.backwardSpeedMult);
            // A value passes when it is finite and non-negative, so zero is accepted. If any of
            // the eight fails, the candidate is dropped and the previous defaults are kept.
            static bool Valid(float value) => float.IsFinite(value) && value >= 0.0f;
            if (Valid(candidate.WalkSpeed) && Valid(candidate.RunSpeed) &&
                Valid(candidate.StrafeSpeed) && Valid(candidate.CrouchSpeed) &&
                Valid(candidate.SwimSpeed) && Valid(candidate.MaximumSwimVelocity) &&
                Valid(candidate.SwimSpeedMultiplier) &&
                Valid(candidate.BackwardSpeedMultiplier))
            {
                _movementDefaults = candidate;
            }
        }
    }

    public sealed class LocalPlayerLocationSnapshot
    {
        internal LocalPlayerLocationSnapshot(int frame, Vector3 position, Vector3 forward,
            bool inCaves)
        {
            Frame = frame;
            Position = position;
            Forward = forward;
            IsInCaves = inCaves;
            // ObservedAt is wall-clock UTC at construction, while Frame is the Unity frame the
            // values were read in.
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public int Frame { get; }
        public DateTimeOffset ObservedAt { get; }
        public Vector3 Position { get; }
        public Vector3 Forward { get; }
        public bool IsInCaves { get; }
    }


    public sealed class LocalVitalSnapshot
    {
        internal LocalVitalSnapshot(float current, float minimum, float maximum)
        {
            Current = current;
            Minimum = minimum;
            Maximum = maximum;
        }

        public float Current { get; }
        public float Minimum { get; }
        public float Maximum { get; }
    }

    public sealed class LocalPlayerVitalsSnapshot
    {
        internal LocalPlayerVitalsSnapshot(int frame, LocalVitalSnapshot health,
            LocalVitalSnapshot vitality, LocalVitalSnapshot stamina,
            LocalVitalSnapshot hydration, LocalVitalSnapshot fullness,
            LocalVitalSnapshot rested, int dyingState, bool hasDied, bool downed,
            bool respawning, bool seated, bool onFire, bool cold, bool freezing)
        {
            Frame = frame;
            Health = health;
            Vitality = vitality;
            Stamina = stamina;
            Hydration = hydration;
            Fullness = fullness;
            Rested = rested;
            RawDyingState = dyingState;
            HasDied = hasDied;
            IsDowned = downed;
            IsRespawning = respawning;
            IsSeated = seated;
            IsOnFire = onFire;
            IsCold = cold;
            IsFreezing = freezing;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public int Frame { get; }
        public DateTimeOffset ObservedAt { get; }
        public LocalVitalSnapshot Health { get; }
        public LocalVitalSnapshot Vitality { get; }
        public LocalVitalSnapshot Stamina { get; }
        public LocalVitalSnapshot Hydration { get; }
        public LocalVitalSnapshot Fullness { get; }
        public LocalVitalSnapshot Rested { get; }
        public int RawDyingState { get; }
        /// <summary>
        /// Raw values 0, 1 and 2 map to Alive, Dying and Dead. Any other value gives null, while
        /// RawDyingState keeps the original number.
        /// </summary>
        public PlayerLifeState? LifeState => RawDyingState switch
        {
            0 => PlayerLifeState.Alive,
            1 => PlayerLifeState.Dying,
            2 => PlayerLifeState.Dead,
            _ => null
        };
        public bool HasDied { get; }
        public bool IsDowned { get; }
        public bool IsRespawning { get; }
        public bool IsSeated { get; }
        public bool IsOnFire { get; }
        public bool IsCold { get; }
        public bool IsFreezing { get; }
    }

    /// <summary>Immutable movement values read before the first-person character awakes.</summary>
    public readonly record struct PlayerMovementDefaults(float WalkSpeed,
        float RunSpeed, float StrafeSpeed, float CrouchSpeed, float SwimSpeed,
        float MaximumSwimVelocity, float SwimSpeedMultiplier,
        float BackwardSpeedMultiplier);
}
