// Stand-in for RedLoader (RedLoader.LemonAction<T>): only the members Dortelio calls.
namespace RedLoader;

/// <summary>A callback run for one mod, as the mod lists run their lifecycle callbacks.</summary>
public delegate void LemonAction<in T>(T arg);
