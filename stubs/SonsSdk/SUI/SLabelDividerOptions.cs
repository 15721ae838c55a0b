// Stand-in for SUI (SUI.SLabelDividerOptions): only the members Dortelio calls.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

/// <summary>A section divider: a label that can be clicked, e.g. to fold its section.</summary>
public partial class SLabelDividerOptions : SUiElement<SLabelDividerOptions>
{
    public SLabelDividerOptions(GameObject root) : base(root)
    {
        TextObject = root.AddComponent<TextMeshProUGUI>();
        ButtonObject = root.AddComponent<Button>();
    }

    public TextMeshProUGUI TextObject { get; }

    public Button ButtonObject { get; }

    public SLabelDividerOptions RichText(string text)
    {
        TextObject.richText = true;
        TextObject.text = text;
        return this;
    }

    public SLabelDividerOptions FontColor(string hexColor)
    {
        TextObject.color = SUI.ColorFromString(hexColor);
        return this;
    }

    public SLabelDividerOptions OnClick(Action action)
    {
        ButtonObject.onClick.AddListener(action);
        return this;
    }
}
