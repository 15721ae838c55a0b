// Stand-in for SonsSdk (SonsSdk.Attributes.SettingsUiSpacing): only the members Dortelio calls.
namespace SonsSdk.Attributes;

/// <summary>Empty space above a setting on the mod settings page.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public partial class SettingsUiSpacing : Attribute
{
    public SettingsUiSpacing(float spacing)
    {
        Spacing = spacing;
    }

    public float Spacing { get; }
}
