// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeWebRequestConstruction): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeWebRequestConstruction
{
    /// <summary>Gives a web request made in managed code its native request object.</summary>
    public static void InitializeOwned(Il2CppObjectBase value, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        NativeOwnedObjects.Initialize(value, "UnityEngine.Networking.UnityWebRequest::Create");
}
