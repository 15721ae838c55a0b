using BepInEx.Logging;
using Dortelio.Loader;
using Debug = UnityEngine.Debug;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class UnityLogTests
{
    [Fact]
    public void UnityLogReachesBepInExAndWarningsArePassedOnOnce()
    {
        _ = LoaderGame.Root;
        var warnings = new List<string>();
        var listener = new Collect();
        // Logger.Listeners is global, so the listener is removed in finally.
        BepInEx.Logging.Logger.Listeners.Add(listener);
        // Both the capture and the Unity source write into the same list under its lock.
        WarningCapture.Initialize(message => { lock (warnings) warnings.Add(message); });
        try
        {
            UnityLogSource.Install(message => { lock (warnings) warnings.Add(message); });
            Debug.LogWarning("Shader Hidden/Blur is missing\nat line 2");
            Debug.LogWarning("Shader Hidden/Blur is missing\nat line 2");
            Debug.Log("A plain line");

            // Two identical warnings give one entry, with only the first line of the message and a
            // "Unity warning: " prefix. Plain Log lines never reach it.
            Assert.Equal(["Unity warning: Shader Hidden/Blur is missing"], warnings);
            // BepInEx still gets every line in full, stack lines included, under the "Unity"
            // source.
            Assert.Contains(listener.Seen, seen => seen == (LogLevel.Warning, "Unity", "Shader Hidden/Blur is missing\nat line 2"));
            Assert.Contains(listener.Seen, seen => seen == (LogLevel.Message, "Unity", "A plain line"));
        }
        finally
        {
            WarningCapture.Stop("test");
            BepInEx.Logging.Logger.Listeners.Remove(listener);
        }
        // After Stop, Unity warnings are no longer collected.
        Debug.LogWarning("After stop");
        Assert.Single(warnings);
    }

    [Fact]
    public void CrashReportCarriesTheLastUnityErrorsAndIsWrittenOnce()
    {
        _ = LoaderGame.Root;
        HostCrash.ObserveUnityLog("NullReferenceException in Update", "at Foo.Update()", UnityEngine.LogType.Exception);
        // Only the exception is kept for the report. The warning is not listed in unityErrors.
        HostCrash.ObserveUnityLog("just a warning", "", UnityEngine.LogType.Warning);

        string? path = HostCrash.Report(new InvalidOperationException("world state lost"), "test");

        Assert.True(HostCrash.Crashed);
        // Reports are written under Root/Dortelio/Runtime with a "crash-" file name.
        Assert.StartsWith(Path.Combine(LoaderGame.Root, "Dortelio", "Runtime", "crash-"), path);
        var report = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path!))!;
        Assert.Equal(("test", "System.InvalidOperationException", "world state lost"),
            ((string?)report["reason"], (string?)report["exception"], (string?)report["message"]));
        var unity = Assert.Single(report["unityErrors"]!.AsArray());
        Assert.Equal("NullReferenceException in Update", (string?)unity!["message"]);
        // Once a crash has been reported, a later report writes nothing and returns null.
        Assert.Null(HostCrash.Report(new Exception("second"), "test"));
    }

    private sealed class Collect : ILogListener
    {
        internal List<(LogLevel, string, string)> Seen { get; } = new();
        public LogLevel LogLevelFilter => LogLevel.All;
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (Seen) Seen.Add((eventArgs.Level, eventArgs.Source.SourceName, eventArgs.Data?.ToString() ?? ""));
        }
        public void Dispose() { }
    }
}
