using System.Text.Json;
using Dortelio.Preloader;
using Il2CppInterop.Runtime;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// The DllImport resolver that sends Il2CppInterop's "GameAssembly" imports to the game's
/// GameAssembly (BEPINEX_GAME_ASSEMBLY_PATH here). The services and the resolver exist once per
/// process, so this is the only test that installs them in the test process.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class GameAssemblyResolverTests
{
    [Fact]
    public void GameAssemblyImportsLoadTheConfiguredGameAssembly()
    {
        using var game = new PreloaderGame();
        var gameAssembly = Path.Combine(game.Root, "NoSuchGameAssembly.so");
        Environment.SetEnvironmentVariable("BEPINEX_GAME_ASSEMBLY_PATH", gameAssembly);
        try
        {
            var services = (PreloaderServices)PreloaderServices.GetSharedInstance();

            services.InstallGameAssemblyResolver();
            services.InstallGameAssemblyResolver();

            var error = Assert.ThrowsAny<Exception>(() => IL2CPP.il2cpp_domain_get());
            Assert.Contains(gameAssembly, error.ToString());
            var state = JsonDocument.Parse(services.CreateStateJson()).RootElement;
            Assert.True(state.GetProperty("nativeDllResolverInstalled").GetBoolean());
            Assert.Equal("not-started", state.GetProperty("initialization").GetString());
            Assert.Throws<InvalidOperationException>(services.RunAssemblyPatchers);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BEPINEX_GAME_ASSEMBLY_PATH", null);
        }
    }
}
