using Dortelio.Sons;

namespace NativeModFixture;

/// <summary>
/// On the title scene the fixture mod uses the game's audio. As the scene loads, it puts the bank and
/// WAV files the test laid beside it into its audio folder; the bank loads, reports its sample state,
/// refuses an event it lacks and unloads, a missing bank is refused, and the WAV's clip load starts.
/// Once the scene is initialized (a later frame), it reads the clip's samples. Writes audio.log
/// beside it.
/// </summary>
internal static class Audio
{
    private const string Id = "fixture.good";

    internal static void OnSceneChanged(SceneEvent scene)
    {
        if (scene.SceneKind != "Title") return;
        if (scene.Phase == "Loaded") Begin();
        if (scene.Phase == "Initialized") ReadClip();
    }

    private static void Begin()
    {
        string folder = Assets.EnsureModAudioDirectory(Id);
        foreach (string name in new[] { "fixture.bank", "fixture.wav" })
            if (File.Exists(Path.Combine(Beside, name))) File.Copy(Path.Combine(Beside, name), Path.Combine(folder, name), true);
        bool loaded = AudioBanks.TryLoadBank(Id, "fixture.bank", "", out _, out string load);
        AudioBanks.TryLoadBankSamples(Id, "fixture.bank", out _);
        AudioBanks.TryGetBankSampleState(Id, "fixture.bank", out _, out string samples);
        bool played = AudioBanks.TryPlayOneShot(Id, "fixture.bank", Guid.NewGuid().ToString(), null, out string play);
        bool unloaded = AudioBanks.TryUnloadBank(Id, "fixture.bank", out string unload);
        bool missing = AudioBanks.TryLoadBank(Id, "missing.bank", "", out _, out string refused);
        Assets.TryBeginLoadAudioClip(Id, "fixture.wav", out AssetLoadResult clip);
        Write($"bank: {loaded} {load}\nsamples: {samples}\nplay: {played} {play}\nunload: {unloaded} {unload}\nmissing: {missing} {refused}\nclip: {clip.Status} {clip.Detail}\n");
    }

    private static void ReadClip()
    {
        if (!Assets.TryGetLoadedAudioClip(Id, "fixture.wav", out UnityEngine.AudioClip clip, out AssetLoadResult result))
        {
            Write($"clip read: {result.Status} {result.Detail}\n");
            return;
        }
        var data = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(clip.samples * clip.channels);
        clip.GetData(data, 0);
        Write($"clip read: {clip.channels} {clip.frequency} {clip.samples} {string.Join(" ", data)}\n");
    }

    private static string Beside => Path.GetDirectoryName(typeof(Audio).Assembly.Location)!;

    private static void Write(string text) => File.AppendAllText(Path.Combine(Beside, "audio.log"), text);
}
