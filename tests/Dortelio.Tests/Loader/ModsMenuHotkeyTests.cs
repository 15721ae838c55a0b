using Dortelio.Loader;
using UnityEngine;

namespace Dortelio.Tests.Loader;

/// <summary>The mods menu's hotkeys as the loader sets them up: keys pressed through the engine's input on a frame.</summary>
[Collection(ProcessCollection.Name)]
public sealed class ModsMenuHotkeyTests
{
    [Fact]
    public void F6OpensTheMenuEscapeClosesItAndThePreferenceTurnsF6Off()
    {
        _ = LoaderGame.Root;
        InputBindings.InitializeDefaults();
        RuntimePreferences.Initialize();

        Press(KeyCode.F6);
        Assert.True(MenuController.IsVisible);
        Press(KeyCode.Escape);
        Assert.False(MenuController.IsVisible);

        Assert.True(LoaderConfig.TrySetRegisteredValue("solmerel.loader.runtimePreferences", "modsMenuHotkeyEnabled", "false", out _));
        try
        {
            Press(KeyCode.F6);
            Assert.False(MenuController.IsVisible);
        }
        finally
        {
            LoaderConfig.TrySetRegisteredValue("solmerel.loader.runtimePreferences", "modsMenuHotkeyEnabled", "true", out _);
        }
    }

    /// <summary>A new frame in which the key goes down, and the menu's update of that frame.</summary>
    internal static void Press(KeyCode key)
    {
        PlayerLoopHost.Frame(1f / 60f);
        Input.SetKey(key, true);
        MenuController.Update();
        Input.SetKey(key, false);
    }
}
