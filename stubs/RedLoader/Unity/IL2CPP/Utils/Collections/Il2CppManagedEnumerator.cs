// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.Utils.Collections.Il2CppManagedEnumerator): only the members Dortelio calls.
using System.Collections;

namespace RedLoader.Unity.IL2CPP.Utils.Collections;

/// <summary>A managed enumerator as an engine enumerator, so it can run as a coroutine.</summary>
public partial class Il2CppManagedEnumerator : Il2CppSystem.Collections.IEnumerator
{
    private readonly IManagedEnumeratorDriver _driver;

    /// <summary>The wrapped managed enumerator.</summary>
    public readonly IEnumerator enumerator;

    /// <summary>The value boxers made so far, by value type.</summary>
    public static readonly Dictionary<Type, Func<object?, Il2CppSystem.Object>?> boxers = new();

    public Il2CppManagedEnumerator(IEnumerator enumerator)
    {
        ArgumentNullException.ThrowIfNull(enumerator);
        this.enumerator = enumerator;
        _driver = ManagedEnumeratorDriverFactory.Create(enumerator);
    }

    public override Il2CppSystem.Object? Current => _driver.Current;

    public override object? CurrentManaged => _driver.Current;

    public override bool MoveNext() => _driver.MoveNext();

    public override void Reset() => _driver.Reset();

    /// <summary>The boxer that turns a value of the type into an engine object, made by the host's fallback driver.</summary>
    public static Func<object?, Il2CppSystem.Object>? GetValueBoxer(Type type) =>
        FallbackDrivers.Create<IManagedEnumeratorFallback>("RedManagedEnumeratorFallback").GetValueBoxer(type);
}
