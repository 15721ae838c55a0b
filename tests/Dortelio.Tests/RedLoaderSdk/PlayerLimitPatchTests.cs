using Dortelio.Loader;
using Dortelio.Sons;

namespace Dortelio.Tests.RedLoaderSdk;

/// <summary>The dedicated server's player limit patch is build-specific, like the other game fixes.</summary>
public sealed class PlayerLimitPatchTests
{
    [Fact]
    public void UnrecognizedGameBuildLeavesTheLimitAlone()
    {
        Assert.False(PlayerLimitPatch.TryApply());
        Assert.Equal(PlayerLimitPatchStatus.Changed, PlayerLimitPatch.State.Status);

        // Not retried once attempted.
        PlayerLimitPatch.Apply();
        Assert.Equal(PlayerLimitPatchStatus.Changed, PlayerLimitPatch.State.Status);
    }
}
