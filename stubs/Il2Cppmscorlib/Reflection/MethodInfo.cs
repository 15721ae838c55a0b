// Stand-in for Il2Cppmscorlib (Il2CppSystem.Reflection.MethodInfo): a wrapped method over the managed one.
namespace Il2CppSystem.Reflection;

public partial class MethodInfo : Object
{
    /// <summary>
    /// Ignores the pointer, so Name reads empty, unlike the interop wrapper.
    /// </summary>
    public MethodInfo(IntPtr pointer) : base(pointer)
    {
    }

    public MethodInfo(System.Reflection.MethodInfo managed)
    {
        ManagedMethod = managed;
    }

    public System.Reflection.MethodInfo? ManagedMethod { get; }

    public string Name => ManagedMethod?.Name ?? string.Empty;

    public Type? DeclaringType => ManagedMethod?.DeclaringType is { } t ? Type.From(t) : null;

    public Type? ReturnType => ManagedMethod is { } m ? Type.From(m.ReturnType) : null;

    public bool IsStatic => ManagedMethod?.IsStatic ?? false;

    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ParameterInfo> GetParameters() =>
        new(ManagedMethod?.GetParameters().Select(p => new ParameterInfo(p)).ToArray() ?? System.Array.Empty<ParameterInfo>());
}
