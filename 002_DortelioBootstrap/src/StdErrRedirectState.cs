namespace Dortelio.Bootstrap;

/// <summary>
/// Filled in by StdErrRedirector.Apply. Every string starts as "" so no field is ever null.
/// </summary>
internal sealed class StdErrRedirectState
{
    internal bool OpenAcaiOwned { get; set; }
    internal bool BepInExRedirectStdErrFixUsed { get; set; }
    internal bool Windows { get; set; }
    internal bool RedirectAttempted { get; set; }
    internal bool ErrorFileOpened { get; set; }
    internal bool Redirected { get; set; }
    internal int Win32Error { get; set; }
    internal string ErrorLogPath { get; set; } = "";
    internal string Detail { get; set; } = "";
}
