// Stand-in for SUI (SUI.SToggleOptions): only the members Dortelio calls.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

/// <summary>A labelled on/off switch; flipping it writes the value to its binding.</summary>
public partial class SToggleOptions : SUiElement<SToggleOptions, bool>
{
    public SToggleOptions(GameObject root) : base(root)
    {
        ToggleObject = root.AddComponent<Toggle>();
        TextObject = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        TextObject.transform.SetParent(root.transform, false);
        ToggleObject.onValueChanged.AddListener((Action<bool>)OnToggleChanged);
    }

    public Toggle ToggleObject { get; }

    public TextMeshProUGUI TextObject { get; }

    public SToggleOptions Text(string text)
    {
        TextObject.text = text;
        return this;
    }

    protected override void Show(bool value)
    {
        base.Show(value);
        ToggleObject.SetIsOnWithoutNotify(value);
    }

    private void OnToggleChanged(bool value) => OnControlChanged(value);
}
