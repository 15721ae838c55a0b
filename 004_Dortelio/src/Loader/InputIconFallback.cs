/*
 * Forwards input-icon lookups to InputIcons and builds keybind icons. Building one replaces the
 * icon held by the options object and retires the objects it supersedes.
 */
using SonsSdk;
using UnityEngine;

namespace Dortelio.Loader;

internal sealed class InputIconFallback : ISdkInputIconFallbackDriver
{
    private static readonly InputIconFallback Driver = new();

    internal static ISdkInputIconFallbackDriver Create() => Driver;

    public global::Sons.Gui.Input.IconAssetDatabase IconDatabase => InputIcons.Instance.IconDatabase;

    public UnityEngine.GameObject Get(string path, out string displayName, out bool isDefaultPrefab)
        => InputIcons.Instance.Get(path, out displayName, out isDefaultPrefab);

    public UnityEngine.GameObject Add(string path, Transform transform)
        => InputIcons.Instance.Add(path, transform);

    public void RetireIcon(UnityEngine.GameObject icon, UnityEngine.GameObject template)
        => InputIcons.RetireIcon(icon, template);

    public UnityEngine.GameObject CreateKeybindIcon(SUI.SKeybindOptions options)
    {
        var action = ModInputCache.GetAction(options._keybindConfig);
        var icon = InputIcons.Instance.PrepareKeybindIcon(
            action, options.DynamicInputIcon, out var definition, out var template);
        // A non-live result returns null and leaves options._instance untouched.
        if (!InputIcons.IsLive(icon))
            return null;

        var previous = options._instance;
        // The new icon is stored first, so options already points at it when the old objects are
        // retired.
        options._instance = icon;

        InputIcons.RetireIcon(template, definition);
        // The previous instance is retired unless it is the live template retired just above,
        // which avoids retiring one object twice.
        if (InputIcons.IsLive(previous) && (!InputIcons.IsLive(template) || previous != template))
            InputIcons.RetireIcon(previous, definition);

        return icon;
    }
}
