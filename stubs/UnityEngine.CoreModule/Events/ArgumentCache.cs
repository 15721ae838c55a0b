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

    public Object? unityObjectArgument { get; set; }
    public int intArgument { get; set; }
    public float floatArgument { get; set; }
    public string stringArgument { get; set; } = string.Empty;
    public bool boolArgument { get; set; }
}
