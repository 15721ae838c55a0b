// Stand-in for SUI (SUI.ISdkSettingsRegistrationDriver): the members its Dortelio implementers provide.
using RedLoader;
using UnityEngine;

namespace SUI;

public partial interface ISdkSettingsRegistrationDriver
{
    void Create(ModBase mod, object settingsObject, Type settingsType, bool changesNeedRestart, Action callback,
        SContainerOptions userContent);

    void GenerateUi(ModBase mod, object settingsObject, Type settingsType, SContainerOptions container,
        List<SettingsRegistry.SettingsConfigEntry> outConfigList);

    void CreatePanel();

    void UpdatePanel();

    bool TryOpenPanel(string id, Action<bool> onClosed);

    void ClosePanel(bool returnToOwner);

    void RevertPanel();

    bool CheckEntryForChanges(SettingsRegistry.SettingsEntry entry);

    void ParentEntry(SettingsRegistry.SettingsEntry entry, Transform parent);

    void UnparentEntry(SettingsRegistry.SettingsEntry entry);

    void RevertEntry(SettingsRegistry.SettingsEntry entry);

    void ToggleEntryCategory(SettingsRegistry.SettingsEntry entry, string identifier, bool show);

    void SaveEntry(SettingsRegistry.SettingsEntry entry);

    void InvokeEntryCallbacks(SettingsRegistry.SettingsEntry entry);
}
