/*
 * Runs the shared SDK startup once per process and reports its outcome to observers. On a client,
 * InitTitleScene runs InitializeClient as a coroutine through RunInitialization: it loads mod
 * asset bundles, game resources and UI prefabs, then mod catalogs and services, then invokes
 * OnSdkInitialized subscribers while advancing the progress bar. On a dedicated server,
 * InitDedicatedServer starts the services directly, and the OnSdkInitialized callbacks run later
 * in TryCompleteInitialization. Completion needs both the initialization work to finish and a call
 * to CompleteEventSetup, in either order. PublishCompletion then notifies observers once, with
 * null on success or the exception on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RedLoader;
using RedLoader.Utils;
using SonsSdk;
using SonsSdk.AssetImporting;
using SonsSdk.Attributes;
using SonsSdk.Building;
using SonsSdk.Networking;
using SonsSdk.Private;
using SUI;

namespace Dortelio.Loader;

internal sealed class SdkInitialization : ISdkInitializationDriver
{
    /// <summary>
    /// Single shared instance; the private constructor prevents any other.
    /// </summary>
    internal static readonly SdkInitialization Instance = new();
    /// <summary>
    /// Set by whichever entry point runs first, so later calls to either entry point are ignored.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set once the initialization work has finished without failure; one of the two conditions
    /// TryCompleteInitialization waits for.
    /// </summary>
    private bool _finished;
    private bool _eventSetupCompleted;
    /// <summary>
    /// Makes TryCompleteInitialization run the OnSdkInitialized callbacks itself, since the client
    /// path runs them inside InitializeClient.
    /// </summary>
    private bool _dedicatedInitialization;
    /// <summary>
    /// Set before any callbacks run, so a re-entrant TryCompleteInitialization from a subscriber
    /// returns at once.
    /// </summary>
    private bool _completionStarted;

    private SdkInitialization()
    { }

    public bool InitializationFailed { get; private set; }

    internal bool IsCompleted { get; private set; }

    internal event Action<Exception> Completed;

    /// <summary>
    /// Errors thrown while starting the coroutine are reported here instead of propagating;
    /// failures inside the coroutine reach the same handler through the observer callback.
    /// </summary>
    public void InitTitleScene()
    {
        if (LoaderEnvironment.IsDedicatedServer)
        {
            return;
        }

        if (_started || IsCompleted)
        {
            return;
        }

        _started = true;
        try
        {
            LegacyRedLoaderCompatibility.StartObservedCoroutine(RunInitialization(InitializeClient()), ReportInitializationFailure);
        }
        catch (Exception exception)
        {
            ReportInitializationFailure(exception);
        }
    }

    /// <summary>
    /// Unlike the client path, synchronous failures are reported and then rethrown to the caller.
    /// </summary>
    public void InitDedicatedServer()
    {
        if (_started || IsCompleted)
        {
            return;
        }

        _started = true;
        _dedicatedInitialization = true;
        try
        {
            var services = InitializeServices();
            // When the blueprint task is still running, the wait is moved onto a coroutine and
            // completion happens when it ends.
            if (!services.IsCompleted)
            {
                LegacyRedLoaderCompatibility.StartObservedCoroutine(
                    RunInitialization(WaitForServices(services)),
                    ReportInitializationFailure);
                return;
            }

            // Rethrows any fault of the already completed task so the catch below reports it.
            services.GetAwaiter().GetResult();
            if (InitializationFailed)
            {
                return;
            }
            _finished = true;
            TryCompleteInitialization();
        }
        catch (Exception exception)
        {
            ReportInitializationFailure(exception);
            throw;
        }
    }

    /// <summary>
    /// Whichever of this call and the end of initialization comes second triggers completion.
    /// </summary>
    public void CompleteEventSetup()
    {
        _eventSetupCompleted = true;
        TryCompleteInitialization();
    }

    private void TryCompleteInitialization()
    {
        if (IsCompleted || InitializationFailed || _completionStarted ||
            !_eventSetupCompleted || !_finished)
        {
            return;
        }

        _completionStarted = true;
        try
        {
            // A dedicated host runs the initialization callbacks here.
            if (_dedicatedInitialization)
            {
                // The snapshot is checked before each subscriber, so a failure reported by one
                // subscriber stops the rest and the late event.
                foreach (var subscriber in SdkEvents.OnSdkInitialized.BeginInvocation())
                {
                    if (InitializationFailed || IsCompleted)
                    {
                        return;
                    }
                    SdkEvents.OnSdkInitialized.InvokeSubscriber(subscriber, callback => callback());
                }
                if (InitializationFailed || IsCompleted)
                {
                    return;
                }
                SdkEvents.OnSdkLateInitialized.Invoke();
            }

            if (!InitializationFailed && !IsCompleted)
            {
                PublishCompletion(null);
            }
        }
        catch (Exception exception)
        {
            ReportInitializationFailure(exception);
        }
    }

    private void PublishCompletion(Exception exception)
    {
        // Marked completed first, so any failure reported by an observer afterward is ignored
        // rather than publishing a second time.
        IsCompleted = true;
        var nativeCompleted = Completed;
        // Clearing the event means each native observer runs at most once.
        Completed = null;
        var callbacks = SdkEvents.OnSdkInitializationCompleted.BeginInvocation();

        if (nativeCompleted is not null)
        {
            // An observer that throws is logged and does not prevent the remaining observers from
            // running.
            foreach (var callback in nativeCompleted.GetInvocationList().Cast<Action<Exception>>())
            {
                try
                {
                    callback(exception);
                }
                catch (Exception callbackException)
                {
                    ReportError("SDK completion observer failed", callbackException);
                }
            }
        }

        foreach (var callback in callbacks)
        {
            SdkEvents.OnSdkInitializationCompleted.InvokeSubscriber(
                callback,
                subscriber => subscriber(exception));
        }
    }

    /// <summary>
    /// Only the first failure before completion is published; later calls return at once because
    /// PublishCompletion sets IsCompleted.
    /// </summary>
    public void ReportInitializationFailure(Exception exception)
    {
        if (IsCompleted)
        {
            return;
        }
        exception ??= new InvalidOperationException("Shared SDK initialization failed without an exception.");
        InitializationFailed = true;
        // Observers are notified before the error is logged, and hiding the overlay is best effort
        // with its errors discarded.
        PublishCompletion(exception);
        ReportError("Shared SDK initialization failed", exception);
        try
        {
            if (!LoaderEnvironment.IsDedicatedServer)
            {
                GlobalOverlays.ToggleOverlay(false);
            }
        }
        catch
        { }
    }

    /// <summary>
    /// Flattens nested enumerators on an explicit stack, so a yielded IEnumerator runs to its end
    /// before its parent resumes, and only non-enumerator values reach the scheduler. For example,
    /// InitializeClient yields LoadBundles(), which yields AddProgress(), whose null is the one
    /// value passed up.
    /// </summary>
    private IEnumerator RunInitialization(IEnumerator initialization)
    {
        var routines = new Stack<IEnumerator>();
        routines.Push(initialization);
        try
        {
            while (routines.Count > 0)
            {
                if (InitializationFailed)
                {
                    yield break;
                }
                object current;
                // Only MoveNext and Current are guarded, because C# forbids a yield return inside
                // a try block that has a catch clause; the value is yielded after the try.
                try
                {
                    var routine = routines.Peek();
                    // A finished routine is popped and disposed, and the loop resumes its parent.
                    if (!routine.MoveNext())
                    {
                        routines.Pop();
                        if (routine is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }
                        continue;
                    }
                    current = routine.Current;
                    if (current is IEnumerator nested)
                    {
                        routines.Push(nested);
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    ReportInitializationFailure(exception);
                    yield break;
                }
                yield return current;
            }

            if (!InitializationFailed)
            {
                _finished = true;
                TryCompleteInitialization();
            }
        }
        finally
        {
            // Also runs when the coroutine is stopped or disposed early, disposing every routine
            // still on the stack.
            while (routines.Count > 0)
            {
                var routine = routines.Pop();
                try
                {
                    if (routine is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
                catch (Exception exception)
                {
                    ReportInitializationFailure(exception);
                }
            }

            // A run that stopped before finishing is reported as cancelled; a failure already
            // reported is skipped because it has set IsCompleted.
            if (!_finished && !IsCompleted)
            {
                ReportInitializationFailure(new OperationCanceledException(
                    "Shared SDK initialization stopped before completion."));
            }
        }
    }

    /// <summary>
    /// The progress amounts add up to one: 0.3 for bundles, 0.15 twice, and 0.4 shared by the
    /// subscribers.
    /// </summary>
    private static IEnumerator InitializeClient()
    {
        yield return LoadBundles();
        // Calling an iterator runs none of its body, so catalog loading actually starts at the
        // yield below, after the UI prefabs.
        var catalogs = LoadCatalogs();

        GameResources.Load();
        yield return InitializeUiPrefabs();
        yield return AddProgress(0.15f);

        yield return catalogs;
        yield return WaitForServices(InitializeServices());
        yield return AddProgress(0.15f);

        var invocation = SdkEvents.OnSdkInitialized.BeginInvocation();
        // With three subscribers, each adds 0.4 / 3 ≈ 0.133; with none, the loop is skipped and
        // nothing is divided.
        for (var i = 0; i < invocation.Length; i++)
        {
            SdkEvents.OnSdkInitialized.InvokeSubscriber(invocation[i], callback => callback());
            yield return AddProgress(0.4f / invocation.Length);
        }
        SdkEvents.OnSdkLateInitialized.Invoke();
        GlobalOverlays.ToggleOverlay(false);
    }

    internal static IEnumerator InitializeUiPrefabs()
    {
        var optionsMenu = UnityEngine.SceneManagement.SceneManager
            .GetSceneByName(global::Sons.Loading.SonsSceneManager.OptionsMenuSceneName);
        // A temporary scene is loaded only when the options menu scene isn't already loaded.
        var loadTemporaryScene = !optionsMenu.IsValid() || !optionsMenu.isLoaded;
        // The using declaration disposes the temporary scene when the iterator ends or is disposed
        // early; a null value is skipped.
        using var temporaryScene = loadTemporaryScene ? new UiPrefabScene() : null;
        if (loadTemporaryScene)
        {
            temporaryScene!.Load();
            // Waits one frame after loading before the prefabs are initialized.
            yield return null;
        }

        SUI.SUI.InitPrefabs();
    }

    /// <summary>
    /// The operation label tracks the current step, so a synchronous throw names where it failed,
    /// for example "failed at tooltips." Client-only steps are skipped on a dedicated server. The
    /// returned blueprint task may still be running, and its faults surface in the caller.
    /// </summary>
    private static Task InitializeServices()
    {
        var operation = "client input";
        try
        {
            if (!LoaderEnvironment.IsDedicatedServer)
            {
                SonsSdk.GlobalInput.Init();

                operation = "modal dialogs";
                GenericModalDialog.Setup();
                operation = "tooltips";
                TooltipProvider.Setup();
                operation = "linked UI";
                SonsUiTools.Init();
            }

            operation = "mod save serializers";
            SonsSaveTools.Init();
            operation = "world records";
            Dortelio.Sons.WorldRecords.Initialize();
            operation = "game managers";
            SonsSdk.GameManagers.Init();
            operation = "network packets";
            SonsSdk.Networking.Packets.Init();
            operation = "entities";
            EntityManager.Init();
            operation = "asset importing";
            AssetImportingInitializer.Init();
            operation = "custom blueprints";
            return CustomBlueprintManager.Init();
        }
        catch (Exception error)
        {
            throw new InvalidOperationException($"Shared SDK initialization failed at {operation}.", error);
        }
    }

    /// <summary>
    /// Polls the task once per frame; inside RunInitialization a fault rethrown here reaches that
    /// method's catch through MoveNext.
    /// </summary>
    private static IEnumerator WaitForServices(Task services)
    {
        while (!services.IsCompleted)
        {
            yield return null;
        }
        try
        {
            services.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("Shared SDK custom blueprint initialization failed.", exception);
        }
    }

    /// <summary>
    /// A bundle that fails is logged and skipped, and progress is still added for skipped or failed
    /// bundles so the full 0.3 is reached. With four bundles, each adds 0.075; with none, the loop
    /// never divides.
    /// </summary>
    private static IEnumerator LoadBundles()
    {
        var bundles = ModTypeBase<SonsMod>.RegisteredMods.SelectMany(mod => mod.AssetBundleAttrs).ToArray();
        for (var i = 0; i < bundles.Length; i++)
        {
            var bundle = bundles[i];
            try
            {
                if (bundle.Mod.Registered)
                {
                    bundle.LoadBundle();
                }
            }
            catch (Exception error)
            {
                ReportError($"Couldn't initialize asset bundle {bundle.AssetBundleName} for {bundle.Mod.ModAssembly.FullName}.", error);
            }
            yield return AddProgress(0.3f / bundles.Length);
        }
    }

    private static IEnumerator LoadCatalogs()
    {
        // Works on a copy of the registered mods and uses a mod's own catalog loader when it has
        // one, otherwise the default loader.
        foreach (var mod in ModTypeBase<SonsMod>.RegisteredMods.ToArray())
        {
            if (!mod.Registered)
            {
                continue;
            }
            yield return mod.CatalogLoader != null
                ? mod.CatalogLoader(mod)
                : RedLoaderCatalogs.LoadCatalogs(mod);
        }
    }

    /// <summary>
    /// Waits one frame after each increment so the progress bar can redraw.
    /// </summary>
    private static IEnumerator AddProgress(float amount)
    {
        GlobalOverlays.ProgressBar.AddProgress(amount);
        yield return null;
    }

    /// <summary>
    /// Logging errors are discarded, so error reporting never throws into its caller.
    /// </summary>
    private static void ReportError(string message, Exception error)
    {
        try
        {
            RLog.Error($"{message}: {error}");
        }
        catch
        { }
    }
}
