/*
 * Records a time-limited JSON Lines performance trace for a single launch, started only when a
 * flag file is present in the capture directory. Initialize opens the output file and starts a
 * background writer thread that drains a bounded queue; every event goes through Emit into that
 * queue. Tick, called once per loader Update, measures gaps between ticks, reports hitches, and
 * once a second flushes a "window" record with frame statistics, Unity profiler counters,
 * Harmony-hooked native method timings and managed callback timings. Stop unhooks everything,
 * queues a final record and completes the queue so the writer can finish. Most state belongs to
 * the capture thread; only the native hooks and the writer run elsewhere.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Profiling;
using Unity.Profiling.LowLevel;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using Dortelio.Sons;
using Construction;
using Sons.Save;
using Sons.Gameplay;
using Sons.TerrainDetail;
using SaveGameType = Sons.Save.SaveGameType;

namespace Dortelio.Loader;

internal static class PerformanceCapture
{
    /// <summary>
    /// Unity profiler counters looked up by exact name in every capture mode; names the running
    /// build does not expose are reported as "not-exposed".
    /// </summary>
    private static readonly string[] MarkerNames =
    [
        "Main Thread", "Render Thread",
        "Physics.Simulate", "Physics.Processing", "Physics.FetchResults",
        "GC.Collect", "GC Allocated In Frame",
        "Draw Calls Count", "SetPass Calls Count", "Triangles Count",
        "Total Used Memory"
    ];
    /// <summary>
    /// Extra GC counters tried only when the scheduler-tree flag started the session.
    /// </summary>
    private static readonly string[] SchedulerTreeMarkerNames =
    [
        "GC Allocation In Frame Count", "GC Used Memory", "GC Reserved Memory"
    ];
    /// <summary>
    /// Live recorders, disposed and cleared by Stop. AttemptedMarkers holds every marker name ever
    /// tried, so a world-change rescan never opens a second recorder for the same counter.
    /// </summary>
    private static readonly List<Counter> Counters = [];
    private static readonly HashSet<string> AttemptedMarkers = new(StringComparer.Ordinal);
    /// <summary>
    /// One copy buffer reused by every Counter.Take; Flush calls them one after another on the
    /// capture thread.
    /// </summary>
    private static readonly ProfilerRecorderSample[] Samples = new ProfilerRecorderSample[SampleCapacity];
    private static readonly Statistics Frames = new();
    /// <summary>
    /// Keyed by callback name and capped at MaxCallbackNames entries; further names only raise
    /// _callbackNamesOmitted.
    /// </summary>
    private static readonly Dictionary<string, CallbackTiming> CallbackTimings =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Caches the built name for each category and delegate method pair so strings are not rebuilt
    /// on every call.
    /// </summary>
    private static readonly Dictionary<(string Category, MethodInfo Method), string> CallbackNames = [];
    /// <summary>
    /// Concurrent because hook finalizers can add to it or read it from any thread that runs a
    /// patched method.
    /// </summary>
    private static readonly ConcurrentDictionary<MethodBase, NativeTiming> NativeTimings = new();

    private const int SampleCapacity = 2048;
    /// <summary>
    /// 15 minutes, which Tick compares as 900,000 ms.
    /// </summary>
    private const double DurationSeconds = 15 * 60;
    private const int MaxCallbackNames = 256;
    private const int MaxHitchesPerWindow = 8;
    /// <summary>
    /// Bounded queue between the capture thread and the writer thread; after CompleteAdding, Emit
    /// counts further events as dropped.
    /// </summary>
    private static BlockingCollection<object>? _output;
    private static Thread? _writer;
    /// <summary>
    /// Volatile because Harmony hook methods read it on other threads.
    /// </summary>
    private static volatile bool _active;
    /// <summary>
    /// Set by the writer thread on failure and read by Tick, which then stops the capture.
    /// </summary>
    private static Exception? _writerError;
    private static long _started;
    private static long _lastFrame;
    private static long _lastFlush;
    private static int _fixedUpdates;
    private static int _over33Ms;
    private static int _over50Ms;
    private static int _dropped;
    private static double _captureWorkMs;
    private static double _maxCaptureTickMs;
    /// <summary>
    /// An int flag so OnWorld can set it and Tick can read and clear it atomically with
    /// Interlocked.Exchange.
    /// </summary>
    private static int _rescanCounters;
    private static string _directory = string.Empty;
    private static string _outputPath = string.Empty;
    private static bool _attempted;
    private static bool _schedulerTreeCapture;
    /// <summary>
    /// Managed thread id that called Initialize; callback timing and the "captureThread" split in
    /// native timings compare against it.
    /// </summary>
    private static int _captureThread;
    private static int _hitchesEmitted;
    private static int _hitchesOmitted;
    private static int _callbackNamesOmitted;
    /// <summary>
    /// Counts loader Update ticks; a CallbackTiming whose Interval matches this value has calls in
    /// the interval that is ending.
    /// </summary>
    private static long _callbackInterval;
    private static int _intervalStartUnityFrame;
    private static ManagedSample _intervalGc;
    private static ManagedSample _windowGc;
    private static Harmony? _captureHarmony;
    /// <summary>
    /// Interval counter for native hooks, advanced only in scheduler-tree mode; its parity selects
    /// which of the two NativeInterval slots a call writes to.
    /// </summary>
    private static long _nativeInterval;

    /// <summary>
    /// Runs at most once per process. Nothing is captured unless a flag file exists, and the flag
    /// is deleted first so the capture covers only this launch.
    /// </summary>
    internal static void Initialize(HarmonySupportSnapshot support)
    {
        if (_attempted) return;
        _attempted = true;
        try
        {
            _directory = Path.Combine(LoaderPaths.UserDataDirectory, "PerformanceCaptures");
            // The scheduler-tree flag wins when both exist: only that one is consumed, and the
            // general flag stays for a later launch.
            string schedulerMarker = Path.Combine(_directory, "scheduler-tree-next-launch.flag");
            _schedulerTreeCapture = File.Exists(schedulerMarker);
            string markerPath = _schedulerTreeCapture
                ? schedulerMarker
                : Path.Combine(_directory, "capture-next-launch.flag");
            if (!File.Exists(markerPath)) return;
            File.Delete(markerPath);
            // Both the session start and the first flush window begin here, so the first window
            // record arrives about one second after start.
            _started = _lastFlush = Stopwatch.GetTimestamp();
            _outputPath = Path.Combine(_directory,
                "capture-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" +
                Environment.ProcessId + ".jsonl");
            // Must run on the thread that later calls Tick, because it records that thread's id as
            // the capture thread.
            InitializeCallbackTimings();
            // CreateNew throws if the file already exists; the timestamp and process id in the
            // name make that unlikely.
            StreamWriter stream = new(_outputPath, new UTF8Encoding(false), new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.Read
            });
            // Capacity 256: when the writer falls behind, Emit drops events instead of blocking
            // the game thread.
            _output = new BlockingCollection<object>(256);
            _writer = new Thread(() => WriteOutput(stream))
            { IsBackground = true, Name = "Dortelio performance capture" };
            // The writer thread takes ownership of the stream and disposes it; if the thread
            // cannot start, the stream is disposed here before the failure reaches the catch
            // below.
            try { _writer.Start(); }
            catch { stream.Dispose(); throw; }
            // Set before the start event and before counters and hooks register, so that their
            // events pass the _active checks and are queued.
            _active = true;
            Emit(new
            {
                type = "start", timestamp = DateTimeOffset.UtcNow,
                schemaVersion = 3, durationSeconds = DurationSeconds,
                sessionMode = _schedulerTreeCapture ? "scheduler-tree" : "general",
                unityVersion = Application.unityVersion,
                loaderVersion = Application.version,
                portableTimingConfigurationId = typeof(PerformanceCapture).Module.ModuleVersionId,
                timingLimitations =
                    "Update intervals are wall time, not GPU time. Native timings are inclusive and may overlap. " +
                    "Unity samples are completed-frame samples. Zero samples does not prove zero work. " +
                    "Callback wall times and allocated bytes are inclusive; nested scopes must not be summed. " +
                    "Hitches cover consecutive loader Update ticks, not exact Unity frame boundaries; at most eight over-50ms details per window, with omitted counts. " +
                    "Callback/GC collection overhead is included. Managed GC counters describe the mod .NET CLR, not Unity IL2CPP; collection counts overlap generations and process allocation deltas are approximate. " +
                    "GC pause correlation is not causation. Native captureThread timings run on the loader Update thread; otherThreads timings may overlap it. Native hitch totals are attributed by completion interval, including calls that began earlier. Timings include some detour/interop overhead; captureTickWorkMs excludes native hook accounting. Instrumentation affects this session; timings are diagnostic, not a baseline benchmark. Unity GC Allocated In Frame is game IL2CPP activity, not per-method allocation attribution. Unavailable Unity counters stay unavailable; GC Used/Reserved Memory is heap occupancy, not allocation volume. No save contents, save paths, player identities or locations are recorded."
            });
            // Counters and hooks come after the start event, so their status lines follow it in
            // the file.
            InitializeCounters();
            InitializeNativeTimings(support);
            // Stop removes these handlers; they emit only while _active is true.
            GameRuntime.SceneChanged += OnScene;
            GameRuntime.WorldChanged += OnWorld;
            SaveLifecycle.Lifecycle += OnSave;
            Log("Performance capture started for this launch only: " + _outputPath);
        }
        catch (Exception ex)
        {
            Log("Performance capture could not start: " + ex.GetType().Name);
            Stop("initialization-failed");
        }
    }

    internal static void Tick()
    {
        // The timestamp taken here drives the hitch check, the frame interval, the flush decision
        // and the work-time measurement in finally.
        if (!_active) return;
        long tickStarted = Stopwatch.GetTimestamp();
        try
        {
            // If the writer thread failed, nothing more can reach the file, so the capture ends
            // instead of filling the queue.
            if (Volatile.Read(ref _writerError) != null)
            {
                Stop("writer-failed");
                return;
            }
            // Must run before _lastFrame is updated, because it measures the interval ending now
            // from the previous tick's timestamp.
            ObserveCallbackInterval(tickStarted);
            // The first tick only sets _lastFrame, since there is no earlier tick to measure from.
            if (_lastFrame != 0)
            {
                double frameMs = Milliseconds(tickStarted - _lastFrame);
                Frames.Add(frameMs);
                // 1000.0 / 30 is about 33.33 ms, so a 34 ms gap counts here; a 51 ms gap counts in
                // both totals.
                if (frameMs > 1000.0 / 30) _over33Ms++;
                if (frameMs > 50) _over50Ms++;
            }
            _lastFrame = tickStarted;
            // A rescan is requested by OnWorld when a world is entered, letting counters that
            // appear only in-world be tried then.
            if (Interlocked.Exchange(ref _rescanCounters, 0) != 0) InitializeCounters();
            // Windows are flushed no more than once a second; ticks in between only add to the
            // running totals.
            if (Milliseconds(tickStarted - _lastFlush) < 1000) return;
            Flush(tickStarted);
            // Deleting stop.flag ends this session on request; otherwise the session ends once 15
            // minutes have passed since start.
            if (File.Exists(Path.Combine(_directory, "stop.flag")))
            {
                File.Delete(Path.Combine(_directory, "stop.flag"));
                Stop("requested");
            }
            else if (Milliseconds(tickStarted - _started) >= DurationSeconds * 1000)
            {
                Stop("duration-limit");
            }
        }
        catch (Exception ex)
        {
            // Partial samples remain parseable and do not disturb gameplay hooks.
            Log("Performance capture stopped after a diagnostic error: " + ex.GetType().Name);
            Stop("capture-error");
        }
        finally
        {
            // Runs even after an early return or a Stop, so every tick's own cost is counted; a
            // flushing tick's cost lands in the next window because Flush has just reset the
            // totals.
            double captureTickMs = Milliseconds(Stopwatch.GetTimestamp() - tickStarted);
            _captureWorkMs += captureTickMs;
            _maxCaptureTickMs = Math.Max(_maxCaptureTickMs, captureTickMs);
        }
    }

    internal static void FixedTick()
    {
        // Counted per window and reset by Flush.
        if (_active) _fixedUpdates++;
    }

    /// <summary>
    /// Ends the capture once: a later call only returns, except that "application-quit" still waits
    /// up to 1.5 s for the writer to finish writing the file.
    /// </summary>
    internal static void Stop(string reason)
    {
        if (!_active)
        {
            if (reason == "application-quit")
            {
                if (_writer?.IsAlive == true) _writer.Join(1500);
            }
            return;
        }
        // Flushes while still active so the partial last window is recorded; a failure there must
        // not stop the shutdown.
        try { Flush(Stopwatch.GetTimestamp()); } catch { /* Best-effort final frame. */ }
        // Cleared before unhooking, so a hook finalizer running at the same moment sees it and
        // skips recording.
        _active = false;
        GameRuntime.SceneChanged -= OnScene;
        GameRuntime.WorldChanged -= OnWorld;
        SaveLifecycle.Lifecycle -= OnSave;
        StopNativeTimings();
        foreach (Counter counter in Counters) counter.Dispose();
        Counters.Clear();
        // Queued before CompleteAdding, so the stop record is the last line the writer writes
        // unless the queue was full.
        Emit(new
        {
            type = "stop", elapsedMilliseconds = ElapsedMs(), reason,
            droppedSamples = Volatile.Read(ref _dropped)
        });
        // Lets the writer's consuming loop end once the queue is empty; later Emit calls throw
        // inside TryAdd and are counted as dropped.
        _output?.CompleteAdding();
        // At application quit, waits up to 1.5 s so the queued lines reach disk before the process
        // exits.
        if (reason == "application-quit") _writer?.Join(1500);
        Log("Performance capture stopped (" + reason + "): " + _outputPath);
    }

    /// <summary>
    /// Matches the names of available Unity profiler recorders against the wanted list and starts a
    /// recorder for each new match. Called at start and again after each world entry.
    /// </summary>
    private static void InitializeCounters()
    {
        List<string> discoveryNames = new(MarkerNames);
        if (_schedulerTreeCapture) discoveryNames.AddRange(SchedulerTreeMarkerNames);
        HashSet<string> enabled = new(StringComparer.Ordinal);
        try
        {
            Il2CppSystem.Collections.Generic.List<ProfilerRecorderHandle> available = new();
            ProfilerRecorderHandle.GetAvailable(available);
            for (int i = 0; i < available.Count; i++)
            {
                ProfilerRecorderHandle handle = available[i];
                ProfilerRecorderDescription description =
                    ProfilerRecorderHandle.GetDescription(handle);
                string name = description.Name;
                // Skips names that are not wanted, already seen in this scan, or tried in an
                // earlier scan; each counter is attempted at most once per session.
                if (!discoveryNames.Contains(name) || !enabled.Add(name) ||
                    !AttemptedMarkers.Add(name)) continue;
                ProfilerRecorder recorder = default;
                try
                {
                    // Only Int64 counters are accepted; any other data type is reported as
                    // unavailable.
                    if (description.DataType != ProfilerMarkerDataType.Int64)
                        throw new NotSupportedException(
                            "Counter is not a signed integer sample.");
                    // Sums all samples of a frame into one value and, once 2048 frames are stored,
                    // overwrites the oldest.
                    recorder = new ProfilerRecorder(handle, SampleCapacity,
                        ProfilerRecorderOptions.SumAllSamplesInFrame |
                        ProfilerRecorderOptions.WrapAroundWhenCapacityReached |
                        ProfilerRecorderOptions.StartImmediately);
                    if (!recorder.Valid) throw new InvalidOperationException("Recorder unavailable.");
                    Counters.Add(new Counter(name, description.UnitType.ToString(), recorder));
                    Emit(new { type = "counter", name,
                        unit = description.UnitType.ToString(), status = "recording" });
                }
                catch (Exception exception)
                {
                    // A recorder that was created but not valid is disposed; a default recorder
                    // has handle zero and is skipped.
                    try { if (recorder.handle != 0) recorder.Dispose(); } catch { }
                    Emit(new { type = "counter", name, status = "unavailable",
                        reason = exception.GetType().Name });
                }
            }
        }
        catch (Exception exception)
        {
            Emit(new { type = "counter-discovery", status = "unavailable",
                reason = exception.GetType().Name });
        }
        // Names never tried in this or any earlier scan are reported as not exposed; the report
        // repeats on each rescan while they stay missing.
        foreach (string name in discoveryNames)
        {
            if (!enabled.Contains(name) && !AttemptedMarkers.Contains(name))
                Emit(new { type = "counter", name, status = "not-exposed",
                    elapsedMilliseconds = ElapsedMs() });
        }
    }

    /// <summary>
    /// Builds one window record from every collector and resets the per-window counts. Frames,
    /// counters, native and callback statistics reset inside their own Take methods.
    /// </summary>
    private static void Flush(long now)
    {
        List<object> counters = new(Counters.Count);
        // Each Take copies and clears its recorder's samples, so a window holds only frames
        // completed since the last flush.
        foreach (Counter counter in Counters) counters.Add(counter.Take());
        Emit(new
        {
            type = "window", elapsedMilliseconds = Milliseconds(now - _started),
            windowMilliseconds = Milliseconds(now - _lastFlush),
            frames = Frames.Take(), framesOver33Ms = _over33Ms, framesOver50Ms = _over50Ms,
            fixedUpdates = _fixedUpdates, focused = Application.isFocused,
            timeScale = Time.timeScale, captureTickWorkMilliseconds = _captureWorkMs,
            maxCaptureTickMilliseconds = _maxCaptureTickMs,
            counters, nativeTimings = TakeNativeTimings(), callbackTimings = TakeCallbackTimings(),
            droppedSamples = Volatile.Read(ref _dropped)
        });
        // Marks the window start for the next windowMilliseconds.
        _lastFlush = now;
        _fixedUpdates = _over50Ms = _over33Ms = 0;
        _captureWorkMs = _maxCaptureTickMs = 0;
    }

    private static void OnScene(SceneEvent e)
    {
        if (_active)
            Emit(new { type = "scene", elapsedMilliseconds = ElapsedMs(),
                phase = e.Phase, sceneKind = e.SceneKind });
    }

    private static void OnWorld(WorldEvent e)
    {
        if (!_active) return;
        Emit(new { type = "world", elapsedMilliseconds = ElapsedMs(),
            phase = e.Phase, inWorld = e.IsInWorld });
        // Entering a world asks the next Tick to rescan for counters.
        if (e.IsInWorld) Interlocked.Exchange(ref _rescanCounters, 1);
    }

    private static void OnSave(SaveLifecycleEvent e)
    {
        if (_active)
            Emit(new { type = "save-lifecycle", elapsedMilliseconds = ElapsedMs(),
                operation = e.Operation, phase = e.Phase, success = e.Success });
    }

    /// <summary>
    /// Never blocks: a full queue, a missing queue or a completed queue each add one to _dropped
    /// instead of writing.
    /// </summary>
    private static void Emit(object value)
    {
        try
        {
            if (_output == null || !_output.TryAdd(value)) Interlocked.Increment(ref _dropped);
        }
        catch (InvalidOperationException) { Interlocked.Increment(ref _dropped); }
    }

    /// <summary>
    /// Writer thread body: each queued object becomes one JSON line. The loop ends after
    /// CompleteAdding once the queue is drained, and the stream is disposed on exit.
    /// </summary>
    private static void WriteOutput(StreamWriter stream)
    {
        try
        {
            using (stream)
            {
                foreach (object value in _output!.GetConsumingEnumerable())
                {
                    stream.WriteLine(JsonSerializer.Serialize(value));
                    // Flushing after every line keeps the file readable line by line even if the
                    // process ends suddenly.
                    stream.Flush();
                }
            }
        }
        catch (Exception exception)
        {
            // Errors are handed to Tick through _writerError instead of surfacing on this thread.
            Volatile.Write(ref _writerError, exception);
        }
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000, 500,000 ticks give
    /// 50 ms.
    /// </summary>
    private static double Milliseconds(long ticks) => ticks * (1000.0 / Stopwatch.Frequency);
    private static double ElapsedMs() => Milliseconds(Stopwatch.GetTimestamp() - _started);
    private static void Log(string message)
    {
        try { RuntimeEntryPoint.LogSource?.LogInfo(message); } catch { }
    }

    /// <summary>
    /// Gets the timing entry for a named callback scope. It returns a default scope when inactive,
    /// when called off the capture thread, for an empty name or one over 256 characters, or when
    /// 256 names are already tracked.
    /// </summary>
    internal static CaptureTimingScope MeasureCallback(string name)
    {
        if (!_active || Environment.CurrentManagedThreadId != _captureThread) return default;
        if (string.IsNullOrEmpty(name) || name.Length > MaxCallbackNames) return default;
        if (!CallbackTimings.TryGetValue(name, out CallbackTiming? timing))
        {
            if (CallbackTimings.Count >= MaxCallbackNames) { _callbackNamesOmitted++; return default; }
            timing = new CallbackTiming(name);
            CallbackTimings.Add(name, timing);
        }
        return new CaptureTimingScope(timing, _callbackInterval);
    }
    /// <summary>
    /// Names a delegate as category, assembly, declaring type and method, joined by dots; for
    /// example category "Update", assembly "Mods", type "A.B" and method "Run" give
    /// "Update.Mods.A.B.Run".
    /// </summary>
    internal static CaptureTimingScope MeasureCallback(Delegate? callback, string category)
    {
        if (!_active || Environment.CurrentManagedThreadId != _captureThread
            || callback == null) return default;
        (string Category, MethodInfo Method) key = (category, callback.Method);
        if (!CallbackNames.TryGetValue(key, out string? name))
        {
            // The name cache has its own limit of 256 keys; overflows share the omitted-name
            // counter with the other overload.
            if (CallbackNames.Count >= MaxCallbackNames) { _callbackNamesOmitted++; return default; }
            name = category + "." + key.Method.Module.Assembly.GetName().Name + "." +
                   key.Method.DeclaringType?.FullName + "." + key.Method.Name;
            // Truncated to 256 characters so the name passes the length check in the string
            // overload.
            if (name.Length > MaxCallbackNames) name = name[..MaxCallbackNames];
            CallbackNames.Add(key, name);
        }
        return MeasureCallback(name);
    }
    /// <summary>
    /// Records one finished scope against the interval it started in. The allocation delta uses the
    /// capture thread's allocation counter and is clamped at zero.
    /// </summary>
    internal static void EndCallback(CallbackTiming timing, long interval, long started,
        long allocated)
    {
        if (!_active || Environment.CurrentManagedThreadId != _captureThread) return;
        timing.Record(interval, Milliseconds(Stopwatch.GetTimestamp() - started),
            Math.Max(0, GC.GetAllocatedBytesForCurrentThread() - allocated));
    }

    /// <summary>
    /// Fixes the capture thread and takes the first GC and Unity frame baselines for both the hitch
    /// interval and the window.
    /// </summary>
    private static void InitializeCallbackTimings()
    {
        _captureThread = Environment.CurrentManagedThreadId;
        _intervalGc = _windowGc = ManagedSample.Read();
        _intervalStartUnityFrame = Time.frameCount;
    }

    /// <summary>
    /// Closes the interval between the previous Tick and this one. If it lasted over 50 ms, a hitch
    /// record is emitted with that interval's callback totals, managed GC changes and, in
    /// scheduler-tree mode, native timings.
    /// </summary>
    private static void ObserveCallbackInterval(long now)
    {
        // Increment returns the new value, so subtracting one gives the interval just ending;
        // hooks firing from now on record into the next interval.
        long nativeInterval = _schedulerTreeCapture ? Interlocked.Increment(ref _nativeInterval) - 1 : -1;
        ManagedSample gc = ManagedSample.Read();
        int unityFrame = Time.frameCount;
        double intervalMs = Milliseconds(now - _lastFrame);
        // The very first tick has no previous timestamp and cannot be a hitch.
        if (_lastFrame != 0 && intervalMs > 50)
        {
            // At most eight detailed hitches per window; the rest are only counted, and both
            // counts reset in TakeCallbackTimings.
            if (_hitchesEmitted < MaxHitchesPerWindow)
            {
                List<object> callbacks = new();
                foreach (CallbackTiming timing in CallbackTimings.Values)
                {
                    // Only timings whose last record belongs to the ending interval are included;
                    // older interval totals are left out.
                    if (timing.Interval == _callbackInterval) callbacks.Add(timing.TakeInterval());
                }
                Emit(new
                {
                    type = "hitch", elapsedMilliseconds = Milliseconds(now - _started),
                    intervalMilliseconds = intervalMs, startUnityFrame = _intervalStartUnityFrame,
                    endUnityFrame = unityFrame, focused = Application.isFocused,
                    timeScale = Time.timeScale, callbacks, managedGc = gc.Delta(_intervalGc),
                    nativeTimings = _schedulerTreeCapture ? TakeNativeInterval(nativeInterval) : null
                });
                _hitchesEmitted++;
            }
            else
            {
                _hitchesOmitted++;
            }
        }
        // Advances every tick, hitch or not, so later callback records start fresh interval
        // totals.
        _callbackInterval++;
        _intervalStartUnityFrame = unityFrame;
        _intervalGc = gc;
    }

    /// <summary>
    /// Collects window totals for callbacks that ran in this window, plus managed GC change since
    /// the last window, then resets the hitch and omitted-name counts.
    /// </summary>
    private static object TakeCallbackTimings()
    {
        List<object> callbacks = new(CallbackTimings.Count);
        foreach (CallbackTiming timing in CallbackTimings.Values)
        {
            if (timing.HasWindowSamples) callbacks.Add(timing.TakeWindow());
        }
        ManagedSample gc = ManagedSample.Read();
        object result = new
        {
            callbacks, managedGc = gc.Delta(_windowGc), hitchesEmitted = _hitchesEmitted,
            hitchesOmitted = _hitchesOmitted, callbackNamesOmitted = _callbackNamesOmitted
        };
        // This reading becomes the baseline for the next window's GC change.
        _windowGc = gc;
        _hitchesEmitted = _hitchesOmitted = _callbackNamesOmitted = 0;
        return result;
    }

    /// <summary>
    /// Keeps running window totals and the totals for the latest interval of one callback name.
    /// Interval totals reset lazily when a record arrives with a new interval number; TakeWindow
    /// clears only the window totals.
    /// </summary>
    internal sealed class CallbackTiming(string name)
    {
        /// <summary>
        /// -1 means no calls recorded yet, so it never matches an interval number, which start at
        /// zero.
        /// </summary>
        internal long Interval { get; private set; } = -1;
        private int _count;
        private int _intervalCount;
        private double _totalMs;
        private double _maxMs;
        private double _intervalMs;
        private double _intervalMaxMs;
        private long _allocated;
        private long _intervalAllocated;
        internal bool HasWindowSamples => _count != 0;
        internal void Record(long interval, double ms, long allocated)
        {
            _count++;
            _totalMs += ms;
            _maxMs = Math.Max(_maxMs, ms);
            _allocated += allocated;
            // First record of a new interval: discard the previous interval's totals before adding
            // this call.
            if (Interval != interval)
            {
                Interval = interval;
                _intervalCount = 0;
                _intervalMs = _intervalMaxMs = 0;
                _intervalAllocated = 0;
            }
            _intervalCount++;
            _intervalMs += ms;
            _intervalMaxMs = Math.Max(_intervalMaxMs, ms);
            _intervalAllocated += allocated;
        }
        /// <summary>
        /// Reads without resetting; the next Record with a different interval clears these totals.
        /// </summary>
        internal object TakeInterval() =>
            new { name, calls = _intervalCount, totalMilliseconds = _intervalMs,
                maxMilliseconds = _intervalMaxMs, allocatedBytes = _intervalAllocated };
        internal object TakeWindow()
        {
            object result = new { name, calls = _count, totalMilliseconds = _totalMs,
                maxMilliseconds = _maxMs, allocatedBytes = _allocated };
            _count = 0;
            _totalMs = _maxMs = 0;
            _allocated = 0;
            return result;
        }
    }

    /// <summary>
    /// Snapshot of the mod runtime's CLR GC counters; Delta subtracts an earlier snapshot to give
    /// changes over an interval or window.
    /// </summary>
    private readonly struct ManagedSample(int gen0, int gen1, int gen2,
        long pauseTicks, long mainAllocated, long processAllocated)
    {
        internal static ManagedSample Read() => new(GC.CollectionCount(0),
            GC.CollectionCount(1), GC.CollectionCount(2),
            GC.GetTotalPauseDuration().Ticks, GC.GetAllocatedBytesForCurrentThread(),
            GC.GetTotalAllocatedBytes());
        /// <summary>
        /// Pause time is converted from TimeSpan ticks at 10,000 per millisecond, so 250,000 ticks
        /// give 25 ms; allocation changes are clamped at zero.
        /// </summary>
        internal object Delta(ManagedSample earlier) => new
        {
            collections0 = gen0 - earlier.gen0,
            collections1 = gen1 - earlier.gen1, collections2 = gen2 - earlier.gen2,
            approximatePauseMilliseconds = (pauseTicks - earlier.pauseTicks) / 10000.0,
            mainThreadAllocatedBytes = Math.Max(0L, mainAllocated - earlier.mainAllocated),
            approximateProcessAllocatedBytes = Math.Max(0L, processAllocated - earlier.processAllocated)
        };
        /// <summary>
        /// Fields copy the constructor parameters so Delta can read the same fields on the earlier
        /// sample.
        /// </summary>
        private readonly int gen0 = gen0, gen1 = gen1, gen2 = gen2;
        private readonly long pauseTicks = pauseTicks, mainAllocated = mainAllocated,
            processAllocated = processAllocated;
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Optional Unity profiler recorders vary by build and must not affect gameplay.")]
    private sealed class Counter(string name, string unit, ProfilerRecorder recorder)
    {
        /// <summary>
        /// Copies and resets the recorder's stored frame samples into the shared buffer and
        /// summarises them. Each value is one frame's summed counter value; frames totals the
        /// sample counts.
        /// </summary>
        internal object Take()
        {
            // After a failure the recorder is disposed and every later window reports "failed".
            if (_failed) return new { name, status = "failed" };
            try
            {
                Statistics statistics = new();
                bool wrappedAround = recorder.WrappedAround;
                int sampleCount;
                unsafe
                {
                    // The buffer is pinned because CopyTo writes through a raw pointer; the true
                    // argument clears the recorder after copying.
                    fixed (ProfilerRecorderSample* samples = Samples)
                    { sampleCount = recorder.CopyTo(samples, Samples.Length, true); }
                }
                long frameCount = 0;
                for (int i = 0; i < sampleCount; i++)
                {
                    statistics.Add(Samples[i].value);
                    frameCount += Samples[i].count;
                }
                return new { name, unit,
                    sampleFrames = statistics.Take(),
                    frames = frameCount, wrappedAround,
                    status = sampleCount == 0 ? "no-samples" : "sampled" };
            }
            catch (Exception exception)
            { _failed = true; Dispose(); return new { name, status = "failed", reason = exception.GetType().Name }; }
        }
        /// <summary>
        /// Disposal errors are ignored so shutdown continues over a failing recorder.
        /// </summary>
        internal void Dispose() { try { recorder.Dispose(); } catch { } }
        private bool _failed;
    }

    /// <summary>
    /// Running count, sum and maximum for one window; Take returns them and resets, with null
    /// average and maximum when nothing was added.
    /// </summary>
    private sealed class Statistics
    {
        private int _count;
        private double _sum;
        private double _max;

        internal void Add(double value)
        {
            _count++;
            _sum += value;
            _max = Math.Max(_max, value);
        }

        internal object Take()
        {
            var result = new
            {
                count = _count,
                totalMilliseconds = _sum,
                averageMilliseconds = _count == 0 ? (double?)null : _sum / _count,
                maxMilliseconds = _count == 0 ? (double?)null : _max
            };
            _count = 0;
            _sum = _max = 0;
            return result;
        }
    }

    /// <summary>
    /// Hooks save loading in every mode, plus scheduler and tree search methods in scheduler-tree
    /// mode or structure database loading otherwise. Nothing is patched unless the support snapshot
    /// allows Harmony patches and the game build is recognised.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Optional native detours must leave the original visible and disable only this observer.")]
    private static void InitializeNativeTimings(HarmonySupportSnapshot support)
    {
        if (support == null || !support.SafeForHarmonyPatches || !GameBuild.IsRecognized)
        {
            Emit(new { type = "native-hooks", status = "unavailable" });
            return;
        }
        // Patches go through their own Harmony instance so StopNativeTimings can remove only them
        // with UnpatchSelf.
        _captureHarmony = new Harmony("com.solmerel.sotf.endnightloader.performance-capture");
        RegisterTiming(typeof(SaveGameManager), nameof(SaveGameManager.Load),
            typeof(string), typeof(SaveGameType));
        RegisterTiming(typeof(SaveGameManager), nameof(SaveGameManager.ReadJsonZip),
            typeof(string), typeof(SaveGameManager), typeof(SaveGameType));
        RegisterTiming(typeof(SaveGameManager), nameof(SaveGameManager.ReadJsonFromFiles),
            typeof(string), typeof(SaveGameManager), typeof(SaveGameType));
        if (_schedulerTreeCapture)
        {
            RegisterTiming(typeof(WorkScheduler), nameof(WorkScheduler.ProcessArea),
                typeof(Vector3), typeof(long), typeof(bool), typeof(bool));
            RegisterTiming(typeof(WorkScheduler), nameof(WorkScheduler.ProcessDormantCalls),
                typeof(Il2CppSystem.Collections.Generic.HashSet<WorkSchedulerBatch>));
            RegisterTiming(typeof(TreeManager), nameof(TreeManager.GetClosestTreeInSphere),
                typeof(Vector3), typeof(Vector3), typeof(float));
            RegisterTiming(typeof(TreeManager), nameof(TreeManager.GetTreesInSphere),
                typeof(Il2CppSystem.Collections.Generic.List<WorldObjectLocator>), typeof(Vector3),
                typeof(float));
            RegisterTiming(typeof(TreeManager), nameof(TreeManager.GetStumpsInSphere),
                typeof(Il2CppSystem.Collections.Generic.List<WorldObjectLocator>), typeof(Vector3),
                typeof(float));
            RegisterTiming(typeof(TreeManager), nameof(TreeManager.GetTreeCountInSphere),
                typeof(Vector3), typeof(float));
            RegisterTiming(typeof(Robby), nameof(Robby.FindChopTreeStimuli),
                typeof(Vector3), typeof(float), typeof(bool));
            RegisterTiming(typeof(Robby), nameof(Robby.FindClearStumpStimuli),
                typeof(Vector3), typeof(float), typeof(bool));
        }
        else
        {
        RegisterTiming(typeof(RuntimeStructureDatabase), nameof(RuntimeStructureDatabase.LoadStructuresFromData),
            typeof(Il2CppReferenceArray<Il2CppSystem.Collections.Generic.List<RuntimeStructureDatabase.StructureData>>),
            typeof(Il2CppReferenceArray<Il2CppReferenceArray<Structure>>).MakeByRefType(), typeof(bool));
        RegisterTiming(typeof(RuntimeStructureDatabase), nameof(RuntimeStructureDatabase.ExecutePendingActions));
        }
    }
    /// <summary>
    /// Resolves one method by exact parameter types and wraps it with timing hooks; a failure for
    /// one method is reported and does not affect the others.
    /// </summary>
    private static void RegisterTiming(Type type, string name, params Type[] parameters)
    {
        string label = type.FullName + "." + name;
        try
        {
            MethodInfo method = AccessTools.Method(type, name, parameters) ??
                throw new MissingMethodException(label);
            NativeTimings[method] = new NativeTiming(label);
            // The prefix runs first and the finalizer runs last among patches, so the measured
            // span includes other patches on the same method; the finalizer also runs when the
            // method throws.
            _captureHarmony!.Patch(method,
                prefix: new HarmonyMethod(typeof(PerformanceCapture), nameof(BeforeNative)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(PerformanceCapture), nameof(AfterNative)) { priority = Priority.Last });
            Emit(new { type = "native-hook", name = label, status = "registered-not-yet-observed" });
        }
        catch (Exception exception)
        {
            Emit(new { type = "native-hook", name = label,
                status = "registration-failed", reason = exception.GetType().Name });
        }
    }
    /// <summary>
    /// A zero state marks calls that started while inactive, so AfterNative ignores them.
    /// </summary>
    private static void BeforeNative(out long __state) =>
        __state = _active ? Stopwatch.GetTimestamp() : 0;
    /// <summary>
    /// Records the elapsed time, whether the call threw, and whether it ran on the capture thread.
    /// Errors here are swallowed so they never reach the patched method's caller.
    /// </summary>
    private static void AfterNative(MethodBase __originalMethod, long __state, Exception? __exception)
    {
        if (!_active || __state == 0) return;
        try
        {
            if (NativeTimings.TryGetValue(__originalMethod, out NativeTiming? timing))
                timing.Record(Milliseconds(Stopwatch.GetTimestamp() - __state), __exception != null,
                    Environment.CurrentManagedThreadId == _captureThread);
        }
        catch { }
    }
    /// <summary>
    /// Called on each flush; every registered hook appears in the window even without calls, with
    /// empty statistics.
    /// </summary>
    private static object[] TakeNativeTimings()
    {
        var timings = NativeTimings.Values;
        object[] result = new object[timings.Count];
        int index = 0;
        foreach (NativeTiming timing in timings) result[index++] = timing.Take();
        return result;
    }
    /// <summary>
    /// Returns only hooks that recorded a call during the given interval; the others are left out
    /// of the hitch record.
    /// </summary>
    private static object[] TakeNativeInterval(long interval)
    {
        List<object> observations = new(NativeTimings.Count);
        foreach (NativeTiming timing in NativeTimings.Values)
        {
            object? observation = timing.TakeInterval(interval);
            if (observation != null) observations.Add(observation);
        }
        return [.. observations];
    }
    /// <summary>
    /// Removes every patch made by this capture's Harmony instance and reports, instead of
    /// throwing, when that fails.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "A failed unpatch leaves the original methods intact and must not hide shutdown.")]
    private static void StopNativeTimings()
    {
        try { _captureHarmony?.UnpatchSelf(); }
        catch (Exception exception) { Emit(new { type = "native-hooks",
            status = "inactive-unpatch-failed", reason = exception.GetType().Name }); }
    }

    /// <summary>
    /// Per-method native timing shared by any threads that run the method, so every access holds
    /// _sync. Window statistics split capture-thread calls from calls on other threads.
    /// </summary>
    private sealed class NativeTiming(string name)
    {
        private int _exceptions;
        private long _totalCalls;
        private readonly object _sync = new();
        private readonly Statistics _values = new();
        private readonly Statistics _captureThreadValues = new();
        private readonly Statistics _otherThreadValues = new();
        /// <summary>
        /// Two interval slots selected by parity: calls in interval 5 go to slot 1 while slot 0
        /// still holds interval 4 for a hitch record to read.
        /// </summary>
        private readonly NativeInterval[] _intervals = [new(), new()];
        internal void Record(double ms, bool exception, bool captureThread)
        {
            lock (_sync)
            {
                _values.Add(ms);
                (captureThread ? _captureThreadValues : _otherThreadValues).Add(ms);
                _totalCalls++;
                if (exception) _exceptions++;
                // Reads the interval number at completion, so a call that began in an earlier
                // interval is counted in the one it finished in.
                if (_schedulerTreeCapture)
                {
                    long interval = Interlocked.Read(ref _nativeInterval);
                    _intervals[interval & 1].Record(interval, ms, captureThread);
                }
            }
        }
        /// <summary>
        /// Window statistics and the exception count reset here, while totalCalls keeps counting
        /// across the whole session.
        /// </summary>
        internal object Take()
        {
            lock (_sync)
            {
                object result = new { name, values = _values.Take(), exceptions = _exceptions,
                    captureThreadValues = _captureThreadValues.Take(),
                    otherThreadValues = _otherThreadValues.Take(), totalCalls = _totalCalls };
                _exceptions = 0;
                return result;
            }
        }
        internal object? TakeInterval(long interval)
        {
            lock (_sync)
            {
                // The slot is reported only if its latest data belongs to the requested interval;
                // otherwise the method had no calls then.
                NativeInterval observation = _intervals[interval & 1];
                return observation.Interval == interval ? observation.Snapshot(name) : null;
            }
        }
    }
    /// <summary>
    /// Capture-thread and other-thread call counts, totals and maxima for one interval number;
    /// writes to a new interval clear the old values first.
    /// </summary>
    private sealed class NativeInterval
    {
        internal long Interval = -1;
        private int _captureCalls, _otherCalls;
        private double _captureMs, _otherMs, _captureMaxMs, _otherMaxMs;
        internal void Record(long interval, double ms, bool captureThread)
        {
            if (Interval != interval)
            {
                Interval = interval;
                _captureCalls = _otherCalls = 0;
                _captureMs = _otherMs = _captureMaxMs = _otherMaxMs = 0;
            }
            if (captureThread)
            {
                _captureCalls++;
                _captureMs += ms;
                _captureMaxMs = Math.Max(_captureMaxMs, ms);
            }
            else
            {
                _otherCalls++;
                _otherMs += ms;
                _otherMaxMs = Math.Max(_otherMaxMs, ms);
            }
        }
        internal object Snapshot(string name) => new { name,
            captureThread = new { calls = _captureCalls, totalMilliseconds = _captureMs,
                maxMilliseconds = _captureMaxMs },
            otherThreads = new { calls = _otherCalls, totalMilliseconds = _otherMs,
                maxMilliseconds = _otherMaxMs } };
    }
}
