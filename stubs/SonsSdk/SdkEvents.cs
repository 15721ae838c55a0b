// Stand-in for SonsSdk (SonsSdk.SdkEvents): only the members Dortelio calls.
using RedLoader;

namespace SonsSdk;

/// <summary>The SDK's game events; the Loader's drivers invoke them.</summary>
public static partial class SdkEvents
{
    /// <summary>Every frame while the player is in a world.</summary>
    public static readonly MelonEvent OnInWorldUpdate = new();
}
