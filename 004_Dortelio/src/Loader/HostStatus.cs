/*
 * Tracks the host process's lifecycle state and performance and publishes them as a JSON status
 * document, written atomically to a file. Tick, run once per frame, samples frame and network tick
 * rates and re-derives the state every 250 ms. When the state has changed, or 2 s have passed, it
 * captures a snapshot and queues it for a background drain task that writes only the newest
 * pending capture. A timer heartbeat requeues the last capture when Tick has gone quiet, and
 * increasing sequence numbers stop an older capture from overwriting a newer file. Initialize must
 * run before Tick does anything, and Shutdown writes a final stopping capture synchronously.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dortelio.Diagnostics;
using Dortelio.Sons;

namespace Dortelio.Loader
{
    internal static partial class HostStatus
    {
        private const int Schema = 1;
        /// <summary>
        /// Serves both as the heartbeat timer period and as the longest gap between writes while
        /// the state is unchanged.
        /// </summary>
        private const int WriteIntervalMs = 2000;
        /// <summary>
        /// Tick re-derives the state and checks the change flag no more often than this.
        /// </summary>
        private const int ChangeIntervalMs = 250;
        /// <summary>
        /// The heartbeat requeues a capture only when nothing has been queued for longer than this.
        /// </summary>
        private const int StalledMs = 3000;
        /// <summary>
        /// A saving flag set through SetSaving is treated as expired after this long, so a missed
        /// SetSaving(false) cannot leave the state at "saving" forever.
        /// </summary>
        private const int SavingLimitMs = 60000;
        /// <summary>
        /// Caps the mismatch list in the integrity section; the counts there still cover every
        /// file.
        /// </summary>
        private const int IntegrityEntries = 50;

        /// <summary>
        /// Sync guards _pending and _writing together, so that exactly one drain task runs at a
        /// time.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// WriteGate serializes file writes and guards _written and _failureLogged.
        /// </summary>
        private static readonly object WriteGate = new();
        /// <summary>
        /// Evaluated once on first use and cached for the life of the process.
        /// </summary>
        private static readonly Lazy<string?> Wine = new(ReadWineVersion);
        /// <summary>
        /// Only these scalar fields of a pending plan file are copied into the public status; all
        /// other fields are dropped.
        /// </summary>
        private static readonly string[] PendingModFields =
        {
            "id",
            "requestId",
            "action",
            "packageKind",
            "modId",
            "version",
            "archiveSha256",
            "queuedUtc",
            "requestedBy"
        };
        /// <summary>
        /// Holds starting, loading or ready as set by ObserveState; the State property lets crash,
        /// stop and save override it.
        /// </summary>
        private static string _baseState = "starting";
        private static Capture? _pending;
        private static Capture? _last;
        private static SaveRecord? _lastSave;
        private static bool _writing;
        private static bool _active;
        private static bool _readySent;
        private static bool _failureLogged;
        /// <summary>
        /// _sequence is incremented for every capture or refresh; _written holds the highest
        /// sequence already written to the file.
        /// </summary>
        private static long _sequence;
        private static long _written;
        private static long _nextCheck;
        private static long _nextWrite;
        /// <summary>
        /// Holds the tick count at which saving began; 0 means not saving.
        /// </summary>
        private static long _savingSince;
        private static long _lastQueued;
        private static Timer? _heartbeat;
        private static int _changed;
        private static int _crashed;
        private static string? _stopping;
        private static string? _lastState;
        private static int _maxPlayers;
        /// <summary>
        /// Frame sampling window: its start time, the frames counted so far, and the Bolt frame at
        /// its start (-1 when Bolt was not running).
        /// </summary>
        private static long _windowStart;
        private static int _windowFrames;
        private static int _windowBoltFrame = -1;
        private static double _fps;
        private static double _frameTimeMs;
        private static double _tickRate;

        /// <summary>
        /// Precedence is crashed, then stopping, then saving, then the base state; each override
        /// can come from this class's own flag or from HostCrash and HostSave.
        /// </summary>
        internal static string State =>
            Volatile.Read(ref _crashed) != 0 || HostCrash.Crashed ? "crashed" :
            Volatile.Read(ref _stopping) is not null || HostSave.Stopping ? "stopping" :
            Saving ? "saving" :
            Volatile.Read(ref _baseState);

        private static bool Saving
        {
            get
            {
                // Example: saving set at tick 1000 and read at 62000 gives 61000 > 60000, so the
                // flag is cleared. The CompareExchange clears it only if no SetSaving call has
                // since stored a newer start time.
                var since = Interlocked.Read(ref _savingSince);
                if (since != 0 && Environment.TickCount64 - since > SavingLimitMs)
                {
                    Interlocked.CompareExchange(ref _savingSince, 0, since);
                    since = 0;
                }

                // HostSave.InProgress can still report saving after the local flag has expired.
                return since != 0 || HostSave.InProgress;
            }
        }

        internal static void Initialize()
        {
            // Repeat calls do nothing, and nothing starts when the host is disabled.
            if (!Host.Enabled || _active)
            {
                return;
            }

            _active = true;
            // The timer first fires after 2 s and then every 2 s on a thread-pool thread,
            // independent of Tick.
            _heartbeat = new Timer(_ => Heartbeat(), null, WriteIntervalMs, WriteIntervalMs);
        }

        internal static void Tick()
        {
            if (!_active)
            {
                return;
            }

            var now = Environment.TickCount64;
            // Sampling happens before the throttle, so every call counts as a frame even when no
            // check follows.
            SampleFrame(now);
            if (now < _nextCheck)
            {
                return;
            }

            _nextCheck = now + ChangeIntervalMs;
            ObserveState();
            var state = State;
            // Exchange consumes the change flag, so each MarkChanged forces at most one write.
            var changed = Interlocked.Exchange(ref _changed, 0) != 0 || state != _lastState;
            if (!changed && now < _nextWrite)
            {
                return;
            }

            _lastState = state;
            _nextWrite = now + WriteIntervalMs;
            var capture = CaptureNow();
            // Stored as _last for the heartbeat, WriteNow and RunStatus, which cannot capture from
            // their own threads.
            Volatile.Write(ref _last, capture);
            Queue(capture);
            // _readySent is never reset, so the ready event is emitted at most once per process.
            if (capture.State == "ready" && !_readySent)
            {
                _readySent = true;
                var environment = GameRuntime.Environment;
                HostEvents.Emit("ready", new
                {
                    protocol = 1,
                    loaderVersion = LoaderVersion(environment),
                    gameVersion = environment.SonsGameVersion,
                    pid = Environment.ProcessId,
                    players = capture.Players,
                    maxPlayers = capture.MaxPlayers
                });
                if (Host.IsServer)
                {
                    HostMods.GenerateOnReady();
                }

                // Forces the next check to write again, so whatever GenerateOnReady changed is
                // published within about 250 ms.
                MarkChanged();
            }
        }

        internal static void Shutdown()
        {
            if (!_active)
            {
                return;
            }

            // Marking stopping first makes the final capture report "stopping". The file is
            // written on the calling thread instead of queued, so it is on disk before the process
            // exits.
            SetStopping("application-quit");
            Capture? capture;
            // If capturing throws, the last queued capture is written instead; with none yet, no
            // file is written.
            try { capture = CaptureNow(); }
            catch (Exception) { capture = Volatile.Read(ref _last); }
            if (capture is not null)
            {
                Write(capture);
            }

            _active = false;
            // The heartbeat is disposed only after the final write, and _active is cleared first
            // so a late timer callback queues nothing.
            _heartbeat?.Dispose();
            _heartbeat = null;
        }

        internal static void MarkChanged() => Volatile.Write(ref _changed, 1);

        internal static void SetSaving(bool saving)
        {
            // Math.Max(1, …) keeps a start time of 0 from reading as "not saving".
            Interlocked.Exchange(ref _savingSince, saving ? Math.Max(1, Environment.TickCount64) : 0);
            MarkChanged();
        }

        internal static void SetStopping(string reason)
        {
            reason = string.IsNullOrWhiteSpace(reason) ? "stop" : reason;
            // Only the first reason is kept; later calls return here, so the stopping event is
            // emitted only once.
            if (Interlocked.CompareExchange(ref _stopping, reason, null) is not null)
            {
                return;
            }

            if (Host.Enabled)
            {
                HostEvents.Emit("stopping", new { reason });
            }

            MarkChanged();
        }

        internal static void RecordSave(DateTimeOffset at, bool ok, string detail)
        {
            Volatile.Write(ref _lastSave, new SaveRecord(at, ok, detail));
            MarkChanged();
        }

        internal static void WriteCrashedNow()
        {
            // The crash flag is set before writing, so the State read during the write reports
            // "crashed".
            Volatile.Write(ref _crashed, 1);
            WriteNow();
        }

        internal static void WriteNow()
        {
            if (!Host.Enabled)
            {
                return;
            }

            // Reuses the last capture, refreshed with a new sequence, time and state; before any
            // capture exists, a zeroed one is used. Exceptions are swallowed because this runs on
            // crash paths.
            try { Write(Refreshed(Volatile.Read(ref _last) ?? new Capture(0, DateTimeOffset.UtcNow, State, 0, 0, 0, 0, 0, 0))); }
            catch (Exception) { }
        }

        internal static void RunStatus(ConsoleSubmission request)
        {
            string snapshot;
            Capture? capture;
            try
            {
                // Only the main thread captures fresh values; other threads use the last queued
                // capture.
                capture = Host.IsMainThread ? CaptureNow() : Volatile.Read(ref _last);
                if (capture is null)
                {
                    HostCommands.Respond(request, false, "The status is not available yet.", null, "not-ready");
                    return;
                }

                // The summary is read on the calling thread; the response is then built on a
                // thread-pool task.
                snapshot = ConsoleHub.Read(long.MaxValue, 1).Summary;
            }
            catch (Exception exception)
            {
                HostCommands.Respond(request, false, "Status failed: " + exception.Message, null, null);
                return;
            }

            _ = Task.Run(() =>
            {
                try
                {
                    // An empty summary is replaced with the fixed loader name and version, then "
                    // · " and the capture's state are appended.
                    var summary = (string.IsNullOrEmpty(snapshot) ? "Dortelio 0.4.2-net11-preview" : snapshot) + " · " + capture.State;
                    HostCommands.Respond(request, true, summary, Build(capture), null);
                }
                catch (Exception exception)
                {
                    HostCommands.Respond(request, false, "Status failed: " + exception.Message, null, null);
                }
            });
        }

        internal static void RunVersion(ConsoleSubmission request)
        {
            // Everything runs on a thread-pool task; a failure is sent back as a failed response
            // instead of being thrown.
            _ = Task.Run(() =>
            {
                try
                {
                    var environment = GameRuntime.Environment;
                    var game = Game(environment);
                    // The version response drops the dedicated-server flag and adds the game
                    // assembly hash.
                    game.Remove("dedicatedServer");
                    game["assemblySha256"] = GameBuild.AssemblySha256;
                    var data = new JsonObject
                    {
                        ["protocol"] = 1,
                        ["loader"] = new JsonObject { ["version"] = LoaderVersion(environment) },
                        ["game"] = game,
                        ["runtime"] = Runtime(environment)
                    };
                    var os = Wine.Value;
                    var summary = "Dortelio " + LoaderVersion(environment) + " · game " +
                                  (environment.SonsGameVersion ?? "unknown") + " · .NET " +
                                  DotnetVersion(environment) + (os is null ? "" : " · Wine " + os);
                    HostCommands.Respond(request, true, summary, data, null);
                }
                catch (Exception exception)
                {
                    HostCommands.Respond(request, false, "Version failed: " + exception.Message, null, null);
                }
            });
        }

        /// <summary>
        /// The first call opens a window and counts no frame. Once a window reaches at least 1000
        /// ms, rates are computed and a new window starts. Example: 55 frames over 1100 ms gives
        /// fps 50.0 and frame time 20.0 ms; Bolt frames from 300 to 366 give a tick rate of 66 ×
        /// 1000 / 1100 = 60.0.
        /// </summary>
        private static void SampleFrame(long now)
        {
            if (_windowStart == 0)
            {
                _windowStart = now;
                _windowFrames = 0;
                _windowBoltFrame = BoltFrame();
                return;
            }

            _windowFrames++;
            var elapsed = now - _windowStart;
            if (elapsed < 1000)
            {
                return;
            }

            var bolt = BoltFrame();
            _fps = Math.Round(_windowFrames * 1000.0 / elapsed, 1);
            _frameTimeMs = _windowFrames == 0 ? 0 : Math.Round(elapsed / (double)_windowFrames, 2);
            // Tick rate is 0 when Bolt was not running at either end of the window, or when its
            // frame went backwards.
            _tickRate = bolt >= 0 && _windowBoltFrame >= 0 && bolt >= _windowBoltFrame
                ? Math.Round((bolt - _windowBoltFrame) * 1000.0 / elapsed, 1)
                : 0;
            _windowStart = now;
            _windowFrames = 0;
            _windowBoltFrame = bolt;
        }

        private static int BoltFrame()
        {
            // Returns -1 when Bolt is not running or reading it throws.
            try { return BoltNetwork.isRunning ? BoltNetwork.frame : -1; }
            catch (Exception) { return -1; }
        }

        private static void ObserveState()
        {
            // If the probes throw, both flags stay false and the state falls back to "starting".
            var startup = false;
            var server = false;
            try
            {
                startup = RuntimeEntryPoint.StartupCompleted;
                server = Host.IsServer && ServerWorld.IsServerActive;
            }
            catch (Exception) { }

            Volatile.Write(ref _baseState,
                startup && (!Host.IsServer || server) ? "ready" : startup ? "loading" : "starting");
        }

        private static Capture CaptureNow()
        {
            ObserveState();
            var players = 0;
            var tick = 0L;
            try
            {
                // Players are sessions flagged IsCurrent. Each probe has its own try, so one
                // failure leaves its value at zero without losing the rest.
                var sessions = ServerSessions.Sessions;
                for (var index = 0; index < sessions.Count; index++)
                {
                    if (sessions[index].IsCurrent)
                    {
                        players++;
                    }
                }
            }
            catch (Exception) { }
            try
            {
                if (ServerWorld.IsServerActive &&
                    ServerWorld.TryReadPopulation(out var population, out _))
                {
                    // _maxPlayers persists across captures, so the last value read stays in place
                    // while the world is inactive.
                    _maxPlayers = population.RuntimeMaximumPlayers;
                }
            }
            catch (Exception) { }
            // The configured maximum is used only while no positive value has been read.
            if (_maxPlayers <= 0 && Host.IsServer)
            {
                _maxPlayers = HostWorld.ConfiguredMaxPlayers();
            }
            try { if (BoltNetwork.isRunning) { tick = BoltNetwork.frame; } }
            catch (Exception) { }
            return new Capture(Interlocked.Increment(ref _sequence), DateTimeOffset.UtcNow, State,
                _fps, _frameTimeMs, tick, _tickRate, players, _maxPlayers);
        }

        /// <summary>
        /// Keeps the performance figures and player counts as last sampled and renews only
        /// sequence, time and state.
        /// </summary>
        private static Capture Refreshed(Capture capture) =>
            capture with { Sequence = Interlocked.Increment(ref _sequence), At = DateTimeOffset.UtcNow, State = State };

        private static void Heartbeat()
        {
            try
            {
                var last = Volatile.Read(ref _last);
                // Example: last queued at tick 10000 and timer at 13500 gives 3500 > 3000, so the
                // last capture is requeued with the current state even while the frame loop is
                // stalled.
                if (_active && last is not null &&
                    Environment.TickCount64 - Interlocked.Read(ref _lastQueued) > StalledMs)
                {
                    Queue(Refreshed(last));
                }
            }
            catch (Exception) { }
        }

        private static void Queue(Capture capture)
        {
            // Recording the queue time first lets the heartbeat see that Tick is still queuing.
            Interlocked.Exchange(ref _lastQueued, Environment.TickCount64);
            lock (Sync)
            {
                // A newer capture replaces an unwritten one, so only the latest is written.
                _pending = capture;
                if (_writing)
                {
                    return;
                }

                // Setting _writing under the lock keeps concurrent Queue calls from starting a
                // second drain task.
                _writing = true;
            }

            _ = Task.Run(Drain);
        }

        private static void Drain()
        {
            while (true)
            {
                Capture capture;
                lock (Sync)
                {
                    var pending = _pending;
                    _pending = null;
                    // _writing is cleared under the same lock that found nothing pending, so a
                    // Queue arriving afterwards starts a new drain instead of leaving its capture
                    // unwritten.
                    if (pending is null)
                    {
                        _writing = false;
                        return;
                    }

                    capture = pending;
                }

                Write(capture);
            }
        }

        private static void Write(Capture capture)
        {
            try
            {
                // Serializing outside the lock keeps the gate held only for the file write.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(Build(capture), HostOutput.Json);
                lock (WriteGate)
                {
                    // Older captures are dropped, for example capture 41 after 42 was written; an
                    // equal sequence is still written.
                    if (capture.Sequence < _written)
                    {
                        return;
                    }

                    HostOutput.WriteFileAtomic(LoaderPaths.HostStatusPath, bytes);
                    _written = capture.Sequence;
                    // A success re-arms failure logging, so the next failure is reported again.
                    _failureLogged = false;
                }
            }
            catch (Exception exception)
            {
                lock (WriteGate)
                {
                    // Only the first failure in a run of consecutive failures is logged.
                    if (_failureLogged)
                    {
                        return;
                    }

                    _failureLogged = true;
                }

                RuntimeEntryPoint.LogSource?.LogWarning("Host status write failed: " + exception.Message);
            }
        }

        private static JsonObject Build(Capture capture)
        {
            var environment = GameRuntime.Environment;
            var save = Volatile.Read(ref _lastSave);
            // Every optional section goes through Read, so a failing source yields null, or an
            // empty array where a fallback is given, instead of failing the whole document.
            var root = new JsonObject
            {
                ["schema"] = Schema,
                ["protocol"] = 1,
                ["pid"] = Environment.ProcessId,
                ["updatedAt"] = HostOutput.Utc(capture.At),
                ["state"] = capture.State,
                ["startedAt"] = HostOutput.Utc(Host.StartedUtc),
                ["uptimeSeconds"] = Math.Max(0, (long)(capture.At - Host.StartedUtc).TotalSeconds),
                ["loader"] = new JsonObject { ["version"] = LoaderVersion(environment) },
                ["game"] = Game(environment),
                ["runtime"] = Runtime(environment),
                ["performance"] = new JsonObject
                {
                    ["fps"] = capture.Fps,
                    ["frameTimeMs"] = capture.FrameTimeMs,
                    ["tick"] = capture.Tick,
                    ["tickRate"] = capture.TickRate
                },
                ["players"] = new JsonObject
                {
                    ["count"] = capture.Players,
                    ["max"] = capture.MaxPlayers
                },
                ["memory"] = new JsonObject
                {
                    ["managedBytes"] = GC.GetTotalMemory(false),
                    ["workingSetBytes"] = Environment.WorkingSet
                },
                ["mods"] = Read(Mods) ?? new JsonArray(),
                ["world"] = Host.IsServer ? Read(HostWorld.Snapshot) : null,
                ["frames"] = Read(HostPerf.FrameStats),
                ["modImpact"] = Read(HostPerf.LastImpact),
                ["lastSave"] = Read(HostSave.LastSave),
                ["lastSaveAt"] = save is null ? null : HostOutput.Utc(save.At),
                ["lastSaveOk"] = save?.Ok,
                ["lastSaveDetail"] = save?.Detail,
                ["pendingChanges"] = Read(() =>
                    JsonSerializer.SerializeToNode(HostConfig.PendingChanges(), HostOutput.Json))
                    ?? new JsonArray(),
                ["pendingMods"] = Read(PendingMods) ?? new JsonArray(),
                ["integrity"] = Read(Integrity),
                ["configs"] = Read(Configs) ?? new JsonArray(),
                ["files"] = new JsonObject
                {
                    ["status"] = LoaderPaths.HostStatusPath,
                    ["events"] = LoaderPaths.HostEventsPath,
                    ["crashDirectory"] = LoaderPaths.RuntimeDirectory
                },
                ["tcp"] = Read(() => new JsonObject
                {
                    ["port"] = HostTcp.Port,
                    ["clients"] = HostTcp.ClientCount
                }),
                ["events"] = new JsonObject
                {
                    ["dropped"] = HostEvents.Dropped,
                    ["rateLimited"] = ServerHosting.RateLimited
                }
            };
            return root;
        }

        /// <summary>
        /// Shared by status documents and version responses; RunVersion edits its own copy of this
        /// object.
        /// </summary>
        private static JsonObject Game(EnvironmentSnapshot environment) => new()
        {
            ["version"] = environment.SonsGameVersion,
            ["unity"] = environment.UnityVersion,
            ["executable"] = environment.GameExecutableName,
            ["dedicatedServer"] = Host.IsServer,
            ["buildRecognized"] = BuildRecognized()
        };

        private static JsonObject Runtime(EnvironmentSnapshot environment) => new()
        {
            ["dotnet"] = DotnetVersion(environment),
            ["os"] = RuntimeInformation.OSDescription,
            ["wine"] = Wine.Value
        };

        private static JsonNode Mods()
        {
            var array = new JsonArray();
            foreach (var load in HostMods.LoadResults)
            {
                array.Add(new JsonObject
                {
                    ["id"] = load.Id,
                    ["name"] = load.Name,
                    ["version"] = load.Version,
                    ["loader"] = load.Loader,
                    ["status"] = load.Status,
                    ["ok"] = load.Ok,
                    ["loadMs"] = Math.Round(load.LoadMs, 1),
                    ["error"] = load.Error
                });
            }

            return array;
        }

        private static JsonNode Integrity()
        {
            var snapshot = FileIntegrity.Snapshot;
            var mismatches = new JsonArray();
            var entries = snapshot.IssueEntries;
            // Stops at 50 entries even when more files differ.
            for (var index = 0; index < entries.Count && index < IntegrityEntries; index++)
            {
                var entry = entries[index];
                mismatches.Add(new JsonObject
                {
                    ["path"] = entry.Path,
                    ["status"] = entry.Status,
                    ["expectedSha256"] = entry.ExpectedSha256,
                    ["actualSha256"] = entry.ActualSha256,
                    ["expectedSize"] = entry.ExpectedSize,
                    ["actualSize"] = entry.ActualSize
                });
            }

            return new JsonObject
            {
                ["status"] = snapshot.Status,
                ["ready"] = snapshot.Ready,
                ["total"] = snapshot.TotalFileCount,
                ["missing"] = snapshot.MissingFileCount,
                ["sizeMismatch"] = snapshot.SizeMismatchFileCount,
                ["hashMismatch"] = snapshot.HashMismatchFileCount,
                ["mismatches"] = mismatches
            };
        }

        private static JsonNode? Configs()
        {
            var array = new JsonArray();
            foreach (var info in HostConfig.Known)
            {
                array.Add(new JsonObject
                {
                    ["id"] = info.Id,
                    ["path"] = info.Path,
                    ["format"] = info.Format,
                    ["reload"] = info.Reload
                });
            }

            return array;
        }

        private static JsonNode? PendingMods()
        {
            var pending = new JsonArray();
            // Pending plans are JSON files in the runtime directory's pending folder; a missing
            // folder yields an empty list.
            var directory = Path.Combine(LoaderPaths.RuntimeDirectory, "pending");
            if (!Directory.Exists(directory))
            {
                return pending;
            }

            var files = Directory.GetFiles(directory, "*.json");
            // Sorting by name, ignoring case, keeps the list order stable between writes.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var path in files)
            {
                // At most 64 plans are listed.
                if (pending.Count >= 64)
                {
                    break;
                }

                try
                {
                    // Files over 64 KiB are skipped without parsing.
                    if (new FileInfo(path).Length > 65536)
                    {
                        continue;
                    }

                    if (JsonNode.Parse(File.ReadAllBytes(path)) is not JsonObject plan ||
                        plan["kind"]?.GetValue<string>() != "dortelio.pending-native-change")
                    {
                        continue;
                    }

                    var publicPlan = new JsonObject();
                    foreach (var field in PendingModFields)
                    {
                        // Only scalar values are copied, and each is cloned because a node cannot
                        // be attached to two parents.
                        if (plan[field] is JsonValue value)
                        {
                            publicPlan[field] = value.DeepClone();
                        }
                    }

                    pending.Add(publicPlan);
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException or JsonException or
                    InvalidOperationException or FormatException)
                {
                    // Skip a corrupt or partially synchronized plan without delaying the rest of status.
                }
            }

            return pending;
        }

        private static JsonNode? Read(Func<JsonNode?> read)
        {
            // Any exception from the section builder becomes null for that section.
            try { return read(); }
            catch (Exception) { return null; }
        }

        private static bool? BuildRecognized()
        {
            // A server reports the dedicated-server check and a client the general build check;
            // null means the check threw.
            try { return Host.IsServer ? GameBuild.IsDedicatedServer : GameBuild.IsRecognized; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Falls back to a fixed version string when the environment does not report one.
        /// </summary>
        private static string LoaderVersion(EnvironmentSnapshot environment) =>
            environment.LoaderVersion ?? "0.4.2-net11-preview";

        private static string DotnetVersion(EnvironmentSnapshot environment) =>
            environment.DotnetRuntimeVersion ?? Environment.Version.ToString();

        /// <summary>
        /// An immutable snapshot; Refreshed copies it with a with-expression instead of changing
        /// it.
        /// </summary>
        private sealed record Capture(
            long Sequence,
            DateTimeOffset At,
            string State,
            double Fps,
            double FrameTimeMs,
            long Tick,
            double TickRate,
            int Players,
            int MaxPlayers);

        private sealed record SaveRecord(DateTimeOffset At, bool Ok, string Detail);
    }
}
