// Stand-in for UnityEngine.CoreModule (UnityEngine.LayerMask): a set of layers, and layer names the host sets.
namespace UnityEngine;

public partial struct LayerMask
{
    private static readonly string[] Names = CreateNames();

    private int m_Mask;

    public int value
    {
        get => m_Mask;
        set => m_Mask = value;
    }

    private static string[] CreateNames()
    {
        var names = new string[32];
        names[0] = "Default";
        names[1] = "TransparentFX";
        names[2] = "Ignore Raycast";
        names[4] = "Water";
        names[5] = "UI";
        for (var i = 0; i < names.Length; i++) names[i] ??= string.Empty;
        return names;
    }

    /// <summary>Names a layer (the host's stand-in for the project's layer settings).</summary>
    public static void SetLayerName(int layer, string name) => Names[layer] = name;

    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : string.Empty;

    public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName) is var i && i >= 0 && layerName.Length > 0 ? i : -1;

    public static int GetMask(params string[] layerNames)
    {
        var mask = 0;
        foreach (var name in layerNames)
        {
            var layer = NameToLayer(name);
            if (layer >= 0) mask |= 1 << layer;
        }

        return mask;
    }

    public static implicit operator int(LayerMask mask) => mask.m_Mask;

    public static implicit operator LayerMask(int intVal) => new() { m_Mask = intVal };
}
