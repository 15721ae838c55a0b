// Stand-in for UnityEngine.InputLegacyModule (UnityEngine.Input): key, mouse and axis state the host sets each frame.
namespace UnityEngine;

public partial class Input
{
    private static readonly HashSet<KeyCode> Held = new();
    private static readonly Dictionary<KeyCode, (int Frame, bool Down)> Changes = new();
    private static readonly Dictionary<string, float> Axes = new();

    public static Vector3 mousePosition { get; set; }

    public static Vector2 mouseScrollDelta { get; set; }

    public static bool mousePresent { get; set; } = true;

    public static string inputString { get; set; } = string.Empty;

    public static bool anyKey
    {
        get
        {
            lock (Held) return Held.Count > 0;
        }
    }

    public static bool anyKeyDown
    {
        get
        {
            lock (Held) return Changes.Values.Any(c => c.Down && c.Frame == Time.frameCount);
        }
    }

    /// <summary>Presses or releases a key in the current frame (the host's stand-in for the keyboard and mouse).</summary>
    public static void SetKey(KeyCode key, bool down)
    {
        lock (Held)
        {
            if (down ? !Held.Add(key) : !Held.Remove(key)) return;
            Changes[key] = (Time.frameCount, down);
        }
    }

    /// <summary>Sets an axis value the game reads through GetAxis.</summary>
    public static void SetAxis(string axisName, float value)
    {
        lock (Held) Axes[axisName] = value;
    }

    public static bool GetKey(KeyCode key)
    {
        lock (Held) return Held.Contains(key);
    }

    public static bool GetKeyDown(KeyCode key)
    {
        lock (Held) return Changes.TryGetValue(key, out var c) && c.Down && c.Frame == Time.frameCount;
    }

    public static bool GetKeyUp(KeyCode key)
    {
        lock (Held) return Changes.TryGetValue(key, out var c) && !c.Down && c.Frame == Time.frameCount;
    }

    public static bool GetKey(string name) => Enum.TryParse<KeyCode>(name, true, out var key) && GetKey(key);

    public static bool GetKeyDown(string name) => Enum.TryParse<KeyCode>(name, true, out var key) && GetKeyDown(key);

    public static bool GetKeyUp(string name) => Enum.TryParse<KeyCode>(name, true, out var key) && GetKeyUp(key);

    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

    public static float GetAxis(string axisName)
    {
        // An unset axis reads 0 here; Unity throws for an undefined axis.
        lock (Held) return Axes.TryGetValue(axisName, out var v) ? v : 0f;
    }

    public static float GetAxisRaw(string axisName) => GetAxis(axisName);

    public static bool GetButton(string buttonName) => GetAxis(buttonName) != 0f;

    /// <summary>
    /// Always false, unlike Unity, which reports the button's press frame.
    /// </summary>
    public static bool GetButtonDown(string buttonName) => false;
}
