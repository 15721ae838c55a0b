// Stand-in for Il2Cppmscorlib (Il2CppSystem.Reflection.ParameterInfo): a wrapped parameter over the managed one.
namespace Il2CppSystem.Reflection;

public partial class ParameterInfo : Object
{
    /// <summary>
    /// Ignores the pointer, so Name reads empty and Position -1.
    /// </summary>
    public ParameterInfo(IntPtr pointer) : base(pointer)
    {
    }

    public ParameterInfo(System.Reflection.ParameterInfo managed)
    {
        ManagedParameter = managed;
    }

    public System.Reflection.ParameterInfo? ManagedParameter { get; }

    public string Name => ManagedParameter?.Name ?? string.Empty;

    public Type? ParameterType => ManagedParameter is { } p ? Type.From(p.ParameterType) : null;

    public int Position => ManagedParameter?.Position ?? -1;
}
