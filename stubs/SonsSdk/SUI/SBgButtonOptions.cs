// Stand-in for SUI (SUI.SBgButtonOptions): only the members Dortelio calls.
using TMPro;
using UnityEngine;

namespace SUI;

/// <summary>
/// A button with a background. Click runs the actions given to Notify, in order.
/// </summary>
public partial class SBgButtonOptions : SUiElement<SBgButtonOptions>
{
    private readonly List<Action<SBgButtonOptions>> _actions = new();

    public SBgButtonOptions(GameObject root) : base(root)
    {
        TextObject = root.AddComponent<TextMeshProUGUI>();
    }

    public TextMeshProUGUI TextObject { get; }

    public Color BackgroundColor { get; private set; }

    public SBgButtonOptions Text(string text)
    {
        TextObject.text = text;
        return this;
    }

    public SBgButtonOptions FontSize(int size)
    {
        TextObject.fontSize = size;
        return this;
    }

    public SBgButtonOptions FontColor(Color color)
    {
        TextObject.color = color;
        return this;
    }

    public SBgButtonOptions Color(Color color)
    {
        BackgroundColor = color;
        return this;
    }

    public SBgButtonOptions Notify(Action action)
    {
        _actions.Add(_ => action());
        return this;
    }

    public SBgButtonOptions Notify(Action<SBgButtonOptions> action)
    {
        _actions.Add(action);
        return this;
    }

    /// <summary>What a click on the button does.</summary>
    public void Click()
    {
        foreach (var action in _actions.ToArray())
            action(this);
    }
}
