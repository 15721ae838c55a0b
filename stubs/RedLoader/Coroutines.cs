// Stand-in for RedLoader (RedLoader.Coroutines): only the members Dortelio calls.
using System.Collections;
using UnityEngine;

namespace RedLoader;

/// <summary>Starts and stops mod coroutines through the driver the host installs.</summary>
public static partial class Coroutines
{
    private static ICoroutineDriver? _driver;

    public static void SetDriver(ICoroutineDriver? driver) => _driver = driver;

    public static Coroutine Start(IEnumerator routine) =>
        (_driver ?? throw new InvalidOperationException("No coroutine driver is installed.")).Start(routine);

    public static void Stop(Coroutine coroutineToken) => _driver?.Stop(coroutineToken);
}
