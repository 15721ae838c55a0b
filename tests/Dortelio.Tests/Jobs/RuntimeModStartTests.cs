using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.Jobs;

/// <summary>
/// From the start's process, the fixture mod runs Unity jobs, the interop support's value helpers and a
/// generated wrapper's string field against the game's runtime (the native stand-in, which knows the engine's
/// job and particle value types and mscorlib's classes from the game folder's metadata).
/// </summary>
public sealed class RuntimeModStartTests
{
    [Fact]
    public void AModsJobsRunEachItemOnceAndItsValuesAndStringsGoThroughTheRuntime()
    {
        using var run = new GameRun(interop: true).WithFixtures().Start();

        const string Refused = "ArgumentOutOfRangeException: Specified argument was out of the range of valid values. (Parameter 'batchSize')";
        Assert.Equal($"transforms: 1,2,3; batch 0: {Refused}\nparticles: 1,1,1,1; batch 0: {Refused}\n" +
            "values: int 0, string 2, box 5 5\nstring field: Ann\n", File.ReadAllText(Path.Combine(run.ModFolder, "runtime.log")));
    }
}
