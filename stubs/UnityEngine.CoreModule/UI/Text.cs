// Stand-in for UnityEngine.UI (UnityEngine.UI.Text): legacy UI text.
namespace UnityEngine.UI;

public partial class Text : MaskableGraphic
{
    public Text(IntPtr pointer) : base(pointer)
    {
    }

    public Text()
    {
    }

    public virtual string text { get; set; } = string.Empty;
    public Font? font { get; set; }
    public int fontSize { get; set; } = 14;
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool richText { get; set; } = true;
    public bool supportRichText { get => richText; set => richText = value; }
    public bool resizeTextForBestFit { get; set; }
    public int resizeTextMinSize { get; set; } = 10;
    public int resizeTextMaxSize { get; set; } = 40;
    public float lineSpacing { get; set; } = 1f;
    public HorizontalWrapMode horizontalOverflow { get; set; }
    public VerticalWrapMode verticalOverflow { get; set; }
    public bool alignByGeometry { get; set; }
    /// <summary>
    /// Estimated from length and size; Unity measures the font's glyphs.
    /// </summary>
    public float preferredWidth => text.Length * fontSize * 0.5f;
    public float preferredHeight => fontSize * lineSpacing * (1 + text.Count(c => c == '\n'));
}
