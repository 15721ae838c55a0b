// Stand-in for UnityEngine.CoreModule (UnityEngine.Renderer): the renderer's property block, copied in and out.
namespace UnityEngine;

public partial class Renderer
{
    private readonly MaterialPropertyBlock _propertyBlock = new();

    public void GetPropertyBlock(MaterialPropertyBlock properties)
    {
        properties.Floats.Clear();
        foreach (var entry in _propertyBlock.Floats) properties.Floats[entry.Key] = entry.Value;
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        _propertyBlock.Floats.Clear();
        foreach (var entry in properties.Floats) _propertyBlock.Floats[entry.Key] = entry.Value;
    }
}
