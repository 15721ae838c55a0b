/*
 * Holds the generation state record, plus logging and formatting helpers that never let an
 * exception escape.
 */
using BepInEx.Logging;

namespace Dortelio.Preloader;

/// <summary>Machine-readable, non-sensitive cache and generation state.</summary>
internal sealed class InteropGenerationState
{
    /// <summary>
    /// Set by InteropGeneration to values such as "checking-cache", "cache-current", "generated" or
    /// "failed".
    /// </summary>
    public string Status { get; internal set; } = "not-started";
    public string Detail { get; internal set; } = "";
    public string InteropDirectory { get; internal set; } = "";
    public string StagingDirectory { get; internal set; } = "";
    public string BackupDirectory { get; internal set; } = "";
    public string InputHash { get; internal set; } = "";
    public string CacheIssue { get; internal set; } = "";
    public string Error { get; internal set; } = "";
    public string InteropRecovery { get; internal set; } = "";
    public string BaseLibraryRecovery { get; internal set; } = "";
    public bool ConversionEnginesInvoked { get; internal set; }
    public long ElapsedMilliseconds { get; internal set; }
    public long CacheValidationMilliseconds { get; internal set; }
    public long InputHashMilliseconds { get; internal set; }
    public long ConversionMilliseconds { get; internal set; }
    public long OutputValidationMilliseconds { get; internal set; }
}

/// <summary>Keeps multiline conversion errors on one parseable BepInEx log record.</summary>
internal static class InteropGenerationDiagnostics
{
    /// <summary>
    /// Falls back to the exception's type name if ToString itself throws.
    /// </summary>
    internal static string Describe(Exception error)
    {
        try { return error.ToString(); }
        catch { return error.GetType().FullName ?? error.GetType().Name; }
    }

    internal static string Message(Exception error)
    {
        // A null message becomes an empty string, and a throwing Message getter becomes a fixed
        // text with the type name.
        try { return error.Message ?? ""; }
        catch { return $"Exception message unavailable ({error.GetType().Name})."; }
    }

    internal static void Log(LogLevel level, string message, Exception? error = null, ManualLogSource? source = null)
    {
        // The exception text is appended after a newline into the same record, and the preloader
        // log is used when no source is given. Failures while logging are swallowed.
        try { (source ?? PreloaderLog.Log).Log(level, error == null ? message : $"{message}{Environment.NewLine}{error}"); }
        catch { }
    }
}
