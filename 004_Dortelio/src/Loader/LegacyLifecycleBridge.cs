/*
 * Relays loader lifecycle, scene and save notifications onto RedLoader's GlobalEvents and
 * SonsSdk's SdkEvents, and drives SonsSdk's post-Unity setup. InitializeSonsSdkAfterUnity either
 * drives SDK initialization itself or only listens for it, depending on the host mode, and reports
 * failures as startup warnings and through the published shim state. Save relays are wrapped, so
 * an exception from them is swallowed, while lifecycle and scene relays call Invoke directly with
 * no handler here. One static flag keeps the game-start observer from being subscribed twice.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using RedLoader;
using RedLoader.Support.Preferences;
using SonsSdk;

namespace Dortelio.Loader;

internal static class LegacyLifecycleBridge
{
    /// <summary>
    /// Never reset, so repeated initialization subscribes the observer at most once per process.
    /// </summary>
    private static bool _sonsSdkGameStartObserverInstalled;

    internal static SdkEntryPoint CreateSdkEntryPoint()
    {
        return new SdkEntryPoint();
    }

    internal static void PublishPreModsLoaded()
    {
        GlobalEvents.OnPreModsLoaded.Invoke();
    }

    internal static void PublishApplicationStart()
    {
        GlobalEvents.OnApplicationStart.Invoke();
    }

    /// <summary>
    /// Runs the steps in a fixed order, tracing each one before it runs, so a trace shows the last
    /// step reached if one throws.
    /// </summary>
    internal static void PreparePostUnityCompatibility()
    {
        ClassInjector.RegisterTypeInIl2Cpp<ModSaveData>();

        RuntimeEntryPoint.TraceCompat("RegisterTypeInIl2Cpp.SetReady");
        RegisterTypeInIl2Cpp.SetReady();

        RuntimeEntryPoint.TraceCompat("GlobalEvents.MelonHarmonyInit.Invoke");
        GlobalEvents.MelonHarmonyInit.Invoke();

        RuntimeEntryPoint.TraceCompat("UnityMappers.RegisterMappers");
        UnityMappers.RegisterMappers();
    }

    /// <summary>
    /// Shim state is first published as not completed. A null hostResult, or InitializeSonsSdk
    /// false, skips SDK initialization entirely.
    /// </summary>
    internal static void InitializeSonsSdkAfterUnity(SdkEntryPoint processor, RedLoaderHostResult hostResult, Action<string>? addStartupWarning)
    {
        string? initializationError = null;

        LegacyRedLoaderCompatibility.PublishSonsSdkShimState(hostResult, null, initializationCompleted: false);
        if (hostResult is not null && hostResult.InitializeSonsSdk)
        {
            // Ignored once startup has failed. A null exception means success, so no warning is
            // added. The relay and state refresh in finally run even if the warning callback
            // throws.
            void OnSdkInitializationCompleted(Exception exception)
            {
                if (LoaderCapabilities.StartupFailed)
                {
                    return;
                }

                var warning = exception is null
                    ? null
                    : "Shared SonsSdk initialization failed: " + DescribeFailure(exception);
                LegacyRedLoaderCompatibility.PublishSonsSdkShimState(hostResult, warning, initializationCompleted: true);
                try
                {
                    if (warning is not null)
                    {
                        addStartupWarning?.Invoke(warning);
                    }
                }
                finally
                {
                    Dortelio.Sons.SaveLifecycle.RefreshLegacySonsSdkRelay();
                    RuntimeEntryPoint.RequestLoaderStateRefresh("sonssdk-initialization-completed", false);
                }
            }

            // The mode comparison is exact and case-sensitive. Outside "upstream-redloader", this
            // code installs SdkInitialization.Instance as the driver and listens on its Completed
            // event; in that mode it only subscribes to SdkEvents.
            var ownsInitialization = !string.Equals(
                hostResult.Mode,
                "upstream-redloader",
                StringComparison.Ordinal);
            if (ownsInitialization)
            {
                // Subscribing before InitAfterUnity runs means a completion raised during that
                // call still reaches the handler.
                SdkInitialization.Instance.Completed += (Action<Exception>)OnSdkInitializationCompleted;
            }
            else
            {
                SdkEvents.OnSdkInitializationCompleted.Subscribe(OnSdkInitializationCompleted, int.MinValue);
            }

            // Whether the RedLoader mods button is enabled decides whether InitAfterUnity creates
            // the legacy mod manager UI.
            var createModManagerUi = LegacyRedLoaderCompatibility.IsRedLoaderModsButtonEnabled();
            RuntimeEntryPoint.TraceCompat("processor.InitAfterUnity legacy-manager=" + createModManagerUi);

            using (Timings.Measure("loader.sonssdk", "post-unity-init"))
            {
                // TryRun catches any exception. The failure callback records the error and adds a
                // startup warning only while completion has not been signalled; once it has, the
                // completion handler has already had its chance to report.
                TryRun(
                    "SonsSdk post-Unity initialization",
                    () =>
                    {
                        if (ownsInitialization)
                        {
                            MainInitializer.SetInitializationDriver(SdkInitialization.Instance);
                        }

                        processor.InitAfterUnity(createModManagerUi);
                    },
                    warning =>
                    {
                        initializationError = warning;
                        if (!(ownsInitialization
                            ? SdkInitialization.Instance.IsCompleted
                            : SdkEvents.OnSdkInitializationCompleted.Disposed))
                        {
                            addStartupWarning?.Invoke(warning);
                        }
                    });
            }

            // The game-start observer is installed only after initialization succeeds.
            if (initializationError is null && !_sonsSdkGameStartObserverInstalled)
            {
                SdkEvents.OnGameStart.Subscribe(OnObservedSonsSdkGameStart, int.MinValue);
                _sonsSdkGameStartObserverInstalled = true;
            }
        }
        else
        {
            RuntimeEntryPoint.TraceCompat("processor.InitAfterUnity skipped by Dortelio host mode");
        }

        // On failure, the shim state is republished with the error and initializationCompleted
        // false.
        if (initializationError is not null)
        {
            LegacyRedLoaderCompatibility.PublishSonsSdkShimState(
                hostResult,
                initializationError,
                initializationCompleted: false);
        }
    }

    internal static void PublishApplicationLateStart()
    {
        GlobalEvents.OnApplicationLateStart.Invoke();
    }

    internal static void PublishUpdate()
    {
        // Queued coroutines are drained before OnUpdate subscribers run each frame, through
        // InvokeLifecycle under the given name.
        UnityLifecycle.InvokeLifecycle("RedLoader.Coroutines", () => LegacyRedLoaderCompatibility.DrainQueuedCoroutines());
        GlobalEvents.OnUpdate.Invoke();
    }

    internal static void PublishFixedUpdate()
    {
        GlobalEvents.OnFixedUpdate.Invoke();
    }

    internal static void PublishLateUpdate()
    {
        GlobalEvents.OnLateUpdate.Invoke();
    }

    internal static void PublishGui()
    {
        GlobalEvents.OnGUI.Invoke();
    }

    internal static void PublishApplicationQuit()
    {
        GlobalEvents.OnApplicationQuit.Invoke();
    }

    internal static void PublishApplicationDefiniteQuit()
    {
        GlobalEvents.OnApplicationDefiniteQuit.Invoke();
    }

    internal static void PublishSceneLoaded(int buildIndex, string name)
    {
        GlobalEvents.OnSceneWasLoaded.Invoke(buildIndex, name);
    }

    internal static void PublishSceneUnloaded(int buildIndex, string name)
    {
        GlobalEvents.OnSceneWasUnloaded.Invoke(buildIndex, name);
    }

    internal static void PublishSceneInitialized(int buildIndex, string name)
    {
        GlobalEvents.OnSceneWasInitialized.Invoke(buildIndex, name);
    }

    internal static void PublishBeforeLoadSave()
    {
        // A null callback means failures from subscribers are dropped without any warning or log.
        TryRun("SonsSdk BeforeLoadSave", () => SdkEvents.BeforeLoadSave.Invoke(), null);
    }

    internal static void PublishAfterLoadSave()
    {
        TryRun("SonsSdk AfterLoadSave", () => SdkEvents.AfterLoadSave.Invoke(), null);
    }

    /// <summary>
    /// BeforeSave and AfterSave map onto the SDK's BeforeSaveLoading and AfterSaveLoading events;
    /// AfterSave forwards savePlayerOnly.
    /// </summary>
    internal static void PublishBeforeSave()
    {
        TryRun("SonsSdk BeforeSaveLoading", () => SdkEvents.BeforeSaveLoading.Invoke(), null);
    }

    internal static void PublishAfterSave(bool savePlayerOnly)
    {
        TryRun("SonsSdk AfterSaveLoading", () => SdkEvents.AfterSaveLoading.Invoke(savePlayerOnly), null);
    }

    /// <summary>
    /// A failed save is logged as a warning and never rethrown to the caller.
    /// </summary>
    internal static void SavePreferences()
    {
        try
        {
            ConfigSystem.Save();
        }
        catch (Exception error)
        {
            RuntimeEntryPoint.LogSource.LogWarning("RedLoader preferences save failed: " + error);
        }
    }

    /// <summary>
    /// Catches every exception and passes on only its message, not the stack; with a null callback
    /// the failure vanishes.
    /// </summary>
    private static void TryRun(string operationName, Action operation, Action<string>? addStartupWarning)
    {
        try
        {
            operation();
        }
        catch (Exception error)
        {
            addStartupWarning?.Invoke(operationName + " failed: " + error.Message);
        }
    }

    /// <summary>
    /// Appends the innermost cause when it differs from the outer exception. For example, outer
    /// message "A" wrapping InvalidOperationException "B" gives "A Cause:
    /// InvalidOperationException: B".
    /// </summary>
    private static string DescribeFailure(Exception error)
    {
        var baseError = error.GetBaseException();
        return error.Message + (ReferenceEquals(error, baseError)
            ? string.Empty
            : " Cause: " + baseError.GetType().Name + ": " + baseError.Message);
    }

    /// <summary>
    /// Only traces that the event arrived; it does nothing else.
    /// </summary>
    private static void OnObservedSonsSdkGameStart()
    {
        RuntimeEntryPoint.TraceCompat("Observed SonsSdk OnGameStart from compatibility event source.");
    }
}
