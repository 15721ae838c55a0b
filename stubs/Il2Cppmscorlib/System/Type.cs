// Stand-in for Il2Cppmscorlib (Il2CppSystem.Type): a wrapped runtime type over the managed type it names.
using System.Collections.Concurrent;

namespace Il2CppSystem;

public partial class Type : Object
{
    private static readonly ConcurrentDictionary<System.Type, Type> Types = new();

    public Type(IntPtr pointer) : base(pointer)
    {
    }

    private Type(System.Type managed)
    {
        ManagedType = managed;
    }

    /// <summary>The managed type this wraps (the stand-in's link between the two worlds).</summary>
    public System.Type? ManagedType { get; }

    public string Name => ManagedType?.Name ?? string.Empty;

    public string FullName => ManagedType?.FullName ?? string.Empty;

    public string Namespace => ManagedType?.Namespace ?? string.Empty;

    public string AssemblyQualifiedName => ManagedType?.AssemblyQualifiedName ?? string.Empty;

    public Type? BaseType => ManagedType?.BaseType is { } b ? From(b) : null;

    public bool IsAssignableFrom(Type? other) =>
        other?.ManagedType is { } o && ManagedType is { } m && m.IsAssignableFrom(o);

    public Reflection.MethodInfo? GetMethod(string name) =>
        ManagedType?.GetMethod(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static) is { } m
            ? new Reflection.MethodInfo(m)
            : null;

    /// <summary>The one wrapped type for a managed type.</summary>
    public static Type From(System.Type managed) => Types.GetOrAdd(managed, static t => new Type(t));

    public static Type? GetType(string typeName) => System.Type.GetType(typeName) is { } t ? From(t) : null;

    public override string ToString() => FullName;
}
