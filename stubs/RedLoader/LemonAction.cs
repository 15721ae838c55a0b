// Stand-in for RedLoader (RedLoader.LemonAction): only the members Dortelio calls.
namespace RedLoader;

/// <summary>A callback with no arguments, as the global events run them.</summary>
public delegate void LemonAction();
