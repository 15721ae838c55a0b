// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.IL2CPPChainloader: the instance the bootstrap runs): only the members Dortelio calls.
namespace RedLoader.Unity.IL2CPP;

/// <summary>The chainloader of the RedLoader bootstrap; Execute loads the mods through the processor it is given.</summary>
public partial class IL2CPPChainloader
{
    public static IL2CPPChainloader Instance { get; set; } = new();

    /// <summary>Runs on Execute; the bootstrap sets it to its plugin loading.</summary>
    public Action? Executor { get; set; }

    public bool Executed { get; private set; }

    public void Execute()
    {
        Executor?.Invoke();
        Executed = true;
    }
}
