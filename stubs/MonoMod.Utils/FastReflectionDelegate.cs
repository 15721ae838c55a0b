// Stand-in for MonoMod.Utils (MonoMod.Utils.FastReflectionDelegate): only the members Dortelio calls.
namespace MonoMod.Utils;

public delegate object? FastReflectionDelegate(object? target, params object?[]? args);
