// Stand-in for UnityEngine.CoreModule (UnityEngine.LightRenderMode): per-pixel or per-vertex lighting.
namespace UnityEngine;

public enum LightRenderMode
{
    Auto = 0,
    ForcePixel = 1,
    ForceVertex = 2,
}
