// Stand-in for UnityEngine.CoreModule (UnityEngine.TextureFormat): pixel formats.
namespace UnityEngine;

public enum TextureFormat
{
    Alpha8 = 1,
    RGB24 = 3,
    RGBA32 = 4,
    ARGB32 = 5,
    RGBAHalf = 17,
    RGBAFloat = 20,
    DXT1 = 10,
    DXT5 = 12,
    BC7 = 25,
}
