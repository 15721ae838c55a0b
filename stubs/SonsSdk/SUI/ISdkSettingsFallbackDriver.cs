// Stand-in for SUI (SUI.ISdkSettingsFallbackDriver): the members its Dortelio implementers provide.
using RedLoader;

namespace SUI;

/// <summary>The settings driver with the per-setting parts as well.</summary>
public partial interface ISdkSettingsFallbackDriver : ISdkSettingsRegistrationDriver
{
    void RefreshConfigVisibility(SettingsRegistry.SettingsConfigEntry owner);

    void CreateConfigHeader(SettingsRegistry.SettingsConfigEntry owner);

    void CreateConfigSpacing(SettingsRegistry.SettingsConfigEntry owner);

    void SetEntryCharacterLimit(SettingsRegistry.SettingsEntry owner, ConfigEntry entry, int characterLimit,
        bool disableAutoSizing);
}
