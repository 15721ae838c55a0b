/*
 * Adapts the SDK keybind driver, forwarding lookups and single checks to Keybinds.Instance while
 * CheckAll polls the cached keybinds directly.
 */
using RedLoader;
using RedLoader.Unity.IL2CPP;
using SonsSdk;
using System;

namespace Dortelio.Loader;

internal sealed class InputFallback : ISdkKeybindDriver
{
    private static readonly InputFallback Driver = new();

    internal static ISdkKeybindDriver Create() => Driver;

    public ModKeybind GetKeybind(KeybindConfigEntry config) => Keybinds.Instance.GetKeybind(config);

    public void CheckAll()
    {
        // The snapshot is built lazily and reused while non-null. A keybind's exception is
        // reported rather than rethrown, so the remaining keybinds are still checked.
        foreach (var keybind in ModInputCache._keybindSnapshot ??= [.. ModInputCache.Keybinds.Values])
        {
            try { keybind.Check(); }
            catch (System.Exception e) { keybind.ReportFailure("poll", e); }
        }
    }

    public void Check(ModKeybind keybind) => Keybinds.Instance.Check(keybind);
}
