// Stand-in for SUI (SUI.SOptionsOptions): only the members Dortelio calls.
using TMPro;
using UnityEngine;

namespace SUI;

/// <summary>A labelled choice among fixed strings; picking one writes it to the binding.</summary>
public partial class SOptionsOptions : SUiElement<SOptionsOptions, string>
{
    public SOptionsOptions(GameObject root) : base(root)
    {
        TextObject = root.AddComponent<TextMeshProUGUI>();
    }

    public TextMeshProUGUI TextObject { get; }

    public IReadOnlyList<string> Choices { get; private set; } = Array.Empty<string>();

    public SOptionsOptions Text(string text)
    {
        TextObject.text = text;
        return this;
    }

    public SOptionsOptions Options(params string[] options)
    {
        Choices = options ?? Array.Empty<string>();
        return this;
    }

    /// <summary>What picking the option at this index does; an index outside the list picks nothing.</summary>
    public void Pick(int index)
    {
        if (index >= 0 && index < Choices.Count)
            OnControlChanged(Choices[index]);
    }
}
