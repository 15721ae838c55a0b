// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeEventDebuggerState): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>The restored fields of the UI event debugger, kept beside the native debugger object.</summary>
public static partial class NativeEventDebuggerState
{
    private static readonly NativeStateTable State = new();

    public static Il2CppObjectBase? GetPanel(Il2CppObjectBase owner) => State.Get<Il2CppObjectBase>(owner, "panel");

    public static void SetPanel(Il2CppObjectBase owner, Il2CppObjectBase? value) => State.Set(owner, "panel", value);

    public static bool GetIsReplaying(Il2CppObjectBase owner) => State.Get<bool>(owner, "isReplaying");

    public static void SetIsReplaying(Il2CppObjectBase owner, bool value) => State.Set(owner, "isReplaying", value);

    public static float GetPlaybackSpeed(Il2CppObjectBase owner) => State.Get<float>(owner, "playbackSpeed");

    public static void SetPlaybackSpeed(Il2CppObjectBase owner, float value) => State.Set(owner, "playbackSpeed", value);

    public static bool GetIsPlaybackPaused(Il2CppObjectBase owner) => State.Get<bool>(owner, "isPlaybackPaused");

    public static void SetIsPlaybackPaused(Il2CppObjectBase owner, bool value) => State.Set(owner, "isPlaybackPaused", value);

    /// <summary>One of the seven per-panel collections, by index 0 to 6.</summary>
    public static Il2CppObjectBase? GetCollection(Il2CppObjectBase owner, int index) => State.Get<Il2CppObjectBase>(owner, "collection", index);

    public static void SetCollection(Il2CppObjectBase owner, Il2CppObjectBase? value, int index) => State.Set(owner, "collection", value, index);

    public static bool GetLog(Il2CppObjectBase owner) => State.Get<bool>(owner, "log");

    public static void SetLog(Il2CppObjectBase owner, bool value) => State.Set(owner, "log", value);

    public static bool GetSuspended(Il2CppObjectBase owner) => State.Get<bool>(owner, "suspended");

    public static void SetSuspended(Il2CppObjectBase owner, bool value) => State.Set(owner, "suspended", value);
}
