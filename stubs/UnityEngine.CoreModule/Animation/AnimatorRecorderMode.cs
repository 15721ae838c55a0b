// Stand-in for UnityEngine.AnimationModule (UnityEngine.AnimatorRecorderMode): recorder state.
namespace UnityEngine;

public enum AnimatorRecorderMode
{
    Offline = 0,
    Playback = 1,
    Record = 2,
}
