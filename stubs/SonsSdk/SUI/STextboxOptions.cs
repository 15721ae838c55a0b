// Stand-in for SUI (SUI.STextboxOptions): only the members Dortelio calls.
using TMPro;
using UnityEngine;

namespace SUI;

/// <summary>A labelled text box; editing it writes the text to its binding.</summary>
public partial class STextboxOptions : SUiElement<STextboxOptions, string>
{
    public STextboxOptions(GameObject root) : base(root)
    {
        TextObject = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        TextObject.transform.SetParent(root.transform, false);
        var input = new GameObject("InputField");
        input.transform.SetParent(root.transform, false);
        InputFieldObject = input.AddComponent<TMP_InputField>();
        InputFieldObject.textComponent = input.AddComponent<TextMeshProUGUI>();
        InputFieldObject.onValueChanged.AddListener((Action<string>)OnInputChanged);
    }

    public TextMeshProUGUI TextObject { get; }

    public TMP_InputField? InputFieldObject { get; }

    public STextboxOptions Text(string text)
    {
        TextObject.text = text;
        return this;
    }

    protected override void Show(string value)
    {
        base.Show(value);
        InputFieldObject!.SetTextWithoutNotify(value ?? string.Empty);
    }

    private void OnInputChanged(string value) => OnControlChanged(value);
}
