using System;
using System.Collections;
using UnityEngine;

namespace Dortelio.Sons {
public sealed class CoroutineCompletion {
  public CoroutineOutcome Outcome {
    get;
  }
  public Exception Error {
    get;
  }

  /// <summary>
  /// An error always gives Faulted, even if the routine ran to its end. With no error, the flag
  /// chooses Completed or Interrupted.
  /// </summary>
  internal CoroutineCompletion(bool completedNaturally, Exception error) {
    Outcome = error == null
        ? completedNaturally
            ? CoroutineOutcome.Completed
            : CoroutineOutcome.Interrupted
        : CoroutineOutcome.Faulted;
    Error = error;
  }
}

public static class Coroutines {
  public static bool TryStartObserved(IEnumerator routine,
      Action<CoroutineCompletion> completed, out Coroutine token,
      out string problem) {
    // The callback is checked here because it only runs later, inside the loader's callback. The
    // routine itself is passed through unchecked.
    ArgumentNullException.ThrowIfNull(completed);
    return Loader.Coroutines.TryStartObserved(routine,
        (completedNaturally, error) =>
            completed(new CoroutineCompletion(completedNaturally, error)),
        out token, out problem);
  }
}
}
