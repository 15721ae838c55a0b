using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace Dortelio.Loader;

/// <summary>
/// The part of the core's entry point that the rest of the loader calls: its log, startup state,
/// trace file, switches and warnings. The start itself (Load, LoadCore) is in RuntimeEntryPoint.cs.
/// </summary>
internal static partial class RuntimeEntryPoint
{
    internal static ManualLogSource? LogSource;
    private static readonly List<string> StartupWarnings = new();
    private static readonly object StartupSync = new();
    private static readonly object TraceSync = new();
    private static StartupState _startupState = StartupState.NotStarted;
    private static Exception? _startupFailure;
    private static StreamWriter? _traceWriter;
    private static bool _traceUnavailable;

    internal static bool StartupCompleted
    {
        get
        {
            lock (StartupSync)
            {
                return _startupState == StartupState.Ready;
            }
        }
    }

    internal static bool PluginLoadingAvailable
    {
        get
        {
            lock (StartupSync)
            {
                return _startupState == StartupState.Starting
                    || _startupState == StartupState.Ready;
            }
        }
    }

    internal static string EnableRedLoaderModsEnvironmentVariableName => "SOLMEREL_ENABLE_REDLOADER_MODS";
    internal static string RedLoaderModAllowlistEnvironmentVariableName => "SOLMEREL_REDLOADER_MOD_ALLOWLIST";
    internal static string UseUpstreamRedLoaderBootstrapEnvironmentVariableName => "SOLMEREL_USE_UPSTREAM_REDLOADER_BOOTSTRAP";
    internal static string EnableRedLoaderModsButtonEnvironmentVariableName => "SOLMEREL_ENABLE_REDLOADER_MOD_BUTTON";

    internal static void Load(ManualLogSource log)
    {
        LoadCore(log, plugin: null);
    }

    internal static void LoadPlugin(Plugin plugin)
    {
        LoadCore(plugin.Log, plugin);
    }

    /// <summary>
    /// The core's start, in RuntimeEntryPoint.cs. That file needs Dortelio.Sons; while it is not
    /// built, Load and LoadPlugin start nothing.
    /// </summary>
    static partial void LoadCore(ManualLogSource log, Plugin? plugin);

    /// <summary>
    /// Appends one timestamped line to a trace file. Any error opening or writing the file turns
    /// tracing off for the rest of the process, so tracing never throws into the loader.
    /// </summary>
    internal static void TraceCompat(string message)
    {
        lock (TraceSync)
        {
            if (_traceUnavailable)
            {
                return;
            }

            try
            {
                if (_traceWriter is null)
                {
                    // The root falls back from the game root to the executable's folder, and then
                    // to the current directory.
                    string rootPath = !string.IsNullOrWhiteSpace(Paths.GameRootPath)
                        ? Paths.GameRootPath
                        : Path.GetDirectoryName(Paths.ExecutablePath) ?? Environment.CurrentDirectory;
                    string path = Path.Combine(
                        rootPath,
                        "solmerel-redloader-compat-net11-preview.log");
                    // FileMode.Create truncates the file when it is first opened in this process.
                    // ReadWrite sharing lets other processes read it while it is open, and
                    // AutoFlush writes each line out at once.
                    _traceWriter = new StreamWriter(
                        new FileStream(
                            path,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.ReadWrite))
                    {
                        AutoFlush = true
                    };
                }

                // Timestamps are UTC in the round-trip "O" format, so lines sort in time order.
                _traceWriter.WriteLine(
                    DateTimeOffset.UtcNow.ToString("O") +
                    " " +
                    message);
            }
            catch
            {
                _traceUnavailable = true;
            }
        }
    }

    /// <summary>
    /// Accepts "1", "true", "yes" and "on", ignoring case, so "TRUE" counts. Null, empty strings,
    /// padded values like " 1", and anything else are false.
    /// </summary>
    internal static bool IsTruthy(string? value)
    {
        return
            string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each warning is kept for the state file, published to mods and logged, in that order. The
    /// logging step cannot throw.
    /// </summary>
    internal static void AddStartupWarning(string message)
    {
        StartupWarnings.Add(message);
        Modding.PublishStartupWarning(message);
        LogStartupMessage(LogLevel.Warning, message);
    }

    /// <summary>
    /// Nothing is logged before LogSource is set. When delivery fails, only the exception type is
    /// traced, so a broken log sink cannot end startup.
    /// </summary>
    private static void LogStartupMessage(LogLevel level, string message)
    {
        try
        {
            LogSource?.Log(level, message);
        }
        catch (Exception exception)
        {
            TraceCompat(
                "Startup log delivery failed with " +
                exception.GetType().FullName);
        }
    }

    internal static void RequestLoaderStateRefresh(
        string reason,
        bool refreshFileIntegrity = false)
    {
        LoaderState.RequestRefresh(reason, refreshFileIntegrity);
    }

    private enum StartupState
    {
        NotStarted,
        Starting,
        Ready,
        Failed
    }
}
