// Stand-in for UnityEngine.IMGUIModule (UnityEngine.GUILayoutUtility): layout rectangles (no layout pass here).
namespace UnityEngine;

public partial class GUILayoutUtility
{
    public static Rect GetRect(float width, float height) => new(0f, 0f, width, height);

    public static Rect GetRect(float width, float height, GUIStyle style) => new(0f, 0f, width, height);

    public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new(0f, 0f, width, height);

    public static Rect GetLastRect() => default;
}
