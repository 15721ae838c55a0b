using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.Jobs;

/// <summary>
/// From the start's process, the fixture mod makes arrays and pins a string through the interop support's own
/// runtime calls, reads the class pointer store's primitives and makes the game's float[,] through its generated
/// wrapper, against the game's runtime (the native stand-in).
/// </summary>
public sealed class RuntimeArraysStartTests
{
    [Fact]
    public void AModsArraysAndPinnedStringsLiveInTheRuntimeAndItsPrimitivesAreMscorlibs()
    {
        using var run = new GameRun(interop: true).WithFixtures().Start();

        Assert.Equal("int: length 3 of Int32, second wrap 7, memory 7\nstring: length 3 of String, second wrap Ann, memory Ann\n" +
            "game class: length 2 of SledGrab, second wrap same True, memory same True\n" +
            "negative: OverflowException: An array length cannot be negative.\npin: target x, after release 0\n" +
            "primitives: Boolean Int64 Double\nrectangular: [1,2] 5.5, second wrap 5.5, length 6 rank 2, " +
            "negative OverflowException: Arithmetic operation resulted in an overflow.\n", File.ReadAllText(Path.Combine(run.ModFolder, "arrays.log")));
    }
}
