using Dortelio.Loader;
using SonsSdk;

namespace RedLoaderModFixture;

/// <summary>
/// A RedLoader-style mod for the Loader tests: it appends the SDK events it sees to events.log
/// beside the assembly (the title scene's initialization and the SDK's); on the title scene it opens
/// a Dortelio screen, adding no EventSystem of its own, and logs how the open went.
/// </summary>
public sealed class Mod : SonsMod
{
    public override void OnInitializeMelon()
    {
        SdkEvents.OnSdkInitialized.Subscribe(() => Record("OnSdkInitialized"));
        SdkEvents.OnSonsSceneInitialized.Subscribe(scene =>
        {
            Record("OnSonsSceneInitialized " + scene);
            bool opened = ScreenHost.TryOpen(new ScreenHostRequest { OwnerId = "fixture.red", AllowTitleScene = true }, out _, out string status);
            Record("screen " + (opened ? "opened" : "refused: " + status));
        });
    }

    private static void Record(string line) =>
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(Mod).Assembly.Location)!, "events.log"), line + "\n");
}
