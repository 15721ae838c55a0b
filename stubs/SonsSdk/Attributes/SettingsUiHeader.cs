// Stand-in for SonsSdk (SonsSdk.Attributes.SettingsUiHeader): only the members Dortelio calls.
using TMPro;
using UnityEngine;

namespace SonsSdk.Attributes;

/// <summary>A heading shown above a setting on the mod settings page.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public partial class SettingsUiHeader : Attribute
{
    public SettingsUiHeader(string text, TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft,
        bool lightFont = false)
    {
        Text = text;
        Alignment = alignment;
        LightFont = lightFont;
    }

    public string Text { get; }

    public TextAlignmentOptions Alignment { get; }

    public bool LightFont { get; }

    /// <summary>Null keeps the page's heading colour.</summary>
    public Color? Color { get; set; }
}
