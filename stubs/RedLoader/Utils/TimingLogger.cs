// Stand-in for RedLoader (RedLoader.Utils.TimingLogger): only the members Dortelio calls.
using System.Diagnostics;

namespace RedLoader.Utils;

/// <summary>Times a step and logs how long it took.</summary>
public partial class TimingLogger(string name, bool start = false)
{
    private readonly Stopwatch _stopwatch = start ? Stopwatch.StartNew() : new Stopwatch();

    public string Name { get; } = name;

    public static TimingLogger StartNew(string name, bool log = false) => new(name, true);

    public void Start() => _stopwatch.Restart();

    public void Stop(string message = "Done")
    {
        _stopwatch.Stop();
        RLog.Msg(System.Drawing.Color.Orange, "[" + Name + "] " + message + " took " + _stopwatch.ElapsedMilliseconds + "ms");
    }
}
