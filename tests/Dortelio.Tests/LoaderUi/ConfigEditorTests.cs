using Dortelio.Loader;

namespace Dortelio.Tests.LoaderUi;

// The mods menu's config editor: a mod's config opened as friendly settings or raw text, edited,
// reverted and saved back to its file.
[Collection(ProcessCollection.Name)]
public sealed class ConfigEditorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dortelio-config-").FullName;

    public void Dispose()
    {
        // The editor state is static, so it is closed before the folder is deleted or it would
        // carry into the next test.
        MenuState.CloseConfig();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void FriendlyEditIsSavedIntoTheFileAndLeavesTheEditorClean()
    {
        ConfigSettingSnapshot speed = OpenSpeed("[General]\nSpeed = 1\nName = fast\n", out string path);

        MenuState.SetFriendlyDraft(speed, "2");
        Assert.True(MenuState.IsConfigDirty);
        bool saved = MenuState.SaveConfig(null!, out _);

        Assert.True(saved);
        Assert.Contains("Speed = 2", File.ReadAllText(path));
        // Saving a friendly edit rewrites only that key, and the other lines stay as they were.
        Assert.Contains("Name = fast", File.ReadAllText(path));
        Assert.False(MenuState.IsConfigDirty);
    }

    [Fact]
    public void TypingTheOldValueBackOrRevertingDropsTheEdit()
    {
        ConfigSettingSnapshot speed = OpenSpeed("[General]\nSpeed = 1\n", out _);

        MenuState.SetFriendlyDraft(speed, "5");
        // Typing the original value back counts as no edit at all.
        MenuState.SetFriendlyDraft(speed, "1");
        Assert.False(MenuState.IsConfigDirty);

        // Switches to raw text editing, where the whole file text is the draft.
        MenuState.SetFriendlyMode(false);
        MenuState.SetConfigText("[General]\nSpeed = 9\n");
        Assert.True(MenuState.IsConfigDirty);
        MenuState.RevertConfig();

        Assert.False(MenuState.IsConfigDirty);
        // Revert restores the text exactly as it was read from the file.
        Assert.Equal("[General]\nSpeed = 1\n", MenuState.ConfigText);
    }

    [Fact]
    public void AnEntryWithoutAConfigFileIsNotSaved()
    {
        MenuState.OpenConfig(Entry(Path.Combine(_folder, "missing.cfg")), 64 * 1024);
        MenuState.SetConfigText("[General]\nSpeed = 3\n");

        // The file is missing, so saving is refused with a "SAVE - " tooltip and no file is
        // created.
        Assert.False(MenuState.SaveConfig(null!, out string tooltip));
        Assert.StartsWith("SAVE - ", tooltip);
        Assert.False(File.Exists(Path.Combine(_folder, "missing.cfg")));
    }

    /// <summary>Writes speed.cfg, opens it in the editor and hands back its Speed setting.</summary>
    private ConfigSettingSnapshot OpenSpeed(string text, out string path)
    {
        path = Path.Combine(_folder, "speed.cfg");
        File.WriteAllText(path, text);
        MenuState.OpenConfig(Entry(path), 64 * 1024);
        return MenuState.FriendlySettings.Single(setting => setting.Key == "Speed");
    }

    private static ModInventoryEntry Entry(string configPath) => new()
    {
        Id = "test.mod",
        Name = "Test mod",
        HasConfig = true,
        ConfigPath = configPath
    };
}
