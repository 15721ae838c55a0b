using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dortelio.Diagnostics;
using Dortelio.Sons;
using UnityEngine;

namespace Dortelio.Loader
{
    /// <summary>
    /// Saving and stopping the server.
    ///
    /// Saving is rare, and the game's own saving is the dangerous part, so this is careful rather
    /// than fast. The save reports back through the game's own lifecycle events, matched to the
    /// request rather than guessed at from the clock, and then, when the game's save operation
    /// finishes, whether the save archive really was written and where. Only saves that actually
    /// wrote are reported as saved.
    ///
    /// Stopping is deliberate. `stop` saves first, then quits the game. A save it cannot confirm is
    /// reported as failed and the stop carries on and says so.
    /// </summary>
    internal static class HostSave
    {
        /// <summary>
        /// stop's exit code when the save succeeded or was not attempted.
        /// </summary>
        internal const int SavedExitCode = 0;

        // stop's exit code when an attempted save failed.
        internal const int SaveFailedExitCode = 2;
        /// <summary>
        /// Exit code announced when the watchdog ends the process.
        /// </summary>
        internal const int WatchdogExitCode = 3;

        /// <summary>The longest a save may take before it is reported as failed. The game's move
        /// finishes in a couple of seconds, so this is far beyond anything honest.</summary>
        private const int SaveTimeoutMs = 30 * 1000;

        /// <summary>How long a lifecycle hook may be missing before the save is verified directly.</summary>
        private const int UnhookedCheckMs = 2 * 1000;

        /// <summary>How often a save with harmony unavailable is re-verified. The game writes the
        /// archive in stages, so a single look can find it finished before the save is.</summary>
        private const int UnhookedRetryMs = 500;

        /// <summary>
        /// How long a stop may take before the watchdog ends the process.
        /// The longest a stop waits must be finite: a quit that never comes back must still end.
        /// </summary>
        private const int StopLimitMs = 50 * 1000;

        /// <summary>The longest a quit may take to arrive before the watchdog forces the exit.</summary>
        private const int QuitLimitMs = 15 * 1000;

        /// <summary>How long a forced exit waits for the outbox to empty before giving up on it.</summary>
        private const int FlushLimitMs = 2 * 1000;

        /// <summary>The name the game gives its world archive.</summary>
        private const string ArchiveName = "SaveData.zip";

        /// <summary>
        /// Guards _save, the Before fields, _directory and the mutable fields of a Save.
        /// </summary>
        private static readonly object Sync = new object();

        private static Save _save;
        /// <summary>
        /// Zero means no Before event is open.
        /// </summary>
        private static long _beforeTicks;
        private static DateTimeOffset _beforeAt;
        private static string _directory;
        private static Stop _stop;
        private static bool _subscribed;

        /// <summary>
        /// The longest a stop will wait for a world that is still reporting "not ready to save"
        /// after a player has connected. A bounded wait rather than a forever: a world that never
        /// crosses the readiness gate would otherwise hold the stop indefinitely. If this elapses
        /// the save is started anyway and its outcome decides what the stop reports.
        /// </summary>
        private const long StopSaveWaitMs = 15000L;

        /// <summary>Checked once a second: a player has connected to the world since it loaded.
        /// Only reset to false when the world stops being active.</summary>
        private static bool _playersSinceLoad;
        /// <summary>
        /// Tick count at which TrackPlayers next looks.
        /// </summary>
        private static long _nextPlayerCheck;

        /// <summary>True while a save requested here is running.</summary>
        internal static bool InProgress
        {
            get { lock (Sync) return _save != null; }
        }

        /// <summary>True while a save, or the game's own autosave, is running.</summary>
        /// <remarks>
        /// The game's save clones the world and serializes it off the main thread for a few seconds.
        /// A save's flag may never clear if the game's own save does not complete, so a quiet one is
        /// given up on after the save timeout.
        /// </remarks>
        internal static bool Saving
        {
            get
            {
                lock (Sync)
                {
                    if (_save != null)
                    {
                        return true;
                    }

                    // This also covers saves the game started itself. It is true for 30 s after a
                    // Before event with no After; for example, a Before seen 12 s ago still
                    // counts.
                    return _beforeTicks != 0 && Environment.TickCount64 - _beforeTicks < SaveTimeoutMs;
                }
            }
        }

        /// <summary>True while the game is being asked to quit.</summary>
        internal static bool Stopping
        {
            // _stop is published with Volatile.Write in RunStop and read from Tick and RunSave.
            get { return Volatile.Read(ref _stop) != null; }
        }

        /// <summary>The most recent save's outcome, for the bridge to show without asking.</summary>
        /// <remarks>Kept in memory only.</remarks>
        private static LastRecord _last;

        internal static JsonObject LastSave()
        {
            // Null until a save has been recorded.
            var last = Volatile.Read(ref _last);
            if (last == null)
            {
                return null;
            }

            return new JsonObject
            {
                ["at"] = last.At.ToUnixTimeMilliseconds(),
                ["slot"] = last.Slot,
                ["ok"] = last.Ok,
                ["durationMs"] = last.DurationMs,
                ["sizeBytes"] = last.SizeBytes,
            };
        }

        internal static void Initialize()
        {
            if (_subscribed)
            {
                return;
            }

            _subscribed = true;
            SaveLifecycle.Lifecycle += OnLifecycle;
        }

        internal static void Tick()
        {
            Save save;
            Outcome earlier;
            lock (Sync)
            {
                save = _save;
                // Read under the lock because Verify sets Outcome from a background task.
                earlier = save == null ? null : save.Outcome;
            }

            if (save != null)
            {
                Progress(save, earlier);
            }
            else
            {
                CheckAbandoned();
            }

            TrackPlayers();

            // A stop that began waiting on a world not yet ready to save is started once the wait has ended.
            var waiting = _stop;
            // ExitCode stays at -1 until EndStop runs.
            if (waiting != null && waiting.ExitCode < 0)
            {
                BeginWaitingStopSave(waiting);
            }

            // A stop that has ended but not yet quit retries TryQuit on each tick.
            if (waiting != null && waiting.ExitCode >= 0 && !waiting.Quit)
            {
                TryQuit(waiting);
            }
        }

        internal static void OnQuit()
        {
            // While a stop runs, the save is left in place so the stop's own path reports its
            // outcome. Otherwise the pending request is answered as failed. Because the slot is
            // cleared, a later Finish sends no second reply.
            if (_stop != null)
            {
                return;
            }

            Save save;
            lock (Sync)
            {
                save = _save;
                _save = null;
            }

            if (save?.Request != null)
            {
                HostCommands.Respond(save.Request, false, "The server is shutting down.", errorCode: "failed");
            }
        }

        internal static void RunSave(ConsoleSubmission request)
        {
            // InProgress counts only saves requested here; an autosave the game is running does
            // not block this request.
            if (InProgress || Stopping)
            {
                HostCommands.Respond(request, false, "A save or stop is already running.", errorCode: "busy");
                return;
            }

            if (!WorldActive())
            {
                HostCommands.Respond(request, false, "No world is running.", errorCode: "not-ready");
                return;
            }

            Begin(new Save(request, "command"));
        }

        internal static void RunStop(ConsoleSubmission request)
        {
            // A stop already running wins nothing from a second one: refuse rather than start two.
            if (Stopping)
            {
                HostCommands.Respond(request, false, "The server is already stopping.", errorCode: "busy");
                return;
            }

            var stop = new Stop(request);
            // From here on Stopping is true, so RunSave refuses any new save.
            Volatile.Write(ref _stop, stop);

            // The bridge is told the moment the stop is accepted, not when it ends: a save and a
            // disconnect both take time, and a stop that has been answered must be visible as stopping.
            HostStatus.SetStopping("command");

            // The watchdog is armed from the start, because everything after this can wait: the game's
            // own save, the outbox flush and the quit. A stop that cannot finish any of them must still end.
            StartWatchdog();

            // `stop --no-save` is an explicit choice by whoever ran it and is honoured. It still says,
            // plainly, that the world was not saved.
            if (request.Arguments == "--no-save")
            {
                // A null saved means no save was attempted, which exits with code 0.
                EndStop(stop, null, "Skipped with --no-save.");
                return;
            }

            if (!WorldActive())
            {
                EndStop(stop, null, "No world was running.");
                return;
            }

            Save save;
            lock (Sync)
            {
                save = _save;
            }

            // Reusing a running save makes stop.Save the same object, so Finish's reference check
            // ends this stop when that save finishes.
            stop.Save = save ?? new Save(null, "stop");

            // A save already running is, in effect, what this stop wants: its outcome decides what
            // the stop reports.
            if (save != null)
            {
                return;
            }

            if (ServerSaves.SaveNotReadyYet())
            {
                // Before any player has been in the world since it loaded, there is nothing that
                // could need saving yet.
                if (!_playersSinceLoad)
                {
                    EndUnchanged(stop);
                    return;
                }

                // A player has been in this world since it loaded, so the stop waits, bounded by
                // StopSaveWaitMs, for the game to stop reporting "not ready" and then saves.
                stop.SaveWaitUntil = Environment.TickCount64 + StopSaveWaitMs;
                RuntimeEntryPoint.LogSource?.LogMessage("Waiting for the world to be ready to save before stopping.");
                return;
            }

            Begin(stop.Save);
        }

        /// <summary>
        /// Retried by Tick() while a stop is waiting for the world to be ready to save: once the game
        /// reports ready, or the wait (StopSaveWaitMs) has run out, Begin(stop.Save) takes over.
        /// </summary>
        private static void BeginWaitingStopSave(Stop stop)
        {
            // Tick calls this on every tick until the stop ends. A zero SaveWaitUntil means the
            // save has already begun or was never deferred, so it is not started twice.
            if (stop.SaveWaitUntil == 0 || stop.Save == null)
            {
                return;
            }

            if (ServerSaves.SaveNotReadyYet() && Environment.TickCount64 < stop.SaveWaitUntil)
            {
                return;
            }

            // Cleared before Begin so the next tick does not start the same save again.
            stop.SaveWaitUntil = 0;
            Begin(stop.Save);
        }

        /// <summary>
        /// `stop` on a world no player has joined since it loaded: there is nothing to save, so nothing is.
        /// Said plainly, and the server goes down with a clean exit, because it is a known and wanted outcome.
        /// </summary>
        private static void EndUnchanged(Stop stop)
        {
            // With Save null, no later Finish can match this stop and end it a second time.
            stop.Save = null;
            EndStop(stop, null, "No player has joined since the world loaded, so there is nothing to save.", "unchanged");
        }

        /// <summary>
        /// Remembers, once a second, whether anyone has been in the world since it loaded.
        /// Cleared when the world is no longer there, so a new world is decided on its own.
        /// </summary>
        private static void TrackPlayers()
        {
            var now = Environment.TickCount64;
            if (now < _nextPlayerCheck)
            {
                return;
            }

            _nextPlayerCheck = now + 1000;

            if (!WorldActive())
            {
                _playersSinceLoad = false;
                return;
            }

            // Once set, the flag holds until the world stops being active.
            if (_playersSinceLoad)
            {
                return;
            }

            if (ServerSessions.Sessions.Count > 0)
            {
                _playersSinceLoad = true;
            }
        }

        private static void Begin(Save save)
        {
            lock (Sync)
            {
                // Published before SaveNow, so lifecycle events raised during the request find
                // this save.
                _save = save;
            }

            var outcome = ServerSaves.SaveNow();

            if (outcome != ServerSaveRequestStatus.Queued)
            {
                // Busy statuses are reported to the requester only; they are not recorded as
                // failed saves.
                var busy = outcome == ServerSaveRequestStatus.NotReady
                    || outcome == ServerSaveRequestStatus.AlreadyQueued;

                Fail(save, busy ? "not-ready" : "failed", Describe(outcome), record: !busy);
                return;
            }

            // The game declined without a save operation ever opening. A save already running
            // is handled by the lifecycle events rather than here.
            if (Refused(save))
            {
                Fail(save, "refused", RefusedDetail, record: true);
            }
        }

        private const string RefusedDetail = "The save was refused so Dortelio world records are not lost. See the log.";

        private static bool Refused(Save save)
        {
            // A Refused status already present when the Save was built belongs to an earlier save
            // and is ignored. An unchanged After count means no save operation has completed since
            // the request.
            return !save.RefusedAtStart
                   && SaveLifecycle.State.AfterSaveCount == save.AfterCount
                   && WorldRecords.LastSaveStatus == WorldRecordSaveStatus.Refused;
        }

        private static void Progress(Save save, Outcome outcome)
        {
            if (outcome != null)
            {
                // Verify sets Outcome from a background task; the reply and the stop are completed
                // here, from Tick.
                Finish(save, outcome, outcome.Ok ? null : "failed");
                return;
            }

            // The game refuses a save and never runs an operation, so no lifecycle event follows.
            if (!save.Verifying && Refused(save))
            {
                Fail(save, "refused", RefusedDetail, record: true);
                return;
            }

            var elapsed = Environment.TickCount64 - save.StartedTicks;
            if (elapsed >= SaveTimeoutMs)
            {
                // Clearing _beforeTicks stops Saving and CheckAbandoned from reporting this save
                // again.
                HostStatus.SetSaving(false);

                string lastDetail;
                lock (Sync)
                {
                    lastDetail = save.LastDetail;
                    _beforeTicks = 0;
                }

                Fail(save, "timeout", "The save did not finish within " + (SaveTimeoutMs / 1000) + " seconds." + (lastDetail == null ? "" : " " + lastDetail), record: true);
                return;
            }

            // A save may be watched for only so long as nothing is around to finish it. While the
            // lifecycle hooks are up the game always calls them, and finishing from here as well
            // would race that. Without them nothing else will, so the verification is run here.
            if (elapsed < UnhookedCheckMs || SaveLifecycle.State.HarmonyPatchesInstalled)
            {
                return;
            }

            var now = Environment.TickCount64;
            lock (Sync)
            {
                // Only one background check runs at a time, and checks start at least 500 ms
                // apart.
                if (save.Verifying || now < save.NextCheckTicks)
                {
                    return;
                }

                save.Verifying = true;
                save.NextCheckTicks = now + UnhookedRetryMs;
            }

            var directory = KnownDirectory();
            var at = DateTimeOffset.UtcNow;
            var day = HostWorld.Day;

            // Without an After event, the duration is the time since the request and the archive
            // must be newer than the request's start.
            Task.Run(() => Verify(save, save.Source, directory, save.StartedAt, at, elapsed, day));
        }

        private static void CheckAbandoned()
        {
            string directory;
            long durationMs;
            lock (Sync)
            {
                // The game's own save: a Before with no After for 30 s is recorded once as a
                // failed autosave. Clearing _beforeTicks prevents a second record.
                durationMs = Environment.TickCount64 - _beforeTicks;
                if (_beforeTicks == 0 || durationMs < SaveTimeoutMs)
                {
                    return;
                }

                _beforeTicks = 0;
                directory = _directory;
            }

            HostStatus.SetSaving(false);
            Record("autosave", new Outcome(false, DateTimeOffset.UtcNow, directory, durationMs, "The game's save did not finish. See the log."), "failed");
        }

        private static void OnLifecycle(SaveLifecycleEvent evt)
        {
            // Player-only saves are ignored. Comparing with true also treats a null SavePlayerOnly
            // as a world save.
            if (evt == null || evt.Operation != "Save" || evt.SavePlayerOnly == true)
            {
                return;
            }

            if (evt.Phase == "Before")
            {
                lock (Sync)
                {
                    _beforeTicks = Environment.TickCount64;
                    _beforeAt = evt.TimestampUtc;
                    // An event without a directory keeps the last one known.
                    _directory = evt.Directory ?? _directory;
                }

                HostStatus.SetSaving(true);
                return;
            }

            if (evt.Phase != "After")
            {
                return;
            }

            HostStatus.SetSaving(false);

            Save save;
            string directory;
            DateTimeOffset since;
            long durationMs;
            lock (Sync)
            {
                // Claimed here, under the lock, so a save is finished exactly once whichever of the
                // game and the unhooked check gets here first.
                save = _save != null && !_save.Verifying ? _save : null;
                if (save != null)
                {
                    save.Verifying = true;
                }

                directory = evt.Directory ?? _directory;
                _directory = directory;
                // Without a Before event, the time the archive must be newer than falls back to
                // the request's start, then to the After event's own time. The duration is then
                // reported as 0.
                since = _beforeTicks == 0 ? save?.StartedAt ?? evt.TimestampUtc : _beforeAt;
                durationMs = _beforeTicks != 0 ? Environment.TickCount64 - _beforeTicks : 0;
                _beforeTicks = 0;
            }

            // With no request matched, the result is still recorded, as an autosave.
            var source = save?.Source ?? "autosave";
            var at = evt.TimestampUtc;
            var day = HostWorld.Day;

            Task.Run(() => Verify(save, source, directory, since, at, durationMs, day));
        }

        /// <summary>
        /// Records a save the game's own machinery reported. Runs off the game thread and the main
        /// thread, because it reads the save directory, which can be on a slow drive.
        /// </summary>
        private static void Verify(Save save, string source, string directory, DateTimeOffset since, DateTimeOffset at, long durationMs, int? day)
        {
            // Day is read by the caller before the hop to the background task.
            Outcome outcome = Check(directory, since, at, durationMs) with { Day = day };

            // Without the lifecycle hooks the archive may still be being written. It is only accepted once
            // two looks in a row find the same length and write time; until then the save is held open
            // and looked for again.
            if (save != null && !SaveLifecycle.State.HarmonyPatchesInstalled)
            {
                // A stamp is taken only when the check passed.
                var stamp = outcome.Ok ? Stamp(directory) : null;
                lock (Sync)
                {
                    // A stamp is only settled when two consecutive looks match. The first look
                    // stores its stamp and returns. Say it stores "2048:123456789"; the next look,
                    // 500 ms later, accepts the save only if it finds the same string.
                    var settled = stamp != null && stamp == save.Stamp;
                    save.Stamp = stamp;
                    // LastDetail is appended to the timeout message if the save never settles.
                    save.LastDetail = outcome.Detail;
                    if (!settled)
                    {
                        // Clearing Verifying lets Progress schedule the next look at
                        // NextCheckTicks. A failed check gives a null stamp, which never settles,
                        // so such a save stays open until the 30 s timeout.
                        save.Verifying = false;
                        return;
                    }
                }
            }

            // The world's slot and whether a save is on disk are two different facts, so a save that
            // verified carries the first as well as the second.
            if (outcome.Ok)
            {
                outcome = outcome with { Slot = HostWorld.SlotOf(directory), SizeBytes = HostWorld.DirectorySize(directory) };
            }

            // The event is emitted here; the reply follows on a later Tick, once Outcome is set.
            Record(source, outcome, error: "failed");

            if (save != null)
            {
                lock (Sync)
                {
                    save.Outcome = outcome;
                }
            }
        }

        /// <summary>The archive's length and write time, which a save changes even when the game
        /// rewrites the same file in place.</summary>
        private static string Stamp(string directory)
        {
            try
            {
                var file = new FileInfo(Path.Combine(directory, ArchiveName));
                // Format "length:ticks", e.g. "2048:123456789". Null when the archive is missing
                // or cannot be read.
                return file.Exists ? file.Length + ":" + file.LastWriteTimeUtc.Ticks : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Outcome Check(string directory, DateTimeOffset since, DateTimeOffset at, long durationMs)
        {
            var ok = false;
            string detail;

            try
            {
                // The checks run in order, and the first that fails supplies the detail. Any
                // exception from the file system becomes the detail instead.
                var file = string.IsNullOrEmpty(directory) ? null : new FileInfo(Path.Combine(directory, ArchiveName));
                if (file == null)
                {
                    detail = "The save directory is not known.";
                }
                else if (!file.Exists)
                {
                    detail = ArchiveName + " was not found in " + directory + ".";
                }
                else if (file.Length == 0)
                {
                    detail = ArchiveName + " is empty.";
                }
                else if (file.LastWriteTimeUtc < since.UtcDateTime.AddSeconds(-2))
                {
                    detail = ArchiveName + " was not rewritten by this save.";
                }
                else
                {
                    ok = true;
                    detail = "Saved to " + directory + ".";
                }
            }
            catch (Exception ex)
            {
                detail = "The save could not be checked: " + ex.Message;
            }

            return new Outcome(ok, at, directory, durationMs, detail);
        }

        /// <summary>
        /// The save directory last reported by the game's save events, or failing that the last one
        /// the lifecycle recorded.
        /// </summary>
        private static string KnownDirectory()
        {
            lock (Sync)
            {
                if (_directory != null)
                {
                    return _directory;
                }
            }

            return SaveLifecycle.State.LastDirectory;
        }

        private static void Record(string source, Outcome outcome, string error)
        {
            // The slot falls back from the outcome, to the slot of the known directory, to the
            // active slot.
            var shown = outcome.Slot ?? HostWorld.SlotOf(outcome.Directory ?? KnownDirectory()) ?? HostWorld.ActiveSlot;

            HostStatus.RecordSave(outcome.At, outcome.Ok, outcome.Detail);
            Volatile.Write(ref _last, new LastRecord(
                outcome.At, shown, outcome.Ok, outcome.DurationMs, outcome.SizeBytes));

            if (outcome.Ok)
            {
                HostEvents.Emit("saved", new JsonObject
                {
                    ["slot"] = shown,
                    ["day"] = outcome.Day,
                    ["sizeBytes"] = outcome.SizeBytes,
                    ["durationMs"] = outcome.DurationMs,
                    ["reason"] = source,
                    ["path"] = HostWorld.GamePath(outcome.Directory),
                });
            }
            else
            {
                HostEvents.Emit("save-failed", new JsonObject
                {
                    ["slot"] = shown,
                    ["reason"] = source,
                    ["error"] = error ?? "failed",
                    ["detail"] = outcome.Detail,
                });
            }
        }

        private static void Fail(Save save, string error, string detail, bool record)
        {
            // A failure carries no directory, so Record resolves the slot from the known
            // directory.
            var outcome = new Outcome(false, DateTimeOffset.UtcNow, null, Environment.TickCount64 - save.StartedTicks, detail);

            if (record)
            {
                Record(save.Source, outcome, error);
            }

            Finish(save, outcome, error);
        }

        private static void Finish(Save save, Outcome outcome, string error)
        {
            lock (Sync)
            {
                // Only the caller that still finds this save current answers for it. A second
                // Finish, or one after OnQuit cleared the slot, does nothing.
                if (!ReferenceEquals(_save, save))
                {
                    return;
                }

                _save = null;
            }

            if (save.Request != null)
            {
                if (outcome.Ok)
                {
                    var path = HostWorld.GamePath(outcome.Directory);
                    HostCommands.Respond(save.Request, true, "World saved to " + path + " in " + outcome.DurationMs + " ms.",
                        new JsonObject
                        {
                            ["saved"] = true,
                            ["at"] = HostOutput.Utc(outcome.At),
                            ["slot"] = outcome.Slot,
                            ["day"] = outcome.Day,
                            ["path"] = path,
                            ["directory"] = outcome.Directory,
                            ["sizeBytes"] = outcome.SizeBytes,
                            ["durationMs"] = outcome.DurationMs,
                        });
                }
                else
                {
                    HostCommands.Respond(save.Request, false, outcome.Detail, errorCode: error);
                }
            }

            // A save that was being waited on for a stop is continued into the stop, whatever it said:
            // the stop's whole point is to end, with an announcement that says what could not be done.
            var stop = _stop;
            // ExitCode below zero means EndStop has not run yet, so a stop is ended at most once.
            if (stop != null && ReferenceEquals(stop.Save, save) && stop.ExitCode < 0)
            {
                EndStop(stop, outcome.Ok, outcome.Detail);
            }
        }

        private static void EndStop(Stop stop, bool? saved, string detail, string reason = null)
        {
            // Only a save that failed gives exit code 2. Skipped, unchanged and no-world stops
            // exit with 0.
            stop.ExitCode = saved == false ? SaveFailedExitCode : SavedExitCode;
            stop.FinishedTicks = Environment.TickCount64;

            var announcement = saved == true
                ? "World saved. Stopping the server." // state the action taken, not a guarantee about the game's subsequent state
                : saved == false
                    ? "The save failed: " + detail + " Stopping the server anyway."
                    : detail + " Stopping the server.";

            // The reason is stated, not inferred by a human from exit codes and missing fields.
            var result = new JsonObject
            {
                ["saved"] = saved,
                ["exitCode"] = stop.ExitCode,
                ["saveDetail"] = detail,
            };
            var ev = new JsonObject { ["exitCode"] = stop.ExitCode, ["saved"] = saved };
            if (reason != null)
            {
                result["reason"] = reason;
                ev["reason"] = reason;
            }

            HostCommands.Respond(stop.Request, true, announcement, result);

            HostEvents.Emit("stop", ev);
        }

        private static void TryQuit(Stop stop)
        {
            // The quit waits until all three outboxes report empty, or until 2 s have passed since
            // the stop ended.
            var drained = HostOutput.PendingCount == 0 && HostTcp.PendingCount == 0 && HostEvents.Flush(0);

            // Give the outbox a moment, but never wait on it forever.
            if (!drained && Environment.TickCount64 - stop.FinishedTicks < FlushLimitMs)
            {
                return;
            }

            stop.Quit = true;

            // From here the quit itself is all that is left, so the watchdog gives it at most
            // StopSaveWaitMs more, and never more than the limit it started with.
            var limit = Environment.TickCount64 + StopSaveWaitMs;
            // The watchdog deadline becomes at most 15 s from now and never later than the 50 s
            // set when the stop began. A quit at 10 s into the stop moves it from 50 s to 25 s; a
            // quit at 40 s leaves it at 50 s, because 55 s would be later.
            Interlocked.Exchange(ref _deadline, Math.Min(Interlocked.Read(ref _stopDeadline), limit));

            // The process exits with the stop's own code, so a supervising script can tell a
            // world that was saved before stopping from one that was not.
            RuntimeEntryPoint.LogSource?.LogMessage("Quitting with exit code " + stop.ExitCode + ".");
            Application.Quit(stop.ExitCode);
        }

        /// <summary>
        /// The limit the watchdog was started with. The deadline the watchdog actually waits on
        /// starts there and may only be brought closer once the game has been asked to quit.
        /// </summary>
        private static long _stopDeadline;
        private static long _deadline;

        /// <summary>
        /// Arms the watchdog that ends the process if the game has not left by the time its limit
        /// has passed.
        /// </summary>
        private static void StartWatchdog()
        {
            var limit = Environment.TickCount64 + StopLimitMs;
            Interlocked.Exchange(ref _stopDeadline, limit);
            Interlocked.Exchange(ref _deadline, limit);

            // As a background thread it does not itself keep the process alive after a normal
            // quit.
            var watchdog = new Thread(Watch)
            {
                IsBackground = true,
                Name = "Dortelio stop watchdog",
            };
            watchdog.Start();
        }

        /// <summary>
        /// Reports the stop and ends the process once its limit has passed. Announced to the bridge first, because a
        /// forced exit cannot be undone and must never end the process without saying so.
        /// </summary>
        private static void Watch()
        {
            // Polling every 250 ms means a deadline brought closer by TryQuit takes effect within
            // a quarter second.
            while (Environment.TickCount64 < Interlocked.Read(ref _deadline))
            {
                Thread.Sleep(250);
            }

            // A failure to log is swallowed so the stop event is still emitted.
            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning("The server did not stop in time. Ending the process.");
            }
            catch (Exception)
            {
            }

            // The stop is announced with the watchdog's exit code before the process ends.
            HostEvents.Emit("stop", new JsonObject
            {
                ["exitCode"] = WatchdogExitCode,
                ["saved"] = null,
                ["watchdog"] = true,
            });

            // Each flush is bounded at 500 ms, so a blocked outbox cannot hold off the exit.
            HostEvents.Flush(UnhookedRetryMs);
            HostStatus.WriteNow();
            HostOutput.Flush(UnhookedRetryMs);

            // Deliberate process teardown, distinct from the game's own quit: if the quit request
            // never ended the game, this is the only thing that will.
            HostCrash.Terminate(3);
        }

        private static bool WorldActive()
        {
            try
            {
                return ServerWorld.IsServerActive;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Describe(ServerSaveRequestStatus status)
        {
            switch (status)
            {
                case ServerSaveRequestStatus.NotDedicatedServer:
                    return "The dedicated server is not hosting a world.";
                case ServerSaveRequestStatus.SaveManagerUnavailable:
                    return "The game's save manager is not available.";
                case ServerSaveRequestStatus.AutosaveUnavailable:
                    return "The server's autosave controller is not available.";
                case ServerSaveRequestStatus.NotReady:
                    return "The world is not ready to save yet.";
                case ServerSaveRequestStatus.RequestUncertain:
                    return "The game's save failed part way. See the log.";
                default:
                    return "The save could not be started (" + status + ").";
            }
        }

        /// <summary>
        /// AfterCount and RefusedAtStart are snapshots taken at construction, so Refused compares
        /// against the state when this object was built, not when Begin ran.
        /// </summary>
        private sealed class Save
        {
            internal Save(ConsoleSubmission request, string source)
            {
                Request = request;
                Source = source;
                AfterCount = SaveLifecycle.State.AfterSaveCount;
                RefusedAtStart = WorldRecords.LastSaveStatus == WorldRecordSaveStatus.Refused;
                StartedTicks = Environment.TickCount64;
                StartedAt = DateTimeOffset.UtcNow;
            }

            internal ConsoleSubmission Request { get; }
            internal string Source { get; }
            internal int AfterCount { get; }
            internal bool RefusedAtStart { get; }
            internal long StartedTicks { get; }
            internal DateTimeOffset StartedAt { get; }
            internal bool Verifying { get; set; }
            internal long NextCheckTicks { get; set; }
            internal string Stamp { get; set; }
            internal string LastDetail { get; set; }
            internal Outcome Outcome { get; set; }
        }

        /// <summary>What a save produced, for status, events and the reply.</summary>
        private sealed record Outcome(bool Ok, DateTimeOffset At, string Directory, long DurationMs, string Detail, string Slot = null, int? Day = null, long? SizeBytes = null);

        /// <summary>What the host remembers about its last save, to report on its own.</summary>
        private sealed record LastRecord(DateTimeOffset At, string Slot, bool Ok, long DurationMs, long? SizeBytes);

        /// <summary>
        /// ExitCode stays at -1 until EndStop runs; Quit is set once Application.Quit has been
        /// called.
        /// </summary>
        private sealed class Stop
        {
            internal Stop(ConsoleSubmission request)
            {
                Request = request;
            }

            internal ConsoleSubmission Request { get; }
            internal Save Save { get; set; }
            internal int ExitCode { get; set; } = -1;
            internal long FinishedTicks { get; set; }
            internal bool Quit { get; set; }

            /// <summary>Until when a stop waits for the world to be ready to save before starting
            /// the save anyway; zero when not waiting.</summary>
            internal long SaveWaitUntil { get; set; }
        }
    }
}
