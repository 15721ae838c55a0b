// Stand-in for UnityEngine.CoreModule (UnityEngine.Application): paths, versions and log callbacks; the host sets the values.
namespace UnityEngine;

public partial class Application
{
    private static string? _dataPath;

    /// <summary>The engine's log callback (condition, stack trace, type).</summary>
    public partial class LogCallback : Il2CppSystem.MulticastDelegate
    {
        public LogCallback(IntPtr pointer) : base(pointer)
        {
        }

        protected LogCallback()
        {
        }

        public void Invoke(string condition, string stackTrace, LogType type) => InvokeManaged(condition, stackTrace, type);

        public static implicit operator LogCallback(System.Action<string, string, LogType>? managed) =>
            managed == null ? null! : Wrap<LogCallback>(managed);

        /// <summary>The managed handler inside (the same one each time, so unsubscribing finds it).</summary>
        public static implicit operator System.Action<string, string, LogType>?(LogCallback? callback) =>
            callback?.ManagedDelegate as System.Action<string, string, LogType>;

        public static LogCallback? operator +(LogCallback? a, LogCallback? b) => (LogCallback?)Combine(a, b);

        public static LogCallback? operator -(LogCallback? a, LogCallback? b) => (LogCallback?)Remove(a, b);
    }

    /// <summary>Raised for each log message on the main thread (subscribers pass a LogCallback or a managed handler).</summary>
    public static event System.Action<string, string, LogType>? logMessageReceived;

    /// <summary>Raised for each log message, from any thread.</summary>
    public static event System.Action<string, string, LogType>? logMessageReceivedThreaded;

    public static Il2CppSystem.Action? quitting { get; set; }

    public static Il2CppSystem.Action<bool>? focusChanged { get; set; }

    /// <summary>The game's data folder, &lt;exe&gt;_Data beside the process unless the host sets it.</summary>
    public static string dataPath
    {
        get => _dataPath ??= DefaultDataPath();
        set => _dataPath = value;
    }

    public static string streamingAssetsPath { get => _streamingAssetsPath ?? Path.Combine(dataPath, "StreamingAssets"); set => _streamingAssetsPath = value; }
    private static string? _streamingAssetsPath;

    public static string persistentDataPath { get => _persistentDataPath ?? Path.Combine(dataPath, "..", "PersistentData"); set => _persistentDataPath = value; }
    private static string? _persistentDataPath;

    public static string temporaryCachePath { get => _temporaryCachePath ?? Path.GetTempPath(); set => _temporaryCachePath = value; }
    private static string? _temporaryCachePath;

    public static string version { get; set; } = "0.0.0";
    public static string unityVersion { get; set; } = "2022.3.0f1";
    public static string productName { get; set; } = "Game";
    public static string companyName { get; set; } = string.Empty;
    public static string identifier { get; set; } = string.Empty;
    public static bool isFocused { get; set; } = true;
    public static bool isPlaying { get; set; } = true;
    public static bool isBatchMode { get; set; }
    public static bool isEditor => false;
    public static bool runInBackground { get; set; }
    public static int targetFrameRate { get; set; } = -1;
    public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;

    /// <summary>Set once Quit was called; the exit code it was given.</summary>
    public static int? QuitRequested { get; private set; }

    public static void Quit() => Quit(0);

    public static void Quit(int exitCode)
    {
        QuitRequested = exitCode;
        quitting?.Invoke();
    }

    public static void OpenURL(string url)
    {
    }

    internal static void Emit(string condition, string stackTrace, LogType type)
    {
        logMessageReceived?.Invoke(condition, stackTrace, type);
        logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }

    private static string DefaultDataPath()
    {
        var process = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Game");
        return Path.Combine(Path.GetDirectoryName(process) ?? AppContext.BaseDirectory,
            Path.GetFileNameWithoutExtension(process) + "_Data");
    }
}
