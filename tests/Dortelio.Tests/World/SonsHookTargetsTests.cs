using Dortelio.Loader;
using Dortelio.Sons;

namespace Dortelio.Tests.World;

/// <summary>
/// The Sons hook installers as the loader start runs them, on its game thread, with Harmony support
/// reading safe, beside the native runtime stand-in that knows the game's event classes: every target
/// they bind is on the stand-in game, so none warns of a missing target or a binding; only the build pin
/// says why its fixes stay off.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class SonsHookTargetsTests
{
    /// <summary>The loader start's installers in its order; the placement ones run as PlacementTests loads.</summary>
    private static readonly Action<HarmonySupportSnapshot, Action<string>>[] Installers =
    {
        SettingsStartup.InstallHarmonyPatches, SaveLifecycle.InstallHarmonyPatches, ServerSessions.InstallHarmonyPatches,
        ServerWorld.InstallPlayerIdentityHooks, PlayerRoles.Install, PlayerCarrier.Install, PlayerLifecycle.Install,
        PlayerInventoryEnforcement.InstallHarmonyPatches, PlayerLifePresentation.Install, PlayerArmourSource.Install,
        VehiclePreservation.InstallCartLifecycleHooks, PlayerClientMovement.Install, LocalPlayerReads.InstallMovementDefaults,
        PlayerInventoryEnforcement.InstallHeldOnlyHooks, PlayerInventoryEnforcement.InstallPowerPatches,
        PlayerInventoryEnforcement.InstallCraftingPatches, ServerAuthentication.InstallHarmonyPatches,
        ServerEvents.InstallHarmonyPatches, BoltPackets.InstallHarmonyPatches, BoltStates.InstallHarmonyPatches,
        BoltStateAdmission.InstallHarmonyPatches, BoltProperties.InstallHarmonyPatches, BoltEntities.InstallHarmonyPatches,
        BoltCommands.InstallHarmonyPatches, BoltStreams.InstallHarmonyPatches, ServerChat.InstallHarmonyPatches,
        Commands.InstallHostHarmonyPatch, ServerVoice.InstallHarmonyPatches, ServerPrinters.InstallHarmonyPatches,
        ServerNamedStates.InstallHarmonyPatches, ServerCompanions.InstallHarmonyPatches,
        ServerCompanions.InstallObservationPatches, CompanionJobs.InstallHarmonyPatches, ServerNpcSearch.InstallHarmonyPatches,
        ServerNpcParties.InstallHarmonyPatches, ServerAdminRequests.InstallHarmonyPatches, ServerItemDrops.InstallHarmonyPatches,
        ServerPickups.InstallHarmonyPatches, ServerLootSpawns.InstallHarmonyPatches, ServerActorItems.InstallHarmonyPatches,
        ServerTransports.InstallHarmonyPatches,
        ServerInteractions.InstallHarmonyPatches, ServerTreeSpawns.InstallHarmonyPatches, ServerStorage.InstallHarmonyPatches,
        ServerWorldObjects.InstallHarmonyPatches, ServerWorldLocators.InstallHarmonyPatches,
        ServerStructureHits.InstallHarmonyPatches, ServerConstruction.InstallHarmonyPatches, ServerVehicles.InstallHarmonyPatches,
        BlobTransport.InstallHarmonyPatches, ConstructionSync.InstallHarmonyPatches,
        PlacementCollisionPatch.InstallHarmonyPatch, ImpactAudioPatch.InstallHarmonyPatch,
        GameLifecycleFixes.InstallHarmonyPatches, GatheringLifecycleFix.InstallHarmonyPatches,
        ConstructionDirtyPatch.InstallHarmonyPatch, ServerPlayerSpawns.InstallHarmonyPatches,
        ServerPlayerHits.InstallHarmonyPatches, ServerPlayerRevives.InstallHarmonyPatches, ServerInventory.InstallHarmonyPatches,
        ServerSleep.InstallHarmonyPatches, ServerVailHits.InstallHarmonyPatches, ServerMeleeImpacts.InstallHarmonyPatches,
        ServerDismemberHits.InstallHarmonyPatches, ServerNotices.InstallHarmonyPatches,
    };

    /// <summary>
    /// Runs the installers once on the game thread (later calls install nothing) and hands back their
    /// warnings' first lines but for the build pin's refusals, and the companion and construction
    /// authority hooks' states.
    /// </summary>
    internal static string[] InstallAll() => GameThread.Run(() =>
    {
        var said = new List<string>();
        foreach (var installer in Installers) installer(PlacementTests.Safe, said.Add);
        return said.Select(warning => warning.Split(Environment.NewLine)[0])
            .Where(warning => !warning.Contains("skipped for an unrecognized game build", StringComparison.Ordinal))
            .Append($"{ServerCompanions.ObservationState.Status} {CompanionJobs.State.Status} {ServerFreeForm.State.AuthorityGuardStatus}")
            .ToArray();
    });

    [Fact]
    public void EveryInstallerBindsItsTargetsWithTheRuntimesEventClassesAndOnlyTheBuildPinKeepsHooksOff()
    {
        Assert.Equal(["Installed Installed Installed"], NativeGameWorld.Run<string[]>(typeof(SonsHookTargetsTests), nameof(InstallAll)));
    }
}
