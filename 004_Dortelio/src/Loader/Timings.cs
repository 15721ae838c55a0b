/*
 * Collects loader timing data in process-wide static state: durations aggregated per area and
 * phase, plus a rolling log of the latest 64 events. Measure returns a scope that records its
 * elapsed time on disposal, Mark logs an event without a duration, and RecordDuration logs an
 * event and updates the matching metric; all three initialize lazily. Every change happens under
 * one lock and ends by publishing a fresh TimingStateSnapshot through Modding.SetService under
 * ServiceKey. Read-only views of metrics and events are cached and cleared whenever the underlying
 * data changes, so repeated reads between changes share the same objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Dortelio.Loader
{
    public static class Timings
    {
        public const string ServiceKey = "openacai.loader.timings";
        /// <summary>
        /// Cap on RecentEvents; the oldest events are dropped first, while _eventSequence keeps
        /// counting every event.
        /// </summary>
        private const int MaxRecentEvents = 64;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Keyed by CreateKey's area.phase text, case-insensitively, so "Load.Init" and "load.init"
        /// fold into one metric.
        /// </summary>
        private static readonly Dictionary<string, TimingMetric> Metrics
            = new Dictionary<string, TimingMetric>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<TimingEventSnapshot> RecentEvents = new Queue<TimingEventSnapshot>();
        /// <summary>
        /// The initializers give usable values before Initialize runs; Initialize resets them to
        /// the moment it runs.
        /// </summary>
        private static DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;
        private static DateTimeOffset _lastUpdatedUtc = _startedUtc;
        /// <summary>
        /// Stopwatch tick base for ElapsedSinceStartMs, which stays monotonic even if the wall
        /// clock behind _startedUtc moves.
        /// </summary>
        private static long _startedTimestamp = Stopwatch.GetTimestamp();
        private static readonly string RuntimeVersion = Environment.Version.ToString();
        private static DateTimeOffset? _processStartedUtc;
        private static int? _processId;
        private static string _processName;
        private static int _eventSequence;
        private static bool _initialized;
        /// <summary>
        /// Cached read-only views; null means stale and triggers a rebuild on the next read.
        /// RecordDuration clears the metric cache and AddEventNoLock clears the event cache.
        /// </summary>
        private static IReadOnlyDictionary<string, TimingMetricSnapshot> _metricSnapshots;
        private static IReadOnlyCollection<TimingEventSnapshot> _eventSnapshots;
        /// <summary>
        /// Preformatted round-trip ("O") strings, so snapshots and events reuse the text instead of
        /// formatting it again.
        /// </summary>
        private static string _startedUtcText;
        private static string _lastUpdatedUtcText;
        private static string _processStartedUtcText;

        /// <summary>
        /// The returned dictionary is replaced on later changes rather than mutated, so a caller
        /// can keep it as a fixed view.
        /// </summary>
        public static IReadOnlyDictionary<string, TimingMetricSnapshot> Snapshot()
        {
            lock (SyncRoot)
            {
                return MetricSnapshotsNoLock();
            }
        }

        /// <summary>
        /// Each read builds a new state object, initializing first if needed.
        /// </summary>
        public static TimingStateSnapshot State => CreateState();

        /// <summary>
        /// Delegates entirely to PerformanceCapture.MeasureCallback; nothing in this class records
        /// that measurement.
        /// </summary>
        public static CaptureTimingScope MeasureCapture(string name)
        {
            return PerformanceCapture.MeasureCallback(name);
        }

        internal static void Initialize()
        {
            lock (SyncRoot)
            {
                // Second and later calls only republish the current state; counters and start
                // times are kept.
                if (_initialized)
                {
                    PublishServiceNoLock();
                    return;
                }

                _startedUtc = DateTimeOffset.UtcNow;
                _lastUpdatedUtc = _startedUtc;
                _startedUtcText = _startedUtc.ToString("O");
                _lastUpdatedUtcText = _startedUtcText;
                // Start time, timestamp base and sequence are reset together, so elapsed times and
                // sequence numbers of later events count from this point.
                _startedTimestamp = Stopwatch.GetTimestamp();
                _eventSequence = 0;
                CaptureProcessSnapshotNoLock();
                _processStartedUtcText = _processStartedUtc?.ToString("O");
                _initialized = true;
                // Becomes sequence 1, the first entry in the event log.
                AddEventNoLock("loader", "timings-initialized", null, null);
                PublishServiceNoLock();
            }
        }

        /// <summary>
        /// The scope starts timing when it is constructed; the duration is recorded only when it is
        /// disposed.
        /// </summary>
        internal static TimingScope Measure(string area, string phase, string detail = null)
        {
            EnsureInitialized();
            return new TimingScope(area, phase, detail);
        }

        internal static void Mark(string area, string phase, string detail = null)
        {
            EnsureInitialized();
            lock (SyncRoot)
            {
                AddEventNoLock(area, phase, null, detail);
                PublishServiceNoLock();
            }
        }

        internal static void RecordDuration(string area, string phase, TimeSpan duration, string detail = null)
        {
            EnsureInitialized();
            // Negative durations are clamped to 0 so that min, total and average stay
            // non-negative.
            double durationMs = Math.Max(0.0, duration.TotalMilliseconds);
            lock (SyncRoot)
            {
                // The key is trimmed, but the metric and the event get the untrimmed area and
                // phase; a metric keeps the spelling from the first call that created it.
                string key = CreateKey(area, phase);
                if (!Metrics.TryGetValue(key, out TimingMetric metric))
                {
                    metric = new TimingMetric(area, phase);
                    Metrics[key] = metric;
                }

                // Must run before Record: AddEventNoLock refreshes _lastUpdatedUtcText, which
                // Record then stores as the metric's first and last time, so the event and the
                // metric carry the same timestamp.
                AddEventNoLock(area, phase, durationMs, detail);
                metric.Record(durationMs, detail, _lastUpdatedUtcText);
                // Cleared after Record so the next read rebuilds from the updated metric;
                // PublishServiceNoLock below is that next read.
                _metricSnapshots = null;
                PublishServiceNoLock();
            }
        }

        internal static TimingStateSnapshot CreateState()
        {
            EnsureInitialized();
            lock (SyncRoot)
            {
                return CreateStateNoLock();
            }
        }

        /// <summary>
        /// Checks the flag without the lock as a fast path; Initialize re-checks it under the lock,
        /// so a race only causes an extra republish.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            Initialize();
        }

        private static TimingStateSnapshot CreateStateNoLock()
        {
            IReadOnlyDictionary<string, TimingMetricSnapshot> metrics = MetricSnapshotsNoLock();
            IReadOnlyCollection<TimingEventSnapshot> events = _eventSnapshots
                ?? (_eventSnapshots = Array.AsReadOnly(RecentEvents.ToArray()));
            // Schema is fixed at 1. TimingsStartedAfterProcessStartMs is the gap between process
            // start and Initialize. EventCount is the total ever recorded, while RecentEventCount
            // is at most 64; after 70 events they are 70 and 64.
            return new TimingStateSnapshot(
                1,
                ServiceKey,
                _startedUtcText,
                _lastUpdatedUtcText,
                RuntimeVersion,
                _processId,
                _processName,
                _processStartedUtcText,
                ElapsedSinceProcessStartMsNoLock(_startedUtc),
                ElapsedSinceStartMsNoLock(),
                ElapsedSinceProcessStartMsNoLock(DateTimeOffset.UtcNow),
                metrics.Count,
                _eventSequence,
                events.Count,
                metrics,
                events);
        }

        private static IReadOnlyDictionary<string, TimingMetricSnapshot> MetricSnapshotsNoLock()
        {
            if (_metricSnapshots != null)
            {
                return _metricSnapshots;
            }

            // Each metric supplies its own cached TimingMetricSnapshot when unchanged; the outer
            // dictionary keeps case-insensitive lookup.
            IReadOnlyDictionary<string, TimingMetricSnapshot> snapshots
                = new ReadOnlyDictionary<string, TimingMetricSnapshot>(Metrics.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.CreateSnapshot(),
                    StringComparer.OrdinalIgnoreCase));
            _metricSnapshots = snapshots;
            return _metricSnapshots;
        }

        /// <summary>
        /// Runs while SyncRoot is held, so each published state reflects one consistent set of
        /// metrics and events.
        /// </summary>
        private static void PublishServiceNoLock()
        {
            Modding.SetService(ServiceKey, CreateStateNoLock());
        }

        private static void AddEventNoLock(string area, string phase, double? durationMs, string detail)
        {
            // Every event, with or without a duration, moves the last-updated time and clears the
            // cached event list.
            _lastUpdatedUtc = DateTimeOffset.UtcNow;
            _lastUpdatedUtcText = _lastUpdatedUtc.ToString("O");
            _eventSnapshots = null;
            _eventSequence++;
            // A null area or phase is stored as "unknown" here, but blank strings pass through
            // unchanged, unlike in CreateKey.
            RecentEvents.Enqueue(new TimingEventSnapshot(
                _eventSequence,
                _lastUpdatedUtcText,
                area ?? "unknown",
                phase ?? "unknown",
                ElapsedSinceStartMsNoLock(),
                ElapsedSinceProcessStartMsNoLock(_lastUpdatedUtc),
                durationMs,
                detail));
            // Trims from the front so the queue keeps only the newest 64 events; with 65 queued,
            // the oldest is removed.
            while (RecentEvents.Count > MaxRecentEvents)
            {
                RecentEvents.Dequeue();
            }
        }

        private static double ElapsedSinceStartMsNoLock()
        {
            // Converts ticks to milliseconds. Example: with Frequency 10,000,000 and 25,000,000
            // elapsed ticks, 25,000,000 * 1000 / 10,000,000 = 2500 ms.
            return (Stopwatch.GetTimestamp() - _startedTimestamp) * 1000.0 / Stopwatch.Frequency;
        }

        private static double? ElapsedSinceProcessStartMsNoLock(DateTimeOffset nowUtc)
        {
            // Null when the process start time could not be read, and that null passes through to
            // every snapshot and event.
            if (_processStartedUtc == null)
            {
                return null;
            }

            // Clamped at 0 for the case where nowUtc falls before the recorded start time.
            return Math.Max(0.0, (nowUtc - _processStartedUtc.Value).TotalMilliseconds);
        }

        private static void CaptureProcessSnapshotNoLock()
        {
            try
            {
                // The Process object is disposed after reading; only plain values are kept.
                using (Process process = Process.GetCurrentProcess())
                {
                    _processId = process.Id;
                    _processName = process.ProcessName;
                    try
                    {
                        // StartTime is local time; ToUniversalTime makes it comparable with the
                        // UTC stamps. A failure here keeps the id and name and clears only the
                        // start time.
                        _processStartedUtc = new DateTimeOffset(process.StartTime).ToUniversalTime();
                    }
                    catch
                    {
                        _processStartedUtc = null;
                    }
                }
            }
            catch
            {
                // If the process cannot be queried at all, all three stay null and
                // elapsed-since-process values become null.
                _processId = null;
                _processName = null;
                _processStartedUtc = null;
            }
        }

        /// <summary>
        /// Blank parts become "unknown" and the rest are trimmed. Example: (" ui ", null) gives
        /// "ui.unknown".
        /// </summary>
        private static string CreateKey(string area, string phase)
        {
            return (string.IsNullOrWhiteSpace(area) ? "unknown" : area.Trim()) + "." +
                (string.IsNullOrWhiteSpace(phase) ? "unknown" : phase.Trim());
        }
    }

    /// <summary>
    /// One-shot duration recorder returned by Timings.Measure; disposing it records the time since
    /// construction.
    /// </summary>
    internal sealed class TimingScope : IDisposable
    {
        private readonly string _area;
        private readonly string _phase;
        private readonly string _detail;
        private readonly long _startedTimestamp;
        private int _disposed;

        internal TimingScope(string area, string phase, string detail)
        {
            _area = area;
            _phase = phase;
            _detail = detail;
            _startedTimestamp = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            // The interlocked exchange lets only the first Dispose record, even when it is called
            // twice or from two threads.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Passes the raw area and phase; RecordDuration deals with blank values.
            Timings.RecordDuration(_area, _phase, Stopwatch.GetElapsedTime(_startedTimestamp), _detail);
        }
    }

    /// <summary>
    /// Immutable state published under Timings.ServiceKey; null collections are replaced with empty
    /// ones so consumers can enumerate without null checks.
    /// </summary>
    public sealed class TimingStateSnapshot
    {
        internal TimingStateSnapshot(
            int schema,
            string serviceKey,
            string startedUtc,
            string lastUpdatedUtc,
            string runtime,
            int? processId,
            string processName,
            string processStartedUtc,
            double? timingsStartedAfterProcessStartMs,
            double elapsedSinceStartMs,
            double? elapsedSinceProcessStartMs,
            int metricCount,
            int eventCount,
            int recentEventCount,
            IReadOnlyDictionary<string, TimingMetricSnapshot> metrics,
            IReadOnlyCollection<TimingEventSnapshot> recentEvents)
        {
            Schema = schema;
            ServiceKey = serviceKey;
            StartedUtc = startedUtc;
            LastUpdatedUtc = lastUpdatedUtc;
            Runtime = runtime;
            ProcessId = processId;
            ProcessName = processName;
            ProcessStartedUtc = processStartedUtc;
            TimingsStartedAfterProcessStartMs = timingsStartedAfterProcessStartMs;
            ElapsedSinceStartMs = elapsedSinceStartMs;
            ElapsedSinceProcessStartMs = elapsedSinceProcessStartMs;
            MetricCount = metricCount;
            EventCount = eventCount;
            RecentEventCount = recentEventCount;
            Metrics = metrics ??
                new Dictionary<string, TimingMetricSnapshot>(StringComparer.OrdinalIgnoreCase);
            RecentEvents = recentEvents ?? Array.Empty<TimingEventSnapshot>();
        }

        public int Schema { get; }
        public string ServiceKey { get; }
        public string StartedUtc { get; }
        public string LastUpdatedUtc { get; }
        public string Runtime { get; }
        public int? ProcessId { get; }
        public string ProcessName { get; }
        public string ProcessStartedUtc { get; }
        public double? TimingsStartedAfterProcessStartMs { get; }
        public double ElapsedSinceStartMs { get; }
        public double? ElapsedSinceProcessStartMs { get; }
        public int MetricCount { get; }
        public int EventCount { get; }
        public int RecentEventCount { get; }
        public IReadOnlyDictionary<string, TimingMetricSnapshot> Metrics { get; }
        public IReadOnlyCollection<TimingEventSnapshot> RecentEvents { get; }
    }

    public sealed class TimingMetricSnapshot
    {
        internal TimingMetricSnapshot(
            string area,
            string phase,
            int count,
            double lastDurationMs,
            double totalDurationMs,
            double averageDurationMs,
            double minDurationMs,
            double maxDurationMs,
            string firstUtc,
            string lastUtc,
            string lastDetail)
        {
            Area = area;
            Phase = phase;
            Count = count;
            LastDurationMs = lastDurationMs;
            TotalDurationMs = totalDurationMs;
            AverageDurationMs = averageDurationMs;
            MinDurationMs = minDurationMs;
            MaxDurationMs = maxDurationMs;
            FirstUtc = firstUtc;
            LastUtc = lastUtc;
            LastDetail = lastDetail;
        }

        public string Area { get; }
        public string Phase { get; }
        public int Count { get; }
        public double LastDurationMs { get; }
        public double TotalDurationMs { get; }
        public double AverageDurationMs { get; }
        public double MinDurationMs { get; }
        public double MaxDurationMs { get; }
        public string FirstUtc { get; }
        public string LastUtc { get; }
        public string LastDetail { get; }
    }

    public sealed class TimingEventSnapshot
    {
        internal TimingEventSnapshot(
            int sequence,
            string utc,
            string area,
            string phase,
            double elapsedSinceStartMs,
            double? elapsedSinceProcessStartMs,
            double? durationMs,
            string detail)
        {
            Sequence = sequence;
            Utc = utc;
            Area = area;
            Phase = phase;
            ElapsedSinceStartMs = elapsedSinceStartMs;
            ElapsedSinceProcessStartMs = elapsedSinceProcessStartMs;
            DurationMs = durationMs;
            Detail = detail;
        }

        public int Sequence { get; }
        public string Utc { get; }
        public string Area { get; }
        public string Phase { get; }
        public double ElapsedSinceStartMs { get; }
        public double? ElapsedSinceProcessStartMs { get; }
        public double? DurationMs { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// Mutable aggregate for one area.phase key; Timings only creates, updates and reads it while
    /// holding its lock.
    /// </summary>
    internal sealed class TimingMetric
    {
        private readonly string _area;
        private readonly string _phase;
        private int _count;
        private double _lastDurationMs;
        private double _totalDurationMs;
        /// <summary>
        /// Starts at MaxValue, but the first recorded duration overwrites it; CreateSnapshot
        /// reports 0 while the count is 0.
        /// </summary>
        private double _minDurationMs = double.MaxValue;
        private double _maxDurationMs;
        private string _firstUtc;
        private string _lastUtc;
        private string _lastDetail;
        private TimingMetricSnapshot _snapshot;

        internal TimingMetric(string area, string phase)
        {
            _area = string.IsNullOrWhiteSpace(area) ? "unknown" : area;
            _phase = string.IsNullOrWhiteSpace(phase) ? "unknown" : phase;
        }

        /// <summary>
        /// Example: durations 5, 3 and 8 give count 3, total 16, average 16/3 ≈ 5.33, min 3, max 8
        /// and last 8.
        /// </summary>
        internal void Record(double durationMs, string detail, string now)
        {
            // Clears the cached snapshot so the next CreateSnapshot reflects this record.
            _snapshot = null;
            if (_count == 0)
            {
                _firstUtc = now;
                _minDurationMs = durationMs;
            }
            _count++;
            _lastDurationMs = durationMs;
            _totalDurationMs += durationMs;
            _minDurationMs = Math.Min(_minDurationMs, durationMs);
            _maxDurationMs = Math.Max(_maxDurationMs, durationMs);
            _lastUtc = now;
            _lastDetail = detail;
        }

        /// <summary>
        /// Cached until the next Record, so an unchanged metric returns the same snapshot object.
        /// </summary>
        internal TimingMetricSnapshot CreateSnapshot()
        {
            return _snapshot ?? (_snapshot = new TimingMetricSnapshot(
                _area,
                _phase,
                _count,
                _lastDurationMs,
                _totalDurationMs,
                _count == 0 ? 0.0 : _totalDurationMs / _count,
                _count == 0 ? 0.0 : _minDurationMs,
                _maxDurationMs,
                _firstUtc,
                _lastUtc,
                _lastDetail));
        }
    }
}
