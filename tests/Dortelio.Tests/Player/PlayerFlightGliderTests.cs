using System.Reflection;
using Dortelio.Sons;

namespace Dortelio.Tests.Player;

/// <summary>
/// The glider's per-60 Hz frame fade (heading, momentum and tilt; velocity uses the same form). A
/// bound glider needs a gameplay-active bridge, which the stand-in game cannot bind.
/// </summary>
public sealed class PlayerFlightGliderTests
{
    private static float Fade(float value, float rate, float dt) => (float)typeof(PlayerFlightGlider)
        .GetMethod("Fade", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { value, rate, dt })!;

    [Fact]
    public void AFrameHitchFadesToRestInsteadOfReversing()
    {
        Assert.Equal(9f, Fade(10f, 0.9f, 1f / 60f), 4);
        Assert.Equal(0f, Fade(10f, 0.9f, 0.5f));
    }
}
