/*
 * Hands the pause-menu instance received as __instance to GameMenuBridge, which attaches the MODS
 * button.
 */
using Il2CppInterop.Runtime.Injection;
using RedLoader;
using RedLoader.Utils;
using Sons.Gui;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dortelio.Loader;

internal static class SonsMenuPatches
{
    internal static void AfterPauseMenuAvailable(PauseMenu __instance) =>
        GameMenuBridge.OnPauseMenuAvailable(__instance);
}
