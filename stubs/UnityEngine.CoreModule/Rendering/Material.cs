// Stand-in for UnityEngine.CoreModule (UnityEngine.Material): a shader and its property values.
namespace UnityEngine;

public partial class Material : Object
{
    private readonly Dictionary<string, object> _values = new();

    public Material(IntPtr pointer) : base(pointer)
    {
    }

    public Material(Shader shader)
    {
        this.shader = shader;
    }

    public Material(Material source)
    {
        shader = source.shader;
        foreach (var pair in source._values) _values[pair.Key] = pair.Value;
        name = source.name;
    }

    public Shader? shader { get; set; }

    public int renderQueue { get; set; } = -1;

    public string[] shaderKeywords { get; set; } = System.Array.Empty<string>();

    public Color color
    {
        get => GetColor("_Color");
        set => SetColor("_Color", value);
    }

    public Texture? mainTexture
    {
        get => GetTexture("_MainTex");
        set => SetTexture("_MainTex", value);
    }

    /// <summary>
    /// True here only for values set on this material; Unity asks the shader, so an unset shader
    /// property counts too.
    /// </summary>
    public bool HasProperty(string name) => _values.ContainsKey(name);

    public bool HasProperty(int nameID) => _values.ContainsKey(Shader.NameOf(nameID));

    public void SetColor(string name, Color value) => _values[name] = value;
    public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
    public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
    public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
    public void SetFloat(string name, float value) => _values[name] = value;
    public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
    public float GetFloat(string name) => _values.TryGetValue(name, out var v) && v is float f ? f : 0f;
    public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
    public void SetInt(string name, int value) => _values[name] = value;
    public int GetInt(string name) => _values.TryGetValue(name, out var v) && v is int i ? i : 0;
    public void SetVector(string name, Vector4 value) => _values[name] = value;
    public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
    public Vector4 GetVector(string name) => _values.TryGetValue(name, out var v) && v is Vector4 x ? x : default;
    public void SetTexture(string name, Texture? value) => _values[name] = value!;
    public void SetTexture(int nameID, Texture? value) => SetTexture(Shader.NameOf(nameID), value);
    public Texture? GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
    public Texture? GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));

    public void EnableKeyword(string keyword)
    {
        if (!shaderKeywords.Contains(keyword)) shaderKeywords = shaderKeywords.Append(keyword).ToArray();
    }

    public void DisableKeyword(string keyword) => shaderKeywords = shaderKeywords.Where(k => k != keyword).ToArray();

    public bool IsKeywordEnabled(string keyword) => shaderKeywords.Contains(keyword);

    public void CopyPropertiesFromMaterial(Material mat)
    {
        foreach (var pair in mat._values) _values[pair.Key] = pair.Value;
    }
}
