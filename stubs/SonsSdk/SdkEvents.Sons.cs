// Stand-in for SonsSdk (SonsSdk.SdkEvents): only the members Dortelio calls.
using RedLoader;

namespace SonsSdk;

public static partial class SdkEvents
{
    /// <summary>When a world has started.</summary>
    public static readonly MelonEvent OnGameStart = new();

    /// <summary>When the player leaves a world.</summary>
    public static readonly MelonEvent OnWorldExited = new();

    /// <summary>The SDK's save and load callback patches, with the state each patch reached.</summary>
    public static partial class SavingCallbackPatches
    {
        public static SaveHookPatchState _loadPatchState;

        public static SaveHookPatchState _savePatchState;

        public static SaveHookPatchState LoadPatchState => _loadPatchState;

        public static SaveHookPatchState SavePatchState => _savePatchState;
    }
}
