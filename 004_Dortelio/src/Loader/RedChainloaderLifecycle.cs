/*
 * Boots the mod loader in a fixed order and then loads plugins. Start preloads interop assemblies,
 * sets up scene and global behaviour hooks, builds the mod processor from SonsSdk.dll and stores
 * it through setProcessor before the chainloader runs. It then fires application-start events and
 * finishes Unity-dependent setup. Execute reads the processor back through getProcessor, loads the
 * plugins and registers each plugin assembly for IL2CPP type registration.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RedLoader;
using RedLoader.Bootstrap;
using RedLoader.Unity.IL2CPP;
using RedLoader.Unity.IL2CPP.UnityEngine;
using RedLoader.Support;
using RedLoader.Utils;

namespace Dortelio.Loader;

internal static class RedChainloaderLifecycle
{
    /// <summary>
    /// Loads the plugins and registers their assemblies with IL2CPP.
    /// </summary>
    internal static void Execute(Func<IModProcessor> getProcessor, Action finished)
    {
        try
        {
            var plugins = getProcessor().LoadPlugins();
            foreach (ModBase plugin in plugins)
            {
                // Assemblies are registered one by one before the count is logged, so an exception
                // here skips the remaining plugins and the call to finished.
                RegisterTypeInIl2Cpp.RegisterAssembly(plugin.ModAssembly);
            }

            // Pluralises the noun: a count of 1 gives "1 plugin to load", and 3 gives "3 plugins
            // to load".
            RLog.Msg($"{plugins.Count} plugin{(plugins.Count == 1 ? "" : "s")} to load");
            finished();
        }
        catch (Exception ex)
        {
            // Opening the console is best-effort so that a console failure cannot hide the plugin
            // error logged below; finished is never called on this path.
            try
            {
                if (ConsoleManager.ConsoleEnabled)
                {
                    ConsoleManager.CreateConsole();
                }
            }
            catch
            {
                // The primary mod exception is already being reported below.
            }

            RLog.Error($"Error occurred loading plugins: {ex}");
        }

        // Logged on both the success path and the failure path.
        RLog.Msg("Chainloader startup complete");
    }

    internal static void Start(Func<IModProcessor> getProcessor, Action<IModProcessor> setProcessor)
    {
        Il2CppInteropManager.PreloadInteropAssemblies();

        SplashWindow.SetProgressSteps(3);
        SceneHandler.Init();
        GlobalBehaviour.Init();
        // Picks the first type in SonsSdk.dll that is assignable to IModProcessor; First throws if
        // there is none, which aborts startup.
        TypeInfo processorType = Assembly.LoadFrom(Path.Combine(
                LoaderEnvironment.LoaderAssemblyDirectory,
                "SonsSdk.dll"))
            .DefinedTypes
            .First(type => typeof(IModProcessor).IsAssignableFrom(type));
        // Activator.CreateInstance needs a public parameterless constructor here, and the instance
        // must be stored before getProcessor is called further down.
        setProcessor((IModProcessor)Activator.CreateInstance(processorType)!);

        IL2CPPChainloader.Instance.Execute();
        SplashWindow.SetProgressSteps(4);

        // Application start is raised before IL2CPP type registration is marked ready and before
        // the Harmony init event.
        GlobalEvents.OnApplicationStart.Invoke();
        RegisterTypeInIl2Cpp.SetReady();
        GlobalEvents.MelonHarmonyInit.Invoke();

        RedLoader.Support.Preferences.UnityMappers.RegisterMappers();

        if (CorePreferences.RedirectUnityLogs.Value)
        {
            UnityPatches.CreateAndApply();
        }

        // Called only after the preference mappers are registered and, when enabled, the Unity log
        // patches are applied.
        getProcessor().InitAfterUnity();

        SplashWindow.SetProgressSteps(5);
        if (CorePreferences.EnableScriptLoader.Value)
        {
            RedLoader.Scripting.RedScriptManager.Init();
        }

    }
}
