/*
 * Attaches managed component types to hidden host GameObjects, one lazily created host for general
 * components and one for Redloader components. Each type is registered with the IL2CPP runtime
 * before it is added, so callers can pass a managed type that has not been injected yet.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Security.Cryptography;
using UdpKit;
using UdpKit.Platform;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Dortelio.Loader
{
    internal static class UnityComponentHost
    {
        private static GameObject managerGo;
        private static GameObject redLoaderManagerGo;
        internal static Il2CppObjectBase AddComponent(Type t)
        {
            return AddComponentToHost(ref managerGo, "BepInEx_Manager", t);
        }

        internal static Il2CppObjectBase AddRedLoaderComponent(Type t)
        {
            return AddComponentToHost(
                ref redLoaderManagerGo, "Redloader_Manager", t);
        }

        private static Il2CppObjectBase AddComponentToHost(
            ref GameObject host, string hostName, Type t)
        {
            // The host is created on the first call and kept in the static field passed by ref;
            // HideAndDontSave hides it from the hierarchy and keeps it from being saved.
            if (host == null)
            {
                host = new GameObject
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    name = hostName
                };
            }

            // Checking registration first lets the same type be added again without a second
            // registration.
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp(t))
                ClassInjector.RegisterTypeInIl2Cpp(t);
            return host.AddComponent(Il2CppType.From(t));
        }
    }
}
