// Stand-in for SUI (SUI.SBgButtonOptions: rich text, colours by hex and upper case): only the members Dortelio calls.
using TMPro;

namespace SUI;

public partial class SBgButtonOptions
{
    public SBgButtonOptions FontColor(string hexColor) => FontColor(SUI.ColorFromString(hexColor));

    public SBgButtonOptions RichText(string text)
    {
        TextObject.richText = true;
        TextObject.text = text;
        return this;
    }

    public SBgButtonOptions UpperCase()
    {
        TextObject.fontStyle |= FontStyles.UpperCase;
        return this;
    }
}
