using System.Reflection;
using System.Runtime.InteropServices;

namespace Dortelio.Bootstrap;

/// <summary>
/// Dortelio's own native stderr redirect: on Windows the process's standard error handle is
/// pointed at &lt;BepInEx root&gt;/ErrorLog.log, the file the diagnostics console tails as native
/// stderr. Other platforms keep their standard error.
/// </summary>
internal static class StdErrRedirector
{
    private const int StdErrorHandle = -12;
    private const string ErrorLogFileName = "ErrorLog.log";
    private static readonly object Sync = new();
    /// <summary>
    /// Kept open for the life of the process, because the native handle is handed to the OS.
    /// </summary>
    private static FileStream? _errorLog;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetStdHandle(int standardHandle, IntPtr handle);

    internal static StdErrRedirectState Apply(Func<string, string, Type> loadRequiredType, Action<string>? trace)
    {
        if (loadRequiredType is null) throw new ArgumentNullException(nameof(loadRequiredType));

        var state = new StdErrRedirectState
        {
            OpenAcaiOwned = true,
            BepInExRedirectStdErrFixUsed = false,
            Windows = OperatingSystem.IsWindows()
        };

        Type pathsType = loadRequiredType("BepInEx.Core", "BepInEx.Paths");
        string bepInExRoot = Convert.ToString(pathsType.GetProperty("BepInExRootPath", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)) ?? "";
        state.ErrorLogPath = Path.GetFullPath(Path.Combine(bepInExRoot, ErrorLogFileName));

        if (!state.Windows)
        {
            state.Detail = "Native stderr redirect applies to Windows only; standard error is left as it is.";
            trace?.Invoke("Dortelio stderr redirect skipped: " + state.Detail);
            return state;
        }

        lock (Sync)
        {
            state.RedirectAttempted = true;
            if (_errorLog is null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(state.ErrorLogPath)!);
                // Appended, so the console's tail picks up the lines written by this process.
                _errorLog = new FileStream(state.ErrorLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            }

            state.ErrorFileOpened = true;
            state.Redirected = SetStdHandle(StdErrorHandle, _errorLog.SafeFileHandle.DangerousGetHandle());
            if (!state.Redirected)
                state.Win32Error = Marshal.GetLastPInvokeError();
        }

        state.Detail = state.Redirected
            ? "Native stderr now writes to " + state.ErrorLogPath + "."
            : "SetStdHandle failed with Win32 error " + state.Win32Error + "; native stderr is unchanged.";
        trace?.Invoke("Dortelio stderr redirect: " + state.Detail);
        return state;
    }
}
