/*
 * Runs coroutines on a host behaviour and stops them, trying Coroutines' own tokens first.
 */
using RedLoader;
using RedLoader.Unity.IL2CPP.UnityEngine;
using UnityEngine;

namespace Dortelio.Loader;

internal sealed class RedCoroutineFallback : ICoroutineDriver
{
    private static readonly RedCoroutineFallback Driver = new();

    private RedCoroutineFallback()
    {
    }

    internal static ICoroutineDriver Create() => Driver;

    public Coroutine Start(System.Collections.IEnumerator routine)
        => Coroutines.StartOnHost(routine);

    public void Stop(Coroutine coroutineToken)
    {
        // A token not stopped by StopOwned falls back to GlobalBehaviour. If GlobalBehaviour does
        // not exist yet, NotSupportedException is thrown.
        if (Coroutines.StopOwned(coroutineToken))
            return;

        if (GlobalBehaviour.Instance == null)
            throw new NotSupportedException(
                "Support module must be initialized before stopping coroutines");

        GlobalBehaviour.Instance.StopCoroutine(coroutineToken);
    }
}
