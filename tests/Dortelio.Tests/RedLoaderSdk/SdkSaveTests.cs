using System.Text.Json;
using Dortelio.Loader;
using Sons.Gameplay.GameSetup;
using SonsSdk;

namespace Dortelio.Tests.RedLoaderSdk;

/// <summary>RedLoader mods' custom save data goes into one "Mod" payload through the Loader's save driver.</summary>
[Collection(ProcessCollection.Name)]
public sealed class SdkSaveTests : IDisposable
{
    private readonly ISdkSaveDriver _driver = SdkSave.Create();
    private readonly List<Saveable> _registered = new();

    private Saveable Register(string name, Func<int> save)
    {
        var saveable = new Saveable(name, save);
        _driver.Register(saveable);
        _registered.Add(saveable);
        return saveable;
    }

    public void Dispose()
    {
        // A name can be registered only once, so each test uses its own names and unregisters them
        // here.
        foreach (var saveable in _registered) _driver.Unregister(saveable);
    }

    [Fact]
    public void EachSaveableIsSavedUnderItsName()
    {
        Register("tests.save.count", () => 41);

        var entries = Entries(_driver.Serialize());

        Assert.Equal("41", entries["tests.save.count"]);
    }

    [Fact]
    public void SecondSaveableUnderATakenNameIsRefused()
    {
        Register("tests.save.taken", () => 1);
        Assert.Throws<ArgumentException>(() => _driver.Register(new Saveable("tests.save.taken", () => 2)));
    }

    [Fact]
    public void FailedSaveKeepsTheLastGoodPayloadOfTheSameSaveOnly()
    {
        int calls = 0;
        // The first save returns 7 and every later one throws.
        Register("tests.save.flaky", () => ++calls == 1 ? 7 : throw new InvalidOperationException("disk"));
        try
        {
            // Under save 5 the failing second save yields the cached 7. Under save 6 that cache no
            // longer applies.
            GameSetupManager.SelectedSaveId = 5;
            Assert.Equal("7", Entries(_driver.Serialize())["tests.save.flaky"]);
            Assert.Equal("7", Entries(_driver.Serialize())["tests.save.flaky"]);

            GameSetupManager.SelectedSaveId = 6;
            Assert.False(Entries(_driver.Serialize()).ContainsKey("tests.save.flaky"));
        }
        finally
        {
            // The save id is reset so later tests see no selected save.
            GameSetupManager.SelectedSaveId = null;
        }
    }

    [Fact]
    public void FailedSaveWithoutAKnownSaveIsLeftOut()
    {
        int calls = 0;
        // With no selected save id, a failed save is simply left out.
        Register("tests.save.unknown", () => ++calls == 1 ? 7 : throw new InvalidOperationException("disk"));

        Assert.Equal("7", Entries(_driver.Serialize())["tests.save.unknown"]);
        Assert.False(Entries(_driver.Serialize()).ContainsKey("tests.save.unknown"));
    }

    [Fact]
    public void UnregisteredSaveableIsLeftOut()
    {
        var saveable = Register("tests.save.gone", () => 3);
        _driver.Unregister(saveable);

        Assert.False(Entries(_driver.Serialize()).ContainsKey("tests.save.gone"));
    }

    [Fact]
    public void MissingPayloadIsRefusedBeforeAnythingIsTouched()
    {
        // A whitespace payload throws before the ref argument is touched.
        string? pending = " ";
        Assert.Throws<FormatException>(() => _driver.Deserialize(ref pending));
        Assert.Equal(" ", pending);
    }

    /// <summary>
    /// The payload is a JSON list of Name and Data pairs, where Data is the value as JSON: 41
    /// becomes "41".
    /// </summary>
    private static Dictionary<string, string> Entries(ModSaveData data) =>
        JsonSerializer.Deserialize<List<NamedSaveData>>(data.ModData.Get()!)!.ToDictionary(entry => entry.Name, entry => entry.Data);

    private sealed class Saveable(string name, Func<int> save) : ICustomSaveable<int>
    {
        public string Name { get; } = name;

        public int Loaded { get; private set; }

        public int Save() => save();

        public void Load(int obj) => Loaded = obj;
    }
}
