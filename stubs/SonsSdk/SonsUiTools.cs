// Stand-in for SonsSdk (SonsSdk.SonsUiTools): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>The SDK's linked UI helpers, set up once.</summary>
public static partial class SonsUiTools
{
    public static bool Initialized { get; private set; }

    public static void Init() => Initialized = true;
}
