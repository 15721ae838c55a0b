// Stand-in for RedLoader (RedLoader.ICoroutineDriver): the members its Dortelio implementers provide.
using UnityEngine;
using System.Collections;

namespace RedLoader;

public partial interface ICoroutineDriver
{
    Coroutine Start(IEnumerator routine);

    void Stop(Coroutine coroutineToken);
}
