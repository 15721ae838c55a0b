// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.Utils.Collections.Il2CppManagedEnumerator): only the members Dortelio calls.
using System.Collections;

namespace RedLoader.Unity.IL2CPP.Utils.Collections;

/// <summary>A managed enumerator as an engine enumerator, so it can run as a coroutine.</summary>
public partial class Il2CppManagedEnumerator : Il2CppSystem.Collections.IEnumerator
{
    private readonly IManagedEnumeratorDriver _driver;

    public Il2CppManagedEnumerator(IEnumerator enumerator)
    {
        ArgumentNullException.ThrowIfNull(enumerator);
        _driver = ManagedEnumeratorDriverFactory.Create(enumerator);
    }

    public override Il2CppSystem.Object? Current => _driver.Current;

    public override object? CurrentManaged => _driver.Current;

    public override bool MoveNext() => _driver.MoveNext();

    public override void Reset() => _driver.Reset();
}
