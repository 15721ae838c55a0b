// Stand-in for SonsSdk (SonsSdk.Attributes.SettingsUiInclude): only the members Dortelio calls.
namespace SonsSdk.Attributes;

/// <summary>Puts a member on the mod settings page of a class in whitelist mode.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public partial class SettingsUiInclude : Attribute
{
}
