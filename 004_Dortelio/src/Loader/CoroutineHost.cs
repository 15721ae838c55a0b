/*
 * Creates and keeps the one persistent object that runs coroutines. Install hands this singleton
 * to the global behaviour's host hook. Initialize reuses an existing Instance or calls Create.
 * Create registers the behaviour type with Il2Cpp once, builds a DontDestroyOnLoad game object
 * holding the component, moves it last through Maintain, binds the coroutine owner thread, and
 * only then publishes Instance. A failed creation destroys the half-built object before
 * rethrowing.
 */
using System;
using BepGlobal = RedLoader.Unity.IL2CPP.UnityEngine.GlobalBehaviour;
using BepHost = RedLoader.Unity.IL2CPP.UnityEngine.IGlobalBehaviourHost;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace Dortelio.Loader;

internal sealed class CoroutineHost : BepHost
{
    /// <summary>
    /// Sole instance, so the _registered and _creating flags are shared by every caller in the
    /// process.
    /// </summary>
    private static readonly CoroutineHost Host = new();
    private bool _registered;
    private bool _creating;

    private CoroutineHost()
    {
    }

    internal static void Install()
    {
        BepGlobal.SetHost(Host);
    }

    public void Initialize()
    {
        Coroutines.RequireOwnerThread();
        if (BepGlobal.Instance != null)
        {
            Coroutines.InitializeOwnerThread();
            return;
        }
        Create();
    }

    public void Create()
    {
        Coroutines.RequireOwnerThread();
        // If something triggered during creation calls Create again, that inner call returns
        // without building a second host.
        if (_creating)
        {
            return;
        }
        if (!_registered)
        {
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<BepGlobal>())
            {
                ClassInjector.RegisterTypeInIl2Cpp<BepGlobal>();
            }
            _registered = true;
        }

        _creating = true;
        GameObject go = null;
        try
        {
            go = new();
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.DontSave;

            BepGlobal behaviour = go
                .AddComponent(Il2CppType.Of<BepGlobal>())
                .TryCast<BepGlobal>()
                ?? throw new InvalidOperationException("Unable to create the coroutine host component.");

            Maintain(behaviour);
            Coroutines.InitializeOwnerThread();
            // Instance is assigned last, so it stays null if any earlier step throws, and the next
            // Initialize tries creation again.
            BepGlobal.Instance = behaviour;
        }
        catch (Exception error)
        {
            try
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            catch (Exception cleanup)
            {
                // When cleanup also fails, both exceptions are raised together so the cleanup
                // error does not hide the original one.
                throw new AggregateException(
                    "Coroutine host creation and cleanup failed.", error, cleanup);
            }
            throw;
        }
        finally
        {
            _creating = false;
        }
    }

    public void Maintain(BepGlobal behaviour)
    {
        Coroutines.RequireOwnerThread();
        if (behaviour == null)
        {
            return;
        }
        behaviour.transform.SetAsLastSibling();
    }
}
