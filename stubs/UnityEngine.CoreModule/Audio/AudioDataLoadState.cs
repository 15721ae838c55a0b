// Stand-in for UnityEngine.AudioModule (UnityEngine.AudioDataLoadState): a clip's load state.
namespace UnityEngine;

public enum AudioDataLoadState
{
    Unloaded = 0,
    Loading = 1,
    Loaded = 2,
    Failed = 3,
}
