// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Startup.RuntimeConfiguration): only the members Dortelio calls.
using Il2CppInterop.Runtime.Injection;

namespace Il2CppInterop.Runtime.Startup;

public partial record RuntimeConfiguration
{
    public Version UnityVersion { get; init; } = new();

    public IDetourProvider? DetourProvider { get; init; }
}
