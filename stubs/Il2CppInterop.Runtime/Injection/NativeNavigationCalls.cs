// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeNavigationCalls): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>The navigation mesh lives in the engine; the stand-in runtime has none.</summary>
public static partial class NativeNavigationCalls
{
    public static void CalculateTriangulation<TVector>(out Il2CppStructArray<TVector> vertices, out Il2CppStructArray<int> indices,
        out Il2CppStructArray<int> areas, Func<Il2CppObjectBase, Exception> exceptionFactory) where TVector : unmanaged =>
        throw new NotSupportedException("Triangulating the navigation mesh needs the engine's navigation system.");
}
