// Stand-in for SUI (SUI.SLabelOptions): only the members Dortelio calls.
using TMPro;
using UnityEngine;

namespace SUI;

public partial class SLabelOptions : SUiElement<SLabelOptions, string>
{
    public SLabelOptions(GameObject root) : base(root)
    {
        TextObject = root.AddComponent<TextMeshProUGUI>();
    }

    public TextMeshProUGUI TextObject { get; }

    public SLabelOptions Text(string text)
    {
        TextObject.text = text;
        return this;
    }

    public SLabelOptions FontSize(int size)
    {
        TextObject.fontSize = size;
        return this;
    }

    public SLabelOptions FontColor(Color color)
    {
        TextObject.color = color;
        return this;
    }

    public SLabelOptions FontSpacing(float spacing)
    {
        TextObject.characterSpacing = spacing;
        return this;
    }
}
