// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Injection.ClassInjector): only the members Dortelio calls.
using System.Collections.Concurrent;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Registers managed types that derive from interop types, so the engine can make and call them. The
/// stand-in runtime keeps such objects managed: registration records the type and its interfaces, and a
/// derived constructor gives the new object its own pointer.
/// </summary>
public static partial class ClassInjector
{
    private static readonly ConcurrentDictionary<Type, RegisterTypeOptions> Registered = new();

    public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

    public static void RegisterTypeInIl2Cpp<T>(RegisterTypeOptions options) where T : class => RegisterTypeInIl2Cpp(typeof(T), options);

    public static void RegisterTypeInIl2Cpp(Type type) => RegisterTypeInIl2Cpp(type, new RegisterTypeOptions());

    public static void RegisterTypeInIl2Cpp(Type type, RegisterTypeOptions options)
    {
        ArgumentNullException.ThrowIfNull(type);
        if (!typeof(Il2CppObjectBase).IsAssignableFrom(type))
            throw new ArgumentException($"Type {type} must derive from an interop type to be registered.", nameof(type));
        Registered.TryAdd(type, options);
    }

    public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => IsTypeRegisteredInIl2Cpp(typeof(T));

    public static bool IsTypeRegisteredInIl2Cpp(Type type) => Registered.ContainsKey(type);

    /// <summary>The pointer a derived constructor hands to its base; the object gets its own in <see cref="DerivedConstructorBody"/>.</summary>
    public static IntPtr DerivedConstructorPointer<T>() where T : Il2CppObjectBase
    {
        if (!IsTypeRegisteredInIl2Cpp(typeof(T)))
            throw new InvalidOperationException($"Type {typeof(T)} is not registered in IL2CPP.");
        return IntPtr.Zero;
    }

    public static void DerivedConstructorBody(Il2CppObjectBase objectBase)
    {
        if (objectBase.Pointer == IntPtr.Zero)
            objectBase.AttachNewPointer();
    }
}
