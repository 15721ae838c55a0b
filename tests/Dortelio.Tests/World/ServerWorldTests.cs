using Dortelio.Loader;
using Dortelio.Sons;

namespace Dortelio.Tests.World;

/// <summary>
/// The server world's native range checks and its golf cart management, through the first commit's
/// ServerWorld and VehiclePreservation as the loader joins them. Outside a running game the argument
/// rules still decide first, a request from a thread that is not the world's owner is refused before
/// any session is bound, and with no cart lifecycle hook installed and no selected game thread no golf
/// cart is offered or prepared.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class ServerWorldTests
{
    private const ulong Steam = 76561198000000001UL;

    [Fact]
    public void RangeRequestsWithBadArgumentsAreRefusedAndKeepWhatTheCallerAsked()
    {
        var session = (ServerSession)null!;
        var origin = System.Numerics.Vector3.Zero;

        var noSteam = ServerWorld.ValidatePositionRange(session, 0UL, origin, 10);
        var negative = ServerWorld.ValidatePositionRange(session, Steam, origin, -1);
        var nonFinite = ServerWorld.ValidatePositionRange(session, Steam, new(0f, float.NaN, 0f), 10);
        var noTarget = ServerWorld.ValidateStructureHitRange(session, Steam, 0UL, 5f);
        var nanDistance = ServerWorld.ValidateStructureHitRange(session, Steam, 42UL, float.NaN);

        Assert.Equal(
            new[] { NativeRangeStatus.InvalidArgument, NativeRangeStatus.InvalidArgument,
                NativeRangeStatus.NonFinitePosition, NativeRangeStatus.InvalidArgument,
                NativeRangeStatus.InvalidArgument },
            new[] { noSteam.Status, negative.Status, nonFinite.Status, noTarget.Status, nanDistance.Status });
        // The position check names no target; the structure check keeps the target it was asked about.
        Assert.Equal(Steam, negative.ExpectedSteamId);
        Assert.Null(negative.TargetNetworkId);
        Assert.Equal(42UL, nanDistance.TargetNetworkId);
        Assert.Null(nanDistance.PlayerNetworkId);
        Assert.Null(nanDistance.Session);
    }

    [Fact]
    public void AWellFormedRangeRequestOffTheOwnerThreadIsRefusedWrongThread()
    {
        // The first thread to initialise owns the world; a thread started afterwards never does.
        ServerWorld.Initialize();
        NativeRangeResult position = null!, structure = null!;
        PlacementTests.OnOtherThread(() =>
        {
            position = ServerWorld.ValidatePositionRange(null!, Steam, new(1f, 2f, 3f), 10);
            structure = ServerWorld.ValidateStructureHitRange(null!, Steam, 42UL, 5f);
        });

        Assert.Equal(NativeRangeStatus.WrongThread, position.Status);
        Assert.Equal(NativeRangeStatus.WrongThread, structure.Status);
        Assert.Null(position.PlayerNetworkId);
        Assert.Equal(42UL, structure.TargetNetworkId);
    }

    [Fact]
    public void WithoutCartLifecycleHooksNoCartIsOfferedOrPrepared()
    {
        var warnings = new List<string>();
        // The loader's start-up install: on an unrecognised build it tries once and installs nothing.
        VehiclePreservation.InstallCartLifecycleHooks(HarmonySupport.CreateState(), warnings.Add);
        VehiclePreservation.InstallCartLifecycleHooks(HarmonySupport.CreateState(), warnings.Add);
        Assert.False(GameBuild.IsRecognized);
        Assert.Empty(warnings);

        Assert.False(ServerWorld.TryGetGolfCartCandidates(out var carts));
        Assert.Empty(carts);

        // With no selected game thread, preparation and occupant arming are refused before they enter.
        Assert.False(VehiclePreservation.TryPrepareCartSaveHandoff(null!, out var handoff, out var detail));
        Assert.Null(handoff);
        Assert.Equal("Cart save handoff requires the selected game thread without reentry.", detail);
        Assert.False(VehiclePreservation.TryArmOccupiedCartWriterHooks(out var armDetail));
        Assert.Equal("Occupant writer arming requires the selected game thread without reentry.", armDetail);
        // A refused call leaves nothing busy: the same preparation is refused the same way again.
        Assert.False(VehiclePreservation.TryPrepareCartSaveHandoff(null!, out _, out var again));
        Assert.Equal(detail, again);
    }
}
