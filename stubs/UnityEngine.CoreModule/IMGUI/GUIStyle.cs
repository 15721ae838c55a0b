// Stand-in for UnityEngine.IMGUIModule (UnityEngine.GUIStyle): how an immediate-mode control looks.
namespace UnityEngine;

public partial class GUIStyle : Il2CppSystem.Object
{
    public GUIStyle(IntPtr pointer) : base(pointer)
    {
    }

    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other)
    {
        name = other.name;
        font = other.font;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        wordWrap = other.wordWrap;
        richText = other.richText;
        clipping = other.clipping;
        fixedWidth = other.fixedWidth;
        fixedHeight = other.fixedHeight;
        stretchWidth = other.stretchWidth;
        stretchHeight = other.stretchHeight;
        contentOffset = other.contentOffset;
        normal = other.normal.Copy();
        hover = other.hover.Copy();
        active = other.active.Copy();
        focused = other.focused.Copy();
        onNormal = other.onNormal.Copy();
        onHover = other.onHover.Copy();
        onActive = other.onActive.Copy();
        onFocused = other.onFocused.Copy();
        padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
    }

    public static GUIStyle none => new() { name = "none" };

    public string name { get; set; } = string.Empty;
    public Font? font { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; } = true;
    public TextClipping clipping { get; set; }
    public float fixedWidth { get; set; }
    public float fixedHeight { get; set; }
    public bool stretchWidth { get; set; } = true;
    public bool stretchHeight { get; set; }
    public Vector2 contentOffset { get; set; }
    public GUIStyleState normal { get; set; } = new();
    public GUIStyleState hover { get; set; } = new();
    public GUIStyleState active { get; set; } = new();
    public GUIStyleState focused { get; set; } = new();
    public GUIStyleState onNormal { get; set; } = new();
    public GUIStyleState onHover { get; set; } = new();
    public GUIStyleState onActive { get; set; } = new();
    public GUIStyleState onFocused { get; set; } = new();
    public RectOffset padding { get; set; } = new();
    public RectOffset margin { get; set; } = new();
    public RectOffset border { get; set; } = new();
    public RectOffset overflow { get; set; } = new();
    /// <summary>
    /// 1.2 times fontSize (13 if unset); Unity takes line height from the font instead.
    /// </summary>
    public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;

    /// <summary>A rough text size: half the font size per character, one line per newline.</summary>
    public Vector2 CalcSize(GUIContent content)
    {
        var lines = (content.text ?? string.Empty).Split('\n');
        var size = fontSize > 0 ? fontSize : 13;
        return new Vector2(lines.Max(l => l.Length) * size * 0.5f + padding.horizontal, lines.Length * lineHeight + padding.vertical);
    }

    public float CalcHeight(GUIContent content, float width)
    {
        var size = CalcSize(content);
        // Splits by width alone, not at word breaks as Unity does: 250 over width 100 is three
        // lines.
        return wordWrap && width > 0f ? MathF.Ceiling(size.x / width) * lineHeight + padding.vertical : size.y;
    }

    public static implicit operator GUIStyle(string str) => new() { name = str };
}
