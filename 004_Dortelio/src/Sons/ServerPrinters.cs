using System;
using System.Collections.Generic;
using System.Reflection;
using Bolt;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace Dortelio.Sons;

// Binds native printer touch input and Bolt recipe-selection/print-start
// dispatches to one source-bearing request.
public static class ServerPrinters {
    /// <summary>
    /// The status and its detail travel together in one immutable object that is swapped whole with
    /// volatile writes, so a reader on any thread never sees a status paired with another status's
    /// detail.
    /// </summary>
    private static ServerPrinterState _state =
        new ServerPrinterState(PrinterHookStatus.NotAttempted, "Printer request hooks have not been installed.");
    /// <summary>
    /// Set atomically on the first install call, so installation is attempted at most once, even
    /// after it ended Disabled or Failed.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Thread id captured at install; printer callbacks arriving on any other thread are denied
    /// through OnOwnerThread.
    /// </summary>
    private static int _ownerThread;
    private static int _reportedFailure;
    /// <summary>
    /// Per-thread reentrancy guard: while handlers run, any nested printer request on the same
    /// thread is denied instead of published.
    /// </summary>
    [ThreadStatic] private static bool _publishing;
    /// <summary>
    /// Native pointers of events currently inside BeforeDispatch on this thread; a second dispatch
    /// of the same event during the first is skipped.
    /// </summary>
    [ThreadStatic] private static HashSet<IntPtr>? _dispatching;

    /// <summary>
    /// Every handler receives the same request; a handler that marks it rejected stops the
    /// remaining handlers and denies the operation.
    /// </summary>
    public static event Action<PrinterRequest>? Receiving;

    public static ServerPrinterState State => System.Threading.Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(
        Dortelio.Loader.HarmonySupportSnapshot support,
        Action<string> addStartupWarning)
    {
        if (System.Threading.Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            return;
        if (support == null || !support.SafeForHarmonyPatches) {
            PublishState(PrinterHookStatus.Disabled,
                support?.Detail ?? "Harmony support is unavailable.");
            return;
        }

        // Recorded before any patch exists, so the prefixes can compare against it as soon as they
        // start running.
        _ownerThread = Environment.CurrentManagedThreadId;
        PublishState(PrinterHookStatus.Installing, "Registering printer request boundaries.");
        // Patches are applied in order; if a later one fails, the earlier ones stay attached but
        // see a non-Installed status and let the original run.
        try {
            Harmony harmony = new("com.solmerel.sotf.endnightloader.sons-server-printers");
            Patch(typeof(Resin3dPrinterLaptop), nameof(Resin3dPrinterLaptop.StartPrint),
                new[] { typeof(bool) }, nameof(BeforeLocalStart));
            Patch(typeof(Resin3dPrinterLaptop), nameof(Resin3dPrinterLaptop.OnCycle3dPrints),
                new[] { typeof(InputAction.CallbackContext) }, nameof(BeforeLocalCycle));
            Patch(typeof(EventDispatcher), nameof(EventDispatcher.Dispatch),
                new[] { typeof(Event) }, nameof(BeforeDispatch));
            Patch(typeof(Event), nameof(Event.Send), Array.Empty<Type>(), nameof(BeforeSend));

            void Patch(Type type, string name, Type[] arguments, string prefix)
            {
                MethodInfo method = AccessTools.Method(type, name, arguments)
                    ?? throw new MissingMethodException(type.FullName, name);
                // Priority 0 puts these prefixes after prefixes with higher priority, so
                // __runOriginal already reflects their decision.
                harmony.Patch(method,
                    new HarmonyMethod(typeof(ServerPrinters), prefix) { priority = 0 });
            }
        } catch (Exception error) {
            PublishState(PrinterHookStatus.Failed,
                "Printer registration failed; partial hooks remain inactive.");
            addStartupWarning?.Invoke(
                "Printer request hooks failed: " + error);
            return;
        }
        PublishState(PrinterHookStatus.Installed,
            "Printer request hooks registered. Native operation and dedicated scene availability require qualification.");
    }

    private static bool BeforeDispatch(Event __0, bool __runOriginal)
    {
        // Another prefix already cancelled the dispatch, so any device-prepared request waiting on
        // this event is dropped and the skip is kept.
        if (!__runOriginal) {
            PrinterDevices.ForgetDispatch(__0);
            return false;
        }
        Action<PrinterRequest>? handlers = Receiving;
        if (State.Status != PrinterHookStatus.Installed || __0 == null)
            return true;
        // With no handlers and nothing prepared by PrinterDevices, there is nothing to authorize.
        if (handlers == null && !PrinterDevices.HasPendingDispatch(__0))
            return true;
        // The recipe cast is tried first, and the print cast only when it fails, so exactly one of
        // the two is non-null past this point.
        Resin3dPrinterSetRecipeIdEvent? setRecipe =
            __0.TryCast<Resin3dPrinterSetRecipeIdEvent>();
        Resin3dPrinterStartPrintEvent? print = setRecipe == null
            ? __0.TryCast<Resin3dPrinterStartPrintEvent>()
            : null;
        if (setRecipe == null && print == null)
            return true;
        HashSet<IntPtr> dispatching = _dispatching ??= new HashSet<IntPtr>();
        if (!dispatching.Add(__0.Pointer))
            return false;
        // Tracks whether the original will run; the finally block uses it to release the event
        // when it will not.
        bool forward = false;
        try {
            // The original runs only if a synchronous request is accepted.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            { forward = true; return true; }
            if (!OnOwnerThread() || _publishing)
                return false;
            // A device-prepared dispatch runs the original only if a request exists, the handlers
            // accept it, and the deferred check then returns true; the deferred check is not
            // called when publishing denies.
            if (PrinterDevices.TryTakeDispatch(__0, out PrinterRequest? devicePrepared, out Func<bool>? deferred)) {
                forward = devicePrepared != null && Publish(devicePrepared, handlers) && deferred!();
                return forward;
            }
            if (handlers == null)
            {
                forward = true;
                return true;
            }
            // A null source means the server raised the event itself; a remote source must map to
            // a session that is still current, or the dispatch is dropped.
            BoltConnection? source = __0.RaisedBy;
            ServerSession? session = ServerSessions.ResolveSource(source);
            if (source != null && (session == null || !session.IsCurrent))
                return false;
            // For example, a recipe event yields RecipeSelection with its RecipeId, while a
            // start-print event yields PrintStart with a null recipe; both carry the packed target
            // network id.
            forward = Publish(new PrinterRequest(
                setRecipe == null ? PrinterOperation.PrintStart : PrinterOperation.RecipeSelection,
                source == null ? PrinterOrigin.ServerLocalInteraction : PrinterOrigin.RemoteDispatch,
                session,
                setRecipe != null
                    ? setRecipe.GetTargetNetworkIdValue().PackedValue
                    : print!.GetTargetNetworkIdValue().PackedValue,
                setRecipe?.RecipeId,
                __0.Targets, DateTimeOffset.UtcNow, null), handlers);
            return forward;
        } catch (Exception error) {
            ReportFailure(error);
            return false;
        } finally {
            // A denied event will not be consumed by the original, so its pending device entry is
            // forgotten (only on the owner thread) and its native storage is freed, each in its
            // own try so one failure does not skip the other.
            if (!forward) {
                if (Environment.CurrentManagedThreadId == _ownerThread) {
                    try { PrinterDevices.ForgetDispatch(__0); }
                    catch (Exception error) { ReportFailure(error); }
                }
                try { __0.FreeStorage(); }
                catch (Exception error) { ReportFailure(error); }
            }
            // Runs on every path, including the early return for a non-server session, so the
            // pointer never stays marked.
            dispatching.Remove(__0.Pointer);
        }
    }

    private static bool BeforeLocalStart(
        Resin3dPrinterLaptop __instance, bool __0, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        // Only calls whose argument is true go through authorization; a false argument lets the
        // original run unchanged.
        return !__0 || BeforeLocalInteraction(__instance, PrinterOperation.PrintStart);
    }

    private static bool BeforeLocalCycle(Resin3dPrinterLaptop __instance, bool __runOriginal)
    {
        return __runOriginal && BeforeLocalInteraction(
            __instance, PrinterOperation.LocalRecipeCycle);
    }

    private static bool BeforeLocalInteraction(
        Resin3dPrinterLaptop laptop, PrinterOperation operation)
    {
        Action<PrinterRequest>? handlers = Receiving;
        if (State.Status != PrinterHookStatus.Installed)
            return true;
        if (handlers == null && !PrinterDevices.HasActiveInvocation)
            return true;
        try {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
                return true;
            // Both the managed null check and the Unity object check are needed, because a
            // destroyed native object can still have a live wrapper.
            if (!OnOwnerThread() || _publishing || laptop == null ||
                laptop.WasCollected || !laptop) return false;
            BoltEntity? entity = ((EntityBehaviour)laptop).entity;
            // The target falls back to 0 when the laptop has no attached, live entity.
            ulong target = entity != null && !entity.WasCollected && entity &&
                entity.isAttached ? entity.networkId.PackedValue : 0UL;
            // A prepared invocation hands the publish decision back to PrinterDevices, which
            // returns the final verdict.
            if (PrinterDevices.TryReadInvocation(
                    laptop, operation, out PrinterRequest? prepared))
                return PrinterDevices.FinishInvocationAuthorization(
                    prepared != null && Publish(prepared, handlers));
            if (handlers == null)
                return true;
            return Publish(new PrinterRequest(
                operation, PrinterOrigin.ServerLocalInteraction,
                null, target, null, null, DateTimeOffset.UtcNow, null), handlers);
        } catch (Exception error) {
            ReportFailure(error);
            return false;
        }
    }

    private static bool Publish(PrinterRequest request, Action<PrinterRequest>? handlers)
    {
        // A request raised while handlers are running is closed unpublished and denied.
        if (_publishing) {
            request.Close();
            return false;
        }
        _publishing = true;
        try {
            foreach (Action<PrinterRequest> handler in Delegate
                .EnumerateInvocationList(handlers)) {
                handler(request);
                if (request.IsRejected)
                    return false;
            }
            // Even when every handler accepts, the request passes only if its source session and
            // host player, when present, are still current.
            return (request.SourceSession == null || request.SourceSession.IsCurrent) &&
                   (request.SourceHostPlayer == null || request.SourceHostPlayer.IsCurrent);
        } catch (Exception error) {
            ReportFailure(error);
            return false;
        } finally {
            // The request is closed on every outcome, so callers must not use it after Publish
            // returns.
            request.Close();
            _publishing = false;
        }
    }

    internal static bool AuthorizeDeviceCommand(PrinterRequest request)
    {
        // Denies a null request, a not-yet-installed hook, or a call from a thread other than the
        // owner.
        return request != null && State.Status == PrinterHookStatus.Installed &&
               OnOwnerThread() && Publish(request, Receiving);
    }

    private static bool BeforeSend(Event __instance, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        // The send proceeds when hooks are not installed or PrinterDevices accepts it; otherwise
        // the event's storage is freed and the send is skipped.
        if (State.Status != PrinterHookStatus.Installed ||
            PrinterDevices.ObserveSend(__instance))
            return true;
        try { __instance.FreeStorage(); }
        catch (Exception error) { ReportFailure(error); }
        return false;
    }

    private static bool OnOwnerThread()
    {
        if (Environment.CurrentManagedThreadId == _ownerThread)
            return true;
        ReportFailure(new InvalidOperationException("Printer callback is outside the SDK game thread."));
        return false;
    }

    private static void PublishState(PrinterHookStatus status, string detail)
    {
        System.Threading.Volatile.Write(ref _state, new ServerPrinterState(status, detail));
    }

    private static void ReportFailure(Exception error)
    {
        // Only the first failure is logged, and only its exception type, so repeated denials
        // cannot flood the log.
        if (System.Threading.Interlocked.Exchange(ref _reportedFailure, 1) != 0)
            return;
        try {
            Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning(
                "Printer policy denied an operation (" + error.GetType().FullName +
                "). Further failures will not be logged.");
        } catch (Exception) {}
    }
}
