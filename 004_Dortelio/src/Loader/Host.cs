/*
 * Runs the server host layer from the Unity driver. Initialize records the calling thread and,
 * when the layer is enabled, starts the Host* subsystems in turn. Tick runs queued work and the
 * per-frame subsystem ticks, and Shutdown stops the subsystems in order. Work from any thread
 * reaches the driver thread through Post and a concurrent queue that only Tick drains. Each
 * subsystem call and posted action is wrapped so that an exception becomes a warning, logged at
 * most once per key. The layer is active on a dedicated server, or when DORTELIO_HOST_STATUS is
 * exactly "1"; only the server path starts HostTcp and HostWorld.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RedLoader.Utils;

namespace Dortelio.Loader
{
    /// <summary>
    /// Server host channel. Posted work and subsystem calls are pumped on the
    /// Unity driver thread, each bracketed so a broken subsystem never reaches
    /// the loader driver. Off unless the process is a dedicated server or
    /// explicitly opted in.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Cap on posted actions run per Tick, so a burst spreads over frames: 100 queued actions
        /// run as 32, 32, 32 and 4 across four ticks.
        /// </summary>
        private const int PostsPerTick = 32;

        /// <summary>
        /// Evaluated once, on first use. Either source reporting a dedicated server is enough.
        /// </summary>
        private static readonly Lazy<bool> Server = new(
            () => LoaderEnvironment.IsDedicatedServer || GameBuild.IsDedicatedServer);
        /// <summary>
        /// An unset variable, or any value other than exactly "1", leaves a non-server process
        /// inactive. The value is cached, so changing the variable later has no effect.
        /// </summary>
        private static readonly Lazy<bool> Active = new(
            () => Server.Value
                || Environment.GetEnvironmentVariable("DORTELIO_HOST_STATUS") == "1");

        /// <summary>
        /// Read lazily. It is null when the start time can't be read, and StartedUtc then falls
        /// back to the Initialize time.
        /// </summary>
        private static readonly Lazy<DateTimeOffset?> ProcessStart = new(ReadProcessStart);

        /// <summary>
        /// Actions posted before Initialize wait here until the first Tick after it.
        /// </summary>
        private static readonly ConcurrentQueue<Action> Posted = new();
        /// <summary>
        /// Keys already warned about. A key warns once for the life of the process, and later
        /// failures under it are silent.
        /// </summary>
        private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);
        /// <summary>
        /// Set when the type initializes and again in Initialize.
        /// </summary>
        private static DateTimeOffset _initializedUtc = DateTimeOffset.UtcNow;
        /// <summary>
        /// Zero means not initialized, so IsMainThread is false until Initialize runs.
        /// </summary>
        private static int _mainThread;
        private static bool _initialized;

        internal static bool Initialized => _initialized;
        internal static bool IsServer => Server.Value;
        internal static bool Enabled => Active.Value;
        internal static DateTimeOffset StartedUtc => ProcessStart.Value ?? _initializedUtc;
        internal static bool IsMainThread => _mainThread != 0
            && Environment.CurrentManagedThreadId == _mainThread;

        /// <summary>Queue background work onto the Unity driver thread.</summary>
        internal static void Post(Action action)
        {
            // A null action is ignored rather than queued, so Tick never dequeues a null delegate.
            if (action is not null)
            {
                Posted.Enqueue(action);
            }
        }

        internal static void Initialize()
        {
            // Only the first call does anything. Later calls return and keep the thread id from
            // the first caller.
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            // The driver calls this from its Start, so the Unity thread becomes the main thread.
            _mainThread = Environment.CurrentManagedThreadId;
            _initializedUtc = DateTimeOffset.UtcNow;

            // When the layer is inactive, initialization still completes, so Tick drains posted
            // work, but no subsystem starts.
            if (!Enabled)
            {
                return;
            }

            // Each subsystem runs in its own Run, so one failure doesn't stop the rest. Events
            // must be up before the mod-error report below emits through HostEvents.
            Run("HostOutput", HostOutput.Initialize);
            Run("HostEvents", HostEvents.Initialize);
            Run("HostCrash", HostCrash.Initialize);
            Run("HostStatus", HostStatus.Initialize);
            Run("HostSave", HostSave.Initialize);
            Run("HostConfig", HostConfig.Initialize);

            // An opted-in client never starts TCP.
            if (IsServer)
            {
                Run("HostTcp", HostTcp.Start);
            }

            // Reports each mod whose status is exactly the case-sensitive string "failed"; every
            // other status is skipped.
            Run("HostMods", () =>
            {
                foreach (HostModLoad load in HostMods.LoadResults)
                {
                    if (load.Status == "failed")
                    {
                        HostEvents.Emit("mod-error",
                            new { load.Id, load.Name, load.Loader, error = load.Error });
                    }
                }
            });
        }

        /// <summary>Per-frame pump; every call synchronous on the Unity driver thread.</summary>
        internal static void Tick()
        {
            // Before Initialize nothing runs, not even posted work.
            if (!_initialized)
            {
                return;
            }

            // The count test comes first, so a 33rd item is never dequeued and then left unrun.
            for (int count = 0; count < PostsPerTick && Posted.TryDequeue(out Action posted); count++)
            {
                try
                {
                    posted();
                }
                catch (Exception ex)
                {
                    // The warning key is the delegate's method name, so different actions that
                    // share that name share one warning.
                    Warn(posted.Method.Name, "Host work " + posted.Method.Name + " failed: " + ex.Message);
                }
            }

            // Posted work runs even when the layer is off; only the subsystem ticks are gated.
            if (!Enabled)
            {
                return;
            }

            Run("HostPerf.Frame", HostPerf.Frame);
            Run("HostStatus.Tick", HostStatus.Tick);
            Run("HostSave.Tick", HostSave.Tick);
            if (IsServer)
            {
                Run("HostWorld.Tick", HostWorld.Tick);
            }
        }

        internal static void Shutdown()
        {
            // There is nothing to stop if Initialize never ran or the layer was off.
            if (!_initialized || !Enabled)
            {
                return;
            }

            // The save-on-quit step runs first. Output is flushed last, after every other shutdown
            // step.
            Run("HostSave.OnQuit", HostSave.OnQuit);
            Run("HostStatus.Shutdown", HostStatus.Shutdown);
            Run("HostEvents.Shutdown", HostEvents.Shutdown);
            Run("HostTcp.Stop", HostTcp.Stop);
            Run("HostPerf.Shutdown", HostPerf.Shutdown);
            Run("HostOutput.Flush", () => HostOutput.Flush(1000));
        }

        /// <summary>Isolate one subsystem: a failure warns once and never escapes.</summary>
        private static void Run(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The key is the subsystem label, so a subsystem failing every frame logs a single
                // warning.
                Warn(name, name + " failed: " + ex.Message);
            }
        }

        private static void Warn(string key, string message)
        {
            // Only the membership test is locked; the logging happens outside the lock.
            lock (Reported)
            {
                if (!Reported.Add(key))
                {
                    return;
                }
            }

            // With no log source, the key is still marked as reported and nothing is logged.
            RuntimeEntryPoint.LogSource?.LogWarning(message);
        }

        private static DateTimeOffset? ReadProcessStart()
        {
            try
            {
                using System.Diagnostics.Process process =
                    System.Diagnostics.Process.GetCurrentProcess();
                // StartTime is local time, so it is converted to UTC with a zero offset to match
                // UtcNow-based values.
                return new DateTimeOffset(process.StartTime.ToUniversalTime(),
                    TimeSpan.Zero);
            }
            catch (Exception ex) when (ex is InvalidOperationException
                || ex is NotSupportedException
                || ex is System.ComponentModel.Win32Exception)
            {
                // Only these three exception types map to null.
                return null;
            }
        }
    }
}
