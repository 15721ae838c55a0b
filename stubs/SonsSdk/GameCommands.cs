// Stand-in for SonsSdk (SonsSdk.GameCommands): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>The SDK's own debug console commands, registered once per world.</summary>
public static partial class GameCommands
{
    public static bool Initialized { get; private set; }

    public static void Init()
    {
        if (Initialized) return;
        SdkEvents.LifecycleDriver?.RegisterCommands(typeof(GameCommands), null!);
        Initialized = true;
    }
}
