// Stand-in for Il2Cppmscorlib (Il2CppSystem.Reflection.MethodInfo): a wrapped method over the managed one.
namespace Il2CppSystem.Reflection;

public partial class MethodInfo : Object
{
    public MethodInfo(IntPtr pointer) : base(pointer)
    {
    }

    public MethodInfo(System.Reflection.MethodInfo managed)
    {
        ManagedMethod = managed;
    }

    public System.Reflection.MethodInfo? ManagedMethod { get; }

    public string Name => ManagedMethod?.Name ?? string.Empty;
}
