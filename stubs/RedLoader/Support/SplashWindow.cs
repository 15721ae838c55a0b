// Stand-in for RedLoader (RedLoader.Support.SplashWindow): only the members Dortelio calls.
namespace RedLoader.Support;

/// <summary>The start-up splash's progress: the step reached.</summary>
public static partial class SplashWindow
{
    public static int ProgressSteps { get; private set; }

    public static void SetProgressSteps(int steps) => ProgressSteps = steps;
}
