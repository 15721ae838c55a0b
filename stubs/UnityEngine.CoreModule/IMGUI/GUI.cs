// Stand-in for UnityEngine.IMGUIModule (UnityEngine.GUI): immediate-mode controls. Nothing is drawn; a button reports a click the host queued for its text, a text field returns its text (or the host's typed value).
namespace UnityEngine;

public partial class GUI
{
    private static readonly Queue<string> Clicks = new();
    private static readonly Dictionary<string, string> Typed = new();
    private static GUISkin? _skin;

    public static GUISkin skin
    {
        get => _skin ??= new GUISkin();
        set => _skin = value;
    }

    public static bool enabled { get; set; } = true;
    public static bool changed { get; set; }
    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static Color contentColor { get; set; } = Color.white;
    public static int depth { get; set; }
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static string tooltip { get; set; } = string.Empty;

    /// <summary>Makes the next button drawn with this text report a click (the host's stand-in for the mouse).</summary>
    public static void QueueClick(string buttonText)
    {
        lock (Clicks) Clicks.Enqueue(buttonText);
    }

    /// <summary>Makes the next text field drawn with this text return the typed value instead.</summary>
    public static void QueueTyping(string currentText, string typed)
    {
        lock (Clicks) Typed[currentText] = typed;
    }

    internal static bool TakeClick(string? text)
    {
        lock (Clicks)
        {
            if (!enabled || text == null || Clicks.Count == 0 || Clicks.Peek() != text) return false;
            Clicks.Dequeue();
            changed = true;
            return true;
        }
    }

    internal static string TakeTyping(string? text, int maxLength)
    {
        text ??= string.Empty;
        lock (Clicks)
        {
            if (!enabled || !Typed.Remove(text, out var typed)) return text;
            changed = true;
            return maxLength > 0 && typed.Length > maxLength ? typed[..maxLength] : typed;
        }
    }

    public static void Label(Rect position, string? text)
    {
    }

    public static void Label(Rect position, string? text, GUIStyle style)
    {
    }

    public static void Label(Rect position, GUIContent content, GUIStyle style)
    {
    }

    public static void Box(Rect position, string? text)
    {
    }

    public static void Box(Rect position, string? text, GUIStyle style)
    {
    }

    public static void Box(Rect position, GUIContent content, GUIStyle style)
    {
    }

    public static bool Button(Rect position, string? text) => TakeClick(text);

    public static bool Button(Rect position, string? text, GUIStyle style) => TakeClick(text);

    public static bool Button(Rect position, GUIContent content, GUIStyle style) => TakeClick(content.text);

    public static bool Toggle(Rect position, bool value, string? text) => TakeClick(text) ? !value : value;

    public static bool Toggle(Rect position, bool value, string? text, GUIStyle style) => TakeClick(text) ? !value : value;

    public static string TextField(Rect position, string? text) => TakeTyping(text, -1);

    public static string TextField(Rect position, string? text, int maxLength) => TakeTyping(text, maxLength);

    public static string TextField(Rect position, string? text, GUIStyle style) => TakeTyping(text, -1);

    public static string TextField(Rect position, string? text, int maxLength, GUIStyle style) => TakeTyping(text, maxLength);

    public static string TextArea(Rect position, string? text) => TakeTyping(text, -1);

    public static string TextArea(Rect position, string? text, GUIStyle style) => TakeTyping(text, -1);

    public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;

    public static void DrawTexture(Rect position, Texture? image)
    {
    }

    public static void DrawTexture(Rect position, Texture? image, ScaleMode scaleMode)
    {
    }

    public static void DrawTexture(Rect position, Texture? image, ScaleMode scaleMode, bool alphaBlend)
    {
    }

    /// <summary>
    /// Stores the name's hash as the focused control; Unity focuses the control that
    /// SetNextControlName gave this name.
    /// </summary>
    public static void FocusControl(string name) => GUIUtility.keyboardControl = name.GetHashCode();

    public static void SetNextControlName(string name)
    {
    }

    /// <summary>
    /// Always empty because names are never recorded; Unity returns the focused control's name.
    /// </summary>
    public static string GetNameOfFocusedControl() => string.Empty;

    public static void BeginGroup(Rect position)
    {
    }

    public static void EndGroup()
    {
    }

    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;

    public static void EndScrollView()
    {
    }

    public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
    {
        func.Invoke(id);
        return clientRect;
    }

    public static void DragWindow()
    {
    }

    public static void DragWindow(Rect position)
    {
    }

    /// <summary>A window body (the interop's delegate class).</summary>
    public partial class WindowFunction : Il2CppSystem.MulticastDelegate
    {
        public WindowFunction(IntPtr pointer) : base(pointer)
        {
        }

        protected WindowFunction()
        {
        }

        public void Invoke(int id) => InvokeManaged(id);

        public static implicit operator WindowFunction(System.Action<int>? managed) => managed == null ? null! : Wrap<WindowFunction>(managed);
    }
}
