// Stand-in for UnityEngine.IMGUIModule (UnityEngine.GUILayout): auto-layout immediate-mode controls (see GUI: clicks and typing come from the host).
namespace UnityEngine;

public partial class GUILayout
{
    public static GUILayoutOption Width(float width) => new("Width", width);
    public static GUILayoutOption Height(float height) => new("Height", height);
    public static GUILayoutOption MinWidth(float minWidth) => new("MinWidth", minWidth);
    public static GUILayoutOption MinHeight(float minHeight) => new("MinHeight", minHeight);
    public static GUILayoutOption MaxWidth(float maxWidth) => new("MaxWidth", maxWidth);
    public static GUILayoutOption MaxHeight(float maxHeight) => new("MaxHeight", maxHeight);
    public static GUILayoutOption ExpandWidth(bool expand) => new("ExpandWidth", expand);
    public static GUILayoutOption ExpandHeight(bool expand) => new("ExpandHeight", expand);

    public static void Label(string? text, params GUILayoutOption[] options)
    {
    }

    public static void Label(string? text, GUIStyle style, params GUILayoutOption[] options)
    {
    }

    public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
    {
    }

    public static void Box(string? text, params GUILayoutOption[] options)
    {
    }

    public static void Box(string? text, GUIStyle style, params GUILayoutOption[] options)
    {
    }

    public static bool Button(string? text, params GUILayoutOption[] options) => GUI.TakeClick(text);

    public static bool Button(string? text, GUIStyle style, params GUILayoutOption[] options) => GUI.TakeClick(text);

    public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.TakeClick(content.text);

    public static bool Toggle(bool value, string? text, params GUILayoutOption[] options) => GUI.TakeClick(text) ? !value : value;

    public static bool Toggle(bool value, string? text, GUIStyle style, params GUILayoutOption[] options) => GUI.TakeClick(text) ? !value : value;

    public static string TextField(string? text, params GUILayoutOption[] options) => GUI.TakeTyping(text, -1);

    public static string TextField(string? text, int maxLength, params GUILayoutOption[] options) => GUI.TakeTyping(text, maxLength);

    public static string TextField(string? text, GUIStyle style, params GUILayoutOption[] options) => GUI.TakeTyping(text, -1);

    public static string TextField(string? text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.TakeTyping(text, maxLength);

    public static string TextArea(string? text, params GUILayoutOption[] options) => GUI.TakeTyping(text, -1);

    public static string TextArea(string? text, GUIStyle style, params GUILayoutOption[] options) => GUI.TakeTyping(text, -1);

    public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;

    public static void Space(float pixels)
    {
    }

    public static void FlexibleSpace()
    {
    }

    public static void BeginHorizontal(params GUILayoutOption[] options)
    {
    }

    public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
    {
    }

    public static void EndHorizontal()
    {
    }

    public static void BeginVertical(params GUILayoutOption[] options)
    {
    }

    public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
    {
    }

    public static void EndVertical()
    {
    }

    public static void BeginArea(Rect screenRect)
    {
    }

    public static void BeginArea(Rect screenRect, GUIStyle style)
    {
    }

    public static void EndArea()
    {
    }

    public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

    public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;

    public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;

    public static void EndScrollView()
    {
    }
}
