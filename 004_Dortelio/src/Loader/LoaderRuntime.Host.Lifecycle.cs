using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RedLoader.Utils;

namespace Dortelio.Loader
{
    /// <summary>
    /// The host's lifecycle: it starts, ticks and stops the host subsystems. The host's state is in
    /// LoaderRuntime.Host.cs.
    /// </summary>
    internal static partial class Host
    {
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            // Set before the Enabled check, so a disabled host still drains posted work in Tick.
            _initialized = true;
            _mainThread = Environment.CurrentManagedThreadId;
            _initializedUtc = DateTimeOffset.UtcNow;

            if (!Enabled)
            {
                return;
            }

            Run("HostOutput", HostOutput.Initialize);
            Run("HostEvents", HostEvents.Initialize);
            Run("HostCrash", HostCrash.Initialize);
            Run("HostStatus", HostStatus.Initialize);
            Run("HostSave", HostSave.Initialize);
            Run("HostConfig", HostConfig.Initialize);

            if (IsServer)
            {
                Run("HostTcp", HostTcp.Start);
            }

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
            if (!_initialized)
            {
                return;
            }

            // The count is checked before dequeuing, so the 33rd action stays queued instead of
            // being taken and skipped. Posted work drains even when the host is disabled.
            for (int count = 0; count < PostsPerTick && Posted.TryDequeue(out Action posted); count++)
            {
                try
                {
                    posted();
                }
                catch (Exception ex)
                {
                    // Warnings are keyed by method name, so a later failure from the same method
                    // is not logged, even when its message differs.
                    Warn(posted.Method.Name, "Host work " + posted.Method.Name + " failed: " + ex.Message);
                }
            }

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
            // Does nothing unless Initialize ran and the host is enabled.
            if (!_initialized || !Enabled)
            {
                return;
            }

            Run("HostSave.OnQuit", HostSave.OnQuit);
            Run("HostStatus.Shutdown", HostStatus.Shutdown);
            Run("HostEvents.Shutdown", HostEvents.Shutdown);
            Run("HostTcp.Stop", HostTcp.Stop);
            Run("HostPerf.Shutdown", HostPerf.Shutdown);
            // Output is flushed last, so lines written by the earlier shutdown steps are included.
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
                Warn(name, name + " failed: " + ex.Message);
            }
        }
    }
}
