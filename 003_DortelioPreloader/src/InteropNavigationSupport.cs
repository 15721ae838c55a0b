/*
 * Exposes a generic triangulation query that forwards its three out arrays to
 * NativeNavigationCalls, passing InteropExceptionSupport.WrapNativeException along as the final
 * argument.
 */
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Dortelio.Preloader;

public static class InteropNavigationSupport
{
    public static void CalculateTriangulation<TVector>(
        out Il2CppStructArray<TVector> vertices,
        out Il2CppStructArray<int> indices,
        out Il2CppStructArray<int> areas)
        where TVector : unmanaged
    {
        NativeNavigationCalls.CalculateTriangulation(
            out vertices,
            out indices,
            out areas,
            InteropExceptionSupport.WrapNativeException);
    }
}
