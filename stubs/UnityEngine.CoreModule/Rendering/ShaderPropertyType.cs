// Stand-in for UnityEngine.CoreModule (UnityEngine.Rendering.ShaderPropertyType): kinds of shader property.
namespace UnityEngine.Rendering;

public enum ShaderPropertyType
{
    Color = 0,
    Vector = 1,
    Float = 2,
    Range = 3,
    Texture = 4,
    Int = 5,
}
