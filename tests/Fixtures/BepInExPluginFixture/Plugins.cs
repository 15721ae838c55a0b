using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace BepInExPluginFixture;

/// <summary>A BepInEx IL2CPP plugin for the Loader tests: Load appends its GUID to loaded.log beside the assembly.</summary>
[BepInPlugin("fixture.plugin", "Fixture Plugin", "1.2.0")]
public sealed class FixturePlugin : BasePlugin
{
    public override void Load() => Loaded.Record("fixture.plugin");
}

/// <summary>Needs a plugin nobody installed, so it must not load.</summary>
[BepInPlugin("fixture.dependent", "Dependent Plugin", "1.0.0")]
[BepInDependency("fixture.absent")]
public sealed class DependentPlugin : BasePlugin
{
    public override void Load() => Loaded.Record("fixture.dependent");
}

internal static class Loaded
{
    internal static void Record(string guid) =>
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(Loaded).Assembly.Location)!, "loaded.log"), guid + "\n");
}
