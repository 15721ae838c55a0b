/*
 * Measures how much frame time each loaded mod costs by briefly wrapping the mod's per-frame
 * methods in Harmony timing prefixes and postfixes, and keeps a rolling record of frame times and
 * allocation samples for frame statistics. Each Frame call stores the frame delta, takes an
 * allocation sample about once a second, and then advances any running session. RunPerf starts a
 * session through Begin, and Advance moves it through Scanning, Patching, Measuring and
 * Unpatching, each within a small time budget per call. While measuring, the static Slots and
 * Recording fields are published so the probes charge elapsed ticks to methods and mods. When
 * unpatching is done, Report builds the JSON and the summary on a worker task and keeps a copy for
 * LastImpact, while Abort and a watchdog timer end a session early.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Dortelio.Diagnostics;
using RedLoader;
using SonsSdk;
using System.Text.Json.Nodes;
using Debug = UnityEngine.Debug;

namespace Dortelio.Loader;

/// <summary>
/// All session state is static, so only one session exists at a time; a non-null _session is what
/// RunPerf reports as busy.
/// </summary>
internal static class HostPerf
{
    // The timing patches carry this Id so they can be told apart from every other patch.
    private const string HarmonyId = "dortelio.loader.perf";

    /// <summary>
    /// Upper bound accepted for --seconds by TryReadSeconds.
    /// </summary>
    private const int MaxSeconds = 60;
    /// <summary>
    /// Cap on timed methods; once reached, Add counts every further method as skipped and sets
    /// Capped.
    /// </summary>
    private const int MaxMethods = 2000;
    /// <summary>
    /// Number of most expensive methods listed per mod in the report.
    /// </summary>
    private const int TopMethods = 3;
    /// <summary>
    /// Number of mods named in the one-line human summary.
    /// </summary>
    private const int SummaryMods = 5;

    // Time budget per frame for scanning, patching and unpatching. The watchdog stops a
    // session that did not finish on time.
    private static readonly long StepTicks = Stopwatch.Frequency * 4 / 1000;
    /// <summary>
    /// Added to the session length for the watchdog's due time, so a 10 s session is aborted only
    /// if it is still running after 130 s.
    /// </summary>
    private static readonly TimeSpan WatchdogSlack = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Message names looked up with DeclaredOnly on each mod MonoBehaviour; with the declaring type
    /// they also key MessageSlots.
    /// </summary>
    private static readonly string[] Messages = ["Update", "LateUpdate", "FixedUpdate", "OnGUI"];
    /// <summary>
    /// Compared case-sensitively against each native hook's Name, so only these exact lower-case
    /// names are timed.
    /// </summary>
    private static readonly string[] NativeHooks = ["update", "lateupdate", "fixedupdate", "gui"];
    private const int DefaultSeconds = 10;
    /// <summary>
    /// FrameStats sums the newest frame deltas up to this many seconds.
    /// </summary>
    private const double WindowSeconds = 10d;

    /// <summary>
    /// Returned verbatim in the report's notCovered field so readers know the limits of the
    /// numbers.
    /// </summary>
    private const string NotCovered = "Only Update, LateUpdate, FixedUpdate and OnGUI on mod MonoBehaviours, native mod frame callbacks and RedLoader/SonsSdk per-frame event handlers are timed, including everything they call. Not measured: coroutines, Harmony patch bodies on game methods, IL2CPP-side work a mod causes outside those methods (physics, rendering, game systems), async tasks and other threads, a mod's secondary assemblies, and handlers or components registered after the session started.";

    // The report of the last finished session, behind `perf last`.
    private static readonly object ImpactSync = new();
    /// <summary>
    /// Only replaced under ImpactSync and only handed out as deep clones, so callers never share
    /// the stored report.
    /// </summary>
    private static JsonObject? _lastImpact;
    /// <summary>
    /// Read on every Frame call and cleared either by Advance when unpatching ends or by Abort.
    /// </summary>
    private static Session? _session;

    // Read by the probes while a session is measuring.
    private static Dictionary<nint, Slot>? Slots;
    /// <summary>
    /// The probes check this first; it is true only from the first measuring step until the window
    /// closes.
    /// </summary>
    private static bool Recording;
    /// <summary>
    /// Managed thread id captured in Begin; probes ignore calls from any other thread, so slot and
    /// mod counters are only written from this one.
    /// </summary>
    private static int GameThread;

    /// <summary>
    /// Advance only ever moves a session forward through these in declaration order.
    /// </summary>
    private enum Phase
    {
        Scanning,
        Patching,
        Measuring,
        Unpatching
    }

    /// <summary>
    /// One entry per mod id; several assemblies resolving to the same id share it, and FrameTicks
    /// holds the timed ticks of the current frame until CloseFrame folds them into MaxFrameTicks.
    /// </summary>
    private sealed class Mod(string id, string name, string loader)
    {
        internal readonly string Id = id;
        internal readonly string Name = name;
        internal readonly string Loader = loader;
        internal long FrameTicks;
        internal long MaxFrameTicks;
    }

    /// <summary>
    /// One timed method; Overrides lists subclass types whose own timed override of the same
    /// message should stop this base method from being charged.
    /// </summary>
    private sealed class Slot(Mod mod, MethodInfo method, bool message)
    {
        internal readonly Mod Mod = mod;
        internal readonly MethodInfo Method = method;
        internal readonly Type Type = method.DeclaringType!;
        internal readonly bool Message = message;
        internal readonly string Label = HostPerf.Label(method);
        internal Type[]? Overrides;
        internal bool Patched;
        internal long Ticks;
        internal long Calls;

        /// <summary>
        /// Called from After, so each timed call adds to the method's totals and to its mod's
        /// running frame total in one step.
        /// </summary>
        internal void Add(long ticks)
        {
            Ticks += ticks;
            Calls++;
            Mod.FrameTicks += ticks;
        }

        /// <summary>
        /// Grows the array by one per call; LinkOverrides calls it only before patching, when no
        /// probe reads it yet.
        /// </summary>
        internal void AddOverride(Type type)
        {
            var existing = Overrides ?? [];
            Array.Resize(ref existing, existing.Length + 1);
            existing[^1] = type;
            Overrides = existing;
        }
    }

    /// <summary>
    /// Passed from prefix to postfix as Harmony's __state; a default Probe has a null Slot, so
    /// After records nothing for it.
    /// </summary>
    private readonly struct Probe(Slot? slot, long started)
    {
        internal readonly Slot? Slot = slot;
        internal readonly long Started = started;
    }

    // Unscaled frame times in seconds, written on the game thread and read under Sync.
    private static readonly object Sync = new();
    /// <summary>
    /// 16384 deltas is about 273 s at 60 fps, well beyond the 10 s window FrameStats reads.
    /// </summary>
    private const int RingSize = 16384;
    private static readonly float[] Ring = new float[RingSize];
    private static int _ringNext;
    private static int _ringCount;
    /// <summary>
    /// With about one sample per second, 12 samples cover roughly the last 12 s, enough for
    /// FrameStats' 11 s lookback.
    /// </summary>
    private const int AllocationSamples = 12;
    private static readonly long[] AllocatedAt = new long[AllocationSamples];
    private static readonly long[] Allocated = new long[AllocationSamples];
    private static int _allocationNext;
    private static int _allocationCount;
    /// <summary>
    /// Starts at zero, so the very first Frame call takes a sample.
    /// </summary>
    private static long _nextAllocationSample;

    /// <summary>
    /// Everything one measurement needs, created in Begin and only changed by the game thread until
    /// Report reads it.
    /// </summary>
    private sealed class Session(Dortelio.Diagnostics.ConsoleSubmission request, int seconds)
    {
        internal readonly Dortelio.Diagnostics.ConsoleSubmission Request = request;
        internal readonly int Seconds = seconds;
        /// <summary>
        /// Room for an average of 1000 frames per second; later frames are still counted in Frames
        /// but not stored.
        /// </summary>
        internal readonly float[] FrameMs = new float[seconds * 1000];

        /// <summary>
        /// Cursor below is reused by Scanning, Patching and Unpatching and reset to zero at each
        /// hand-over.
        /// </summary>
        internal Phase Phase;
        internal int Cursor;
        internal int Timed;
        internal int Skipped;
        internal bool Capped;
        internal int Frames;
        internal double MaxFrameMs;
        /// <summary>
        /// Zero means the measuring window has not opened yet.
        /// </summary>
        internal long MeasureStart;
        internal long MeasureEnd;
        internal long LastFrame;
        internal DateTimeOffset EndedUtc;
        internal Timer? Watchdog;
        /// <summary>
        /// Patches made through this instance carry HarmonyId, so UnpatchSelf removes only the
        /// timing patches and never the mods' own.
        /// </summary>
        internal readonly Harmony Harmony = new(HarmonyId);

        /// <summary>
        /// 800 and 0 are Harmony's First and Last priorities, so the probe starts before and stops
        /// after other prefixes and postfixes on the same method.
        /// </summary>
        internal readonly HarmonyMethod Prefix = new(typeof(HostPerf), nameof(Before)) { priority = 800 };
        internal readonly HarmonyMethod OverridablePrefix = new(typeof(HostPerf), nameof(BeforeOverridable)) { priority = 800 };
        internal readonly HarmonyMethod Postfix = new(typeof(HostPerf), nameof(After)) { priority = 0 };

        // Maps a scanned assembly to its mod.
        internal readonly Dictionary<Assembly, Mod> Assemblies = [];
        internal readonly List<Mod> Mods = [];

        /// <summary>
        /// Keyed by method handle value, the same key the probes read from __originalMethod; this
        /// dictionary is what gets published to the static Slots.
        /// </summary>
        internal readonly Dictionary<nint, Slot> Slots = [];
        /// <summary>
        /// Keyed by declaring type and message name so LinkOverrides can find a base class's slot
        /// for the same message.
        /// </summary>
        internal readonly Dictionary<(Type, string), Slot> MessageSlots = [];
        /// <summary>
        /// Insertion order of slots; Patching and Unpatching walk it with Cursor across several
        /// calls.
        /// </summary>
        internal readonly List<Slot> Order = [];
        // Snapshot of Assemblies for the scanning phase.
        internal KeyValuePair<Assembly, Mod>[] Scan = [];
    }

    /// <summary>
    /// Each call records one frame and then lets a running session take its step, so a session only
    /// advances as fast as Frame is called.
    /// </summary>
    internal static void Frame()
    {
        var deltaTime = UnityEngine.Time.unscaledDeltaTime;
        var now = Stopwatch.GetTimestamp();
        // Allocations are sampled about once a second
        var allocated = -1L;

        // The allocation counter is read outside the lock and at most about once a second.
        if (now >= _nextAllocationSample)
        {
            allocated = GC.GetTotalAllocatedBytes();
            _nextAllocationSample = now + Stopwatch.Frequency;
        }

        // Taken because FrameStats reads the same rings from its caller's thread.
        lock (Sync)
        {
            Ring[_ringNext] = deltaTime;
            // Wraps to the start after 16384 entries, overwriting the oldest delta.
            _ringNext = (_ringNext + 1) % RingSize;
            if (_ringCount < RingSize)
            {
                _ringCount++;
            }

            if (allocated >= 0)
            {
                AllocatedAt[_allocationNext] = now;
                Allocated[_allocationNext] = allocated;
                _allocationNext = (_allocationNext + 1) % AllocationSamples;
                if (_allocationCount < AllocationSamples)
                {
                    _allocationCount++;
                }
            }
        }

        // Read once into a local, because Advance or Abort may clear _session during this step.
        var session = _session;
        if (session is not null)
        {
            Advance(session, now);
        }
    }

    /// <summary>
    /// Frame statistics over roughly the last 10 s; for example, at a steady 16 ms per frame about
    /// 625 frames fill the window.
    /// </summary>
    internal static JsonObject FrameStats()
    {
        float[] frames;
        var reference = 0L;
        var referenceBytes = 0L;
        var now = Stopwatch.GetTimestamp();
        var totalBytes = GC.GetTotalAllocatedBytes();
        lock (Sync)
        {
            // newest to oldest until ~10 s is down; the newest frame always counts even
            // when a single pause already spans it
            var count = 0;
            var seconds = 0d;
            for (var index = 0; index < _ringCount; index++)
            {
                // Index runs backwards from the newest entry; adding RingSize before the modulo
                // keeps it non-negative after wrapping.
                var delta = Ring[((_ringNext - 1 - index) + RingSize) % RingSize];
                if (index > 0 && seconds + delta > WindowSeconds)
                {
                    break;
                }

                seconds += delta;
                count++;
            }

            // The copy takes the same count of frames oldest first and converts seconds to
            // milliseconds, so total below is in milliseconds.
            frames = new float[count];
            for (var index = 0; index < count; index++)
            {
                frames[index] = Ring[((_ringNext - count + index) + RingSize) % RingSize] * 1000f;
            }

            // Walks allocation samples from oldest to newest and keeps the first within 11 s,
            // which gives the longest span to average over.
            for (var index = _allocationCount; index > 0; index--)
            {
                var slot = ((_allocationNext - index) + AllocationSamples) % AllocationSamples;
                // the oldest sample at most 11 s back
                if (now - AllocatedAt[slot] <= 11 * Stopwatch.Frequency)
                {
                    reference = AllocatedAt[slot];
                    referenceBytes = Allocated[slot];
                    break;
                }
            }
        }

        double total = 0d;
        foreach (var delta in frames)
        {
            total += delta;
        }

        Array.Sort(frames);
        // 2x the median, floored at 100 ms
        var spike = Math.Max(2d * Percentile(frames, 0.50), 100d);
        var lag = 0;
        // Frames are sorted ascending, so counting from the top stops at the first frame that is
        // not a spike.
        for (var index = frames.Length - 1; index >= 0 && frames[index] > spike; index--)
        {
            lag++;
        }

        var elapsed = now - reference;
        // Zero when no sample qualifies or it is under half a second old; otherwise, for example,
        // 50,000,000 bytes over 10 s gives 5,000,000 per second, and a negative difference is
        // clamped to zero.
        var bytesPerSecond = reference == 0 || elapsed < Stopwatch.Frequency / 2 ? 0
            : (long)(Math.Max(0L, totalBytes - referenceBytes) * Stopwatch.Frequency / (double)elapsed);
        // windowSeconds comes from the summed frame deltas, not from wall-clock time.
        return new JsonObject
        {
            ["windowSeconds"] = Math.Round(total / 1000d, 2),
            ["frames"] = frames.Length,
            ["fps"] = total > 0 ? Math.Round(frames.Length * 1000d / total, 1) : 0d,
            ["frameMs"] = FrameMs(frames.Length == 0 ? 0 : total / frames.Length, frames,
                frames.Length == 0 ? 0 : frames[^1]),
            ["tickLag"] = lag,
            ["gc"] = new JsonObject
            {
                ["gen0"] = GC.CollectionCount(0),
                ["gen1"] = GC.CollectionCount(1),
                ["gen2"] = GC.CollectionCount(2),
                ["pauseMs"] = Math.Round(GC.GetTotalPauseDuration().TotalMilliseconds, 1),
                ["allocatedBytesPerSecond"] = bytesPerSecond,
                ["heapBytes"] = GC.GetTotalMemory(false)
            }
        };
    }

    /// <summary>
    /// Null until a session has finished; each caller gets its own copy.
    /// </summary>
    internal static JsonObject? LastImpact()
    {
        lock (ImpactSync)
        {
            return _lastImpact?.DeepClone().AsObject();
        }
    }

    /// <summary>
    /// Validates the request and starts a session; the reply is sent only later, from Report or
    /// Abort, unless a check fails here.
    /// </summary>
    internal static void RunPerf(Dortelio.Diagnostics.ConsoleSubmission request)
    {
        if (!Host.IsMainThread)
        {
            // Dispatched on the bridge thread: patching and mod scanning belong to the game thread
            if (Host.Initialized)
            {
                // Re-enters on the game thread with the same request, where the checks below run.
                Host.Post(() => RunPerf(request));
            }
            else
            {
                HostCommands.Respond(request, false, "The game thread is not running yet.", null, "not-ready");
            }

            return;
        }

        if (!TryReadSeconds(request.Arguments, out var seconds))
        {
            HostCommands.Respond(request, false, $"Usage: perf [--seconds <1-{MaxSeconds}>]", null, "invalid-arguments");
            return;
        }

        // Checked after argument parsing, so a malformed request gets the usage message even while
        // busy.
        if (_session is not null)
        {
            HostCommands.Respond(request, false, "A perf session is already running.", null, "busy");
            return;
        }

        // Sessions are refused unless Harmony support reports it is fit for patching.
        if (HarmonySupport.CreateState()?.SafeForHarmonyPatches != true)
        {
            HostCommands.Respond(request, false, "Harmony patching is not available here, so mods cannot be timed.", null, "unavailable");
            return;
        }

        try
        {
            // If Begin throws, _session stays null and nothing has been patched yet.
            _session = Begin(request, seconds);
        }
        catch (Exception exception)
        {
            HostCommands.Respond(request, false, $"Perf could not start: {exception.Message}", null, null);
        }
    }

    /// <summary>
    /// Ends a running session through Abort, which unpatches and answers its request with an error.
    /// </summary>
    internal static void Shutdown()
    {
        var session = _session;
        if (session is not null)
        {
            Abort(session, "The perf session was stopped because the server is shutting down.", "unavailable");
        }
    }

    /// <summary>
    /// MapAssemblies must run first, because Add attributes methods through session.Assemblies and
    /// EntryType searches its keys. Callbacks and event handlers are collected at once, while the
    /// MonoBehaviour scan is left to Advance through the Scan snapshot.
    /// </summary>
    private static Session Begin(Dortelio.Diagnostics.ConsoleSubmission request, int seconds)
    {
        GameThread = Environment.CurrentManagedThreadId;
        var session = new Session(request, seconds);
        MapAssemblies(session);
        Collect(session, "native mod callbacks", AddNativeCallbacks);
        Collect(session, "RedLoader event handlers", AddRedLoaderHandlers);
        Collect(session, "SonsSdk event handlers", AddSonsSdkHandlers);
        session.Scan = [.. session.Assemblies];

        // A one-shot timer on a pool thread whose callback posts Abort to the game thread; Abort
        // ignores it if this session has already ended.
        session.Watchdog = new Timer(_ => Host.Post(() => Abort(session,
            "The perf session did not finish in time and was stopped.", "timeout")),
            null, (seconds + (int)WatchdogSlack.TotalSeconds) * 1000L, Timeout.Infinite);
        return session;
    }

    /// <summary>
    /// One step per Frame call, held to about StepTicks of work; any exception aborts the session
    /// and removes its patches.
    /// </summary>
    private static void Advance(Session session, long now)
    {
        try
        {
            var deadline = Stopwatch.GetTimestamp() + StepTicks;
            switch (session.Phase)
            {
                case Phase.Scanning:
                    // The deadline is checked after each assembly, so every call scans at least
                    // one, and one large assembly can overrun the budget.
                    while (session.Cursor < session.Scan.Length)
                    {
                        (var assembly, var mod) = session.Scan[session.Cursor++];
                        AddMessages(session, assembly, mod);
                        if (Stopwatch.GetTimestamp() >= deadline)
                        {
                            return;
                        }
                    }

                    // Overrides are linked before patching, so a base probe can skip
                    // instances whose own override is timed - see BeforeOverridable.
                    LinkOverrides(session);
                    session.Cursor = 0;
                    session.Phase = Phase.Patching;
                    break;

                case Phase.Patching:
                    // Checked before each patch, so a patch never starts once the budget is used
                    // up.
                    while (session.Cursor < session.Order.Count && Stopwatch.GetTimestamp() < deadline)
                    {
                        Patch(session, session.Order[session.Cursor++]);
                    }

                    if (session.Cursor < session.Order.Count)
                    {
                        break;
                    }

                    // Measuring starts on the next Frame call, not in this one.
                    session.Phase = Phase.Measuring;
                    break;

                case Phase.Measuring:
                    if (session.MeasureStart == 0)
                    {
                        // The window opens here; the first frame is closed on the next call.
                        session.MeasureStart = session.LastFrame = now;
                        // Slots is published before Recording is set, so a recording probe always
                        // finds the dictionary.
                        Slots = session.Slots;
                        Recording = true;
                        break;
                    }

                    // Each later call closes the frame that ended since the previous call.
                    CloseFrame(session, now);
                    // For example, with 10 s the window closes on the first call at least 10 s of
                    // stopwatch ticks after MeasureStart.
                    if (now - session.MeasureStart < session.Seconds * Stopwatch.Frequency)
                    {
                        break;
                    }

                    // Recording stops before the patches come off, so no probe charges time after
                    // the window ends.
                    Recording = false;
                    Slots = null;
                    session.MeasureEnd = now;
                    session.EndedUtc = DateTimeOffset.UtcNow;
                    session.Cursor = 0;
                    session.Phase = Phase.Unpatching;
                    break;

                case Phase.Unpatching:
                    // Unpatching goes one method at a time under the same budget, only for methods
                    // that were patched.
                    while (session.Cursor < session.Order.Count && Stopwatch.GetTimestamp() < deadline)
                    {
                        var slot = session.Order[session.Cursor++];
                        if (!slot.Patched)
                        {
                            continue;
                        }

                        try
                        {
                            session.Harmony.Unpatch(slot.Method, HarmonyPatchType.All, HarmonyId);
                        }
                        catch (Exception)
                        {
                            // Unpatch(session.Harmony) below removes whatever is left
                        }
                    }

                    if (session.Cursor < session.Order.Count)
                    {
                        break;
                    }

                    // A final sweep removes any timing patch that the per-method unpatching left
                    // behind.
                    Unpatch(session.Harmony);
                    session.Watchdog?.Dispose();
                    // Cleared before the report task starts, so a new session can begin while the
                    // report is still being built.
                    _session = null;
                    _ = Task.Run(() => Report(session));
                    break;
            }
        }
        catch (Exception exception)
        {
            Abort(session, $"Perf failed: {exception.Message}", "failed");
        }
    }

    /// <summary>
    /// A frame's length is the time between two measuring steps; only the first FrameMs.Length of
    /// them are stored, but all are counted and can raise the maximum.
    /// </summary>
    private static void CloseFrame(Session session, long now)
    {
        var deltaMs = Ms(now - session.LastFrame);
        session.LastFrame = now;
        if (session.Frames < session.FrameMs.Length)
        {
            session.FrameMs[session.Frames] = (float)deltaMs;
        }

        session.Frames++;
        if (deltaMs > session.MaxFrameMs)
        {
            session.MaxFrameMs = deltaMs;
        }

        // Each mod's frame total is folded into its worst frame and reset for the next frame.
        foreach (var mod in session.Mods)
        {
            if (mod.FrameTicks > mod.MaxFrameTicks)
            {
                mod.MaxFrameTicks = mod.FrameTicks;
            }

            mod.FrameTicks = 0;
        }
    }

    /// <summary>
    /// The identity check makes repeated or late calls, such as a watchdog firing after a newer
    /// session started, do nothing.
    /// </summary>
    private static void Abort(Session session, string human, string error)
    {
        if (!ReferenceEquals(_session, session))
        {
            return;
        }

        Recording = false;
        Slots = null;
        _session = null;
        session.Watchdog?.Dispose();
        Unpatch(session.Harmony);
        HostCommands.Respond(session.Request, false, human, null, error);
    }

    /// <summary>
    /// Failures are logged instead of thrown, so Abort and Advance always go on to reply.
    /// </summary>
    private static void Unpatch(Harmony harmony)
    {
        try
        {
            harmony.UnpatchSelf();
        }
        catch (Exception exception)
        {
            RuntimeEntryPoint.LogSource?.LogWarning($"Perf timing patches could not all be removed: {exception.Message}");
        }
    }

    /// <summary>
    /// Overridable methods get the prefix that reads the instance; all others get the cheaper one.
    /// </summary>
    private static void Patch(Session session, Slot slot)
    {
        // A method with overrides gets the prefix that skips instances whose override is timed
        try
        {
            session.Harmony.Patch(slot.Method,
                slot.Overrides is null ? session.Prefix : session.OverridablePrefix,
                session.Postfix);
            // Only methods marked Patched are unpatched individually and counted in the report.
            slot.Patched = true;
            session.Timed++;
        }
        catch (Exception)
        {
            // A method that cannot be patched is skipped and counted
            session.Skipped++;
        }
    }

    // Assemblies are matched by file name against loaded mods and inventory entries; the
    // loader's own assemblies and anything in its directory never qualify.
    private static void MapAssemblies(Session session)
    {
        // Only file names are compared, case-insensitively, so the same file name in two folders
        // counts as one.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var load in HostMods.LoadResults)
        {
            AddFile(files, load.AssemblyPath);
        }

        foreach (var entry in LoaderState.CurrentInventory?.Entries ?? [])
        {
            AddFile(files, entry?.AssemblyPath);
        }

        var own = new HashSet<Assembly>
        {
            typeof(HostPerf).Assembly,
            // the referenced loader and SDK assemblies must never be timed as mods
            typeof(ConsoleSubmission).Assembly,
            typeof(GlobalEvents).Assembly,
            typeof(SdkEvents).Assembly,
            typeof(Paths).Assembly,
            typeof(BasePlugin).Assembly
        };
        // Assemblies in this directory are excluded even when a mod record names their file.
        var directory = DirectoryOf(typeof(HostPerf).Assembly.Location);
        var mods = new Dictionary<string, Mod>(StringComparer.OrdinalIgnoreCase);
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                // Dynamic and collectible assemblies, and the listed loader and SDK assemblies,
                // are never mapped.
                if (assembly.IsDynamic || assembly.IsCollectible || own.Contains(assembly))
                {
                    continue;
                }

                var location = assembly.Location;
                if (string.IsNullOrEmpty(location) || !files.Contains(Path.GetFileName(location))
                    || string.Equals(DirectoryOf(location), directory, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A file-name match alone is not enough; the loader must also return a load record
                // for the location.
                var load = HostMods.FindByAssembly(location);
                if (load is null)
                {
                    continue;
                }

                // The mod key falls back from Id to Name to the assembly's simple name, and
                // assemblies resolving to one key merge into a single Mod.
                var id = !string.IsNullOrEmpty(load.Id) ? load.Id : !string.IsNullOrEmpty(load.Name) ? load.Name : assembly.GetName().Name!;
                if (!mods.TryGetValue(id, out var mod))
                {
                    mod = new Mod(id, string.IsNullOrEmpty(load.Name) ? id : load.Name, load.Loader);
                    mods.Add(id, mod);
                    session.Mods.Add(mod);
                }

                session.Assemblies[assembly] = mod;
            }
            catch (Exception)
            {
                // One unreadable assembly must not cost the rest of the report
            }
        }
    }

    /// <summary>
    /// Runs one collector and logs a warning if it throws, so later sources are still collected.
    /// </summary>
    private static void Collect(Session session, string what, Action<Session> collect)
    {
        try
        {
            collect(session);
        }
        catch (Exception exception)
        {
            // One handler source failing must not cost the rest of the report
            RuntimeEntryPoint.LogSource?.LogWarning($"Perf could not read {what}: {exception.Message}");
        }
    }

    // Native hooks are resolved on the entrypoint type that the candidate snapshot matched
    // for the mod's assembly.
    private static void AddNativeCallbacks(Session session)
    {
        var candidates = ModHost.Candidates;
        // Only active entries are read, and only their hooks whose Name is one of NativeHooks.
        foreach (var entry in ModRuntime.State.Mods)
        {
            if (!entry.Active)
            {
                continue;
            }

            Type? type = null;
            foreach (var hook in entry.Hooks)
            {
                if (Array.IndexOf(NativeHooks, hook.Name) < 0)
                {
                    continue;
                }

                // Resolved once per entry, on its first matching hook; if it cannot be resolved
                // the entry's remaining hooks are skipped.
                type ??= EntryType(session, entry, candidates);
                if (type is null)
                {
                    break;
                }

                // The callback must be a public static parameterless method declared on that type
                // itself; a null result is ignored by Add.
                Add(session, type.GetMethod(hook.MethodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly,
                    null, [], null));
            }
        }
    }

    /// <summary>
    /// Finds the candidate whose manifest and assembly paths both match the entry, then loads its
    /// matched entrypoint type from a mapped assembly; any miss returns null.
    /// </summary>
    private static Type? EntryType(Session session, ModRuntimeEntry entry, IReadOnlyList<ModCandidateSnapshot> candidates)
    {
        var candidate = candidates.FirstOrDefault(item => item is not null && SamePath(item.ManifestPath, entry.ManifestPath)
            && SamePath(item.AssemblyPath, entry.AssemblyPath));
        if (string.IsNullOrEmpty(candidate?.MatchedEntrypointTypeName))
        {
            return null;
        }

        foreach (var assembly in session.Assemblies.Keys)
        {
            if (SamePath(assembly.Location, entry.AssemblyPath))
            {
                return assembly.GetType(candidate.MatchedEntrypointTypeName!, throwOnError: false);
            }
        }

        return null;
    }

    private static void AddRedLoaderHandlers(Session session)
    {
        // Each per-frame RedLoader event contributes its current subscribers.
        AddHandlers(session, GlobalEvents.OnUpdate.GetSubscribers());
        AddHandlers(session, GlobalEvents.OnLateUpdate.GetSubscribers());
        AddHandlers(session, GlobalEvents.OnFixedUpdate.GetSubscribers());
        AddHandlers(session, GlobalEvents.OnGUI.GetSubscribers());
    }

    private static void AddSonsSdkHandlers(Session session)
    {
        AddHandlers(session, SdkEvents.OnInWorldUpdate.GetSubscribers());
    }

    /// <summary>
    /// Each subscriber's delegate method is attributed through its declaring type's assembly, so
    /// methods outside mapped assemblies are dropped by Add.
    /// </summary>
    private static void AddHandlers(Session session, MelonEventBase<LemonAction>.MelonEventSubscriber[]? subscribers)
    {
        if (subscribers is null)
        {
            return;
        }

        foreach (var subscriber in subscribers)
        {
            if (subscriber is not null && subscriber.del is not null)
            {
                Add(session, subscriber.del.Method);
            }
        }
    }

    private static void AddMessages(Session session, Assembly assembly, Mod mod)
    {
        foreach (var type in Types(assembly))
        {
            try
            {
                // Only classes deriving from MonoBehaviour are considered.
                if (type is null || type.IsInterface || !typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(type))
                {
                    continue;
                }

                // Concrete, closed types must be registered with IL2CPP to be kept; abstract and
                // open generic types skip that check and can still serve as bases in
                // LinkOverrides.
                if (!type.IsAbstract && !type.ContainsGenericParameters && !ClassInjector.IsTypeRegisteredInIl2Cpp(type))
                {
                    continue;
                }

                foreach (var message in Messages)
                {
                    // Any visibility, instance, parameterless and declared on this type only.
                    var method = type.GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                        null, [], null);
                    if (method is not null)
                    {
                        Add(session, method, message: true, mod);
                    }
                }
            }
            catch (Exception)
            {
                // One unreadable type must not cost the rest of the report
            }
        }
    }

    // DeclaredOnly everywhere above: a subclass without its own Update() must never be
    // timed and charged for its base's work.
    private static void Add(Session session, MethodInfo? method, bool message = false, Mod? mod = null)
    {
        // A given mod is used as is for messages; otherwise a method outside the mapped assemblies
        // returns here without counting as skipped.
        if (method?.DeclaringType is not { } type || (mod is null && !session.Assemblies.TryGetValue(type.Assembly, out mod)))
        {
            return;
        }

        // A method found by more than one source is timed once, under the first mod that added it.
        var key = method.MethodHandle.Value;
        if (session.Slots.ContainsKey(key))
        {
            return;
        }

        // Methods Harmony cannot wrap here count as skipped: abstract, generic, on generic types,
        // or without an IL body.
        if (method.IsAbstract || method.IsGenericMethod || type.IsGenericType || method.GetMethodBody() is null)
        {
            session.Skipped++;
            return;
        }

        // With 2000 slots already taken, each further method only raises Skipped.
        if (session.Order.Count >= MaxMethods)
        {
            session.Skipped++;
            session.Capped = true;
            return;
        }

        var slot = new Slot(mod, method, message);
        session.Slots.Add(key, slot);
        session.Order.Add(slot);
        if (message)
        {
            session.MessageSlots[(type, method.Name)] = slot;
        }
    }

    /// <summary>
    /// For every message slot, each ancestor up to MonoBehaviour with a slot for the same message
    /// records the subclass. For example, with A.Update, B : A and C : B both overriding it, A's
    /// slot lists B and C, and B's lists C.
    /// </summary>
    private static void LinkOverrides(Session session)
    {
        foreach (var slot in session.Order)
        {
            if (!slot.Message)
            {
                continue;
            }

            for (var type = slot.Type.BaseType; type is not null && type != typeof(UnityEngine.MonoBehaviour); type = type.BaseType)
            {
                if (session.MessageSlots.TryGetValue((type, slot.Method.Name), out var @base))
                {
                    @base.AddOverride(slot.Type);
                }
            }
        }
    }

    // The prefixes are void so the original always runs: timing measures, it never
    // changes behaviour. Off the game thread or outside a measurement nothing is recorded.
    private static void Before(MethodBase __originalMethod, out Probe __state)
    {
        __state = default;
        // Any early return leaves a default state, so the postfix records nothing.
        if (!Recording || Environment.CurrentManagedThreadId != GameThread)
        {
            return;
        }

        var slots = Slots;
        // One prefix serves every patched method, so the method is found by its handle.
        if (slots is not null && slots.TryGetValue(__originalMethod.MethodHandle.Value, out var slot))
        {
            __state = new Probe(slot, Stopwatch.GetTimestamp());
        }
    }

    // A base message method is not timed when the instance's type overrides it, since the
    // override is timed itself.
    private static void BeforeOverridable(object? __instance, MethodBase __originalMethod, out Probe __state)
    {
        __state = default;
        if (!Recording || Environment.CurrentManagedThreadId != GameThread)
        {
            return;
        }

        var slots = Slots;
        if (slots is null || !slots.TryGetValue(__originalMethod.MethodHandle.Value, out var slot))
        {
            return;
        }

        // Walks from the instance's type up to the slot's type; for example, a D : C instance
        // where C overrides Update returns at C, while an instance of the declaring type itself is
        // always timed.
        for (var type = __instance?.GetType(); type is not null && type != slot.Type; type = type.BaseType)
        {
            if (Array.IndexOf(slot.Overrides!, type) >= 0)
            {
                return;
            }
        }

        __state = new Probe(slot, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// The measured span includes everything the method calls, and it is charged to the slot and to
    /// its mod's current frame.
    /// </summary>
    private static void After(Probe __state)
    {
        __state.Slot?.Add(Stopwatch.GetTimestamp() - __state.Started);
    }

    /// <summary>
    /// Runs on a pool task; the stored copy carries an "at" field with the end time that the reply
    /// does not.
    /// </summary>
    private static void Report(Session session)
    {
        try
        {
            var report = BuildReport(session, out var human);
            var last = report.DeepClone().AsObject();
            last["at"] = HostOutput.Utc(session.EndedUtc);
            lock (ImpactSync)
            {
                _lastImpact = last;
            }

            HostCommands.Respond(session.Request, true, human, report, null);
        }
        catch (Exception exception)
        {
            HostCommands.Respond(session.Request, false, $"Perf failed: {exception.Message}", null, null);
        }
    }

    private static JsonObject BuildReport(Session session, out string human)
    {
        var frames = session.Frames;
        // Only stored frame times are sorted for p95, while the average uses the full window and
        // every counted frame.
        var sorted = new float[Math.Min(frames, session.FrameMs.Length)];
        Array.Copy(session.FrameMs, sorted, sorted.Length);
        Array.Sort(sorted);
        var ticks = session.MeasureEnd - session.MeasureStart;
        var average = frames == 0 ? 0d : Ms(ticks) / frames;

        var hooks = CountHooks(session);
        // Only patched slots contribute, grouped by mod.
        var patched = session.Order.Where(slot => slot.Patched).ToLookup(slot => slot.Mod);
        var mods = new List<(Mod mod, double perFrame, JsonObject entry)>();
        foreach (var mod in session.Mods)
        {
            var slots = patched[mod].ToArray();
            hooks.TryGetValue(mod, out var hookCount);
            // A mod with no timed methods and no hooks is left out of the report.
            if (slots.Length == 0 && hookCount == 0)
            {
                continue;
            }

            long modTicks = 0;
            long modCalls = 0;
            foreach (var slot in slots)
            {
                modTicks += slot.Ticks;
                modCalls += slot.Calls;
            }

            var top = new JsonArray();
            // Up to three methods that ran, by total ticks.
            foreach (var slot in slots.Where(item => item.Calls > 0).OrderByDescending(item => item.Ticks).Take(TopMethods))
            {
                top.Add(new JsonObject
                {
                    ["method"] = slot.Label,
                    ["msPerFrame"] = Math.Round(PerFrame(slot.Ticks, frames), 3)
                });
            }

            // For example, 50 ms of timed work over 600 frames gives about 0.083 ms per frame, and
            // a share of 0.005 of a 10 s window.
            var perFrame = PerFrame(modTicks, frames);
            mods.Add((mod, perFrame, new JsonObject
            {
                ["id"] = mod.Id,
                ["name"] = mod.Name,
                ["loader"] = mod.Loader,
                ["msPerFrame"] = Math.Round(perFrame, 3),
                ["maxFrameMs"] = Math.Round(Ms(mod.MaxFrameTicks), 3),
                ["calls"] = modCalls,
                ["share"] = ticks > 0 ? Math.Round(modTicks / (double)ticks, 4) : 0d,
                ["methods"] = slots.Length,
                ["hooks"] = hookCount,
                ["top"] = top
            }));
        }

        // Mods are listed from most to least time per frame.
        mods.Sort((a, b) => b.perFrame.CompareTo(a.perFrame));
        var list = new JsonArray();
        foreach (var item in mods)
        {
            list.Add(item.entry);
        }

        var p95 = Percentile(sorted, 0.95);
        var human_ = new StringBuilder(FormattableString.Invariant(
            $"Perf over {Ms(ticks) / 1000d:0.0} s, {frames} frames (avg {average:0.00} ms, p95 {p95:0.00} ms, max {session.MaxFrameMs:0.00} ms)."));
        // The summary names at most five mods, and only those with measured time.
        var shown = mods.Where(item => item.perFrame > 0).Take(SummaryMods).ToArray();
        human_.Append(shown.Length == 0 ? " No timed mod method ran."
            : " " + string.Join(", ", shown.Select(item => FormattableString.Invariant($"{item.mod.Name} {item.perFrame:0.000} ms/frame"))) + ".");
        human_.Append(FormattableString.Invariant($" {session.Timed} methods timed, {session.Skipped} skipped"));
        // Names the limit only when the method cap was hit.
        human_.Append(session.Capped ? FormattableString.Invariant($" (limit {MaxMethods}).") : ".");
        human = human_.ToString();

        return new JsonObject
        {
            ["windowSeconds"] = Math.Round(Ms(ticks) / 1000d, 2),
            ["frames"] = frames,
            ["frameMs"] = FrameMs(average, sorted, session.MaxFrameMs),
            ["patched"] = session.Timed,
            ["skipped"] = session.Skipped,
            ["mods"] = list,
            ["notCovered"] = NotCovered
        };
    }

    // A mod's hook count is the number of distinct methods its assemblies patch; the
    // timing patches themselves are excluded.
    private static Dictionary<Mod, int> CountHooks(Session session)
    {
        var found = new Dictionary<Mod, HashSet<MethodBase>>();
        // Snapshot of all patched methods in the process, read record by record.
        foreach (var method in Harmony.GetAllPatchedMethods().ToArray())
        {
            try
            {
                var info = Harmony.GetPatchInfo(method);
                if (info is null)
                {
                    continue;
                }

                // Every patch kind counts, and a method patched several ways by one mod is added
                // to its set once.
                foreach (var patch in info.Prefixes.Concat(info.Postfixes)
                             .Concat(info.Transpilers).Concat(info.Finalizers).Concat(info.ILManipulators))
                {
                    // Timing patches carry HarmonyId and are never counted.
                    if (patch is null || patch.owner == HarmonyId)
                    {
                        continue;
                    }

                    var assembly = patch.PatchMethod?.DeclaringType?.Assembly;
                    if (assembly is not null && session.Assemblies.TryGetValue(assembly, out var mod))
                    {
                        if (!found.TryGetValue(mod, out var methods))
                        {
                            found[mod] = methods = [];
                        }

                        methods.Add(method);
                    }
                }
            }
            catch (Exception)
            {
                // One unreadable record is simply not counted
            }
        }

        return found.ToDictionary(pair => pair.Key, pair => pair.Value.Count);
    }

    /// <summary>
    /// Shared by FrameStats and BuildReport; the input array must already be sorted ascending.
    /// </summary>
    private static JsonObject FrameMs(double average, float[] sorted, double max) => new()
    {
        ["avg"] = Math.Round(average, 2),
        ["p95"] = Math.Round(Percentile(sorted, 0.95), 2),
        ["max"] = Math.Round(max, 2)
    };

    // Nearest-rank on samples in milliseconds.
    private static double Percentile(float[] sorted, double fraction)
    {
        return sorted.Length == 0 ? 0 : sorted[Math.Clamp((int)Math.Ceiling(fraction * sorted.Length) - 1, 0, sorted.Length - 1)];
    }

    /// <summary>
    /// Converts stopwatch ticks to milliseconds at the stopwatch's own frequency.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency;

    /// <summary>
    /// Zero frames give zero rather than dividing by zero.
    /// </summary>
    private static double PerFrame(long ticks, int frames) => frames == 0 ? 0 : Ms(ticks) / frames;

    // Accepts no arguments or exactly `--seconds <n>`.
    private static bool TryReadSeconds(string? arguments, out int seconds)
    {
        seconds = DefaultSeconds;
        // Null or blank arguments give the default of 10 seconds.
        var tokens = (arguments ?? "").Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return true;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "--seconds 30" passes while
        // "--seconds +30" and "--seconds 0" fail.
        return tokens.Length == 2 && tokens[0] == "--seconds"
            && int.TryParse(tokens[1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
            && seconds is >= 1 and <= MaxSeconds;
    }

    /// <summary>
    /// Keeps the types that did load from a partly broken assembly, and returns an empty array on
    /// any other failure.
    /// </summary>
    private static Type[] Types(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // Unresolvable types are reported as null; the rest are real and must not be lost
            return exception.Types;
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Stores only the file name; blank paths and paths Path rejects are ignored.
    /// </summary>
    private static void AddFile(HashSet<string> files, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            files.Add(Path.GetFileName(path));
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Full directory of a path, or null for an empty or unreadable path.
    /// </summary>
    private static string? DirectoryOf(string? path)
    {
        try
        {
            return string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(Path.GetFullPath(path));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Blank paths never match, not even each other; others compare as full paths,
    /// case-insensitively.
    /// </summary>
    private static bool SamePath(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private const int MaxLabelLength = 200;

    /// <summary>
    /// Type and method name used in the report, cut to the first 200 characters when longer.
    /// </summary>
    private static string Label(MethodInfo method)
    {
        var label = $"{method.DeclaringType!.FullName ?? method.DeclaringType.Name}.{method.Name}";
        return label.Length <= MaxLabelLength ? label : label[..MaxLabelLength];
    }
}
