// Stand-in for RedLoader (RedLoader.IModProcessor): only the members Dortelio calls.
namespace RedLoader;

/// <summary>The SDK side that loads the mods and finishes its setup once Unity runs.</summary>
public partial interface IModProcessor
{
    List<ModBase> LoadPlugins();

    void InitAfterUnity(bool createModManagerUi = true);
}
