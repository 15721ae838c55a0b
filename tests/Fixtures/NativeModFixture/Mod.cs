using Dortelio.Sons;

namespace NativeModFixture;

/// <summary>
/// A native Dortelio mod for the Loader tests: each hook appends its name to hooks.log beside the
/// assembly, so a test can read which hooks ran and in what order. On Enable it plans one good and
/// one refused item through ItemRegistration and writes both plans and the published counts to
/// items.log beside it. Once a dedicated server's world scene is initialized (on the game thread),
/// it sets the time of day to a bad hour and then a good one, reads the world's clock back, asks for
/// the configured autosave and writes the results to world.log beside it, then sets the weather and a
/// stored role (WorldRules, rules.log). Its other parts: Audio (audio.log), Runtime (runtime.log), Arrays
/// (arrays.log), Generated (generated.log) and Events (events.log).
/// </summary>
public static class Mod
{
    public static void Boot() => Record("Boot");

    public static void Load() => Record("Load");

    public static void Enable()
    {
        Record("Enable");
        ItemRegistrationPlan good = ItemRegistration.Plan(new CustomItemDefinition("fixture.good", 990001, "fixture.lantern", "Fixture Lantern"));
        ItemRegistrationPlan refused = ItemRegistration.Plan(new CustomItemDefinition("fixture.good", 990002, "fixture.lantern-" + new string('x', 100), "Fixture Long Key"));
        ItemRegistrationSnapshot state = ItemRegistration.State;
        Write("items.log", $"good: {good.Accepted} {good.Status} {good.ReasonCode}\n" +
            $"refused: {refused.Accepted} {refused.Status} {refused.ReasonCode}\n" +
            $"counts: {state.PlanRequestCount} {state.AcceptedPlanCount} {state.RejectedPlanCount}\n" +
            $"last: {state.LastPlanKind} {state.LastPlanStatus} {state.LastPlanReason} {state.LastPlanModId} {state.LastPlanItemId} {state.LastPlanItemKey.Length}\n");
        GameRuntime.SceneChanged += OnSceneChanged;
        GameRuntime.SceneChanged += Audio.OnSceneChanged;
        Runtime.Check();
        Arrays.Check();
        Generated.Check();
        Events.Start();
    }

    private static void OnSceneChanged(SceneEvent scene)
    {
        if (scene.Phase != "Initialized" || scene.SceneKind != "Game") return;
        ServerTimeStatus bad = ServerTime.SetTimeOfDay(25);
        ServerTimeStatus good = ServerTime.SetTimeOfDay(18, 30);
        string clock = EnvironmentReads.TryReadClock(out ClockSnapshot? snapshot, out EnvironmentReadStatus read) ? snapshot!.GameTime.ToString() : read.ToString();
        Write("world.log", $"time 25:00: {bad}\ntime 18:30: {good}\nclock: {clock}\nsave: {ServerSaves.RequestConfiguredAutosave()}\n");
        WorldRules.Run();
    }

    private static void Record(string hook) => Write("hooks.log", hook + "\n");

    private static void Write(string file, string text) =>
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(Mod).Assembly.Location)!, file), text);
}
