// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.Utils.Collections.ManagedEnumeratorDriverFactory, a seam of the fork): only the members Dortelio calls.
using System.Collections;

namespace RedLoader.Unity.IL2CPP.Utils.Collections;

/// <summary>Lets a host supply the driver that each new <see cref="Il2CppManagedEnumerator"/> uses.</summary>
public static partial class ManagedEnumeratorDriverFactory
{
    private static Func<IEnumerator, IManagedEnumeratorDriver>? _factory;

    public static void SetFactory(Func<IEnumerator, IManagedEnumeratorDriver>? factory) => _factory = factory;

    internal static IManagedEnumeratorDriver Create(IEnumerator enumerator) =>
        _factory?.Invoke(enumerator) ?? new DefaultDriver(enumerator);

    /// <summary>Yields what the enumerator yields: wrapped objects as they are, nested routines wrapped again.</summary>
    private sealed partial class DefaultDriver(IEnumerator enumerator) : IManagedEnumeratorDriver
    {
        public Il2CppSystem.Object? Current => enumerator.Current switch
        {
            null => null,
            Il2CppSystem.Object wrapped => wrapped,
            IEnumerator nested => new Il2CppManagedEnumerator(nested),
            var other => throw new NotSupportedException("A coroutine cannot yield a " + other.GetType().FullName + ".")
        };

        public bool MoveNext() => enumerator.MoveNext();

        public void Reset() => enumerator.Reset();
    }
}
