/*
 * Hands Il2CppInterop's injection layer its detours by forwarding each request unchanged to
 * NativeDetourFactory.
 */
using Il2CppInterop.Runtime.Injection;

namespace Dortelio.Preloader;

internal sealed class InteropDetourProvider : IDetourProvider
{
    public IDetour Create<T>(IntPtr original, T target) where T : Delegate
        => NativeDetourFactory.Create(original, target);
}
