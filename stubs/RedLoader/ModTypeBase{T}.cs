// Stand-in for RedLoader (RedLoader.ModTypeBase<T>): only the members Dortelio calls.
namespace RedLoader;

/// <summary>A kind of mod; RegisteredMods lists the registered mods of that kind.</summary>
public abstract partial class ModTypeBase<T> : ModBase where T : ModTypeBase<T>
{
    /// <summary>The registered mods of this kind, in registration order.</summary>
    public static IReadOnlyList<T> RegisteredMods => RegisteredMelons.OfType<T>().ToList();
}
