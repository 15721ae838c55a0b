/*
 * Creates native function detours through either the Dobby or the Funchook library. It picks the
 * library from the core configuration, falls back between the two, and keeps counters and
 * availability results for status reporting. Create and CreateRedLoader build NativeDetour
 * instances under the shared Sync lock. Retain and Release keep the live set that HasLiveTarget,
 * RequireCleanTarget and CreateState inspect. RecordFailure collects errors from here and from
 * callers. The two library classes resolve native exports into Cdecl delegates, and
 * NativeDetourLibraryLoader finds the native modules and releases handles when loading fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;

namespace Dortelio.Preloader;

internal static class NativeDetourFactory
{
    /// <summary>
    /// Guards the counters, the availability map and the provider selection. Because Monitor locks
    /// are reentrant, RecordFailure can lock it again while Create already holds it.
    /// </summary>
    internal static readonly object Sync = new();
    /// <summary>
    /// Lazy, so the config entry is bound on the first Create rather than when the type
    /// initializes.
    /// </summary>
    private static readonly Lazy<ConfigEntry<INativeDetour.DetourProvider>> ConfiguredProvider = new(() =>
#pragma warning disable CS0618
        ConfigFile.CoreConfig.Bind(
            "Detours",
            "DetourProviderType",
            INativeDetour.DetourProvider.Default,
            "The native provider to use for managed detours"));
#pragma warning restore CS0618
    /// <summary>
    /// Detours registered through Retain. HasLiveTarget and CreateState read it under Sync, but
    /// Retain, Release and RequireCleanTarget take no lock themselves.
    /// </summary>
    private static readonly HashSet<NativeDetour> LiveDetours = [];
    /// <summary>
    /// Last probe result per provider name, so HookStatus only hears about the first probe or a
    /// change.
    /// </summary>
    private static readonly Dictionary<string, bool> Availability = [];
    /// <summary>
    /// A library stays null after a failed load, so each later Create tries to load it again. Once
    /// loaded, it is reused and never reloaded.
    /// </summary>
    private static DobbyLibrary? _dobby;
    private static FunchookLibrary? _funchook;
    private static string _selectedProvider = "";
    private static string _selectionMode = "";
    private static int _createdCount;
    private static string _lastError = "";
    private static int _failureCount;
    private static int _cleanupFailureCount;

    /// <summary>
    /// Rejects a zero address and a null target before locking. Any exception thrown inside the
    /// lock, including one from the NativeDetour constructor, is counted as a "create" failure and
    /// rethrown.
    /// </summary>
    internal static NativeDetour Create(nint original, Delegate target)
    {
        if (original == nint.Zero)
            throw new ArgumentOutOfRangeException(nameof(original),
                "The native target address cannot be zero.");
        ArgumentNullException.ThrowIfNull(target);
        lock (Sync)
        {
            try
            {
                var configuredProvider = ConfiguredProvider.Value.Value;
                NativeDetour detour;
                string provider;
                // A configured Funchook never falls back to Dobby. Every other setting tries Dobby
                // first.
                if (configuredProvider == INativeDetour.DetourProvider.Funchook)
                {
                    if (!TryFunchook(out var funchookError))
                        throw new InvalidOperationException(
                            "Configured Funchook provider is unavailable: " + funchookError);
                    detour = new NativeDetour(original, target, _funchook!);
                    provider = "Funchook";
                }
                else if (TryDobby(out var dobbyError))
                {
                    detour = new NativeDetour(original, target, _dobby!);
                    provider = "Dobby";
                }
                else if (configuredProvider == INativeDetour.DetourProvider.Dobby)
                {
                    throw new InvalidOperationException(
                        "Configured Dobby provider is unavailable: " + dobbyError);
                }
                else if (TryFunchook(out var funchookError))
                {
                    detour = new NativeDetour(original, target, _funchook!);
                    provider = "Funchook";
                }
                else
                {
                    // Both errors are joined so the message shows why each provider could not be
                    // used.
                    throw new InvalidOperationException(
                        "No native detour provider is available. Dobby: " +
                        dobbyError + "; Funchook: " + funchookError);
                }
                // For example, Default with Dobby missing and Funchook loaded gives provider
                // "Funchook" and mode "default". A configured Dobby that loads gives "Dobby" and
                // "configured".
                var selectionMode =
                    configuredProvider is INativeDetour.DetourProvider.Dobby
                        or INativeDetour.DetourProvider.Funchook
                        ? "configured"
                        : "default";
                // Logs and reports only when the provider or mode changes, not on every detour.
                if (_selectedProvider != provider || _selectionMode != selectionMode)
                {
                    _selectedProvider = provider;
                    _selectionMode = selectionMode;
                    try
                    {
                        // Logging errors are swallowed so that a created detour is still returned.
                        PreloaderLog.Log.LogDebug(
                            $"Dortelio native detours use {provider} ({selectionMode}).");
                    }
                    catch
                    {
                    }
                    HookStatus.RecordProviderSelected(provider, selectionMode);
                }
                _createdCount++;
                return detour;
            }
            catch (Exception exception)
            {
                RecordFailure("create", exception);
                throw;
            }
        }
    }

    /// <summary>
    /// Skips provider selection and uses the Dobby library the caller passes in. It still validates
    /// input, counts the creation and records failures the same way as Create.
    /// </summary>
    internal static NativeDetour CreateRedLoader(
        nint original,
        Delegate target,
        DobbyLibrary library)
    {
        if (original == nint.Zero)
            throw new ArgumentOutOfRangeException(nameof(original),
                "The native target address cannot be zero.");
        ArgumentNullException.ThrowIfNull(target);
        lock (Sync)
        {
            try
            {
                var detour = new NativeDetour(original, target, library);
                _createdCount++;
                return detour;
            }
            catch (Exception exception)
            {
                RecordFailure("create", exception);
                throw;
            }
        }
    }

    /// <summary>
    /// The error stays empty when a cached library is used. On a load failure it holds the loader's
    /// formatted exception.
    /// </summary>
    private static bool TryDobby(out string? error)
    {
        error = "";
        var available = _dobby is not null || DobbyLibrary.TryLoad(out _dobby, out error);
        RecordAvailability("Dobby", available);
        return available;
    }

    private static bool TryFunchook(out string? error)
    {
        error = "";
        var available = _funchook is not null ||
                        FunchookLibrary.TryLoad(out _funchook, out error);
        RecordAvailability("Funchook", available);
        return available;
    }

    /// <summary>
    /// Reports a probe only when it is the first for that provider or its result flipped. This
    /// keeps repeated Create calls from flooding HookStatus.
    /// </summary>
    private static void RecordAvailability(string provider, bool available)
    {
        if (!Availability.TryGetValue(provider, out var previous) ||
            previous != available)
        {
            Availability[provider] = available;
            HookStatus.RecordProviderProbe(provider, available);
        }
    }

    internal static void Retain(NativeDetour detour)
    {
        LiveDetours.Add(detour);
    }

    internal static void Release(NativeDetour detour)
    {
        LiveDetours.Remove(detour);
    }

    /// <summary>
    /// Compares against each live detour's Target, so any live entry, whether healthy or failed,
    /// counts as a match.
    /// </summary>
    internal static bool HasLiveTarget(nint target)
    {
        lock (Sync)
        {
            foreach (var detour in LiveDetours)
                if (detour.Target == target)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Throws only if a live detour on this address failed to apply or to clean up. Healthy detours
    /// on the same target are allowed. The address is formatted as invariant uppercase hex, so 6699
    /// shows as 0x1A2B.
    /// </summary>
    internal static void RequireCleanTarget(nint target)
    {
        foreach (var detour in LiveDetours)
        {
            if (detour.Target != target)
                continue;
            if (!detour.CleanupFailed && !detour.ApplicationFailed)
                continue;
            throw new InvalidOperationException(
                System.FormattableString.Invariant(
                    $"A previous hook at 0x{(ulong)target:X} has unresolved activation or cleanup. Restart the game before retrying."));
        }
    }

    /// <summary>
    /// Builds a fallback message first because formatting the exception can itself throw. The
    /// counters change under Sync, and the error log is guarded so a failure report never replaces
    /// the exception the caller rethrows.
    /// </summary>
    internal static void RecordFailure(string operation, Exception error)
    {
        var message = "Native detour " + operation + " failed.";
        try
        {
            message = System.FormattableString.Invariant(
                $"Native detour {operation} failed: {error}");
        }
        catch
        {
        }
        lock (Sync)
        {
            _failureCount++;
            // Only "cleanup" operations feed the separate native cleanup counter reported as
            // nativeCleanupFailureCount.
            if (operation == "cleanup")
                _cleanupFailureCount++;
            _lastError = message;
        }
        try
        {
            PreloaderLog.Log.LogError(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Takes a snapshot under Sync. Availability is copied so the returned object does not change
    /// when later probes update the map.
    /// </summary>
    internal static object CreateState()
    {
        lock (Sync)
        {
            int applied = 0;
            int indeterminate = 0;
            int processLifetime = 0;
            int cleanupFailed = 0;
            foreach (var detour in LiveDetours)
            {
                if (detour.IsApplied)
                    applied++;
                // Counts failed detours that may still be patched in, so their state in native
                // code is uncertain.
                if ((detour.CleanupFailed || detour.ApplicationFailed) && detour.MayBeApplied)
                    indeterminate++;
                if (detour.ProcessLifetime)
                    processLifetime++;
                // Counts live detours flagged as failed cleanup. This differs from
                // _cleanupFailureCount, which counts reported cleanup errors including those of
                // detours already released.
                if (detour.CleanupFailed)
                    cleanupFailed++;
            }
            return new
            {
                owner = "SolmeRel",
                selectedProvider = _selectedProvider,
                selectionMode = _selectionMode,
                availability = new Dictionary<string, bool>(Availability),
                createdCount = _createdCount,
                liveCount = LiveDetours.Count,
                appliedCount = applied,
                indeterminateCount = indeterminate,
                processLifetimeCount = processLifetime,
                cleanupFailureCount = cleanupFailed,
                failureCount = _failureCount,
                nativeCleanupFailureCount = _cleanupFailureCount,
                lastError = _lastError
            };
        }
    }
}

/// <summary>
/// Wraps the Dobby exports that prepare, commit and destroy a hook at a target address.
/// </summary>
internal sealed class DobbyLibrary
{
    private readonly nint _moduleHandle;
    internal readonly PrepareDelegate Prepare;
    internal readonly CommitDelegate Commit;
    internal readonly DestroyDelegate Destroy;

    /// <summary>
    /// GetExport throws if an export is missing. TryLoad catches that and frees the module handle.
    /// </summary>
    private DobbyLibrary(nint moduleHandle)
    {
        _moduleHandle = moduleHandle;
        Prepare = Marshal.GetDelegateForFunctionPointer<PrepareDelegate>(
            NativeLibrary.GetExport(_moduleHandle, "DobbyPrepare"));
        Commit = Marshal.GetDelegateForFunctionPointer<CommitDelegate>(
            NativeLibrary.GetExport(_moduleHandle, "DobbyCommit"));
        Destroy = Marshal.GetDelegateForFunctionPointer<DestroyDelegate>(
            NativeLibrary.GetExport(_moduleHandle, "DobbyDestroy"));
    }

    /// <summary>
    /// Builds the wrapper from delegates that are already resolved, leaving the module handle at
    /// zero.
    /// </summary>
    internal DobbyLibrary(PrepareDelegate prepare, CommitDelegate commit,
        DestroyDelegate destroy)
    {
        Prepare = prepare;
        Commit = commit;
        Destroy = destroy;
    }

    /// <summary>
    /// Any failure, a missing module or a missing export, returns false with a formatted error and
    /// a null library.
    /// </summary>
    internal static bool TryLoad(out DobbyLibrary? library, out string? error)
    {
        library = null;
        error = null;
        nint moduleHandle = nint.Zero;
        try
        {
            if (!NativeDetourLibraryLoader.TryLoad("dobby", out moduleHandle))
                throw new DllNotFoundException(
                    "Could not load dobby from the BepInEx assembly directory or legacy native library lookup.");
            library = new DobbyLibrary(moduleHandle);
            return true;
        }
        catch (Exception exception)
        {
            error = NativeDetourLibraryLoader.ReleaseFailedLoad(moduleHandle, exception);
            return false;
        }
    }

    /// <summary>
    /// Returns a status code and gives the trampoline address through the out parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int PrepareDelegate(nint target, nint replacement, out nint trampoline);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CommitDelegate(nint target);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DestroyDelegate(nint target);
}

/// <summary>
/// Wraps the Funchook exports. One handle from Create is prepared, installed, uninstalled and
/// destroyed, and ErrorMessage returns a native string pointer for that handle.
/// </summary>
internal sealed class FunchookLibrary
{
    private readonly nint _moduleHandle;
    internal readonly CreateDelegate Create;
    internal readonly PrepareDelegate Prepare;
    internal readonly InstallDelegate Install;
    internal readonly UninstallDelegate Uninstall;
    internal readonly DestroyDelegate Destroy;
    internal readonly ErrorMessageDelegate ErrorMessage;

    private FunchookLibrary(nint moduleHandle)
    {
        _moduleHandle = moduleHandle;
        Create = Marshal.GetDelegateForFunctionPointer<CreateDelegate>(
            NativeLibrary.GetExport(_moduleHandle, "funchook_create"));
        Prepare = Marshal.GetDelegateForFunctionPointer<PrepareDelegate>(
            NativeLibrary.GetExport(_moduleHandle, "funchook_prepare"));
        Install = Marshal.GetDelegateForFunctionPointer<InstallDelegate>(
            NativeLibrary.GetExport(_moduleHandle, "funchook_install"));
        Uninstall = Marshal.GetDelegateForFunctionPointer<UninstallDelegate>(
            NativeLibrary.GetExport(_moduleHandle, "funchook_uninstall"));
        Destroy = Marshal.GetDelegateForFunctionPointer<DestroyDelegate>(
            NativeLibrary.GetExport(_moduleHandle, "funchook_destroy"));
        ErrorMessage = Marshal.GetDelegateForFunctionPointer<ErrorMessageDelegate>(
            NativeLibrary.GetExport(_moduleHandle, "funchook_error_message"));
    }

    internal static bool TryLoad(out FunchookLibrary? library, out string? error)
    {
        library = null;
        error = null;
        nint moduleHandle = nint.Zero;
        try
        {
            if (!NativeDetourLibraryLoader.TryLoad("funchook", out moduleHandle))
                throw new DllNotFoundException(
                    "Could not load funchook from the BepInEx assembly directory or legacy native library lookup.");
            library = new FunchookLibrary(moduleHandle);
            return true;
        }
        catch (Exception exception)
        {
            error = NativeDetourLibraryLoader.ReleaseFailedLoad(moduleHandle, exception);
            return false;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint CreateDelegate();

    /// <summary>
    /// The target is passed by reference, so the native call can write a new address back into it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int PrepareDelegate(nint handle, ref nint target, nint replacement);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int InstallDelegate(nint handle, int flags);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int UninstallDelegate(nint handle, int flags);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DestroyDelegate(nint handle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint ErrorMessageDelegate(nint handle);
}

internal static class NativeDetourLibraryLoader
{
    /// <summary>
    /// Frees a handle that was obtained, so a half-loaded module is not left open. If freeing also
    /// fails, both exceptions are wrapped together in an AggregateException.
    /// </summary>
    internal static string ReleaseFailedLoad(nint handle, Exception error)
    {
        if (handle != nint.Zero)
        {
            try
            {
                NativeLibrary.Free(handle);
            }
            catch (Exception freeError)
            {
                error = new AggregateException(
                    "The native detour library failed to load and its handle could not be released.",
                    error,
                    freeError);
            }
        }
        // Always returns text, even if the exception's ToString throws.
        try
        {
            return error.ToString();
        }
        catch
        {
            return "The native detour library failed to load; exception details could not be formatted.";
        }
    }

    /// <summary>
    /// Tries the file in the BepInEx assembly directory first, for example "dobby.dll" on Windows.
    /// If that fails, it uses the runtime's lookup relative to the assembly that defines
    /// INativeDetour. The handle from the failed first attempt is overwritten by the second.
    /// </summary>
    internal static bool TryLoad(string name, out nint handle)
    {
        var assemblyPath = System.IO.Path.Combine(
            Paths.BepInExAssemblyDirectory, name + "." + MonoMod.Utils.PlatformHelper.LibrarySuffix);
        if (NativeLibrary.TryLoad(assemblyPath, out handle))
            return true;
        return NativeLibrary.TryLoad(
            name,
            typeof(INativeDetour).Assembly,
            searchPath: null,
            out handle);
    }
}
