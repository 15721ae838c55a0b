// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.Utils.Collections.CollectionExtensions): only the members Dortelio calls.
using System.Collections;

namespace RedLoader.Unity.IL2CPP.Utils.Collections;

public static partial class CollectionExtensions
{
    /// <summary>The managed enumerator as an engine enumerator, so it can run as a coroutine.</summary>
    public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this IEnumerator enumerator) => new Il2CppManagedEnumerator(enumerator);
}
