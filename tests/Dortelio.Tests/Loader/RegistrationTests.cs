using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

/// <summary>
/// Tests in one xUnit collection never run in parallel, and these share the process-wide
/// registries.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class RegistrationTests
{
    [Fact]
    public void ModMenuPageRegistersOnceAndItsCommandsRun()
    {
        var page = new CommandPage("tests.page");
        try
        {
            // The first registration of an id succeeds.
            Assert.True(MenuRegistry.TryRegisterProvider(page));
            // A second provider with the same id is refused, even as a separate instance.
            Assert.False(MenuRegistry.TryRegisterProvider(new CommandPage("tests.page")));
            Assert.Contains(MenuRegistry.Snapshot(), provider => provider.Id == "tests.page");

            Assert.True(MenuRegistry.TryInvokeProviderCommand("tests.page", "ping", out CommandResultSnapshot? ran));
            Assert.Equal(1, page.Pings);
            Assert.True(ran!.Succeeded);
            // The page's own handler always succeeds, so this refusal and its detail come from the
            // registry, not the provider.
            Assert.False(MenuRegistry.TryInvokeProviderCommand("tests.page", "wipe", out CommandResultSnapshot? refused));
            Assert.Equal("This command requires explicit confirmation.", refused!.Detail);
        }
        finally
        {
            // Unregisters even on failure, so the id stays free for other tests in the same
            // process.
            MenuRegistry.TryUnregisterProvider("tests.page");
        }
    }

    [Fact]
    public void ServerPolicyRegistersButTheLoaderIdIsReserved()
    {
        try
        {
            Assert.True(ServerPolicy.TryRegisterProvider(new Policy("tests.policy")));
            Assert.True(ServerPolicy.TryGetPolicy("tests.policy", out ServerPolicySnapshot policy));
            Assert.Equal("Tests", policy.Title);
            // The loader's own runtime baseline id is reserved, so a mod provider can never
            // register under it.
            Assert.False(ServerPolicy.TryRegisterProvider(new Policy("openacai.serverPolicy.runtimeBaseline")));
        }
        finally
        {
            ServerPolicy.TryUnregisterProvider("tests.policy");
        }
    }

    [Fact]
    public void AttestationIsNotReadyWithoutTheLoaderFileManifest()
    {
        // Read only for its side effect before anything refreshes.
        _ = LoaderGame.Root;

        FileIntegritySnapshot integrity = FileIntegrity.Refresh();
        RuntimeAttestationSnapshot attestation = RuntimeAttestation.Refresh();

        // No file manifest exists here, so integrity fails, and attestation depends on it.
        Assert.Equal("FAILED", integrity.Status);
        Assert.Contains("manifest is missing", integrity.Detail);
        Assert.False(attestation.FileIntegrityReady);
        Assert.False(attestation.Ready);
    }

    private sealed class CommandPage(string id) : ICommandProvider
    {
        internal int Pings { get; private set; }

        public string Id => id;
        public string DisplayName => "Test page";
        public string Kind => MenuProviderKinds.CommandGroup;
        public int Priority => 500;
        public string Source => "Tests";
        public string Description => "A page a mod registers.";
        public bool RequiresAuthorization => false;
        public bool Enabled => true;

        /// <summary>
        /// Only wipe has its last flag set, and that is the command the registry refuses without
        /// confirmation.
        /// </summary>
        public IReadOnlyList<CommandSnapshot> GetCommands() =>
        [
            new CommandSnapshot("ping", "Ping", "Counts pings.", "READY", true, false),
            new CommandSnapshot("wipe", "Wipe", "Needs confirmation.", "READY", true, true),
        ];

        public bool TryInvokeCommand(string commandId, out CommandResultSnapshot result)
        {
            Pings++;
            result = CommandResultSnapshot.Success(commandId + " done");
            return true;
        }
    }

    private sealed class Policy(string id) : IServerPolicyProvider
    {
        public string Id => id;
        public string DisplayName => "Tests";
        public ServerPolicySnapshot CreatePolicy() => ServerPolicySnapshot.Create(id, "Tests", "READY", "Test policy.", []);
    }
}
