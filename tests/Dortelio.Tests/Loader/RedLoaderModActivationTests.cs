using System.Drawing;
using Dortelio.Loader;
using RedLoader;
using SonsSdk;

namespace Dortelio.Tests.Loader;

/// <summary>
/// A RedLoader mod is read from its manifest, created and registered. The mod class is TestSonsMod
/// below, so the mod assembly is this test assembly; registration goes through the Loader's driver.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class RedLoaderModActivationTests
{
    /// <summary>
    /// ModBase holds the registration driver statically. Installing it for each test keeps these
    /// tests independent of run order.
    /// </summary>
    public RedLoaderModActivationTests() => ModBase.SetRegistrationDriver(RedLoaderRegistration.Create);

    [Fact]
    public void ServerModIsCreatedFromItsManifestAndRegistered()
    {
        // "1.2.3-beta" becomes Version 1.2.3 with the suffix dropped. "#FF8800" becomes ARGB 255,
        // 136, 0.
        string manifest = Manifest("""{"id":"tests.sonsmod","name":"Sons Test","version":"1.2.3-beta","author":"Tester","platform":"Server","priority":5,"logColor":"#FF8800"}""");

        SonsMod mod = RedLoaderModActivation.Activate(typeof(TestSonsMod).Assembly.Location, manifest);
        try
        {
            Assert.IsType<TestSonsMod>(mod);
            Assert.True(mod.Registered);
            Assert.Contains(mod, ModBase._registeredMelons);
            Assert.Equal(("tests.sonsmod", "Sons Test", "1.2.3", "Tester", 5), (mod.ID, mod.Info.Name, mod.Info.Version, mod.Info.Author, mod.Priority));
            Assert.Equal(Color.FromArgb(255, 136, 0).ToArgb(), mod.ConsoleColor.ToArgb());
            Assert.Equal(new Version(1, 2, 3), mod.Manifest!.VersionObject);
        }
        finally
        {
            mod.Unregister("test", true);
        }
    }

    [Fact]
    public void ManifestProblemsAreReportedAndTheModIsRejected()
    {
        _ = LoaderGame.Root;
        string redFoo = Path.Combine(LoaderGame.Root, "Mods", "RedFoo.dll");
        // With no manifest path given, RedFoo's own manifest is read. It names no platform, so the
        // dedicated server refuses it as a client mod.
        var clientMod = Assert.Throws<InvalidOperationException>(() => RedLoaderModActivation.Activate(redFoo, null));
        Assert.Contains("client mod", clientMod.Message);
        Assert.Equal("Client mod cannot be loaded on a dedicated server.", SonsMod.ModReports["RedFoo"]);

        string badVersion = Manifest("""{"id":"tests.badversion","version":"one","platform":"Server"}""");
        // "one" cannot be parsed as a version. The report is keyed by the manifest id.
        Assert.Throws<InvalidOperationException>(() => RedLoaderModActivation.Activate(redFoo, badVersion));
        Assert.Equal("Invalid mod version", SonsMod.ModReports["tests.badversion"]);

        // Without a manifest there is no id to read, so the report falls back to the assembly name
        // "RedFoo".
        Assert.Throws<InvalidOperationException>(() => RedLoaderModActivation.Activate(redFoo, Path.Combine(LoaderGame.Root, "Absent", "manifest.json")));
        Assert.Equal("Missing manifest.json", SonsMod.ModReports["RedFoo"]);
        Assert.DoesNotContain(ModBase._registeredMelons, mod => mod.ID is "RedFoo" or "tests.badversion");
    }

    private static string Manifest(string json)
    {
        // A fresh folder per manifest, because the file name is always manifest.json.
        string directory = Path.Combine(LoaderGame.Root, "Manifests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "manifest.json");
        File.WriteAllText(path, json);
        return path;
    }
}

public sealed class TestSonsMod : SonsMod
{
}
