using Dortelio.Loader;
using Dortelio.Sons;

namespace Dortelio.Tests.World;

/// <summary>
/// The Sons hook installers as the loader start runs them, on its game thread, with Harmony support
/// reading safe: every target they bind is on the stand-in game, so none warns of a missing target or
/// a binding; only the build pin and the two hooks that need the IL2CPP runtime's native classes say why
/// they stay off.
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

    [Fact]
    public void EveryInstallerBindsItsTargetsAndOnlyTheGatesAndNativeClassesKeepHooksOff()
    {
        var warnings = GameThread.Run(() =>
        {
            var said = new List<string>();
            foreach (var installer in Installers) installer(PlacementTests.Safe, said.Add);
            return said;
        });

        // The build pin's refusals (said by the fixes not yet tried in this process) aside, only the
        // two hooks that need the runtime's native event classes stay off.
        Assert.Equal(
            [
                "Named-state request hooks failed: System.InvalidOperationException: The native ChangeIdObjectState class is unavailable.",
                "Server loot spawn policy hook failed: System.InvalidOperationException: The native SpawnLootItemEvent class is unavailable.",
            ],
            warnings.Select(warning => warning.Split(Environment.NewLine)[0])
                .Where(warning => !warning.Contains("skipped for an unrecognized game build", StringComparison.Ordinal)));
        Assert.Equal((CompanionHookStatus.Installed, CompanionHookStatus.Installed),
            (ServerCompanions.ObservationState.Status, CompanionJobs.State.Status));
    }
}
