/*
 * Records changes to the local player's weather exposure (wetness overrides, rain, snow and
 * external wetness) while a paused player lifecycle holds that player, as an ordered list of
 * snapshots. TryCaptureSource checks the paused local player and installs native hooks once per
 * process. It then captures a collider and override graph plus a sequence-0 baseline, and stores
 * the instance in the single static owner slot. Hook postfixes call Observe, which queues
 * snapshots with rising sequence numbers; a consumer reads them with TryPeekObservation and
 * removes them strictly in order with TryAcknowledge. The first error is latched in FailureReason
 * and blocks further work, and Dispose on the capturing thread frees the owner slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using HarmonyLib;
using UnityEngine;
using Endnight.Utilities;
using TheForest.Utils;
using TheForest.World;
using Sons.Areas;
using Sons.Atmosphere;
using Sons.Gameplay;
using Sons.Physics;

namespace Dortelio.Sons;

internal sealed class PlayerSurvivalEnvironmentExposure : IDisposable
    {
        /// <summary>
        /// Upper bound on unacknowledged snapshots; when it is reached Observe latches a failure
        /// instead of dropping an event.
        /// </summary>
        private const int MaximumPending = 256;

        /// <summary>
        /// Single process-wide source slot: TryCaptureSource refuses while it is set, static hooks
        /// route source callbacks through it, and Dispose clears it only when it holds that
        /// instance.
        /// </summary>
        private static PlayerSurvivalEnvironmentExposure _sourceOwner;

    private readonly PlayerLifecycle _lifecycle;
    private readonly PlayerStats _stats;
    private readonly WeatherSystem _weather;
    private readonly GameObject _root;
    /// <summary>
    /// Instance IDs fixed at construction; RequireSource requires the live objects to still report
    /// them in addition to matching native pointers.
    /// </summary>
    private readonly int _statsId;
    private readonly int _weatherId;
    private readonly int _rootId;
    /// <summary>
    /// Thread that created the instance; public entry points refuse calls from any other thread,
    /// and Dispose throws.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Random per-instance token stamped into every snapshot; TryAcknowledge and
    /// TryCompleteSourceHandoff require callers to present it.
    /// </summary>
    private readonly Guid _captureId = Guid.NewGuid();
    /// <summary>
    /// Used both as the largest native override list that Capture and StackMatchesLatest accept and
    /// as the slack allowed before dead identities are pruned.
    /// </summary>
    private const int IdentityPruneSlack = 64;
    /// <summary>
    /// Maps each override seen, keyed by native pointer and instance ID, to a stable sequential
    /// identity and its wrapper, so the same override keeps one identity across snapshots.
    /// </summary>
    private readonly Dictionary<(nint Pointer, int InstanceId), (ulong Identity, WeatherSystemWetnessOverride Value)> _identities = new Dictionary<(nint Pointer, int InstanceId), (ulong Identity, WeatherSystemWetnessOverride Value)>();
    /// <summary>
    /// FIFO of unacknowledged snapshots in ascending sequence; the baseline is never queued.
    /// </summary>
    private readonly Queue<PlayerExposureSnapshot> _pending = new Queue<PlayerExposureSnapshot>();
    /// <summary>
    /// Most recent snapshot, either the baseline or the last one queued; the next sequence is its
    /// sequence plus one, and StackMatchesLatest compares live state against it.
    /// </summary>
    private PlayerExposureSnapshot _latest;
    /// <summary>
    /// Pre-incremented under checked arithmetic, so the first identity handed out is 1.
    /// </summary>
    private ulong _nextIdentity;
    /// <summary>
    /// Starts at 0, the baseline's sequence, so acknowledging 0 succeeds before anything has been
    /// queued.
    /// </summary>
    private ulong _acknowledged;
    /// <summary>
    /// Set only once the instance sits in _sourceOwner; from then on RequireSource also requires
    /// the slot to still hold this instance.
    /// </summary>
    private bool _registered;
    /// <summary>
    /// Graph bytes captured once; attached to every snapshot and compared byte for byte in
    /// TryValidateHeldBaseline.
    /// </summary>
    private byte[] _graphHistory;
    /// <summary>
    /// Set by the handoff; Observe then ignores all writers.
    /// </summary>
    private bool _graphTransferred;

    /// <summary>
    /// Only TryCaptureSource constructs instances; the root and instance IDs are cached here for
    /// later RequireSource checks.
    /// </summary>
    private PlayerSurvivalEnvironmentExposure(PlayerLifecycle lifecycle, PlayerStats stats, WeatherSystem weather)
    {
        _lifecycle = lifecycle;
        _stats = stats;
        _weather = weather;
        _root = lifecycle.Root;
        _statsId = stats.GetInstanceID();
        _weatherId = weather.GetInstanceID();
        _rootId = _root.GetInstanceID();
    }

    /// <summary>
    /// Sequence-0 snapshot taken at capture time and bound into the survival capture.
    /// </summary>
    internal PlayerExposureSnapshot Baseline { get; private set; }
    internal bool IsDisposed { get; private set; }
    /// <summary>
    /// First failure message; once set, peek, acknowledge, observe, validate and handoff all
    /// refuse.
    /// </summary>
    internal string FailureReason { get; private set; }

    /// <summary>
    /// Returns false with a detail message on any refusal; only a fully validated instance that the
    /// survival capture has accepted is registered and returned.
    /// </summary>
    internal static bool TryCaptureSource(
        PlayerLifecycle lifecycle,
        PlayerSurvivalSnapshot survival,
        HarmonySupportSnapshot support,
        out PlayerSurvivalEnvironmentExposure owner,
        out string detail)
    {
        owner = null;
        detail = "Exposure requires the exact paused local source and its current survival capture.";
        // The survival capture must come from the same network ID as the lifecycle, and only one
        // source owner may exist at a time.
        if (lifecycle == null || survival == null || !lifecycle.IsPaused || Time.inFixedTimeStep
                || !PlayerRoles.IsAvailable || !GameBuild.IsRecognized
                || survival.SourceNetworkId != lifecycle.OriginalNetworkId || _sourceOwner != null)
        {
            return false;
        }
        PlayerSurvivalEnvironmentExposure created = null;
        try
        {
            // Same compares native pointers, so the lifecycle's entity and root must be exactly
            // the objects LocalPlayer reports now.
            if (!Same(lifecycle.OriginalEntity, LocalPlayer.Entity) || !Same(lifecycle.Root, LocalPlayer.GameObject))
            {
                return false;
            }
            var stats = LocalPlayer.Stats;
            var weather = WeatherSystem.Instance;
            // Exact float equality ties this capture to the same external wetness value that the
            // survival snapshot recorded.
            if (!Alive(stats) || !Alive(weather) || !weather.isActiveAndEnabled
                    || !Same(stats.gameObject, lifecycle.Root)
                    || stats._externalWetnessLevel != survival.ReadScalar(PlayerSurvivalScalar.ExternalWetness))
            {
                return false;
            }
            // Hooks are installed at most once per process; later calls succeed only on the thread
            // that installed them.
            if (!EnsureExposureHooks(support, out detail))
            {
                return false;
            }
            created = new PlayerSurvivalEnvironmentExposure(lifecycle, stats, weather);
            // Runs before _registered is set, so the owner-slot condition inside RequireSource is
            // skipped here.
            created.RequireSource();
            // Frame number noted so the check below can refuse if a frame boundary passed during
            // graph and baseline capture.
            var frame = Time.frameCount;
            // The graph must exist before the baseline, because Capture attaches _graphHistory to
            // the snapshot it builds.
            created.CaptureGraph(out created._graphHistory);
            created.Baseline = created.Capture(PlayerExposureWriter.Capture, 0);
            created._latest = created.Baseline;
            // Re-checks the pause and the local entity after capturing, since both could change
            // while capture ran.
            if (Time.frameCount != frame || !lifecycle.IsPaused || !Same(lifecycle.OriginalEntity, LocalPlayer.Entity))
            {
                return false;
            }
            // The survival capture must accept this baseline; its refusal detail becomes the
            // returned message.
            if (!survival.TryBindExposureBaseline(created.Baseline, out detail))
            {
                return false;
            }
            // Registration comes last, so hooks route only to a fully checked instance; after this
            // line RequireSource also demands ownership of the slot.
            _sourceOwner = created;
            created._registered = true;
            owner = created;
            detail = "Actual source override identities/order and retained snow captured; exact wetness receiver fenced.";
            return true;
        }
        catch (Exception exception)
        {
            // _registered is still false here, so disposal leaves the static slot untouched.
            created?.Dispose();
            detail = "Source exposure capture refused: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns the oldest unacknowledged snapshot without removing it; repeated calls return the
    /// same one until TryAcknowledge removes it. A binding change detected here latches a failure.
    /// </summary>
    internal bool TryPeekObservation(out PlayerExposureSnapshot observation, out string detail)
    {
        observation = null;
        detail = FailureReason ?? "No unacknowledged source exposure writer observation.";
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread)
        {
            return false;
        }
        try
        {
            RequireSource();
            if (_pending.Count == 0)
            {
                return false;
            }
            observation = _pending.Peek();
            detail = "Next ordered source observation retained until exact acknowledgement.";
            return true;
        }
        catch (Exception exception)
        {
            Fail(exception.Message);
            detail = FailureReason;
            return false;
        }
    }

    /// <summary>
    /// Removes only the queue head, and only when the given sequence equals it; re-acknowledging
    /// the last acknowledged sequence returns true with no change. Example: with 3 and 4 pending,
    /// acknowledging 4 fails, acknowledging 3 dequeues it, and acknowledging 3 again returns true.
    /// </summary>
    internal bool TryAcknowledge(Guid capture, ulong sequence)
    {
        if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread
                || capture != _captureId)
        {
            return false;
        }
        if (sequence == _acknowledged)
        {
            return true;
        }
        if (_pending.Count == 0 || _pending.Peek().Sequence != sequence)
        {
            return false;
        }
        _pending.Dequeue();
        _acknowledged = sequence;
        return true;
    }

    /// <summary>
    /// Invoked from hook postfixes with the kind of native writer that ran; every error is latched,
    /// never thrown back into the game.
    /// </summary>
    private void Observe(PlayerExposureWriter writer)
    {
        if (IsDisposed || FailureReason != null || _graphTransferred)
        {
            return;
        }
        try
        {
            RequireSource();
            // Frequent Wetness and RainToSnowChecked calls are skipped when the override stack and
            // the rain and snow flags equal _latest. A change in global wetness alone is therefore
            // not recorded for these writers.
            if ((writer == PlayerExposureWriter.Wetness || writer == PlayerExposureWriter.RainToSnowChecked) && StackMatchesLatest())
            {
                return;
            }
            // Throwing here latches the failure, so the queue stops growing instead of silently
            // losing the oldest entries.
            if (_pending.Count == MaximumPending)
            {
                throw new InvalidOperationException("Source exposure history overflowed before acknowledgement; no events were discarded.");
            }
            var next = Capture(writer, checked(_latest.Sequence + 1UL));
            _pending.Enqueue(next);
            _latest = next;
        }
        catch (Exception exception)
        {
            Fail(exception.Message);
        }
    }

    /// <summary>
    /// Builds a snapshot from live native state: dead overrides are skipped and the rest keep
    /// native list order.
    /// </summary>
    private PlayerExposureSnapshot Capture(PlayerExposureWriter writer, ulong sequence)
    {
        var list = _weather._wetnessOverrides;
        // A list longer than 64 entries is refused, not truncated.
        if (list == null || list.WasCollected || list.Count > IdentityPruneSlack)
        {
            throw new InvalidOperationException("Native source override history is unavailable or exceeds the capture bound.");
        }
        var overrides = new List<PlayerExposureOverride>(list.Count);
        for (var i = 0; i < list.Count; i++)
        {
            var value = list[i];
            if (!Alive(value))
            {
                continue;
            }
            var key = (value.Pointer, value.GetInstanceID());
            // A new pointer and ID pair receives the next identity; a repeat keeps its earlier
            // one.
            if (!_identities.TryGetValue(key, out var identity))
            {
                identity = (checked(++_nextIdentity), value);
                _identities.Add(key, identity);
            }
            overrides.Add(Describe(value, identity.Identity));
        }
        // Prunes only when stored identities exceed live overrides by more than 64, e.g. with 3
        // live overrides, once 68 identities are held.
        if (_identities.Count > overrides.Count + IdentityPruneSlack)
        {
            PruneIdentities();
        }
        return new PlayerExposureSnapshot(
            _captureId,
            _lifecycle.OriginalNetworkId,
            sequence,
            Time.frameCount,
            writer,
            _weather._wetnessCurrent,
            ReadRainIntensity(_weather),
            _stats._externalWetnessLevel,
            (CloudState)_weather._cloudState == CloudState.Raining,
            _weather._isSnowing,
            overrides.ToArray(),
            _graphHistory);
    }

    /// <summary>
    /// Drops identities whose wrapper is no longer alive; live overrides missing from the native
    /// list keep theirs. Keys are gathered during enumeration and removed afterwards.
    /// </summary>
    private void PruneIdentities()
    {
        List<(nint, int)> collected = null;
        foreach (var item in _identities)
        {
            if (!Alive(item.Value.Value))
            {
                (collected ??= new List<(nint, int)>()).Add(item.Key);
            }
        }
        if (collected != null)
        {
            foreach (var key in collected)
            {
                _identities.Remove(key);
            }
        }
    }

    /// <summary>
    /// Requires the first-person character to be under the bound root with a live primary collider,
    /// then serializes that collider and the live overrides, in list order, through
    /// PlayerExposureGraph.Create.
    /// </summary>
    private void CaptureGraph(out byte[] bytes)
    {
        var character = LocalPlayer.FpCharacter;
        if (!Alive(character) || !character.transform.IsChildOf(_root.transform) || !Alive(character._primaryCollider))
        {
            throw new InvalidOperationException("Source exposure collider is unavailable.");
        }
        // Unlike Capture, this loop applies no list-size bound.
        var enumerator = _weather._wetnessOverrides.GetEnumerator();
        var overrides = new List<WeatherSystemWetnessOverride>();
        while (enumerator.MoveNext())
        {
            var value = enumerator.Current;
            if (Alive(value))
            {
                overrides.Add(value);
            }
        }
        PlayerExposureGraph.Create(character._primaryCollider, overrides, null, out bytes);
    }
    /// <summary>
    /// Recomputes the graph and requires identical bytes, an unchanged override stack and flags,
    /// and no snapshot queued since the baseline. Any mismatch latches a failure, so the instance
    /// cannot recover.
    /// </summary>
    internal bool TryValidateHeldBaseline(out string detail)
    {
        detail = FailureReason ?? "The exact paused exposure capture must still own its native history.";
        if (IsDisposed || FailureReason != null || !_lifecycle.IsPaused || Environment.CurrentManagedThreadId != _thread)
        {
            return false;
        }
        try
        {
            RequireSource();
            CaptureGraph(out var graph);
            // Example: if one AddWetnessOverride was observed after capture, _latest.Sequence is 1
            // and validation fails, even if that override was removed again later.
            if (!graph.AsSpan().SequenceEqual(_graphHistory) || !StackMatchesLatest() || _latest.Sequence != 0)
            {
                throw new InvalidOperationException("Native exposure history changed after the settled capture; do not activate its old baseline.");
            }
            detail = "Source exposure graph and ordered baseline remain unchanged under the hold.";
            return true;
        }
        catch (Exception exception)
        {
            Fail(exception.Message);
            detail = FailureReason;
            return false;
        }
    }
    /// <summary>
    /// Idempotent once the transfer has happened. Otherwise it validates the held baseline and then
    /// retires observation. The slot stays filled, so BeforeWetness keeps skipping the source's
    /// native wetness update until Dispose.
    /// </summary>
    internal bool TryCompleteSourceHandoff(Guid capture, out string detail)
    {
        detail = "Exposure handoff requires the same captured graph and unchanged held source.";
        if (capture != _captureId || IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread)
        {
            return false;
        }
        if (_graphTransferred)
        {
            return true;
        }
        if (!TryValidateHeldBaseline(out detail))
        {
            return false;
        }
        _graphTransferred = true;
        detail = "Source graph observation retired; exact source wetness receiver remains fenced until coordinated disposal.";
        return true;
    }

    /// <summary>
    /// Walks the live native overrides in order and compares each one, by identity, wetness and
    /// rain, with the entry at the same live position in _latest. An override without a known
    /// identity counts as a change. Global wetness, rain intensity and external wetness are not
    /// compared.
    /// </summary>
    private bool StackMatchesLatest()
    {
        var list = _weather._wetnessOverrides;
        if (list == null || list.WasCollected || list.Count > IdentityPruneSlack)
        {
            throw new InvalidOperationException("Native source override list is unavailable.");
        }
        var live = 0;
        for (var i = 0; i < list.Count; i++)
        {
            var value = list[i];
            if (!Alive(value))
            {
                continue;
            }
            // Stops before reading past _latest's overrides when the native list has gained an
            // entry.
            if (live == _latest.OverrideCount
                || !_identities.TryGetValue((value.Pointer, value.GetInstanceID()), out var identity))
            {
                return false;
            }
            var expected = _latest.OverrideAt(live++);
            if (expected.Identity != identity.Identity || expected.Wetness != value._wetnessOverride
                    || expected.Rain != value._rainOverride)
            {
                return false;
            }
        }
        // Both lists must also end together, and the snow and raining flags must agree.
        return live == _latest.OverrideCount
            && _latest.Snowing == _weather._isSnowing
            && _latest.Raining == ((CloudState)_weather._cloudState == CloudState.Raining);
    }
    /// <summary>
    /// Describes an override by where it lives: its scene path, its root-first hierarchy path and
    /// its index among the same-type components on its object, plus its two override values.
    /// </summary>
    internal static PlayerExposureOverride Describe(WeatherSystemWetnessOverride value, ulong identity)
    {
        var scene = value.gameObject.scene;
        if (!scene.IsValid() || !scene.isLoaded || string.IsNullOrEmpty(scene.path))
        {
            throw new InvalidOperationException("Override has no loaded scene identity.");
        }
        // Names are pushed while walking from leaf to root, and enumerating the stack yields them
        // root first; a depth beyond 128 throws.
        var reversed = new Stack<string>();
        for (var transform = value.transform; Alive(transform); transform = transform.parent)
        {
            if (reversed.Count == 128)
            {
                throw new InvalidOperationException("Override hierarchy exceeds its bound.");
            }
            reversed.Push(transform.name);
        }
        var path = new System.Text.StringBuilder();
        foreach (var part in reversed)
        {
            // Each name gets a length prefix and a colon, e.g. "World" then "Rain" gives
            // "5:World4:Rain", so names containing digits or colons stay unambiguous.
            path.Append(part.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(part);
        }
        var components = value.gameObject.GetComponents<WeatherSystemWetnessOverride>();
        var position = -1;
        for (var i = 0; i < components.Length; i++)
        {
            if (Same(components[i], value))
            {
                position = i;
                break;
            }
        }
        if (position < 0)
        {
            throw new InvalidOperationException("Override component identity was lost.");
        }
        return new PlayerExposureOverride(identity, scene.path, path.ToString(), position, value._wetnessOverride, value._rainOverride);
    }

    /// <summary>
    /// Indexes _rainIntensities by the integer value of the current rain type; an array that is
    /// collected or out of range, or a non-finite value, throws instead of returning a default.
    /// </summary>
    internal static float ReadRainIntensity(WeatherSystem weather)
    {
        var intensities = weather._rainIntensities;
        var index = (int)weather._currentRainType;
        if (intensities == null || intensities.WasCollected || index < 0 || index >= intensities.Length
                || !float.IsFinite(intensities[index]))
        {
            throw new InvalidOperationException("Native rain intensity is unavailable.");
        }
        return intensities[index];
    }

    /// <summary>
    /// Throws when any bound object no longer matches what LocalPlayer or WeatherSystem report,
    /// when an instance ID has changed, when the weather is disabled, or, after registration, when
    /// the slot holds another instance. Callers catch the exception and pass it to Fail.
    /// </summary>
    private void RequireSource()
        {
            if (IsDisposed || Environment.CurrentManagedThreadId != _thread
                    || !GameBuild.IsRecognized
                    || !Same(_stats, LocalPlayer.Stats) || _stats.GetInstanceID() != _statsId
                    || !Same(_root, LocalPlayer.GameObject) || _root.GetInstanceID() != _rootId
                    || !Same(_stats.gameObject, _root) || !Same(_lifecycle.Root, _root)
                    || !Same(_weather, WeatherSystem.Instance) || _weather.GetInstanceID() != _weatherId
                    || !_weather.isActiveAndEnabled
                    || (_registered && !ReferenceEquals(_sourceOwner, this)))
            {
                throw new InvalidOperationException("The exact source exposure binding changed.");
            }
        }

    /// <summary>
    /// The first message wins; later failures never overwrite it.
    /// </summary>
    private void Fail(string detail) { FailureReason ??= detail; }

    /// <summary>
    /// The wrapper must be non-null, its Il2Cpp wrapper must not be collected, and Unity's bool
    /// conversion must report that the native object still exists.
    /// </summary>
    internal static bool Alive(UnityEngine.Object value)
        => value != null && !value.WasCollected && (bool)value;

    /// <summary>
    /// Identity is decided by native pointer, and only between live objects, so a destroyed object
    /// never equals anything, itself included.
    /// </summary>
    internal static bool Same(UnityEngine.Object left, UnityEngine.Object right)
        => Alive(left) && Alive(right) && left.Pointer == right.Pointer;

    /// <summary>
    /// Must run on the capture thread; after that it is idempotent. It frees the static slot only
    /// when the slot holds this instance and discards pending snapshots. Installed hooks stay, and
    /// they return early once the slot is empty.
    /// </summary>
    public void Dispose()
        {
            if (Environment.CurrentManagedThreadId != _thread)
            {
                throw new InvalidOperationException("Retire source exposure on its game thread.");
            }
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            if (_registered && ReferenceEquals(_sourceOwner, this))
            {
                _sourceOwner = null;
            }
            _registered = false;
            _pending.Clear();
        }

        /// <summary>
        /// Process-wide hook state: installation is attempted once, its failure message is kept,
        /// and the installing thread is recorded.
        /// </summary>
        private static bool _hooksAttempted;
        private static bool _hooksInstalled;
        private static string _hookFailure;
        private static int _hookThread;
        private static HarmonyLib.Harmony _exposureHarmony;
        /// <summary>
        /// Per-thread nesting depth of StartRaining and CheckForRainToSnow, so a ShouldSnow call
        /// made inside them can be recognized.
        /// </summary>
        [ThreadStatic] private static int _rainDecisionDepth;

        /// <summary>
        /// Windows GetModuleHandleW: returns the base address of an already loaded module, or zero
        /// when it is not loaded.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
        private static extern nint ExposureModule(string name);

        /// <summary>
        /// Adds priority-800 prefixes to the trigger callbacks of four component types and
        /// postfixes to two late-update methods; an Entry mismatch throws and aborts the whole
        /// installation in EnsureExposureHooks.
        /// </summary>
        private static void InstallSpatialHooks()
        {
            foreach (var (name, rva) in new[] { ("OnTriggerEnter", 48729552), ("OnTriggerExit", 48729664), ("OnTriggerStay", 48729776) })
            {
                _exposureHarmony.Patch(
                    Entry(typeof(TriggerProxy), name, rva, typeof(void), typeof(Collider)),
                    prefix: Hook(nameof(BeforeExposureProxy), 800));
            }
            foreach (var (name, rva) in new[] { ("OnTriggerEnter", 11744768), ("OnTriggerExit", 11745424), ("OnTriggerStay", 11745888) })
            {
                _exposureHarmony.Patch(
                    Entry(typeof(FilterTriggerCollider), name, rva, typeof(void), typeof(Collider)),
                    prefix: Hook(nameof(BeforeExposureFilter), 800));
            }
            foreach (var (name, rva) in new[] { ("OnTriggerEnter", 53751600), ("OnTriggerExit", 53752048) })
            {
                _exposureHarmony.Patch(
                    Entry(typeof(LocalPlayerAreaMaskTrigger), name, rva, typeof(void), typeof(Collider)),
                    prefix: Hook(nameof(BeforeExposureArea), 800));
            }
            foreach (var (name, rva) in new[] { ("EnterExtent", 44020304), ("StayExtent", 44020576), ("ExitedExtent", 44020848) })
            {
                _exposureHarmony.Patch(
                    Entry(typeof(CaveSystem), name, rva, typeof(void), typeof(Collider), typeof(TriggerProxy)),
                    prefix: Hook(nameof(BeforeExposureExtent), 800));
            }
            _exposureHarmony.Patch(
                Entry(typeof(DirectionalTrigger), "LateUpdateManaged", 11725088, typeof(void)),
                postfix: Hook(nameof(AfterExposureDirectionLate), 0));
            _exposureHarmony.Patch(
                Entry(typeof(CaveSystem), "LateUpdateManaged", 44015344, typeof(void)),
                postfix: Hook(nameof(AfterExposureCaveLate), 0));
        }

        /// <summary>
        /// Returning true lets the original run: colliders missing from SpatialOwners pass through,
        /// and for owned ones the server decides by method name.
        /// </summary>
        private static bool BeforeExposureFilter(FilterTriggerCollider __instance, Collider __0, MethodBase __originalMethod)
        {
            if (__0 == null || !PlayerSurvivalEnvironmentExposureServer.SpatialOwners.TryGetValue(__0.Pointer, out var server))
            {
                return true;
            }
            return server.FilterContact(__instance, __0, __originalMethod.Name);
        }

        /// <summary>
        /// For owned colliders the server receives an enter flag, so any other name counts as exit,
        /// and the original trigger method is always skipped.
        /// </summary>
        private static bool BeforeExposureArea(LocalPlayerAreaMaskTrigger __instance, Collider __0, MethodBase __originalMethod)
        {
            if (__0 == null || !PlayerSurvivalEnvironmentExposureServer.SpatialOwners.TryGetValue(__0.Pointer, out var server))
            {
                return true;
            }
            server.AreaContact(__instance, __0, __originalMethod.Name == "OnTriggerEnter");
            return false;
        }

        private static bool BeforeExposureProxy(TriggerProxy __instance, Collider __0, MethodBase __originalMethod)
        {
            if (__0 == null || !PlayerSurvivalEnvironmentExposureServer.SpatialOwners.TryGetValue(__0.Pointer, out var server))
            {
                return true;
            }
            return server.ProxyContact(__instance, __0, __originalMethod.Name);
        }

        /// <summary>
        /// The exit flag is true only for ExitedExtent, so EnterExtent and StayExtent both pass
        /// false; the original is always skipped for owned colliders.
        /// </summary>
        private static bool BeforeExposureExtent(CaveSystem __instance, Collider __0, TriggerProxy __1, MethodBase __originalMethod)
        {
            if (__0 == null || !PlayerSurvivalEnvironmentExposureServer.SpatialOwners.TryGetValue(__0.Pointer, out var server))
            {
                return true;
            }
            server.ExtentContact(__instance, __0, __1, __originalMethod.Name == "ExitedExtent");
            return false;
        }

        /// <summary>
        /// Runs after every DirectionalTrigger late update and forwards it to each server, with the
        /// cave argument left null.
        /// </summary>
        private static void AfterExposureDirectionLate(DirectionalTrigger __instance)
        {
            var owners = PlayerSurvivalEnvironmentExposureServer.Owners;
            if (owners.IsEmpty)
            {
                return;
            }
            foreach (var item in owners)
            {
                item.Value.SpatialLate(__instance, null);
            }
        }

        /// <summary>
        /// Counterpart for cave late updates, with the directional-trigger argument left null.
        /// </summary>
        private static void AfterExposureCaveLate(CaveSystem __instance)
        {
            var owners = PlayerSurvivalEnvironmentExposureServer.Owners;
            if (owners.IsEmpty)
            {
                return;
            }
            foreach (var item in owners)
            {
                item.Value.SpatialLate(null, __instance);
            }
        }

        /// <summary>
        /// One-shot per process: the first call that passes the platform checks marks the attempt
        /// even if installation then fails, so a failure is never retried. Failing those
        /// preliminary checks does not mark an attempt.
        /// </summary>
        internal static bool EnsureExposureHooks(HarmonySupportSnapshot support, out string detail)
        {
            detail = _hookFailure ?? "Exposure requires recognized native Windows x64 entries and safe hook support.";
            if (_hooksAttempted)
            {
                // Later calls succeed only if installation worked and the caller is on the
                // installing thread.
                return _hooksInstalled && _hookThread == Environment.CurrentManagedThreadId;
            }
            if (support?.SafeForHarmonyPatches != true || !GameBuild.IsRecognized || !OperatingSystem.IsWindows()
                    || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                return false;
            }
            _hooksAttempted = true;
            _hookThread = Environment.CurrentManagedThreadId;
            try
            {
                // Every target is resolved and checked against its native entry before any patch
                // is applied, so a mismatch here leaves nothing patched.
                var wetness = Entry(typeof(PlayerStats), "UpdateWetness", 51502672, typeof(void), typeof(float));
                var environment = Entry(typeof(WeatherSystem), "UpdateEnvironmentWetness", 50744000, typeof(void));
                var added = Entry(typeof(WeatherSystem), "AddWetnessOverride", 50764944, typeof(void), typeof(WeatherSystemWetnessOverride));
                var removed = Entry(typeof(WeatherSystem), "RemoveWetnessOverride", 50765552, typeof(void), typeof(WeatherSystemWetnessOverride));
                var disabled = Entry(typeof(WeatherSystemWetnessOverride), "OnDisable", 50770672, typeof(void));
                var startRaining = Entry(typeof(WeatherSystem), "StartRaining", 50753392, typeof(void), typeof(WeatherSystem.RainType));
                var stopRaining = Entry(typeof(WeatherSystem), "StopRaining", 50747920, typeof(void));
                var rainToSnow = Entry(typeof(WeatherSystem), "CheckForRainToSnow", 50760432, typeof(void));
                var snowSet = Entry(typeof(WeatherSystem), "set_IsSnowing", 50738144, typeof(void), typeof(bool));
                var shouldSnow = Entry(typeof(WeatherSystem), "ShouldSnow", 50754992, typeof(bool));
                _exposureHarmony = new HarmonyLib.Harmony("com.solmerel.sotf.endnightloader.sons-player-exposure");
                // In Harmony, priority 800 equals Priority.First, so this prefix runs before
                // lower-priority prefixes from other patches.
                _exposureHarmony.Patch(wetness, prefix: Hook(nameof(BeforeWetness), 800));
                // AfterWeather maps these by name; UpdateEnvironmentWetness falls through to the
                // Wetness writer kind.
                foreach (var method in new[] { environment, added, removed, stopRaining })
                {
                    _exposureHarmony.Patch(method, postfix: Hook(nameof(AfterWeather), 0));
                }
                _exposureHarmony.Patch(disabled, postfix: Hook(nameof(AfterDisable), 0));
                // The finalizer runs even when the original throws, so the depth counter raised in
                // the prefix is always lowered again.
                foreach (var method in new[] { startRaining, rainToSnow })
                {
                    _exposureHarmony.Patch(
                        method,
                        prefix: Hook(nameof(BeforeRainDecision), 800),
                        postfix: Hook(nameof(AfterWeather), 0),
                        finalizer: Hook(nameof(FinishRainDecision), 0));
                }
                // The prefix saves the previous snow flag in __state, and the postfix compares it
                // with the new value.
                _exposureHarmony.Patch(snowSet, prefix: Hook(nameof(BeforeSnowSet), 800), postfix: Hook(nameof(AfterSnowSet), 0));
                // The prefix returns void, so the original ShouldSnow always runs; the hook only
                // observes it.
                _exposureHarmony.Patch(shouldSnow, prefix: Hook(nameof(BeforeSnowClassification), 800));
                InstallSpatialHooks();
                _hooksInstalled = true;
                detail = "Exact native exposure writers observed; no actor selected or shared weather modified.";
                return true;
            }
            catch (Exception exception)
            {
                // Removes any patches applied so far; errors from unpatching are swallowed so the
                // original failure message is kept.
                try
                {
                    _exposureHarmony?.UnpatchSelf();
                }
                catch (Exception)
                {
                }
                _hookFailure = detail = "Exposure hooks unavailable: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// For the source's stats the native UpdateWetness is always skipped, even when
        /// re-verification fails and latches an error. For server-owned stats the server observes
        /// and the original is skipped; all other stats run normally.
        /// </summary>
        private static bool BeforeWetness(PlayerStats __instance)
        {
            if (__instance == null)
            {
                return true;
            }
            var owner = _sourceOwner;
            if (owner != null && __instance.Pointer == owner._stats.Pointer)
            {
                try
                {
                    owner.RequireSource();
                }
                catch (Exception exception)
                {
                    owner.Fail(exception.Message);
                }
                return false;
            }
            if (PlayerSurvivalEnvironmentExposureServer.Owners.TryGetValue(__instance.Pointer, out var server))
            {
                server.ObserveHeldWetness();
                return false;
            }
            return true;
        }

        /// <summary>
        /// __state stays false in the finalizer if this prefix did not run, so each decrement
        /// matches an increment.
        /// </summary>
        private static void BeforeRainDecision(out bool __state)
        {
            _rainDecisionDepth++;
            __state = true;
        }

        /// <summary>
        /// Returning __exception rethrows the original's exception unchanged, after the failure is
        /// latched on every observer.
        /// </summary>
        private static Exception FinishRainDecision(Exception __exception, bool __state)
        {
            if (__state)
            {
                _rainDecisionDepth--;
            }
            if (__exception != null)
            {
                FailObservers("A native precipitation writer failed before completion.");
            }
            return __exception;
        }

        /// <summary>
        /// The flag is true only inside a rain decision while clouds are raining and the rain-types
        /// cache is alive; every server receives it together with the weather pointer.
        /// </summary>
        private static void BeforeSnowClassification(WeatherSystem __instance)
        {
            if (__instance == null)
            {
                return;
            }
            try
            {
                var deciding = _rainDecisionDepth > 0 && (CloudState)__instance._cloudState == CloudState.Raining
                    && Alive(WeatherSystem._rainTypesCache);
                foreach (var item in PlayerSurvivalEnvironmentExposureServer.Owners)
                {
                    item.Value.ObserveSnowClassification(__instance.Pointer, deciding);
                }
            }
            catch (Exception exception)
            {
                FailObservers(exception.Message);
            }
        }

        /// <summary>
        /// Acts only for the registered source's own weather, mapping the original's name to a
        /// writer kind for Observe.
        /// </summary>
        private static void AfterWeather(WeatherSystem __instance, MethodBase __originalMethod)
        {
            var owner = _sourceOwner;
            if (owner == null || __instance == null || __instance.Pointer != owner._weather.Pointer)
            {
                return;
            }
            var writer = __originalMethod.Name switch
            {
                "AddWetnessOverride" => PlayerExposureWriter.OverrideAdded,
                "RemoveWetnessOverride" => PlayerExposureWriter.OverrideRemoved,
                "StartRaining" => PlayerExposureWriter.RainStarted,
                "StopRaining" => PlayerExposureWriter.RainStopped,
                "CheckForRainToSnow" => PlayerExposureWriter.RainToSnowChecked,
                _ => PlayerExposureWriter.Wetness,
            };
            owner.Observe(writer);
        }

        /// <summary>
        /// Takes no instance, so disabling any override anywhere queues a snapshot, because
        /// OverrideDisabled is never suppressed by the unchanged-stack check.
        /// </summary>
        private static void AfterDisable()
        {
            _sourceOwner?.Observe(PlayerExposureWriter.OverrideDisabled);
        }

        /// <summary>
        /// Records the previous flag, or false when the instance is null.
        /// </summary>
        private static void BeforeSnowSet(WeatherSystem __instance, out bool __state)
        {
            __state = __instance != null && __instance._isSnowing;
        }

        /// <summary>
        /// The source observes every setter call on its weather, changed or not; servers are told
        /// only when the flag actually flipped, e.g. setting false over false reaches only the
        /// source.
        /// </summary>
        private static void AfterSnowSet(WeatherSystem __instance, bool __state)
        {
            if (__instance == null)
            {
                return;
            }
            try
            {
                var owner = _sourceOwner;
                if (owner != null && __instance.Pointer == owner._weather.Pointer)
                {
                    owner.Observe(PlayerExposureWriter.SnowSet);
                }
                if (__state == __instance._isSnowing)
                {
                    return;
                }
                foreach (var item in PlayerSurvivalEnvironmentExposureServer.Owners)
                {
                    item.Value.ObserveDirectSnowSet(__instance.Pointer);
                }
            }
            catch (Exception exception)
            {
                FailObservers(exception.Message);
            }
        }

        /// <summary>
        /// Latches the message on the source owner and on every server.
        /// </summary>
        private static void FailObservers(string detail)
        {
            _sourceOwner?.Fail(detail);
            foreach (var item in PlayerSurvivalEnvironmentExposureServer.Owners)
            {
                item.Value.Fail(detail);
            }
        }

        /// <summary>
        /// Points a HarmonyMethod at a static method of this class, looked up by name.
        /// </summary>
        private static HarmonyMethod Hook(string method, int priority)
            => new HarmonyMethod(typeof(PlayerSurvivalEnvironmentExposure), method) { priority = priority };

        /// <summary>
        /// Requires a declared instance method with the exact return type. Its interop method-info
        /// pointer is read, and the first pointer-sized value stored there must equal the module
        /// base plus the given offset. Example: with a base of 0x1000 and an offset of 0x20, that
        /// value must be 0x1020.
        /// </summary>
        private static MethodInfo Entry(Type type, string name, int rva, Type result, params Type[] arguments)
        {
            var method = AccessTools.DeclaredMethod(type, name, arguments);
            if (method == null || method.IsStatic || method.ReturnType != result)
            {
                throw new MissingMethodException(type.FullName, name);
            }
            if (Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method)?.GetValue(null) is not nint info || info == 0)
            {
                throw new InvalidOperationException("Missing native exposure method: " + name);
            }
            var module = ExposureModule("GameAssembly.dll");
            if (module == 0 || Marshal.ReadIntPtr(info) != module + rva)
            {
                throw new InvalidOperationException("Native exposure entry changed: " + name);
            }
            return method;
        }
    }
