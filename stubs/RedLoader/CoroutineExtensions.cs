// Stand-in for RedLoader (RedLoader.CoroutineExtensions): only the members Dortelio calls.
using System.Collections;
using UnityEngine;

namespace RedLoader;

public static partial class CoroutineExtensions
{
    /// <summary>Starts the routine as a mod coroutine.</summary>
    public static Coroutine RunCoro(this IEnumerator routine) => Coroutines.Start(routine);
}
