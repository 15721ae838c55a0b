// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeJobRegistration): only the members Dortelio calls.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// A job callback registered once per delegate; <see cref="ReflectionData"/> is the handle that
/// generated code keeps and hands back to find it.
/// </summary>
public sealed partial class NativeJobRegistration
{
    private static readonly ConcurrentDictionary<Delegate, NativeJobRegistration> ByCallback = new();
    private static readonly ConcurrentDictionary<nint, NativeJobRegistration> ByReflectionData = new();

    private NativeJobRegistration(Delegate execute, NativeJobCallbackKind kind, Type? userType, Delegate? secondary)
    {
        Execute = execute;
        Kind = kind;
        UserType = userType;
        Secondary = secondary;
        ReflectionData = GCHandle.ToIntPtr(GCHandle.Alloc(this));
    }

    public Delegate Execute { get; }

    public NativeJobCallbackKind Kind { get; }

    public Type? UserType { get; }

    public Delegate? Secondary { get; }

    public nint ReflectionData { get; }

    public static NativeJobRegistration GetOrCreate(Delegate execute, Type? userType = null, Delegate? secondary = null) =>
        GetOrCreate(execute, NativeJobCallbackKind.Generic, userType, secondary);

    public static NativeJobRegistration GetOrCreate(Delegate execute, NativeJobCallbackKind kind, Type? userType, Delegate? secondary)
    {
        ArgumentNullException.ThrowIfNull(execute);
        var registration = ByCallback.GetOrAdd(execute, callback => new NativeJobRegistration(callback, kind, userType, secondary));
        ByReflectionData.TryAdd(registration.ReflectionData, registration);
        return registration;
    }

    public static NativeJobRegistration FromReflectionData(nint reflectionData) =>
        ByReflectionData.TryGetValue(reflectionData, out var registration)
            ? registration
            : throw new NativeJobSchedulingException("No job is registered for reflection data 0x" + reflectionData.ToString("X") + ".");
}
