// Stand-in for UnityEngine.IMGUIModule (UnityEngine.GUISkin): the default styles of the controls.
namespace UnityEngine;

public sealed partial class GUISkin : ScriptableObject
{
    public GUISkin(IntPtr pointer) : base(pointer)
    {
    }

    public GUISkin()
    {
    }

    public Font? font { get; set; }
    public GUIStyle box { get; set; } = new() { name = "box" };
    public GUIStyle label { get; set; } = new() { name = "label" };
    public GUIStyle button { get; set; } = new() { name = "button", alignment = TextAnchor.MiddleCenter };
    public GUIStyle toggle { get; set; } = new() { name = "toggle" };
    public GUIStyle textField { get; set; } = new() { name = "textfield" };
    public GUIStyle textArea { get; set; } = new() { name = "textarea", wordWrap = true };
    public GUIStyle window { get; set; } = new() { name = "window" };
    public GUIStyle scrollView { get; set; } = new() { name = "scrollview" };
    public GUIStyle horizontalScrollbar { get; set; } = new() { name = "horizontalscrollbar" };
    public GUIStyle verticalScrollbar { get; set; } = new() { name = "verticalscrollbar" };
    public GUIStyle horizontalSlider { get; set; } = new() { name = "horizontalslider" };
    public GUIStyle verticalSlider { get; set; } = new() { name = "verticalslider" };
    public GUIStyle[] customStyles { get; set; } = System.Array.Empty<GUIStyle>();

    /// <summary>
    /// An unknown name gives a new style with that name here; Unity warns and returns
    /// GUIStyle.none.
    /// </summary>
    public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle { name = styleName };

    public GUIStyle? FindStyle(string styleName) =>
        new[] { box, label, button, toggle, textField, textArea, window, scrollView }.Concat(customStyles)
            .FirstOrDefault(s => string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));
}
