using Dortelio.Sons;
using Dortelio.Tests.Loader;
using Dortelio.Tests.World;

namespace Dortelio.Tests.Building;

/// <summary>
/// The building registry and module storage are process-wide, so these tests share the collection
/// that keeps them from running in parallel.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class RegistrationApiTests
{
    [Fact]
    public void ModBlueprintRegistersAndPlansUntilUnregistered()
    {
        // Reading Root forces LoaderGame's setup before any building call.
        _ = LoaderGame.Root;
        try
        {
            // The id is normalized: trimmed, lower-cased, punctuation dropped and spaces turned
            // into dashes, so "  My Cabin!! v2 " becomes "my-cabin-v2". An empty display name
            // falls back to that id.
            Assert.True(Sons.Building.TryRegisterBlueprint("tests.mod", "  My Cabin!! v2 ", 42, "", out BlueprintDefinitionSnapshot? blueprint));
            Assert.Equal("my-cabin-v2", blueprint!.BlueprintId);
            Assert.Equal("my-cabin-v2", blueprint.DisplayName);
            Assert.Contains(Sons.Building.GetRegisteredBlueprints(), entry => entry.BlueprintId == "my-cabin-v2" && entry.RecipeId == 42);

            // Lookup ignores case, so the upper-case id finds the entry registered above.
            BuildingPlan plan = Sons.Building.PlanCustomBlueprint("tests.mod", "MY-CABIN-V2");
            Assert.True(plan.Accepted);
            // The plan is accepted but deferred: it cannot be placed now and carries the
            // registered recipe 42.
            Assert.False(plan.CanPlaceNow);
            Assert.Equal(42, plan.RecipeId);
            Assert.Equal("DEFERRED", plan.Status);

            Assert.True(Sons.Building.TryUnregisterBlueprint("tests.mod", "my-cabin-v2"));
            // A second unregister returns false, so the result tells whether anything was removed.
            Assert.False(Sons.Building.TryUnregisterBlueprint("tests.mod", "my-cabin-v2"));
            BuildingPlan gone = Sons.Building.PlanCustomBlueprint("tests.mod", "my-cabin-v2");
            Assert.False(gone.Accepted);
            Assert.Equal("blueprint-not-registered", gone.ReasonCode);
        }
        finally
        {
            // This runs even after a failed assertion, so a leftover registration cannot leak into
            // other tests. Its result is ignored.
            Sons.Building.TryUnregisterBlueprint("tests.mod", "my-cabin-v2");
        }
    }

    [Fact]
    public void BlueprintRegistrationRefusesBadIdsRecipesAndSourceFiles()
    {
        _ = LoaderGame.Root;
        int before = Sons.Building.GetRegisteredBlueprints().Count;

        // Each call breaks one rule: a blank mod id, an id with nothing left after normalizing, an
        // id one past MaxBlueprintIdLength, recipe 0, a source file of the wrong type, and a
        // source path reaching outside its folder.
        Assert.False(Sons.Building.TryRegisterBlueprint(" ", "cabin", 1, "Cabin", out _));
        Assert.False(Sons.Building.TryRegisterBlueprint("tests.mod", "!!!", 1, "Cabin", out _));
        Assert.False(Sons.Building.TryRegisterBlueprint("tests.mod", new string('a', Sons.Building.MaxBlueprintIdLength + 1), 1, "Cabin", out _));
        Assert.False(Sons.Building.TryRegisterBlueprint("tests.mod", "cabin", 0, "Cabin", out _));
        Assert.False(Sons.Building.TryRegisterBlueprint("tests.mod", "cabin", 1, "Cabin", "cabin.exe", out _));
        Assert.False(Sons.Building.TryRegisterBlueprint("tests.mod", "cabin", 1, "Cabin", "../other/cabin.gltf", out _));

        // None of the refused calls may leave an entry behind.
        Assert.Equal(before, Sons.Building.GetRegisteredBlueprints().Count);
        // Planning applies the same rules and reports them as reason codes. 97 characters is over
        // the limit.
        Assert.Equal("blueprint-id-too-long", Sons.Building.PlanCustomBlueprint("tests.mod", new string('a', 97)).ReasonCode);
        Assert.Equal("missing-mod-id", Sons.Building.PlanCustomBlueprint("", "cabin").ReasonCode);
    }

    [Fact]
    public void ModuleStorageRegistersContainersAndItsSaveFrameRoundTrips()
    {
        _ = LoaderGame.Root;
        // Only the thread that initialized module storage may use it; until then every thread is refused.
        Assert.False(ModuleStorage.TryOpen("tests.mod", "box-0", out _, out string early));
        Assert.Equal("Module inventory registration requires the initialized Unity thread.", early);
        // Initializing on this thread makes it the one thread allowed to use storage.
        ModuleStorage.Initialize(null!, null);

        ModuleStorageContainer box = ModuleStorage.RegisterContainer("tests.mod", "box-0");
        Assert.Equal("tests.mod/box-0", box.Key);
        // Registering the same key again returns the existing container, not a new one.
        Assert.Same(box, ModuleStorage.RegisterContainer("tests.mod", "box-0"));
        // A '/' in the mod id is refused because the key joins mod id and name with '/'. A
        // 65-character name is over the name limit.
        Assert.Throws<InvalidOperationException>(() => ModuleStorage.RegisterContainer("tests/mod", "box"));
        Assert.Throws<InvalidOperationException>(() => ModuleStorage.RegisterContainer("tests.mod", new string('b', 65)));
        // The loop starts at 1 because box-0 already holds a slot, so storage ends exactly at
        // MaximumContainers.
        for (int index = 1; index < ModuleStorage.MaximumContainers; index++)
            ModuleStorage.RegisterContainer("tests.mod", "box-" + index);
        Assert.Throws<InvalidOperationException>(() => ModuleStorage.RegisterContainer("tests.mod", "one-too-many"));
        string offThread = "";
        // The thread rule still holds after Initialize: another thread gets the same refusal.
        PlacementTests.OnOtherThread(() => ModuleStorage.TryOpen("tests.mod", "box-0", out _, out offThread));
        Assert.Equal("Module inventory registration requires the initialized Unity thread.", offThread);

        // A load stages the saved containers; the next save writes them back unchanged.
        const string stack = """{"Version":1,"Revision":3,"TotalCount":0,"Runs":[]}""";
        // Each container's stack record is embedded as a JSON string, which is why the stack is
        // serialized a second time.
        string saved = "{\"version\":1,\"profile\":\"" + Guid.NewGuid() + "\",\"containers\":{\"tests.mod/box-0\":" +
                       System.Text.Json.JsonSerializer.Serialize(stack) + "}}";
        ModuleStorage.ResetForLoad();
        ModuleStorage.StageLoad(saved);
        ModuleStorage.CompleteLoad(success: true, absent: false);
        string written = ModuleStorage.CaptureSave();
        ModuleStorage.EndSave();
        // The comparison is byte for byte: the round trip must not reorder, reformat or drop
        // anything.
        Assert.Equal(saved, written);

        // A bad container key or an unknown field refuses the whole load and keeps the staged state.
        ModuleStorage.ResetForLoad();
        // This first, valid stage is the state that must survive the two refused stages below.
        ModuleStorage.StageLoad(saved);
        // The extra '/' inside the container key makes the key invalid.
        Assert.Throws<InvalidOperationException>(() => ModuleStorage.StageLoad(saved.Replace("tests.mod/box-0", "tests.mod/box/0")));
        // An unknown field is refused by the JSON reader, not ignored.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ModuleStorage.StageLoad(saved.Replace("\"version\"", "\"extra\":0,\"version\"")));
        ModuleStorage.CompleteLoad(success: true, absent: false);
        Assert.Equal(saved, ModuleStorage.CaptureSave());
        ModuleStorage.EndSave();
    }
}
