using Dortelio.Loader;
using HarmonyLib;
using RedLoader;

namespace Dortelio.Tests.Loader;

/// <summary>
/// RedLoader mods register through the Loader's driver, installed the way
/// LegacyRedLoaderCompatibility.InitializeCompatibilityDrivers installs it.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class RedLoaderRegistrationTests
{
    public RedLoaderRegistrationTests() => ModBase.SetRegistrationDriver(RedLoaderRegistration.Create);

    [Fact]
    public void ModRegistersInitializesOnStartAndUnregisters()
    {
        var mod = new TestMod("tests.red.one");
        try
        {
            Assert.True(mod.Register());
            Assert.True(mod.Registered);
            Assert.Same(mod, RedLoaderRegistration.Find("tests.red.one", "Tester"));
            // Register runs early initialization at once. Initialization waits for
            // OnApplicationStart.
            Assert.Equal(["early"], mod.Steps);

            GlobalEvents.OnApplicationStart.Invoke();
            GlobalEvents.OnUpdate.Invoke();
            Assert.Equal(["early", "initialize", "update"], mod.Steps);
            // A mod that is already registered is refused a second time.
            Assert.False(mod.Register());
        }
        finally
        {
            mod.Unregister("test", true);
        }
        Assert.False(mod.Registered);
        Assert.DoesNotContain(mod, ModBase._registeredMelons);
        // After Unregister, the next update delivers OnDeinitializeMelon and no longer calls
        // OnUpdate.
        GlobalEvents.OnUpdate.Invoke();
        Assert.Equal(["early", "initialize", "update", "deinitialize"], mod.Steps);
    }

    [Fact]
    public void SecondModWithTheSameHarmonyIdIsRefused()
    {
        var first = new TestMod("tests.red.first") { HarmonyInstance = new Harmony("tests.red.shared") };
        var second = new TestMod("tests.red.second") { HarmonyInstance = new Harmony("tests.red.shared") };
        try
        {
            Assert.True(first.Register());
            // Harmony ids must be unique among registered mods, so the second is refused and the
            // first stays registered.
            Assert.False(second.Register());
            Assert.False(second.Registered);
            Assert.True(first.Registered);
        }
        finally
        {
            first.Unregister("test", true);
        }
    }

    [Fact]
    public void FailingEarlyInitializationRollsTheRegistrationBack()
    {
        var broken = new TestMod("tests.red.broken") { FailEarly = true, HarmonyInstance = new Harmony("tests.red.retry") };
        // An exception in early initialization undoes the whole registration, including the claim
        // on the Harmony id, which is why the retry below can reuse it.
        Assert.False(broken.Register());
        Assert.False(broken.Registered);
        Assert.DoesNotContain(broken, ModBase._registeredMelons);
        // A rolled-back mod receives no further updates.
        GlobalEvents.OnUpdate.Invoke();
        Assert.DoesNotContain("update", broken.Steps);

        var retry = new TestMod("tests.red.retry") { HarmonyInstance = new Harmony("tests.red.retry") };
        try
        {
            Assert.True(retry.Register());
        }
        finally
        {
            retry.Unregister("test", true);
        }
    }

    private sealed class TestMod : ModBase
    {
        internal TestMod(string name)
        {
            ID = name;
            Info = new MelonInfoAttribute(GetType(), name, 1, 0, 0, "Tester");
            ModAssembly = typeof(TestMod).Assembly;
        }

        internal List<string> Steps { get; } = new();
        internal bool FailEarly { get; init; }

        public override void OnEarlyInitializeMelon()
        {
            if (FailEarly) throw new InvalidOperationException("early failure");
            Steps.Add("early");
        }

        public override void OnInitializeMelon() => Steps.Add("initialize");
        public override void OnUpdate() => Steps.Add("update");
        public override void OnDeinitializeMelon() => Steps.Add("deinitialize");
    }
}
