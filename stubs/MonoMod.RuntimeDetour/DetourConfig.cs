// Stand-in for MonoMod.RuntimeDetour (MonoMod.RuntimeDetour.DetourConfig): the type the callers name.
namespace MonoMod.RuntimeDetour;

/// <summary>Ordering settings of a managed detour; native hooks carry none.</summary>
public partial class DetourConfig
{
    public DetourConfig(string id, int? priority = null)
    {
        Id = id;
        Priority = priority;
    }

    public string Id { get; }

    public int? Priority { get; }
}
