// Stand-in for UnityEngine.CoreModule (UnityEngine.ScriptableObject): a data asset object.
namespace UnityEngine;

public partial class ScriptableObject : Object
{
    public ScriptableObject(IntPtr pointer) : base(pointer)
    {
    }

    public ScriptableObject()
    {
    }

    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Il2CppSystem.Type type) =>
        (ScriptableObject)Object.CreateInstance(type.ManagedType ?? throw new ArgumentException("Type has no managed type.", nameof(type)));

    public static new ScriptableObject CreateInstance(System.Type type) => (ScriptableObject)Object.CreateInstance(type);
}
