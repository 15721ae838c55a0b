// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Injection.IDetour): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Injection;

public partial interface IDetour : IDisposable
{
    nint Target { get; }

    nint Detour { get; }

    nint OriginalTrampoline { get; }

    void Apply();

    T GenerateTrampoline<T>() where T : Delegate;
}
