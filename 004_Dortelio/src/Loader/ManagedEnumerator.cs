/*
 * Adapts a managed IEnumerator to the enumerator shape that the RedLoader and BepInEx coroutine
 * wrappers drive on the Il2Cpp side. Each yielded value is converted to an Il2Cpp object. A
 * yielded managed enumerator becomes a child ManagedEnumerator linked through _parent and _child,
 * so nested routines form a chain whose root holds the observer. MoveNext, Current and Reset run
 * between BeginExecution and EndExecution, which reject reentrant stepping and dispose the chain
 * once it finishes. Failures collect on the root and reach the observer, together with whether the
 * routine ended naturally, once disposal is complete and released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using BepInDriver = BepInEx.Unity.IL2CPP.Utils.Collections;
using RedDriver = RedLoader.Unity.IL2CPP.Utils.Collections;

namespace Dortelio.Loader;

internal sealed class ManagedEnumerator : RedDriver.IManagedEnumeratorDriver, BepInDriver.IManagedEnumeratorDriver,
    IEnumerator, IDisposable
{
    private readonly IEnumerator _routine;
    /// <summary>
    /// Builds the library-specific native wrapper for a child. It is passed unchanged down the
    /// chain, so nested routines use the same library as the root.
    /// </summary>
    private readonly Func<IEnumerator, Il2CppSystem.Object> _wrapChild;
    private Il2CppSystem.Object _current;
    /// <summary>
    /// _hasCurrent caches the converted yield until the next step. _positioned records whether the
    /// last MoveNext produced a value.
    /// </summary>
    private bool _hasCurrent;
    private bool _positioned;
    private bool _finished;
    private bool _disposed;
    /// <summary>
    /// True while this node's code runs, including its dispose callbacks. Dispose stops at such a
    /// node and leaves the rest to EndExecution.
    /// </summary>
    private bool _executing;
    private readonly ManagedEnumerator _parent;
    private ManagedEnumerator _child;
    private Action _onCompleted;
    private Action<bool, Exception> _onTerminated;
    private List<Exception> _observedFailures;
    /// <summary>
    /// True only when the wrapped routine ran out by itself rather than being ended first. It is
    /// the bool handed to the observer.
    /// </summary>
    private bool _completedNaturally;
    private bool _completionReleased;

    private ManagedEnumerator(IEnumerator routine,
        Func<IEnumerator, Il2CppSystem.Object> wrapChild, ManagedEnumerator parent = null)
    {
        _routine = routine ?? throw new ArgumentNullException(nameof(routine));
        _wrapChild = wrapChild;
        _parent = parent;
    }

    internal static ManagedEnumerator CreateRedLoader(IEnumerator routine)
    {
        // An existing ManagedEnumerator is returned as is, so wrapping it again adds no second
        // layer.
        return routine as ManagedEnumerator
            ?? new(routine,
                child => new RedDriver.Il2CppManagedEnumerator(child));
    }

    internal bool IsFinished => _finished;

    internal void OnCompleted(Action callback)
    {
        _onCompleted = callback;
    }

    internal void ObserveCompletion(Action<bool, Exception> callback)
    {
        _onTerminated = callback;
    }

    internal void ReleaseCompletionNotification()
    {
        // Until this is called the observer cannot fire. If the routine was already disposed, the
        // observer fires right here.
        _completionReleased = true;
        NotifyCompletion();
    }

    internal void RecordFailure(Exception error)
    {
        // Failures are always stored on the root, since only the root holds the observer. With no
        // observer, nothing is kept.
        ManagedEnumerator root = Root;
        if (root._onTerminated == null)
        {
            return;
        }

        // Aggregates are flattened recursively, and each exception object is stored once. So an
        // error that Fail rethrows and a caller records again is not reported twice.
        if (error is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
        {
            foreach (Exception inner in aggregate.InnerExceptions)
            {
                root.RecordFailure(inner);
            }
            return;
        }

        List<Exception> failures = root._observedFailures ??= new List<Exception>();
        foreach (Exception existing in failures)
        {
            if (ReferenceEquals(existing, error))
            {
                return;
            }
        }
        failures.Add(error);
    }

    private void NotifyCompletion()
    {
        // The observer fires only when the routine is released, disposed, not running, has no
        // attached child, and has an observer. Clearing _onTerminated first makes it fire at most
        // once.
        if (!_completionReleased || !_disposed || _executing || _child != null || _onTerminated == null)
        {
            return;
        }

        Action<bool, Exception> callback = _onTerminated;
        List<Exception> failures = _observedFailures;
        _onTerminated = null;
        _observedFailures = null;

        // No failures give null, one failure gives that exception, and two give an
        // AggregateException holding both.
        Exception error = failures == null
            ? null
            : failures.Count == 1
                ? failures[0]
                : new AggregateException("Coroutine execution or cleanup failed.", failures);
        try
        {
            callback(_completedNaturally, error);
        }
        catch (Exception ex)
        {
            RuntimeEntryPoint.TraceCompat("Coroutine completion handler failed: " + ex);
        }
    }

    object IEnumerator.Current => Current;

    internal static void InstallRedLoader()
    {
        RedDriver.ManagedEnumeratorDriverFactory.SetFactory(RedLoaderFactory);
    }

    internal static void InstallBepInEx()
    {
        BepInDriver.ManagedEnumeratorDriverFactory.SetFactory(BepInExFactory);
    }

    private static readonly Func<IEnumerator, RedDriver.IManagedEnumeratorDriver> RedLoaderFactory =
        routine => CreateRedLoader(routine);

    private static readonly Func<IEnumerator, BepInDriver.IManagedEnumeratorDriver> BepInExFactory =
        routine => routine as ManagedEnumerator
            ?? new(routine,
                child => new BepInDriver.Il2CppManagedEnumerator(child));

    public Il2CppSystem.Object Current
    {
        get
        {
            // Before the first MoveNext or after finishing, this returns null without touching the
            // wrapped routine.
            if (_finished || !_positioned)
            {
                return null;
            }
            if (_hasCurrent)
            {
                return _current;
            }

            BeginExecution();
            try
            {
                // Converting can create a child through WrapChild. The _finished check covers the
                // case where that step ended the chain.
                _current = ConvertYield(_routine.Current);
                _hasCurrent = true;
                return _finished ? null : _current;
            }
            catch (Exception error)
            {
                Fail(error);
                throw;
            }
            finally
            {
                EndExecution();
            }
        }
    }

    public bool MoveNext()
    {
        if (_finished)
        {
            return false;
        }

        BeginExecution();
        try
        {
            // The previous child is disposed before advancing, which ends a nested routine the
            // native side has moved past. If that disposal finished this node, the routine is not
            // advanced.
            ClearCurrent();
            _child?.Dispose();
            _child = null;
            if (_finished)
            {
                return false;
            }

            _positioned = _routine.MoveNext();
            if (!_positioned)
            {
                // If the routine's own code disposed the chain during its MoveNext, _finished is
                // already true, so the end does not count as natural.
                _completedNaturally = !_finished;
                _finished = true;
            }
            return _positioned && !_finished;
        }
        catch (Exception error)
        {
            Fail(error);
            throw;
        }
        finally
        {
            EndExecution();
        }
    }

    public void Reset()
    {
        // Clears the finished and disposed flags and resets the wrapped routine, so this wrapper
        // can be stepped again.
        BeginExecution();
        try
        {
            ClearCurrent();
            _finished = false;
            _disposed = false;
            _completedNaturally = false;
            _child?.Dispose();
            _child = null;
            if (!_finished)
            {
                _routine.Reset();
            }
        }
        catch (Exception error)
        {
            Fail(error);
            throw;
        }
        finally
        {
            EndExecution();
        }
    }

    private void BeginExecution()
    {
        // Walks up through the parents and down through the children. A node may not step while
        // it, an ancestor or a descendant is mid-step, which stops a routine from advancing its
        // own wrapper from inside.
        for (ManagedEnumerator owner = this; owner != null; owner = owner._parent)
        {
            if (owner._executing)
            {
                throw new InvalidOperationException(
                    "A coroutine enumerator cannot be advanced reentrantly.");
            }
        }
        for (ManagedEnumerator child = _child; child != null; child = child._child)
        {
            if (child._executing)
            {
                throw new InvalidOperationException(
                    "A coroutine cannot advance while its child is executing.");
            }
        }
        _executing = true;
    }

    private void EndExecution()
    {
        // Cleared before disposing so Dispose does not stop at this node. If the root finished,
        // the whole chain goes; otherwise a finished child disposes its own branch, then the root
        // if that ended it.
        _executing = false;
        try
        {
            ManagedEnumerator root = Root;
            if (root._finished)
            {
                root.Dispose();
            }
            else if (_finished)
            {
                Dispose();
                if (root._finished)
                {
                    root.Dispose();
                }
            }
        }
        catch (Exception error)
        {
            Fail(error);
            throw;
        }
    }

    private ManagedEnumerator Root
    {
        get
        {
            ManagedEnumerator root = this;
            while (root._parent != null)
            {
                root = root._parent;
            }
            return root;
        }
    }

    private void Fail(Exception error)
    {
        RecordFailure(error);
        // The chain is torn down from the root before the caller rethrows the original exception.
        // A cleanup failure is combined with it.
        _executing = false;
        try
        {
            Root.Dispose();
        }
        catch (Exception cleanup)
        {
            throw new AggregateException("Coroutine execution and cleanup failed.", error, cleanup);
        }
    }

    private void ClearCurrent()
    {
        _current = null;
        _hasCurrent = false;
        _positioned = false;
    }

    public void Dispose()
    {
        // A repeat call returns early only when there is no child left to clean.
        if (_disposed && _child == null)
        {
            return;
        }

        ManagedEnumerator root = this;
        // The first pass marks this node and every descendant finished and finds the deepest one.
        // The second pass disposes upward from there back to this node, so children are released
        // before their parents.
        for (ManagedEnumerator owner = this; owner != null; owner = owner._child)
        {
            owner._finished = true;
            root = owner;
        }

        List<Exception> failures = null;
        for (ManagedEnumerator owner = root; owner != _parent; owner = owner._parent)
        {
            if (owner._executing)
            {
                // The owner thread still owns this branch. It will continue
                // cleanup when that execution returns.
                break;
            }
            if (owner._disposed)
            {
                continue;
            }

            owner._disposed = true;
            owner.ClearCurrent();
            owner._child = null;
            Action callback = owner._onCompleted;
            owner._onCompleted = null;

            // _executing stays set through the routine's own Dispose and the completion callback,
            // so code run there cannot step this node reentrantly.
            owner._executing = true;
            try
            {
                (owner._routine as IDisposable)?.Dispose();
            }
            catch (Exception cleanupFailure)
            {
                RecordFailure(cleanupFailure);
                (failures ??= new List<Exception>()).Add(cleanupFailure);
            }

            try
            {
                callback?.Invoke();
            }
            catch (Exception callbackFailure)
            {
                RecordFailure(callbackFailure);
                (failures ??= new List<Exception>()).Add(callbackFailure);
            }
            finally
            {
                owner._executing = false;
            }
        }

        // Cleanup and callback errors are both recorded for the observer and also rethrown. One
        // error keeps its stack; several become an AggregateException.
        NotifyCompletion();
        if (failures?.Count == 1)
        {
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }
        if (failures != null)
        {
            throw new AggregateException("Coroutine cleanup failed.", failures);
        }
    }

    /// <summary>
    /// Nested Il2Cpp enumerators pass through, managed enumerators become child wrappers, strings
    /// become Il2Cpp strings, and primitive types are boxed as native value types. Any other
    /// managed type throws.
    /// </summary>
    private Il2CppSystem.Object ConvertYield(object value) => value switch
    {
        Il2CppSystem.Collections.IEnumerator routine => routine.Cast<Il2CppSystem.Object>(),
        IEnumerator routine => WrapChild(routine),
        Il2CppSystem.Object il2CppObject => il2CppObject,
        string text => new Il2CppSystem.Object(global::Il2CppInterop.Runtime.IL2CPP.ManagedStringToIl2Cpp(text)),
        bool primitive => Box(primitive),
        char primitive => Box(primitive),
        sbyte primitive => Box(primitive),
        byte primitive => Box(primitive),
        short primitive => Box(primitive),
        ushort primitive => Box(primitive),
        int primitive => Box(primitive),
        uint primitive => Box(primitive),
        long primitive => Box(primitive),
        ulong primitive => Box(primitive),
        float primitive => Box(primitive),
        double primitive => Box(primitive),
        nint primitive => Box(primitive),
        nuint primitive => Box(primitive),
        null => null,
        _ => throw new NotSupportedException(
            $"Type {value.GetType()} cannot be converted directly to an Il2Cpp object"),
    };

    private Il2CppSystem.Object WrapChild(IEnumerator routine)
    {
        for (ManagedEnumerator owner = this; owner != null; owner = owner._parent)
        {
            // Rejects a yield of this node or any ancestor, given either as the wrapper or as the
            // wrapped routine, since stepping it would reenter a running enumerator.
            if (ReferenceEquals(routine, owner) || ReferenceEquals(routine, owner._routine))
            {
                throw new InvalidOperationException("A coroutine cannot yield itself or an active ancestor.");
            }
        }

        // The child is stored before wrapping, so the next MoveNext or Dispose of this node also
        // disposes it.
        _child = new(routine, _wrapChild, this);
        return _wrapChild(_child);
    }

    /// <summary>
    /// Boxes through the Il2Cpp class pointer stored for T, reading the value from its stack
    /// address.
    /// </summary>
    private static unsafe Il2CppSystem.Object Box<T>(T value) where T : unmanaged
    {
        return new(global::Il2CppInterop.Runtime.IL2CPP.il2cpp_value_box(
            global::Il2CppInterop.Runtime.Il2CppClassPointerStore<T>.NativeClassPtr,
            (IntPtr)(&value)));
    }
}
