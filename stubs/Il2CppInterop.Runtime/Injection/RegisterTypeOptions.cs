// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Injection.RegisterTypeOptions): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Injection;

public partial class RegisterTypeOptions
{
    /// <summary>The interop interfaces the injected class implements.</summary>
    public Type[] Interfaces { get; init; } = Array.Empty<Type>();
}
