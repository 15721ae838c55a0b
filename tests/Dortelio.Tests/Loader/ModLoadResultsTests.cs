using Dortelio.Loader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class ModLoadResultsTests
{
    [Fact]
    public void ModsThatFailedToLoadCountAsIssuesWhereverTheMenuCountsOrListsThem()
    {
        ModInventoryState inventory = ModInventoryScanner.Create(LoaderGame.Root, BepInEx.Paths.PluginPath, []);
        // Loading the shared folder leaves "needy" and "shadowed" failed, so the menu has two
        // issues to show.
        ModRuntime.Load(inventory, ownedDriverActive: true);
        InputBindings.InitializeDefaults();
        // Bindings and preferences must exist before F6 can open the menu.
        RuntimePreferences.Initialize();

        // Opened through the hotkey so the menu is built as a player sees it. Escape in finally
        // closes it, so later tests start with it shut.
        ModsMenuHotkeyTests.Press(KeyCode.F6);
        try
        {
            // "needy" (a missing dependency) and "shadowed" (another assembly bound) were found fine but failed to load.
            Assert.Contains("<color=#FFC757>2 ISSUES</color>", Text(text => text.gameObject.name == "Status").text);
            // Beside returns every text in the parent, so the count and the word sit in one cell.
            Assert.Equal(["2", "ISSUES"], Beside("ISSUES"));
            const string error = "startup validation: Required native mod 'fixture.absent' has no enabled executable candidate.";
            Assert.Equal(["Needy", error], Beside(error));
            Assert.Equal(MenuWidgets.ToneColor(MenuTone.Warn), Text(text => text.text == "FAILED").color);
            Text(text => text.text == "Issues  2").GetComponentInParent<Button>().Press();
            // "shadowed" is listed by id because its manifest has no name. Both failed mods carry
            // the Warn tone.
            Assert.Equal([("fixture.shadowed", MenuTone.Warn), ("Needy", MenuTone.Warn)], MenuViewBuilder.BuildNav().SelectMany(item => item.Children)
                .Where(item => item.Kind == MenuNavKind.Mod).Select(item => (item.Label, item.Tone)));
        }
        finally
        {
            ModsMenuHotkeyTests.Press(KeyCode.Escape);
        }
    }

    private static TextMeshProUGUI Text(Func<TextMeshProUGUI, bool> match) => UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().First(match);

    /// <summary>The texts of the row or cell that holds this text.</summary>
    private static string[] Beside(string text) =>
        Text(label => label.text == text).transform.parent.GetComponentsInChildren<TextMeshProUGUI>().Select(label => label.text).ToArray();
}
