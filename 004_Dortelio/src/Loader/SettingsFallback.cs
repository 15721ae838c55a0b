/*
 * Implements SUI's settings fallback and settings registration interfaces, mostly by forwarding
 * each call to SettingsRegistration.Instance. The single shared instance does a few steps itself.
 * It shows or hides an entry's control together with its header and spacing elements, builds those
 * header and spacing elements, and applies a character limit to a text box. Header and spacing
 * elements both go into the entry's HeaderElements list, which RefreshConfigVisibility walks, so
 * they follow the entry's visibility. If either builder throws, it removes its element again and
 * rethrows.
 */
using System;
using System.Collections.Generic;
using RedLoader;
using SonsSdk;
using SUI;
using static SUI.SettingsRegistry;
using UnityEngine;
using TMPro;

namespace Dortelio.Loader;

internal sealed class SettingsFallback : SUI.ISdkSettingsFallbackDriver, SUI.ISdkSettingsRegistrationDriver
{
    private static readonly SettingsFallback Driver = new();

    internal static SUI.ISdkSettingsFallbackDriver Create() => Driver;

    /// <summary>
    /// An instance method with the same name as the static factory but its own parameter list; it
    /// implements the registration interface's Create and delegates.
    /// </summary>
    public void Create(ModBase mod, object settingsObject, Type settingsType, bool changesNeedRestart, Action callback, SContainerOptions userContent)
    {
        SettingsRegistration.Instance.Create(mod, settingsObject, settingsType, changesNeedRestart, callback, userContent);
    }

    public void GenerateUi(ModBase mod, object settingsObject, Type settingsType, SContainerOptions container, List<SettingsConfigEntry> outConfigList)
    {
        SettingsRegistration.Instance.GenerateUi(mod, settingsObject, settingsType, container, outConfigList);
    }

    public void RefreshConfigVisibility(SettingsConfigEntry owner)
    {
        // A keybind control that is being hidden has any pending rebind cancelled first, so a
        // capture does not continue on an invisible control.
        if (!owner.ShouldBeVisible)
        {
            if (owner.WrappedElement is SKeybindOptions keybind)
            {
                keybind.CancelRebind();
            }
        }

        // Visibility is applied both to the control and to each element added by
        // CreateConfigHeader and CreateConfigSpacing.
        owner.UiElement.Root.SetActive(owner.ShouldBeVisible);
        foreach (var header in owner.HeaderElements)
        {
            header.Root.SetActive(owner.ShouldBeVisible);
        }
    }

    public void CreateConfigHeader(SettingsConfigEntry owner)
    {
        if (owner.HeaderInfo is null)
        {
            return;
        }

        var header = SUI.SUI.SLabel;
        // The label is created before the try so that the catch can remove it if parenting or
        // styling throws.
        try
        {
            header.SetParent(owner.UiElement.RectTransform.parent);
            header
                .Text(owner.HeaderInfo.Text)
                .Alignment(owner.HeaderInfo.Alignment)
                .Wrap(true)
                .PHeight(50);

            // When no color is set, a fixed hex color string is used as the default.
            if (owner.HeaderInfo.LightFont)
            {
                header.Font(SUI.SUI.EFont.Light);
            }

            if (owner.HeaderInfo.Color.HasValue)
            {
                header.FontColor(owner.HeaderInfo.Color.Value);
            }
            else
            {
                header.FontColor("#ea2f4e25");
            }

            // Setting the new label to the entry's sibling index places it directly above the
            // entry. For example, with the entry at index 3 and the label appended at 7, the label
            // moves to 3 and the entry shifts to 4.
            header.RectTransform.SetSiblingIndex(owner.UiElement.RectTransform.GetSiblingIndex());
            header.Root.SetActive(owner.ShouldBeVisible);
            owner.HeaderElements.Add(header);
        }
        catch
        {
            // The label's Remove is passed as a callback to SettingsRegistration.CleanupSettings,
            // and the original exception is then rethrown.
            SettingsRegistration.CleanupSettings(header.Remove);
            throw;
        }
    }

    public void CreateConfigSpacing(SettingsConfigEntry owner)
    {
        if (owner.SpacingInfo is null)
        {
            return;
        }

        var spacing = SUI.SUI.SContainer;
        try
        {
            spacing.SetParent(owner.UiElement.RectTransform.parent);
            spacing.PHeight(owner.SpacingInfo.Spacing);

            // This uses the same ordering as the header. If the header was added first, the spacer
            // takes the entry's index and ends up between the header and the entry.
            spacing.RectTransform.SetSiblingIndex(owner.UiElement.RectTransform.GetSiblingIndex());
            spacing.Root.SetActive(owner.ShouldBeVisible);
            // The spacer is stored in HeaderElements too, so RefreshConfigVisibility shows and
            // hides it along with the header.
            owner.HeaderElements.Add(spacing);
        }
        catch
        {
            SettingsRegistration.CleanupSettings(spacing.Remove);
            throw;
        }
    }

    public bool CheckEntryForChanges(SettingsEntry owner)
    {
        return SettingsRegistration.Instance.CheckEntryForChanges(owner);
    }

    public void ParentEntry(SettingsEntry owner, Transform parent)
    {
        SettingsRegistration.Instance.ParentEntry(owner, parent);
    }

    public void UnparentEntry(SettingsEntry owner)
    {
        SettingsRegistration.Instance.UnparentEntry(owner);
    }

    public void RevertEntry(SettingsEntry owner)
    {
        SettingsRegistration.Instance.RevertEntry(owner);
    }

    public void ToggleEntryCategory(SettingsEntry owner, string identifier, bool show)
    {
        SettingsRegistration.Instance.ToggleEntryCategory(owner, identifier, show);
    }

    public void SaveEntry(SettingsEntry owner)
    {
        SettingsRegistration.Instance.SaveEntry(owner);
    }

    public void InvokeEntryCallbacks(SettingsEntry owner)
    {
        SettingsRegistration.Instance.InvokeEntryCallbacks(owner);
    }

    public void SetEntryCharacterLimit(SettingsEntry owner, ConfigEntry entry, int characterLimit, bool disableAutoSizing)
    {
        // Throws ArgumentException before changing anything when the entry's control is not a text
        // box or has no input field.
        if (owner.GetWrappedElementForEntry(entry) is not STextboxOptions textbox || textbox.InputFieldObject == null)
        {
            throw new ArgumentException("Config entry has no text input field.", nameof(entry));
        }

        TMP_InputField inputField = textbox.InputFieldObject;
        inputField.characterLimit = characterLimit;
        // Turning auto-sizing off fixes the text at 18 points, so long input is not shrunk to fit
        // the field.
        if (disableAutoSizing)
        {
            inputField.textComponent.enableAutoSizing = false;
            inputField.textComponent.fontSize = 18f;
        }
    }

    public void CreatePanel()
    {
        SettingsRegistration.Instance.CreatePanel();
    }

    public void UpdatePanel()
    {
        SettingsRegistration.Instance.UpdatePanel();
    }

    public bool TryOpenPanel(string id, Action<bool> onClosed)
    {
        return SettingsRegistration.Instance.TryOpenPanel(id, onClosed);
    }

    public void ClosePanel(bool returnToOwner)
    {
        SettingsRegistration.Instance.ClosePanel(returnToOwner);
    }

    public void RevertPanel()
    {
        SettingsRegistration.Instance.RevertPanel();
    }
}
