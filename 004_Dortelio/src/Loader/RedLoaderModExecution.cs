/*
 * Runs mod callbacks and reflective messages across mods so that an exception in one mod does not
 * stop the others. Each loop works on a snapshot array and skips mods whose registration lifetime
 * from RedLoaderRegistration is not active. Errors go to the failing mod's own logger.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RedLoader;

namespace Dortelio.Loader;

/// <summary>
/// Supplies the RedLoader execution semantics that SonsSdk expects from its host.
/// </summary>
internal static class RedLoaderModExecution
{
    internal static void ExecuteList<T>(LemonAction<T> callback, List<T> mods, bool unregisterOnFail, string reason)
        where T : ModBase
    {
        // Created only when the first failure needs unregistering.
        List<(T Mod, List<Action> Lifetime)>? failedMods = null;
        // Iterating a copy keeps the loop valid when a callback registers or unregisters mods.
        foreach (T mod in mods.ToArray())
        {
            List<Action>? lifetime = RedLoaderRegistration.CaptureLifetime(mod);
            if (lifetime is null)
            {
                continue;
            }

            try
            {
                callback(mod);
            }
            catch (Exception ex)
            {
                ReportError(mod, ex);
                if (unregisterOnFail)
                {
                    (failedMods ??= []).Add((mod, lifetime));
                }
            }
        }

        // Finish the pass first. Unregistration may change the master list.
        if (failedMods is not null)
        {
            // A captured lifetime is still active only if the mod was not unregistered or
            // re-registered in the meantime. Stale entries are skipped so that a newer
            // registration is never torn down.
            foreach ((T mod, List<Action> lifetime) in failedMods)
            {
                if (!RedLoaderRegistration.IsLifetimeActive(mod, lifetime))
                {
                    continue;
                }

                try
                {
                    // The false argument means the unregistration is not silent.
                    mod.Unregister(reason, false);
                }
                catch (Exception ex)
                {
                    ReportError(mod, ex);
                }
            }
        }
    }

    internal static void SendMessageAll(string name, object?[] arguments)
    {
        foreach (ModBase mod in ModBase._registeredMelons.ToArray())
        {
            if (RedLoaderRegistration.CaptureLifetime(mod) is null)
            {
                continue;
            }

            try
            {
                mod.SendMessage(name, arguments);
            }
            catch (Exception ex)
            {
                ReportError(mod, ex);
            }
        }
    }

    internal static object? SendMessage(ModBase mod, string name, object?[] arguments)
    {
        // Finds instance or static methods of any visibility by name on the mod's type; GetMethod
        // throws AmbiguousMatchException when several overloads share that name. The result is
        // null both when no method exists and when the method itself returns null, and exceptions
        // raised inside the method arrive wrapped in TargetInvocationException.
        MethodInfo? method = mod.Info.SystemType.GetMethod(name,
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return method is not null
            ? method.Invoke(method.IsStatic ? null : mod, arguments)
            : null;
    }

    private static void ReportError(ModBase mod, Exception error)
    {
        // Any failure of the logger itself is swallowed.
        try { mod.LoggerInstance.Error(error.ToString()); } catch { }
    }
}
