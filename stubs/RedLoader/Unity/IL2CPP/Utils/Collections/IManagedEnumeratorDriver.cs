// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.Utils.Collections.IManagedEnumeratorDriver, a seam of the fork): only the members Dortelio calls.
namespace RedLoader.Unity.IL2CPP.Utils.Collections;

/// <summary>Steps a managed enumerator on behalf of the native coroutine that wraps it.</summary>
public partial interface IManagedEnumeratorDriver
{
    Il2CppSystem.Object? Current { get; }

    bool MoveNext();

    void Reset();
}
