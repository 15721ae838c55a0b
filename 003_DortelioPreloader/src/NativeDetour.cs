/*
 * Wraps one native function hook backed by either Dobby or funchook, whichever the constructor was
 * given. The lifecycle is prepare, which creates the hook and its trampoline to the original code,
 * then apply, then undo or dispose. Each step holds NativeDetourFactory.Sync and reports failures
 * to the factory, and the factory retains the instance while it is prepared. A failed apply or
 * cleanup makes the instance unusable, and a hook applied for the process lifetime refuses undo
 * and dispose once activation has been attempted. Trampoline delegates are cached per delegate
 * type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;

namespace Dortelio.Preloader;

internal sealed class NativeDetour : IDetour
{
    /// <summary>
    /// Keeps the target delegate reachable while native code may call through the pointer made from
    /// it; Dispose drops it.
    /// </summary>
    private Delegate? _targetDelegate;
    private readonly DobbyLibrary? _dobby;
    private readonly FunchookLibrary? _funchook;
    private nint _funchookHandle;
    private bool _prepared;
    /// <summary>
    /// Set before the native install call, so a failed install still counts as possibly applied:
    /// Undo then acts, and Dispose uninstalls the funchook hook.
    /// </summary>
    private bool _applyAttempted;
    private bool _disposed;
    private bool _processLifetime;
    private bool _applicationFailed;
    /// <summary>
    /// True once a trampoline has been handed out; a failed apply then skips automatic cleanup, so
    /// the handed-out trampoline is not torn down.
    /// </summary>
    private bool _trampolinePublished;
    private readonly Dictionary<Type, Delegate> _trampolines = [];

    private NativeDetour(nint original, Delegate target)
    {
        Target = original;
        _targetDelegate = target;
        Detour = Marshal.GetFunctionPointerForDelegate(target);
    }

    internal NativeDetour(nint original, Delegate target, DobbyLibrary library)
        : this(original, target)
    {
        _dobby = library;
    }

    internal NativeDetour(nint original, Delegate target, FunchookLibrary library)
        : this(original, target)
    {
        _funchook = library;
    }

    public nint Target { get; }
    public nint Detour { get; }
    public nint OriginalTrampoline { get; private set; }
    internal bool IsValid => !_disposed && !CleanupFailed && !_applicationFailed;
    internal bool IsApplied { get; private set; }
    internal bool CleanupFailed { get; private set; }
    internal bool MayBeApplied => _applyAttempted;
    internal bool ProcessLifetime => _processLifetime;
    internal bool ApplicationFailed => _applicationFailed;

    public T GenerateTrampoline<T>() where T : Delegate => (T)(object)GenerateTrampoline(typeof(T));

    internal void PrepareTrampoline()
    {
        lock (NativeDetourFactory.Sync)
        {
            Prepare();
            _trampolinePublished = true;
        }
    }

    internal Delegate GenerateTrampoline(Type delegateType)
    {
        ArgumentNullException.ThrowIfNull(delegateType);
        // Marshal.GetDelegateForFunctionPointer needs a concrete, non-generic delegate type, so
        // other types are rejected before any native work.
        if (!delegateType.IsSubclassOf(typeof(MulticastDelegate)) || delegateType.IsGenericType)
        {
            throw new ArgumentException("The trampoline type must be a concrete, non-generic delegate type.", nameof(delegateType));
        }

        lock (NativeDetourFactory.Sync)
        {
            // Recorded before Prepare so that a failure here disposes the hook only when this call
            // was the one that prepared it.
            bool alreadyPrepared = _prepared;
            Prepare();
            try
            {
                if (!_trampolines.TryGetValue(delegateType, out Delegate? trampoline))
                {
                    // Each delegate type is created once over OriginalTrampoline; asking again
                    // with the same type returns the same instance.
                    trampoline = Marshal.GetDelegateForFunctionPointer(OriginalTrampoline, delegateType);
                    _trampolines.Add(delegateType, trampoline);
                }
                _trampolinePublished = true;
                return trampoline;
            }
            catch (Exception exception)
            {
                NativeDetourFactory.RecordFailure("trampoline", exception);
                if (!alreadyPrepared)
                {
                    CleanupAfterFailure(exception);
                }
                throw;
            }
        }
    }

    public void Apply() => Apply(processLifetime: false);

    internal void ApplyForProcessLifetime() => Apply(processLifetime: true);

    private void Apply(bool processLifetime)
    {
        lock (NativeDetourFactory.Sync)
        {
            Prepare();
            // A second Apply on an applied hook returns without touching _processLifetime, so the
            // first successful call decides the mode.
            if (IsApplied)
            {
                return;
            }
            _processLifetime = processLifetime;
            _applyAttempted = true;
            try
            {
                if (_dobby is not null)
                {
                    EnsureSuccess("DobbyCommit", _dobby.Commit(Target));
                }
                else
                {
                    EnsureSuccess("funchook_install", _funchook!.Install(_funchookHandle, 0));
                }
                IsApplied = true;
            }
            catch (Exception exception)
            {
                _applicationFailed = true;
                NativeDetourFactory.RecordFailure("apply", exception);
                // Cleanup after a failed apply happens only for an ordinary hook whose trampoline
                // was never published. Otherwise the instance stays retained with
                // _applicationFailed set, and later calls throw in Prepare.
                if (!_processLifetime && !_trampolinePublished)
                {
                    CleanupAfterFailure(exception);
                }
                throw;
            }
        }
    }

    private void Prepare()
    {
        // Every entry point runs these checks, so a disposed, cleanup-failed or apply-failed
        // instance throws before reaching native code. The target is checked with the factory even
        // when the hook is already prepared.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (CleanupFailed)
        {
            throw new InvalidOperationException("Native hook cleanup failed; this detour cannot be reused. Restart the game before retrying.");
        }
        if (_applicationFailed)
        {
            throw new InvalidOperationException("Native hook activation failed; its state is uncertain. Restart the game before retrying.");
        }
        NativeDetourFactory.RequireCleanTarget(Target);
        if (_prepared)
        {
            return;
        }

        // Retained before any native call, so the Release in the Dispose run by
        // CleanupAfterFailure pairs with it.
        NativeDetourFactory.Retain(this);
        try
        {
            nint trampoline;
            if (_dobby is not null)
            {
                EnsureSuccess("DobbyPrepare", _dobby.Prepare(Target, Detour, out trampoline));
            }
            else
            {
                _funchookHandle = _funchook!.Create();
                if (_funchookHandle == nint.Zero)
                {
                    throw new OutOfMemoryException("funchook_create returned a null handle.");
                }

                // funchook_prepare takes the target in and writes the trampoline address back
                // through the same ref variable.
                trampoline = Target;
                EnsureSuccess("funchook_prepare", _funchook.Prepare(_funchookHandle, ref trampoline, Detour));
            }
            // _prepared is set before the zero check so that, on a zero trampoline, the cleanup
            // Dispose still destroys the Dobby preparation.
            _prepared = true;
            OriginalTrampoline = trampoline;
            if (trampoline == nint.Zero)
            {
                throw new InvalidOperationException("The native detour provider returned a zero trampoline pointer.");
            }
        }
        catch (Exception exception)
        {
            NativeDetourFactory.RecordFailure("prepare", exception);
            CleanupAfterFailure(exception);
            throw;
        }
    }

    internal void Undo()
    {
        lock (NativeDetourFactory.Sync)
        {
            if (_disposed || !_applyAttempted)
            {
                return;
            }
            if (_processLifetime)
            {
                throw new InvalidOperationException("A process-lifetime native gateway cannot be undone after activation was attempted.");
            }

            try
            {
                // DobbyDestroy removes the whole preparation, so the trampoline and cached
                // delegates are dropped and the factory retention is released, and the next Apply
                // prepares again. The funchook path only uninstalls, keeping its handle and
                // trampoline for a later Apply.
                if (_dobby is not null)
                {
                    EnsureSuccess("DobbyDestroy", _dobby.Destroy(Target));
                    _prepared = false;
                    _trampolinePublished = false;
                    OriginalTrampoline = nint.Zero;
                    _trampolines.Clear();
                    NativeDetourFactory.Release(this);
                }
                else
                {
                    EnsureSuccess("funchook_uninstall", _funchook!.Uninstall(_funchookHandle, 0));
                }
                _applyAttempted = false;
                IsApplied = false;
                // A successful undo clears CleanupFailed, so retrying Undo after an earlier
                // failure makes the instance usable again.
                CleanupFailed = false;
            }
            catch (Exception exception)
            {
                CleanupFailed = true;
                NativeDetourFactory.RecordFailure("cleanup", exception);
                throw;
            }
        }
    }

    public void Dispose()
    {
        lock (NativeDetourFactory.Sync)
        {
            if (_disposed)
            {
                return;
            }
            if (_processLifetime && _applyAttempted)
            {
                throw new InvalidOperationException("A process-lifetime native gateway cannot be disposed after activation was attempted.");
            }
            try
            {
                // Dobby needs a destroy only if preparation got far enough to set _prepared. With
                // funchook, the hook is uninstalled first if an install was attempted, and then
                // its handle is destroyed.
                if (_dobby is not null)
                {
                    if (_prepared)
                    {
                        EnsureSuccess("DobbyDestroy", _dobby.Destroy(Target));
                    }
                }
                else if (_funchookHandle != nint.Zero)
                {
                    if (_applyAttempted)
                    {
                        EnsureSuccess("funchook_uninstall", _funchook!.Uninstall(_funchookHandle, 0));
                        IsApplied = false;
                        _applyAttempted = false;
                    }

                    EnsureSuccess("funchook_destroy", _funchook!.Destroy(_funchookHandle));
                    _funchookHandle = nint.Zero;
                }

                // Fields are reset and the retention released only after every native step
                // succeeded. On failure _disposed stays false, so Dispose can be retried, while
                // CleanupFailed blocks further use.
                _prepared = false;
                _trampolinePublished = false;
                _applyAttempted = false;
                IsApplied = false;
                CleanupFailed = false;
                OriginalTrampoline = nint.Zero;
                _trampolines.Clear();
                _disposed = true;
                NativeDetourFactory.Release(this);
                // GC.KeepAlive keeps the delegate reachable until the hook is gone, and only then
                // is the reference dropped.
                GC.KeepAlive(_targetDelegate);
                _targetDelegate = null;
            }
            catch (Exception exception)
            {
                CleanupFailed = true;
                NativeDetourFactory.RecordFailure("cleanup", exception);
                throw;
            }
        }
    }

    /// <summary>
    /// If the cleanup also throws, both errors are raised together in an AggregateException; if it
    /// succeeds, the caller's throw rethrows the original error.
    /// </summary>
    private void CleanupAfterFailure(Exception originalError)
    {
        try
        {
            Dispose();
        }
        catch (Exception cleanupError)
        {
            throw new AggregateException(
                "Native detour setup and cleanup failed. Resources remain rooted; restart the game before retrying.",
                originalError,
                cleanupError);
        }
    }

    /// <summary>
    /// Zero means success. For funchook, the provider's message is read while a handle exists, and
    /// a failure to read it becomes the inner exception. A funchook result of 1 is raised as
    /// OutOfMemoryException, and every other failure as InvalidOperationException.
    /// </summary>
    private void EnsureSuccess(string operation, int result)
    {
        if (result == 0)
        {
            return;
        }

        string message = "";
        Exception? messageException = null;
        if (_funchook is not null && _funchookHandle != nint.Zero)
        {
            try
            {
                message = Marshal.PtrToStringAnsi(_funchook.ErrorMessage(_funchookHandle)) ?? "";
            }
            catch (Exception exception)
            {
                message = "The provider error message could not be read.";
                messageException = exception;
            }
        }

        string text = $"{operation} failed with result {result}: {message}";
        if (_funchook is not null && result == 1)
        {
            throw new OutOfMemoryException(text, messageException);
        }
        throw new InvalidOperationException(text, messageException);
    }
}
