// Stand-in for UnityEngine.UIModule (UnityEngine.RenderMode): how a canvas is drawn.
namespace UnityEngine;

public enum RenderMode
{
    ScreenSpaceOverlay = 0,
    ScreenSpaceCamera = 1,
    WorldSpace = 2,
}
