// Stand-in for RedLoader (RedLoader.LemonAction<T1, T2>): only the members Dortelio calls.
namespace RedLoader;

/// <summary>A callback with two arguments, as the scene events run them.</summary>
public delegate void LemonAction<in T1, in T2>(T1 arg1, T2 arg2);
