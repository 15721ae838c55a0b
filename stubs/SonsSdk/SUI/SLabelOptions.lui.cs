// Stand-in for SUI (SUI.SLabelOptions: fonts, colours by hex, alignment, wrapping and the bound text): only the members Dortelio calls.
using TMPro;

namespace SUI;

public partial class SLabelOptions
{
    public SUI.EFont FontKind { get; private set; }

    /// <summary>A bound label shows the observable's text.</summary>
    protected override void Show(string value)
    {
        base.Show(value);
        TextObject.text = value ?? string.Empty;
    }

    public SLabelOptions FontColor(string hexColor) => FontColor(SUI.ColorFromString(hexColor));

    public SLabelOptions Font(SUI.EFont font)
    {
        FontKind = font;
        return this;
    }

    public SLabelOptions Alignment(TextAlignmentOptions alignment)
    {
        TextObject.alignment = alignment;
        return this;
    }

    public SLabelOptions Wrap(bool wrap)
    {
        TextObject.enableWordWrapping = wrap;
        return this;
    }

    public SLabelOptions FontAutoSize(bool autoSize)
    {
        TextObject.enableAutoSizing = autoSize;
        return this;
    }

    public SLabelOptions UpperCase()
    {
        TextObject.fontStyle |= FontStyles.UpperCase;
        return this;
    }

    public SLabelOptions RichText(string text)
    {
        TextObject.richText = true;
        TextObject.text = text;
        return this;
    }
}
