// Stand-in for SonsSdk (SonsSdk.MainInitializer): only the members Dortelio calls.
using RedLoader;

namespace SonsSdk;

/// <summary>
/// Starts the SDK's initialization through the installed initialization driver (the host's
/// fallback when none is installed). The flags hold the fallback driver's progress.
/// </summary>
public static partial class MainInitializer
{
    private static ISdkInitializationDriver? _driver;

    public static bool _initializationStarted;

    public static bool _initializationFinished;

    public static bool _initializationFailed;

    public static bool _eventSetupCompleted;

    public static bool InitializationFailed => Driver.InitializationFailed;

    private static ISdkInitializationDriver Driver =>
        _driver ?? FallbackDrivers.Create<ISdkInitializationDriver>("SdkInitializationFallback");

    public static void SetInitializationDriver(ISdkInitializationDriver? driver) => _driver = driver;

    public static void InitTitleScene() => Driver.InitTitleScene();

    public static void InitDedicatedServer() => Driver.InitDedicatedServer();

    public static void CompleteEventSetup() => Driver.CompleteEventSetup();

    public static void ReportInitializationFailure(Exception exception) => Driver.ReportInitializationFailure(exception);
}
