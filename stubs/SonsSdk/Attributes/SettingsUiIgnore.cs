// Stand-in for SonsSdk (SonsSdk.Attributes.SettingsUiIgnore): only the members Dortelio calls.
namespace SonsSdk.Attributes;

/// <summary>Leaves a member off the mod settings page.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public partial class SettingsUiIgnore : Attribute
{
}
