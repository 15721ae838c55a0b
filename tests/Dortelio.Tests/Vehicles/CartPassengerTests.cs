using Dortelio.Sons;
using Dortelio.Tests.World;
using HarmonyLib;

namespace Dortelio.Tests.Vehicles;

/// <summary>
/// Golf-cart passenger exits through the first commit's VehiclePreservation, on the game thread that
/// the client enrollment selects for the next start, as a mod selects it. Each passenger entry enters
/// only on that thread, then holds the game build pin: on the stand-in game (an unrecognized build)
/// it is refused before it reads a bridge, a cart or a seat, and it leaves nothing busy.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class CartPassengerTests
{
    private const string Unrecognized = "Unrecognized build or unavailable selected Bolt game thread.";

    private static readonly Lazy<ControlResult> Selected = new(() => GameThread.Run(() =>
    {
        ControlTransport.Initialize(PlacementTests.Safe, null);
        ClientEnrollment.Initialize(PlacementTests.Safe);
        return ClientEnrollment.SelectForNextStart(true, 0UL, 0UL);
    }));

    private static string Refused(bool done, string detail)
    {
        Assert.False(done);
        return detail;
    }

    [Fact]
    public void AReceivedServerPassengerExitIsRefusedOnAnUnrecognizedBuildAndOffTheGameThread()
    {
        Assert.Equal(ControlResult.Success, Selected.Value);
        string Apply() => Refused(VehiclePreservation.TryApplyReceivedServerCartPassengerExit(null!, out var detail), detail);
        string Complete() => Refused(VehiclePreservation.TryCompleteReceivedServerCartPassengerExit(null!, out _, out var detail), detail);

        var (apply, complete, again) = GameThread.Run(() => (Apply(), Complete(), Apply()));
        Assert.Equal("Passenger exit rejected or unconfirmed: " + Unrecognized, apply);
        Assert.Equal("Passenger exit completion unconfirmed: " + Unrecognized, complete);
        // The refusal left nothing busy: the same call is refused the same way, not as a reentry.
        Assert.Equal(apply, again);

        // Any other thread is turned away at the entry with the call's own default detail.
        string offApply = "", offComplete = "";
        PlacementTests.OnOtherThread(() => (offApply, offComplete) = (Apply(), Complete()));
        Assert.Equal("An active migrated passenger and its exact received exit are required.", offApply);
        Assert.Equal("Wait for the exact native passenger continuation to finish.", offComplete);
    }

    [Fact]
    public void AnApprovedClientCartExitIsRefusedBeforeThePassengerExitHooksArm()
    {
        Assert.Equal(ControlResult.Success, Selected.Value);
        var (passenger, driver) = GameThread.Run(() => (
            Refused(VehiclePreservation.TryApplyApprovedClientCartPassengerExit(null!, default, null!, null!, false, out var one), one),
            Refused(VehiclePreservation.TryApplyApprovedClientCartDriverExit(null!, default, null!, null!, true, out var two), two)));

        Assert.Equal("Approved local cart exit unconfirmed; do not replay: " + Unrecognized, passenger);
        Assert.Equal(passenger, driver);
        // The exit hooks are pinned to the recognized build: they never qualify, so nothing is patched.
        var refusal = Assert.Throws<InvalidOperationException>(VehiclePreservation.QualifyCartPassengerExitHooks);
        Assert.Equal("Passenger native qualification requires the recognized game build.", refusal.Message);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods().ToArray().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info!.Owners), owner => owner.EndsWith(".sons-cart-passenger-exit", StringComparison.Ordinal));
    }
}
