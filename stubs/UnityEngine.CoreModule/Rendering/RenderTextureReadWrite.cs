// Stand-in for UnityEngine.CoreModule (UnityEngine.RenderTextureReadWrite): colour space of a render target.
namespace UnityEngine;

public enum RenderTextureReadWrite
{
    Default = 0,
    Linear = 1,
    sRGB = 2,
}
