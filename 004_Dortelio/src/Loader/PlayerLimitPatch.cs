using Dortelio.Sons;
using RedLoader;

namespace Dortelio.Loader;

/// <summary>
/// The dedicated server's player limit patch. Its state is published to Sons through
/// ServerWorld.PlayerLimitPatch. It is build-specific: on a game build that GameBuild does not
/// recognize it stays off and reports Changed, like the other build-specific fixes.
/// </summary>
internal static class PlayerLimitPatch
{
    private static readonly object SyncRoot = new();
    private static PlayerLimitPatchState _state = new(PlayerLimitPatchStatus.NotAttempted, "The player limit patch was not attempted.");

    internal static PlayerLimitPatchState State
    {
        get { lock (SyncRoot) return _state; }
    }

    /// <summary>
    /// Applies the patch once. A later call after Applied, Failed or Changed does nothing, so a
    /// half-applied patch is never retried.
    /// </summary>
    internal static void Apply()
    {
        lock (SyncRoot)
        {
            if (_state.Status != PlayerLimitPatchStatus.NotAttempted)
                return;
            _state = new(PlayerLimitPatchStatus.Applying, "Applying the player limit patch.");
        }

        PlayerLimitPatchState result;
        if (!GameBuild.IsRecognized)
            result = new(PlayerLimitPatchStatus.Changed, "The game build is not recognized; the game's own player limit stays in force.");
        else
            result = new(PlayerLimitPatchStatus.Failed, "No player limit hook is known for this game build.");

        lock (SyncRoot)
            _state = result;
        if (result.Status != PlayerLimitPatchStatus.Applied)
            RLog.Warning("Player limit patch: " + result.Detail);
    }

    /// <summary>Like Apply, but a failure is logged and reported as false instead of thrown.</summary>
    internal static bool TryApply()
    {
        try
        {
            Apply();
        }
        catch (Exception exception)
        {
            lock (SyncRoot)
                _state = new(PlayerLimitPatchStatus.Failed, "The player limit patch failed: " + exception.Message);
            RLog.Error("Player limit patch failed: " + exception);
        }
        return State.Status == PlayerLimitPatchStatus.Applied;
    }
}
