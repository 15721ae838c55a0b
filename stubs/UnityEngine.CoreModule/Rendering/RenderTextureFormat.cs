// Stand-in for UnityEngine.CoreModule (UnityEngine.RenderTextureFormat): render target formats.
namespace UnityEngine;

public enum RenderTextureFormat
{
    ARGB32 = 0,
    Depth = 1,
    ARGBHalf = 2,
    Default = 7,
    ARGBFloat = 11,
    DefaultHDR = 9,
    RGB111110Float = 22,
}
