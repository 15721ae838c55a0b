// Stand-in for UnityEngine.CoreModule (UnityEngine.Rendering.GlobalKeyword): a global shader keyword, its name and index.
namespace UnityEngine.Rendering;

public readonly struct GlobalKeyword
{
    internal readonly string m_Name;
    internal readonly uint m_Index;

    /// <summary>The stand-in has no shader keyword space: a keyword holds its name, its index 0.</summary>
    public GlobalKeyword(string name)
    {
        m_Name = name;
        m_Index = 0;
    }

    public string name => m_Name;

    public static GlobalKeyword Create(string name) => new GlobalKeyword(name);

    public override string ToString() => m_Name;
}
