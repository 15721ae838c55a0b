using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

public sealed class LoaderConfigTests
{
    /// <summary>
    /// Covers a key before any section, a blank line, both comment markers, an inline "#" that
    /// stays part of the value, a CRLF ending, and no spaces around "=".
    /// </summary>
    private const string Text = "# Walking speed\nspeed = 5\n\n[Audio]\n; Master volume\nvolume = 0.8 # loud\r\nmuted=false\n";

    [Fact]
    public void FriendlyEditsReplaceOnlyTheValues()
    {
        ConfigSettingSnapshot[] settings = LoaderConfig.ParseSettings(Text);
        Assert.Equal(
            [("GENERAL", "speed", "5", "Walking speed"), ("Audio", "volume", "0.8 # loud", "Master volume"), ("Audio", "muted", "false", null)],
            settings.Select(setting => (setting.Section, setting.Key, setting.Value, setting.Tooltip)));

        // Edits address lines by index. Every other character, including spacing and line endings,
        // must come back unchanged.
        string edited = LoaderConfig.ApplySettings(Text, [new ConfigSettingEdit(settings[0].LineIndex, "7"), new ConfigSettingEdit(settings[2].LineIndex, "true")]);

        Assert.Equal("# Walking speed\nspeed = 7\n\n[Audio]\n; Master volume\nvolume = 0.8 # loud\r\nmuted=true\n", edited);
    }

    [Fact]
    public void EditWithALineBreakIsRefused()
    {
        // A line break would add a line with a key of its own.
        Assert.Throws<ArgumentException>(() => LoaderConfig.ApplySettings(Text, [new ConfigSettingEdit(1, "7\nextra = 1")]));
    }
}
