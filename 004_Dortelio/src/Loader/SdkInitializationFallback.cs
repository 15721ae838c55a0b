/*
 * Drives shared SDK startup on two paths and reports its outcome. On a client, InitTitleScene runs
 * InitCoro through RunInitialization, which loads mod asset bundles and addressables catalogs,
 * sets up systems, runs OnSdkInitialized subscribers and advances the progress overlay. On a
 * dedicated server, InitDedicatedServer runs InitSystems directly and leaves the subscriber events
 * to TryCompleteInitialization. Completion needs both CompleteEventSetup and a finished
 * initialization; ReportInitializationFailure instead fires the completion event with the
 * exception and sets the failed flag that later steps check. State lives in MainInitializer's
 * flags plus the two static flags here.
 */
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using RedLoader;
using RedLoader.Unity.IL2CPP.UnityEngine;
using RedLoader.Utils;
using SonsSdk;
using SonsSdk.Attributes;
using SonsSdk.Private;
using SUI;
using System.Collections;

namespace Dortelio.Loader;

internal sealed class SdkInitializationFallback : ISdkInitializationDriver
{
    private static readonly SdkInitializationFallback Driver = new();

    /// <summary>
    /// Set only by the dedicated path; tells TryCompleteInitialization to raise the initialized
    /// events itself, since on a client InitCoro raises them.
    /// </summary>
    private static bool _dedicatedInitializationStarted;
    /// <summary>
    /// Set before completion work begins, so a reentrant or later call cannot complete twice, even
    /// after a failure.
    /// </summary>
    private static bool _completionStarted;

    internal static ISdkInitializationDriver Create() => Driver;

    public bool InitializationFailed => MainInitializer._initializationFailed;

    public void InitTitleScene()
    {
        if (LoaderEnvironment.IsDedicatedServer)
        {
            return;
        }

        if (MainInitializer._initializationStarted ||
            SdkEvents.OnSdkInitializationCompleted.Disposed)
        {
            return;
        }

        MainInitializer._initializationStarted = true;
        try
        {
            // RunCoro schedules the wrapper; an exception here comes from starting it, while
            // errors inside the steps are reported by RunInitialization.
            RunInitialization(InitCoro()).RunCoro();
        }
        catch (Exception exception)
        {
            MainInitializer.ReportInitializationFailure(exception);
        }
    }

    public void InitDedicatedServer()
    {
        if (MainInitializer._initializationStarted ||
            SdkEvents.OnSdkInitializationCompleted.Disposed)
        {
            return;
        }

        MainInitializer._initializationStarted = true;
        _dedicatedInitializationStarted = true;

        try
        {
            var initialization = InitSystems();
            // InitSystems returns the blueprint manager's task; if it is still pending,
            // RunInitialization waits for it, then sets the finished flag and tries completion.
            if (!initialization.IsCompleted)
            {
                RunInitialization(WaitForServices(initialization)).RunCoro();
                return;
            }

            // GetResult rethrows a fault from the already finished task.
            initialization.GetAwaiter().GetResult();
            // A failure reported during InitSystems stops here without marking the run finished.
            if (MainInitializer._initializationFailed)
            {
                return;
            }

            MainInitializer._initializationFinished = true;
            TryCompleteInitialization();
        }
        catch (Exception exception)
        {
            MainInitializer.ReportInitializationFailure(exception);
            // Unlike the client path, the exception also reaches the caller after being reported.
            throw;
        }
    }

    public void CompleteEventSetup()
    {
        // Second half of the completion gate; whichever of this and the finished initialization
        // comes last triggers completion.
        MainInitializer._eventSetupCompleted = true;
        TryCompleteInitialization();
    }

    private static void TryCompleteInitialization()
    {
        if (!MainInitializer._eventSetupCompleted ||
            !MainInitializer._initializationFinished ||
            MainInitializer._initializationFailed ||
            _completionStarted ||
            SdkEvents.OnSdkInitializationCompleted.Disposed)
        {
            return;
        }

        // Set before the try, so a failure partway through cannot be retried.
        _completionStarted = true;

        try
        {
            if (_dedicatedInitializationStarted)
            {
                foreach (var subscriber in SdkEvents.OnSdkInitialized.BeginInvocation())
                {
                    // Checked before each subscriber, so one that triggers a failure report stops
                    // the rest from running.
                    if (MainInitializer._initializationFailed ||
                        SdkEvents.OnSdkInitializationCompleted.Disposed)
                    {
                        return;
                    }

                    SdkEvents.OnSdkInitialized.InvokeSubscriber(
                        subscriber,
                        callback => callback());
                }

                if (MainInitializer._initializationFailed ||
                    SdkEvents.OnSdkInitializationCompleted.Disposed)
                {
                    return;
                }

                SdkEvents.OnSdkLateInitialized.Invoke();
            }

            if (!MainInitializer._initializationFailed &&
                !SdkEvents.OnSdkInitializationCompleted.Disposed)
            {
                SdkEvents.OnSdkInitializationCompleted.Invoke(null);
            }
        }
        catch (Exception exception)
        {
            MainInitializer.ReportInitializationFailure(exception);
        }
    }

    public void ReportInitializationFailure(Exception exception)
    {
        if (SdkEvents.OnSdkInitializationCompleted.Disposed)
        {
            return;
        }

        // Setting the flag first makes RunInitialization and TryCompleteInitialization stop at
        // their next check.
        MainInitializer._initializationFailed = true;
        SdkEvents.OnSdkInitializationCompleted.Invoke(exception);

        // Logging and overlay errors are swallowed so they cannot replace the reported failure.
        try
        {
            RLog.Error($"Shared SDK initialization failed: {exception}");
        }
        catch
        {
        }

        try
        {
            if (!LoaderEnvironment.IsDedicatedServer)
            {
                GlobalOverlays.ToggleOverlay(false);
            }
        }
        catch
        {
        }
    }

    private static IEnumerator RunInitialization(IEnumerator initialization)
    {
        // Nested enumerators run on an explicit stack in one coroutine, like Unity's nested
        // coroutines, so that each step's exception can be caught and reported. E.g. InitCoro
        // yields LoadAllModBundles, which is pushed; its AddProgress is pushed too, and that one's
        // null is passed out to the scheduler.
        var routines = new Stack<IEnumerator>();
        routines.Push(initialization);

        try
        {
            while (routines.Count > 0)
            {
                if (MainInitializer._initializationFailed)
                {
                    yield break;
                }

                // C# forbids yield return inside a try with a catch clause, so the value is stored
                // here and yielded after the try.
                object? current;
                try
                {
                    var routine = routines.Peek();
                    if (!routine.MoveNext())
                    {
                        // A finished routine is popped and disposed, and the loop resumes its
                        // parent.
                        routines.Pop();
                        if (routine is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }

                        continue;
                    }

                    current = routine.Current;
                    if (current is IEnumerator enumerator)
                    {
                        routines.Push(enumerator);
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    MainInitializer.ReportInitializationFailure(exception);
                    yield break;
                }

                // Anything other than an enumerator, such as null or a Unity yield instruction,
                // goes to the scheduler.
                yield return current;
            }

            if (!MainInitializer._initializationFailed)
            {
                MainInitializer._initializationFinished = true;
                TryCompleteInitialization();
            }
        }
        finally
        {
            // Runs on normal end, on a break after failure, and when the coroutine is disposed
            // early; remaining routines are disposed innermost first so their own finally blocks
            // run.
            while (routines.Count > 0)
            {
                var routine = routines.Pop();
                try
                {
                    (routine as IDisposable)?.Dispose();
                }
                catch (Exception exception)
                {
                    MainInitializer.ReportInitializationFailure(exception);
                }
            }

            // E.g. a coroutine stopped from outside mid-load ends here and is reported as
            // cancelled.
            if (!MainInitializer._initializationFinished &&
                !SdkEvents.OnSdkInitializationCompleted.Disposed)
            {
                MainInitializer.ReportInitializationFailure(
                    new OperationCanceledException(
                        "Shared SDK initialization stopped before completion."));
            }
        }
    }

    private static IEnumerator AddProgress(float amount)
    {
        GlobalOverlays.ProgressBar.AddProgress(amount);
        yield return null;
    }

    private static IEnumerator LoadAllCatalogs()
    {
        // ToArray snapshots the mod list, since mods may change while this yields across frames.
        foreach (var mod in SonsMod.RegisteredMods.ToArray())
        {
            if (!mod.Registered)
            {
                continue;
            }

            if (mod.CatalogLoader != null)
            {
                // A mod's own loader replaces the catalog*.json scan for that mod.
                yield return mod.CatalogLoader(mod);
                continue;
            }

            string[] catalogs;
            try
            {
                var directory = LoaderEnvironment.GetModDataPath(mod);
                if (!directory.DirectoryExists())
                {
                    continue;
                }

                catalogs = directory.GetFiles("catalog*.json").ToArray();
            }
            catch (Exception exception)
            {
                AssetLoaders.ReportAssetError(
                    $"Couldn't enumerate addressables catalogs for {mod.ModAssembly.FullName}.",
                    exception);
                // A mod whose directory cannot be listed is skipped; the rest still load.
                continue;
            }

            foreach (var catalog in catalogs)
            {
                // Rechecked per catalog because a mod can be unregistered during the frames a load
                // takes.
                if (!mod.Registered)
                {
                    break;
                }

                yield return LoadCatalog(catalog);
            }
        }
    }

    private static IEnumerator LoadCatalog(string catalog)
    {
        UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator> loading;
        try
        {
            RLog.Msg(System.Drawing.Color.Orange, "Loading addressables catalog " + catalog);
            loading = UnityEngine.AddressableAssets.Addressables.LoadContentCatalogAsync(catalog);
        }
        catch (Exception exception)
        {
            AssetLoaders.ReportAssetError(
                "Couldn't start loading addressables catalog " + catalog + ".",
                exception);
            // Nothing was started, so there is no handle to release.
            yield break;
        }

        try
        {
            while (true)
            {
                // Waits one frame before the first check and between later checks.
                yield return null;

                try
                {
                    if (!loading.IsValid())
                    {
                        AssetLoaders.ReportAssetError(
                            "Addressables catalog " + catalog + " returned an invalid operation handle.",
                            null);
                    }
                    else if (!loading.IsDone)
                    {
                        // Still loading: poll again next frame. Every other outcome, success
                        // included, leaves the loop at the break below.
                        continue;
                    }
                    else if (loading.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                    {
                        AssetLoaders.ReportAssetError(
                            $"Couldn't load addressables catalog {catalog}: {loading.OperationException}",
                            null);
                    }
                }
                catch (Exception exception)
                {
                    AssetLoaders.ReportAssetError(
                        "Couldn't observe addressables catalog " + catalog + ".",
                        exception);
                }

                break;
            }
        }
        finally
        {
            try
            {
                // Also runs when the runner disposes this routine early, so the handle is released
                // on every exit.
                if (loading != null && loading.IsValid())
                {
                    UnityEngine.AddressableAssets.Addressables.Release(loading);
                }
            }
            catch (Exception exception)
            {
                AssetLoaders.ReportAssetError(
                    "Couldn't release the operation for addressables catalog " + catalog + ".",
                    exception);
            }
        }
    }

    private static IEnumerator InitCoro()
    {
        yield return LoadAllModBundles();

        // Creating the iterator runs none of its body; catalogs start loading only when it is
        // yielded below, after the UI prefabs.
        var loadCatalogsTask = LoadAllCatalogs();

        GameResources.Load();

        yield return SdkInitialization.InitializeUiPrefabs();
        // Progress shares add up to 1.0: 0.3 over the bundles, 0.15 here, 0.15 after systems and
        // 0.4 over the subscribers.
        yield return AddProgress(0.15f);

        yield return loadCatalogsTask;

        yield return WaitForServices(InitSystems());
        yield return AddProgress(0.15f);

        // Then run user-defined initializations
        var subscribers = SdkEvents.OnSdkInitialized.BeginInvocation();
        foreach (var t in subscribers)
        {
            SdkEvents.OnSdkInitialized.InvokeSubscriber(t, callback => callback());

            // E.g. 4 subscribers add 0.1 each; with none, the loop body never runs.
            yield return AddProgress(0.4f / subscribers.Length);
        }

        SdkEvents.OnSdkLateInitialized.Invoke();

        GlobalOverlays.ToggleOverlay(false);
    }

    /// <summary>
    /// Input, dialogs, tooltips and UI tools are set up only on clients; the remaining systems run
    /// on both, and the returned task is the only asynchronous part.
    /// </summary>
    private static Task InitSystems()
    {
        if (!LoaderEnvironment.IsDedicatedServer)
        {
            SonsSdk.GlobalInput.Init();
            GenericModalDialog.Setup();
            TooltipProvider.Setup();
            SonsUiTools.Init();
        }

        SonsSaveTools.Init();
        Dortelio.Sons.WorldRecords.Initialize();
        SonsSdk.GameManagers.Init();
        SonsSdk.Networking.Packets.Init();
        SonsSdk.Networking.EntityManager.Init();
        SonsSdk.AssetImporting.AssetImportingInitializer.Init();
        return SonsSdk.Building.CustomBlueprintManager.Init();
    }

    private static IEnumerator WaitForServices(Task services)
    {
        while (!services.IsCompleted)
        {
            yield return null;
        }

        // Rethrows a fault from the task so the surrounding runner reports it.
        services.GetAwaiter().GetResult();
    }

    private static IEnumerator LoadAllModBundles()
    {
        // Bundles are collected from all registered mods at once; an unregistered mod's bundles
        // are skipped but still advance progress.
        var bundles = SonsMod.RegisteredMods.SelectMany(x => x.AssetBundleAttrs).ToArray();
        for (int i = 0; i < bundles.Length; i++)
        {
            AssetBundleAttribute bundle = bundles[i];

            try
            {
                if (bundle.Mod.Registered)
                {
                    bundle.LoadBundle();
                }
            }
            catch (Exception ex)
            {
                // A failing bundle is reported and the next one still loads.
                AssetLoaders.ReportAssetError(
                    $"Couldn't initialize asset bundle {bundle.AssetBundleName} for {bundle.Mod.ModAssembly.FullName}.",
                    ex);
            }

            // E.g. with 3 bundles each step adds 0.1, so all bundles together add 0.3.
            yield return AddProgress(0.3f / bundles.Length);
        }
    }
}
