// Stand-in for SUI (SUI.SettingsRegistry): only the members Dortelio calls.
using RedLoader;
using SonsSdk.Attributes;
using UnityEngine;

namespace SUI;

/// <summary>
/// The mod settings pages by mod id. The pages are built and driven by the settings driver the
/// SDK installed; an entry's operations hand over to it.
/// </summary>
public static partial class SettingsRegistry
{
    public static readonly Dictionary<string, SettingsEntry> SettingsEntries = new(StringComparer.Ordinal);

    /// <summary>The settings driver of the installed SDK lifecycle, else the host's fallback.</summary>
    public static ISdkSettingsRegistrationDriver Driver =>
        SonsSdk.SdkEvents.LifecycleDriver?.Settings ?? FallbackDriver;

    /// <summary>The host's fallback settings driver, which also places headers and spacing, shows and
    /// hides rows, and limits text input.</summary>
    public static ISdkSettingsFallbackDriver FallbackDriver =>
        RedLoader.FallbackDrivers.Create<ISdkSettingsFallbackDriver>("SettingsFallback");

    public static SettingsEntry? GetEntry(string id) =>
        id != null && SettingsEntries.TryGetValue(id, out var entry) ? entry : null;

    /// <summary>Whether a mod registered a settings page.</summary>
    public static bool HasSettings(string id) => GetEntry(id) != null;

    /// <summary>One mod's page: its container, its settings and what runs when it closes.</summary>
    public partial class SettingsEntry
    {
        public SettingsEntry(SContainerOptions container, bool changesNeedRestart, Action callback,
            List<SettingsConfigEntry> configEntries)
        {
            Container = container;
            ChangesNeedRestart = changesNeedRestart;
            Callback = callback;
            ConfigEntries = configEntries;
        }

        public SContainerOptions Container { get; }

        public bool ChangesNeedRestart { get; }

        public Action Callback { get; }

        public List<SettingsConfigEntry> ConfigEntries { get; }

        /// <summary>The settings class's own OnSettingsUiClosed, when it has one.</summary>
        public Action? ConfigClassCallback { get; set; }

        /// <summary>Content the mod built itself, shown under its settings.</summary>
        public SContainerOptions? UserContentContainer { get; set; }

        /// <summary>The category dividers and whether each category is shown.</summary>
        public Dictionary<string, (SLabelDividerOptions divider, bool show)>? _dividers;

        public void ParentTo(Transform parent) => Driver.ParentEntry(this, parent);

        public void Unparent() => Driver.UnparentEntry(this);

        public void Save() => Driver.SaveEntry(this);

        public void InvokeCallbacks() => Driver.InvokeEntryCallbacks(this);

        public bool CheckForChanges() => Driver.CheckEntryForChanges(this);

        public void RevertSettings() => Driver.RevertEntry(this);

        public void ToggleCategory(string identifier, bool show) => Driver.ToggleEntryCategory(this, identifier, show);

        /// <summary>The control shown for a config entry, or null when the page has none for it.</summary>
        public SUiElement? GetWrappedElementForEntry(ConfigEntry entry) =>
            ConfigEntries.FirstOrDefault(config => ReferenceEquals(config.ConfigEntry, entry))?.WrappedElement;
    }

    /// <summary>
    /// One setting on a page: its config entry, its row, the control in the row, and the header and
    /// spacing declared on its member, which are placed above the row when the entry is made.
    /// </summary>
    public partial class SettingsConfigEntry
    {
        private bool _shouldBeVisible = true;

        public SettingsConfigEntry(ConfigEntry configEntry, SUiElement uiElement, SUiElement wrappedElement,
            SettingsUiHeader? headerInfo, SettingsUiSpacing? spacingInfo)
        {
            ConfigEntry = configEntry;
            UiElement = uiElement;
            WrappedElement = wrappedElement;
            HeaderInfo = headerInfo;
            SpacingInfo = spacingInfo;
            FallbackDriver.CreateConfigSpacing(this);
            FallbackDriver.CreateConfigHeader(this);
        }

        public ConfigEntry ConfigEntry { get; }

        public SUiElement UiElement { get; }

        public SUiElement WrappedElement { get; }

        public SettingsUiHeader? HeaderInfo { get; }

        public SettingsUiSpacing? SpacingInfo { get; }

        /// <summary>The setting's config category, which its divider on the page is named after.</summary>
        public string CategoryName => ConfigEntry.Category?.DisplayName ?? string.Empty;

        /// <summary>The header and spacing elements placed above the row.</summary>
        public List<SUiElement> HeaderElements { get; } = new();

        /// <summary>Whether the row's category is unfolded; setting it shows or hides the row.</summary>
        public bool ShouldBeVisible
        {
            get => _shouldBeVisible;
            set
            {
                _shouldBeVisible = value;
                RefreshVisibility();
            }
        }

        public void RefreshVisibility() => FallbackDriver.RefreshConfigVisibility(this);
    }
}
