// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.ArgumentCache): the fixed argument of a serialized listener.
namespace UnityEngine.Events;

public partial class ArgumentCache : Il2CppSystem.Object
{
    public ArgumentCache(IntPtr pointer) : base(pointer)
    {
    }

    public ArgumentCache()
    {
    }

    public Object? m_ObjectArgument;
    public string m_ObjectArgumentAssemblyTypeName = string.Empty;
    public int m_IntArgument;
    public float m_FloatArgument;
    public string m_StringArgument = string.Empty;
    public bool m_BoolArgument;

    public Object? unityObjectArgument { get => m_ObjectArgument; set => m_ObjectArgument = value; }
    public int intArgument { get => m_IntArgument; set => m_IntArgument = value; }
    public float floatArgument { get => m_FloatArgument; set => m_FloatArgument = value; }
    public string stringArgument { get => m_StringArgument; set => m_StringArgument = value; }
    public bool boolArgument { get => m_BoolArgument; set => m_BoolArgument = value; }
}
