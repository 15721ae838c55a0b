using Dortelio.Loader;
using RedLoader;
using SonsSdk.Attributes;
using SUI;
using UnityEngine;

namespace Dortelio.Tests.LoaderUi;

// A RedLoader mod's settings page: one control per config member, kept in step with the config
// both ways, with folding categories.
[Collection(ProcessCollection.Name)]
public sealed class SettingsPageTests
{
    /// <summary>
    /// Only the four shown ConfigEntry fields get rows. Hidden is left out by SettingsUiIgnore, and
    /// NotASetting is not a config entry.
    /// </summary>
    private sealed class ModSettings
    {
        public readonly ConfigEntry<float> Volume = Entry(0.5f, "Volume", "Audio");
        public readonly ConfigEntry<int> Count = Entry(2, "Count", "Audio");
        public readonly ConfigEntry<bool> Enabled = Entry(true, "Enabled", "General");
        public readonly ConfigEntry<string> Mode = Entry("fast", "Mode", "General", "fast", "slow");

        [SettingsUiIgnore]
        public readonly ConfigEntry<bool> Hidden = Entry(false, "Hidden", "General");

        public readonly string NotASetting = "ignored";
    }

    [Fact]
    public void EachConfigMemberGetsItsControlShowingTheConfigValue()
    {
        var settings = new ModSettings();

        List<SettingsRegistry.SettingsConfigEntry> rows = Generate(settings, out _);

        // Float and int entries both get sliders, so the int's 2 shows as 2f. The bool gets a
        // toggle and the string with options gets a choice control.
        Assert.Collection(rows,
            row => Assert.Equal(0.5f, Assert.IsType<SSliderOptions>(row.WrappedElement).CurrentValue),
            row => Assert.Equal(2f, Assert.IsType<SSliderOptions>(row.WrappedElement).CurrentValue),
            row => Assert.True(Assert.IsType<SToggleOptions>(row.WrappedElement).CurrentValue),
            row => Assert.Equal("fast", Assert.IsType<SOptionsOptions>(row.WrappedElement).CurrentValue));
        // Rows follow the field order, each carrying its own entry's category.
        Assert.Equal(["Audio", "Audio", "General", "General"], rows.Select(row => row.CategoryName));
    }

    [Fact]
    public void ControlChangesReachTheConfigAsStoredAndConfigChangesReachTheControl()
    {
        var settings = new ModSettings();
        List<SettingsRegistry.SettingsConfigEntry> rows = Generate(settings, out _);
        var count = (SSliderOptions)rows[1].WrappedElement;
        var enabled = (SToggleOptions)rows[2].WrappedElement;
        var mode = (SOptionsOptions)rows[3].WrappedElement;

        // The int slider rounds 6.6 to 7, and both the config and the slider hold 7.
        count.SliderObject.value = 6.6f;
        mode.Pick(1);
        // A change made on the config side reaches the toggle.
        settings.Enabled.Value = false;

        Assert.Equal(7, settings.Count.Value);
        Assert.Equal(7f, count.CurrentValue);
        Assert.Equal("slow", settings.Mode.Value);
        Assert.False(enabled.CurrentValue);
        // Count moved away from its constructed value of 2, so the entry reports a change.
        Assert.True(rows[1].ConfigEntry.HasChanged);
    }

    [Fact]
    public void ARejectedControlValueIsPutBackToTheConfigValue()
    {
        var settings = new ModSettings();
        List<SettingsRegistry.SettingsConfigEntry> rows = Generate(settings, out _);
        var volume = (SSliderOptions)rows[0].WrappedElement;
        // Widening the slider's range lets infinity past the slider and into the handler, which
        // throws.
        volume.Range(float.NegativeInfinity, float.PositiveInfinity);

        Exception? error = Record.Exception(() => volume.SliderObject.value = float.PositiveInfinity);

        // The slider's event raises the handler by reflection, which wraps what it throws.
        Assert.IsType<ArgumentOutOfRangeException>(error?.InnerException ?? error);

        // After the throw the config keeps 0.5, and the slider is put back to it.
        Assert.Equal(0.5f, settings.Volume.Value);
        Assert.Equal(0.5f, volume.CurrentValue);
    }

    [Fact]
    public void FoldingACategoryHidesItsRowsAndUnfoldingShowsThem()
    {
        var settings = new ModSettings();
        List<SettingsRegistry.SettingsConfigEntry> rows = Generate(settings, out SContainerOptions container);
        var entry = new SettingsRegistry.SettingsEntry(container, false, () => { }, rows);

        // False folds the category. Only the Audio rows are hidden, and General is untouched.
        SettingsRegistration.Instance.ToggleEntryCategory(entry, "Audio", false);

        Assert.False(rows[0].UiElement.Root.activeSelf);
        Assert.False(rows[1].UiElement.Root.activeSelf);
        Assert.True(rows[2].UiElement.Root.activeSelf);
        // The folded divider's text is the prefix shown here followed by the category name.
        Assert.Equal("\uf0da Audio", entry._dividers!["Audio"].divider.TextObject.text);

        SettingsRegistration.Instance.ToggleEntryCategory(entry, "Audio", true);

        Assert.True(rows[0].UiElement.Root.activeSelf);
        Assert.True(entry._dividers["Audio"].show);
    }

    [Fact]
    public void RevertingAPagePutsEverySettingBackToItsDefault()
    {
        var settings = new ModSettings();
        List<SettingsRegistry.SettingsConfigEntry> rows = Generate(settings, out SContainerOptions container);
        var entry = new SettingsRegistry.SettingsEntry(container, true, () => { }, rows);
        settings.Volume.Value = 0.9f;
        settings.Enabled.Value = false;

        // Changes are measured against the values each entry was constructed with.
        Assert.True(SettingsRegistration.Instance.CheckEntryForChanges(entry));
        SettingsRegistration.Instance.RevertEntry(entry);

        // Revert goes back to those values and updates the controls as well as the config.
        Assert.Equal(0.5f, settings.Volume.Value);
        Assert.Equal(0.5f, ((SSliderOptions)rows[0].WrappedElement).CurrentValue);
        Assert.True(settings.Enabled.Value);
        Assert.False(SettingsRegistration.Instance.CheckEntryForChanges(entry));
    }

    private static List<SettingsRegistry.SettingsConfigEntry> Generate(ModSettings settings, out SContainerOptions container)
    {
        container = SUI.SUI.SContainer;
        var rows = new List<SettingsRegistry.SettingsConfigEntry>();
        SettingsRegistration.Instance.GenerateUi(null!, settings, typeof(ModSettings), container, rows);
        return rows;
    }

    /// <summary>
    /// Every entry shares the range 0 to 10. Only Mode has options, and the others get an empty
    /// list.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(T value, string name, string category, params string[] options) => new(value)
    {
        Identifier = name,
        DisplayName = name,
        Category = new ConfigCategory(category, category),
        Min = 0,
        Max = 10,
        Options = options.ToList()
    };
}
