// Stand-in for UnityEngine.CoreModule (UnityEngine.Shader): a named shader; property names map to ids.
namespace UnityEngine;

public sealed partial class Shader : Object
{
    private static readonly Dictionary<string, int> Ids = new();
    private static readonly List<string> Names = new();
    private static readonly Dictionary<string, Shader> Shaders = new();

    public Shader(IntPtr pointer) : base(pointer)
    {
    }

    private Shader(string name)
    {
        this.name = name;
    }

    public bool isSupported => true;

    /// <summary>The shader's properties (name and type), in index order.</summary>
    public List<(string Name, Rendering.ShaderPropertyType Type)> Properties { get; } = new();

    public int GetPropertyCount() => Properties.Count;

    public string GetPropertyName(int propertyIndex) => Properties[propertyIndex].Name;

    public Rendering.ShaderPropertyType GetPropertyType(int propertyIndex) => Properties[propertyIndex].Type;

    public int GetPropertyNameId(int propertyIndex) => PropertyToID(Properties[propertyIndex].Name);

    public int FindPropertyIndex(string propertyName) => Properties.FindIndex(p => p.Name == propertyName);

    /// <summary>
    /// This stub never returns null; Unity returns null for a shader it lacks.
    /// </summary>
    public static Shader Find(string name)
    {
        lock (Shaders)
        {
            if (!Shaders.TryGetValue(name, out var shader)) Shaders[name] = shader = new Shader(name);
            return shader;
        }
    }

    public static int PropertyToID(string name)
    {
        lock (Ids)
        {
            if (!Ids.TryGetValue(name, out var id))
            {
                id = Names.Count;
                Names.Add(name);
                Ids[name] = id;
            }

            return id;
        }
    }

    internal static string NameOf(int id)
    {
        lock (Ids) return id >= 0 && id < Names.Count ? Names[id] : "#" + id;
    }

    /// <summary>
    /// This stub drops global values; Unity stores them.
    /// </summary>
    public static void SetGlobalFloat(string name, float value)
    {
    }

    public static void SetGlobalColor(string name, Color value)
    {
    }
}
