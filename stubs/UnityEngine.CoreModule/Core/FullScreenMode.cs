// Stand-in for UnityEngine.CoreModule (UnityEngine.FullScreenMode): window modes.
namespace UnityEngine;

public enum FullScreenMode
{
    ExclusiveFullScreen = 0,
    FullScreenWindow = 1,
    MaximizedWindow = 2,
    Windowed = 3,
}
