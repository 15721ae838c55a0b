// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.Utils.Collections.IManagedEnumeratorFallback): the members its Dortelio implementers provide.
namespace RedLoader.Unity.IL2CPP.Utils.Collections;

public partial interface IManagedEnumeratorFallback
{
    Il2CppSystem.Object Current(Il2CppManagedEnumerator wrapper);

    bool MoveNext(Il2CppManagedEnumerator wrapper);

    void Reset(Il2CppManagedEnumerator wrapper);

    Func<object?, Il2CppSystem.Object>? GetValueBoxer(Type t);

    Il2CppSystem.Object? ManagedToIl2CppObject(object? obj);
}
