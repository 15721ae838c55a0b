using Dortelio.Tests.Loader;
using RedLoader;
using PrefFile = RedLoader.Preferences.IO.File;

namespace Dortelio.Tests.RedLoaderSdk;

/// <summary>
/// RedLoader mods' preferences: ConfigSystem hands loading and saving to the Loader's
/// RedLoaderPreferences, which keeps them as TOML files.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class RedLoaderPreferencesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own random folder.
    /// </summary>
    private readonly string _folder = Path.Combine(LoaderGame.Root, "UserData", "prefs-" + Guid.NewGuid().ToString("N"));
    private readonly List<ConfigCategory> _categories = new();

    private (ConfigCategory Category, ConfigEntry<int> Entry, PrefFile File) Category(string name, string fileName)
    {
        Directory.CreateDirectory(_folder);
        var file = new PrefFile(Path.Combine(_folder, fileName));
        // PrefFiles and Categories are static, so Dispose removes what each test adds.
        ConfigSystem.PrefFiles.Add(file);
        var category = ConfigSystem.CreateCategory(name);
        category.File = file;
        _categories.Add(category);
        // The entry defaults to 5, the value expected when a file fails to load.
        return (category, category.CreateEntry("volume", 5), file);
    }

    public void Dispose()
    {
        foreach (var category in _categories)
        {
            ConfigSystem.Categories.Remove(category);
            ConfigSystem.PrefFiles.Remove(category.File!);
        }
    }

    [Fact]
    public void SavedValuesAreLoadedBack()
    {
        var (_, entry, file) = Category("tests_prefs_round", "round.cfg");
        entry.Value = 3;
        ConfigSystem.Save();
        Assert.Contains("volume = 3", File.ReadAllText(file.FilePath));

        // The value changes after saving, so only a real Load from disk can bring back 3.
        entry.Value = 9;
        var loaded = new List<string>();
        LemonAction<string> onLoaded = path => loaded.Add(path);
        // The handler is removed in finally so a throwing Load leaves nothing on the static event.
        ConfigSystem.OnPreferencesLoaded.Subscribe(onLoaded);
        try
        {
            ConfigSystem.Load();
        }
        finally
        {
            ConfigSystem.OnPreferencesLoaded.Unsubscribe(onLoaded);
        }
        Assert.Equal(3, entry.Value);
        Assert.False(file.WasError);
    }

    [Fact]
    public void FileThatFailsToLoadIsNeverWrittenOver()
    {
        var (_, entry, file) = Category("tests_prefs_broken", "broken.cfg");
        File.WriteAllText(file.FilePath, "this is [ not toml");
        ConfigSystem.Load();
        Assert.True(file.WasError);
        Assert.Equal(5, entry.Value);

        entry.Value = 7;
        ConfigSystem.Save();
        Assert.Equal("this is [ not toml", File.ReadAllText(file.FilePath));
    }

    [Fact]
    public void LegacyFileValuesKeepTheirTypes()
    {
        Directory.CreateDirectory(_folder);
        string legacy = Path.Combine(_folder, "legacy.ini");
        // A key before any section is dropped, the section name loses its space, comments are
        // skipped, values keep their types, and a leading space survives while the trailing CR
        // does not.
        File.WriteAllText(legacy, "top=ignored\n[My Section]\n# note\nflag=true\ncount=3\nratio=0.5\nname= Bob\r\n");
        var file = new PrefFile(Path.Combine(_folder, "legacy.cfg"), legacy);

        file.LegacyLoad();

        var table = file.TryGetCategoryTable("MySection")!;
        Assert.True(table.GetBoolean("flag"));
        Assert.Equal(3, table.GetInteger("count"));
        Assert.Equal(0.5f, table.GetFloat("ratio"));
        Assert.Equal(" Bob", table.GetString("name"));
        Assert.False(table.ContainsKey("top"));
    }
}
