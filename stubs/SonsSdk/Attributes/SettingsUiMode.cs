// Stand-in for SonsSdk (SonsSdk.Attributes.SettingsUiMode): only the members Dortelio calls.
namespace SonsSdk.Attributes;

/// <summary>Whether a settings class shows every member but the ignored ones, or only the included ones.</summary>
[AttributeUsage(AttributeTargets.Class)]
public partial class SettingsUiMode : Attribute
{
    public enum ESettingsUiMode
    {
        Blacklist,
        Whitelist
    }

    public SettingsUiMode(ESettingsUiMode mode)
    {
        Mode = mode;
    }

    public ESettingsUiMode Mode { get; }
}
